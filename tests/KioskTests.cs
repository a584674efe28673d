/*
 * Checks the kiosk program in two ways. Some tests start TalveRel.exe under mono in a Sandbox and
 * watch its log file, finding processes through /proc, so these tests need Linux. Others run
 * KioskForm in-process with Application.Run, driven by Script. Script steps find visible forms by
 * type name and press buttons by their text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class KioskTests
{
    static Process Start(string arguments)
    {
        return Process.Start(new ProcessStartInfo("mono", "TalveRel.exe " + arguments) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    }

    static string Log(Sandbox box)
    {
        string file = Path.Combine(box.Folder, "data", "Dalrenor", "Time Card", "time-card.log");
        // A log that does not exist yet reads as empty, so WaitFor keeps polling.
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>
    /// Counts non-overlapping occurrences from the split, for example "a;b;c" split on ";" gives 3
    /// pieces, so 2.
    /// </summary>
    static int Count(string text, string part) { return text.Split(new[] { part }, StringSplitOptions.None).Length - 1; }

    /// <summary>Every TalveRel kiosk started from this folder (Mono names them all mono-sgen).</summary>
    static int[] Kiosks()
    {
        // Arguments in cmdline are NUL-separated. The guard's own line ends in --guard, so only
        // kiosk processes match. A process that exits mid-scan raises IOException and is skipped.
        return Directory.GetDirectories("/proc").Select(dir => Path.GetFileName(dir)).Where(id => id.All(char.IsDigit))
            .Where(id => { try { return File.ReadAllText("/proc/" + id + "/cmdline").Replace('\0', ' ').Trim().EndsWith("TalveRel.exe"); } catch (IOException) { return false; } })
            .Select(int.Parse).ToArray();
    }

    [Fact]
    public void VersionPrintsNothingAndExitsZero()
    {
        using (var run = Start("--version")) {
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", output);
        }
    }

    [Fact]
    public void KioskServesTheBridgeAndRetriesWhileOffline()
    {
        using (var box = new Sandbox())
        using (var kiosk = Start("")) {
            try {
                // Two load failures show that the kiosk kept retrying while offline; the log
                // serves as the failure message.
                Assert.True(Sandbox.WaitFor(() => Count(Log(box), "Page did not load") >= 2, 30), Log(box));
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:47615/status");
                request.Headers["Origin"] = Bridge.Trusted;
                var refused = Assert.Throws<System.Net.WebException>(() => request.GetResponse());
                // The bridge is up but the station is unpaired, so the trusted call gets a 400
                // refusal.
                Assert.Equal(400, (int)((System.Net.HttpWebResponse)refused.Response).StatusCode);
            } finally { kiosk.Kill(); }
        }
    }

    [Fact]
    public void GuardReopensTheKioskWhenItIsKilled()
    {
        using (var box = new Sandbox())
        using (var guard = Start("--guard")) {
            try {
                Assert.True(Sandbox.WaitFor(() => Kiosks().Length == 1 && Log(box).Contains("Starting"), 20), Log(box));
                Process.GetProcessById(Kiosks()[0]).Kill();
                Assert.True(Sandbox.WaitFor(() => Count(Log(box), "Starting") == 2, 20), Log(box));
                // Only a reopen by the guard writes this line and the second Starting.
                Assert.Contains("; reopening.", Log(box));
            } finally {
                guard.Kill();
                // Kills whatever kiosk the guard had reopened, so no process outlives the test.
                foreach (int kiosk in Kiosks()) Process.GetProcessById(kiosk).Kill();
            }
        }
    }

    /// <summary>Runs each step on the UI thread, in turn, until it answers true; gives up after 30 s.</summary>
    static void Script(params Func<bool>[] steps)
    {
        // Ticks every 200 ms, so the 150-tick cap gives 30 s. A step that answers false is tried
        // again on the next tick.
        int next = 0, ticks = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate {
            if (next < steps.Length && steps[next]()) next++;
            if (++ticks == 150) { timer.Stop(); Application.Exit(); }
        };
        timer.Start();
    }

    static Form Showing(string type)
    {
        return Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && form.GetType().Name == type);
    }

    static Control Find(Control parent, string text)
    {
        foreach (Control child in parent.Controls) {
            // Ampersands are stripped so that mnemonic text such as E&xit matches Exit.
            if (child.Text.Replace("&", "") == text) return child;
            Control found = Find(child, text);
            if (found != null) return found;
        }
        return null;
    }

    static bool Click(string form, string button)
    {
        var shown = Showing(form);
        var found = shown == null ? null : (Button)Find(shown, button);
        // Posted, so that a dialog the click opens does not stop the script's own timer.
        if (found != null) shown.BeginInvoke((MethodInvoker)found.PerformClick);
        return found != null;
    }

    static void OpenPanelFromTray(KioskForm kiosk)
    {
        // The tray icon is a private field, read by reflection; its first menu item opens the
        // admin panel.
        var tray = (NotifyIcon)typeof(KioskForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kiosk);
        kiosk.BeginInvoke((MethodInvoker)delegate { tray.ContextMenuStrip.Items[0].PerformClick(); });
    }

    [Fact]
    public void TrayOpensThePanelAndItsExitEndsTheKioskWithZero()
    {
        using (var box = new Sandbox()) {
            box.Place("alice");
            string[] rows = null;
            using (var kiosk = new KioskForm(new Station(Path.Combine(box.Folder, "station.dpapi")), null)) {
                kiosk.Shown += delegate { OpenPanelFromTray(kiosk); };
                Script(() => {
                    var panel = Showing("AdminPanel");
                    if (panel == null) return false;
                    // All three status rows must be present in the panel for the assert below.
                    rows = new[] { "Connected", "Not paired – finish setup on the Time Card screen", "Running" }
                        .Where(text => Find(panel, text) != null).ToArray();
                    return Click("AdminPanel", "Exit Time Card");
                }, () => Click("MessageBoxForm", "Yes"));
                Application.Run(kiosk);
                Assert.Equal(3, rows.Length);
                Assert.Equal(0, kiosk.ExitCode);
            }
        }
    }

    [Fact]
    public void WindowModeButtonSwitchesAndTheNextStartKeepsIt()
    {
        using (var box = new Sandbox()) {
            var station = new Station(Path.Combine(box.Folder, "station.dpapi"));
            using (var kiosk = new KioskForm(station, null)) {
                // A fresh sandbox starts in windowed mode.
                Assert.Equal(FormBorderStyle.Sizable, kiosk.FormBorderStyle);
                kiosk.Shown += delegate { OpenPanelFromTray(kiosk); };
                // Hiding the form and ending the message loop closes it without the exit dialog.
                Script(() => Click("AdminPanel", "Full screen"), () => { kiosk.Hide(); Application.ExitThread(); return true; });
                Application.Run(kiosk);
                Assert.Equal(FormBorderStyle.None, kiosk.FormBorderStyle);
            }
            // The chosen mode is saved as the text full.
            Assert.Equal("full", File.ReadAllText(Path.Combine(box.Folder, "data", "Dalrenor", "Time Card", "window-mode.txt")));
            // A new form reads the saved mode when it is constructed.
            using (var kiosk = new KioskForm(station, null)) Assert.Equal(FormBorderStyle.None, kiosk.FormBorderStyle);
        }
    }
}
