/*
 * Exchanges data with the spam bank server in two directions. ReportAsync posts this install's ID,
 * the app version and every numeric total from PcStats. FetchAsync reads network-wide counts back
 * into a Snapshot. Both return early when the server client isn't configured, and both let network
 * and HTTP failures reach the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace Dranoto.Core.Util;

/// <summary>
/// Quietly reports totals so we can show a "users helped" count on the site.
/// Sends nothing personal — a random anonymous ID, the totals, and the app
/// version.
/// </summary>
public static class NetworkStats
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task ReportAsync()
    {
        var s = AppSettings.Load();
        // Reporting also stops here when the user has turned off stat sharing.
        if (!s.ShareStats || !Spam.SpamBankClient.Configured) return;
        if (string.IsNullOrEmpty(s.InstallId))
        {
            s.InstallId = Guid.NewGuid().ToString("N");
            s.Save();
        }
        var t = PcStats.Totals();
        // Each int or long property of CareTotals becomes a name-to-long entry, so the body
        // carries every counter without naming them.
        var totals = typeof(CareTotals).GetProperties()
            .Where(p => p.PropertyType == typeof(int) || p.PropertyType == typeof(long))
            .ToDictionary(p => p.Name, p => Convert.ToInt64(p.GetValue(t)));
        var body = new { install = s.InstallId, version = SelfUpdater.Current.ToString(3), totals };
        using var r = await Http.PostAsJsonAsync(Spam.SpamBankClient.BaseUrl + "/api/stats/report", body);
        r.EnsureSuccessStatusCode();
    }

    public sealed record Snapshot(int ProtectedPcs, int Countries, long AttacksBlocked,
                                  long VirusesStopped, long ClickFixBlocked,
                                  long VaultIndicators, long BannedTotal);

    /// <summary>Live counts for the site's "shared protection" panel.</summary>
    public static async Task<Snapshot?> FetchAsync()
    {
        if (!Spam.SpamBankClient.Configured) return null;
        // protected_pcs, countries, attacks_blocked, threat_vault, totals and
        // site_defence.banned_total must be present or GetProperty throws; only keys read through
        // LongOrZero may be missing.
        using var d = JsonDocument.Parse(await Http.GetStringAsync(Spam.SpamBankClient.BaseUrl + "/api/network-stats"));
        var root = d.RootElement;
        var v = root.GetProperty("threat_vault");
        // A missing key counts as 0, so with ip 10, domain 5 and no url or hash, VaultIndicators
        // is 15.
        long LongOrZero(JsonElement e, string k) => e.TryGetProperty(k, out var x) ? x.GetInt64() : 0L;
        return new Snapshot(
            root.GetProperty("protected_pcs").GetInt32(),
            root.GetProperty("countries").GetInt32(),
            root.GetProperty("attacks_blocked").GetInt64(),
            LongOrZero(root.GetProperty("totals"), "VirusesStopped"),
            LongOrZero(root.GetProperty("totals"), "ClickFixBlocked"),
            LongOrZero(v, "ip") + LongOrZero(v, "domain") + LongOrZero(v, "url") + LongOrZero(v, "hash"),
            root.GetProperty("site_defence").GetProperty("banned_total").GetInt64());
    }
}
