using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void Background_StartsTheOrchestrator()
    {
        using (var run = new Orchestrator(throughLauncher: true))
        {
            run.Expect(line => line.Contains("Connection established - waiting for requests"));
            run.Expect("message", "audio_info");
        }
    }

    [Fact]
    public void StartZoom_StartsZoom_WhichTheOrchestratorSees_AndKillZoomEndsIt()
    {
        Programs.Launch("/start_zoom");
        Assert.True(Programs.Eventually(() => Process.GetProcessesByName("Zoom").Length > 0));
        using (var run = new Orchestrator())
        {
            run.Expect("message", "zoom_active", message => (bool)message["zoom_active"]);
            Programs.Launch("/kill_zoom");
            Assert.True(Programs.Eventually(() => Process.GetProcessesByName("Zoom").Length == 0));
            run.Expect("message", "zoom_active", message => !(bool)message["zoom_active"]);
        }
    }

    [Fact]
    public void TotalAndDevice4_StartTotalCommander_WatchDevice4AndShortCallsDoNothing()
    {
        // Finds Total Commander processes by their /proc cmdline, so this test needs /proc.
        // IOException is caught because a process can exit between listing its folder and reading
        // it.
        int[] TotalCommanders() => Directory.GetDirectories("/proc").Where(folder =>
        {
            try { return File.ReadAllText(Path.Combine(folder, "cmdline")).Contains("TOTALCMD64.exe"); }
            catch (IOException) { return false; }
        }).Select(folder => int.Parse(Path.GetFileName(folder))).ToArray();

        int before = TotalCommanders().Length;
        Programs.Launch("/watch_device4");
        // Neither "/watch_device4" nor the empty argument may start a process; the count is
        // checked before "/total" so a later start is not credited to them.
        Programs.Launch("");
        Assert.Equal(before, TotalCommanders().Length);
        Programs.Launch("/total");
        Assert.True(Programs.Eventually(() => TotalCommanders().Length == before + 1));
        Programs.Launch("/device4");
        Assert.True(Programs.Eventually(() => TotalCommanders().Length == before + 2));
        // Kills every match, including any that were already running before the test.
        foreach (var id in TotalCommanders())
        {
            Process.GetProcessById(id).Kill();
        }
    }
}
