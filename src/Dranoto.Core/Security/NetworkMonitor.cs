using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>One TCP connection and the process that owns it.</summary>
public sealed class Connection
{
    public string ProcessName { get; init; } = "";
    public string? ProcessPath { get; init; }
    public int Pid { get; init; }
    public string LocalAddress { get; init; } = "";
    public int LocalPort { get; init; }
    public string RemoteAddress { get; init; } = "";
    public int RemotePort { get; init; }
    /// <summary>"Established", "Listen", "TimeWait"…</summary>
    public string State { get; init; } = "";
    public bool IsExternal => IPAddress.TryParse(RemoteAddress, out var ip) && ThreatVault.IsPublic(ip);
    public bool IsListening => State == "Listen";
    public string Key => $"{Pid}|{LocalAddress}:{LocalPort}|{RemoteAddress}:{RemotePort}";
}

/// <summary>
/// The PC's TCP connections with their programs (Windows' own connection table), and a
/// <see cref="NewExternalConnection"/> event for each internet endpoint first seen after the
/// first snapshot.
/// </summary>
public sealed class NetworkMonitor
{
    HashSet<string>? _seen;
    /// <summary>Process names and paths by pid, kept while the pid still owns a connection.</summary>
    Dictionary<int, (string Name, string? Path)> _owners = [];
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public event Action<Connection>? NewExternalConnection;

    public List<Connection> Snapshot() => Track(Read());

    /// <summary>Raises the event for established external endpoints not seen before; the first call only learns.</summary>
    internal List<Connection> Track(List<Connection> now)
    {
        var first = _seen == null;
        _seen ??= new HashSet<string>();
        foreach (var c in now.Where(c => c.State == "Established" && c.IsExternal))
            if (_seen.Add($"{c.ProcessName}|{c.RemoteAddress}:{c.RemotePort}") && !first)
                NewExternalConnection?.Invoke(c);
        return now;
    }

    static readonly string[] States =
        ["", "Closed", "Listen", "SynSent", "SynReceived", "Established", "FinWait1", "FinWait2", "CloseWait", "Closing", "LastAck", "TimeWait", "DeleteTcb"];

    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int family, int tableClass, uint reserved);

    List<Connection> Read()
    {
        var names = new Dictionary<int, (string Name, string? Path)>();
        (string, string?) Owner(int pid)
        {
            if (names.TryGetValue(pid, out var n)) return n;
            if (_owners.TryGetValue(pid, out n)) return names[pid] = n;
            try
            {
                using var p = Process.GetProcessById(pid);
                string? path = null;
                try { path = p.MainModule?.FileName; } catch { } // protected process
                n = (p.ProcessName, path);
            }
            catch { n = (pid == 4 ? "System" : "?", null); }
            return names[pid] = n;
        }
        var list = new List<Connection>();
        foreach (var (family, rowSize, addrSize) in new[] { (2, 24, 4), (23, 56, 16) })
        {
            int size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 5 /* TCP_TABLE_OWNER_PID_ALL */, 0);
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buf, ref size, false, family, 5, 0) != 0) continue;
                var count = Marshal.ReadInt32(buf);
                for (int i = 0; i < count; i++)
                {
                    var row = buf + 4 + i * rowSize;
                    IPAddress Addr(int at) => new(family == 2 ? BitConverter.GetBytes(Marshal.ReadInt32(row + at)) : Bytes(row + at, 16));
                    int Port(int at) => (Marshal.ReadByte(row + at) << 8) | Marshal.ReadByte(row + at + 1);
                    // v4 row: state, local addr, local port, remote addr, remote port, pid.
                    // v6 row: local addr, scope, local port, remote addr, scope, remote port, state, pid.
                    int state, pid; IPAddress local, remote; int lport, rport;
                    if (family == 2) { state = Marshal.ReadInt32(row); local = Addr(4); lport = Port(8); remote = Addr(12); rport = Port(16); pid = Marshal.ReadInt32(row + 20); }
                    else { local = Addr(0); lport = Port(20); remote = Addr(24); rport = Port(44); state = Marshal.ReadInt32(row + 48); pid = Marshal.ReadInt32(row + 52); }
                    var (name, path) = Owner(pid);
                    list.Add(new Connection
                    {
                        ProcessName = name, ProcessPath = path, Pid = pid,
                        LocalAddress = local.ToString(), LocalPort = lport,
                        RemoteAddress = remote.ToString(), RemotePort = rport,
                        State = state > 0 && state < States.Length ? States[state] : "Unknown",
                    });
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        _owners = names;
        return list;
    }

    static byte[] Bytes(IntPtr at, int n) { var b = new byte[n]; Marshal.Copy(at, b, 0, n); return b; }

    /// <summary>This PC's address as the internet sees it; null when offline.</summary>
    public static async Task<string?> GetPublicIpAsync()
    {
        try
        {
            var r = await Http.GetFromJsonAsync<Dictionary<string, string>>(SpamBankClient.BaseUrl + "/api/ip");
            return r?.GetValueOrDefault("ip");
        }
        catch { return null; }
    }

    public static Task FlushDnsAsync() => Shell.RunAsync("ipconfig.exe", "/flushdns");
}
