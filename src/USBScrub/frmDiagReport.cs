using System;
using System.Windows.Forms;

namespace USBScrub
{
    public partial class frmDiagReport : Form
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

        /// <summary>
        /// Shows the report of a Run, read-only.
        /// </summary>
        public frmDiagReport(string report)
        {
            InitializeComponent();

            this.txtReport.Text = report;
        }

        #endregion Constructor & Initialization
    }
}
