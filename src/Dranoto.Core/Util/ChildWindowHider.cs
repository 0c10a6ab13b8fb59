using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dranoto.Core.Util;

/// <summary>
/// Hides the windows that a hidden process's children open (installers and tools that start a
/// console or a window of their own), until the token is cancelled.
/// </summary>
public static class ChildWindowHider
{
    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessBasicInformation
    {
        public IntPtr Reserved1, PebBaseAddress, Reserved2a, Reserved2b, UniqueProcessId, InheritedFromUniqueProcessId;
    }
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref ProcessBasicInformation info, int size, out int returned);

    public static async void WatchAsync(int pid, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var tree = ProcessTree(pid);
                EnumWindows((h, _) =>
                {
                    GetWindowThreadProcessId(h, out var owner);
                    if (tree.Contains((int)owner) && IsWindowVisible(h)) ShowWindow(h, 0); // SW_HIDE
                    return true;
                }, IntPtr.Zero);
                await Task.Delay(150, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Warn("ChildWindowHider: " + ex.Message); }
    }

    /// <summary>pid and every process descended from it.</summary>
    static HashSet<int> ProcessTree(int root)
    {
        var parents = new Dictionary<int, int>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    var info = new ProcessBasicInformation();
                    if (NtQueryInformationProcess(p.Handle, 0, ref info, Marshal.SizeOf(info), out _) == 0)
                        parents[p.Id] = (int)info.InheritedFromUniqueProcessId;
                }
                catch { } // no access to system processes
        var tree = new HashSet<int> { root };
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var (child, parent) in parents)
                if (tree.Contains(parent) && tree.Add(child)) grew = true;
        }
        return tree;
    }
}
