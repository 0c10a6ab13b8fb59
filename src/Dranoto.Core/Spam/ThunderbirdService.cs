/*
 * Finds Thunderbird and Betterbird installs, their profiles and mail accounts by reading
 * profiles.ini and each prefs.js, then uses that account list for two jobs. The first is a scan of
 * junk folders, trash folders and the user's own filter rules, reading mbox files, Maildir folders
 * and Mork .msf summaries to build a list of unwanted senders ranked by frequency. That list is
 * cached against a fingerprint of the files involved. The second writes protection: generated
 * filter rules are placed ahead of the user's rules in each account's filter file, and a managed
 * block of prefs goes into each profile's user.js. Filter files can only be written while the mail
 * client is closed, which CloseAsync arranges and ApplyProtection checks; all state (cache, cache
 * key, last-scan results) is static and shared.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dranoto.Core.Util;

namespace Dranoto.Core.Spam;

/// <summary>Thunderbird profile / message-filter management.</summary>
public sealed class ThunderbirdService
{
    /// <summary>
    /// Base name of every generated rule; suffixes such as " - allow 1" or " - impersonation 7" are
    /// appended to it.
    /// </summary>
    private const string RuleName = "Dranoto Spam Quarantine";
    /// <summary>
    /// RuleName starts with this text, so matching it finds every generated rule when rules are
    /// replaced, removed or counted; a user rule whose name happens to start with it is treated the
    /// same way.
    /// </summary>
    private const string RulePrefix = "Dranoto Spam";

    /// <summary>
    /// Tag key written by the breach-tag rules; EnsureBreachTag writes the same key as a literal in
    /// its pref lines, so the two must stay equal.
    /// </summary>
    public const string BreachTag = "dranotobreach";
    /// <summary>
    /// Must equal the "dranotosuspect" literal in the rules and in the hardening prefs.
    /// </summary>
    public const string SuspectTag = "dranotosuspect";

    /// <summary>
    /// Result of the last full scan, handed out again while _cacheKey still equals the current
    /// JunkSignature; null until the first scan.
    /// </summary>
    private static List<JunkSender>? _cache;


    /// <summary>
    /// Group 1 is a bare address, with or without angle brackets, and a top-level part of 2 to 24
    /// letters; a display name around it is ignored, so 'Name &lt;addr&gt;' yields just addr.
    /// </summary>
    private static readonly Regex Addr = new(@"<?([A-Za-z0-9._%+\-']+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,24})>?", RegexOptions.Compiled);
    /// <summary>
    /// Matches one user_pref line for mail.server.serverN.*: group 1 is the server key, group 2 the
    /// pref name, group 3 a quoted string (backslash escapes allowed) and group 4 a bare value such
    /// as true or a number.
    /// </summary>
    private static readonly Regex PrefRe = new(@"user_pref\(""mail\.server\.(server\d+)\.([A-Za-z\-_.]+)"",\s*(?:""((?:[^""\\]|\\.)*)""|(\w+))\);", RegexOptions.Compiled);

    /// <summary>
    /// Exact junk-folder names, compared case-insensitively; LooksLikeJunk adds substring tests on
    /// top of this list.
    /// </summary>
    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Junk", "Spam", "Junk E-mail", "Junk Email", "Junk Mail", "Bulk Mail", "Bulk", "Spam Mail", "Unwanted",
        "Courrier indésirable", "Indésirables", "Spam-Verdacht", "Junk-E-Mail", "Spamverdacht", "Correo no deseado",
        "Posta indesiderata", "Ongewenste e-mail", "Lixo eletrónico", "Skräppost", "Uønsket post", "Roskaposti",
        "Nevyžádaná pošta", "Wiadomości-śmieci"
    };

    /// <summary>Trash folders. Unlike junk, deletion IS a verdict the user was prepared to make once
    /// (they emptied it), so a sender that appears here and nowhere else is worth proposing.</summary>
    private static readonly HashSet<string> TrashNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Trash", "Deleted", "Deleted Items", "Deleted Messages", "Bin", "Papierkorb", "Corbeille", "Papelera",
        "Cestino", "Prullenbak", "Lixo"
    };

    /// <summary>
    /// Falls back to the default roaming Thunderbird path when no root exists, so callers always
    /// get a path even if nothing is installed.
    /// </summary>
    public static string Root => Roots().FirstOrDefault()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
    /// <summary>
    /// Scans the disk on every read, as does every other member that calls Roots.
    /// </summary>
    public static bool Installed => Roots().Count > 0;

    /// <summary>Closes Thunderbird so its filter file can be written - it rewrites its own copy
    /// on exit, which would silently discard ours. Returns the exe path so it can be relaunched.</summary>
    public static async Task<string?> CloseAsync()
    {
        // Holds the executable of the first process whose main module could be read; reading
        // MainModule can throw for some processes, so each read is guarded.
        string? exe = null;
        // The process list is snapshotted first so the loop is not affected by processes exiting
        // during it.
        foreach (var p in Process.GetProcessesByName("thunderbird").Concat(Process.GetProcessesByName("betterbird")).ToList())
        {
            try { exe ??= p.MainModule?.FileName; } catch { }
            // Asks each main window to close normally, so the client can save state and write its
            // own files before the wait below.
            try { p.CloseMainWindow(); } catch { }
        }
        // Polls every 500 ms for up to 30 rounds (15 seconds), stopping early once neither process
        // name is running.
        for (var i = 0; i < 30 && Running; i++) await Task.Delay(500);
        // Anything still running after the wait is killed together with its child processes,
        // waiting up to 5 seconds each.
        foreach (var p in Process.GetProcessesByName("thunderbird").Concat(Process.GetProcessesByName("betterbird")))
        {
            try { p.Kill(true); p.WaitForExit(5000); } catch { }
        }
        await Task.Delay(1000);
        return exe;
    }
    /// <summary>
    /// True while either the Thunderbird or the Betterbird process name is present.
    /// </summary>
    public static bool Running => Process.GetProcessesByName("thunderbird").Length > 0
                                || Process.GetProcessesByName("betterbird").Length > 0;

    /// <summary>Standard, Betterbird, and the Microsoft Store build (which keeps everything
    /// under %LOCALAPPDATA%\Packages\*Thunderbird*\LocalCache\Roaming\Thunderbird).</summary>
    public static List<string> Roots()
    {
        // Order of the result: roaming Thunderbird, roaming Betterbird, then any Store package
        // roots; Root takes the first.
        var found = new List<string>();
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        foreach (var candidate in new[] { Path.Combine(roaming, "Thunderbird"), Path.Combine(roaming, "Betterbird") })
            if (Directory.Exists(candidate)) found.Add(candidate);

        // Errors while listing the Packages folder are swallowed so the roaming roots already
        // found are still returned.
        try
        {
            var pkgs = Path.Combine(local, "Packages");
            if (Directory.Exists(pkgs))
                foreach (var pkg in Directory.GetDirectories(pkgs, "*Thunderbird*"))
                {
                    // Each package folder whose name contains Thunderbird is checked for this
                    // fixed relative layout.
                    var r = Path.Combine(pkg, @"LocalCache\Roaming\Thunderbird");
                    if (Directory.Exists(r)) found.Add(r);
                }
        }
        catch { }

        return found;
    }

    /// <summary>Profile folders, from profiles.ini when present.</summary>
    public static List<string> Profiles()
    {
        // Profiles are gathered from every root, both from profiles.ini and from the Profiles
        // folder listing, then de-duplicated.
        var list = new List<string>();
        foreach (var root in Roots())
        {
            var ini = Path.Combine(root, "profiles.ini");
            if (File.Exists(ini))
            {
                // A profiles.ini section is relative unless it says IsRelative=0; Flush restores
                // this default for the next section.
                bool rel = true;
                string? path = null;
                // Emits the Path collected from the section just ended: a relative path is joined
                // to the root with forward slashes turned into backslashes, and only directories
                // that exist are kept.
                void Flush()
                {
                    if (path == null) return;
                    var full = rel ? Path.Combine(root, path.Replace('/', '\\')) : path;
                    if (Directory.Exists(full)) list.Add(Path.GetFullPath(full));
                    path = null; rel = true;
                }
                foreach (var l in File.ReadAllLines(ini))
                {
                    var t = l.Trim();
                    // A new section header closes the previous one, so its Path is flushed before
                    // the new section's keys are read; sections without a Path line add nothing.
                    if (t.StartsWith('[')) Flush();
                    else if (t.StartsWith("IsRelative=")) rel = t.EndsWith("1");
                    else if (t.StartsWith("Path=")) path = t[5..];
                }
                // Flushes the last section, which has no following header to trigger it.
                Flush();
            }
            // Also the directory listing - some installs have a Profiles dir that is not in any ini.
            var dir = Path.Combine(root, "Profiles");
            if (Directory.Exists(dir))
                foreach (var d in Directory.GetDirectories(dir)) list.Add(Path.GetFullPath(d));
        }
        // Both sources pass through GetFullPath, so the same profile found twice collapses here;
        // directories without prefs.js, ImapMail or Mail are dropped as not being mail profiles.
        return list.Distinct(StringComparer.OrdinalIgnoreCase)
                   .Where(p => File.Exists(Path.Combine(p, "prefs.js")) || Directory.Exists(Path.Combine(p, "ImapMail"))
                            || Directory.Exists(Path.Combine(p, "Mail")))
                   .ToList();
    }

    public static List<ThunderbirdAccount> Accounts()
    {
        // Holds full mail-directory paths already claimed, so the same directory never becomes two
        // accounts, whether through two server blocks or through the directory fallback below.
        var list = new List<ThunderbirdAccount>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in Profiles())
        {
            var prefs = Path.Combine(p, "prefs.js");
            if (File.Exists(prefs))
            {
                // Accounts are server{N} blocks of mail.server.* prefs.
                var blocks = new Dictionary<string, Dictionary<string, string>>();
                string text;
                // An unreadable prefs.js skips the whole profile, including the ImapMail/Mail
                // fallback further down.
                try { text = File.ReadAllText(prefs); } catch { continue; }
                // Each matched pref is filed under its server key; when a pref appears twice the
                // later value wins, and quoted values are unescaped so a doubled backslash in a
                // stored path becomes one.
                foreach (Match m in PrefRe.Matches(text))
                {
                    if (!blocks.TryGetValue(m.Groups[1].Value, out var b))
                        blocks[m.Groups[1].Value] = b = new(StringComparer.OrdinalIgnoreCase);
                    b[m.Groups[2].Value] = m.Groups[3].Success ? Regex.Unescape(m.Groups[3].Value) : m.Groups[4].Value;
                }

                foreach (var (key, d) in blocks)
                {
                    // A server without a type pref gets an empty type, which still counts as mail
                    // but gets no default junk URI below.
                    var type = d.GetValueOrDefault("type", "");
                    if (type is "rss" or "nntp" or "im") continue;   // not mail folders to scan

                    string? dir = null;
                    // For example "[ProfD]ImapMail/imap.host" drops its seven-character [ProfD]
                    // prefix and is joined to the profile folder with backslashes.
                    if (d.TryGetValue("directory-rel", out var rel) && rel.StartsWith("[ProfD]"))
                        dir = Path.Combine(p, rel[7..].Replace('/', '\\'));
                    // The absolute directory pref is used when the relative one is missing or
                    // points at a folder that does not exist.
                    if ((dir == null || !Directory.Exists(dir)) && d.TryGetValue("directory", out var abs))
                        dir = abs;           // stock Local Folders stores an ABSOLUTE path here
                    if (dir == null || !Directory.Exists(dir)) continue;
                    dir = Path.GetFullPath(dir);
                    // A directory already claimed by an earlier server or profile is skipped.
                    if (!seen.Add(dir)) continue;

                    var user = d.GetValueOrDefault("userName", "");
                    var host = d.GetValueOrDefault("hostname", "");
                    var name = d.GetValueOrDefault("name", "");
                    // Without a name pref: Local Folders for type none, the user name when it is
                    // already an address, otherwise user@host with a stray '@' trimmed, so an
                    // empty user leaves just the host.
                    if (string.IsNullOrEmpty(name))
                        name = type == "none" ? "Local Folders" : user.Contains('@') ? user : $"{user}@{host}".Trim('@');

                    // Every account decides for itself where junk goes, and some - Gmail being
                    // the big one - have no local Junk folder at all.
                    var junkFolders = new List<string>();
                    // The last segment of the configured junk target, unescaped, becomes an extra
                    // junk-folder name for LooksLikeJunk, e.g. ".../Junk%20Mail" gives "Junk
                    // Mail".
                    if (d.TryGetValue("spamActionTargetFolder", out var jt) && jt.Length > 0)
                        junkFolders.Add(Uri.UnescapeDataString(jt[(jt.LastIndexOf('/') + 1)..]));

                    string? junkUri = null;
                    // A configured target that is a full URI is used as is for the move action;
                    // otherwise a default Junk URI is built from the server type, with the user
                    // name escaped so an '@' inside it becomes %40.
                    if (d.TryGetValue("spamActionTargetFolder", out var ju) && ju.Contains("://")) junkUri = ju;
                    else if (type is "imap" or "pop3" or "none")
                    {
                        var scheme = type == "imap" ? "imap" : "mailbox";
                        var who = type == "none" ? "nobody" : Uri.EscapeDataString(user);
                        var srv = type == "none" ? "Local%20Folders" : host;
                        junkUri = $"{scheme}://{who}@{srv}/Junk";
                    }

                    // Passes the profile folder's name, the mail directory and the display name,
                    // along with the junk data and the server key such as server3.
                    list.Add(new ThunderbirdAccount(Path.GetFileName(p), dir, name)
                        { JunkFolders = junkFolders, JunkUri = junkUri, ServerKey = key });
                }
            }

            // Mail directories no account in prefs.js points at.
            foreach (var sub in new[] { "ImapMail", "Mail" })
            {
                // Each ImapMail or Mail subdirectory not claimed by a server block becomes an
                // account named after the directory, with no junk folders, junk URI or server key
                // set.
                var d = Path.Combine(p, sub);
                if (!Directory.Exists(d)) continue;
                foreach (var server in Directory.GetDirectories(d))
                {
                    if (!seen.Add(Path.GetFullPath(server))) continue;
                    list.Add(new ThunderbirdAccount(Path.GetFileName(p), server, Path.GetFileName(server)));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// True for a listed junk name, one of the account's own junk targets, or any name containing
    /// junk, spam or indésirable in any case; callers strip a .msf ending before asking.
    /// </summary>
    private static bool LooksLikeJunk(string name, ThunderbirdAccount acc) =>
        JunkNames.Contains(name) || acc.JunkFolders.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.Contains("junk", StringComparison.OrdinalIgnoreCase) || name.Contains("spam", StringComparison.OrdinalIgnoreCase)
        || name.Contains("indésirable", StringComparison.OrdinalIgnoreCase) || name.Equals("Bulk", StringComparison.OrdinalIgnoreCase);

    /// <summary>Per account: junk folders read and new senders found by the last scan.</summary>
    public static List<(string Account, int Folders, int Seen)> LastScan { get; private set; } = new();
    /// <summary>
    /// Set after every fresh scan and also on a cache hit, so it reflects the last request rather
    /// than the last real read of the files.
    /// </summary>
    public static DateTime LastScanAt { get; private set; }
    /// <summary>
    /// Signature the cached list was built against; only compared once _cache is non-null.
    /// </summary>
    private static string _cacheKey = "";

    /// <summary>Fingerprints every file that feeds the junk scan - folder listings with
    /// their sizes and timestamps - so an unchanged mailbox is not scanned again.</summary>
    private static string JunkSignature()
    {
        // For each account the string holds the folder path, the filter file's write time, and
        // name, size and write time of every junk- or trash-named file up to eight levels deep.
        var sb = new System.Text.StringBuilder();
        foreach (var acc in Accounts())
        {
            sb.Append(acc.Folder).Append('|');
            if (File.Exists(acc.FilterFile)) sb.Append(File.GetLastWriteTimeUtc(acc.FilterFile).Ticks).Append(';');
            try
            {
                foreach (var f in Directory.EnumerateFiles(acc.Folder, "*",
                             new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 8 }))
                {
                    var name = Path.GetFileName(f);
                    var folderName = name.EndsWith(".msf", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
                    // Any new message, compaction or filter edit changes a size or timestamp and
                    // therefore the signature, which forces a new scan.
                    if ((LooksLikeJunk(folderName, acc) || TrashNames.Contains(folderName)))
                    {
                        var info = new FileInfo(f);
                        sb.Append(name).Append(info.Length).Append(info.LastWriteTimeUtc.Ticks).Append(';');
                    }
                }
            }
            catch { }
        }
        return sb.ToString();
    }

    /// <summary>Senders found in the junk folders, the user's own filters and trash, most frequent
    /// first. The result is reused until one of those folders changes.</summary>
    public static async Task<List<JunkSender>> JunkSendersAsync(CancellationToken ct = default)
    {
        // The fingerprint is computed on the thread pool, since it walks every account folder.
        var sig = await Task.Run<string>(JunkSignature, ct);
        if (_cache != null && sig == _cacheKey)
        {
            LastScanAt = DateTime.Now;
            // A copy of the cached list is returned so callers cannot reorder or shrink the cache;
            // the sender objects inside are shared with it.
            return _cache.ToList();
        }
        // LastScan is only updated by a real scan, so it keeps the figures of the scan that
        // produced the cache.
        var fresh = await ScanJunkAsync(ct);
        _cache = fresh;
        _cacheKey = sig;
        return fresh;
    }

    /// <summary>
    /// Runs on the thread pool in four stages: junk folders, then the user's filter rules, then
    /// trash candidates, then removal of the user's own addresses before sorting.
    /// </summary>
    private static Task<List<JunkSender>> ScanJunkAsync(CancellationToken ct) => Task.Run(() =>
    {
        var map = new Dictionary<string, JunkSender>(StringComparer.OrdinalIgnoreCase);
        // The user's own addresses; they are removed from the result at the end whichever stage
        // added them.
        var own = new HashSet<string>(Identities(), StringComparer.OrdinalIgnoreCase);
        var scan = new List<(string Account, int Folders, int Seen)>();
        var deep = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 8 };

        foreach (var acc in Accounts())
        {
            List<string> entries;
            // An account whose folder cannot be listed is recorded with zero folders and zero
            // senders and the scan moves on.
            try { entries = Directory.EnumerateFileSystemEntries(acc.Folder, "*", deep).ToList(); }
            catch { scan.Add((acc.Server, 0, 0)); continue; }

            // Seen is the number of new keys this account adds, so a sender already found under an
            // earlier account does not count again.
            var before = map.Count;
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileName(entry);
                // .sbd entries are subfolder directories whose contents the deep listing reaches
                // anyway; .dat and .json files hold no mail.
                if (name.EndsWith(".sbd", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                var isSummary = name.EndsWith(".msf", StringComparison.OrdinalIgnoreCase);
                var folderName = isSummary ? name[..^4] : name;
                if (!LooksLikeJunk(folderName, acc)) continue;
                try
                {
                    // A folder whose mbox holds mail is read from the mbox alone, so its senders
                    // aren't counted twice.
                    if (isSummary) { if (!File.Exists(entry[..^4]) || new FileInfo(entry[..^4]).Length == 0) ReadSummary(entry, acc.Server, map); }
                    else if (File.Exists(entry)) ReadMbox(entry, acc.Server, map);
                    else if (Directory.Exists(Path.Combine(entry, "cur"))) ReadMaildir(entry, acc.Server, map);
                    else continue;
                    // Folders are counted by directory plus name, so Junk and Junk.msf count as
                    // one folder.
                    folders.Add(Path.Combine(Path.GetDirectoryName(entry) ?? "", folderName));
                }
                catch (IOException ex) { Log.Info($"[Junk] {entry}: {ex.Message}"); }
            }
            // Records the account with its folder count and the number of new senders it added.
            scan.Add((acc.Server, folders.Count, map.Count - before));
        }

        // Filter-derived entries only fill gaps: a sender already seen in a junk folder keeps its
        // count and gets no filter label.
        foreach (var f in FilterSenders())
            if (!map.ContainsKey(f.Email))
            {
                f.Source = "filter";
                map[f.Email] = f;
            }

        // Trash: only senders that never show up in the kept folders and are not the user's own
        // domains, and only when the quick check finds them suspicious.
        try
        {
            var trash = new Dictionary<string, JunkSender>(StringComparer.OrdinalIgnoreCase);
            var kept = new Dictionary<string, JunkSender>(StringComparer.OrdinalIgnoreCase);
            // Accounts are enumerated a second time here, this time reading only .msf summaries.
            foreach (var acc in Accounts())
            {
                List<string> summaries;
                try { summaries = Directory.EnumerateFiles(acc.Folder, "*.msf", deep).ToList(); }
                catch { continue; }

                foreach (var msf in summaries)
                {
                    ct.ThrowIfCancellationRequested();
                    var folderName = Path.GetFileName(msf)[..^4];
                    try
                    {
                        if (TrashNames.Contains(folderName))
                        {
                            // A trash summary is read with subjects, which are later passed to the
                            // quick sender check.
                            ReadSummary(msf, acc.Server, trash, true);
                            var mbox = msf[..^4];
                            if (File.Exists(mbox) && new FileInfo(mbox).Length > 0)
                            {
                                var fromMbox = new Dictionary<string, JunkSender>(StringComparer.OrdinalIgnoreCase);
                                ReadMbox(mbox, acc.Server, fromMbox);
                                foreach (var (email, sender) in fromMbox)
                                    if (!trash.TryGetValue(email, out var had) || had.Count < sender.Count) trash[email] = sender;
                            }
                        }
                        else if (folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase)
                                 || folderName.Equals("Archives", StringComparison.OrdinalIgnoreCase)
                                 || folderName.Equals("All Mail", StringComparison.OrdinalIgnoreCase))
                            ReadSummary(msf, acc.Server, kept);
                    }
                    catch (IOException) { }
                }
            }

            // A domain here is everything after the last '@' of each identity.
            var ownDomains = own.Select(o => o.Split('@')[^1]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var rejected = new List<string>();
            foreach (var t in trash.Values.Where(t => !kept.ContainsKey(t.Email) && !ownDomains.Contains(t.Email.Split('@')[^1])))
            {
                if (map.ContainsKey(t.Email)) continue;
                var (score, reasons) = ScamChecker.QuickSender(t.Email, t.Name, t.Subjects);
                // Senders scoring at least 35 are added with the first two reasons as explanation;
                // lower-scoring senders seen two or more times are recorded as rejected, and the
                // rest are dropped silently.
                if (score >= 35)
                {
                    t.Source = "deleted";
                    t.Why = string.Join("; ", reasons.Take(2));
                    if (string.IsNullOrEmpty(t.Name)) t.Name = "(suspicious, deleted)";
                    map[t.Email] = t;
                }
                else if (t.Count >= 2) rejected.Add(t.Email);
            }
            LastDeletedRejected = rejected;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Log.Warn("Trash scan: " + ex.Message); }

        // Only exact own addresses are removed here; the own-domain test applies to trash
        // candidates alone.
        foreach (var o in own) map.Remove(o);
        LastScan = scan;
        LastScanAt = DateTime.Now;
        // Most frequent first, ties broken by newest LastSeen; senders with no date sort after
        // dated ones of the same count.
        return map.Values.OrderByDescending(s => s.Count).ThenByDescending(s => s.LastSeen).ToList();
    }, ct);

    /// <summary>Maildir folder: the From header of up to 5000 messages in cur.</summary>
    private static void ReadMaildir(string dir, string account, Dictionary<string, JunkSender> map)
    {
        // Takes the first 5000 files in listing order, which is not necessarily the newest.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(dir, "cur")).Take(5000))
        {
            try
            {
                // Latin-1 maps every byte to a character, so no header bytes cause a decoding
                // error; the header ends at the first empty line and at most 200 lines are looked
                // at.
                foreach (var line in File.ReadLines(file, Encoding.Latin1).TakeWhile(l => l.Length > 0).Take(200))
                    if (line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first From: line is used, and only its first physical line; no
                        // date is passed, so LastSeen is left as it was.
                        Add(map, line[5..], account, null, 1);
                        break;
                    }
            }
            catch (IOException) { }
        }
    }

    /// <summary>Senders the user explicitly put in a spam/delete filter.
    /// Conditions match with contains, so a bare domain is a whole-domain
    /// pattern rather than a single address.</summary>
    public static List<JunkSender> FilterSenders()
    {
        // Matches one term such as (from,contains,value) or (reply-to,is,value) and captures the
        // value up to the next closing parenthesis.
        var list = new List<JunkSender>();
        var cond = new Regex(@"\((?:from|reply-to|sender|author)\s*,\s*(?:contains|is|ends with|begins with)\s*,\s*([^)]+)\)",
            RegexOptions.IgnoreCase);
        foreach (var acc in Accounts())
        {
            var path = acc.FilterFile;
            if (!File.Exists(path)) continue;

            // Lines of the rule being collected; lines before the first name= line never enter it,
            // so the file header is ignored.
            var rule = new List<string>();
            void Flush()
            {
                if (rule.Count == 0) return;
                // Ours, or switched off - either way not the user's signal.
                if (rule[0].Contains("Dranoto")) { rule = new(); return; }
                if (rule.Any(l => l == @"enabled=""no""")) { rule = new(); return; }

                // Rules that junk, delete or file mail into a trash/junk folder say the sender is
                // unwanted; a filter that files someone into any other folder says nothing.
                bool bad = rule.Any(l => l.StartsWith(@"action=""JunkScore""") && rule.Contains(@"actionValue=""100"""))
                        || rule.Any(l => l == @"action=""Delete""" || l == @"action=""Delete from Pop3 server""")
                        || rule.Any(l => l.StartsWith(@"actionValue=""") && Regex.IsMatch(l, @"/(Junk|Spam|Trash|Deleted|Bin|Bulk|Junk E-mail|Deleted Items)\b", RegexOptions.IgnoreCase))
                        || rule.Any(l => l is @"action=""Kill thread""" or @"action=""Ignore thread""" or @"action=""Stop execution""") && rule.Any(l => l == @"action=""Mark read""");
                if (bad)
                {
                    foreach (var line in rule.Where(l => l.StartsWith("condition=")))
                        foreach (Match m in cond.Matches(line))
                        {
                            var val = m.Groups[1].Value.Trim().Trim('"').ToLowerInvariant();
                            if (val.Contains('@') && val.Length > 3)
                                list.Add(new JunkSender { Email = val, Name = "(your filter)", Account = acc.Server, Count = 1 });
                            else if (Regex.IsMatch(val, @"^[a-z0-9-]+(\.[a-z0-9-]+)+$"))
                                list.Add(new JunkSender { Email = "@" + val, Name = "(your filter, whole domain)", Account = acc.Server, Count = 1 });
                        }
                }
                // Cleared after every rule, whether it matched or not, so conditions never carry
                // into the next rule.
                rule = new();
            }
            foreach (var line in File.ReadLines(path))
            {
                // Each name= line closes the previous rule before starting a new one.
                if (line.StartsWith("name=")) Flush();
                if (line.StartsWith("name=") || rule.Count > 0) rule.Add(line);
            }
            // Closes the last rule, which has no following name= line.
            Flush();
        }
        // Keeps the first entry per address across all accounts, so the same address from several
        // filter files appears once.
        return list.GroupBy(x => x.Email).Select(g => g.First()).ToList();
    }

    /// <summary>Pulls the senders out of one Mork .msf summary. The sender column is resolved
    /// from the file's own column table rather than assumed.</summary>
    private static void ReadSummary(string file, string account, Dictionary<string, JunkSender> map, bool withSubjects = false)
    {
        try
        {
            // Opened with read-write and delete sharing so a summary the mail client still has
            // open can be read.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length > 64 * 1024 * 1024) return;   // a summary over 64 MB is not one this scan handles
            // Latin-1 keeps every byte as one character, so the Mork text is searched without
            // decoding failures.
            var text = new StreamReader(fs, Encoding.Latin1).ReadToEnd();

            // Column ids declared as sender in this file, for example (83=sender); a file may
            // declare more than one.
            var senderCols = Regex.Matches(text, @"\(([0-9A-Fa-f]{1,8})=sender\)")
                .Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (senderCols.Count == 0) senderCols.Add("83");   // Thunderbird's usual sender column

            var colValue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Stored values by id, kept only when they contain an '@'; an escaped closing
            // parenthesis is restored, and a later definition of the same id overwrites an earlier
            // one.
            foreach (Match m in Regex.Matches(text, @"\(([0-9A-Fa-f]{1,8})=([^)]{0,300}?@[^)]{1,200})\)"))
                colValue[m.Groups[1].Value] = m.Groups[2].Value.Replace(@"\)", ")");

            // Cells that refer to a stored value by its id ("^column^value-id"), counted once per message.
            var filesToVerdict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Every ^column^value-id cell in a sender column that points at a known value adds one
            // to that value's tally.
            foreach (Match m in Regex.Matches(text, @"\^([0-9A-Fa-f]{1,8})\^([0-9A-Fa-f]{1,8})\)"))
            {
                if (!senderCols.Contains(m.Groups[1].Value)) continue;
                var value = m.Groups[2].Value;
                if (!colValue.ContainsKey(value)) continue;
                filesToVerdict[value] = filesToVerdict.GetValueOrDefault(value) + 1;   // one per message
            }
            // A stored value referenced three times is added once with weight 3, so its sender's
            // Count rises by three.
            foreach (var (number, weight) in filesToVerdict)
                Add(map, colValue[number], account, null, weight);

            // ...and cells that carry the value inline ("(^column=value)").
            foreach (Match m in Regex.Matches(text, @"\(\^([0-9A-Fa-f]+)=([^)]{0,300}?<[^>]+@[^>]+>|[A-Za-z0-9._%+\-']+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,24})\)"))
                if (senderCols.Contains(m.Groups[1].Value))
                    Add(map, m.Groups[2].Value.Replace(@"\)", ")"), account, null, 1);

            // Subjects are only collected for trash, where the quick sender check uses them.
            if (withSubjects) ReadSubjects(text, senderCols, map);
        }
        catch (IOException) { }
    }

    /// <summary>Gives known senders up to five of their subjects. Rows are read one by one and a
    /// sender gets a subject only from a row that holds both; a value stored once and referenced
    /// later by id is resolved through the file's value table.</summary>
    private static void ReadSubjects(string text, HashSet<string> senderCols, Dictionary<string, JunkSender> map)
    {
        try
        {
            // Column ids declared as subject; without one no subjects can be matched and the
            // method returns.
            var subCols = Regex.Matches(text, @"\(([0-9A-Fa-f]{1,8})=subject\)")
                .Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (subCols.Count == 0) return;

            var subjText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every stored value up to 400 characters, escaped parentheses included, by id; both
            // sender and subject references in rows are resolved through this table.
            foreach (Match m in Regex.Matches(text, @"\(([0-9A-Fa-f]{1,8})=((?:\\\)|[^)]){0,400})\)"))
                subjText[m.Groups[1].Value] = m.Groups[2].Value.Replace(@"\)", ")");

            int rows = 0;
            // A row is bracketed text of 4 to 6000 characters; at most 20000 rows are looked at
            // per file.
            foreach (Match row in Regex.Matches(text, @"\[[^\[\]]{4,6000}\]"))
            {
                if (++rows > 20000) break;
                string? sender = null, subject = null;
                // A cell either refers to a stored value (^col^id) or carries it inline
                // (^col=value).
                foreach (Match c in Regex.Matches(row.Value, @"\(\^([0-9A-Fa-f]{1,8})(?:\^([0-9A-Fa-f]{1,8})|=((?:\\\)|[^)]){0,400}))\)"))
                {
                    var col = c.Groups[1].Value;
                    // A reference to an id missing from the table gives null and the cell is
                    // skipped.
                    var raw = c.Groups[2].Success ? subjText.GetValueOrDefault(c.Groups[2].Value) : c.Groups[3].Value.Replace(@"\)", ")");
                    if (raw == null) continue;
                    // When a row has several sender or subject cells, the last one wins.
                    if (senderCols.Contains(col)) sender = raw;
                    else if (subCols.Contains(col)) subject = raw;
                }
                if (sender == null || string.IsNullOrWhiteSpace(subject)) continue;
                var am = Addr.Match(sender);
                // The address is normalised the same way Add builds its keys (lower case, dots
                // trimmed), and only senders already in the map receive subjects.
                if (!am.Success || !map.TryGetValue(am.Groups[1].Value.ToLowerInvariant().Trim('.'), out var j)) continue;
                if (j.Subjects.Count >= 5) continue;
                // Mork byte escapes are resolved first, then encoded words, and the result is cut
                // to 160 characters.
                var decoded = DecodeWords(MorkText(subject));
                var shown = decoded.Length > 160 ? decoded[..160] : decoded;
                if (!j.Subjects.Contains(shown)) j.Subjects.Add(shown);
            }
        }
        catch (Exception ex) { Log.Info("[Junk] subjects: " + ex.Message); }
    }

    /// <summary>Mork cells escape bytes as $xx; decodes those as UTF-8 and leaves a cell
    /// without any '$' untouched.</summary>
    private static string MorkText(string v)
    {
        // A value without '$' cannot contain an escape and is returned unchanged.
        if (!v.Contains('$')) return v;
        try
        {
            var bytes = new List<byte>();
            for (int i = 0; i < v.Length; i++)
            {
                // "$C3$A9" becomes bytes C3 A9, which decode as é; a '$' not followed by two hex
                // digits is kept as a literal character.
                if (v[i] == '$' && i + 2 < v.Length && Uri.IsHexDigit(v[i + 1]) && Uri.IsHexDigit(v[i + 2]))
                {
                    bytes.Add(Convert.ToByte(v[(i + 1)..(i + 3)], 16));
                    i += 2;
                }
                else bytes.AddRange(Encoding.UTF8.GetBytes(v[i].ToString()));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
        catch { return v; }
    }

    /// <summary>Decodes RFC 2047 encoded words so a subject shows real accented characters.</summary>
    public static string DecodeWords(string s)
    {
        // Text without "=?" holds no encoded word and is returned as is.
        if (!s.Contains("=?")) return s;
        // An encoded word is =?charset?Q-or-B?text?=. For example, "=?UTF-8?Q?Caf=C3=A9?=" becomes
        // "Café". An unknown charset makes GetEncoding throw, and the word is then left as it was.
        // The space between two adjacent encoded words is dropped before decoding.
        return Regex.Replace(s.Replace("?= =?", "?==?"), @"=\?([^?]+)\?([QqBb])\?([^?]*)\?=", m =>
        {
            try
            {
                var enc = Encoding.GetEncoding(m.Groups[1].Value);
                // B words are Base64 of the bytes in the named charset.
                if (m.Groups[2].Value is "B" or "b")
                    return enc.GetString(Convert.FromBase64String(m.Groups[3].Value));
                // In Q words an underscore stands for a space and =XX for one byte; an invalid hex
                // pair makes Convert throw and the word is left undecoded.
                var body = m.Groups[3].Value.Replace('_', ' ');
                var bytes = new List<byte>();
                for (int i = 0; i < body.Length; i++)
                    if (body[i] == '=' && i + 2 <= body.Length - 1 && i + 2 < body.Length)
                    {
                        bytes.Add(Convert.ToByte(body[(i + 1)..(i + 3)], 16));
                        i += 2;
                    }
                    else bytes.AddRange(enc.GetBytes(body[i].ToString()));
                return enc.GetString(bytes.ToArray());
            }
            catch { return m.Value; }
        });
    }

    /// <summary>
    /// Merges one From value into the map under its normalised address, adding weight to an
    /// existing entry or creating a new one.
    /// </summary>
    private static void Add(Dictionary<string, JunkSender> map, string from, string account, DateTime? date,
        int weight, bool onlyIfNew = false)
    {
        // A value without a recognisable address adds nothing.
        var m = Addr.Match(from);
        if (!m.Success) return;
        // Lower case with leading and trailing dots trimmed, so the same address from different
        // sources meets under one key.
        var email = m.Groups[1].Value.ToLowerInvariant().Trim('.');
        if (onlyIfNew && map.ContainsKey(email)) return;

        if (!map.TryGetValue(email, out var j))
        {
            // A display name is only taken when '<' comes after some text, so 'Name <addr>' gives
            // Name and a bare address gives an empty name; name and account are set on first sight
            // only.
            var lt = from.IndexOf('<');
            var name = lt > 0 ? DecodeWords(from[..lt].Trim().Trim('"')) : "";
            map[email] = j = new JunkSender { Email = email, Name = name, Account = account, Count = weight };
        }
        else j.Count += weight;
        // Keeps the newest known date: a later date replaces an earlier one and any date fills an
        // empty one, while a missing date never clears one already set.
        if (date > j.LastSeen || j.LastSeen == null) j.LastSeen = date;
    }

    /// <summary>Reads the From and Date headers of every message in an mbox file; only the
    /// newest 24 MB of a large file are read.</summary>
    private static void ReadMbox(string file, string account, Dictionary<string, JunkSender> map)
    {
        try
        {
            // Shared open as in ReadSummary, so the client can keep the file open.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 24 MB are read; a message cut at the start has no preceding separator,
            // so it is skipped until the next "From " line.
            if (fs.Length > 24 * 1024 * 1024) fs.Seek(-24 * 1024 * 1024, SeekOrigin.End);
            using var reader = new StreamReader(fs, Encoding.Latin1);
            // True between a "From " separator line and the blank line that ends that message's
            // headers.
            bool inHeaders = false;
            string? from = null;
            DateTime? date = null;
            // Adds the pending sender once and clears it, so a message is never counted twice even
            // when its headers end and a separator follows.
            void Commit()
            {
                if (from != null) Add(map, from, account, date, 1);
                from = null;
            }
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A line starting with "From " begins a new message; a message whose headers never
                // ended is committed first.
                if (line.StartsWith("From "))
                {
                    Commit();
                    inHeaders = true;
                    from = null;
                    date = null;
                }
                else if (inHeaders)
                {
                    if (line.Length == 0)
                    {
                        // The blank line after the headers is where most messages are committed.
                        Commit();
                        inHeaders = false;
                    }
                    else if (line.StartsWith("From:", StringComparison.OrdinalIgnoreCase)) from = line[5..].Trim();
                    else if (line.StartsWith("Date:", StringComparison.OrdinalIgnoreCase))
                    {
                        // A trailing parenthesised comment such as (UTC) and a leading weekday
                        // such as "Tue," are removed so TryParse sees only day, month, year, time
                        // and offset.
                        var raw = Regex.Replace(Regex.Replace(line[5..], @"\s*\(.*\)$", ""), @"^\s*[A-Za-z]{3},", "").Trim();
                        // An unparsable date leaves the message without a date; dates are reset
                        // only at separator lines.
                        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d))
                            date = d.LocalDateTime;
                    }
                }
            }
            // Commits the last message when the file ends inside its headers.
            Commit();
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Builds a protection with only the Block list set; other settings keep MailProtection's
    /// defaults.
    /// </summary>
    public static int InstallFilter(IReadOnlyCollection<string> emails) =>
        ApplyProtection(new MailProtection { Block = emails.ToList() });

    /// <summary>Addresses that can go into a filter condition as they are: no quotes, brackets,
    /// commas, backslashes or white space.</summary>
    private static IEnumerable<string> Safe(IEnumerable<string> values) =>
        values.Select(e => e.Trim().ToLowerInvariant())
              .Where(e => e.Contains('@') && e.Length > 3
                       && !e.Any(c => c is '"' or '(' or ')' or ',' or '\\' || char.IsWhiteSpace(c)))
              .Distinct();

    /// <summary>Rewrites the filter file of every account: allow rules first, then block rules,
    /// the heuristic rules and the data-breach tag rules. Rules the user wrote are kept after ours.</summary>
    public static int ApplyProtection(MailProtection p)
    {
        // The running client would overwrite the file on exit, so the method refuses to write
        // while it runs.
        if (Running) throw new InvalidOperationException("Close Thunderbird first - it overwrites its filter file when it exits.");

        var allow = Safe(p.Allow).ToList();
        // A blocked address is dropped when it or its whole domain is allowed, so an allowed
        // "@domain" exempts every address at that domain; at most 15000 are kept.
        var block = Safe(p.Block)
            .Where(b => !allow.Contains(b) && !allow.Contains("@" + b.Split('@')[^1]))
            .Take(15000).ToList();
        // Each breached domain is turned into an "@domain" pattern before passing through Safe,
        // and allowed entries are removed.
        var breached = p.TagBreaches
            ? Safe(p.BreachedDomains.Select(d => "@" + d.TrimStart('@'))).Except(allow).ToList()
            : new List<string>();

        // Counts accounts whose filter file was written; an I/O error on one account ends the
        // method with an exception.
        int done = 0;
        foreach (var acc in Accounts())
        {
            var rules = new List<List<string>>();
            // Rules hold 200 values each and are numbered from 1, so 450 allowed entries give
            // allow rules 1 to 3.
            int n = 1;
            // Allow rules come first and set a zero junk score and stop execution, so no later
            // rule, generated or the user's own, acts on those senders.
            foreach (var chunk in allow.Chunk(200))
                rules.Add(Rule($"{RuleName} - allow {n++}", ("JunkScore", "0"), ("Stop execution", null), chunk));
            n = 1;
            // Block rules set the junk score to 100 and move to the account's junk URI when one is
            // known.
            foreach (var chunk in block.Chunk(200))
                rules.Add(Rule($"{RuleName} {n++}", ("JunkScore", "100"),
                    acc.JunkUri != null ? ("Move to folder", acc.JunkUri) : null, chunk));
            if (p.Heuristics)
            {
                rules.Add(SuspiciousRule(acc.JunkUri));
                rules.AddRange(ImpersonationRules(acc.JunkUri));
            }
            n = 1;
            // Breach rules only add the tag; they neither change the junk score nor move mail.
            foreach (var chunk in breached.Chunk(200))
                rules.Add(Rule($"{RuleName} - data breach {n++}", ("AddTag", BreachTag), null, chunk));

            var path = acc.FilterFile;
            // A missing filter file starts from a minimal header.
            var lines = File.Exists(path)
                ? File.ReadAllLines(path).ToList()
                : new List<string> { "version=\"9\"", "logging=\"no\"" };
            // The backup is overwritten on every run, so it holds the file as it was just before
            // this write.
            if (File.Exists(path)) File.Copy(path, path + ".dranoto.bak", true);

            // The header is every line before the first name= line; the remaining lines therefore
            // start with name=, which keeps existing[^1] valid in the loop below.
            var header = lines.TakeWhile(l => !l.StartsWith("name=")).ToList();
            var existing = new List<List<string>>();
            foreach (var l in lines.Skip(header.Count))
            {
                // Each name= line opens a new rule, and the lines that follow belong to it until
                // the next name= line.
                if (l.StartsWith("name=")) existing.Add(new List<string>());
                existing[^1].Add(l);
            }
            // Removes rules from any earlier run so repeated calls replace them instead of piling
            // up.
            existing.RemoveAll(r => r[0].StartsWith($"name=\"{RulePrefix}"));
            existing.InsertRange(0, rules);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllLines(path, header.Concat(existing.SelectMany(r => r)), new UTF8Encoding(false));
            done++;
        }
        // The breach tag is defined when breach rules were written or heuristics are on.
        if (breached.Count > 0 || p.Heuristics) EnsureBreachTag();
        History.Add("Spam", $"Mail Shield applied to {done} account(s): {block.Count} blocked, {allow.Count} allowed, {breached.Count} breach-tagged domains");
        return done;
    }

    /// <summary>
    /// Builds one rule: its name, enabled flag, type line, the first action with an optional value,
    /// an optional second action, and one condition that ORs a from-contains term per value.
    /// </summary>
    private static List<string> Rule(string name, (string Action, string? Value) first, (string Action, string? Value)? second,
        IEnumerable<string> values)
    {
        var r = new List<string> { $"name=\"{name}\"", "enabled=\"yes\"", "type=\"17\"", $"action=\"{first.Action}\"" };
        if (first.Value != null) r.Add($"actionValue=\"{first.Value}\"");
        if (second is { } s)
        {
            r.Add($"action=\"{s.Action}\"");
            if (s.Value != null) r.Add($"actionValue=\"{s.Value}\"");
        }
        // For two values the condition reads "OR (from,contains,v1) OR (from,contains,v2)", so a
        // match on any one value fires the rule.
        r.Add($"condition=\"{string.Join(" ", values.Select(v => $"OR (from,contains,{v})"))}\"");
        return r;
    }

    /// <summary>Trash senders seen at least twice that the quick check did not find suspicious.</summary>
    public static List<string> LastDeletedRejected { get; private set; } = new();

    /// <summary>Subject phrases typical of scam and phishing mail.</summary>
    private static readonly string[] ScamPhrases =
    {
        "verify your account", "account suspended", "account has been suspended", "account will be suspended",
        "unusual sign-in", "unusual sign in", "unusual activity", "confirm your identity", "update your payment",
        "payment declined", "payment failed", "failed delivery", "delivery failed", "customs fee", "redelivery fee",
        "tax refund", "hmrc refund", "you have won", "you've won", "claim your prize", "claim your reward",
        "bitcoin", "crypto wallet", "gift card", "password expires", "password expired", "mailbox is full",
        "mailbox full", "storage is full", "final notice", "reactivate your account", "wallet suspended",
        "invoice overdue", "account locked", "suspicious login", "inheritance", "beneficiary", "urgent response",
        "kindly confirm", "dear customer", "dear user", "dear account holder",
        "invoice is ready", "pending invoice", "outstanding invoice", "settle your invoice", "unpaid invoice",
        "payment is pending", "payment pending", "domain expir", "renew your domain", "subscription expired",
        "subscription has expired", "card has expired", "billing problem", "billing issue", "refund is pending",
        "refund pending", "voicemail", "fax received", "shared a document", "shared a file with you",
        "e-signature", "sign the document"
    };

    /// <summary>Brands that scam mail pretends to be, with the domain their real mail comes from.
    /// Subject brands are matched in the subject and the sender, the others in the sender only.</summary>
    private static readonly (string Brand, string Real, bool Subject)[] Brands =
    {
        ("IONOS", "ionos.", true), ("PayPal", "paypal.", true), ("HMRC", "gov.uk", true), ("DVLA", "gov.uk", true), ("TV Licen", "tvlicensing.co.uk", true),
        ("DHL", "dhl.", true), ("Royal Mail", "royalmail.", true), ("Evri", "evri.", true), ("FedEx", "fedex.com", true),
        ("Netflix", "netflix.com", true), ("DocuSign", "docusign.", true), ("Barclays", "barclays.", true), ("HSBC", "hsbc.", true),
        ("Lloyds", "lloyds", true), ("NatWest", "natwest.", true), ("Santander", "santander.", true), ("Halifax", "halifax.", true),
        ("Monzo", "monzo.com", true), ("Revolut", "revolut.com", true), ("Coinbase", "coinbase.com", true), ("Binance", "binance.", true),
        ("McAfee", "mcafee.", true), ("Norton", "norton", true), ("GoDaddy", "godaddy.com", true), ("Namecheap", "namecheap.com", true),
        ("Office 365", "microsoft.", true), ("Microsoft 365", "microsoft.", true), ("iCloud", "apple.com", true),
        ("WeTransfer", "wetransfer.com", true), ("British Gas", "britishgas.", true), ("Octopus Energy", "octopus.energy", true),
        ("Virgin Media", "virginmedia.", true), ("Vodafone", "vodafone.", true), ("Booking.com", "booking.com", true),
        ("PayPal", "paypal.", false), ("Amazon", "amazon.", false), ("Microsoft", "microsoft.", false), ("Apple", "apple.com", false),
        ("Netflix", "netflix.com", false), ("Adobe", "adobe", false), ("Dropbox", "dropbox", false), ("LinkedIn", "linkedin.com", false),
        ("Facebook", "facebookmail.com", false), ("eBay", "ebay.", false)
    };

    /// <summary>One rule per brand and field: mail naming the brand from a sender outside the
    /// brand's real domain is marked as junk, tagged suspicious and moved to the junk folder.</summary>
    private static IEnumerable<List<string>> ImpersonationRules(string? junkUri)
    {
        // The counter runs across all brands and fields, so every impersonation rule gets a
        // distinct number.
        int n = 1;
        foreach (var (brand, real, subject) in Brands)
        {
            var text = brand.Trim();
            // Subject brands give two rules, one for the subject and one for the sender; the other
            // brands give a sender rule only.
            foreach (var field in subject ? new[] { "subject", "from" } : new[] { "from" })
            {
                var r = new List<string>
                {
                    $"name=\"{RuleName} - impersonation {n++}\"", "enabled=\"yes\"", "type=\"17\"",
                    "action=\"JunkScore\"", "actionValue=\"100\"", "action=\"AddTag\"", "actionValue=\"dranotosuspect\""
                };
                if (junkUri != null) { r.Add("action=\"Move to folder\""); r.Add($"actionValue=\"{junkUri}\""); }
                // Both terms must hold: the field names the brand and the sender does not contain
                // the real-domain text, so a subject containing DHL from a sender without "dhl."
                // matches while a sender containing it does not.
                r.Add($"condition=\"AND ({field},contains,{text}) AND (from,doesn't contain,{real})\"");
                yield return r;
            }
        }
    }

    /// <summary>Authentication failures and scam phrases, quarantined even though the
    /// sender was never on any list - campaigns send once from a fresh address, so a
    /// learned list alone always arrives a campaign late.</summary>
    private static List<string> SuspiciousRule(string? junkUri)
    {
        // One rule whose terms are all ORed, so any single failed-authentication header or scam
        // phrase quarantines the message.
        var r = new List<string>
        {
            $"name=\"{RuleName} - suspicious\"", "enabled=\"yes\"", "type=\"17\"",
            "action=\"JunkScore\"", "actionValue=\"100\"", "action=\"AddTag\"", "actionValue=\"dranotosuspect\""
        };
        if (junkUri != null) { r.Add("action=\"Move to folder\""); r.Add($"actionValue=\"{junkUri}\""); }
        // Header names go in escaped quotes inside the condition; these terms can only match when
        // the headers are listed in mailnews.customHeaders, which ApplyHardening adds.
        var conds = new List<string>
        {
            @"OR (\""Authentication-Results\"",contains,dmarc=fail)",
            @"OR (\""Authentication-Results\"",contains,spf=fail)",
            @"OR (\""Received-SPF\"",begins with,fail)"
        };
        // Every phrase is tested in the subject.
        conds.AddRange(ScamPhrases.Select(ph => $"OR (subject,contains,{ph})"));
        // Phrases about invoices, payments and refunds are also tested in the sender.
        conds.AddRange(ScamPhrases.Where(ph => ph.Contains("invoice") || ph.Contains("payment") || ph.Contains("refund"))
            .Select(ph => $"OR (from,contains,{ph})"));
        r.Add($"condition=\"{string.Join(" ", conds)}\"");
        return r;
    }

    /// <summary>Writes a managed block into user.js in every profile: phishing detection on,
    /// remote images off, the authentication headers available to filters, and junk filtering
    /// on for every mail account.</summary>
    public static int ApplyHardening()
    {
        // Counts profiles whose user.js was written; a failing profile is logged and the rest
        // still run.
        int done = 0;
        foreach (var p in Profiles())
        {
            try
            {
                var prefsPath = Path.Combine(p, "prefs.js");
                var prefsText = File.Exists(prefsPath) ? File.ReadAllText(prefsPath) : "";
                // Server keys of mail accounts (imap, pop3 or none), each of which gets its own
                // junk settings below.
                var servers = Regex.Matches(prefsText, @"user_pref\(""mail\.server\.(server\d+)\.type"",\s*""(imap|pop3|none)""\)")
                    .Select(m => m.Groups[1].Value).Distinct().ToList();
                // Existing custom headers are kept and the two authentication headers added when
                // missing; with an existing list of X-Spam the written value is "X-Spam:
                // Authentication-Results: Received-SPF".
                var fields = Regex.Match(prefsText, @"user_pref\(""mailnews\.customHeaders"",\s*""([^""]*)""\)").Groups[1].Value
                    .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                foreach (var f in new[] { "Authentication-Results", "Received-SPF" })
                    if (!fields.Contains(f, StringComparer.OrdinalIgnoreCase)) fields.Add(f);
                var lines = new List<string>
                {
                UserJsStart,
                @"user_pref(""mailnews.downloadToTempFile"", true);",
                @"user_pref(""mail.phishing.detection.enabled"", true);",
                @"user_pref(""mail.phishing.detection.ipaddresses"", true);",
                @"user_pref(""mail.phishing.detection.mismatched_hosts"", true);",
                @"user_pref(""mailnews.message_display.disable_remote_image"", true);",
                @"user_pref(""mail.spam.markAsReadOnSpam"", true);",
                @"user_pref(""mail.spam.manualMark"", true);",
                @"user_pref(""mail.server.default.spamLevel"", 100);",
                @"user_pref(""mail.server.default.moveOnSpam"", true);",
                $@"user_pref(""mail.server.default.serverFilterTrustFlags"", 1);",
                $@"user_pref(""mailnews.customHeaders"", ""{string.Join(": ", fields)}"");",
                // The suspicious tag riding on the mail itself, so whatever the filter files
                // it, it is recognisable from every folder.
                @"user_pref(""mailnews.tags.dranotosuspect.tag"", ""Suspicious"");",
                @"user_pref(""mailnews.tags.dranotosuspect.color"", ""#D9480F"");",
                };
                // Per-server prefs are added for each mail server next to the defaults in the list
                // above.
                foreach (var s in servers)
                {
                    lines.Add($@"user_pref(""mail.server.{s}.spamLevel"", 100);");
                    lines.Add($@"user_pref(""mail.server.{s}.moveOnSpam"", true);");
                }
                lines.Add(UserJsEnd);

                var userJs = Path.Combine(p, "user.js");
                // user.js is read by the client at each start and its values override prefs.js,
                // which is why the managed block lives there.
                var existing = File.Exists(userJs) ? File.ReadAllLines(userJs).ToList() : new List<string>();
                var s0 = existing.IndexOf(UserJsStart);
                var e0 = existing.IndexOf(UserJsEnd);
                // The old block is removed from start marker through end marker; if either marker
                // is missing or they are out of order nothing is removed and another block is
                // appended.
                if (s0 >= 0 && e0 > s0) existing.RemoveRange(s0, e0 - s0 + 1);
                // The new block always goes at the end of the file, after any lines the user
                // added.
                existing.AddRange(lines);
                File.WriteAllLines(userJs, existing, new UTF8Encoding(false));
                done++;
            }
            catch (Exception ex) { Log.Warn($"Thunderbird hardening {p}: {ex.Message}"); }
        }
        if (done > 0) History.Add("Spam",
            $"Thunderbird hardened in {done} profile(s): messages scanned before display, scam detection and junk filter on for every account");
        return done;
    }

    /// <summary>
    /// Markers are matched as whole lines, so editing either line makes the next run add a second
    /// block.
    /// </summary>
    private const string UserJsStart = "// ---- Dranoto Mail Shield (managed - edits between these lines are replaced) ----";
    private const string UserJsEnd = "// ---- end Dranoto Mail Shield ----";

    /// <summary>Defines the data-breach tag in every profile that does not have it yet.</summary>
    private static void EnsureBreachTag()
    {
        // Appends the tag name and colour to prefs.js once per profile, skipping profiles that
        // already mention the tag key or have no prefs.js.
        foreach (var p in Profiles())
        {
            var prefs = Path.Combine(p, "prefs.js");
            if (File.Exists(prefs) && !File.ReadAllText(prefs).Contains($"mailnews.tags.{BreachTag}.tag"))
                File.AppendAllText(prefs,
                    "user_pref(\"mailnews.tags.dranotobreach.tag\", \"Data-breach company\");\nuser_pref(\"mailnews.tags.dranotobreach.color\", \"#E8890C\");\n");
        }
    }

    /// <summary>The user's own sender addresses, from every profile's identities.</summary>
    public static List<string> Identities()
    {
        // Collects every identity's useremail pref from every profile, lower-cased and
        // de-duplicated.
        var list = new List<string>();
        var re = new Regex(@"user_pref\(""mail\.identity\.[^.]+\.useremail"",\s*""([^""]+)""\)");
        foreach (var p in Profiles())
        {
            var prefs = Path.Combine(p, "prefs.js");
            if (!File.Exists(prefs)) continue;
            foreach (Match m in re.Matches(File.ReadAllText(prefs)))
                list.Add(m.Groups[1].Value.ToLowerInvariant());
        }
        return list.Distinct().ToList();
    }

    /// <summary>Takes our rules out of every filter file, leaving the user's own rules.</summary>
    public static int RemoveFilter()
    {
        // Same guard as ApplyProtection: the running client would restore the rules on exit.
        if (Running) throw new InvalidOperationException("Close Thunderbird first.");
        int changed = 0;
        foreach (var acc in Accounts().Where(a => File.Exists(a.FilterFile)))
        {
            var lines = File.ReadAllLines(acc.FilterFile).ToList();
            var kept = new List<string>();
            // Switches at each name= line, so a rule's lines are kept or dropped as a block;
            // header lines before the first rule are always kept.
            bool ours = false;
            foreach (var l in lines)
            {
                if (l.StartsWith("name=")) ours = l.StartsWith($"name=\"{RulePrefix}");
                if (!ours) kept.Add(l);
            }
            // A file is only rewritten when a line was actually removed.
            if (kept.Count != lines.Count)
            {
                File.WriteAllLines(acc.FilterFile, kept, new UTF8Encoding(false));
                changed++;
            }
        }
        // Logged even when no file changed.
        History.Add("Spam", "Thunderbird spam filter removed");
        return changed;
    }

    /// <summary>
    /// Counts accounts whose filter file holds at least one generated rule.
    /// </summary>
    public static int AccountsWithFilter() =>
        Accounts().Count(a => File.Exists(a.FilterFile)
                              && File.ReadLines(a.FilterFile).Any(l => l.StartsWith($"name=\"{RulePrefix}")));
}
