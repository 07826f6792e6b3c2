using System;
using System.Reflection;
using System.Windows.Forms;

namespace USBScrub
{
    public partial class frmAbout : Form
    {
        #region Overrides

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Overrides

        #region Constructor & Initialization

        public frmAbout()
        {
            InitializeComponent();

            this.lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion Constructor & Initialization
    }
}
