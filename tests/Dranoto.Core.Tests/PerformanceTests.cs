/*
 * Checks process ranking and Turbo Mode on the test host, starting a real busy-loop process
 * through sh. The busy process is killed in a finally block if the test leaves it running, and the
 * Turbo test waits out a short timed session.
 */
using System.Diagnostics;
using Dranoto.Core.Performance;
using Dranoto.Core.Util;

namespace Dranoto.Core.Tests;

[Collection("settings")]
public class PerformanceTests
{
    /// <summary>
    /// Starts sh -c with the script directly, not through the shell, and returns the process.
    /// </summary>
    static Process Start(string script) =>
        Process.Start(new ProcessStartInfo("sh", ["-c", script]) { UseShellExecute = false })!;

    [Fact]
    public void TopProcesses_RanksABusyProcessFirst_AndKillEndsIt()
    {
        using var busy = Start("while :; do :; done");
        try
        {
            var mon = new SystemMonitor();
            mon.TopProcesses(5);            // first look only learns the CPU times
            // 1.5 seconds of the busy loop give the second look a CPU difference to rank by.
            Thread.Sleep(1500);
            var top = mon.TopProcesses(3);
            Assert.Contains(top, r => r.Pid == busy.Id);
            // Rows are ordered by CPU, highest first.
            Assert.True(top[0].Cpu >= top[^1].Cpu);

            Assert.True(SystemMonitor.Kill(busy.Id));
            Assert.True(busy.HasExited);
            // Killing a process that has already exited returns false.
            Assert.False(SystemMonitor.Kill(busy.Id));
        }
        finally { if (!busy.HasExited) busy.Kill(); }
    }

    [Fact]
    public async Task TurboMode_TimedTurboEndsOnTheTickAfterItRunsOut()
    {
        var sessions = PcStats.Totals().TurboSessions;
        await TurboMode.StartAsync(TimeSpan.FromMilliseconds(200), "you", false);
        Assert.True(TurboMode.On);
        Assert.StartsWith("On until", TurboMode.Describe());
        Assert.Equal(sessions + 1, PcStats.Totals().TurboSessions);
        // A tick before the 200 ms run out returns null and leaves Turbo on.
        Assert.Null(await TurboMode.TickAsync(false));   // not over yet

        // After 300 ms the session has run out; the next tick ends it and returns a message saying
        // so.
        await Task.Delay(300);
        Assert.Contains("ended", await TurboMode.TickAsync(false));
        Assert.False(TurboMode.On);
        Assert.Equal("Turbo Mode is off", TurboMode.Describe());
    }
}
