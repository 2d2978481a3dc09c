/*
 * Starts the assistant as one copy per session: a named mutex decides ownership, and a second
 * launch only signals a named event so the running copy can show itself, then returns. Run sets
 * Dir and logFile before anything logs, because Log, StartHelper and HelperProblem all read them.
 * The helper is a PowerShell script answering HTTP on localhost, which Http, HelperAlive,
 * WaitHelper and EnsureHelper talk to, and HelperProblem asks PowerShell itself why scripts might
 * be refused. Restart releases the mutex and schedules a fresh copy two seconds later.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Solace
{
    internal static class Program
    {
        /// <summary>
        /// Http prepends it to relative paths such as "api/ping".
        /// </summary>
        public static readonly string Base = "http://localhost:" + Port + "/";
        public static string Dir = "";            // her Jarvis folder - with the server script in it
        public static string DataDir = "";        // writable data, under local app data
        public const string Port = "48765";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        [STAThread]
        static void Main(string[] args)
        {
            // never let a launch error close without a word - log it
            try { Run(args); }
            catch (Exception ex)
            {
                // Recomputes the folder instead of using logFile, since Run may have failed before
                // logFile was set; any write failure is swallowed so Main never throws.
                try { File.AppendAllText(Path.Combine(FindJarvisDir(), "solace-app-log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  couldn't start: " + ex + "\r\n"); } catch { }
            }
        }

        /// <summary>
        /// Keeps Run its own method, so a type-load failure while compiling it surfaces at the call
        /// inside Main's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(string[] args)
        {
            Dir = FindJarvisDir();
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AthenaAssistant");
            try { Directory.CreateDirectory(DataDir); } catch { }
            logFile = Path.Combine(Dir, "solace-app-log.txt");

            // one copy only
            bool createdNew;
            // Owned from the start; createdNew is false when another process in this session
            // already holds the name.
            single = new Mutex(true, @"Local\Solace.App", out createdNew);
            // Opened before the check so both copies share one event; auto-reset clears it after
            // releasing one waiter.
            EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Solace.App.Show");
            if (!createdNew) { showEvent.Set(); return; }

            try { SetCurrentProcessExplicitAppUserModelID("AthenaAssistant.Athena"); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException, where they are logged
            // and the app keeps running.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Log("error: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("fatal: " + e.ExceptionObject);

            // Trims before this run's first line is written.
            TrimLog();
            Log("Solace " + Application.ProductVersion + " starting (" + Dir + ")");
            Application.Run(new MainForm(showEvent, args));
            GC.KeepAlive(single);        // keep the single-copy lock around until we exit
        }

        // the server script sits in the app's folder or a few levels above it
        static string FindJarvisDir()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            // Checks the app folder, its parent and its grandparent: for C:\A\B\C\ that is
            // C:\A\B\C, C:\A\B, then C:\A, returned without a trailing backslash.
            for (int i = 0; i < 3 && d != null; i++)
            {
                if (File.Exists(Path.Combine(d, "jarvis-server.ps1"))) return d.TrimEnd('\\');
                d = Path.GetDirectoryName(d.TrimEnd('\\'));
            }
            // Falls back to Documents\Jarvis whether or not the script is there.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Jarvis");
        }

        static string logFile = "";
        static readonly object logLock = new object();
        public static void Log(string msg)
        {
            // Invariant culture keeps timestamps the same on every locale.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + msg;
            // The lock serialises appends from the UI thread and background tasks; a failed write
            // is dropped.
            lock (logLock) { try { File.AppendAllText(logFile, line + "\r\n", Encoding.UTF8); } catch { } }
        }
        static void TrimLog()
        {
            try
            {
                FileInfo f = new FileInfo(logFile);
                // Length is in bytes but Substring counts characters, keeping the last 200,000
                // characters, which may start mid-line.
                if (f.Exists && f.Length > 400000) { string all = File.ReadAllText(logFile); File.WriteAllText(logFile, all.Substring(all.Length - 200000)); }
            }
            catch { }
        }

        // a short line of the app's own working, also passed on to the helper
        public static void HelperLog(string msg)
        {
            Log(msg);
            // "app: " adds 5 characters, so a 300-character msg sends the prefix plus its first
            // 185 characters; the call runs in the background and failures are ignored.
            Task.Run(() => { try { Http("api/log?m=" + Uri.EscapeDataString(("app: " + msg).Substring(0, Math.Min(190, msg.Length + 5))), 1500); } catch { } });
        }

        public static string Http(string path, int timeoutMs = 1500)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + path);
            // Timeout bounds getting the response, ReadWriteTimeout bounds reading the body.
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            // No proxy, so localhost calls never go through a system proxy; an error status makes
            // GetResponse throw, which callers catch.
            req.Proxy = null;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        public static bool HelperAlive()
        {
            // Any exception or missing "ok":true counts as down; the text match is exact, so "ok":
            // true with a space would not match.
            try { return Http("api/ping", 900).Contains("\"ok\":true"); } catch { return false; }
        }
        public static void StartHelper()
        {
            string script = Path.Combine(Dir, "jarvis-server.ps1");
            if (!File.Exists(script)) { Log("helper script not found: " + script); return; }
            string psExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            // The RemoteSigned policy applies only to this PowerShell process; the process is not
            // waited on, so callers poll for it.
            ProcessStartInfo psi = new ProcessStartInfo(psExe, "-NoProfile -STA -ExecutionPolicy RemoteSigned -File \"" + script + "\" -NoWindow");
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = Dir;
            Process.Start(psi)?.Dispose();
            Log("started her helper");
        }
        public static void Restart()          // bow out and bring up a fresh copy of this app
        {
            try { single.ReleaseMutex(); } catch { }
            try { single.Dispose(); } catch { }
            string me = Application.ExecutablePath;
            // The two-second wait lets this process exit first; the empty "" is start's window
            // title, so the quoted path is not taken as one.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & start \"\" \"" + me + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(me) });
            Environment.Exit(0);
        }
        static Mutex single;

        // is her helper answering? - keep asking until it does or the time's up
        public static bool WaitHelper(int waitMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 500 ms, and each ping can take up to 900 ms, so the total can overrun
            // waitMs; a waitMs of zero or less returns false without pinging.
            while (sw.ElapsedMilliseconds < waitMs) { if (HelperAlive()) return true; Thread.Sleep(500); }
            return false;
        }

        // why her helper probably didn't start - some Windows systems won't let it run
        public static string HelperProblem()
        {
            if (!File.Exists(Path.Combine(Dir, "jarvis-server.ps1")))
            {
                Log("helper check: jarvis-server.ps1 is missing");
                return "part of Solace is missing (an antivirus may have removed it).\nInstalling Solace again should fix it.";
            }
            string diag = "";          // what Windows has to say about running it at all
            try
            {
                string psExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
                // Prints the language mode, then one Scope=Policy line per scope, which are later
                // matched below.
                ProcessStartInfo di = new ProcessStartInfo(psExe, "-NoProfile -Command \"$ExecutionContext.SessionState.LanguageMode; Get-ExecutionPolicy -List | ForEach-Object { '' + $_.Scope + '=' + $_.ExecutionPolicy }\"");
                di.UseShellExecute = false; di.CreateNoWindow = true; di.RedirectStandardOutput = true; di.RedirectStandardError = true;
                using (Process dp = Process.Start(di))
                {
                    // Both streams are read before waiting so a full pipe cannot stall the child.
                    Task<string> so = dp.StandardOutput.ReadToEndAsync(), se = dp.StandardError.ReadToEndAsync();
                    // Output is flattened to one line; after 15 s the child is killed.
                    if (dp.WaitForExit(15000)) diag = (so.Result + " " + se.Result).Replace("\r", " ").Replace("\n", " ").Trim();
                    else { try { dp.Kill(); } catch { } diag = "PowerShell didn't answer"; }
                }
            }
            catch (Exception ex) { diag = "PowerShell wouldn't start: " + ex.Message; }
            Log("helper check: " + diag);
            // Checked in order: constrained language first, then a blocking Group Policy scope,
            // then the two failure texts above that start with "PowerShell".
            if (diag.Contains("ConstrainedLanguage"))
                return "Windows is blocking scripts on this PC (Smart App Control or a work policy).";
            if (Regex.IsMatch(diag, "(MachinePolicy|UserPolicy)=(AllSigned|Restricted)"))
                return "a policy on this PC blocks scripts.";
            if (diag.StartsWith("PowerShell")) return diag + ".";
            return "an antivirus may be blocking it.";
        }

        // her helper quietly running - start it if it isn't
        public static bool EnsureHelper(int waitMs)
        {
            // Unlike WaitHelper, this starts the helper when needed; a start failure returns false
            // at once.
            if (HelperAlive()) return true;
            try { StartHelper(); } catch (Exception ex) { Log("couldn't start her helper: " + ex.Message); return false; }
            Stopwatch sw = Stopwatch.StartNew();
            // Sleeps before each ping to give the new process time to begin listening.
            while (sw.ElapsedMilliseconds < waitMs) { Thread.Sleep(400); if (HelperAlive()) return true; }
            return false;
        }
    }
}
