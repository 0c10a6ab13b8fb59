using System.Runtime.InteropServices;
using System.Text.Json;
using Dranoto.Core.Privacy;
using Dranoto.Core.Security;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>What one Auto Care run did.</summary>
public sealed class AutoCareReport
{
    public DateTime Started { get; set; }
    public DateTime Finished { get; set; }
    public string Summary { get; set; } = "";
    public bool RestartNeeded { get; set; }
    public bool ThreatsFound { get; set; }
    public List<string> Problems { get; set; } = [];
    public List<string> SecurityRisks { get; set; } = [];
    public List<string> RiskyExtensions { get; set; } = [];
    /// <summary>Bytes that moving big folders off the Windows drive would free.</summary>
    public long FolderSuggestion { get; set; }
}

/// <summary>
/// The daily care pass: the steps that the Ac* settings select, each through the service that
/// does that work. The last report is kept on disk.
/// </summary>
public static class AutoCare
{
    /// <summary>
    /// 1 while a run is in progress. It is only swapped through Interlocked, so two callers can't
    /// both start.
    /// </summary>
    static int _running;
    static string FilePath => Path.Combine(Paths.UserData, "autocare-report.json");

    public static bool Running => _running == 1;
    public static string CurrentStep { get; private set; } = "";

    public static AutoCareReport? LastReport
    {
        get
        {
            // A missing, unreadable or corrupt file gives null, which IsDue treats as due.
            try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<AutoCareReport>(File.ReadAllText(FilePath)) : null; }
            catch { return null; }
        }
    }

    /// <summary>On, and 20 hours since the last run finished: below the daily job's 23-hour cadence, with room for a long run.</summary>
    public static bool IsDue => AppSettings.Load().AutoCareEnabled
                                && (LastReport is not { } r || DateTime.Now - r.Finished >= TimeSpan.FromHours(20));

    [StructLayout(LayoutKind.Sequential)] struct LastInput { public int Size; public uint Time; }
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput info);

    /// <summary>Time since the last key press or mouse move.</summary>
    public static TimeSpan IdleTime()
    {
        // Size has to be filled in before the call, or Windows rejects the struct.
        var li = new LastInput { Size = Marshal.SizeOf<LastInput>() };
        // Unsigned subtraction keeps the difference right even when the 32-bit tick count wraps
        // around, about every 49.7 days. If the call fails, the idle time is zero.
        return GetLastInputInfo(ref li) ? TimeSpan.FromMilliseconds((uint)Environment.TickCount - li.Time) : TimeSpan.Zero;
    }

    /// <summary>Null when nothing ran: already running, or (unless manual) switched off or not due.</summary>
    public static async Task<AutoCareReport?> RunAsync(IProgress<string>? progress, CancellationToken ct, bool manual)
    {
        // Checked before taking the flag, so a call that isn't due never blocks a manual run.
        if (!manual && !IsDue) return null;
        // Exchange returns the old value: 1 means another run already holds the flag.
        if (Interlocked.Exchange(ref _running, 1) == 1) return null;
        var s = AppSettings.Load();
        var r = new AutoCareReport { Started = DateTime.Now };
        var done = new List<string>();
        // Runs one selected step. Cancellation is checked before each step and thrown out of the
        // run. Any other failure is recorded as a problem, and the next step still runs.
        async Task Step(bool on, string name, Func<Task> work)
        {
            if (!on) return;
            ct.ThrowIfCancellationRequested();
            CurrentStep = name + "…";
            progress?.Report(CurrentStep);
            try { await work(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { r.Problems.Add(name + ": " + ex.Message); }
        }
        try
        {
            // One instance is shared by the app, Windows and driver steps.
            var updates = new UpdateService();
            await Step(s.AcDefinitions, "Updating threat definitions", async () =>
            {
                var u = await new DefenderService().UpdateSignaturesAsync(progress);
                if (!u.Ok) throw new InvalidOperationException(Shell.Explain(u.Error));
            });
            await Step(s.AcJunk, "Cleaning junk", async () =>
            {
                var (freed, _, _) = await new CleanupService().CleanAsync(progress, ct);
                if (freed > 0) done.Add("freed " + Fmt.Bytes(freed));
            });
            await Step(s.AcRegistry, "Fixing the registry", async () =>
            {
                var issues = await RegistryCleaner.ScanAsync();
                // Cleaning is skipped when the scan finds nothing.
                if (issues.Count == 0) return;
                var (n, _) = await RegistryCleaner.CleanAsync(issues);
                if (n > 0) done.Add($"{n} registry fix(es)");
            });
            await Step(s.AcAppUpdates, "Updating apps", async () =>
            {
                var apps = await updates.SearchAppUpdatesAsync();
                if (apps.Count == 0) return;
                // The install needs a progress sink, so an unobserved one stands in when the
                // caller gave none.
                var n = await updates.InstallAppUpdatesAsync(apps, progress ?? new Progress<string>(), ct);
                if (n > 0) done.Add($"{n} app(s) updated");
            });
            await Step(s.AcWindowsUpdates, "Installing Windows updates", async () => await Install(await updates.SearchWindowsUpdatesAsync(), "Windows update(s)"));
            await Step(s.AcDrivers, "Updating drivers", async () => await Install(await new DriverService().SearchDriverUpdatesAsync(), "driver update(s)"));
            // Used by both Windows updates and drivers. A failed install throws, so Step records
            // it as a problem. RestartNeeded is OR-ed, so a later step can't clear it.
            async Task Install(List<WinUpdate> list, string what)
            {
                if (list.Count == 0) return;
                var u = await updates.InstallWindowsUpdatesAsync(list, progress ?? new Progress<string>(), ct);
                if (!u.Ok) throw new InvalidOperationException(Shell.Explain(u.Error));
                var n = UpdateService.Succeeded(list, u).Count;
                if (n > 0) done.Add($"{n} {what}");
                r.RestartNeeded |= UpdateService.RebootPending();
            }
            await Step(s.AcDrives, "Optimising drives", async () =>
            {
                var opt = new DriveOptimizer();
                var ok = 0;
                // A drive that fails is not counted and doesn't stop the others.
                foreach (var d in await opt.GetDrivesAsync()) if ((await opt.OptimizeAsync(d, progress, ct)).Ok) ok++;
                if (ok > 0) done.Add("drives optimised");
            });
            await Step(s.AcBalance, "Checking drive space", async () =>
            {
                // Stays 0 unless the drive is struggling.
                if (SpaceBalancer.Struggling(out _)) r.FolderSuggestion = (await SpaceBalancer.FindAsync()).Sum(m => m.Size);
            });
            await Step(s.AcSecurity, "Checking security", async () =>
            {
                var items = await new SecurityAudit().RunAsync(await new DefenderService().GetStatusAsync(), await new FirewallService().GetProfilesAsync());
                r.SecurityRisks = items.Where(i => i.Severity == Severity.Risk).Select(i => i.Title).ToList();
                r.RiskyExtensions = BrowserShield.Extensions().Where(x => x.NeedsAction && x.RawRisk == "High").Select(x => $"{x.Name} ({x.Browser})").ToList();
            });
            // Skipped when Thunderbird isn't installed or is running at the time.
            await Step(s.AcMailShield && ThunderbirdService.Installed && !ThunderbirdService.Running, "Updating Mail Shield",
                () => MailShield.SyncAndApplyAsync(s.AutoLearnJunk, progress));
            await Step(s.AcThreatScan, "Scanning for threats", async () =>
            {
                var scan = await new DefenderService().ScanAsync(ScanKind.Quick, null, progress, ct);
                r.ThreatsFound = scan.ExitCode == 2;
            });
            // Only reached when no cancellation escapes. A cancelled run writes no report, so the
            // previous report and IsDue stay as they were.
            r.Finished = DateTime.Now;
            // e.g. "Done: 2 registry fix(es), drives optimised. 1 step(s) need another try."
            r.Summary = (done.Count > 0 ? "Done: " + string.Join(", ", done) + "." : "Your PC was already in good shape.")
                        + (r.Problems.Count > 0 ? $" {r.Problems.Count} step(s) need another try." : "");
            File.WriteAllText(FilePath, JsonSerializer.Serialize(r));
            PcStats.AddTotals(t => t.AutoCareRuns++);
            History.Add("AutoCare", r.Summary);
            return r;
        }
        finally
        {
            CurrentStep = "";
            // Released in finally, so a cancelled or failed run never leaves the flag stuck at 1.
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
