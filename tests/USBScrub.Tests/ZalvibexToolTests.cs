/*
 * Tests the Logger and CmdProcessor. Logger gathers entries between StartLog and EndLog and writes
 * a footer. CmdProcessor runs /bin/sh in two ways: Execute runs a command to completion with
 * queued input, an optional working directory and a kill on timeout, while Start, InputCommand,
 * WaitForResponse and WaitForExit drive an interactive session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;
using Zalvibex;

namespace USBScrub.Tests
{
    public class ZalvibexToolTests
    {
        [Fact]
        public void Logger_WritesTheLogOnce_BetweenStartAndEnd()
        {
            // A fresh GUID lets the assertions count only this run's entries even if the file
            // holds other text.
            string id = Guid.NewGuid().ToString("N");
            Logger.StartLog();
            // FileName is private and static, so reflection reads it after StartLog.
            string file = (string)typeof(Logger).GetField("FileName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Logger.LogEntry(id + " one");
            Logger.LogEntry(id + " two");
            Logger.LogEntry(id + " three");
            Logger.EndLog(2);

            string log = File.ReadAllText(file);
            // Entries appear in order with CRLF endings, then a blank line and a footer carrying
            // the count passed to EndLog.
            Assert.Matches(id + " one\r\n" + id + " two\r\n" + id + " three\r\n\r\n-+ .* Log ends \\(Total Devices: 2\\)", log);
            // Exactly three matches shows each entry was written once.
            Assert.Equal(3, Regex.Matches(log, id).Count);
        }

        [Fact]
        public void Execute_ReturnsOutputErrorAndExitCode_WithAndWithoutKill_AndKillsAToolPastTheTimeout()
        {
            // Runs once with kill off and once with it on; both must report the same output.
            foreach (bool kill in new[] { false, true })
            {
                CmdProcessor cmd = new CmdProcessor();
                cmd.Execute("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", kill);
                Assert.Equal("", cmd.ExceptionDesc);
                Assert.StartsWith("out", cmd.Output);
                Assert.StartsWith("err", cmd.Error);
                Assert.Equal(3, cmd.ExitCode);
            }

            // exec replaces the shell with sleep under the same pid, which echo $$ printed.
            CmdProcessor slow = new CmdProcessor();
            slow.ExitTimeout = 500;
            slow.Execute("/bin/sh", "-c \"echo $$; exec sleep 30\"", true);
            int pid = int.Parse(slow.Output.Trim());
            // GetProcessById throws ArgumentException when no process has that pid, showing sleep
            // was killed after 500 ms.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }

        [Fact]
        public void Execute_FeedsQueuedInputLines_InTheWorkingDirectory()
        {
            CmdProcessor cmd = new CmdProcessor();
            cmd.SetWorkingDir = true;
            cmd.AddInput("first");
            cmd.AddInput("second");
            cmd.Execute("/bin/sh", "-c \"read a; read b; echo $b $a; pwd\"");
            // Carriage returns and trailing space are stripped so the comparison holds across
            // line-ending styles.
            Assert.Equal("second first\n" + Directory.GetCurrentDirectory() + "\n", cmd.Output.Replace("\r", "").TrimEnd() + "\n");
        }

        [Fact]
        public void Session_AnswersACommand_ThenExitsWithItsCode()
        {
            CmdProcessor cmd = new CmdProcessor();
            cmd.Start("/bin/sh", "");
            Assert.True(cmd.IsRunning());
            cmd.InputCommand("echo ready\n");
            cmd.WaitForResponse("ready", 5000);
            Assert.Contains("ready", cmd.Output);
            cmd.InputCommand("exit 4\n");
            cmd.WaitForExit(5000);
            Assert.Equal(4, cmd.ExitCode);
            Assert.False(cmd.IsRunning());
            // Once the tool has exited, further input throws with this message.
            Assert.Equal("Operation canceled!", Assert.Throws<Exception>(() => cmd.InputCommand("echo\n")).Message);
        }

        [Fact]
        public void WaitForResponse_EndsOnErrorText_AndKillsTheTool()
        {
            CmdProcessor cmd = new CmdProcessor();
            cmd.Start("/bin/sh", "");
            cmd.InputCommand("echo broken >&2\n");
            // A timeout of -1 still returns, because error text arrived and ended the wait.
            cmd.WaitForResponse("never", -1);
            Assert.Contains("broken", cmd.Error);
            Assert.False(cmd.IsRunning());
            // With the tool already killed, WaitForExit throws.
            Assert.Throws<Exception>(() => cmd.WaitForExit(100));
        }
    }
}
