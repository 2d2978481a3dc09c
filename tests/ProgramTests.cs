/*
 * One test a job of Program and MainForm. Started copies of the app, and the helpers they start,
 * run from a fresh temp folder and are stopped by process id at the end of each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Solace.Tests
{
    /// <summary>
    /// Several tests overwrite the static Program.Dir; xUnit runs the tests of one class one after
    /// another, so those writes don't clash.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The folder this test assembly runs from, where the built Solace.exe and
        /// jarvis-server.ps1 are expected to sit; every copy is taken from here.
        /// </summary>
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

        static string NewDir()
        {
            // A GUID in "N" form is 32 hex digits with no dashes, so each folder is new and its
            // name needs no quoting.
            string d = Path.Combine(Path.GetTempPath(), "solace-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// A fresh folder holding only the helper script, for tests that call Program in this
        /// process after pointing Program.Dir at it.
        /// </summary>
        static string WithScript()
        {
            string d = NewDir();
            File.Copy(Path.Combine(Built, "jarvis-server.ps1"), Path.Combine(d, "jarvis-server.ps1"));
            return d;
        }

        // a copy of the built app in its own folder, started the way a user starts it
        static string StartCopy(string d)
        {
            File.Copy(Path.Combine(Built, "Solace.exe"), Path.Combine(d, "Solace.exe"));
            // Passing true lets this run on a folder that already holds the script, where
            // File.Copy would otherwise throw an IOException.
            File.Copy(Path.Combine(Built, "jarvis-server.ps1"), Path.Combine(d, "jarvis-server.ps1"), true);
            // The path is quoted because the temp folder may contain spaces; the process is not
            // waited on, and the test watches it through its log instead.
            Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(d, "Solace.exe") + "\"") { UseShellExecute = false });
            return Path.Combine(d, "solace-app-log.txt");
        }

        /// <summary>
        /// Polls every 200 ms for up to ms, which defaults to 20000, or about 100 reads, and
        /// returns as soon as done accepts the text; on timeout it returns the last text read, so
        /// the caller's assert fails showing what was there.
        /// </summary>
        static string WaitFor(string file, Func<string, bool> done, int ms = 20000)
        {
            string text = "";
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                // A log the app has not created yet throws FileNotFoundException, an IOException,
                // which is swallowed so the loop just waits.
                try
                {
                    // FileShare.ReadWrite lets this open the log while the app still holds it open
                    // for writing.
                    using (var r = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        text = r.ReadToEnd();
                    if (done(text)) return text;
                }
                catch (IOException) { }
                Thread.Sleep(200);
            }
            return text;
        }

        /// <summary>
        /// Splitting gives one more piece than there are matches: "a X b X" splits into "a ", " b "
        /// and "", so Count of "X" is 2.
        /// </summary>
        static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        // stops every process whose command line names the folder: app copies, cmd.exe, helpers
        static void KillStarted(string d)
        {
            // Three rounds with a half-second pause also catch processes that were started by ones
            // killed in an earlier round.
            for (int round = 0; round < 3; round++)
            {
                foreach (string p in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    // Entries of /proc that aren't numbers are skipped, and so is the test runner,
                    // so it never kills itself.
                    if (!int.TryParse(Path.GetFileName(p), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                    try
                    {
                        // A process that exits between the listing and this read throws, and the
                        // empty catch moves on to the next one.
                        if (!File.ReadAllText(Path.Combine(p, "cmdline")).Contains(d)) continue;
                        using (Process proc = Process.GetProcessById(pid)) { proc.Kill(); proc.WaitForExit(5000); }
                    }
                    catch { }
                }
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void StartedAppLogsStartingInItsFolder()
        {
            string d = NewDir();
            try
            {
                string text = WaitFor(StartCopy(d), t => t.Contains(" starting ("));
                // The anchored pattern requires the log's first line to begin with a timestamp,
                // the app name, a version, then "starting (" and the app's own folder.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  Solace [\d.]+ starting \(" + d, text);
            }
            finally { KillStarted(d); }
        }

        [Fact]
        public void LongLogIsTrimmedToItsLast200000CharactersBeforeTheFirstLine()
        {
            string d = NewDir();
            // Each line is 16 characters ("old line " plus 5 digits plus \r\n), so 30000 lines
            // make 480000 characters, well past the 200000 kept.
            string old = string.Concat(Enumerable.Range(0, 30000).Select(i => "old line " + i.ToString("D5") + "\r\n"));
            File.WriteAllText(Path.Combine(d, "solace-app-log.txt"), old);
            try
            {
                string text = WaitFor(StartCopy(d), t => t.Contains(" starting ("));
                // 200000 is 12500 whole lines of 16 characters, so the kept part starts on a line
                // boundary and the new starting line follows right after it.
                Assert.StartsWith(old.Substring(old.Length - 200000), text);
                Assert.Contains(" starting (", text.Substring(200000).Split('\n')[0]);
            }
            finally { KillStarted(d); }
        }

        [Fact]
        public void ShowEventBringsBackAMinimizedOrHiddenWindow()
        {
            Exception failed = null;
            // The form is built and pumped on its own STA thread; any exception is carried out and
            // rethrown on the test thread.
            Thread ui = new Thread(() =>
            {
                try
                {
                    Program.Dir = NewDir();
                    // AutoReset means each Set releases one WaitOne of the form's background
                    // thread, so the two Sets bring the window back twice.
                    EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset);
                    using (MainForm form = new MainForm(show, new string[0]))
                    {
                        form.Show();
                        form.WindowState = FormWindowState.Minimized;
                        show.Set();
                        // The form's thread queues BringBack with BeginInvoke, and it only runs
                        // while this thread pumps messages.
                        Pump(() => form.WindowState == FormWindowState.Normal);
                        Assert.Equal(FormWindowState.Normal, form.WindowState);
                        form.Hide();
                        show.Set();
                        Pump(() => form.Visible);
                        Assert.True(form.Visible);
                    }
                }
                catch (Exception ex) { failed = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            if (failed != null) throw failed;
        }

        static void Pump(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Gives up after 5 seconds so the following assert fails instead of hanging.
            while (!done() && sw.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void EnsureHelperStartsTheHelperWhichTakesTheAppsLines()
        {
            Program.Dir = WithScript();
            try
            {
                Assert.False(Program.HelperAlive());
                Assert.False(Program.WaitHelper(1000));
                Assert.True(Program.EnsureHelper(20000));
                Assert.True(Program.HelperAlive());
                Assert.True(Program.WaitHelper(1000));
                // 180 x's, 10 digits and 110 y's make 300 characters; the helper log should keep
                // the first 185, through "01234", then end the line.
                string longMsg = new string('x', 180) + "0123456789" + new string('y', 110);
                Program.HelperLog("short");
                Program.HelperLog(longMsg);
                string text = WaitFor(Path.Combine(Program.Dir, "jarvis-server-log.txt"), t => Count(t, "  app: ") == 2);
                // Line endings are turned into \r\n here so the match holds whichever ending the
                // helper wrote.
                Assert.Contains("  app: short\r\n", text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                Assert.Contains("  app: " + longMsg.Substring(0, 185) + Environment.NewLine, text);
            }
            finally { KillStarted(Program.Dir); }
        }

        [Theory]
        [InlineData(null, "part of Solace is missing")]
        [InlineData("", "PowerShell wouldn't start: ")]
        [InlineData("FullLanguage\nMachinePolicy=Undefined\nLocalMachine=RemoteSigned", "an antivirus may be blocking it.")]
        [InlineData("ConstrainedLanguage\nMachinePolicy=Undefined", "Windows is blocking scripts on this PC")]
        [InlineData("FullLanguage\nMachinePolicy=Undefined\nUserPolicy=AllSigned", "a policy on this PC blocks scripts.")]
        public void HelperProblemTellsWhyFromWhatPowerShellSays(string says, string expected)
        {
            Program.Dir = says == null ? NewDir() : WithScript();
            string path = Environment.GetEnvironmentVariable("PATH");
            // a PowerShell that prints what is given, found on PATH as the code asks for it
            if (says != "")
                foreach (string name in new[] { @"WindowsPowerShell\v1.0\powershell.exe", "WindowsPowerShell/v1.0/powershell.exe" })
                {
                    // Both the backslash and slash forms are made, because on Linux a backslash is
                    // an ordinary character in a file name.
                    string exe = Path.Combine(Program.Dir, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(exe));
                    File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' '" + says + "'\n");
                    Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
                }
            // With says empty, PATH holds only system folders, so no powershell.exe is found at
            // all.
            Environment.SetEnvironmentVariable("PATH", says == "" ? "/usr/bin:/bin" : Program.Dir + ":" + path);
            // PATH is restored in finally so later tests still find mono and chmod.
            try { Assert.StartsWith(expected, Program.HelperProblem()); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void RestartControlBringsUpAFreshCopy()
        {
            string d = NewDir();
            try
            {
                string log = StartCopy(d);
                // MainForm logs a line starting "Her helper" after EnsureHelper returns, so by
                // then the window has been shown.
                WaitFor(log, t => t.Contains("Her helper"));
                // In the 360x120 window the 32-pixel Restart button is docked at the bottom,
                // spanning y 88 to 120, so the point at 180, 105 falls inside it.
                Process x = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name \"^Solace$\" mousemove --window %1 180 105 click 1") { UseShellExecute = false });
                x.WaitForExit();
                // A second "starting (" line in the same log shows that the restarted copy started
                // in this folder.
                string text = WaitFor(log, t => Count(t, " starting (") == 2);
                Assert.Equal(2, Count(text, " starting ("));
            }
            finally { KillStarted(d); }
        }
    }
}
