using System.Runtime.InteropServices;
using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>
/// The "my computer is stuck / low on space" answer: gets the system drive clear
/// by moving user data (Downloads, Videos, other user folders, cold large files)
/// to another drive. Moved folders are redirected through Windows' known-folder
/// setting; moved files leave a symbolic link at their old path. Every move is
/// logged so it can be put back.
/// </summary>
public static class SpaceBalancer
{
    // KNOWNFOLDERID for the folders we can relocate through the proper API
    private static readonly (string Name, Guid Id, Environment.SpecialFolder? SpecialFolder)[] Known =
    {
        ("Downloads", new Guid("374DE290-123F-4565-9164-39C4925E467B"), null),
        ("Videos", new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"), Environment.SpecialFolder.MyVideos),
        ("Pictures", new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB"), Environment.SpecialFolder.MyPictures),
        ("Music", new Guid("4BD8D571-6D19-48D3-BE97-422220080E43"), Environment.SpecialFolder.MyMusic),
        ("Documents", new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"), Environment.SpecialFolder.MyDocuments),
    };

    /// <summary>
    /// Returns an HRESULT, 0 on success. The path it hands back is allocated by COM and must be
    /// freed with FreeCoTaskMem.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint flags, nint token, out nint path);

    /// <summary>
    /// Also returns an HRESULT. Callers log or ignore a failure rather than throw, because by then
    /// the files have already moved.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHSetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint flags, nint token, [MarshalAs(UnmanagedType.LPWStr)] string path);

    private static string LogFile => Path.Combine(Paths.UserData, "moved-items.json");

    public static DriveInfo SystemDrive => new(Path.GetPathRoot(Environment.SystemDirectory)!);

    /// <summary>Drives that can take things: real NTFS drives, not the system drive.</summary>
    public static List<DriveInfo> TargetDrives() => DriveInfo.GetDrives()
        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.DriveFormat == "NTFS"
                    && !d.Name.Equals(SystemDrive.Name, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(d => d.AvailableFreeSpace)
        .ToList();

    /// <summary>Low-space test for the system drive.</summary>
    public static bool Struggling(out DriveInfo? best)
    {
        // TargetDrives is sorted by free space, so this is the roomiest drive. It is assigned
        // before the try so it is set even if the check fails.
        best = TargetDrives().FirstOrDefault();
        try
        {
            // 20 GB is 15% of about 133 GB, so on larger drives the percentage rule triggers
            // first. The target must also have 10 GB more free than the system drive.
            var sys = SystemDrive;
            // under 20 GB or under 15% free on the OS drive, with a real place to move to
            return (sys.AvailableFreeSpace < 20L << 30 || sys.AvailableFreeSpace < sys.TotalSize * 0.15)
                   && best != null && best.AvailableFreeSpace > sys.AvailableFreeSpace + (10L << 30);
        }
        catch { return false; }
    }

    private static string? KnownPath(Guid id)
    {
        if (SHGetKnownFolderPath(id, 0, 0, out var p) != 0) return null;
        // The string is copied out before the finally frees the native buffer.
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    private static long DirSize(string dir)
    {
        long total = 0;
        try
        {
            // Reparse points are skipped so links and junctions, including links left by earlier
            // moves, don't add their targets' size. An error returns the total counted so far.
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            })) total += f.Length;
        }
        catch { }
        return total;
    }

    // --- what can move ----------------------------------------------------

    public static Task<List<MoveCandidate>> FindAsync() => Task.Run(() =>
    {
        var sysRoot = SystemDrive.Name;
        var list = new List<MoveCandidate>();

        // 1. Whole user folders - moving one of these is the single biggest,
        // safest win: Windows and apps follow the folder's known-folder setting.
        foreach (var (name, id, _) in Known)
        {
            var p = KnownPath(id);
            // Folders already redirected off the system drive are not offered again.
            if (p == null || !p.StartsWith(sysRoot, StringComparison.OrdinalIgnoreCase)
                || !Directory.Exists(p)) continue;
            var size = DirSize(p);
            // 500L << 20 is 500 MiB.
            if (size < 500L << 20) continue;
            list.Add(new MoveCandidate
            {
                Kind = "Folder",
                Name = name,
                Path = p,
                Size = size,
                Note = "Whole folder moves - Windows and your apps follow it automatically",
                // The obvious bulk movers tick by default (everything is still
                // confirmed and undoable); the rest wait to be chosen.
                Selected = name is "Downloads" or "Videos",
            });
        }

        // 2. Individual cold files in the other big spots: everything not
        // opened or changed in 60 days, over 500 MB, somewhere a file can
        // safely stay put with a link behind it.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Files inside a folder that is itself a candidate would move with it, so they are left
        // out of the file list.
        var folderPaths = list.Select(c => c.Path).ToList();
        var cutoff = DateTime.Now.AddDays(-60);
        try
        {
            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
            };
            foreach (var f in new DirectoryInfo(userProfile).EnumerateFiles("*", opts))
            {
                if (f.Length < 500L << 20) continue;
                var full = f.FullName;
                if (full.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase)
                    || full.Contains(@"\OneDrive", StringComparison.OrdinalIgnoreCase)
                    || folderPaths.Any(d => full.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A file counts as cold only when both its last access and its last write are
                // older than 60 days.
                if (f.LastAccessTime > cutoff || f.LastWriteTime > cutoff) continue;
                var ext = f.Extension.ToLowerInvariant();
                // never yank installers, virtual disks, mail stores or in-use binaries
                if (ext is ".exe" or ".dll" or ".sys" or ".vhdx" or ".pst" or ".ost") continue;
                list.Add(new MoveCandidate
                {
                    Kind = "File",
                    Name = f.Name,
                    Path = full,
                    Size = f.Length,
                    Note = $"Not used since {f.LastWriteTime:dd MMM yyyy} · a link stays in its place"
                });
                // Stops at 201 entries in total, folder candidates included.
                if (list.Count > 200) break;
            }
        }
        catch { }

        // Folders come ahead of files, and each group is listed largest first.
        return list.OrderByDescending(c => c.Kind == "Folder").ThenByDescending(c => c.Size).ToList();
    });

    // --- moving -----------------------------------------------------------

    public static async Task<long> MoveAsync(IEnumerable<MoveCandidate> items, DriveInfo target,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // freed adds each candidate's measured size, not the bytes actually copied.
        long freed = 0;
        var user = Environment.UserName;
        var log = Load();

        foreach (var c in items)
        {
            // Checked between items. The token also reaches robocopy and the file move.
            ct.ThrowIfCancellationRequested();

            if (c.Kind == "Folder")
            {
                // Folder candidates only come from Known, so First finds a match.
                var known = Known.First(x => x.Name == c.Name);
                // For example D:\Users\<user name>\Downloads.
                var dest = Path.Combine(target.RootDirectory.FullName, "Users", user, c.Name);
                progress?.Report($"Moving {c.Name} to {target.Name}… (this can take a while)");
                Directory.CreateDirectory(dest);

                // robocopy: robust, resumable, plays nice with remote/locked files.
                var rc = await Shell.RunAsync("robocopy.exe",
                    $"\"{c.Path}\" \"{dest}\" /E /MOVE /COPY:DAT /DCOPY:DAT /R:1 /W:1 /XJ /NP /NFL /NDL",
                    TimeSpan.FromHours(12), ct: ct);
                // Exit codes below 8 are combinations of success bits. Files robocopy couldn't
                // move stay at the old path, and the folder is redirected anyway.
                if (rc.ExitCode >= 8) // robocopy codes 8+ mean real failures
                {
                    Log.Warn($"robocopy {c.Name}: exit {rc.ExitCode}");
                    progress?.Report($"Some files in {c.Name} were in use and stayed behind.");
                }

                // redirect the Windows known folder at its new home - apps that
                // use the proper API will find it.
                int hr = SHSetKnownFolderPath(known.Id, 0, 0, dest);
                if (hr != 0) Log.Warn($"SHSetKnownFolderPath {c.Name}: 0x{hr:X}");

                // recreate the old path as an empty folder.
                Directory.CreateDirectory(c.Path);
                // The known-folder name is recorded so UndoAsync can point the folder back.
                log.Add(new MoveRecord("Folder", c.Path, dest, DateTime.Now, c.Name));
                freed += c.Size;
            }
            else
            {
                // individual file: preserve its drive-relative path so nothing collides
                var rel = Path.GetRelativePath(Path.GetPathRoot(c.Path)!, c.Path);
                // For example C:\Users\x\Videos\a.mkv goes to D:\Dranoto Moved
                // Files\Users\x\Videos\a.mkv.
                var dest = Path.Combine(target.RootDirectory.FullName, "Dranoto Moved Files", rel);
                progress?.Report($"Moving {c.Name}…");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                try
                {
                    await Task.Run(() => File.Move(c.Path, dest), ct);
                    // Creating a symbolic link can fail without the needed privilege. The file
                    // stays moved and is still logged, so it can be put back.
                    try { File.CreateSymbolicLink(c.Path, dest); }
                    catch (Exception ex) { Log.Warn("Link failed: " + ex.Message); }
                    log.Add(new MoveRecord("File", c.Path, dest, DateTime.Now));
                    freed += c.Size;
                }
                catch (Exception ex)
                {
                    Log.Warn("Move failed " + c.Path + ": " + ex.Message);
                    progress?.Report($"Couldn't move {c.Name} (in use?)");
                }
            }
            // Saved after every item so a cancel or exception keeps the record of moves already
            // done.
            Save(log);
        }

        Dranoto.Core.Util.History.Add("Drives", $"Moved {Fmt.Bytes(freed)} from {SystemDrive.Name} to {target.Name}");
        if (freed > 0)
            PcStats.AddTotals(t => t.SpaceMoved += freed);
        return freed;
    }

    public static List<MoveRecord> Moved() => Load();

    /// <summary>Puts one moved item back where it was on the system drive.</summary>
    public static async Task UndoAsync(MoveRecord m, IProgress<string>? progress = null)
    {
        // A folder record without a KnownFolder name falls through to the file branch.
        if (m.Kind == "Folder" && m.KnownFolder is { } kfName)
        {
            var known = Known.First(x => x.Name == kfName);
            progress?.Report($"Moving {kfName} back…");
            Directory.CreateDirectory(m.From);
            await Shell.RunAsync("robocopy.exe",
                $"\"{m.To}\" \"{m.From}\" /E /MOVE /COPY:DAT /DCOPY:DAT /R:1 /W:1 /XJ /NP /NFL /NDL",
                TimeSpan.FromHours(12));
            SHSetKnownFolderPath(known.Id, 0, 0, m.From);
        }
        else
        {
            var link = new FileInfo(m.From);
            // Only a link is deleted. A real file at the old path is left alone.
            if (link.Exists && link.LinkTarget != null) File.Delete(m.From);
            if (File.Exists(m.To)) File.Move(m.To, m.From);
        }
        var log = Load();
        // Matched on both paths. The record is removed even when nothing was found to move back.
        log.RemoveAll(x => x.From == m.From && x.To == m.To);
        Save(log);
        Dranoto.Core.Util.History.Add("Drives", "Moved " + Path.GetFileName(m.From) + " back to " + Path.GetPathRoot(m.From));
    }

    // --- log --------------------------------------------------------------

    private static List<MoveRecord> Load()
    {
        try
        {
            // A missing or unreadable log reads as empty, and the next Save replaces it.
            return File.Exists(LogFile)
                ? JsonSerializer.Deserialize<List<MoveRecord>>(File.ReadAllText(LogFile)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    // A failed write throws, so no further item is moved without its record.
    private static void Save(List<MoveRecord> l) => File.WriteAllText(LogFile, JsonSerializer.Serialize(l));
}
