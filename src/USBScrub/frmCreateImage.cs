using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Zalvibex;

namespace USBScrub
{
    public partial class frmCreateImage : Form
    {
        #region Member Vars

        private List<string> DrivePaths = new List<string>();
        private Job ImageJob;
        private Thread ImageThread;
        private string Result;

        #endregion Member Vars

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

        public frmCreateImage()
        {
            InitializeComponent();

            ListDrives();
        }

        /// <summary>
        /// Lists the physical drives \\.\PhysicalDriveN, N = 0, 1, 2 ..., for as long as they open,
        /// each with its size from the drive geometry.
        /// </summary>
        private void ListDrives()
        {
            for (int n = 0; ; n++)
            {
                string sPath = @"\\.\PhysicalDrive" + n.ToString();
                IntPtr hDrive = Zalvibex.Native.CreateFile(sPath, 0x80000000, /* READ ACCESS */ 1 | 2, IntPtr.Zero, /* OPEN_EXISTING */ 3, 0, IntPtr.Zero);
                if (hDrive.ToInt64() == -1)
                {
                    break;
                }

                Zalvibex.Native.DISK_GEOMETRY geo;
                string sSize = "unknown size";
                if (Zalvibex.Native.GetDiskGeometry(hDrive, out geo))
                {
                    sSize = (geo.DiskSize / 1048576).ToString() + " MB";
                }
                Zalvibex.Native.CloseHandle(hDrive);

                DrivePaths.Add(sPath);
                this.cboDrive.Items.Add(sPath + " (" + sSize + ")");
            }
        }

        #endregion Constructor & Initialization

        #region Event Handlers

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            if (this.saveFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                this.txtImageFile.Text = this.saveFileDialog1.FileName;
            }
        }

        private void btnCreate_Click(object sender, EventArgs e)
        {
            if (this.cboDrive.SelectedIndex < 0)
            {
                this.lblStatus.Text = "Choose the drive to image.";
                return;
            }
            if (this.txtImageFile.Text.Trim() == "")
            {
                this.lblStatus.Text = "Enter a name for the image file.";
                return;
            }

            //one bit-level copy of the drive, with no targets but the image file
            BitLevelCopyProperties props = new BitLevelCopyProperties();
            props.DataSource = BitLevelCopyProperties.DataSourceType.File;
            Task task = new Task();
            task.TaskType = Job.TaskType.BitLevelCopy;
            task.Source = DrivePaths[this.cboDrive.SelectedIndex];
            task.MakeImageFile = true;
            task.ImageFilePath = this.txtImageFile.Text.Trim();
            task.Properties = props;
            ImageJob = new Job();
            ImageJob.AddTask(task);
            ImageJob.Status = "Imaging";

            this.btnCreate.Enabled = false;
            this.btnClose.Enabled = false;
            this.progressBar1.Value = 0;
            ImageThread = new Thread(new ParameterizedThreadStart(this.RunImage));
            ImageThread.IsBackground = true;
            ImageThread.Start(task.Source);
            this.tmrProgress.Start();
        }

        /// <summary>
        /// The bar and the status follow the engine's Job.Progress and Job.Status until the worker
        /// thread ends, then the result is shown.
        /// </summary>
        private void tmrProgress_Tick(object sender, EventArgs e)
        {
            bool bDone = !ImageThread.IsAlive;
            this.progressBar1.Value = Math.Max(0, Math.Min(100, ImageJob.Progress));
            this.lblStatus.Text = ImageJob.Status + " (" + ImageJob.Progress.ToString() + "%)";
            if (bDone)
            {
                this.tmrProgress.Stop();
                this.lblStatus.Text = Result;
                this.btnCreate.Enabled = true;
                this.btnClose.Enabled = true;
            }
        }

        #endregion Event Handlers

        #region Private Methods

        private void RunImage(object Source)
        {
            AsyncReadWriteManager manager = new AsyncReadWriteManager(ImageJob, 0, new Dictionary<string, USBVolume>(), new string[] { (string)Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            //a source error comes from the engine; an image file that failed is marked -1, and
            //the job's status already holds the engine's "Error: ..." text for it
            if (manager.GetError() != null)
            {
                Result = "Error: " + manager.GetError();
            }
            else if (manager.TotalBytesCompleted[0] == -1)
            {
                Result = ImageJob.Status;
            }
            else
            {
                ImageJob.Progress = 100;
                Result = "Done! The image was created.";
            }
        }

        #endregion Private Methods
    }
}
