/*
 * Starts the program in one of several modes chosen by the command-line arguments: version check,
 * elevated setup, install, uninstall, guard, or, by default, the kiosk itself. Guard relaunches
 * the same executable with no arguments and reopens it after unexpected exits. The kiosk allows
 * one instance per session, starts the scanner bridge and shows the kiosk window. Both modes talk
 * through exit codes, and both log to a size-capped file under the per-user local application data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class KioskApp
{
    internal const string Title = "TalveRel";
    internal const string Version = "2.0.3";
    internal const string Home = "https://timecard.clinic.example/";
    /// <summary>
    /// IsTrusted compares a page's scheme, host and port against these entries, with no path or
    /// trailing slash.
    /// </summary>
    internal static readonly string[] Trusted = new[] {
        "https://timecard.clinic.example",
        "https://employee.clinic.example"
    };
    /// <summary>
    /// Guard stops on ExitByAdmin or ExitAlreadyRunning, reopens quickly on ExitRestart, and
    /// reopens after a longer pause on any other code.
    /// </summary>
    internal const int ExitByAdmin = 0, ExitAlreadyRunning = 3, ExitRestart = 4;

    internal static string LocalData
    {
        get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
    }
    internal static string StationRoot
    {
        get { return Path.Combine(LocalData, "Dalrenor", "Time Card Fingerprint"); }
    }
    internal static string AppRoot
    {
        get { return Path.Combine(LocalData, "Dalrenor", "Time Card"); }
    }
    internal static string LogFile
    {
        get { return Path.Combine(AppRoot, "time-card.log"); }
    }

    /// <summary>The station chooses full-screen or a resizable window.</summary>
    static string WindowModeFile
    {
        get { return Path.Combine(AppRoot, "window-mode.txt"); }
    }
    internal static bool FullScreen
    {
        get {
            // Only a file whose trimmed text is "full" selects full screen; a missing file or a
            // read error means a window.
            try { return File.Exists(WindowModeFile)
                && File.ReadAllText(WindowModeFile).Trim() == "full"; }
            catch { return false; }
        }
        set {
            try {
                Directory.CreateDirectory(AppRoot);
                // A failed save is logged rather than thrown, so the caller continues with the
                // mode unsaved.
                File.WriteAllText(WindowModeFile, value ? "full" : "window");
            } catch (Exception ex) { Log("Window mode was not saved: " + ex.Message); }
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // --version returns before any UI setup, so it only confirms that the executable runs.
        if (args.Length == 1 && args[0] == "--version") return 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            if (args.Length == 2 && args[0] == "--elevated-setup")
                return Companion.ConfigureWindows(args[1]);
            if (args.Length == 1 && args[0] == "--install")
                return Installer.Run(() => Installer.Install());
            if (args.Length >= 1 && args.Length <= 2 && args[0] == "--uninstall")
                return Installer.Run(() => Installer.Uninstall(args.Length == 2 ? args[1] : ""));
            if (args.Length == 1 && args[0] == "--guard")
                return Guard();
            return RunKiosk();
        } catch (Exception ex) {
            Log("Stopped: " + ex);
            // StationException messages are shown as written, and any other error gets a generic
            // one; the returned 1 makes Guard reopen the kiosk.
            string message = ex is StationException ? ex.Message
                : "TalveRel could not start. Restart the computer, or ask the administrator to reinstall it.";
            MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    internal static void Log(string line)
    {
        try {
            Directory.CreateDirectory(AppRoot);
            var info = new FileInfo(LogFile);
            // Once the log passes 512 KiB (524,288 bytes) it is deleted and restarted. All errors
            // are swallowed, so logging never breaks its caller.
            if (info.Exists && info.Length > 512 * 1024) File.Delete(LogFile);
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + "  " + line + Environment.NewLine);
        } catch (Exception) { }
    }

    static int Guard()
    {
        bool owner;
        // The Local\ mutex allows one guard per user session; a second guard exits with
        // ExitAlreadyRunning.
        using (new Mutex(true, @"Local\TalveRelGuard", out owner)) {
            if (!owner) return ExitAlreadyRunning;
            string executable = Application.ExecutablePath;
            var exits = new Queue<DateTime>();
            while (true) {
                int code;
                using (Process child = Process.Start(new ProcessStartInfo(executable) {
                    UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)
                })) { child.WaitForExit(); code = child.ExitCode; }
                if (code == ExitByAdmin || code == ExitAlreadyRunning) return 0;
                Log("Kiosk closed with code " + code + "; reopening.");
                exits.Enqueue(DateTime.UtcNow);
                // Only exits from the last three minutes are counted. The current exit is already
                // queued, so the fifth exit inside that window brings a 60-second wait, while
                // ExitRestart otherwise waits 0.5 seconds and other codes 3 seconds.
                while (exits.Count > 0 && DateTime.UtcNow - exits.Peek() > TimeSpan.FromMinutes(3))
                    exits.Dequeue();
                Thread.Sleep(exits.Count >= 5 ? 60000 : (code == ExitRestart ? 500 : 3000));
            }
        }
    }

    static int RunKiosk()
    {
        // The event is opened before the mutex check, so a second launch can signal the running
        // window and then exit with ExitAlreadyRunning.
        using (var openRequest = new EventWaitHandle(
            false, EventResetMode.AutoReset, @"Local\TalveRelOpen")) {
        bool own;
        using (var mutex = new Mutex(true, @"Local\TalveRelKiosk", out own)) {
            if (!own) {
                openRequest.Set();
                return ExitAlreadyRunning;
            }
            Log("Starting version " + Version + ".");
            Reader.LoadSdk();
            Station station = new Station(Path.Combine(StationRoot, "station.dpapi"));
            HttpListener listener = null;
            Task bridge = null;
            string bridgeWarning = null;
            try {
                listener = StartBridge();
                // An HttpListenerException from the bridge does not stop the kiosk: the window
                // still opens and shows bridgeWarning. Other exceptions reach Main.
                bridge = Companion.Serve(listener, station);
            } catch (HttpListenerException ex) {
                bridgeWarning = "The scanner connection could not start (" + ex.ErrorCode
                    + "). Ask the administrator to reinstall TalveRel.";
                Log(bridgeWarning);
            }
            int exitCode;
            using (var window = new KioskForm(station, bridgeWarning))
            using (var activationWatcher = new System.Windows.Forms.Timer { Interval = 250 }) {
                activationWatcher.Tick += delegate {
                    // The event is auto-reset, so each request is consumed once; polling every 250
                    // ms from a Forms timer brings the window forward on the UI thread.
                    if (openRequest.WaitOne(0)) window.BringToFront(); };
                activationWatcher.Start();
                Application.Run(window);
                exitCode = window.ExitCode;
            }
            if (listener != null) {
                // The listener is stopped after the window closes, and the bridge task gets up to
                // 3 seconds to finish, with its errors ignored.
                listener.Stop();
                try { bridge.Wait(3000); } catch (Exception) { }
            }
            return exitCode;
        }
        }
    }

    /// <summary>If the port is busy, retire our own older scanner bridge and then
    /// listen once more.</summary>
    static HttpListener StartBridge()
    {
        // If the second Listen also fails, its HttpListenerException reaches RunKiosk, which shows
        // the warning.
        try { return Companion.Listen(); }
        catch (HttpListenerException) {
            Installer.StopOldScanner();
            // The 800 ms pause gives the retired bridge time to release the port before the retry.
            Thread.Sleep(800);
            return Companion.Listen();
        }
    }

    internal static bool IsTrusted(string uri)
    {
        Uri parsed;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)) return false;
        // about: and data: addresses are accepted without an origin check, while relative or
        // unparsable ones are refused.
        if (parsed.Scheme == "about" || parsed.Scheme == "data") return true;
        var origin = parsed.GetLeftPart(UriPartial.Authority);
        return Array.Exists(Trusted, delegate(string t) {
            return string.Equals(t, origin, StringComparison.OrdinalIgnoreCase);
        });
    }

    internal static System.Drawing.Icon AppIcon()
    {
        try {
            // Looks for app.ico beside the executable and falls back to the standard application
            // icon if it is missing or fails to load.
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(icon)) return new System.Drawing.Icon(icon);
        } catch (Exception) { }
        return System.Drawing.SystemIcons.Application;
    }
}
