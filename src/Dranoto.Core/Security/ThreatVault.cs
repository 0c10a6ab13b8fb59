using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>What the Threat Vault knows of an address.</summary>
public sealed class ThreatVerdict
{
    /// <summary>"malicious", "suspicious" or "clean".</summary>
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
    /// <summary>Confidence, 0-100.</summary>
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("matches")] public List<ThreatMatch> Matches { get; set; } = [];
}

public sealed class ThreatMatch
{
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("category_label")] public string CategoryLabel { get; set; } = "";
}

/// <summary>
/// Dranoto's shared list of attackers and dangerous sites on the server at SpamBankUrl: checks a
/// link, shares the attackers this PC saw (while ShareAttackers is on) and keeps the blocklist in
/// Windows Firewall (while ThreatVaultBlock is on).
/// </summary>
public static class ThreatVault
{
    public const string RuleName = "Dranoto Threat Vault";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    sealed class Blocklist { [JsonPropertyName("ips")] public List<string> Ips { get; set; } = []; }

    /// <summary>Null when the server can't be reached.</summary>
    public static async Task<ThreatVerdict?> CheckAsync(string url)
    {
        try { return await Http.GetFromJsonAsync<ThreatVerdict>(SpamBankClient.BaseUrl + "/api/threatvault/check?url=" + Uri.EscapeDataString(url)); }
        catch (Exception ex) { Log.Warn("Threat Vault check: " + ex.Message); return null; }
    }

    /// <summary>Shares attackers with public addresses, only while the ShareAttackers setting is on.</summary>
    public static async Task ReportAsync(IEnumerable<(string ip, string kind, int count, string detail)> attackers)
    {
        var s = AppSettings.Load();
        if (!s.ShareAttackers) return;
        var list = attackers.Where(a => IPAddress.TryParse(a.ip, out var ip) && IsPublic(ip))
                            .Select(a => new { a.ip, a.kind, a.count, a.detail }).Take(200).ToList();
        if (list.Count == 0) return;
        try
        {
            using var r = await Http.PostAsJsonAsync(SpamBankClient.BaseUrl + "/api/threatvault/report",
                new { install = s.InstallId, attackers = list });
            r.EnsureSuccessStatusCode();
            PcStats.AddTotals(t => t.AttackersShared += list.Count);
        }
        catch (Exception ex) { Log.Warn("Threat Vault report: " + ex.Message); }
    }

    /// <summary>False for loopback, private, link-local, shared (CGNAT), multicast and unspecified addresses.</summary>
    public static bool IsPublic(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.Broadcast)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return !(ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || ip.IsIPv6UniqueLocal);
        var b = ip.GetAddressBytes();
        return !(b[0] == 10 || b[0] == 0 || b[0] >= 224
                 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                 || (b[0] == 192 && b[1] == 168)
                 || (b[0] == 169 && b[1] == 254)
                 || (b[0] == 100 && b[1] >= 64 && b[1] <= 127));
    }

    /// <summary>
    /// ThreatVaultBlock on: the blocklist, less ThreatVaultAllow, becomes Dranoto's firewall rule;
    /// off: the rule goes.
    /// </summary>
    public static async Task SyncFirewallAsync()
    {
        var s = AppSettings.Load();
        var remove = $"Remove-NetFirewallRule -DisplayName '{RuleName}' -ErrorAction SilentlyContinue";
        int blocked = 0;
        if (s.ThreatVaultBlock)
        {
            var list = await Http.GetFromJsonAsync<Blocklist>(SpamBankClient.BaseUrl + "/api/threatvault/blocklist") ?? new();
            var allow = new HashSet<string>(s.ThreatVaultAllow, StringComparer.OrdinalIgnoreCase);
            var ips = list.Ips.Where(i => IPAddress.TryParse(i.Split('/')[0], out var ip) && IsPublic(ip) && !allow.Contains(i))
                              .Distinct().Take(10000).ToList();
            var script = remove;
            if (ips.Count > 0)
            {
                var addr = "@(" + string.Join(",", ips.Select(Shell.PsQuote)) + ")";
                script += $"; New-NetFirewallRule -DisplayName '{RuleName}' -Group '{FirewallService.RuleGroup}' -Direction Inbound -RemoteAddress {addr} -Action Block | Out-Null" +
                          $"; New-NetFirewallRule -DisplayName '{RuleName}' -Group '{FirewallService.RuleGroup}' -Direction Outbound -RemoteAddress {addr} -Action Block | Out-Null";
            }
            var r = await Shell.PowerShellAsync(script, TimeSpan.FromMinutes(5));
            if (!r.Ok) { Log.Warn("Threat Vault firewall: " + r.Error); return; }
            blocked = ips.Count;
            History.Add("Firewall", $"Threat Vault: {blocked} known attacker(s) blocked");
        }
        else await Shell.PowerShellAsync(remove);
        s = AppSettings.Load();
        s.ThreatVaultBlocked = blocked;
        s.ThreatVaultSynced = DateTime.Now;
        s.Save();
    }
}
