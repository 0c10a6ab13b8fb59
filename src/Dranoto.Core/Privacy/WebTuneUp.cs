/*
 * Runs a browser tune-up in fixed order: it cleans only the cleanup categories in the Browsers
 * group, flushes DNS, and switches on each recommended browser tweak that is not yet applied. It
 * then reads secure-DNS and extension state, builds a one-line summary from the counts, saves the
 * report as JSON and adds it to the history; LastReport reads that file back.
 */
using System.Text.Json;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Performance;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.Core.Privacy;

/// <summary>What the last web tune-up did.</summary>
public sealed class WebTuneUpReport
{
    public DateTime When { get; set; }
    public string Summary { get; set; } = "";
    /// <summary>Secure DNS was on.</summary>
    public bool SecureDns { get; set; }
    /// <summary>Extensions that still need a decision.</summary>
    public int RiskyExtensions { get; set; }
}

/// <summary>
/// Clears browser caches, refreshes DNS, turns on the browsers' speed settings and puts back
/// their security (and, while AntiTrack is on, anti-tracking) settings. The last report is kept on disk.
/// </summary>
public static class WebTuneUp
{
    static string FilePath => Path.Combine(Paths.UserData, "web-tuneup.json");

    public static WebTuneUpReport? LastReport
    {
        get
        {
            // A missing, unreadable or unparsable file gives null, the same as no run yet.
            try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<WebTuneUpReport>(File.ReadAllText(FilePath)) : null; }
            catch { return null; }
        }
    }

    public static async Task<WebTuneUpReport> RunAsync(IProgress<string>? progress = null)
    {
        progress?.Report("Clearing browser caches…");
        var cleanup = new CleanupService();
        // Each category is assigned, so everything outside the exactly matching "Browsers" group
        // is deselected and CleanAsync touches browser caches only.
        foreach (var c in cleanup.Categories) c.Selected = c.Group == "Browsers";
        var (freed, _, _) = await cleanup.CleanAsync(progress);

        progress?.Report("Refreshing DNS…");
        await NetworkMonitor.FlushDnsAsync();

        progress?.Report("Speeding up and re-securing your browsers…");
        var tweaks = BrowserShield.WebSpeed().Concat(BrowserShield.Security());
        if (AppSettings.Load().AntiTrack) tweaks = tweaks.Concat(BrowserShield.AntiTrack());
        int set = 0, failed = 0;
        // Refreshing first makes IsApplied current; only unapplied tweaks are set and counted, and
        // one tweak's exception is logged as a failure without stopping the rest.
        foreach (var t in tweaks.Where(t => t.Recommended))
            try { await t.RefreshAsync(); if (!t.IsApplied) { await t.SetAsync(true); set++; } }
            catch (Exception ex) { Log.Warn($"Web tune-up: {t.Name}: {ex.Message}"); failed++; }

        progress?.Report("Checking extensions…");
        var report = new WebTuneUpReport
        {
            When = DateTime.Now,
            SecureDns = await SecureDns.IsEnabledAsync(),
            RiskyExtensions = BrowserShield.Extensions().Count(x => x.NeedsAction),
        };
        // With set 3, failed 0 and 2 risky extensions this reads "…refreshed DNS and switched on 3
        // browser setting(s). 2 extension(s) need a decision."; with set 0 and failed 1 the middle
        // part is just "." followed by the failure count.
        report.Summary = $"Cleared {Fmt.Bytes(freed)} of browser cache, refreshed DNS" +
                         (set > 0 ? $" and switched on {set} browser setting(s)." : failed > 0 ? "." : "; every browser setting was already on.") +
                         (failed > 0 ? $" {failed} browser setting(s) couldn't be switched on." : "") +
                         (report.RiskyExtensions > 0 ? $" {report.RiskyExtensions} extension(s) need a decision." : "");
        File.WriteAllText(FilePath, JsonSerializer.Serialize(report));
        History.Add("Browser", "Web tune-up: " + report.Summary);
        return report;
    }
}
