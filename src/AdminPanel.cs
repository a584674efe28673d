/*
 * Provides an administrator dialog that reports the station's scanner, pairing and connection
 * state and hands one chosen action back to its caller, plus the setup and removal routines for
 * the kiosk program. The dialog only records the pressed button in Choice and closes; the caller
 * reads Choice afterwards. Install copies the package, runs an elevated second copy of the program
 * when the account is not yet marked ready, then writes shortcuts and per-user registry entries
 * and starts the installed copy. Uninstall checks the folder paths before changing anything, stops
 * running copies, deletes shortcuts and registry entries, and leaves folder deletion to a delayed
 * command process. Run wraps either routine and turns every exception into exit code 1 with a
 * message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
// Administrator panel, opened from the kiosk with Ctrl+Shift+F12. It shows
// the computer's setup status and lets staff reload, rerun setup or exit.
// ---------------------------------------------------------------------------
internal sealed class AdminPanel : Form
{
    /// <summary>
    /// The caller acts on these after the dialog closes; None stays in Choice when the dialog is
    /// closed by any means other than the action buttons or a confirmed exit.
    /// </summary>
    internal enum Action { None, Reload, Setup, Window, Exit }
    internal Action Choice = Action.None;

    /// <summary>
    /// A null bridgeError is shown as the connection running, and any other value as stopped. The
    /// station is queried synchronously while the dialog is built.
    /// </summary>
    public AdminPanel(Station station, string bridgeError)
    {
        Text = "TalveRel · Administrator";
        Icon = KioskApp.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 470);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10.5f);

        // AutoScroll lets the stacked rows scroll when they outgrow the fixed 520 by 470 client
        // area.
        var root = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(24), AutoScroll = true
        };
        root.Controls.Add(new Label { AutoSize = true, Text = "TalveRel",
            Font = new Font("Segoe UI Semibold", 16f),
            ForeColor = ColorTranslator.FromHtml("#24445b") });
        root.Controls.Add(new Label { AutoSize = true,
            Text = "Version " + KioskApp.Version + " · " + Environment.MachineName,
            ForeColor = ColorTranslator.FromHtml("#546b7e"),
            Margin = new Padding(3, 0, 3, 16) });

        string scanner;
        try
        {
            // The scanner state is judged by serializing whatever ScannerStatus returns and
            // searching the JSON text for a ready flag set to true, so only that exact spelling
            // counts as connected. Any exception, including one from serialization, shows "Not
            // available".
            string statusJson = new JavaScriptSerializer().Serialize(station.ScannerStatus());
            scanner = statusJson.Contains("\"ready\":true") ? "Connected" : "Not found – check the USB cable";
        }
        catch (Exception) { scanner = "Not available"; }

        string paired;
        // Pairing is inferred only from whether Status throws a StationException; other exception
        // types are not caught here and escape the constructor.
        try { station.Status(); paired = "Paired"; }
        catch (StationException) { paired = "Not paired – finish setup on the Time Card screen"; }

        AddRow(root, "Fingerprint scanner (ZK9500)", scanner);
        AddRow(root, "Scanner pairing", paired);
        // The start-with-Windows row is fixed text, not read from the registry.
        AddRow(root, "Scanner connection", bridgeError == null ? "Running" : "Stopped – reinstall the app");
        AddRow(root, "Starts with Windows", "On · reopens if closed");

        var buttons = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true, Margin = new Padding(0, 18, 0, 0), Width = 470
        };
        AddButton(buttons, "Reload", Action.Reload);
        AddButton(buttons, "Computer setup", Action.Setup);
        // The label flips with the current full-screen state, but both cases return the same
        // Window action for the caller to toggle.
        AddButton(buttons, KioskApp.FullScreen ? "Window mode" : "Full screen", Action.Window);
        root.Controls.Add(buttons);

        var exit = new Button {
            AutoSize = true, Text = "Exit Time Card",
            Margin = new Padding(3, 18, 3, 3),
            ForeColor = ColorTranslator.FromHtml("#9b2f25")
        };
        exit.Click += delegate {
            // No is the default button, so pressing Enter keeps the kiosk open; Choice becomes
            // Exit only after an explicit Yes.
            if (MessageBox.Show(this, "Exit TalveRel? Attendance cannot be recorded on this computer until it is opened again or Windows restarts.", "TalveRel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) { Choice = Action.Exit; Close(); }
        };
        root.Controls.Add(exit);
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0),
            Margin = new Padding(3, 14, 3, 3),
            ForeColor = ColorTranslator.FromHtml("#546b7e"),
            Text = "Open this panel with Ctrl+Shift+F12. Log: " + KioskApp.LogFile });
        Controls.Add(root);
    }

    /// <summary>
    /// Each status becomes a two-column row of equal halves, with the value wrapping at 230 pixels.
    /// </summary>
    private static void AddRow(Control parent, string name, string value)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, Width = 460, Height = 34,
            Margin = new Padding(0, 0, 0, 4) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        row.Controls.Add(new Label { AutoSize = true, Text = name,
            ForeColor = ColorTranslator.FromHtml("#24445b") }, 0, 0);
        // Colour is chosen by matching the exact status texts built in the constructor, so
        // rewording one of them changes its colour. For example, "On · reopens if closed" starts
        // with "On" and is green, while "Stopped – reinstall the app" matches nothing and is
        // amber.
        bool ok = value == "Connected" || value == "Paired" || value == "Running"
            || value.StartsWith("On");
        row.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(230, 0),
            Text = value, Font = new Font("Segoe UI Semibold", 10.5f),
            ForeColor = ColorTranslator.FromHtml(ok ? "#1b6b45" : "#8a4b00") }, 1, 0);
        parent.Controls.Add(row);
    }

    /// <summary>
    /// Each call's handler captures its own action argument, so every button reports its own value
    /// and closes the dialog.
    /// </summary>
    private void AddButton(Control parent, string text, Action action)
    {
        var button = new Button { AutoSize = true, Text = text,
            Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 0, 8, 8) };
        button.Click += delegate { Choice = action; Close(); };
        parent.Controls.Add(button);
    }
}

// ========================  installer / uninstaller ========================
//
// Setup copies the app into the Time Card folder, asks for administrator
// approval once, adds the shortcuts and registers the app to start with
// Windows.
//
// Uninstall removes all of it again. The scanner driver is left in place.

internal static class Installer
{
    /// <summary>
    /// Used only to delete shortcut files that the older program left behind.
    /// </summary>
    private const string OldName = "Time Card Fingerprint";
    /// <summary>
    /// Both keys are opened under the current user's hive, so setup and removal affect only the
    /// signed-in account.
    /// </summary>
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string RemoveKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TalveRel";
    private const string RunValue = "TalveRel";
    private const string RemoveName = "Uninstall TalveRel";

    /// <summary>
    /// Returns 0 when work completes and 1 for any exception after logging it and showing a
    /// warning, so the process exit code reflects success.
    /// </summary>
    internal static int Run(Action work)
    {
        try
        {
            work();
            return 0;
        }
        catch (StationException ex)
        {
            // A StationException message is already written for staff, so it is both logged and
            // shown unchanged.
            return Stop(ex.Message, ex.Message);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Native code 1223 is the case this message treats as the user answering No to the
            // permission prompt; any other Win32 error shows the system text.
            return Stop(ex.ToString(), ex.NativeErrorCode == 1223
                ? "Windows asked for permission and the answer was No, so setup stopped.\n\n" +
                  "Run it again and choose Yes. If Windows asks for an administrator password, ask the person who manages this computer to type it."
                : "Windows stopped the setup: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Unexpected errors log the full exception text, but the user sees only its message
            // and the log location.
            return Stop(ex.ToString(), "Setup could not finish: " + ex.Message +
                "\n\nRestart the computer and run it again. Details are saved in:\n" + KioskApp.LogFile);
        }
    }

    /// <summary>
    /// Logging happens before the blocking message box, so the detail is on disk even if the box is
    /// never dismissed.
    /// </summary>
    private static int Stop(string detail, string message)
    {
        KioskApp.Log("Setup stopped: " + detail);
        MessageBox.Show(message, "TalveRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
    }

    /// <summary>
    /// Depends on the package folder holding the driver file and the runtime DLL; without them it
    /// throws before anything is stopped or copied.
    /// </summary>
    internal static void Install()
    {
        // BaseDirectory normally ends in a separator, which is why the comparison below trims it.
        // For example, "…\Time Card\App\" becomes "…\Time Card\App" and then equals the target.
        string source = AppDomain.CurrentDomain.BaseDirectory;
        string target = Path.Combine(KioskApp.AppRoot, "App");
        string executable = Path.Combine(target, Path.GetFileName(Application.ExecutablePath));
        string process = Path.GetFileNameWithoutExtension(executable);
        KioskApp.Log("Setup of version " + KioskApp.Version + " started from " + source);
        if (!File.Exists(Path.Combine(source, "Driver", "zkusbdevices.inf")) ||
            !File.Exists(Path.Combine(source, "Microsoft.Web.WebView2.Core.dll")))
            throw new StationException("Extract the full installation package before running setup.", null);

        // Stop any running copy before replacing its files, or the copy fails.
        StopRunning(process);
        Thread.Sleep(400);
        StopRunning(process);
        // Also stop the older scanner program.
        StopOldScanner();

        // Copy only when the package and the installed app are different
        // folders. Running the installer from the installed folder is a repair
        // or upgrade and must simply refresh the working copy.
        if (!string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), target, StringComparison.OrdinalIgnoreCase))
        {
            // Lock and permission failures from the copy become StationException, so Run shows
            // their text to staff as written.
            try { Companion.CopyPackage(source, target); }
            catch (IOException ex)
            {
                throw new StationException("Some Time Card files are still in use, so they could not be replaced.\n\n"
                    + "Restart the computer, then run the installer again.\n\n"
                    + "(" + ex.Message + ")", null);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new StationException("Windows did not allow the Time Card files to be replaced.\n\n"
                    + "Restart the computer, then run the installer again.\n\n"
                    + "(" + ex.Message + ")", null);
            }
        }

        // The readiness record is kept per user SID, so another account on the same computer
        // triggers the elevated step again.
        string userSid = WindowsIdentity.GetCurrent().User.Value;
        int result = 0;
        if (Companion.WindowsReady(userSid, target))
        {
            KioskApp.Log("Windows is already set up for this account; no administrator step needed.");
        }
        else
        {
            // The runas verb needs UseShellExecute, and it makes Windows show the permission
            // prompt before the installed copy runs its elevated setup for this SID.
            var start = new ProcessStartInfo(executable, "--elevated-setup " + userSid)
                { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            // The installer blocks until the elevated copy finishes, and its exit code drives the
            // warnings shown at the end.
            try { using (var step = Process.Start(start)) { step.WaitForExit(); result = step.ExitCode; } }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Declining the prompt is turned into result 1; any other launch failure
                // propagates to Run.
                if (ex.NativeErrorCode != 1223) throw;
                result = 1;
            }
            KioskApp.Log("Administrator step finished with code " + result + ".");
            // Record completion only for this user, only when everything
            // succeeded.
            if (result == 0) Companion.MarkWindowsReady(userSid, target);
        }
        // Remove icons that the older program placed on the Start menu,
        // Startup and desktop folders.
        foreach (Environment.SpecialFolder obsolete in new[] { Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.Startup, Environment.SpecialFolder.DesktopDirectory })
            try { File.Delete(Path.Combine(Environment.GetFolderPath(obsolete), OldName + ".lnk")); } catch (Exception) { }
        // Start menu, Startup and desktop shortcuts all start the program with --guard, the same
        // argument written to the Run value.
        Shortcut(Environment.SpecialFolder.Programs, "TalveRel", executable, "--guard");
        Shortcut(Environment.SpecialFolder.Startup, "TalveRel", executable, "--guard");
        Shortcut(Environment.SpecialFolder.DesktopDirectory, "TalveRel", executable, "--guard");
        Shortcut(Environment.SpecialFolder.Programs, RemoveName, executable, "--uninstall");
        // Register runs after the copy, so the size it totals is that of the installed files.
        Register(target, executable);
        KioskApp.Log("Installed version " + KioskApp.Version + " to " + target + ".");
        // The installed copy is launched before any warning, so the kiosk starts even when a
        // warning follows.
        Process.Start(new ProcessStartInfo(executable, "--guard") { UseShellExecute = true });
        // Checks run in order and at most one message shows. Exactly 1 means the elevated step
        // never ran; otherwise bit 2 is tested before bit 4, so a code of 6 shows only the
        // connection message and 4 shows only the driver message.
        if (result == 1)
            MessageBox.Show("Time Card is installed, but the administrator step did not run, so it may not be able to work yet.\n\n"
                + "Run the installer again and answer Yes when Windows asks for permission. If it asks for an administrator password, ask the person who manages this computer to type it.",
                "TalveRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if ((result & 2) != 0)
            MessageBox.Show("Time Card is installed, but Windows did not allow its local connection, so it cannot work on this computer yet.\n\n"
                + "Restart the computer and run the installer again.", "TalveRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if ((result & 4) != 0)
            MessageBox.Show("Time Card is installed, but Windows did not install the thumbprint reader driver.\n\n"
                + "RFID card and Employee ID are not affected. For thumbprint: plug the reader in, then run the installer again.", "TalveRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // Register so it starts with Windows and is easy to remove, like any
    // other program.
    private static void Register(string target, string executable)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so a reinstall simply overwrites the
            // value.
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue(RunValue, "\"" + executable + "\" --guard");
            // Every file below the target folder is summed to fill EstimatedSize.
            long size = 0;
            foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                size += new FileInfo(file).Length;
            using (var remove = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RemoveKey))
            {
                remove.SetValue("DisplayName", "TalveRel");
                remove.SetValue("DisplayVersion", KioskApp.Version);
                remove.SetValue("Publisher", "Dalrenor Dental Care");
                remove.SetValue("DisplayIcon", Path.Combine(target, "app.ico"));
                remove.SetValue("InstallLocation", target);
                remove.SetValue("UninstallString", "\"" + executable + "\" --uninstall");
                remove.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                remove.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // The estimated size is stored in kilobytes. For example, 52,428,800 bytes divided
                // by 1024 gives 51200.
                remove.SetValue("EstimatedSize", (int)(size / 1024), Microsoft.Win32.RegistryValueKind.DWord);
            }
        }
        catch (Exception ex)
        {
            // A registry failure is only logged, so Install still counts as successful even when
            // the start-up and installed-apps entries are missing.
            KioskApp.Log("Could not write the Windows start-up and installed-apps entries: " + ex.Message);
        }
    }

    // mode "" asks first, "--keep" removes silently, "--erase" also forgets
    // the computer's enrollment (approval + biometrics). Keeping is the
    // default answer when asked.
    internal static void Uninstall(string mode)
    {
        // Any mode other than the two flags, including the empty string, is interactive.
        bool quiet = mode == "--keep" || mode == "--erase";
        bool erase = mode == "--erase";

        // Cancel is the default on the first prompt, and Cancel on either prompt returns before
        // anything is changed.
        if (!quiet)
        {
            if (MessageBox.Show("Remove TalveRel from this computer?\n\nTime Card will close and will no longer open when Windows starts.",
                "TalveRel", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            var fate = MessageBox.Show("Keep this computer's approval and the enrolled thumbprints?\n\n"
                + "Yes: keep them. Choose this if Time Card will be installed again on this computer.\n\n"
                + "No: erase them. The computer must be approved again and staff enrolled again.",
                "TalveRel", MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (fate == DialogResult.Cancel) return;
            // Yes keeps the approval and thumbprints and No erases them, replacing the erase flag
            // set from mode.
            erase = fate == DialogResult.No;
        }
        // Only a Dalrenor\Time Card folder under the local app data folder
        // may be deleted.
        string localData = KioskApp.LocalData;
        string appRoot = KioskApp.AppRoot;
        string stationRoot = KioskApp.StationRoot;
        string appFolder = Path.Combine(appRoot, "App");
        // This check runs before anything is stopped or deleted. For example,
        // LocalData\Dalrenor\Time Card passes, and an empty LocalData always fails.
        if (string.IsNullOrEmpty(localData)
            || !appRoot.StartsWith(localData, StringComparison.OrdinalIgnoreCase)
            || !appRoot.EndsWith(Path.Combine("Dalrenor", "Time Card"), StringComparison.OrdinalIgnoreCase))
            throw new StationException("The Time Card folder could not be confirmed, so nothing was removed.", null);
        // Logged before anything is stopped, so the log shows which removal path was taken.
        KioskApp.Log("Removing version " + KioskApp.Version + (erase ? " and erasing" : " but keeping") + " this computer's approval and thumbprints.");
        // Uses the running program's own file name, which matches the copy installed in the App
        // folder.
        string process = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

        // Windows locks the program files of a running program and will not
        // delete them. Close it, wait for the lock to let go, then close it
        // again in case it was restarted.
        StopRunning(process);
        Thread.Sleep(400);
        StopRunning(process);
        StopOldScanner();

        // Removes the same three shortcuts Install creates; a missing file or a delete error is
        // ignored.
        foreach (Environment.SpecialFolder folder in new[]
            { Environment.SpecialFolder.Programs, Environment.SpecialFolder.Startup, Environment.SpecialFolder.DesktopDirectory })
            try { File.Delete(Path.Combine(Environment.GetFolderPath(folder), "TalveRel.lnk")); } catch (Exception) { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), RemoveName + ".lnk")); } catch (Exception) { }
        try
        {
            // OpenSubKey returns null when the Run key is absent, and DeleteValue with false does
            // not throw on a missing value.
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (run != null) run.DeleteValue(RunValue, false);
        }
        catch (Exception) { }
        // Removes the installed-apps entry together with all its values.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RemoveKey, false); } catch (Exception) { }
        // Forget is attempted only on erase, and a failure there is logged without stopping the
        // removal.
        if (erase)
            try { ComputerIdentity.Forget(); }
            catch (Exception ex) { KioskApp.Log("The computer's identity key could not be erased: " + ex.Message); }

        // Windows will not delete a folder out from under a running program,
        // so removing the folder has to wait until its file locks are gone.
        string cleanup = "/c ping -n 5 127.0.0.1 >nul & rmdir /s /q \"%TIMECARD_APP%\"";
        // Folder paths are not written into the command text; cmd expands them from environment
        // variables set on its process, and on erase the root and station folders are removed
        // after the App folder.
        if (erase) cleanup += " & rmdir /s /q \"%TIMECARD_ROOT%\" & rmdir /s /q \"%TIMECARD_STATION%\"";

        // In interactive mode the confirmation appears before the cleanup process is started, so
        // deletion begins only after it is dismissed.
        if (!quiet)
            MessageBox.Show(erase
                ? "TalveRel was removed, with this computer's approval and thumbprints.\n\nOnly if this computer will never use Time Card again: in Server Control, press Remove this computer. Do not press it before a reinstall."
                : "TalveRel was removed.\n\nThis computer's approval and thumbprints were kept for the next install.",
                "TalveRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // StopRunning skips the current process, so this program's own files stay locked until it
        // exits; the ping to the loopback address makes cmd wait a few seconds, giving this
        // process time to exit before the folders are deleted.
        var removal = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), cleanup)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
        removal.EnvironmentVariables["TIMECARD_APP"] = appFolder;
        removal.EnvironmentVariables["TIMECARD_ROOT"] = appRoot;
        removal.EnvironmentVariables["TIMECARD_STATION"] = stationRoot;
        // The cleanup process is not waited on; Uninstall returns while it is still running.
        Process.Start(removal);
    }

    /// <summary>
    /// Stops processes with the older scanner program's name in this session.
    /// </summary>
    internal static void StopOldScanner() { StopRunning("TimeCardFingerprint"); }

    // Close every running copy of this program. Without this, Windows refuses
    // to replace or delete the files, with "Access to the path is denied".
    private static void StopRunning(string name)
    {
        // The current process, processes in other Windows sessions and processes that have already
        // exited are skipped, so the installer never kills itself or another user's kiosk.
        using (var own = Process.GetCurrentProcess())
            foreach (Process other in Process.GetProcessesByName(name))
                using (other)
                {
                    if (other.Id == own.Id || other.SessionId != own.SessionId || other.HasExited) continue;
                    // Kill failures are ignored, and each kill waits at most five seconds for the
                    // process to end.
                    try { other.Kill(); other.WaitForExit(5000); } catch (Exception) { }
                }
    }

    /// <summary>
    /// Writes a .lnk file through the WScript.Shell COM object; dynamic is used because no interop
    /// types are referenced.
    /// </summary>
    private static void Shortcut(Environment.SpecialFolder folder, string title, string target, string arguments)
    {
        string dir = Environment.GetFolderPath(folder);
        // Creates the folder when it does not exist yet, before the shortcut is saved into it.
        Directory.CreateDirectory(dir);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(Path.Combine(dir, title + ".lnk"));
        link.TargetPath = target;
        link.Arguments = arguments;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        // The icon is the app.ico beside the target program, at icon index 0.
        link.IconLocation = Path.Combine(Path.GetDirectoryName(target), "app.ico") + ",0";
        link.Description = "TalveRel kiosk and fingerprint scanner";
        // Save writes the file at the given path, so a reinstall rewrites the shortcuts with the
        // same names in place.
        link.Save();
    }
}
