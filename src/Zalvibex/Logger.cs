/*
 * Collects log lines in a static string under a lock and appends them to a file when flushed.
 * StartLog should run first: it moves the target to a Zalvibex folder on the application's drive
 * and offers to delete an oversized file. It then writes a header line and flushes. Any flush
 * before that appends to log.txt in the working directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace Zalvibex
{
    public static class Logger
    {
        public const bool Logging = false;
        public const bool ExtendedLogging = false;

        static string Log = "";
        /// <summary>
        /// A relative default, used only until StartLog replaces it.
        /// </summary>
        static string FileName = "log.txt";
        static object thisLock = new object();

        public static bool LogStarted = false;

        public static void LogEntry(string txt)
        {
            lock (thisLock)
            {
                // Entries are only buffered here, and nothing reaches disk until WritePending
                // runs.
                Log += txt + "\r\n";
            }
        }

        public static void StartLog()
        {
            // GetPathRoot keeps the trailing backslash, so a startup path of E:\Tools gives
            // E:\Zalvibex\log.txt.
            string RootDrive = Path.GetPathRoot(Application.StartupPath);

            FileName = RootDrive + "Zalvibex\\log.txt";

            CheckLogSize();

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            LogEntry("-------------" + " " + DateTime.Now + " ------------ " + "Log begins (" + version + ")");

            WritePending();

            LogStarted = true;
        }

        public static void CheckLogSize()
        {
            if (File.Exists(FileName))
            {
                FileInfo fi = new FileInfo(FileName);

                // The limit is 2,097,152 bytes, so a file of exactly that size is not reported.
                if (fi.Length > 2 * 1024 * 1024)
                {
                    DialogResult dr = MessageBox.Show("The application log file has grown larger than 2MB.  This may cause the application to perform slowly! Would you like to clear the log file?", "Log File Oversize", MessageBoxButtons.YesNo);

                    if (dr == DialogResult.Yes)
                    {
                        // If the user answers No, later entries keep appending to the large file.
                        // After a delete, the next append creates a new file.
                        File.Delete(FileName);
                    }
                }
            }
        }

        public static void EndLog(int DeviceCount)
        {
            LogEntry("\r\n-------------" + " " + DateTime.Now + " ------------ " + "Log ends (" + "Total Devices: " + DeviceCount.ToString() + ")\r\n");

            WritePending();
        }

        public static void WritePending()
        {
            lock (thisLock)
            {
                // File.AppendAllText does not create missing folders. GetFullPath also turns a
                // bare "log.txt" into an absolute path, so GetDirectoryName never returns an empty
                // string here.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
                File.AppendAllText(FileName, Log);
                // The buffer is cleared under the same lock as the append, so entries logged at
                // the same time are neither lost nor written twice.
                Log = "";
            }
        }
    }
}
