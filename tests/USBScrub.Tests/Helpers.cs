using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The stand-ins read their folders from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBScrub.Tests
{
    static class Helpers
    {
        /// <summary>
        /// A new folder for the disk stand-in, with a drive file PhysicalDriveN of random bytes for
        /// each size given, and USBSCRUB_DRIVES pointed at it.
        /// </summary>
        public static string NewDrives(params int[] sizes)
        {
            string dir = NewFolder();
            Environment.SetEnvironmentVariable("USBSCRUB_DRIVES", dir);
            Random rnd = new Random(sizes.Sum());
            for (int i = 0; i < sizes.Length; i++)
            {
                byte[] data = new byte[sizes[i]];
                rnd.NextBytes(data);
                File.WriteAllBytes(Drive(i), data);
            }
            return dir;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "usbscrub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Drive(int n)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("USBSCRUB_DRIVES"), "PhysicalDrive" + n);
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Raises a form's event handler, as a click does.
        /// </summary>
        public static void Click(object form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        /// <summary>
        /// Runs action; while its modal dialog of type T is open, step gets it on every tick until
        /// step answers true (or a minute has passed), then the dialog is closed. Answers whether
        /// the dialog was seen.
        /// </summary>
        public static bool WhileShown<T>(Action action, Func<T, bool> step) where T : Form
        {
            bool seen = false;
            Stopwatch clock = Stopwatch.StartNew();
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    seen = true;
                    if (step(form) || clock.Elapsed.TotalSeconds > 60)
                    {
                        timer.Stop();
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return seen;
        }

        /// <summary>
        /// Runs a tool to its end and answers its standard output; a failure fails the test.
        /// </summary>
        public static string Run(string tool, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["MTOOLS_SKIP_CHECK"] = "1";
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, tool + " " + args + ": " + error);
                return output;
            }
        }
    }
}
