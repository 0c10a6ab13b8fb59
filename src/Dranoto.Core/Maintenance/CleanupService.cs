/*
 * Finds and deletes junk files for a fixed list of categories. Each category either gives root
 * folders through a lambda, which is resolved again on every call, along with a file pattern and a
 * minimum age, or it supplies its own size and clean delegates. AnalyzeAsync is a dry run that
 * only records FoundBytes and FoundFiles. CleanAsync deletes files only for categories whose
 * Selected is true, then prunes empty subfolders, writes one history entry and adds the freed
 * total to the lifetime stats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>
/// Cleans JUNK: caches, temp files, crash dumps, update leftovers.
/// </summary>
public sealed class CleanupService
{
    /// <summary>
    /// These helpers are expression-bodied, so each access asks Environment for the folder path
    /// again instead of caching it.
    /// </summary>
    static string Env(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
    static string Local => Env(Environment.SpecialFolder.LocalApplicationData);
    static string Roaming => Env(Environment.SpecialFolder.ApplicationData);
    static string Win => Env(Environment.SpecialFolder.Windows);

    /// <summary>
    /// The list is built once per service instance; callers toggle Selected on these objects, and
    /// CleanAsync reads that flag.
    /// </summary>
    public List<CleanupCategory> Categories { get; } = Build();

    /// <summary>
    /// Categories with CustomSize and CustomClean never go through the Roots, Pattern and MinAge
    /// path, which is why the Recycle Bin and DISM entries set no Roots.
    /// </summary>
    static List<CleanupCategory> Build() => new()
    {
        new() { Group = "Windows", Name = "User temporary files", Description = "%TEMP% - leftovers from installers and apps", Selected = true, Roots = () => new[] { Path.GetTempPath() }, MinAge = TimeSpan.FromHours(24) },
        new() { Group = "Windows", Name = "System temporary files", Description = @"C:\Windows\Temp", Selected = true, Roots = () => new[] { Path.Combine(Win, "Temp") }, MinAge = TimeSpan.FromHours(24) },
        new() { Group = "Windows", Name = "Windows Update cache", Description = "Downloaded update packages already installed", Selected = true, Roots = () => new[] { Path.Combine(Win, @"SoftwareDistribution\Download") }, MinAge = TimeSpan.FromDays(2) },
        new() { Group = "Windows", Name = "Delivery Optimization cache", Description = "Update files shared with other PCs", Selected = true,
            Roots = () => new[] { Path.Combine(Win, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache") } },
        new() { Group = "Windows", Name = "Thumbnail cache", Description = "Rebuilt automatically when you browse folders", Selected = false,
            Roots = () => new[] { Path.Combine(Local, @"Microsoft\Windows\Explorer") }, Pattern = "thumbcache_*.db" },
        new() { Group = "Windows", Name = "Crash dumps & error reports", Description = "Memory dumps and Windows Error Reporting files", Selected = true,
            Roots = () => new[] { Path.Combine(Local, "CrashDumps"), Path.Combine(Win, "Minidump"), Path.Combine(Env(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\WER"), Path.Combine(Local, @"Microsoft\Windows\WER") } },
        new() { Group = "Windows", Name = "Old log files", Description = "Windows setup and CBS logs older than 14 days", Selected = true,
            Roots = () => new[] { Path.Combine(Win, "Logs"), Path.Combine(Win, "Panther") }, Pattern = "*.log", MinAge = TimeSpan.FromDays(14) },
        new() { Group = "Windows", Name = "Recycle Bin", Description = "Permanently empties the Recycle Bin", Selected = false, CustomSize = RecycleBinSizeAsync, CustomClean = EmptyRecycleBinAsync },
        new() { Group = "Windows", Name = "DirectX shader cache", Description = "Rebuilt by games as needed", Selected = true,
            Roots = () => new[] { Path.Combine(Local, "D3DSCache"), Path.Combine(Local, @"NVIDIA\DXCache"), Path.Combine(Local, @"AMD\DxCache") } },
        new() { Group = "Windows", Name = "Component store cleanup (DISM)", Description = "Removes superseded Windows components. Slow (5-15 min).", Selected = false, Advanced = true, CustomSize = () => Task.FromResult(0L), CustomClean = DismCleanupAsync },

        // Browsers (no history/cookies/sessions/logins)
        new() { Group = "Browsers", Name = "Chrome cache", Description = "Cached web pages and images (keeps logins & history)", Selected = true, Roots = () => ChromiumCaches(Path.Combine(Local, @"Google\Chrome\User Data")) },
        new() { Group = "Browsers", Name = "Edge cache", Description = "Cached web pages and images (keeps logins & history)", Selected = true, Roots = () => ChromiumCaches(Path.Combine(Local, @"Microsoft\Edge\User Data")) },
        new() { Group = "Browsers", Name = "Brave cache", Description = "Cached web pages and images", Selected = true, Roots = () => ChromiumCaches(Path.Combine(Local, @"BraveSoftware\Brave-Browser\User Data")) },
        new() { Group = "Browsers", Name = "Opera cache", Description = "Cached web pages and images", Selected = true, Roots = () => new[] { Path.Combine(Local, @"Opera Software\Opera Stable\Cache"), Path.Combine(Local, @"Opera Software\Opera GX Stable\Cache") } },
        new() { Group = "Browsers", Name = "Firefox cache", Description = "Cached web pages and images", Selected = true, Roots = () => SubDirs(Path.Combine(Local, @"Mozilla\Firefox\Profiles"), "cache2") },

        // Other apps
        new() { Group = "Apps", Name = "Discord / Teams / Slack caches", Description = "Chat app media caches", Selected = true,
            Roots = () => new[] { "discord", @"Microsoft\Teams", "Slack" }.SelectMany(a => new[] { Path.Combine(Roaming, a, "Cache"), Path.Combine(Roaming, a, "Code Cache"), Path.Combine(Roaming, a, "GPUCache") }) },
        new() { Group = "Apps", Name = "Spotify cache", Description = "Streamed song cache", Selected = false, Roots = () => new[] { Path.Combine(Local, @"Spotify\Data") } },
        new() { Group = "Apps", Name = "Steam web & shader leftovers", Description = "Steam's browser cache", Selected = true, Roots = () => new[] { Path.Combine(Local, @"Steam\htmlcache") } },
        new() { Group = "Apps", Name = "Developer caches (npm, pip, NuGet http)", Description = "Package download caches", Selected = false, Advanced = true,
            Roots = () => new[] { Path.Combine(Local, "npm-cache"), Path.Combine(Roaming, "npm-cache"), Path.Combine(Local, @"pip\Cache"), Path.Combine(Local, @"NuGet\v3-cache") } },

        // Privacy
        new() { Group = "Privacy", Name = "Recent documents list", Description = "Jump lists and recent files shown in Explorer", Selected = false,
            Roots = () => new[] { Path.Combine(Roaming, @"Microsoft\Windows\Recent") }, Pattern = "*.lnk" },
    };

    /// <summary>
    /// Yields four cache folders for each profile folder named Default or Guest Profile, or
    /// starting with "Profile ", then two shader-cache folders at the user data level. With Default
    /// and Profile 1 present this gives 4 + 4 + 2 = 10 paths. The paths are yielded whether or not
    /// they exist, and Files skips the missing ones.
    /// </summary>
    static IEnumerable<string> ChromiumCaches(string userData)
    {
        // If the user data folder is absent, nothing is yielded, not even the two shader-cache
        // paths.
        if (!Directory.Exists(userData)) yield break;
        foreach (var profile in Directory.GetDirectories(userData).Where(d => Path.GetFileName(d) == "Default" || Path.GetFileName(d) == "Guest Profile" || Path.GetFileName(d).StartsWith("Profile ")))
            foreach (var sub in new[] { "Cache", @"Code Cache", @"GPUCache", @"Service Worker\CacheStorage" })
                yield return Path.Combine(profile, sub);
        // system-level shader caches
        yield return Path.Combine(userData, "ShaderCache");
        yield return Path.Combine(userData, "GrShaderCache");
    }

    /// <summary>
    /// Joins child onto each immediate subfolder, so Profiles\abc.default becomes
    /// Profiles\abc.default\cache2; a missing root gives an empty sequence.
    /// </summary>
    static IEnumerable<string> SubDirs(string root, string child) =>
        Directory.Exists(root) ? Directory.GetDirectories(root).Select(d => Path.Combine(d, child)) : Array.Empty<string>();

    /// <summary>
    /// Lazily yields the files under each root that match Pattern and were last written at or
    /// before the cutoff. Missing roots, a failed enumeration start and unreadable file info are
    /// skipped silently. System files and reparse points are skipped, so links are not followed out
    /// of a root.
    /// </summary>
    static IEnumerable<FileInfo> Files(CleanupCategory c)
    {
        // Example: a MinAge of 14 days on the 20th sets the cutoff to the 6th, so a log written on
        // the 10th is kept.
        var cutoff = DateTime.Now - c.MinAge;
        foreach (var root in c.Roots())
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> found;
            try { found = Directory.EnumerateFiles(root, c.Pattern, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint }); }
            catch { continue; }
            foreach (var path in found)
            {
                // The FileInfo is assigned inside the try but yielded outside it, because C#
                // forbids yield return inside a try block that has a catch clause.
                FileInfo fi;
                try
                {
                    fi = new FileInfo(path);
                    if (fi.LastWriteTime > cutoff) continue;
                }
                catch { continue; }
                yield return fi;
            }
        }
    }

    /// <summary>Fills FoundBytes/FoundFiles for every category (dry run).</summary>
    public async Task AnalyzeAsync(IProgress<string>? progress = null, System.Threading.CancellationToken ct = default)
    {
        // Cancellation is checked only between categories; the token given to Task.Run does not
        // stop a scan that has already started.
        foreach (var c in Categories)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Analysing {c.Name}…");
            // A non-zero custom size counts as one item, so the Recycle Bin shows 1 file. The DISM
            // entry's size is always 0, so it shows 0 files.
            if (c.CustomSize is not null) { c.FoundBytes = await c.CustomSize(); c.FoundFiles = c.FoundBytes > 0 ? 1 : 0; continue; }
            await Task.Run(() =>
            {
                long bytes = 0; int count = 0;
                // Length can throw if a file vanished after enumeration; such a file is left out
                // of both totals.
                foreach (var f in Files(c)) { try { bytes += f.Length; count++; } catch { } }
                c.FoundBytes = bytes; c.FoundFiles = count;
            }, ct);
        }
    }

    /// <summary>Cleans everything selected. Returns (bytes freed, files removed, skipped = in use).</summary>
    public async Task<(long Freed, int Files, int Skipped)> CleanAsync(IProgress<string>? progress = null, System.Threading.CancellationToken ct = default)
    {
        long freed = 0; int files = 0, skipped = 0;
        foreach (var c in Categories.Where(c => c.Selected))
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Cleaning {c.Name}…");
            // Custom cleaners add to freed but not to files or skipped. They also skip the
            // FoundBytes reset below, so their analysis figures stay until the next AnalyzeAsync.
            if (c.CustomClean is not null) { freed += await c.CustomClean(); continue; }
            await Task.Run(() =>
            {
                // ToList collects the whole file list before any deletion, so the lazy enumeration
                // never walks a folder while it is being changed.
                foreach (var f in Files(c).ToList())
                {
                    try
                    {
                        long len = f.Length;
                        // Length is read before deletion because it cannot be read afterwards.
                        // Clearing attributes lets read-only files be deleted.
                        f.Attributes = FileAttributes.Normal;
                        f.Delete();
                        freed += len; files++;
                    }
                    catch { skipped++; }      // in use / permissions - skipped, never forced
                }
                // remove now-empty subfolders (not the roots)
                foreach (var root in c.Roots()) RemoveEmptyDirs(root);
            }, ct);
            // Only categories cleaned by file deletion get their found figures reset to zero.
            c.FoundBytes = 0; c.FoundFiles = 0;
        }
        // One history entry is written per run, even when nothing was freed; the lifetime stats
        // change only when something was.
        History.Add("Cleanup", $"Freed {Fmt.Bytes(freed)} ({files:N0} files, {skipped:N0} in use and skipped)");
        if (freed > 0) PcStats.AddTotals(t => t.JunkFreed += freed);
        return (freed, files, skipped);
    }

    /// <summary>
    /// Ordering by path length, longest first, puts root\a\b before root\a, so after b is removed,
    /// a can be found empty and removed in the same pass. The root itself is never in the list and
    /// is kept, and failures on single folders are ignored.
    /// </summary>
    static void RemoveEmptyDirs(string root)
    {
        if (!Directory.Exists(root)) return;
        try
        {
            foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// For both shell calls a return of 0 means success, and a null root covers the Recycle Bins on
    /// all drives.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    static Task<long> RecycleBinSizeAsync()
    {
        // cbSize must hold the marshalled struct size before the call.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return Task.FromResult(SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0L);
    }

    static async Task<long> EmptyRecycleBinAsync()
    {
        // Measured before emptying, since the bin reads as empty afterwards; the result is what
        // was in the bin, not a measured gain, and 0 when emptying failed.
        long size = await RecycleBinSizeAsync();
        // SHERB_NOCONFIRMATION | NOPROGRESSUI | NOSOUND
        return SHEmptyRecycleBin(IntPtr.Zero, null, 0x1 | 0x2 | 0x4) == 0 ? size : 0;
    }

    /// <summary>
    /// Runs the component store cleanup with a 40-minute limit and reports 0, since no size is
    /// measured, so it adds nothing to CleanAsync's freed total.
    /// </summary>
    static async Task<long> DismCleanupAsync()
    {
        await Shell.RunAsync("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup", TimeSpan.FromMinutes(40));
        return 0;
    }
}
