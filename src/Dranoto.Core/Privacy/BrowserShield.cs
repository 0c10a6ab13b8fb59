/*
 * Reads and changes the machine-wide browser policy keys under HKEY_LOCAL_MACHINE, and scans the
 * current user's browser profile folders for installed extensions. The Security, WebSpeed and
 * AntiTrack lists only describe registry tweaks for other code to apply. FixDownloadPolicies,
 * BlockExtension, AllowExtension and FirefoxSetting write to those policy keys directly.
 * Extensions reads the profile folders into BrowserExtension records and marks each one trusted
 * from app settings and blocked from policy. BlockedIds reads the same blocklist values and
 * Firefox JSON that BlockExtension and AllowExtension write, so a block shows up on the next scan.
 */
using System.Text.Json;
using Microsoft.Win32;
using Dranoto.Core.Performance;
using Dranoto.Core.Util;

namespace Dranoto.Core.Privacy;

/// <summary>Policy tweaks for Chrome, Edge, Brave and Firefox, applied machine-wide by policy
/// the same way Group Policy would.</summary>
public static class BrowserShield
{
    // Policies are root-level under the browser's own key; Edge's are under \Edge.
    private const string Chrome   = @"SOFTWARE\Policies\Google\Chrome";
    /// <summary>
    /// Edge tweaks also use subkeys under this root, such as the numbered SmartScreen allow list
    /// that FixDownloadPolicies maintains.
    /// </summary>
    private const string Edge     = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string Brave    = @"SOFTWARE\Policies\BraveSoftware\Brave";
    /// <summary>
    /// Firefox keeps its extension policy as one JSON string value, ExtensionSettings, directly
    /// under this key rather than as a numbered list.
    /// </summary>
    private const string Firefox  = @"SOFTWARE\Policies\Mozilla\Firefox";

    /// <summary>
    /// Every tweak from Policy targets HKLM and is recommended unless rec is false.
    /// </summary>
    private static RegTweak Policy(string cat, string name, string desc, string key, string value, object on, bool rec = true)
        => new() { Category = cat, Name = name, Description = desc, Hive = Registry.LocalMachine, Key = key, Value = value, On = on, Recommended = rec };

    // ---- "Is this website safe?" ---------------------------------------------------------------
    public static List<Tweak> Security() => new()
    {
        Policy("Browser", "Chrome: Enhanced Safe Browsing",
            "Real-time checks of sites and downloads against Google's threat lists.",
            Chrome, "SafeBrowsingProtectionLevel", 2),
        Policy("Browser", "Chrome: warn about leaked passwords",
            "Alerts you when a password you type was in a data breach.",
            Chrome, "PasswordLeakDetectionEnabled", 1),
        Policy("Browser", "Chrome: block malware downloads",
            "Blocks downloads Google Safe Browsing knows are malware (new, legitimate software isn't blocked).",
            Chrome, "DownloadRestrictions", 4),
        Policy("Browser", "Edge: trust Dranoto downloads",
            "Lets Dranoto updates download in Edge.",
            @"SOFTWARE\Policies\Microsoft\Edge\SmartScreenAllowListDomains", "1", "downloads.example"),
        Policy("Browser", "Edge: SmartScreen",
            "Blocks phishing and malware sites.",
            Edge, "SmartScreenEnabled", 1),
        Policy("Browser", "Edge: block unwanted apps",
            "SmartScreen also blocks adware/bundleware downloads.",
            Edge, "SmartScreenPuaEnabled", 1),
        Policy("Browser", "Edge: typo-squatting protection",
            "Warns on look-alike addresses (e.g. paypa1.com).",
            Edge, "TypoSquattingCheckerEnabled", 1),
        Policy("Browser", "Edge: password breach monitor",
            "Alerts when saved passwords appear in leaks.",
            Edge, "PasswordMonitorAllowed", 1),
        Policy("Browser", "Brave: Safe Browsing",
            "Blocks known phishing and malware sites.",
            Brave, "SafeBrowsingProtectionLevel", 1),
        Policy("Browser", "Firefox: block dangerous downloads",
            "Uses Firefox's built-in malware/phishing lists.",
            Firefox, "DisableSecurityBypass", 0, false),
    };

    /// <summary>Upgrades any DownloadRestrictions value of 1 to 3 already set for Chrome, Brave or Edge
    /// to 4, and makes sure the update host is on Edge's SmartScreen allow list.</summary>
    public static void FixDownloadPolicies()
    {
        // Any exception, including a registry access failure, is logged as a warning and stops the
        // remaining steps; nothing is thrown to the caller.
        try
        {
            // The three Chromium-family roots share one rule, so each loop pass is an independent
            // read-and-maybe-write on one key.
            foreach (var rule in new[]
            {
                (Key: Chrome, Min: 1, Max: 3),
                (Key: Brave,  Min: 1, Max: 3),
                (Key: Edge,   Min: 1, Max: 3),
            })
            {
                // A missing policy key gives null, and the null-conditional below skips it rather
                // than creating the key.
                using var k = Registry.LocalMachine.OpenSubKey(rule.Key, writable: true);
                // Only a DWORD value matches the int pattern, so a string-typed value is left
                // alone; 0 and 4 fall outside 1..3 and are also untouched. Example: an existing
                // value of 2 becomes 4.
                if (k?.GetValue("DownloadRestrictions") is int v && v >= rule.Min && v <= rule.Max)
                    k.SetValue("DownloadRestrictions", 4, RegistryValueKind.DWord);
            }
            // SmartScreenAllowListDomains is a numbered REG_SZ list under its own key, so this only
            // ever appends, never overwrites.
            using (var k = Registry.LocalMachine.CreateSubKey(Edge + @"\SmartScreenAllowListDomains"))
            {
                // The comparison is exact and case-sensitive, and non-string values compare as
                // null, so only an identical REG_SZ entry counts as already present.
                bool present = k.GetValueNames().Any(n => k.GetValue(n) as string == "downloads.example");
                if (!present)
                {
                    // The next slot is the largest numeric value name plus one, and non-numeric
                    // names count as 0. Example: names "1", "3" and "x" give max 3, so "4" is
                    // written; an empty key gives 0 + 1 = 1.
                    int next = k.GetValueNames()
                                .Select(n => int.TryParse(n, out var i) ? i : 0).DefaultIfEmpty(0).Max() + 1;
                    // Without an explicit kind, SetValue stores a .NET string as REG_SZ, which
                    // matches the list's existing entries.
                    k.SetValue(next.ToString(), "downloads.example");
                }
            }
        }
        catch (Exception ex) { Log.Warn("Download policy fix: " + ex.Message); }
    }

    // ---- web speed ---------------------------------------------------------
    public static List<Tweak> WebSpeed() => new()
    {
        Policy("Speed", "Chrome: Memory Saver", "Frees memory from tabs you're not using so active tabs stay fast.", Chrome, "HighEfficiencyModeEnabled", 1),
        Policy("Speed", "Chrome: don't run after closing", "Stops Chrome using memory and battery in the background.", Chrome, "BackgroundModeEnabled", 0),
        Policy("Speed", "Edge: sleeping tabs", "Puts idle tabs to sleep to save memory and CPU.", Edge, "SleepingTabsEnabled", 1),
        Policy("Speed", "Edge: no startup boost", "Edge stops pre-loading itself when Windows starts.", Edge, "StartupBoostEnabled", 0),
        Policy("Speed", "Edge: don't run after closing", "Stops Edge running in the background.", Edge, "BackgroundModeEnabled", 0),
        Policy("Speed", "Brave: Memory Saver", "Frees memory from inactive tabs.", Brave, "HighEfficiencyModeEnabled", 1),
        Policy("Speed", "Brave: don't run after closing", "Stops Brave running in the background.", Brave, "BackgroundModeEnabled", 0),
    };

    // ---- anti-tracking ------------------------------------------------------
    public static List<Tweak> AntiTrack() => new()
    {
        Policy("AntiTrack", "Chrome: block third-party cookies",
            "Stops ad networks following you between sites. A few sites' embedded logins may need an exception.",
            Chrome, "BlockThirdPartyCookies", 1),
        Policy("AntiTrack", "Chrome: turn off ad topics",
            "Chrome won't profile your interests for advertisers.",
            Chrome, "PrivacySandboxAdTopicsEnabled", 0),
        Policy("AntiTrack", "Chrome: turn off site-suggested ads",
            "Sites can't store ad interests in your browser.",
            Chrome, "PrivacySandboxSiteEnabledAdsEnabled", 0),
        Policy("AntiTrack", "Chrome: turn off ad measurement",
            "Stops ad-conversion reporting.",
            Chrome, "PrivacySandboxAdMeasurementEnabled", 0),
        Policy("AntiTrack", "Chrome: no privacy-sandbox prompts",
            "Required for the three settings above to apply.",
            Chrome, "PrivacySandboxPromptEnabled", 0),

        // Edge enum: 0=Off 1=Basic 2=Balanced 3=Strict
        Policy("AntiTrack", "Edge: strict tracking prevention",
            "Blocks most trackers across sites.",
            Edge, "TrackingPrevention", 3),
        Policy("AntiTrack", "Edge: block third-party cookies",
            "Stops cross-site tracking cookies.",
            Edge, "BlockThirdPartyCookies", 1),
        Policy("AntiTrack", "Edge: no personalised ads data",
            "Edge won't send browsing data for ad personalisation.",
            Edge, "PersonalizationReportingEnabled", 0),
        Policy("AntiTrack", "Edge: send Do Not Track",
            "Asks sites not to track you.",
            Edge, "ConfigureDoNotTrack", 1),

        Policy("AntiTrack", "Brave: block third-party cookies",
            "Brave already blocks most trackers; this enforces cookie blocking.",
            Brave, "BlockThirdPartyCookies", 1),

        Policy("AntiTrack", "Firefox: strict tracking protection",
            "Blocks trackers, cryptominers and fingerprinters.",
            @"SOFTWARE\Policies\Mozilla\Firefox\EnableTrackingProtection", "Value", 1),
        Policy("AntiTrack", "Firefox: block fingerprinting",
            "Stops sites identifying you by your device's quirks.",
            @"SOFTWARE\Policies\Mozilla\Firefox\EnableTrackingProtection", "Fingerprinting", 1),
        Policy("AntiTrack", "Firefox: no telemetry",
            "Firefox stops sending usage data to Mozilla.",
            Firefox, "DisableTelemetry", 1),
    };

    /// <summary>
    /// Returns the policy root shared by the blocklist reader and writers; Opera and any other name
    /// get null, which BlockExtension turns into an error and the others treat as nothing to do.
    /// </summary>
    static string? PolicyRoot(string browser) => browser switch
    {
        "Chrome"  => Chrome,
        "Edge"    => Edge,
        "Brave"   => Brave,
        "Firefox" => Firefox,
        _ => null
    };

    /// <summary>Remove one extension by policy - incognito and the profile can't override machine policy.</summary>
    public static void BlockExtension(BrowserExtension x)
    {
        // Firefox has no numbered blocklist, so it goes through the JSON ExtensionSettings value
        // instead.
        if (x.Browser == "Firefox") { FirefoxSetting(x.Id, blocked: true); return; }

        // Only browsers with a policy root can be blocked; the thrown message is meant for the
        // user, telling them to remove the extension by hand.
        var root = PolicyRoot(x.Browser)
                   ?? throw new InvalidOperationException(x.Browser + " doesn't support removal by policy - remove it from its Extensions page.");
        // CreateSubKey opens the blocklist key with write access, creating it if it does not exist
        // yet.
        using var k = Registry.LocalMachine.CreateSubKey(root + @"\ExtensionInstallBlocklist");
        // Extension ids are matched case-insensitively, so re-blocking an id already listed in any
        // letter case adds no duplicate entry and records no history.
        var existing = k.GetValueNames()
                        .Select(n => k.GetValue(n) as string)
                        .Any(v => string.Equals(v, x.Id, StringComparison.OrdinalIgnoreCase));
        if (existing) return;
        // Uses the same numbering as the SmartScreen list: highest numeric name plus one, starting
        // at "1" for an empty key.
        int next = k.GetValueNames()
                    .Select(n => int.TryParse(n, out var i) ? i : 0)
                    .DefaultIfEmpty(0).Max() + 1;
        k.SetValue(next.ToString(), x.Id, RegistryValueKind.String);
        // History is recorded only when a new entry was written.
        History.Add("Browser", "Removed extension " + x.Name + " from " + x.Browser);
    }

    /// <summary>Lift a block so the user can use the extension again.</summary>
    public static void AllowExtension(BrowserExtension x)
    {
        // Firefox unblocking removes the id's entry from the JSON value rather than deleting a
        // numbered value.
        if (x.Browser == "Firefox") { FirefoxSetting(x.Id, blocked: false); return; }
        var root = PolicyRoot(x.Browser);
        // An unknown browser or a missing blocklist key quietly does nothing, unlike
        // BlockExtension, which throws.
        if (root is null) return;
        using var k = Registry.LocalMachine.OpenSubKey(root + @"\ExtensionInstallBlocklist", true);
        if (k is null) return;
        // Every value holding this id is deleted, so duplicates added by hand or by other tools
        // are cleared too, and gaps left in the numbering are fine for the writers, which only
        // look at the maximum.
        foreach (var name in k.GetValueNames())
            if (string.Equals(k.GetValue(name) as string, x.Id, StringComparison.OrdinalIgnoreCase))
                k.DeleteValue(name);
        // This history line is added whenever the blocklist key exists, whether or not a matching
        // value was deleted.
        History.Add("Browser", $"Allowed extension {x.Name} in {x.Browser} again");
    }

    /// <summary>IDs currently blocked by policy, per browser.</summary>
    static HashSet<string> BlockedIds(string browser)
    {
        // Case-insensitive so that ids read from policy match ids scanned from disk in any letter
        // case.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any read or parse error is swallowed, and the ids collected up to that point are
        // returned, possibly none.
        try
        {
            if (browser == "Firefox")
            {
                // Opened read-only, so a missing Firefox policy key leaves the set empty.
                using var k = Registry.LocalMachine.OpenSubKey(Firefox);
                if (k?.GetValue("ExtensionSettings") is { } v)
                {
                    // A multi-string value is joined with no separator, undoing a JSON text that
                    // was split across several strings; any other value kind is taken as text.
                    var json = v is string[] a ? string.Join("", a) : v.ToString();
                    using var doc = JsonDocument.Parse(json!);
                    // Only object-valued entries whose installation_mode is "blocked" count; other
                    // modes and non-object entries are ignored.
                    foreach (var p in doc.RootElement.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Object &&
                            p.Value.GetPropertyOrDefault("installation_mode") == "blocked")
                            set.Add(p.Name);
                }
                // Firefox never falls through to the numbered-blocklist read below.
                return set;
            }
            var root = PolicyRoot(browser);
            // A browser with no policy root, such as Opera, reports nothing blocked.
            if (root is null) return set;
            // Every string value under the blocklist key counts, whatever its name, so entries
            // written by other tools are included.
            using var bl = Registry.LocalMachine.OpenSubKey(root + @"\ExtensionInstallBlocklist");
            if (bl is not null)
                foreach (var n in bl.GetValueNames())
                    if (bl.GetValue(n) is string s) set.Add(s);
        }
        catch { }
        // Reached for Chromium browsers after the blocklist read, or after an exception.
        return set;
    }

    // ---- Firefox ------------------------------------------------------------
    static void FirefoxSetting(string id, bool blocked)
    {
        // Creates the Firefox policy key if needed, because blocking may be the first Firefox
        // policy on the machine.
        using var k = Registry.LocalMachine.CreateSubKey(Firefox);
        // With object as the value type, the serializer keeps each entry as a raw JSON element, so
        // other extensions' settings round-trip unchanged.
        Dictionary<string, object> settings = new();
        // Other entries are kept as they are, whatever their values. On a read or parse failure
        // the map stays empty and the write below replaces the whole ExtensionSettings value with
        // only this id's entry.
        try
        {
            // As in BlockedIds, a multi-string value is joined back into one JSON text before
            // parsing.
            if (k.GetValue("ExtensionSettings") is { } v)
            {
                var json = v is string[] a ? string.Join("", a) : v.ToString();
                // A JSON null deserializes to null, so the fallback keeps the map non-null.
                settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json!) ?? new();
            }
        }
        catch { }
        // Blocking replaces the id's whole entry with just installation_mode, dropping any other
        // settings it had; unblocking removes the entry entirely rather than setting another mode.
        if (blocked) settings[id] = new Dictionary<string, string> { ["installation_mode"] = "blocked" };
        else         settings.Remove(id);

        // An empty map deletes the value instead of writing "{}"; the false argument stops an
        // error when the value is already absent.
        if (settings.Count == 0) k.DeleteValue("ExtensionSettings", false);
        else k.SetValue("ExtensionSettings", JsonSerializer.Serialize(settings), RegistryValueKind.String);
        // History is recorded on every call, including when the id was already in the requested
        // state.
        History.Add("Browser", (blocked ? "Removed" : "Allowed") + " Firefox extension " + id);
    }

    // ==================================================================
    /// <summary>The browser's executable and the extension page to open in it, with that
    /// extension's id in the address where the browser supports it.</summary>
    public static (string? file, string arg) ExtensionPage(BrowserExtension x)
    {
        // Both Program Files folders and per-user local app data are candidates, because browsers
        // can be installed machine-wide or per user.
        var pf   = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx  = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var lap  = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // When no candidate file exists, file is null while arg still holds the page address; an
        // unrecognised browser gives (null, ""). Only Chromium-family pages carry the id, and
        // Opera and Firefox open their general extensions page.
        return x.Browser switch
        {
            "Chrome" => (FirstExisting(
                System.IO.Path.Combine(pf,  @"Google\Chrome\Application\chrome.exe"),
                System.IO.Path.Combine(pfx, @"Google\Chrome\Application\chrome.exe"),
                System.IO.Path.Combine(lap, @"Google\Chrome\Application\chrome.exe")),
                "chrome://extensions/?id=" + x.Id),

            "Edge"   => (FirstExisting(
                System.IO.Path.Combine(pfx, @"Microsoft\Edge\Application\msedge.exe"),
                System.IO.Path.Combine(pf,  @"Microsoft\Edge\Application\msedge.exe")),
                "edge://extensions/?id=" + x.Id),

            "Brave"  => (FirstExisting(
                System.IO.Path.Combine(pf,  @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                System.IO.Path.Combine(lap, @"BraveSoftware\Brave-Browser\Application\brave.exe")),
                "brave://extensions/?id=" + x.Id),

            "Opera"  => (FirstExisting(
                System.IO.Path.Combine(lap, @"Programs\Opera\opera.exe"),
                System.IO.Path.Combine(pf,  @"Opera\opera.exe")),
                "opera://extensions"),

            "Firefox" => (FirstExisting(
                System.IO.Path.Combine(pf,  @"Mozilla Firefox\firefox.exe"),
                System.IO.Path.Combine(pfx, @"Mozilla Firefox\firefox.exe")),
                "about:addons"),

            _ => (null, "")
        };
    }

    // ==================================================================
    // Extension scanning - read-only. Each extension is marked trusted or blocked
    // from settings and policy, then sorted by risk.

    public static List<BrowserExtension> Extensions()
    {
        // The scan only reads profile folders, and the trusted and blocked flags are filled in
        // afterwards.
        var list = ScanExtensions();
        // Trust is keyed by the extension's Key, not its Id, and matched case-insensitively.
        var trusted = new HashSet<string>(AppSettings.Load().TrustedExtensions,
                                          StringComparer.OrdinalIgnoreCase);
        // BlockedIds runs once per browser found, not once per extension; because the keys come
        // from the same list, the lookup below always finds an entry.
        var blocked = list.Select(e => e.Browser).Distinct()
                          .ToDictionary(b => b, BlockedIds);
        foreach (var e in list)
        {
            e.Trusted = trusted.Contains(e.Key);
            // Blocked compares the raw id against that browser's case-insensitive set.
            e.Blocked = blocked[e.Browser].Contains(e.Id);
        }
        // Sort order is High, Medium, Low, Trusted, then any other Risk value, and within each
        // group by browser and then by name. Example: a Low Chrome extension sorts before a
        // Trusted Brave one.
        return list.OrderBy(e => e.Risk switch { "High" => 0, "Medium" => 1, "Low" => 2, "Trusted" => 3, _ => 4 })
                   .ThenBy(e => e.Browser).ThenBy(e => e.Name).ToList();
    }

    /// <summary>
    /// Scans only the current user's profile folders, since both paths come from the running user's
    /// environment.
    /// </summary>
    static List<BrowserExtension> ScanExtensions()
    {
        // Chromium browsers keep their user data under local app data, while Opera and Firefox
        // keep theirs under roaming app data.
        var lap = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var list = new List<BrowserExtension>();

        Chromium(list, "Chrome", System.IO.Path.Combine(lap, @"Google\Chrome\User Data"));
        Chromium(list, "Edge", System.IO.Path.Combine(lap, @"Microsoft\Edge\User Data"));
        Chromium(list, "Brave", System.IO.Path.Combine(lap, @"BraveSoftware\Brave-Browser\User Data"));
        // single tells Chromium to treat the Opera folder itself as the only profile.
        Chromium(list, "Opera", System.IO.Path.Combine(roam, @"Opera Software\Opera Stable"), single: true);
        FirefoxExt(list);
        return list;
    }

    // ---- Chromium family: profiles\Default|Profile N\Extensions\<id>\<version>\manifest.json
    static void Chromium(List<BrowserExtension> list, string browser, string userData, bool single = false)
    {
        // A browser that is not installed for this user has no user-data folder and adds nothing.
        if (!Directory.Exists(userData)) return;
        // Opera keeps extensions directly under Opera Stable, not in profiles.
        var profiles = single ? new[] { userData }
            : Directory.GetDirectories(userData)
                       .Where(d => System.IO.Path.GetFileName(d) == "Default" || System.IO.Path.GetFileName(d).StartsWith("Profile "))
                       .ToArray();

        // Each profile is scanned on its own, so an extension installed in two profiles yields two
        // records with the same Id and different Profile values.
        foreach (var profile in profiles)
        {
            var extDir = System.IO.Path.Combine(profile, "Extensions");
            // Only profiles that have an Extensions folder are scanned.
            if (!Directory.Exists(extDir)) continue;
            // Each folder under Extensions is named by the extension id and holds one folder per
            // installed version.
            foreach (var idDir in Directory.GetDirectories(extDir))
            {
                // Take the highest version folder present.
                var version = Directory.GetDirectories(idDir).OrderByDescending(d => Version.TryParse(System.IO.Path.GetFileName(d).Split('_')[0], out var v) ? v : new Version()).FirstOrDefault();
                // An id folder with no version subfolder, or a version with no manifest.json, is
                // skipped.
                var manifest = version is null ? null : System.IO.Path.Combine(version, "manifest.json");
                if (manifest is null || !File.Exists(manifest)) continue;
                // Any failure while reading this one manifest skips only this extension.
                try
                {
                    // Manifests may contain comments and trailing commas, which strict JSON
                    // parsing would reject.
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest),
                        new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                    var root = doc.RootElement;
                    // Name may be a store reference like __MSG_appName__.
                    var name = Localise(root.GetPropertyOrDefault("name"), version!, root.GetPropertyOrDefault("default_locale"));
                    // A name that is still a message reference, or is empty, falls back to the
                    // extension id.
                    if (name.StartsWith("__MSG_") || string.IsNullOrEmpty(name))
                        name = System.IO.Path.GetFileName(idDir);

                    // Only permissions and optional_permissions feed RiskyPermissions; host
                    // permissions and content-script matches are used for AllSites alone.
                    var perms = Strings(root, "permissions").Concat(Strings(root, "optional_permissions")).ToList();
                    var all = Strings(root, "host_permissions").Concat(perms)
                              .Concat(root.TryGetProperty("content_scripts", out var cs) && cs.ValueKind == JsonValueKind.Array
                                      ? cs.EnumerateArray().SelectMany(c => Strings(c, "matches")) : Enumerable.Empty<string>())
                              .ToList();
                    bool allSites = all.Any(h => h == "<all_urls>" || h == "*://*/*" || h == "http://*/*" || h == "https://*/*");

                    // The update URL is matched by substring, and an extension with no update URL
                    // counts as not from a store.
                    var update = root.GetPropertyOrDefault("update_url");
                    // Brave downloads straight from Google's CDN by default.
                    bool store = update.Contains("google.com") || update.Contains("microsoft.com") ||
                                 update.Contains("edge.microsoft") || update.Contains("opera.com") ||
                                 (browser == "Brave" && update.Contains("google"));

                    // Id and Profile come from folder names, and Folder is the chosen version
                    // folder, the same one passed to Localise.
                    list.Add(new BrowserExtension
                    {
                        Browser = browser,
                        Id = System.IO.Path.GetFileName(idDir),
                        Name = name,
                        Version = root.GetPropertyOrDefault("version"),
                        Profile = System.IO.Path.GetFileName(profile),
                        Folder = version!,
                        AllSites = allSites,
                        FromStore = store,
                        RiskyPermissions = perms.Where(p => Risky.Contains(p)).Distinct().ToList()
                    });
                }
                catch { /* malformed manifest - skip */ }
            }
        }
    }

    // ---- Firefox: %APPDATA%\Mozilla\Firefox\Profiles\<prof>\extensions.json
    static void FirefoxExt(List<BrowserExtension> list)
    {
        // Firefox profiles are found by listing every folder under the roaming Profiles directory,
        // not from profiles.ini.
        var profilesRoot = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");
        if (!Directory.Exists(profilesRoot)) return;

        foreach (var profile in Directory.GetDirectories(profilesRoot))
        {
            var file = System.IO.Path.Combine(profile, "extensions.json");
            if (!File.Exists(file)) continue;
            // A malformed file, or one missing the addons array, throws here and skips the whole
            // profile, not just one add-on.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var addon in doc.RootElement.GetProperty("addons").EnumerateArray())
                {
                    // Themes, dictionaries and other add-on types are left out, as are add-ons
                    // bundled with the browser or installed as system defaults.
                    if (addon.GetPropertyOrDefault("type") != "extension") continue;
                    if (addon.GetPropertyOrDefault("location") is "app-builtin" or "app-system-defaults") continue;

                    // The display name comes from defaultLocale.name when that object exists, and
                    // the add-on id is used otherwise.
                    var name = addon.TryGetProperty("defaultLocale", out var loc)
                        ? loc.GetPropertyOrDefault("name") : addon.GetPropertyOrDefault("id");
                    // Permissions and origins both come from userPermissions and are read
                    // separately, each defaulting to an empty list when the object is missing.
                    var userPerms = addon.TryGetProperty("userPermissions", out var up) && up.ValueKind == JsonValueKind.Object
                        ? Strings(up, "permissions").ToList() : new List<string>();
                    var origins = addon.TryGetProperty("userPermissions", out var uo) && uo.ValueKind == JsonValueKind.Object
                        ? Strings(uo, "origins").ToList() : new List<string>();

                    // Only an add-on installed from addons.mozilla.org counts as coming from the
                    // store; a blank sourceURI means it was sideloaded.
                    list.Add(new BrowserExtension
                    {
                        Browser = "Firefox",
                        Id = addon.GetPropertyOrDefault("id"),
                        Name = name,
                        Version = addon.GetPropertyOrDefault("version"),
                        Profile = System.IO.Path.GetFileName(profile),
                        Folder = profile,
                        AllSites = origins.Any(o => o == "<all_urls>" || o == "*://*/*"),
                        FromStore = addon.GetPropertyOrDefault("sourceURI").Contains("addons.mozilla.org"),
                        RiskyPermissions = userPerms.Where(p => Risky.Contains(p)).Distinct().ToList()
                    });
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Matched exactly and case-sensitively against API permission names; host patterns never
    /// appear here, because only the permission lists are checked.
    /// </summary>
    static readonly string[] Risky = {
        "webRequest", "webRequestBlocking", "debugger", "nativeMessaging", "cookies",
        "history", "proxy", "management", "clipboardRead", "privacy",
        "downloads", "declarativeNetRequestWithHostAccess" };

    /// <summary>
    /// A missing or non-array property yields nothing, and non-string array items are skipped, so
    /// malformed manifests never throw here.
    /// </summary>
    static IEnumerable<string> Strings(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
            : Enumerable.Empty<string>();

    /// <summary>Resolve a store's __MSG_key__ reference by reading the extension's own locale files.</summary>
    static string Localise(string name, string folder, string defaultLocale)
    {
        // Plain names are returned unchanged, without touching the disk.
        if (!name.StartsWith("__MSG_")) return name;
        // Strips the six-character "__MSG_" prefix and the trailing "__". Example:
        // "__MSG_appName__" gives "appName".
        var key = name[6..^2];
        // The manifest's default locale is tried first, then the English variants; an empty
        // default locale is dropped.
        foreach (var loc in new[] { defaultLocale, "en", "en_GB", "en_US" }.Where(l => l.Length > 0))
        {
            var path = System.IO.Path.Combine(folder, "_locales", loc, "messages.json");
            if (!File.Exists(path)) continue;
            // An unreadable messages file moves on to the next locale.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // Keys in messages.json are matched case-insensitively, and the first match's
                // message is returned even when it is empty.
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return p.Value.GetPropertyOrDefault("message");
            }
            catch { }
        }
        // Returning the original reference makes the caller fall back to the extension id.
        return name;
    }

    /// <summary>
    /// Returns the first candidate path that exists as a file, in the order given, or null when
    /// none does.
    /// </summary>
    internal static string? FirstExisting(params string[] candidates) => candidates.FirstOrDefault(File.Exists);
}
