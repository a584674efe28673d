using System.Diagnostics;
using Xunit;

public class KioskTests
{
    [Fact]
    public void VersionPrintsNothingAndExitsZero()
    {
        var start = new ProcessStartInfo("mono", "TalveRel.exe --version") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var run = Process.Start(start)) {
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", output);
        }
    }
}
