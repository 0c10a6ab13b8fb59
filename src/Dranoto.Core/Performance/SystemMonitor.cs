using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Dranoto.Core.Performance;

public sealed class SystemSample
{
    public double Cpu { get; init; }
    public double MemPercent { get; init; }
    public double DiskPercent { get; init; }
    public long MemUsed { get; init; }
    public long MemTotal { get; init; }
    public long NetBytesPerSec { get; init; }
    public TimeSpan Uptime { get; init; }
    public int ProcessCount { get; init; }
}

public sealed class ProcessRow
{
    public string Name { get; init; } = "";
    public int Pid { get; init; }
    /// <summary>CPU use since the last look, in percent of the whole machine.</summary>
    public double Cpu { get; init; }
    public long Memory { get; init; }
}

/// <summary>
/// Live CPU, memory, disk and network figures and the busiest processes. Counters are slow to
/// open, so build it once, off the UI thread.
/// </summary>
public sealed class SystemMonitor
{
    readonly PerformanceCounter? _cpu, _disk;
    long _netBytes = NetBytes();
    DateTime _netAt = DateTime.UtcNow;
    Dictionary<int, TimeSpan> _cpuTimes = [];
    DateTime _procAt = DateTime.UtcNow;

    public SystemMonitor()
    {
        try
        {
            _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            _disk = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");
            _cpu.NextValue(); _disk.NextValue(); // the first reading of a rate is always 0
        }
        catch { _cpu = _disk = null; } // counters missing or corrupt on this PC: those figures show 0
    }

    public SystemSample Sample()
    {
        var mem = MemoryBoost.Status();
        var net = NetBytes();
        var now = DateTime.UtcNow;
        var secs = Math.Max(0.001, (now - _netAt).TotalSeconds);
        var rate = (long)(Math.Max(0, net - _netBytes) / secs);
        _netBytes = net; _netAt = now;
        return new SystemSample
        {
            Cpu = _cpu?.NextValue() ?? 0,
            DiskPercent = Math.Min(100, _disk?.NextValue() ?? 0),
            MemPercent = mem.MemoryLoad,
            MemTotal = (long)mem.TotalPhys,
            MemUsed = (long)(mem.TotalPhys - mem.AvailPhys),
            NetBytesPerSec = rate,
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            ProcessCount = Process.GetProcesses().Length,
        };
    }

    static long NetBytes()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Sum(n => { var s = n.GetIPStatistics(); return s.BytesReceived + s.BytesSent; });
        }
        catch { return 0; }
    }

    /// <summary>The processes using the most CPU since the last call, then the most memory.</summary>
    public List<ProcessRow> TopProcesses(int count)
    {
        var now = DateTime.UtcNow;
        var span = Math.Max(0.001, (now - _procAt).TotalMilliseconds) * Environment.ProcessorCount;
        var times = new Dictionary<int, TimeSpan>();
        var rows = new List<ProcessRow>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                if (p.Id == 0) continue;
                double cpu = 0;
                try
                {
                    var t = p.TotalProcessorTime;
                    times[p.Id] = t;
                    if (_cpuTimes.TryGetValue(p.Id, out var before)) cpu = (t - before).TotalMilliseconds * 100 / span;
                }
                catch { } // no access: shown without CPU
                long mem = 0;
                try { mem = p.WorkingSet64; } catch { }
                rows.Add(new ProcessRow { Name = p.ProcessName, Pid = p.Id, Cpu = Math.Round(cpu, 1), Memory = mem });
            }
        _cpuTimes = times; _procAt = now;
        return rows.OrderByDescending(r => r.Cpu).ThenByDescending(r => r.Memory).Take(count).ToList();
    }

    /// <summary>Ends the process (not its children); false when Windows refuses.</summary>
    public static bool Kill(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill();
            return p.WaitForExit(5000);
        }
        catch { return false; }
    }
}
