/*
 * Tests drive the main form and its dialogs through their private controls and click handlers,
 * reached by field and method name. The device list comes from a text file named by the
 * USBSCRUB_DEVICES environment variable. Each line holds a class GUID, "absent" or "present", an
 * instance path and, optionally, "veto". The tests check the report text and which lines remain in
 * that file after a run. The variable is process-wide, so each test that depends on it sets it
 * before building its form.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace USBScrub.Tests
{
    public class MainFormTests
    {
        const string Disks = "4d36e967-e325-11ce-bfc1-08002be10318";
        const string Usb = "36fc9e60-c465-11cf-8056-444553540000";
        const string Volumes = "71a27cdd-812a-11d0-bec7-08002be2092f";

        /// <summary>
        /// Clicks Run and copies the report text while the report dialog is open. The callback
        /// returns true to say it is done, and Assert.True fails the test if WhileShown reports
        /// that the dialog never came.
        /// </summary>
        static string RunAndReadReport(frmMain form)
        {
            string report = null;
            Assert.True(Helpers.WhileShown<frmDiagReport>(() => Helpers.Click(form, "btnRun_Click"), dlg =>
            {
                report = Helpers.Field<TextBox>(dlg, "txtReport").Text;
                return true;
            }));
            return report;
        }

        [Fact]
        public void Run_UninstallsDisconnectedUsbDevices_AndHubsOnlyWhenChecked()
        {
            // Seven lines: one present disk, one IDE disk, one USB hub, one root hub, two
            // removable USBSTOR/volume entries and one vetoed disk, so each filter in the run is
            // hit.
            string list = Path.Combine(Helpers.NewFolder(), "devices.txt");
            File.WriteAllLines(list, new[]
            {
                Disks + " absent USBSTOR\\DISK&VEN_A&PROD_B\\1&0",
                Disks + " present USBSTOR\\DISK&VEN_C&PROD_D\\2&0",
                Disks + " absent IDE\\DISKXYZ\\3&0",
                Disks + " absent USBSTOR\\DISK&VEN_E&PROD_F\\4&0 veto",
                Usb + " absent USB\\VID_05E3&PID_0608\\5&1",
                Usb + " absent USB\\ROOT_HUB20\\6&0",
                Volumes + " absent STORAGE\\VOLUME\\_??_USBSTOR#DISK&VEN_A#7",
            });
            Environment.SetEnvironmentVariable("USBSCRUB_DEVICES", list);
            using (frmMain form = new frmMain(false))
            {
                form.Show();
                // Hubs are unchecked for the first run so the VID_05E3 hub line must survive it.
                Helpers.Field<CheckBox>(form, "cbClearHubs").Checked = false;
                string report = RunAndReadReport(form);

                // With hubs off, the first run removes the 1&0 disk and its VEN_A volume (2
                // successes) and fails on the vetoed 4&0 disk (1 failure). It skips the present
                // disk, the IDE disk and both hubs, so 7 - 2 = 5 lines remain.
                Assert.StartsWith("Unable to uninstall all old USB drives!", report);
                Assert.Contains("Failed to remove:", report);
                Assert.Contains("USBSTOR\\DISK&VEN_E&PROD_F\\4&0", report);
                Assert.Contains("Total failures: 1", report);
                Assert.Contains("USBSTOR\\DISK&VEN_A&PROD_B\\1&0", report);
                Assert.Contains("STORAGE\\VOLUME\\_??_USBSTOR#DISK&VEN_A#7", report);
                Assert.Contains("Total successful: 2", report);
                Assert.DoesNotContain("VID_05E3", report);
                string[] left = File.ReadAllLines(list);
                Assert.Equal(5, left.Length);
                Assert.Contains(left, l => l.Contains("VID_05E3&PID_0608"));
                Assert.DoesNotContain(left, l => l.Contains("VEN_A"));

                // Dropping the veto line leaves 4 lines. With hubs on, only the VID_05E3 hub goes
                // (1 success), leaving 3: the present disk, the IDE disk and ROOT_HUB20, which
                // stays even when hubs are cleared.
                File.WriteAllLines(list, left.Where(l => !l.EndsWith("veto")));
                Helpers.Field<CheckBox>(form, "cbClearHubs").Checked = true;
                report = RunAndReadReport(form);
                Assert.StartsWith("All old USB drives successfully uninstalled!", report);
                Assert.Contains("USB\\VID_05E3&PID_0608\\5&1", report);
                Assert.Contains("Total successful: 1", report);
                left = File.ReadAllLines(list);
                Assert.Equal(3, left.Length);
                Assert.DoesNotContain(left, l => l.Contains("VID_05E3"));
            }
        }

        [Fact]
        public void Run_ReportsAnError_WhenTheDeviceListCannotBeRead()
        {
            Environment.SetEnvironmentVariable("USBSCRUB_DEVICES", Path.Combine(Helpers.NewFolder(), "missing.txt"));
            using (frmMain form = new frmMain(false))
            {
                form.Show();
                string report = RunAndReadReport(form);
                Assert.Contains("An error occurred while retrieving the list of devices.", report);
                // Counting lines that start "An error" checks that the failure is reported once,
                // not repeated.
                Assert.Equal(1, report.Split('\n').Count(l => l.StartsWith("An error")));
            }
        }

        [Fact]
        public void CleanOldDrives_CannotBeUnchecked()
        {
            using (frmMain form = new frmMain(false))
            {
                // The box snaps back to checked, so cleaning old drives is always part of a run.
                CheckBox box = Helpers.Field<CheckBox>(form, "cbCleanDrives");
                box.Checked = false;
                Assert.True(box.Checked);
            }
        }

        [Fact]
        public void Close_ExitsTheApplication()
        {
            // Not in a using block, since closing the form is the behaviour under test.
            frmMain form = new frmMain(false);
            form.Show();
            Helpers.Click(form, "btnClose_Click");
            Assert.False(form.Visible);
            // takes the quit message that Exit posts off the queue, before other tests' dialogs
            Application.DoEvents();
        }

        [Fact]
        public void AboutLink_OpensTheAboutDialog_WithTheVersion()
        {
            // The expected version comes from the assembly itself, so the test follows whatever
            // version is built.
            string version = typeof(frmMain).Assembly.GetName().Version.ToString();
            using (frmMain form = new frmMain(false))
            {
                form.Show();
                string text = null;
                Assert.True(Helpers.WhileShown<frmAbout>(() => Helpers.Click(form, "lblAbout_Click"), dlg =>
                {
                    text = Helpers.Field<Label>(dlg, "lblVersion").Text;
                    return true;
                }));
                Assert.Contains(version, text);
            }
        }

        [Fact]
        public void ImageStart_OpensCreateImage_WhichWritesAnImageOfTheChosenDrive()
        {
            // Neither size is a whole number of megabytes, yet both are listed as 2 MB and 3 MB.
            // The byte-for-byte image check also covers the tail past the last full megabyte.
            Helpers.NewDrives(2 * 1048576 + 3000, 3 * 1048576 + 512);
            string image = Path.Combine(Helpers.NewFolder(), "drive1.img");
            var bar = new System.Collections.Generic.List<int>();
            string status = null;
            string[] items = null;
            using (frmMain form = new frmMain(true))
            {
                // frmMain(true) opens the create-image dialog as it is shown. The callback sets up
                // the copy only on its first call, when no drive is selected yet. Later calls
                // sample the progress bar and status, and returning btnCreate.Enabled reports done
                // once the button is enabled again.
                Assert.True(Helpers.WhileShown<frmCreateImage>(() => form.Show(), dlg =>
                {
                    ComboBox drives = Helpers.Field<ComboBox>(dlg, "cboDrive");
                    if (drives.SelectedIndex < 0)
                    {
                        items = drives.Items.Cast<string>().ToArray();
                        // Index 1 is PhysicalDrive1, the 3 MB drive, which is what
                        // Helpers.Drive(1) is compared with below.
                        drives.SelectedIndex = 1;
                        Helpers.Field<TextBox>(dlg, "txtImageFile").Text = image;
                        Helpers.Click(dlg, "btnCreate_Click");
                    }
                    bar.Add(Helpers.Field<ProgressBar>(dlg, "progressBar1").Value);
                    status = Helpers.Field<Label>(dlg, "lblStatus").Text;
                    return Helpers.Field<Button>(dlg, "btnCreate").Enabled;
                }));
            }
            Assert.Equal(new[] { "\\\\.\\PhysicalDrive0 (2 MB)", "\\\\.\\PhysicalDrive1 (3 MB)" }, items);
            Assert.StartsWith("Done!", status);
            Assert.Equal(File.ReadAllBytes(Helpers.Drive(1)), File.ReadAllBytes(image));
            Assert.Contains(bar, v => v > 0);
        }

        [Fact]
        public void CreateImage_WithoutAFileName_ShowsAMessageAndStartsNothing()
        {
            Helpers.NewDrives(1048576);
            using (frmCreateImage dlg = new frmCreateImage())
            {
                Helpers.Field<ComboBox>(dlg, "cboDrive").SelectedIndex = 0;
                // A single space counts as no file name, so the name check rejects blank names
                // too.
                Helpers.Field<TextBox>(dlg, "txtImageFile").Text = " ";
                Helpers.Click(dlg, "btnCreate_Click");
                Assert.Equal("Enter a name for the image file.", Helpers.Field<Label>(dlg, "lblStatus").Text);
                // Create stays enabled, which shows that no copy was started.
                Assert.True(Helpers.Field<Button>(dlg, "btnCreate").Enabled);
            }
        }
    }
}
