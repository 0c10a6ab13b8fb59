using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Dranoto.Core.Util;

namespace Dranoto.Core.Privacy;

/// <summary>A WireGuard server config the user imported.</summary>
public sealed class VpnTunnel
{
    public string Name { get; init; } = "";
    public string ConfPath { get; init; } = "";
    /// <summary>"host:port" from the config's [Peer], when it has one.</summary>
    public string? Endpoint { get; init; }
    public bool Connected { get; init; }
}

/// <summary>
/// The user's own VPN through WireGuard for Windows: configs imported into Dranoto's folder, each
/// connected as WireGuard's tunnel service (which names its network adapter after the tunnel).
/// </summary>
public sealed class VpnService
{
    static string Exe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
    static string Folder => Directory.CreateDirectory(Path.Combine(Paths.Data, "vpn")).FullName;

    public bool Installed => File.Exists(Exe);

    public List<VpnTunnel> GetTunnels()
    {
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => n.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Directory.GetFiles(Folder, "*.conf").OrderBy(f => f).Select(f =>
        {
            var name = Path.GetFileNameWithoutExtension(f);
            var endpoint = Regex.Match(File.ReadAllText(f), @"^\s*Endpoint\s*=\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return new VpnTunnel { Name = name, ConfPath = f, Endpoint = endpoint.Success ? endpoint.Groups[1].Value : null, Connected = up.Contains(name) };
        }).ToList();
    }

    public Task<ShellResult> ConnectAsync(VpnTunnel t)
    {
        History.Add("VPN", "Connecting " + t.Name);
        return Shell.RunAsync(Exe, $"/installtunnelservice \"{t.ConfPath}\"", TimeSpan.FromMinutes(1));
    }

    public Task<ShellResult> DisconnectAsync(VpnTunnel t)
    {
        History.Add("VPN", "Disconnected " + t.Name);
        return Shell.RunAsync(Exe, $"/uninstalltunnelservice \"{t.Name}\"", TimeSpan.FromMinutes(1));
    }

    /// <summary>Copies a .conf in; WireGuard allows tunnel names of up to 32 letters, digits and _=+.-</summary>
    public void Import(string confPath)
    {
        var name = Regex.Replace(Path.GetFileNameWithoutExtension(confPath), @"[^A-Za-z0-9_=+.\-]", "_");
        if (name.Length > 32) name = name[..32];
        File.Copy(confPath, Path.Combine(Folder, name + ".conf"), true);
        History.Add("VPN", "Imported VPN server " + name);
    }

    /// <summary>Installs WireGuard from the bundled installer; a failed result when there is none.</summary>
    public static async Task<ShellResult> InstallAsync(Stream? msi)
    {
        if (msi == null) return new ShellResult(-1, "", "This copy of Dranoto has no WireGuard installer bundled.");
        var file = Path.Combine(Path.GetTempPath(), "wireguard-amd64.msi");
        await using (var f = File.Create(file)) await msi.CopyToAsync(f);
        var r = await Shell.RunAsync("msiexec.exe", $"/i \"{file}\" /qn /norestart", TimeSpan.FromMinutes(5));
        try { File.Delete(file); } catch { }
        if (r.Ok) History.Add("VPN", "Installed WireGuard");
        return r;
    }
}
