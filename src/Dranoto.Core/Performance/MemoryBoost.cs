using System.Diagnostics;
using System.Runtime.InteropServices;
using Dranoto.Core.Util;

namespace Dranoto.Core.Performance;

/// <summary>
/// Frees memory: trims the working sets of idle background apps (never the one in front) and,
/// when asked, empties Windows' standby cache.
/// </summary>
public static class MemoryBoost
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(IntPtr process);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("ntdll.dll")] static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
    [DllImport("ntdll.dll")] static extern int RtlAdjustPrivilege(int privilege, [MarshalAs(UnmanagedType.U1)] bool enable,
        [MarshalAs(UnmanagedType.U1)] bool currentThread, [MarshalAs(UnmanagedType.U1)] out bool wasEnabled);

    internal static MemoryStatus Status()
    {
        // Length has to be set before the call, or Windows rejects the struct.
        var m = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        // The result is ignored. On failure every field but Length stays 0, so LoadPercent reports
        // 0.
        GlobalMemoryStatusEx(ref m);
        return m;
    }

    /// <summary>RAM in use, in percent.</summary>
    public static int LoadPercent() => (int)Status().MemoryLoad;

    /// <summary>Returns the bytes freed.</summary>
    public static long Run(bool standbyCache)
    {
        var before = (long)Status().AvailPhys;
        // With no foreground window, front is 0, which the Id > 4 test excludes anyway.
        GetWindowThreadProcessId(GetForegroundWindow(), out var front);
        var self = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
            using (p)
                try { if (p.Id != front && p.Id != self && p.Id > 4) EmptyWorkingSet(p.Handle); }
                catch { } // protected and system processes
        if (standbyCache)
        {
            var purge = 4; // MemoryPurgeStandbyList
            // The result is ignored. If the privilege isn't granted, the call below fails and the
            // warning is logged.
            RtlAdjustPrivilege(13 /* SeProfileSingleProcessPrivilege */, true, false, out _);
            if (NtSetSystemInformation(80 /* SystemMemoryListInformation */, ref purge, sizeof(int)) != 0)
                Log.Warn("Memory boost: Windows refused to empty the standby cache");
        }
        // Other processes can claim memory meanwhile, so a negative difference is reported as 0.
        var freed = Math.Max(0, (long)Status().AvailPhys - before);
        if (freed > 0) PcStats.AddTotals(t => t.MemoryFreed += freed);
        History.Add("Performance", "Memory boost freed " + Fmt.Bytes(freed));
        return freed;
    }
}
