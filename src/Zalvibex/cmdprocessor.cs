/*
 * Runs external command-line tools with no window and redirected streams, and gathers each stdout
 * and stderr line into two shared buffers through asynchronous event handlers. Execute runs a tool
 * to the end on a local process and feeds it the lines queued by AddInput. Start, InputCommand and
 * WaitForResponse instead hold an interactive session in Proc, which WaitForExit or Kill ends. The
 * buffers are never cleared, so Output and Error build up across every run on one instance.
 * CancelOperation sets a flag that the wait loops poll.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Zalvibex
{
    public class CmdProcessor
    {
        public String Output;
        public String Error;
        public String ExceptionDesc;
        public int ExitCode;
        /// <summary>
        /// Used only by Execute, in milliseconds; the interactive session uses the timeouts passed
        /// to its wait methods.
        /// </summary>
        public int ExitTimeout = 120000;
        StringBuilder sbFormatOutput = new StringBuilder();
        StringBuilder sbFormatError = new StringBuilder();
        List<String> Input;
        public String WorkingDir;
        public bool SetWorkingDir;
        /// <summary>
        /// Snapshot of the output buffer taken just before a command is sent, so that
        /// WaitForResponse looks only at text produced after it.
        /// </summary>
        String sLastOutput;
        bool bCancel;
        /// <summary>
        /// Null before Start, after a failed start and after WaitForExit or Kill; the session
        /// methods throw "Operation canceled!" when it is null. IsRunning only checks that it is
        /// set, not whether the tool has exited.
        /// </summary>
        Process Proc;
        public CmdProcessor()
        {
            Output = Error = ExceptionDesc = "";
            ExitCode = -1;
            Input = new List<string>();
            SetWorkingDir = false;
            WorkingDir = "";
            Proc = null;
        }
        public void AddInput(string str)
        {
            Input.Add(str);
        }
        public void Start( String sProcess, String sCmd)
        {
            String dir = "";
            if (SetWorkingDir == true)
            {
                // An empty WorkingDir falls back to the current directory. Removing dir plus a
                // backslash turns absolute paths under it into relative ones; with dir C:\work,
                // "C:\work\a.txt" becomes "a.txt".
                if (WorkingDir != "") dir = WorkingDir;
                else dir = System.IO.Path.GetFullPath(".");
                sCmd = sCmd.Replace(dir + "\\", "");
                Logger.LogEntry("CmdProcessor - WorkingDir: " + WorkingDir);
            }
            Proc = new Process();
            Proc.OutputDataReceived += new DataReceivedEventHandler(proc_OutputDataReceived);
            Proc.ErrorDataReceived += new DataReceivedEventHandler(proc_ErrorDataReceived);
            Proc.StartInfo = new ProcessStartInfo(sProcess, sCmd);
            Proc.StartInfo.CreateNoWindow = true;
            Proc.StartInfo.UseShellExecute = false;
            Proc.StartInfo.RedirectStandardError = true;
            Proc.StartInfo.RedirectStandardOutput = true;
            if (SetWorkingDir == true)
                Proc.StartInfo.WorkingDirectory = dir;
            // Always redirected here, because InputCommand writes to this stream.
            Proc.StartInfo.RedirectStandardInput = true;
            try
            {
                Proc.Start();
                Proc.BeginOutputReadLine();
                Proc.BeginErrorReadLine();
                sLastOutput = "";
            }
            catch (Exception ex)
            {
                // On a failed start the text is kept and Proc is nulled, so ExceptionDesc or
                // IsRunning shows the failure, and later session calls throw.
                ExceptionDesc = ex.ToString();
                Proc.Close();
                Proc = null;
            }
        }
        public void InputCommand(String sCmd)
        {
            if (Proc == null)
                throw new Exception("Operation canceled!");
            lock (sbFormatOutput) sLastOutput = sbFormatOutput.ToString();
            if (sCmd != "")
            {
                StreamWriter stmInput = Proc.StandardInput;
                // Write adds no newline, so sCmd must carry its own line ending if the tool reads
                // lines. An empty sCmd only takes the snapshot.
                stmInput.Write(sCmd);
            }
        }
        public void WaitForResponse(String sWait, int nTimeout)
        {
            if (Proc == null)
                throw new Exception("Operation canceled!");
            int nTotal = 0;
            String sOutput = "";
            String sError = "";
            // Polls every 100 ms. The stop checks run before each read, so at least one sleep
            // happens unless the tool has exited or was cancelled. With nTimeout 500 the loop
            // stops after five sleeps, and -1 waits with no limit. An empty sWait stops on any new
            // output.
            while (true)
            {
                if (sWait == "" && sOutput != "") break;
                if (sWait != "" && sOutput.Contains(sWait)) break;
                if (Proc.HasExited) break;
                if (sError != "") break;
                if (nTimeout <= nTotal && nTimeout != -1) break;
                if (bCancel == true) break;
                lock (sbFormatOutput) sOutput = sbFormatOutput.ToString();
                // The buffer only grows by appending, so the snapshot is its prefix, and removing
                // it leaves the text that arrived after the command.
                if (sLastOutput != "")
                    sOutput = sOutput.Replace(sLastOutput, "");
                lock (sbFormatError) sError = sbFormatError.ToString();
                System.Threading.Thread.Sleep(100);
                nTotal += 100;
            }
            // Output receives the whole accumulated buffer, not just this response.
            lock (sbFormatOutput) Output = sbFormatOutput.ToString();
            lock (sbFormatError) Error = sbFormatError.ToString();
            // Any stderr text or a cancel kills the tool and nulls Proc, so later InputCommand
            // calls throw.
            if (Error != "" || bCancel == true)
                Kill();
            bCancel = false;
        }
        public void WaitForExit(int nTimeout)
        {
            if (Proc == null)
                throw new Exception("Operation canceled!");
            int nTotal = 0;
            // With -1, nTotal never advances, so the loop waits until the tool exits. With 1000 it
            // makes up to ten 100 ms checks. On timeout the handle is closed without killing the
            // tool, and ExitCode keeps its old value.
            while (nTotal < nTimeout || nTimeout == -1)
            {
                if (Proc.WaitForExit(100))
                {
                    // The call without a timeout also waits for the asynchronous readers to reach
                    // the end of their streams, so the buffers are complete before they are
                    // copied.
                    Proc.WaitForExit();
                    ExitCode = Proc.ExitCode;
                    break;
                }
                if (nTimeout != -1)
                {
                    nTotal += 100;
                }
                // The throw leaves Proc set and open, so Kill can still stop the tool.
                if (bCancel == true) throw (new Exception("Operation canceled!"));
            }
            lock (sbFormatOutput) Output = sbFormatOutput.ToString();
            lock (sbFormatError) Error = sbFormatError.ToString();
            Proc.Close();
            Proc = null;
        }
        public void CancelOperation()
        {
            bCancel = true;
        }
        public void Kill()
        {
            if (Proc == null)
                throw new Exception("Operation canceled!");
            try
            {
                // Errors such as the tool having already exited are ignored.
                Proc.Kill();
            }
            catch (Exception)
            {
            }
            // Waits only 10 ms; if the tool has not exited by then, ExitCode keeps its previous
            // value.
            if (Proc.WaitForExit(10))
            {
                Proc.WaitForExit();
                ExitCode = Proc.ExitCode;
            }
            lock (sbFormatOutput) Output = sbFormatOutput.ToString();
            lock (sbFormatError) Error = sbFormatError.ToString();
            Proc.Close();
            Proc = null;
        }
        public bool IsRunning()
        {
            if (Proc == null) return false;
            return true;
        }
        public void Execute(String process, String cmd)
        {
            Execute(process, cmd, false);
        }
        /// <summary>
        /// Uses its own local process and never touches Proc, but it shares the buffers with the
        /// session. The working directory here is always the current one, and the WorkingDir field
        /// is ignored.
        /// </summary>
        public void Execute(String process, String cmd, bool kill)
        {
            String dir = "";
            if (SetWorkingDir == true)
            {
                dir = System.IO.Path.GetFullPath(".");
                cmd = cmd.Replace(dir + "\\", "");
                Logger.LogEntry("CmdProcessor - WorkingDir: " + dir + ", Cmd: " + cmd);
            }
            Process proc = new Process();
            proc.OutputDataReceived += new DataReceivedEventHandler(proc_OutputDataReceived);
            proc.ErrorDataReceived += new DataReceivedEventHandler(proc_ErrorDataReceived);
            proc.StartInfo = new ProcessStartInfo(process, cmd);
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.Verb = "runas";
            if( SetWorkingDir == true )
                proc.StartInfo.WorkingDirectory = dir;
            // Without queued lines, stdin is not redirected and the child uses the parent's
            // standard input.
            if (Input.Count > 0)
                proc.StartInfo.RedirectStandardInput = true;
            try
            {
                proc.Start();
                if (Input.Count > 0)
                {
                    StreamWriter stmInput = proc.StandardInput;
                    // Every queued line is written before reading begins; the queue is cleared
                    // only on the success path.
                    foreach (String sInput in Input)
                        stmInput.WriteLine(sInput);
                }
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // ExitTimeout defaults to 120000 ms, which is two minutes. If the tool runs
                // longer, ExitCode keeps its previous value, -1 on a new instance, and the output
                // copied so far is partial; with kill set, the tool is killed then.
                if (proc.WaitForExit(ExitTimeout))
                {
                    proc.WaitForExit();
                    ExitCode = proc.ExitCode;
                }
                else if (kill == true)
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch (Exception)
                    {
                    }
                    proc.WaitForExit();
                }
                lock (sbFormatOutput) Output = sbFormatOutput.ToString();
                lock (sbFormatError) Error = sbFormatError.ToString();
                proc.Close();
                Input.Clear();
            }
            catch (Exception ex)
            {
                ExceptionDesc = ex.ToString();
                // A tool that started is stopped, and the process is released.
                try
                {
                    proc.Kill();
                }
                catch (Exception)
                {
                }
                proc.Close();
            }
        }
        void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // e.Data is null at the end of the stream, which adds nothing. Every read of the
            // buffers takes the same lock, so none runs while a line is appended.
            if (e.Data != null)
                lock (sbFormatOutput) sbFormatOutput.AppendLine(e.Data);
        }
        /// <summary>
        /// Works like the output handler, for stderr lines.
        /// </summary>
        void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                lock (sbFormatError) sbFormatError.AppendLine(e.Data);
        }
    }
}
