namespace USBScrub
{
    partial class frmMain
    {
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.cbCleanDrives = new System.Windows.Forms.CheckBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnRun = new System.Windows.Forms.Button();
            this.lblUsbDeview = new System.Windows.Forms.Label();
            this.cbClearHubs = new System.Windows.Forms.CheckBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblAbout = new System.Windows.Forms.Label();
            this.btnCreateImage = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(24, 143);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(163, 25);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 19;
            // 
            // cbCleanDrives
            // 
            this.cbCleanDrives.AutoSize = true;
            this.cbCleanDrives.Checked = true;
            this.cbCleanDrives.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbCleanDrives.Location = new System.Drawing.Point(15, 64);
            this.cbCleanDrives.Name = "cbCleanDrives";
            this.cbCleanDrives.Size = new System.Drawing.Size(181, 17);
            this.cbCleanDrives.TabIndex = 18;
            this.cbCleanDrives.Text = "Clean old USB drives (automatic)";
            this.cbCleanDrives.UseVisualStyleBackColor = true;
            this.cbCleanDrives.CheckedChanged += new System.EventHandler(this.cbCleanDrives_CheckedChanged);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(108, 111);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(64, 23);
            this.btnClose.TabIndex = 17;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnRun
            // 
            this.btnRun.Location = new System.Drawing.Point(38, 112);
            this.btnRun.Name = "btnRun";
            this.btnRun.Size = new System.Drawing.Size(64, 23);
            this.btnRun.TabIndex = 16;
            this.btnRun.Text = "Run";
            this.btnRun.UseVisualStyleBackColor = true;
            this.btnRun.Click += new System.EventHandler(this.btnRun_Click);
            // 
            // lblUsbDeview
            // 
            this.lblUsbDeview.AutoSize = true;
            this.lblUsbDeview.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblUsbDeview.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUsbDeview.ForeColor = System.Drawing.Color.Blue;
            this.lblUsbDeview.Location = new System.Drawing.Point(21, 176);
            this.lblUsbDeview.Name = "lblUsbDeview";
            this.lblUsbDeview.Size = new System.Drawing.Size(172, 13);
            this.lblUsbDeview.TabIndex = 15;
            this.lblUsbDeview.Text = "USB Scrub developed by Zalvibex";
            this.lblUsbDeview.Click += new System.EventHandler(this.lblUsbDeview_Click);
            // 
            // cbClearHubs
            // 
            this.cbClearHubs.AutoSize = true;
            this.cbClearHubs.Checked = true;
            this.cbClearHubs.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbClearHubs.Location = new System.Drawing.Point(15, 87);
            this.cbClearHubs.Name = "cbClearHubs";
            this.cbClearHubs.Size = new System.Drawing.Size(170, 17);
            this.cbClearHubs.TabIndex = 14;
            this.cbClearHubs.Text = "Clean Zalvibex hubs (optional)";
            this.cbClearHubs.UseVisualStyleBackColor = true;
            // 
            // lblDescription
            // 
            this.lblDescription.AutoSize = true;
            this.lblDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDescription.Location = new System.Drawing.Point(22, 12);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(172, 39);
            this.lblDescription.TabIndex = 13;
            this.lblDescription.Text = "All disconnected USB mass\r\nstorage drives and USB hubs\r\nwill be uninstalled.";
            this.lblDescription.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblStatus
            // 
            this.lblStatus.BackColor = System.Drawing.Color.Transparent;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new System.Drawing.Point(24, 143);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(163, 28);
            this.lblStatus.TabIndex = 20;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblAbout
            // 
            this.lblAbout.AutoSize = true;
            this.lblAbout.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblAbout.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAbout.ForeColor = System.Drawing.Color.Blue;
            this.lblAbout.Location = new System.Drawing.Point(63, 204);
            this.lblAbout.Name = "lblAbout";
            this.lblAbout.Size = new System.Drawing.Size(91, 13);
            this.lblAbout.TabIndex = 21;
            this.lblAbout.Text = "About USB Scrub";
            this.lblAbout.Click += new System.EventHandler(this.lblAbout_Click);
            // 
            // btnCreateImage
            // 
            this.btnCreateImage.Location = new System.Drawing.Point(53, 228);
            this.btnCreateImage.Name = "btnCreateImage";
            this.btnCreateImage.Size = new System.Drawing.Size(104, 23);
            this.btnCreateImage.TabIndex = 22;
            this.btnCreateImage.Text = "Create Image...";
            this.btnCreateImage.UseVisualStyleBackColor = true;
            this.btnCreateImage.Click += new System.EventHandler(this.btnCreateImage_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(211, 259);
            this.Controls.Add(this.btnCreateImage);
            this.Controls.Add(this.lblAbout);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.cbCleanDrives);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnRun);
            this.Controls.Add(this.lblUsbDeview);
            this.Controls.Add(this.cbClearHubs);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.lblStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMain";
            this.Text = "USB Scrub";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.CheckBox cbCleanDrives;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnRun;
        private System.Windows.Forms.Label lblUsbDeview;
        private System.Windows.Forms.CheckBox cbClearHubs;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblAbout;
        private System.Windows.Forms.Button btnCreateImage;
    }
}
