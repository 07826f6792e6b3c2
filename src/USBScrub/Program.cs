using System;
using System.Windows.Forms;

namespace USBScrub
{
    static class Program
    {
        /// <summary>
        /// Started with /image, the Create Image dialog opens over the main window once it loads.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new frmMain(Array.IndexOf(args, "/image") >= 0));
        }
    }
}
