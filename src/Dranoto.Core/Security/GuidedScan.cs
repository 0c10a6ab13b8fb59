using System.Collections.Concurrent;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// Done and Total count targets, plus one for the engine pass. ThreatLocations counts locations or
/// files that returned code 2, not individual threats.
/// </summary>
public sealed class ScanProgress
{
    public string Phase { get; init; } = "";
    public string Location { get; init; } = "";
    public int Done { get; init; }
    public int Total { get; init; }
    public long Files { get; init; }
    public int ThreatLocations { get; init; }
}

/// <summary>
/// A STEP-BY-STEP virus scan - runs Defender on explicit locations through the command
/// line (mpcmdrun -Scan -File), one at a time, instead of one opaque Defender job. So
/// the user sees exactly where the scan is (current location, items done, files counted).
/// </summary>
public sealed class GuidedScan
{
    private readonly string _mpCmdRun;

    /// <summary>
    /// Filled by the background lister, emptied at the start of each target and capped at 4000
    /// entries.
    /// </summary>
    public ConcurrentQueue<string> CurrentFiles { get; } = new();

    public GuidedScan(string mpCmdRun) => _mpCmdRun = mpCmdRun;

    /// <summary>The usual places malware lands: downloads, desktop, startup, temp, browser extensions, documents.</summary>
    public static List<string> QuickTargets()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new List<string>
            {
                Path.Combine(profile, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                Path.GetTempPath(),
                Path.Combine(local, "Programs"),
                Path.Combine(roaming, "Microsoft\\Windows\\Start Menu\\Programs"),
                Path.Combine(local, "Google\\Chrome\\User Data\\Default\\Extensions"),
                Path.Combine(local, "Microsoft\\Edge\\User Data\\Default\\Extensions"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            }
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Breaks the roots into scan targets. Roots and well-known container folders near the
    /// top (Users, Program Files, AppData, ...) are opened up: their own files become a
    /// "FILES:" target and their subfolders are queued. Everything else is scanned as a
    /// whole folder. Stops opening up once the target count would pass maxTargets.
    /// </summary>
    public static List<string> Split(IEnumerable<string> roots, int maxTargets = 350)
    {
        // Matched by folder name only, at depth 1 or 2.
        var containers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Users", "Program Files", "Program Files (x86)", "ProgramData", "Windows", "AppData", "Local", "Roaming"
        };
        var targets = new List<string>();

        foreach (var root in roots) {
            // Breadth-first per root, so shallow folders are opened up before the target budget
            // runs out.
            var queue = new Queue<(string Dir, int Depth)>();
            queue.Enqueue((root, 0));
            while (queue.Count > 0) {
                var (dir, depth) = queue.Dequeue();
                string[] subDirs;
                try {
                    subDirs = Directory.GetDirectories(dir);
                } catch {
                    // A folder whose subfolders cannot be listed yields no target at all, and that
                    // includes a root.
                    continue;
                }

                bool expandable;
                if (depth == 0)
                    expandable = true;
                else if (depth < 3 && containers.Contains(Path.GetFileName(dir)))
                    expandable = true;
                else if (depth == 1)
                    // a single user's profile folder right under Users
                    expandable = Path.GetFileName(Path.GetDirectoryName(dir) ?? "")
                        .Equals("Users", StringComparison.OrdinalIgnoreCase);
                else
                    expandable = false;

                int fileCount;
                try {
                    // Reading 61 entries is enough to tell whether the folder holds more than 60
                    // without listing all of it.
                    fileCount = Directory.EnumerateFiles(dir).Take(61).Count();
                } catch {
                    fileCount = 0;
                }

                // Each queued folder will become at least one target, so the budget counts them
                // too. With 300 targets, 40 queued and 10 subfolders the sum is 350, which is not
                // under 350, so this folder is scanned whole.
                if (expandable && fileCount <= 60 && targets.Count + queue.Count + subDirs.Length < maxTargets) {
                    // Covers only the folder's own files; its subfolders are handled through the
                    // queue.
                    targets.Add("FILES:" + dir);
                    foreach (var sub in subDirs) {
                        try {
                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                                continue;                 // never follow junctions
                        } catch {
                            continue;
                        }
                        queue.Enqueue((sub, depth + 1));
                    }
                } else {
                    targets.Add(dir);
                }
            }
        }
        return targets;
    }

    public async Task<(int exitCode, int threats)> RunAsync(List<string> targets,
        bool enginePassFirst, IProgress<ScanProgress> progress, CancellationToken ct)
    {
        int threats = 0;
        long files = 0;
        int total = targets.Count + (enginePassFirst ? 1 : 0);
        int done = 0;

        // First pass: Defender's own Quick Scan - memory, running programs, startup and
        // system areas, the one thing our file-path list can't reach.
        if (enginePassFirst) {
            progress.Report(new ScanProgress { Phase = "Memory, running programs, startup entries and system areas",
                Location = "Windows system areas", Done = 0, Total = total });
            int code = DefenderService.Interpret(await Shell.RunAsync(_mpCmdRun,
                "-Scan -ScanType 1", TimeSpan.FromHours(2), null, ct));
            // A cancelled token ends the run as -2 even when the scan returned another code.
            if (code == -2 || ct.IsCancellationRequested) return (-2, threats);
            if (code == -3)
                return (-3, threats); // mpcmdrun missing
            if (code == 2) threats++;
            done++;
        }

        foreach (var target in targets) {
            if (ct.IsCancellationRequested) return (-2, threats);
            bool filesOnly = target.StartsWith("FILES:");
            // Drops the six-character FILES: prefix.
            string dir = filesOnly ? target[6..] : target;
            progress.Report(new ScanProgress { Phase = "Scanning", Location = dir,
                Done = done, Total = total, Files = files, ThreatLocations = threats });

            // Lists the files of the current location alongside the scan, so the UI can
            // show what is being looked at and the total file count.
            CurrentFiles.Clear();
            // Counting runs beside the scan, and its total is added only after this target's scan
            // ends.
            var lister = Task.Run(() => {
                long n = 0;
                try {
                    // Recursion follows the target kind, and reparse points are skipped in line
                    // with Split's junction rule.
                    var options = new EnumerationOptions {
                        RecurseSubdirectories = !filesOnly,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint
                    };
                    foreach (var file in Directory.EnumerateFiles(dir, "*", options)) {
                        if (ct.IsCancellationRequested) break;
                        n++;
                        if (CurrentFiles.Count < 4000)
                            CurrentFiles.Enqueue(file);
                    }
                } catch {
                }
                return n;
            }, ct);

            if (filesOnly) {
                string[] folderFiles;
                try {
                    folderFiles = Directory.GetFiles(dir);
                } catch {
                    folderFiles = Array.Empty<string>();
                }
                // Split marks only folders with at most 60 files this way, so this cap matters
                // only if the folder has grown since.
                foreach (var file in folderFiles.Take(60)) {
                    // Each file gets its own mpcmdrun run with its own ten-minute limit.
                    int code = DefenderService.Interpret(await Shell.RunAsync(_mpCmdRun,
                        "-Scan -ScanType 3 -File \"" + file + "\"", TimeSpan.FromMinutes(10), null, ct));
                    if (code == -2) return (-2, threats);
                    if (code == -3) return (-3, threats);
                    if (code == 2) threats++;
                }
            } else {
                int code = DefenderService.Interpret(await Shell.RunAsync(_mpCmdRun,
                    "-Scan -ScanType 3 -File \"" + (dir.EndsWith('\\') ? dir + "." : dir) + "\"", TimeSpan.FromHours(6), null, ct)); // a quote right after a backslash would be escaped
                if (code == -2 || ct.IsCancellationRequested) return (-2, threats);
                if (code == -3) return (-3, threats);
                if (code == 2) threats++;
            }

            try {
                // A failed or cancelled count leaves the file total unchanged.
                files += await lister;
            } catch {
            }
            done++;
        }
        progress.Report(new ScanProgress { Phase = "Done", Location = "",
            Done = total, Total = total, Files = files, ThreatLocations = threats });
        // Reached only when every target has finished; early returns skip the statistics.
        PcStats.AddTotals(t => t.VirusScans++);
        // Exit code 2 when any location was flagged, otherwise 0.
        return (threats > 0 ? 2 : 0, threats);
    }
}
