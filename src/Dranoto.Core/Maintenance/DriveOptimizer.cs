using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>Defrags hard disks, trims SSDs, checks drive health, and rebuilds Windows' component store.</summary>
public sealed class DriveOptimizer
{
    /// <summary>
    /// Only fixed volumes with a drive letter are listed, in letter order. The physical disk is
    /// found by matching the partition's disk number, as a string, to DeviceId. If the lookup or
    /// the reliability counters throw, those fields stay null, MediaType becomes 'Unknown' and
    /// HealthStatus falls back to the volume's own status.
    /// </summary>
    public async Task<List<DriveInfoEx>> GetDrivesAsync() =>
        await Shell.PowerShellJsonAsync<DriveInfoEx>(@"
Get-Volume | Where-Object { $_.DriveLetter -and $_.DriveType -eq 'Fixed' } | Sort-Object DriveLetter | ForEach-Object {
  $v=$_; $pd=$null; $rel=$null
  try { $part = Get-Partition -DriveLetter $v.DriveLetter -ErrorAction Stop; $pd = Get-PhysicalDisk | Where-Object { $_.DeviceId -eq [string]$part.DiskNumber } } catch {}
  if($pd){ try { $rel = $pd | Get-StorageReliabilityCounter -ErrorAction Stop } catch {} }
  [pscustomobject]@{ DriveLetter=[string]$v.DriveLetter; Label=$v.FileSystemLabel; FileSystem=$v.FileSystem; Size=[long]$v.Size; SizeRemaining=[long]$v.SizeRemaining;
    MediaType=$(if($pd){""$($pd.MediaType)""}else{'Unknown'}); HealthStatus=$(if($pd){""$($pd.HealthStatus)""}else{""$($v.HealthStatus)""}); BusType=$(if($pd){""$($pd.BusType)""});
    Model=$(if($pd){$pd.FriendlyName}); Temperature=$(if($rel){$rel.Temperature}); Wear=$(if($rel){$rel.Wear}); PowerOnHours=$(if($rel){$rel.PowerOnHours}) }
}", TimeSpan.FromMinutes(1));

    /// <summary>Lightweight analysis only - defrag /A reads the volume's metadata and reports fragmentation without moving anything. Can still take a minute or two on a large disk.</summary>
    public async Task<string> AnalyzeAsync(DriveInfoEx d)
    {
        // SSDs get this message and defrag.exe is never run for them.
        if (d.IsSsd) return "SSDs don't fragment in a way that matters - Dranoto will run TRIM instead of defragmenting.";
        // /A only analyses and /U prints progress. The 15-minute limit allows for large volumes.
        var r = await Shell.RunAsync("defrag.exe", $"{d.Letter} /A /U", TimeSpan.FromMinutes(15));
        // Keeps the first summary line about fragmented space or the recommendation. Trim drops
        // the trailing '\r' left by splitting on '\n'. If neither line is found, the whole output
        // is returned.
        return r.Output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Contains("fragmented space", StringComparison.OrdinalIgnoreCase)
            || l.Contains("recommend", StringComparison.OrdinalIgnoreCase)) ?? r.Output.Trim();
    }

    /// <summary>Runs the real defrag / retrim. Cancellable, and safe to cancel - the drive stays usable and the job can be re-run.</summary>
    public async Task<ShellResult> OptimizeAsync(DriveInfoEx d, IProgress<string>? progress, CancellationToken ct)
    {
        // /O lets Windows choose defrag or retrim for the media type, and /H runs it at normal
        // priority. Both the 6-hour limit and the token can end it early.
        var r = await Shell.RunAsync("defrag.exe", $"{d.Letter} /O /H /U", TimeSpan.FromHours(6), progress, ct);
        // History is written whether the run succeeded, failed or was cancelled, and the last two
        // are not told apart.
        History.Add("Drives", $"{d.Letter} {d.OptimiseAction} {(r.Ok ? "completed" : "failed/cancelled")}");
        // The optimised-drive total only counts successful runs.
        if (r.Ok) PcStats.AddTotals(t => t.DrivesOptimised++);
        return r;
    }

    /// <summary>Scans the volume's metadata (no chkdsk downtime).</summary>
    public async Task<ShellResult> CheckDiskAsync(DriveInfoEx d, IProgress<string>? progress)
    {
        // -Scan checks the volume online and repairs nothing.
        var r = await Shell.PowerShellAsync($"Repair-Volume -DriveLetter {d.DriveLetter} -Scan", TimeSpan.FromMinutes(30), progress);
        // On success the whole trimmed scan output goes into History.
        History.Add("Drives", d.Letter + " error check: " + (r.Ok ? r.Output.Trim() : "failed"));
        return r;
    }

    /// <summary>DISM (repairs the component store) then SFC (repairs system files from it). Takes a while and needs internet for DISM.</summary>
    public async Task RepairSystemFilesAsync(IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("Step 1/2: DISM RestoreHealth (downloads clean components from Windows Update)…");
        // DISM has to run first because SFC repairs from the component store that DISM restores.
        // DISM's result is not checked, so SFC runs even if DISM fails.
        await Shell.RunAsync("dism.exe", "/Online /Cleanup-Image /RestoreHealth", TimeSpan.FromHours(1), progress, ct);
        progress?.Report("Step 2/2: System File Checker…");
        // Only the SFC result decides the wording in History.
        var r = await Shell.RunAsync("sfc.exe", "/scannow", TimeSpan.FromHours(1), progress, ct);
        History.Add("Repair", "System file repair (DISM + SFC) " + (r.Ok ? "completed" : "finished with issues"));
    }
}

/// <summary>Restore points are the safety net before registry cleaning and aggressive boot edits.</summary>
public static class RestorePoint
{
    /// <summary>
    /// Errors from the registry and Enable-ComputerRestore steps are silenced, so
    /// Checkpoint-Computer decides the outcome. The description goes in through PsQuote as a quoted
    /// literal.
    /// </summary>
    public static async Task<bool> CreateAsync(string description)
    {
        // Windows throttles restore points to one per 24 hours by default - this lifts the limit.
        var r = await Shell.PowerShellAsync(
            "Set-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore' -Name SystemRestorePointCreationFrequency -Value 0 -Type DWord -ErrorAction SilentlyContinue;" +
            "Enable-ComputerRestore -Drive \"$env:SystemDrive\\\" -ErrorAction SilentlyContinue; Checkpoint-Computer -Description " + Shell.PsQuote(description) + " -RestorePointType MODIFY_SETTINGS",
            TimeSpan.FromMinutes(5));
        History.Add("Restore", r.Ok ? "Restore point created: " + description : "Restore point could not be created (System Protection may be off)");
        return r.Ok;
    }
}

/// <summary>"Your hard disk is failing" escape hatch: when a drive throws errors but this PC is still able to boot, copy what's readable off it to a healthy disk.</summary>
public static class DriveRescue
{
    private static readonly Environment.SpecialFolder[] Folders =
    {
        Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
        Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic
    };

    /// <summary>
    /// Folders with no path for this account, or that don't exist, are skipped. The trailing
    /// backslash is trimmed so GetFileName returns the folder name and not an empty string. Two
    /// folders with the same final name would be copied into the same destination folder.
    /// </summary>
    private static IEnumerable<(string Name, string Path)> PersonalFolders()
    {
        foreach (var f in Folders)
        {
            var p = Environment.GetFolderPath(f);
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) yield return (Path.GetFileName(p.TrimEnd('\\')), p);
        }
        // Downloads has no SpecialFolder value, so it is assumed to sit directly under the user
        // profile.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) yield return ("Downloads", downloads);
    }

    /// <summary>Personal folders that live on a failing drive (where "My Documents" has been moved, or the default profile folders when that's the drive in question).</summary>
    public static List<(string Name, string Path)> FoldersOn(string letters) =>
        PersonalFolders().Where(f => letters.Contains(char.ToUpperInvariant(f.Path[0]))).ToList();

    /// <summary>Sizes the given folders' files, one at a time, ignoring anything that throws.</summary>
    public static long SizeOf(IEnumerable<string> paths)
    {
        // Reparse points are skipped so junctions are neither followed nor counted twice. A path
        // that throws part-way keeps what was summed before the throw. Empty input returns 0.
        long total = 0;
        foreach (var p in paths)
        {
            try { foreach (var f in Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })) try { total += new FileInfo(f).Length; } catch { } } catch { }
        }
        return total;
    }

    /// <summary>Everything that could receive the copy - a healthy internal or removable drive, never the failing one. Largest free space first.</summary>
    public static List<Target> Targets(string failingLetters) => DriveInfo.GetDrives()
        .Where(d => d.IsReady && d.DriveType is DriveType.Removable or DriveType.Fixed
            && !failingLetters.Contains(char.ToUpperInvariant(d.Name[0])))
        .Select(d => new Target(d.RootDirectory.FullName, (d.Name.TrimEnd('\\') + " " + d.VolumeLabel).Trim(), d.AvailableFreeSpace))
        .OrderByDescending(t => t.Free)
        .ToList();

    /// <summary>
    /// Label is the drive name, such as "E:", plus the volume label if there is one. Free is in
    /// bytes.
    /// </summary>
    public sealed record Target(string Root, string Label, long Free);

    /// <summary>Copies every personal folder off the failing drive onto <paramref name="target" />, keeping directory structure, with robocopy's retry/skip options so bad sectors don't hang the copy forever - anything unreadable is left behind, logged, and counted rather than retried indefinitely. Returns what was copied and how many files couldn't be read.</summary>
    public static async Task<Result> BackupAsync(string failingLetters, Target target, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The folder name is accurate to the minute. Two runs in the same minute share the folder,
        // and /LOG+ appends to the same log.
        var dest = Path.Combine(target.Root, "Dranoto Rescue Backup", DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        Directory.CreateDirectory(dest);
        // copied counts folders. unreadable starts as a count of folders, but once the log exists
        // it is replaced by the number of file errors in the log.
        int copied = 0, unreadable = 0;
        var log = Path.Combine(dest, "rescue-log.txt");
        // If no personal folder is on the failing letters, nothing is copied and the summary
        // reports 0 folders.
        foreach (var (name, path) in FoldersOn(failingLetters))
        {
            // Cancellation is checked between folders and also stops a running robocopy.
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Copying {name} to {target.Label}… (files that can't be read are skipped, not retried for long)");
            // /E recursive and keep empty folders; /R:1 /W:1 so an unreadable file is abandoned in seconds rather than minutes/forever; /XJ never follows folder junctions (which on an old account can be the same directories again - a classic infinite loop); /COPY:DAT data+attributes+timestamps, no ACLs/owner (avoids access-denied on a foreign user's files); /MT:4 a gentle 4-way copy so the failing disk and the target both stay responsive; /NP /NDL /LOG+ quiet per-file log.
            var r = await Shell.RunAsync("robocopy.exe", $"\"{path}\" \"{Path.Combine(dest, name)}\" /E /R:1 /W:1 /XJ /COPY:DAT /DCOPY:T /MT:4 /NP /NDL /LOG+:\"{log}\"", TimeSpan.FromHours(6), null, ct);
            if (r.ExitCode < 8) copied++; else unreadable++; // 8 or above means some files in that folder failed to copy - counted, not fatal
        }
        ct.ThrowIfCancellationRequested();
        // Count what robocopy gave up on across all folders from its log.
        try { if (File.Exists(log)) unreadable = File.ReadLines(log).Count(l => l.Contains("ERROR ", StringComparison.Ordinal) && l.Contains("Copying File", StringComparison.OrdinalIgnoreCase)); } catch { }
        // Size what landed on the target; anything that can't be read is skipped.
        var totalBytes = SizeOf(new[] { dest });
        var summary = $"{copied} folder(s), {Fmt.Bytes(totalBytes)} copied to {dest}" + (unreadable > 0 ? $"; {unreadable} file(s) couldn't be read (listed in rescue-log.txt)" : "");
        History.Add("Drives", "Rescue backup: " + summary);
        return new Result(copied, totalBytes, unreadable, dest, summary);
    }

    public sealed record Result(int FoldersCopied, long Bytes, int Unreadable, string Destination, string Summary);
}
