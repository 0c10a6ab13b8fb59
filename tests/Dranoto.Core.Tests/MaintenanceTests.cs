/*
 * Checks maintenance features that run on the local machine: cleanup categories, the job
 * scheduler, Auto Care, startup item paths and pausing. Steps gathers progress messages in order,
 * so a test can check which steps ran right after awaiting them. Several tests change saved
 * settings such as DoNotDisturb and set them back, because the "settings" collection shares one
 * settings file.
 */
using Dranoto.Core.Maintenance;
using Dranoto.Core.Util;

namespace Dranoto.Core.Tests;

/// <summary>Reports progress as it happens, unlike Progress&lt;T&gt;, which posts.</summary>
sealed class Steps : IProgress<string>
{
    /// <summary>
    /// Messages in the order Report was called.
    /// </summary>
    public List<string> Seen { get; } = [];
    public void Report(string value) => Seen.Add(value);
}

[Collection("settings")]
public class MaintenanceTests
{
    [Fact]
    public async Task CleanupCategory_OnlyOldFilesMatchingThePatternGo()
    {
        var dir = TestHome.NewFolder();
        // Creates a 100-byte file and any parent folder, and backdates its last-write time by
        // daysOld days.
        string Make(string name, int daysOld)
        {
            var p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, new byte[100]);
            File.SetLastWriteTime(p, DateTime.Now.AddDays(-daysOld));
            return p;
        }
        var old = Make(Path.Combine("sub", "old.log"), 20);
        var fresh = Make("fresh.log", 1);
        var other = Make("old.txt", 20);

        var svc = new CleanupService();
        svc.Categories.Clear();
        // Only *.log files at least 14 days old qualify, so of the three files only sub/old.log,
        // 20 days old, is found: 100 bytes in 1 file.
        svc.Categories.Add(new CleanupCategory { Name = "Logs", Roots = () => [dir], Pattern = "*.log", MinAge = TimeSpan.FromDays(14), Selected = true });
        // Being unselected, this category is analysed but not cleaned.
        svc.Categories.Add(new CleanupCategory { Name = "Everything, not selected", Roots = () => [dir] });

        await svc.AnalyzeAsync();
        Assert.Equal((100, 1), (svc.Categories[0].FoundBytes, svc.Categories[0].FoundFiles));
        Assert.Equal(3, svc.Categories[1].FoundFiles);   // Pattern "*" and no MinAge by default

        // Only selected categories are cleaned: 100 bytes from 1 file, none skipped, and the
        // emptied sub folder goes too.
        var (freed, files, skipped) = await svc.CleanAsync();
        Assert.Equal((100L, 1, 0), (freed, files, skipped));
        Assert.False(File.Exists(old));
        Assert.False(Directory.Exists(Path.Combine(dir, "sub")));
        Assert.True(File.Exists(fresh) && File.Exists(other));
    }

    /// <summary>
    /// The job's Run only appends its name to ran, so the list shows which jobs ran and in what
    /// order.
    /// </summary>
    static AutoJob Job(string name, List<string> ran, TimeSpan every, bool quiet = false, Func<bool>? enabled = null, TimeSpan firstDelay = default) =>
        new() { Name = name, Every = every, NeedsQuiet = quiet, Enabled = enabled, FirstRunDelay = firstDelay, Run = () => { ran.Add(name); return Task.CompletedTask; } };

    [Fact]
    public async Task Scheduler_RunsDueEnabledJobs_QuietJobsWait_CadenceSurvivesANewLoad()
    {
        var ran = new List<string>();
        // A short random tag keeps these job names apart from any registered earlier in the
        // process.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var s = AppSettings.Load(); s.DoNotDisturb = true; s.Save();   // the PC is not quiet
        QuietScheduler.Register(Job("due " + tag, ran, TimeSpan.FromHours(1)));
        QuietScheduler.Register(Job("off " + tag, ran, TimeSpan.FromHours(1), enabled: () => false));
        QuietScheduler.Register(Job("quiet " + tag, ran, TimeSpan.FromHours(1), quiet: true));
        // A one-day first-run delay keeps this job off the first tick.
        QuietScheduler.Register(Job("later " + tag, ran, TimeSpan.FromHours(1), firstDelay: TimeSpan.FromDays(1)));
        QuietScheduler.Register(Job("marked " + tag, ran, TimeSpan.FromHours(1)));
        // MarkRan records a run now, so this job is not due either.
        QuietScheduler.MarkRan("marked " + tag);

        // Of the five jobs only "due" runs: "off" is disabled, "quiet" waits, "later" is delayed
        // and "marked" already ran.
        await QuietScheduler.TickAsync();
        Assert.Equal(["due " + tag], ran);
        AutoJob Find(string n) => QuietScheduler.Jobs.Single(j => j.Name == n + " " + tag);
        Assert.Equal("Queued", Find("quiet").State);
        Assert.Equal("Off", Find("off").State);
        Assert.StartsWith("Next:", Find("due").State);

        await QuietScheduler.TickAsync();
        Assert.Single(ran);                                              // not due again for an hour

        // Registering the same name again keeps the job's last run, so it is still not due and
        // LastRun stays today.
        QuietScheduler.Register(Job("due " + tag, ran, TimeSpan.FromHours(1)));   // as after a restart
        await QuietScheduler.TickAsync();
        Assert.Single(ran);
        Assert.Equal(DateTime.Today, Find("due").LastRun.Date);
        // DoNotDisturb is cleared so later tests see a quiet PC.
        s.DoNotDisturb = false; s.Save();
    }

    [Fact]
    public async Task AutoCare_RunsOnlyTheSelectedSteps_AndKeepsItsReport()
    {
        var s = AppSettings.Load();
        // These eleven step flags and automatic runs are switched off.
        s.AcDefinitions = s.AcJunk = s.AcRegistry = s.AcAppUpdates = s.AcWindowsUpdates = s.AcDrivers =
            s.AcDrives = s.AcBalance = s.AcSecurity = s.AcMailShield = s.AcThreatScan = false;
        s.AutoCareEnabled = false;
        s.Save();
        Assert.Null(await AutoCare.RunAsync(null, CancellationToken.None, manual: false));   // switched off

        var steps = new Steps();
        var runs = PcStats.Totals().AutoCareRuns;
        // A manual run goes ahead with AutoCareEnabled off; with no steps it reports nothing,
        // gives the good-shape summary and still counts as a run.
        var none = await AutoCare.RunAsync(steps, CancellationToken.None, manual: true);
        Assert.Empty(steps.Seen);
        Assert.Equal("Your PC was already in good shape.", none!.Summary);
        Assert.Equal(runs + 1, PcStats.Totals().AutoCareRuns);

        s.AcBalance = true; s.Save();
        // The same Steps object is reused and gains only the drive-space message, since the empty
        // run added none.
        var one = await AutoCare.RunAsync(steps, CancellationToken.None, manual: true);
        Assert.Equal(["Checking drive space…"], steps.Seen);
        Assert.All(one!.Problems, p => Assert.StartsWith("Checking drive space", p));

        // LastReport holds the report just returned, and Running is false once RunAsync completes.
        var kept = AutoCare.LastReport!;
        Assert.Equal((one.Summary, one.Finished), (kept.Summary, kept.Finished));
        Assert.False(AutoCare.Running);

        s.AutoCareEnabled = true; s.Save();
        Assert.False(AutoCare.IsDue);                                    // it just ran
        kept.Finished = DateTime.Now.AddHours(-23);                      // when the 23-hour "Auto Care" job comes round
        // IsDue goes by the report in autocare-report.json, so rewriting it with the earlier
        // Finished time makes Auto Care due.
        File.WriteAllText(Path.Combine(Paths.UserData, "autocare-report.json"), System.Text.Json.JsonSerializer.Serialize(kept));
        Assert.True(AutoCare.IsDue);
    }

    [Fact]
    public void StartupItems_PathFromTheCommand_AStartupFolderShortcutWhole()
    {
        // A quoted path followed by arguments yields the bare path.
        Assert.Equal(@"C:\A B\app.exe", StartupManager.ExtractPath("\"C:\\A B\\app.exe\" -x"));
        // A shortcut whose folder and file name hold spaces must come back whole, not cut at a
        // space.
        var shortcut = Path.Combine(Directory.CreateDirectory(Path.Combine(TestHome.NewFolder(), "Start Up")).FullName, "My Tool.lnk");
        File.WriteAllText(shortcut, "");
        Assert.Equal(shortcut, StartupManager.ExtractPath(shortcut));
    }

    [Fact]
    public async Task Pause_HoldsUntilItsEndOrResume()
    {
        DranotoPause.PauseFor(TimeSpan.FromHours(1));
        Assert.True(DranotoPause.Active);
        Assert.StartsWith("until ", DranotoPause.Describe());
        DranotoPause.Resume();
        Assert.False(DranotoPause.Active);

        // A 50 ms pause has lapsed after 100 ms with no Resume, and Describe then returns an empty
        // string.
        DranotoPause.PauseFor(TimeSpan.FromMilliseconds(50));
        await Task.Delay(100);
        Assert.False(DranotoPause.Active);
        Assert.Equal("", DranotoPause.Describe());
    }
}
