using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace USBScrub
{
    public partial class frmMain : Form
    {
        #region Member Vars

        /// <summary>
        /// These IDs are matched as substrings of the upper-cased device ID, so they must stay
        /// upper case.
        /// </summary>
        public const string HUB_ID = "VID_05E3&PID_0608";
        public const string CARD_READER_ID = "VID_090C&PID_6200";
        public const string MICRO_CARD_READER_ID = "VID_0BDA&PID_0119";
        public const string CF_READER_ID = "VID_090C&PID_6303";

        public bool CreateImage;

        #endregion Member Vars

        #region Overrides

        protected override void  Dispose(bool disposing)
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
        /// If Image is true, the image dialog opens when the form loads.
        /// </summary>
        public frmMain(bool Image)
        {
            InitializeComponent();

            CreateImage = Image;
        }

        #endregion Constructor & Initialization

        #region Event Handlers

        private void lblUsbDeview_Click(object sender, EventArgs e)
        {
            Process.Start("http://www.zalvibex.com");
        }

        private void btnRun_Click(object sender, EventArgs e)
        {
            // Run and Close stay disabled for the whole pass, because DoEvents inside the loop
            // processes clicks.
            this.lblStatus.Visible = false;
            this.progressBar1.Visible = true;
            this.btnClose.Enabled = false;
            this.btnRun.Enabled = false;
            this.cbCleanDrives.Enabled = false;
            this.cbClearHubs.Enabled = false;

            //run the collection & removal loop
            List<string> lstSuccess, lstFail, lstConnected;
            bool bSuccess = RemoveOldDevices(this.cbClearHubs.Checked, out lstSuccess, out lstFail, out lstConnected);

            //create a report showing the list of all removed copiers
            StringBuilder sbReport = new StringBuilder(lstSuccess.Count + lstFail.Count);

            if (!bSuccess)
            {
                sbReport.AppendLine("Unable to uninstall all old USB drives! The report shows which drives were unable to be removed.");
            }
            else
            {
                // Both lists are empty when every device found was connected, skipped or not USB.
                if (lstSuccess.Count == 0 && lstFail.Count == 0)
                {
                    sbReport.AppendLine("No drives were found that needed to be uninstalled!");
                }
                else
                {
                    sbReport.AppendLine("All old USB drives successfully uninstalled! The report contains a list of all the drives that were removed.");
                }
            }
            sbReport.AppendLine();

            //devices that could not be removed
            if (lstFail.Count > 0)
            {
                sbReport.AppendLine("Failed to remove:");
                sbReport.AppendLine();

                foreach (string sReport in lstFail)
                {
                    sbReport.AppendLine(sReport);
                }

                sbReport.AppendLine();
                sbReport.AppendLine("Total failures: " + lstFail.Count.ToString());
                sbReport.AppendLine();
            }

            if (lstSuccess.Count > 0)
            {
                sbReport.AppendLine("Successfully removed:");
                sbReport.AppendLine();

                foreach (string sReport in lstSuccess)
                {
                    sbReport.AppendLine(sReport);
                }

                sbReport.AppendLine();
                sbReport.AppendLine("Total successful: " + lstSuccess.Count.ToString());
            }
            
            this.btnClose.Enabled = true;
            this.btnRun.Enabled = true;
            this.cbCleanDrives.Enabled = true;
            this.cbClearHubs.Enabled = true;

            this.lblStatus.Text = "Done!";
            this.progressBar1.Visible = false;
            this.lblStatus.Visible = true;
            
            //show the output report
            frmDiagReport dlg = new frmDiagReport(sbReport.ToString());
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Setting Checked raises this event again, but it is then true, so it does not recurse.
        /// </summary>
        private void cbCleanDrives_CheckedChanged(object sender, EventArgs e)
        {
            //always set clear drives to checked
            if (!this.cbCleanDrives.Checked)
                this.cbCleanDrives.Checked = true;
        }

        #endregion Event Handlers

        #region Private Methods

        /// <summary>
        /// Removes Windows references to devices not connected (corpses).
        /// </summary>
        /// <param name="RemoveHubs">Remove hubs and card readers</param>
        /// <param name="dlSuccess">List of all uninstalled devices</param>
        /// <param name="dlFail">List of devices that failed uninstall</param>
        /// <param name="dlConnected">List of already connected devices (ignored)</param>
        /// <returns>True when every device class was listed and no device failed to uninstall</returns>
        private bool RemoveOldDevices(bool RemoveHubs, out List<string> dlSuccess, out List<string> dlFail, out List<string> dlConnected)
        {
            dlSuccess = new List<string>();
            dlFail = new List<string>();
            dlConnected = new List<string>();
            int nBufferSize = 2048;

            //declare the data struct
            Native.SP_DEVINFO_DATA spDevData = new Native.SP_DEVINFO_DATA();
            // cbSize must hold the struct size before SetupDiEnumDeviceInfo is called, or the call
            // fails.
            spDevData.cbSize = Marshal.SizeOf(spDevData);

            //create an array of the device guids so we do less queries
            Guid[] arrGuids = new Guid[3];
            arrGuids[0] = new Guid("4d36e967-e325-11ce-bfc1-08002be10318"); //Disk drives
            arrGuids[1] = new Guid("36fc9e60-c465-11cf-8056-444553540000"); //USB Device Class (which include hubs, flash drives and card readers)
            arrGuids[2] = new Guid("71a27cdd-812a-11d0-bec7-08002be2092f"); //Volumes

            //reset the progress bar
            this.progressBar1.Value = 0;

            //go through all device GUIDs
            for (int j = 0; j < arrGuids.Length; j++)
            {
                //get a new list of disk drives
                IntPtr pDevInfo = Native.SetupDiGetClassDevs(ref arrGuids[j], 0, IntPtr.Zero, 0);
                // SetupDiGetClassDevs returns INVALID_HANDLE_VALUE (-1) on failure. The class is
                // then skipped, but it still gets its third of the bar.
                if (pDevInfo.ToInt64() == -1)
                {
                    //flag as error
                    if (dlFail.Count == 0 || !dlFail[0].StartsWith("An error"))
                    {
                        dlFail.Insert(0, "An error occurred while retrieving the list of devices. Some old devices may not have been removed.");
                    }

                    //go to the next type of device
                    this.progressBar1.Increment(this.progressBar1.Maximum / 3);
                    continue;
                }

                //enumerate over each drive to determine its status by iterating through arbitrarily large
                //values until the function returns false
                int i = 0;
                // The first pass only counts devices, to get the divisor below. If the list is
                // empty, the second loop never runs, so a zero count is never divided by.
                for (; Native.SetupDiEnumDeviceInfo(pDevInfo, i, ref spDevData); i++) { }
                int nTotalDevices = i;

                //now we do the same thing, but inc the progress bar as we go
                i = 0;
                // This is the bar value when this class starts, so each class measures its
                // progress from its own start.
                int nRangeStart = this.progressBar1.Value;
                while (Native.SetupDiEnumDeviceInfo(pDevInfo, i, ref spDevData))
                {
                    //increment the progress bar according to how many drives we're done with
                    decimal dProgress = (decimal)(i + 1) / nTotalDevices * 100;
                    // Each class moves the bar 32 steps: the last device gives 100, and 32 × 3.2 =
                    // 102.4 is the first multiple to reach it. With 10 devices, device 5 gives 50,
                    // so the bar stops 16 steps past the start (51.2). Three classes make 96
                    // steps, under the default Maximum of 100. PerformStep stops at Maximum, so a
                    // larger total would keep this loop running.
                    while (dProgress > (decimal)((this.progressBar1.Value - nRangeStart) * 3.2))
                    {
                        this.progressBar1.PerformStep();
                    }

                    //get the device IDs (used to identify pointless devics
                    int nRes = 0;
                    int nUnused = 0;
                    // The ID is copied into a managed string, and the buffer is freed right away
                    // in each pass. The result of CM_Get_Device_ID is not checked.
                    IntPtr pBuffer = Marshal.AllocHGlobal(nBufferSize);

                    //get the unique ID for the device (which includes windows GUID
                    Native.CM_Get_Device_ID(spDevData.DevInst, pBuffer, nBufferSize, 0);
                    string sDevId = Marshal.PtrToStringAuto(pBuffer);
                    Marshal.FreeHGlobal(pBuffer);

                    //ignore non-devices (basically found by looking at the registry)
                    if ((!sDevId.ToUpper().StartsWith("USB") && !sDevId.ToUpper().StartsWith("STORAGE")) || //valid USB & storage drives must begin with 'USB' (storage type are uninstalled volumes)
                        sDevId.ToUpper().Contains("ROOT_HUB")) //drivers are also registered as hubs, so exclude root
                    {
                        //ignore
                        i++;
                    }
                    else
                    {
                        //ignore hubs & card readers (if settings specified)
                        if (!RemoveHubs)
                        {
                            // Skipped hubs and readers go into none of the three lists, so they do
                            // not appear in the report.
                            if (sDevId.ToUpper().Contains(HUB_ID) ||
                                sDevId.ToUpper().Contains(CARD_READER_ID) ||
                                sDevId.ToUpper().Contains(CF_READER_ID) ||
                                sDevId.ToUpper().Contains(MICRO_CARD_READER_ID))
                            {
                                i++;
                                continue;
                            }
                        }

                        //get the device status, which will either return one of the success states, or an error code
                        int nStatus = Native.CM_Get_DevNode_Status(ref nRes, ref nUnused, spDevData.DevInst, 0);
                        // Only these two return codes lead to an uninstall. Any other result,
                        // including success, puts the device in the connected list.
                        if (nStatus == 13 || nStatus == 37)
                        {
                            //disconnected, delete
                            bool bSuccess = UninstallDevice(pDevInfo, ref spDevData);
                            Application.DoEvents(); //need to refresh, otherwise the device will show this state during subsequent execution of the CM_Get_DevNode_Status method
                            if (bSuccess)
                            {
                                dlSuccess.Add(sDevId);
                            }
                            else
                            {
                                dlFail.Add(sDevId);
                            }
                        }
                        else
                        {
                            //connected, skip
                            dlConnected.Add(sDevId);
                        }

                        //go to next key
                        i++;
                    }
                }

                //not a great way of ensuring better progress on test systems with few drives (e.g. debugging)
                if (i == 0)
                {
                    this.progressBar1.Increment(this.progressBar1.Maximum / 3);
                }

                //free resources
                Native.SetupDiDestroyDeviceInfoList(pDevInfo);
            }

            //success only if nothing failed
            return (dlFail.Count == 0);
        }

        /// <summary>
        /// Removes the specified device from the registry
        /// </summary>
        /// <param name="DeviceSet">Pointer to a device info set that contains the device to uninstall</param>
        /// <param name="DevInfo">Pointer to a SP_DEVINFO_DATA structure that specifies the device to uninstall</param>
        /// <returns>Returns true on success, false otherwise</returns>
        public bool UninstallDevice(IntPtr DeviceSet, ref Native.SP_DEVINFO_DATA DevInfo)
        {
            //declare a remove device struct
            Native.SP_REMOVEDEVICE_PARAMS rmdParams = new Native.SP_REMOVEDEVICE_PARAMS();
            rmdParams.ClassInstallHeader.cbSize = Marshal.SizeOf(typeof(Native.SP_CLASSINSTALL_HEADER));
            // SetupDiCallClassInstaller below is given the same function code, 5, so the two
            // values must change together.
            rmdParams.ClassInstallHeader.InstallFunction = 5;
            rmdParams.Scope = 1;
            rmdParams.HwProfile = 0;

            //declare & attach the remove params
            bool bSuccess1 = Native.SetupDiSetClassInstallParams(DeviceSet, ref DevInfo, ref rmdParams, Marshal.SizeOf(rmdParams));
            bool bSuccess2 = Native.SetupDiCallClassInstaller(5, DeviceSet, ref DevInfo);

            //the device will automatically reinstall at next login if it's still connected
            //so in effect, this just remove it from startup devices, but doesn't remove
            //the device driver files themselves
            return (bSuccess1 && bSuccess2);
        }

        #endregion Private Methods

        private void lblAbout_Click(object sender, EventArgs e)
        {
            frmAbout about = new frmAbout();
            about.ShowDialog(this);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void btnCreateImage_Click(object sender, EventArgs e)
        {
            OpenImageDialog();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            if (CreateImage)
            {
                // The flag is cleared before the dialog opens, so the image dialog opens
                // automatically only once.
                CreateImage = false;
                OpenImageDialog();
            }
        }

        private void OpenImageDialog()
        {
            frmCreateImage frmImg = new frmCreateImage();
            frmImg.ShowDialog(this);
        }
    }
}
