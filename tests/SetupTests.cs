/*
 * Checks installation and removal: copying the package over an existing install, a readiness mark
 * kept per user SID and per install folder, the elevated setup step run as a child process with
 * HOME redirected into a sandbox, failure flags returned when the system tools cannot be found,
 * and uninstall in keep and erase modes. Each test runs inside a Sandbox that is disposed at its
 * end.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    const string Sid = "S-1-5-21-1-2-3-1001";
    const string RemoveKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TalveRel";

    [Fact]
    public void InstallCopiesThePackageAndAsksForTheAdministratorStepOnce()
    {
        using (var box = new Sandbox()) {
            string package = Path.Combine(box.Folder, "package"), target = Path.Combine(KioskApp.AppRoot, "App");
            Directory.CreateDirectory(Path.Combine(package, "Driver"));
            File.WriteAllText(Path.Combine(package, "Driver", "zkusbdevices.inf"), "new");
            Directory.CreateDirectory(Path.Combine(target, "Driver"));
            File.WriteAllText(Path.Combine(target, "Driver", "zkusbdevices.inf"), "old");
            // The copy overwrites a file already in the target, as the check below shows.
            Companion.CopyPackage(package + Path.DirectorySeparatorChar, target);
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Driver", "zkusbdevices.inf")));
            Assert.False(Companion.WindowsReady(Sid, target));
            Companion.MarkWindowsReady(Sid, target);
            Assert.True(Companion.WindowsReady(Sid, target));
            // The readiness mark is tied to both the SID and the install folder; another SID or
            // another folder reads as not ready.
            Assert.False(Companion.WindowsReady("S-1-5-21-1-2-3-1002", target));
            Assert.False(Companion.WindowsReady(Sid, package));
        }
    }

    [Fact]
    public void ElevatedSetupReservesTheBridgeAndInstallsTheDriver()
    {
        using (var box = new Sandbox()) {
            var start = new ProcessStartInfo("mono", "TalveRel.exe --elevated-setup " + Sid) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = box.Folder;
            // Runs setup twice; both runs must exit 0, and the single line checked below shows the
            // second run does not add a second reservation.
            for (int run = 0; run < 2; run++)
                using (var setup = Process.Start(start)) {
                    setup.WaitForExit();
                    Assert.Equal(0, setup.ExitCode);
                }
            // Exactly one reservation line granting GX to the SID, ending in a newline.
            Assert.Equal("http://127.0.0.1:47615/ D:(A;;GX;;;" + Sid + ")\n", File.ReadAllText(Path.Combine(box.Folder, ".netsh-urlacl")));
            Assert.Contains("zkusbdevices.inf /install", File.ReadAllText(Path.Combine(box.Folder, ".pnputil-drivers")));
        }
    }

    [Fact]
    public void ElevatedSetupFlagsTheReservationAndTheDriverWhenTheyFail()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        using (var box = new Sandbox())
            try {
                // Points PATH at the sandbox folder so setup cannot find its tools; the finally
                // block restores it for later tests.
                Environment.SetEnvironmentVariable("PATH", box.Folder);
                // Both failures are reported together as bits 2 and 4, a result of 6.
                Assert.Equal(2 | 4, Companion.ConfigureWindows(Sid));
            } finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>
    /// Serialises the identity so two snapshots can be compared by value.
    /// </summary>
    static string Identity() { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ComputerIdentity.Describe()); }

    static void Uninstall(string mode)
    {
        Directory.CreateDirectory(Path.Combine(KioskApp.AppRoot, "App"));
        Directory.CreateDirectory(KioskApp.StationRoot);
        // Creates the uninstall entry so the test can check that uninstall removes it.
        using (var key = Registry.CurrentUser.CreateSubKey(RemoveKey)) key.SetValue("DisplayName", "TalveRel");
        Assert.Equal(0, Installer.Run(() => Installer.Uninstall(mode)));
        Assert.Null(Registry.CurrentUser.OpenSubKey(RemoveKey));
        // The app folder may be removed after Run returns, so it is polled with a limit rather
        // than checked once.
        Assert.True(Sandbox.WaitFor(() => !Directory.Exists(Path.Combine(KioskApp.AppRoot, "App")), 10));
    }

    [Fact]
    public void UninstallKeepRemovesTheAppButKeepsTheStation()
    {
        using (var box = new Sandbox()) {
            Uninstall("--keep");
            Assert.True(Directory.Exists(KioskApp.StationRoot));
        }
    }

    [Fact]
    public void UninstallEraseAlsoForgetsTheIdentityAndTheStation()
    {
        using (var box = new Sandbox()) {
            string before = Identity();
            Uninstall("--erase");
            Assert.True(Sandbox.WaitFor(() => !Directory.Exists(KioskApp.StationRoot), 5));
            // Erase must leave a different computer identity than before.
            Assert.NotEqual(before, Identity());
        }
    }
}
