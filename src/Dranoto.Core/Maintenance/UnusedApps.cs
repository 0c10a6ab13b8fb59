/*
 * Lists installed programs from the registry Uninstall keys that have not been run within a given
 * window. Last-run times come from BAM registry values and prefetch file write times, matched by
 * bare exe file name against executables found under each program's install folder. Results
 * exclude names on a JSON keep list and anything matching the Protected list, and are sorted
 * largest first. UninstallAsync runs the quiet, MSI or plain uninstall command. AutoCleanAsync
 * first records a flag in a pending JSON file; once that flag is seven days old, it removes the
 * program silently, creating a restore point beforehand.
 */
namespace Dranoto.Core.Maintenance;

using System.Text.Json;
using Microsoft.Win32;
using Dranoto.Core.Util;

/// <summary>Programs just sitting there – untouched for a good long while – worth giving back</summary>
public static class UnusedApps
{
    private static string KeepFile => Path.Combine(Paths.UserData, "keep-apps.json");
    private static string PendingFile => Path.Combine(Paths.UserData, "unused-pending.json");

    /// <summary>
    /// Returns an empty list when the file is missing, unreadable or deserializes to null, so
    /// callers never get null.
    /// </summary>
    public static List<string> KeepList()
    {
        try { return File.Exists(KeepFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(KeepFile)) ?? [] : []; }
        catch { return []; }
    }

    /// <summary>
    /// Read-modify-write of the whole keep file; the duplicate check here is case-sensitive, while
    /// FindAsync compares kept names case-insensitively. The file is rewritten and a History entry
    /// added even when the name was already kept.
    /// </summary>
    public static void Keep(string name)
    {
        var list = KeepList();
        if (!list.Contains(name)) list.Add(name);
        File.WriteAllText(KeepFile, JsonSerializer.Serialize(list));
        History.Add("Cleanup", "Keeping " + name + " (won't be suggested for removal)");
    }

    /// <summary>last time each app's exe was run, from Windows' own records: BAM (when the admin does that) and the prefetch folder</summary>
    private static Dictionary<string, DateTime> LastRunTimes()
    {
        // Keyed by bare exe file name, ignoring case, so a BAM path ending in "Foo.exe" and a
        // prefetch "FOO.EXE" merge into one entry holding the later time.
        var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        void Add(string exe, DateTime v)
        {
            // BAM value names are full paths and prefetch names are bare, so both reduce to the
            // file name; a name ending in a separator gives an empty result and is skipped.
            var f = Path.GetFileName(exe);
            if (f.Length == 0) return;
            if (!map.TryGetValue(f, out var cur) || v > cur) map[f] = v;
        }
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Both BAM locations are read when present; the map keeps the latest time across them.
            foreach (var root in new[] { @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings",
                                         @"SYSTEM\CurrentControlSet\Services\bam\UserSettings" })
            {
                using var key = lm.OpenSubKey(root); if (key is null) continue;
                foreach (var sid in key.GetSubKeyNames())
                {
                    using var sk = key.OpenSubKey(sid); if (sk is null) continue;
                    foreach (var name in sk.GetValueNames())
                    {
                        // The first 8 bytes are read as a FILETIME and converted to local time;
                        // shorter values are skipped, and a value that fails to convert is dropped
                        // without affecting the others.
                        if (sk.GetValue(name) is byte[] b && b.Length >= 8)
                            try { Add(name, DateTime.FromFileTime(BitConverter.ToInt64(b, 0))); } catch { }
                    }
                }
            }
        }
        catch { } // BAM needs admin on some systems – prefetch fills in the rest
        try
        {
            var pf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            foreach (var f in Directory.EnumerateFiles(pf, "*.pf"))
            {
                var n = Path.GetFileName(f);
                // LastIndexOf keeps dashes inside the exe name: "MY-APP.EXE-1A2B3C4D.pf" gives
                // "MY-APP.EXE". Names with no dash, or one at index 0, are skipped.
                var dash = n.LastIndexOf('-');          // FOO.EXE-1A2B3C4D.pf
                if (dash > 0) Add(n[..dash], File.GetLastWriteTime(f));
            }
        }
        catch { }
        return map;
    }

    /// <param name="notUsedFor">how long must it have been unused to count.</param>
    public static Task<List<InstalledApp>> FindAsync(TimeSpan notUsedFor) => Task.Run(() =>
    {
        var runs = LastRunTimes();
        var keep = new HashSet<string>(KeepList(), StringComparer.OrdinalIgnoreCase);
        // Local time, matching the local times stored in the run map.
        var cutoff = DateTime.Now - notUsedFor;
        // Keyed by DisplayName ignoring case; Read skips names already present, so the first
        // source wins in the order 64-bit HKLM, 32-bit HKLM, then HKCU.
        var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            Read(lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        }
        using var cu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        Read(cu, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

        // A missing install date counts as MinValue and passes. A missing last-run time falls back
        // to the install date: an app installed two years ago with no matching run record passes a
        // 180-day window. Entries with no EstimatedSize have Size 0 and are dropped.
        return apps.Values
            .Where(a => (a.Installed ?? DateTime.MinValue) < cutoff)           // installed long enough for the last-used date to matter
            .Where(a => (a.LastUsed ?? a.Installed ?? DateTime.MinValue) < cutoff)   // not run within the window
            .Where(a => a.Size > 0)
            .OrderByDescending(a => a.Size)
            .ToList();

        void Read(RegistryKey baseKey, string path)
        {
            using var root = baseKey.OpenSubKey(path); if (root is null) return;
            foreach (var sub in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(sub); if (k is null) continue;
                var name = k.GetValue("DisplayName") as string ?? "";
                // Kept names are skipped here, before any folder scan is done for them.
                if (string.IsNullOrWhiteSpace(name) || apps.ContainsKey(name) || keep.Contains(name)) continue;
                if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                // Entries that name a parent key or carry a ReleaseType are skipped, as are
                // entries with no uninstall command.
                if (k.GetValue("ParentKeyName") is not null || !string.IsNullOrEmpty(k.GetValue("ReleaseType") as string)) continue;
                var un = k.GetValue("UninstallString") as string ?? "";
                if (un.Length == 0) continue;
                var publisher = k.GetValue("Publisher") as string ?? "";

                // Names are matched against each entry as written, so "HP " needs its trailing
                // space. Publishers are matched on the trimmed entry, but only when the untrimmed
                // entry is longer than 4 characters: "Intel" (5) applies to publishers, while
                // "Git" (3) and "AMD " (4) match names only.
                if (Protected.Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase) ||
                                       (publisher.Contains(p.Trim(), StringComparison.OrdinalIgnoreCase) && p.Length > 4))) continue;

                // Expects exactly eight digits in year-month-day order; any other text leaves the
                // date null.
                DateTime? installed = DateTime.TryParseExact(k.GetValue("InstallDate") as string ?? "", "yyyyMMdd", null,
                    System.Globalization.DateTimeStyles.None, out var id) ? id : null;
                var loc = (k.GetValue("InstallLocation") as string ?? "").Trim('"');
                // Falls back to the icon path: text before the first comma, unquoted, and used
                // only if it names an .exe.
                if (loc.Length == 0 && k.GetValue("DisplayIcon") is string icon)
                {
                    // e.g. "C:\Blah\app.exe,0"
                    var p = icon.Split(',')[0].Trim('"');
                    if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) loc = Path.GetDirectoryName(p) ?? "";
                }
                // A folder that no longer exists is cleared, which also skips the creation-time
                // fallback and the exe scan below.
                if (loc.Length > 0 && !Directory.Exists(loc)) loc = "";          // stale pointer – don't scan it
                if (installed is null && loc.Length > 0)
                    try { installed = Directory.GetCreationTime(loc); } catch { }

                // last run: the most recent execution record of any of this app's own programs
                DateTime? last = null;
                if (loc.Length > 0)
                    try
                    {
                        // Looks at up to 80 exes, at most two levels below the folder, skipping
                        // inaccessible ones. A run record for the same file name counts wherever
                        // that file was launched from.
                        foreach (var exe in Directory.EnumerateFiles(loc, "*.exe", new EnumerationOptions
                        { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }).Take(80))
                            if (runs.TryGetValue(Path.GetFileName(exe), out var t) && (last is null || t > last)) last = t;
                    }
                    catch { }
                apps[name] = new InstalledApp
                {
                    Name = name, Publisher = publisher,
                    Version = k.GetValue("DisplayVersion") as string ?? "",
                    InstallLocation = loc, Installed = installed, LastUsed = last,
                    Size = (k.GetValue("EstimatedSize") is int kb ? kb : 0) * 1024L,   // value is in KB
                    Uninstall = un, QuietUninstall = k.GetValue("QuietUninstallString") as string ?? "", RegKey = k.Name,
                };
            }
        }
    });

    /// <summary>run the app's own uninstaller – UAC comes up, the uninstaller does its job, done.</summary>
    public static async Task<bool> UninstallAsync(InstalledApp a, bool silentOnly = false)
    {
        // Command priority: quiet string, then an MSI product code, then the plain uninstall
        // string unless silentOnly is set.
        string file, args;
        if (a.QuietUninstall.Length > 0) (file, args) = Split(a.QuietUninstall);
        else if (a.Uninstall.Contains("MsiExec", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the first braced 36-character hex-and-dash run and always rebuilds the command
            // as a quiet /x removal, whatever switch the original string used.
            var guid = System.Text.RegularExpressions.Regex.Match(a.Uninstall, @"\{[0-9A-Fa-f\-]{36}\}").Value;
            if (guid.Length == 0) return false;
            (file, args) = ("msiexec.exe", "/x " + guid + " /qn /norestart");
        }
        else if (silentOnly) return false;        // no quiet string and no MSI – can't do it without a pop-up
        else (file, args) = Split(a.Uninstall);

        var r = await Shell.RunAsync(file, args, TimeSpan.FromMinutes(20));
        var gone = await Task.Run(() =>
        {
            // RegKey holds the full hive-prefixed name (HKLM or HKCU, either registry view), but
            // OpenSubKey wants a path relative to the hive; gone means gone from both views.
            var hive = a.RegKey.StartsWith(@"HKEY_CURRENT_USER\") ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            // Counts as gone only if the key is absent in both the 64-bit and 32-bit views.
            return new[] { RegistryView.Registry64, RegistryView.Registry32 }.All(view =>
            {
                using var b = RegistryKey.OpenBaseKey(hive, view);
                // Drops everything up to the first backslash, turning
                // "HKEY_LOCAL_MACHINE\SOFTWARE\…\X" into "SOFTWARE\…\X".
                using var k = b.OpenSubKey(a.RegKey[(a.RegKey.IndexOf('\\') + 1)..]);
                return k is null;
            });
        });
        // 3010 is the Windows Installer code for success with a reboot required; a vanished key
        // counts as success whatever the exit code.
        bool ok = r.ExitCode == 0 || r.ExitCode == 3010 || gone;
        if (ok) PcStats.AddTotals(t => t.ProgramsRemoved++);
        History.Add("Cleanup", ok ? $"Uninstalled unused program {a.Name} ({a.LastUsedText.ToLower()})" : "Couldn't uninstall " + a.Name);
        return ok;
    }

    /// <summary>"MsiExec.exe /I{guid}" or "\"C:\x\unins.exe\" /S" → executable + argument list</summary>
    private static (string file, string args) Split(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            return (cmd[1..end], cmd[(end + 1)..].Trim());
        }
        // An unquoted command is cut after the first ".exe", so "MsiExec.exe /I{guid}" gives
        // "MsiExec.exe" and "/I{guid}". Spaces in the path before ".exe" stay in the file part.
        // With no ".exe" found, the whole string is the file and the arguments are empty.
        var i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return i > 0 ? (cmd[..(i + 4)], cmd[(i + 4)..].Trim()) : (cmd, "");
    }

    // ------- auto-cleanup: announce, wait, then remove via silent uninstaller --------------------------------

    public sealed class Pending { public string Name { get; set; } = ""; public DateTime Flagged { get; set; } }

    public static List<Pending> PendingList()
    {
        try { return File.Exists(PendingFile) ? JsonSerializer.Deserialize<List<Pending>>(File.ReadAllText(PendingFile)) ?? [] : []; }
        catch { return []; }
    }

    /// <summary>announces apps past the cut-off, and removes the ones that have been flagged for longer than the announcement window (silent uninstallers only – never interactive)</summary>
    public static async Task<(List<string> announced, List<string> removed)> AutoCleanAsync(int months)
    {
        var announced = new List<string>(); var removed = new List<string>();
        // Zero or negative months turns the feature off and leaves the pending file untouched.
        if (months <= 0) return (announced, removed);
        // Months are approximated as 30.4 days, so 6 months means 182.4 days; only entries with
        // CanRemoveSilently set are considered.
        var found = (await FindAsync(TimeSpan.FromDays(months * 30.4)))
                    .Where(a => a.CanRemoveSilently).ToList();

        var pending = PendingList();
        // Also drops flags for apps that were kept, uninstalled elsewhere or no longer listed;
        // names are compared case-sensitively here.
        pending.RemoveAll(p => !found.Any(f => f.Name == p.Name));   // ran since – forget the flag

        foreach (var a in found)
        {
            var p = pending.FirstOrDefault(x => x.Name == a.Name);
            // A newly flagged app is only announced on this run; removal waits at least 7 days
            // from the flag time.
            if (p is null) { pending.Add(new Pending { Name = a.Name, Flagged = DateTime.Now }); announced.Add(a.Name); continue; }
            if (DateTime.Now - p.Flagged < TimeSpan.FromDays(7)) continue;              // still inside the notice window

            // The restore point is requested before every removal attempt until one succeeds
            // during this run.
            if (removed.Count == 0) await RestorePoint.CreateAsync("Dranoto - remove unused programs");
            // A failed uninstall keeps its flag, so the app is retried on the next run.
            if (await UninstallAsync(a, silentOnly: true)) { removed.Add(a.Name); pending.Remove(p); }
        }
        // Written on every enabled run so that new flags, dropped flags and removals are all
        // saved.
        File.WriteAllText(PendingFile, JsonSerializer.Serialize(pending));
        return (announced, removed);
    }

    /// <summary>Publishers whose programs must never be proposed for uninstall: runtimes, drivers, OEM tools, AV, VPN…</summary>
    private static readonly string[] Protected =
    [
        "Windows", "Microsoft Edge", "WebView2", "Visual C++", "Redistributable", ".NET", "Runtime", "Framework", "SDK",
        "Driver", "Chipset", "Firmware", "BIOS", "Bluetooth", "Wi-Fi", "Wireless", "Ethernet", "Network", "Touchpad",
        "Synaptics", "ELAN", "Realtek", "Audio", "Sound", "Graphics", "NVIDIA", "AMD ", "Radeon", "Intel", "Vulkan",
        "PhysX", "DirectX", "OpenAL", "Update", "Service Pack", "Language", "Office", "Microsoft 365", "OneDrive", "Teams",
        "Dranoto", "WireGuard", "Cloudflare WARP", "Defender", "Security", "Antivirus", "VPN", "Backup",
        "Python", "Node.js", "Git", "Java", "JDK", "JRE", "PowerShell", "Visual Studio", "Thunderbird",
        "Dell", "HP ", "Lenovo", "ASUS", "Acer", "MSI ", "Logitech", "Razer", "Corsair", "Printer", "Scanner", "Epson",
        "Canon", "Brother", "Citrix", "VMware", "Hyper-V", "WSL", "Steam", "Battle.net", "Xbox", "Gaming Services",
        "Store", "Codec", "Media Feature", "Speech", "Handwriting",
   ];
}
