/*
 * Holds the app's user options and bookkeeping values, read from and written to one JSON file at
 * Paths.Settings. Load keeps the last valid file text in static fields with the file's write time
 * and length, so repeated calls read the disk again only when that pair changes. Each call still
 * deserializes a fresh instance. Save writes through a temporary file and updates the same cache.
 * Both take the shared Gate lock around file access and the cache. An instance built for a file
 * that couldn't be read carries a private flag that stops Save.
 */
using System.Text.Json;
using Dranoto.Core;

namespace Dranoto.Core.Util;

public sealed class AppSettings
{
    public bool StartWithWindows { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool CreateRestorePointBeforeChanges { get; set; } = true;
    public bool ScheduledCleanup { get; set; }
    public bool ShowNewConnectionAlerts { get; set; }
    public const string DefaultSpamBankUrl = "https://spambank.example";
    public bool NotifyAll { get; set; }
    public bool TrayHintShown { get; set; }
    public bool RepairAfterRestart { get; set; }
    public bool ScheduledQuickScan { get; set; } = true;
    public string ScheduledScanTime { get; set; } = "12:30";
    /// <summary>
    /// Defaults to 2, and System.Text.Json keeps the initializer value when the key is absent, so
    /// the migration in Load runs only for files that store a value below 2.
    /// </summary>
    public int SettingsVersion { get; set; } = 2;
    public bool AutoCareEnabled { get; set; } = true;
    public int AutoCareIdleMinutes { get; set; } = 10;
    public bool AcDefinitions { get; set; } = true;
    public bool AcJunk { get; set; } = true;
    public bool AcRegistry { get; set; } = true;
    public bool AcAppUpdates { get; set; } = true;
    public bool AcWindowsUpdates { get; set; } = true;
    public bool AcDrivers { get; set; } = true;
    public bool AcDrives { get; set; } = true;
    public bool AcBalance { get; set; } = true;
    public bool AcSecurity { get; set; } = true;
    public bool AcMailShield { get; set; } = true;
    public bool AcThreatScan { get; set; } = true;
    public bool AutoUpdateApp { get; set; } = true;
    public bool SmartFirewall { get; set; } = true;
    public bool UseCommunitySpamList { get; set; } = true;
    public bool AutoResolve { get; set; } = true;
    public bool AntiTrack { get; set; } = true;
    public bool GameTurbo { get; set; } = true;
    public bool ClickFixGuard { get; set; } = true;
    public bool ShareAttackers { get; set; } = true;
    public bool ThreatVaultBlock { get; set; } = true;
    public List<string> ThreatVaultAllow { get; set; } = [];
    public DateTime LastAutoRepair { get; set; }
    public DateTime LastDriveOptimise { get; set; }
    public bool FirstRunDone { get; set; }
    public bool AntiTrackApplied { get; set; }
    public bool BestSettingsApplied { get; set; }
    public int BestSettingsVersion { get; set; }
    public bool AiSafeWordSet { get; set; }
    public bool AiPasskeysSet { get; set; }
    public bool AiVerifyRule { get; set; }
    public bool AiAgentRule { get; set; }
    public bool AiShareLess { get; set; }
    public bool AiShieldApplied { get; set; }
    public bool DeletedRepairDone { get; set; }
    public int ThreatVaultBlocked { get; set; }
    public DateTime ThreatVaultSynced { get; set; }
    public DateTime LastWeeklyReport { get; set; }
    public DateTime LastTamperNotice { get; set; }
    public bool LinkPromptShown { get; set; }
    public string Serial { get; set; } = "";
    public string UpdatedNoticeVersion { get; set; } = "";
    public DateTime LastUpdateAttempt { get; set; }
    public Dictionary<string, int> UpdateAttempts { get; set; } = [];
    public string WeeklyBaseline { get; set; } = "";
    public int AutoRemoveUnusedMonths { get; set; }
    public string RegisteredExe { get; set; } = "";
    public bool SendErrorReports { get; set; } = true;
    public bool ShareStats { get; set; } = true;
    public int LocalSpamNumbers { get; set; }
    public Dictionary<string, DateTime> IgnoredIssues { get; set; } = [];
    public string InstallId { get; set; } = "";
    public bool ShareBlockedSpam { get; set; } = true;
    public List<string> TrustedExtensions { get; set; } = [];
    public string Country { get; set; } = "";
    public string CountryName { get; set; } = "";
    public string CallingCode { get; set; } = "";
    public string PhoneExample { get; set; } = "";
    public bool CountryManual { get; set; }
    public DateTime CountryChecked { get; set; }
    public List<string> LocalAdvice { get; set; } = [];
    public bool AutoDndFullScreen { get; set; } = true;
    public DateTime RestartSnoozedUntil { get; set; }
    public string SpamBankUrl { get; set; } = DefaultSpamBankUrl;
    public bool AutoUpdateThunderbirdFilter { get; set; } = true;
    public bool AutoLearnJunk { get; set; } = true;
    public bool TagBreachedSenders { get; set; } = true;
    public string UserKey { get; set; } = "";
    public List<string> BreachEmails { get; set; } = [];
    public bool DoNotDisturb { get; set; }
    /// <summary>
    /// Static cache shared by every instance: _text is the last JSON text known to parse, and
    /// _stamp is the file's last-write ticks and length when that text was taken; Gate guards both
    /// and the file.
    /// </summary>
    static readonly object Gate = new();
    static string? _text;
    static (long Ticks, long Len) _stamp;
    /// <summary>Set on the defaults given for a file that exists but couldn't be read; Save then
    /// leaves the file as it is.</summary>
    bool _unread;

    /// <summary>
    /// Never throws. A missing file, or an unreadable one with nothing cached, gives defaults; those
    /// given for a file that couldn't be read are never saved over it.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            string? text;
            lock (Gate)
            {
                var f = new FileInfo(Paths.Settings);
                if (!f.Exists) return new AppSettings();
                var stamp = (f.LastWriteTimeUtc.Ticks, f.Length);
                // Reads again only on first use or when the write time or length differs from the
                // cached stamp; an edit that keeps both the same is not picked up.
                if (_text == null || stamp != _stamp)
                {
                    // If the read or parse fails while older text is cached, the exception is
                    // swallowed and the older text is used; with nothing cached it goes on to the
                    // outer handlers.
                    try
                    {
                        var fresh = File.ReadAllText(Paths.Settings);
                        // Parsing before caching keeps text that isn't valid JSON out of the
                        // cache; the parsed document is only a check and is discarded.
                        JsonDocument.Parse(fresh).Dispose();
                        _text = fresh;
                        _stamp = stamp;
                    }
                    catch when (_text != null) { }
                }
                text = _text;
            }
            if (text == null)
                return new AppSettings();
            // Corrupted settings.json is treated the same as a missing file:
            // return defaults rather than letting exceptions propagate into
            // every caller that just wants a flag value.
            var s = JsonSerializer.Deserialize<AppSettings>(text) ?? new();
            if (string.IsNullOrWhiteSpace(s.SpamBankUrl)) s.SpamBankUrl = DefaultSpamBankUrl;
            // Files saved with a version below 2 get alerts for new connections switched off, and
            // the raised version is written back so this happens once per file.
            if (s.SettingsVersion < 2)
            {
                s.ShowNewConnectionAlerts = false;
                s.SettingsVersion = 2;
                s.Save();
            }
            return s;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new AppSettings { _unread = true }; }
        catch { }
        // Reached after other failures, such as JSON that fails to parse with nothing cached;
        // these defaults carry no flag, so a later Save replaces the file.
        return new AppSettings();
    }
    public void Save()
    {
        if (_unread) return;
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            lock (Gate)
            {
                // Writing the whole text to a side file and moving it over the target keeps a
                // reader from seeing a half-written settings file.
                var tmp = Paths.Settings + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, Paths.Settings, true);
                var f = new FileInfo(Paths.Settings);
                // The cache takes what was just written, with the new stamp, so the next Load
                // serves it without reading the file.
                _text = json; _stamp = (f.LastWriteTimeUtc.Ticks, f.Length);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, and the cache keeps its earlier text.
            Log.Error("Saving settings failed", ex);
        }
    }
}
