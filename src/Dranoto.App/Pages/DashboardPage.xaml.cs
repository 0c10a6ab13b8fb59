/*
 * Drives the Smart Scan dashboard: OnShownAsync fills the status cards (Auto Care, system drive,
 * CPU and RAM, antivirus, firewall), restores the last recorded scan's issues and may start
 * RunAutoScanAsync. A scan goes through SmartScanAsync, which calls MeasureAsync to rebuild
 * _findings and build a HealthSnapshot, records it with PcStats and, when AutoResolve is on and
 * Dranoto is not paused, runs the Auto findings through ResolveAsync and measures again without
 * searching for updates. Smart_Click and RunAutoScanAsync share the _scanning flag so only one of
 * them runs a scan at a time. Ignored findings are keyed by Finding.Key in
 * AppSettings.IgnoredIssues and split into _ignored after each measure. ShowStats draws the
 * before/after grid, lifetime totals and threat summary from PcStats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Security;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class DashboardPage : UserControl, IPage
{
    /// <summary>
    /// One row in the results list. Fix null means there is nothing to run. Auto decides whether
    /// SmartScanAsync may run the fix without a click; Resolve all ignores Auto and takes every
    /// finding with a Fix. Placeholder marks the "No issues found" row, which hides both buttons.
    /// </summary>
    private sealed record Finding(string Icon, Brush Color, string Title, string Detail, string Area,
        Func<Task>? Fix, bool Auto = true, bool Placeholder = false)
    {
        /// <summary>Stable identity used for "ignore this issue".</summary>
        public string Key => Area + ":" + System.Text.RegularExpressions.Regex.Replace(Title, @"[\d.,]+\s*(B|KB|MB|GB|TB)?", "#");
        /// <summary>
        /// Drive findings get "Back up &amp; repair". Non-Auto Cleanup findings (junk in use) get
        /// "Clean up". Non-Auto Security findings (Tamper Protection) get "Open". Every other
        /// finding gets "Fix".
        /// </summary>
        public string FixLabel => Area == "Drives" ? "Back up & repair" : Area == "Cleanup" && !Auto ? "Clean up" : Area == "Security" && !Auto ? "Open" : "Fix";
        /// <summary>
        /// The Fix button needs both a fix action and a real finding, so the placeholder row never
        /// shows it.
        /// </summary>
        public Visibility FixVisibility => Fix != null && !Placeholder ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IgnoreVisibility => Placeholder ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Three leading spaces separate the area from the title when the XAML places them side by
        /// side. An empty area, as on the placeholder row, shows nothing.
        /// </summary>
        public string AreaTag => string.IsNullOrEmpty(Area) ? "" : "   " + Area.ToUpperInvariant();
    }

    /// <summary>
    /// One row of the before/after table. Get reads the value from a snapshot, Show formats it for
    /// a cell, and HigherIsBetter decides whether a rise counts as "better" in the CHANGE column.
    /// </summary>
    private sealed record Metric(string Name, Func<HealthSnapshot, double> Get, Func<double, string> Show, bool HigherIsBetter);

    /// <summary>
    /// Set the first time OnShownAsync finds an automatic scan due, so later showings of this page
    /// don't start another one for the same reason.
    /// </summary>
    private bool _autoScanned;
    /// <summary>
    /// 0 when idle, 1 while Smart_Click or RunAutoScanAsync owns a scan. It is claimed with
    /// Interlocked.Exchange and read directly elsewhere to choose the headline and card pulses.
    /// </summary>
    private int _scanning;
    /// <summary>
    /// Created on the first OnShownAsync and reused after that.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pulseTimer;
    private int _avRetry;          // only one retry loop at a time
    /// <summary>
    /// Set by an app-update fix so the next MeasureAsync run without an update search reports 0
    /// outdated apps instead of carrying over the previous count. It is reset at the end of every
    /// MeasureAsync.
    /// </summary>
    private bool _appsFixed;
    /// <summary>
    /// Same as _appsFixed for Windows updates, but it is set only when the install reports Ok.
    /// </summary>
    private bool _winFixed;
    /// <summary>
    /// Bytes the cleanup found again right after cleaning, meaning files that were locked.
    /// MeasureAsync subtracts this amount so locked junk isn't offered as a normal fix. It is
    /// static, so every instance of the page shares it.
    /// </summary>
    private static long _junkInUse;

    /// <summary>
    /// Links a cleanup category name to the process that keeps its files open and a display label.
    /// Three entries share the Discord / Teams / Slack category, so that one category can ask up to
    /// three apps to close.
    /// </summary>
    private static readonly (string Category, string Process, string Label)[] CacheOwners =
    {
        ("Chrome cache", "chrome", "Chrome"),
        ("Edge cache", "msedge", "Edge"),
        ("Brave cache", "brave", "Brave"),
        ("Opera cache", "opera", "Opera"),
        ("Firefox cache", "firefox", "Firefox"),
        ("Discord / Teams / Slack caches", "Discord", "Discord"),
        ("Discord / Teams / Slack caches", "ms-teams", "Teams"),
        ("Discord / Teams / Slack caches", "slack", "Slack"),
        ("Steam web & shader leftovers", "steamwebhelper", "Steam"),
    };

    /// <summary>
    /// Offers to copy the user folders off the drive before repairing it. The repair still runs if
    /// the user skips the copy. It stops without repairing only when no drive has room and the user
    /// declines to continue without a backup.
    /// </summary>
    public async Task BackupAndRepairAsync(DiskHealth disk)
    {
        // When none of the user folders are on this drive's letters, the backup step is skipped
        // and the repair starts straight away.
        var folders = DriveRescue.FoldersOn(disk.Letters);
        if (folders.Count > 0)
        {
            SmartStatus.Text = "Measuring your files…";
            // Measuring folder sizes can take a long time on a slow or failing drive, so it runs
            // on a worker thread.
            var need = await Task.Run(() => DriveRescue.SizeOf(folders.Select(f => f.Path)));
            // Takes the first drive with room for the data plus 5% and 500 MB to spare. For
            // example, 10 GB of folders needs more than 10.5 GB + 0.5 GB = 11 GB free.
            var target = DriveRescue.Targets(disk.Letters).FirstOrDefault(t => t.Free > need * 1.05 + 500_000_000);
            if (target == null)
            {
                // Declining here notifies the user and returns before the repair, so nothing
                // touches the drive until a backup target is available.
                if (!Ui.Confirm($"Your Desktop, Documents, Pictures, Videos, Music and Downloads ({Fmt.Bytes(need)}) are on {disk.Label}.\n\n" +
                        "Plug in a USB drive or external disk with at least that much free space so Dranoto can copy them off first - this is the only way to be sure nothing is lost.\n\n" +
                        "Continue with the repair without a backup? (Repair doesn't delete files, but a failing drive can lose data at any time.)",
                        "Back up first")) { Ui.Main.Notify("Drive backup", "Plug in a USB or external drive, then click Back up & repair again.", NotifyKind.Warning, sticky: true); return; }
            }
            else if (Ui.Confirm($"Copy your Desktop, Documents, Pictures, Videos, Music and Downloads ({Fmt.Bytes(need)}) to {target.Label} ({Fmt.Bytes(target.Free)} free) before repairing?\n\n" +
                        "Dranoto only reads from the failing drive. Files it can't read are skipped and listed.", "Back up & repair"))
            {
                // The Progress is created on the UI thread, so its callback can set SmartStatus
                // directly. Declining the copy prompt skips this block, and the repair below still
                // runs.
                var res = await DriveRescue.BackupAsync(disk.Letters, target, new Progress<string>(m => SmartStatus.Text = m));
                // The notice turns into a warning when some files could not be read. Its Open
                // action shows the backup destination.
                Ui.Main.Notify("Files copied to safety", res.Summary, res.Unreadable > 0 ? NotifyKind.Warning : NotifyKind.Success, "Open", () => ShellLauncher.Open(res.Destination), sticky: true);
            }
        }

        SmartStatus.Text = "Checking and repairing " + disk.Label + "…";
        // The repair runs after the backup, or straight away when there are no user folders on the
        // drive, with progress shown in SmartStatus.
        var outcome = await PcHealth.RepairDiskAsync(disk, new Progress<string>(m => SmartStatus.Text = m));
        Ui.Main.Notify("Drive checked: " + disk.Label, outcome + (disk.Failing ? ". This drive should be replaced soon - your copied files are safe on the other drive." : "."), disk.Failing ? NotifyKind.Warning : NotifyKind.Info, sticky: true);
    }
    /// <summary>Handle files that can't be deleted because something is using them.</summary>
    private async Task CleanInUseAsync()
    {
        // Analyze first so Selected/FoundBytes reflect the user's settings - otherwise a greyed-out
        // category (e.g. Firefox cache when Firefox isn't installed) would be prompted about.
        var clean = new CleanupService();
        // Runs the analysis on a fresh CleanupService. CleanAsync below then cleans what this
        // analysis found.
        await clean.AnalyzeAsync();

        // Lists the apps that hold a selected, non-empty cache category and have at least one
        // running process. Distinct removes repeated process and label pairs.
        var users = CacheOwners
            .Where(o => clean.Categories.Any(c => c.Selected && c.Name == o.Category && c.FoundBytes > 0) && System.Diagnostics.Process.GetProcessesByName(o.Process).Length != 0)
            .Select(o => (o.Process, o.Label)).Distinct().ToList();
        if (users.Count > 0)
        {
            // A label that appears more than once is listed only once in the prompt.
            var names = string.Join(", ", users.Select(u => u.Label).Distinct());
            // True when exactly one app is open; it picks "is"/"it" instead of "are"/"them" in the
            // prompt.
            var all = users.Count == 1;
            if (Ui.Confirm($"{names} {(all ? "is" : "are")} open and using these files.\n\n" +
                    $"Close {(all ? "it" : "them")} now so Dranoto can clean up? Save any work first - browsers reopen your tabs if 'Continue where you left off' is on.", "Clean up junk in use"))
            {
                // CloseMainWindow asks each window to close the way its close button would, so the
                // app can save state. Errors, such as a process that has already exited, are
                // ignored.
                foreach (var u in users)
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(u.Process))
                    {
                        try { p.CloseMainWindow(); } catch { }
                    }
                // A fixed four-second wait gives the apps time to exit. The cleanup goes ahead
                // whether or not they have closed, and files still locked end up in the skipped
                // count.
                await Task.Delay(4000);
            }
        }
        var (freed, _, skipped) = await clean.CleanAsync(new Progress<string>(m => SmartStatus.Text = m));
        // Recount: some may still be in use.
        await clean.AnalyzeAsync();
        // Whatever is still found after cleaning is treated as in use. MeasureAsync compares it
        // against the next junk total.
        _junkInUse = clean.Categories.Where(c => c.Selected).Sum(c => c.FoundBytes);

        // The locked-file note is added to the history only when something was skipped.
        History.Add("Cleanup", "Cleaned " + Fmt.Bytes(freed) + " of junk that was in use" + (skipped > 0 ? $" ({skipped} file(s) still locked)" : ""));
        Ui.Main.Notify("Junk cleaned", "Freed " + Fmt.Bytes(freed) + "." + (skipped > 0 ? $" {skipped} file(s) are still in use and will be cleaned when the PC is quiet." : ""), NotifyKind.Success, sticky: true);
    }

    /// <summary>
    /// The button's Tag is the Finding bound to its row. This ignores it for seven days from now.
    /// </summary>
    private void IgnoreNow_Click(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.Tag is Finding f) Ignore(f, DateTime.Now.AddDays(7)); }
    /// <summary>
    /// DateTime.MaxValue never passes, so the entry never expires.
    /// </summary>
    private void IgnoreAlways_Click(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.Tag is Finding f) Ignore(f, DateTime.MaxValue); }

    /// <summary>
    /// Reads the settings on every call. An entry hides a finding only while its date is still in
    /// the future, so an expired seven-day ignore lets the finding show again.
    /// </summary>
    private static bool IsIgnored(Finding f)
        => AppSettings.Load().IgnoredIssues.TryGetValue(f.Key, out var until) && until > DateTime.Now;

    /// <summary>
    /// Saves the ignore entry, moves the finding from _findings to _ignored, logs it to history and
    /// redraws the list.
    /// </summary>
    private void Ignore(Finding f, DateTime until)
    {
        var s = AppSettings.Load();
        s.IgnoredIssues[f.Key] = until;
        // Drops entries that have already expired so the saved dictionary doesn't keep stale keys.
        // ToList copies the keys first, because removing from a Dictionary while enumerating it
        // throws.
        foreach (var k in s.IgnoredIssues.Where(kv => kv.Value < DateTime.Now).Select(kv => kv.Key).ToList()) s.IgnoredIssues.Remove(k);
        s.Save();
        _findings.Remove(f); _ignored.Add(f);
        History.Add("SmartScan", "Ignored " + (until == DateTime.MaxValue ? "permanently" : "for 7 days") + ": " + f.Title);
        ShowFindings();
    }

    private async void Unignore_Click(object sender, RoutedEventArgs e)
    {
        // Clears every ignore entry, including ones for findings not in the current list, not only
        // the hidden ones.
        var s = AppSettings.Load(); s.IgnoredIssues.Clear(); s.Save();
        // The hidden findings go back into the visible list until the next measure filters again.
        _findings.AddRange(_ignored); _ignored.Clear();
        ShowFindings();
        await Task.CompletedTask;
    }

    /// <summary>When the next automatic Smart Scan is due (scheduled at startup / idle).</summary>
    public static DateTime? ScheduledScanAt { get; set; }
    /// <summary>True while a Smart Scan is actually checking (or fixing) the PC.</summary>
    public static bool ScanRunning { get; private set; }

    /// <summary>Full Smart Scan that fixes whatever it can without a click - scheduled or idle.</summary>
    public async Task RunAutoScanAsync()
    {
        // Exchange returns the old value. A 1 means Smart_Click or another auto scan already holds
        // the flag, so this call does nothing.
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
        // ScanRunning is static, so code outside this page can see that a scan is in progress.
        ScanRunning = true;
        SmartBtn.IsEnabled = false;
        Headline.Text = "Smart Scan running…";
        Headline.Foreground = Ui.Brush("Accent");
        Subline.Text = "Checking security, junk, registry, startup and updates. You can keep working.";
        try
        {
            // auto: true lets SmartScanAsync show the Tamper Protection notice.
            await SmartScanAsync(auto: true);
            // Counted after auto-resolve and ignore filtering, so only Security findings still
            // visible are reported. The notice lists the first two titles.
            var dangers = _findings.Count(f => f.Area == "Security");
            if (dangers > 0)
                Ui.Main.Notify($"{dangers} security issue(s) need you", string.Join(" · ", _findings.Where(f => f.Area == "Security").Take(2).Select(f => f.Title)), NotifyKind.Warning, "Review", () => { Ui.Main.ShowFromTrayPublic(); Ui.Main.Navigate("Dashboard"); });
        }
        catch (Exception ex) { Log.Error("Auto Smart Scan", ex); }
        finally { SmartBtn.IsEnabled = true; Interlocked.Exchange(ref _scanning, 0); ScanRunning = false; }
    }
    /// <summary>
    /// Findings hidden by an active ignore entry. MeasureAsync and OnShownAsync rebuild it from
    /// IgnoredIssues.
    /// </summary>
    private List<Finding> _ignored = new();

    private readonly DefenderService _av = new();
    private readonly FirewallService _fw = new();
    private List<Finding> _findings = new();

    /// <summary>
    /// SetScore(null) shows "--" and an accent-coloured ring until a score is known.
    /// </summary>
    public DashboardPage()
    {
        InitializeComponent();
        SetScore(null);
    }

    // ---- live activity indicators on the cards --------------------------------------
    private void UpdatePulses()
    {
        // The hero card pulses "Running" during a scan and "Queued" while an automatic scan is
        // scheduled.
        Ui.Pulse(HeroCard, _scanning == 1 ? "Running" : ScheduledScanAt != null ? "Queued" : null);
        // Auto Care's queued state comes from the QuietScheduler job of that name; its running
        // state comes from AutoCare itself.
        var auto = QuietScheduler.Jobs.FirstOrDefault(j => j.Name == "Auto Care");
        Ui.Pulse(AutoCareTile, AutoCare.Running ? "Running" : auto?.State == "Queued" ? "Queued" : null);
        // In any other state the Auto Care texts keep what OnShownAsync last wrote.
        if (AutoCare.Running) { CleanState.Text = "Running now"; CleanDetail.Text = AutoCare.CurrentStep; }
        else if (auto?.State == "Queued") { CleanState.Text = "Queued"; CleanDetail.Text = "Runs as soon as your PC is quiet."; }
    }

    // ---- load ----
    public async Task OnShownAsync()
    {
        // Keep the card states live while the Dashboard is open.
        if (_pulseTimer == null)
        {
            // Polls every two seconds. Each tick checks IsVisible, so a hidden page does no work.
            _pulseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _pulseTimer.Tick += (_, _) => { if (IsVisible) UpdatePulses(); };
            _pulseTimer.Start();
            // Off screen the timer stops, so the dispatcher doesn't keep a page nobody shows alive.
            Loaded += (_, _) => _pulseTimer.Start();
            Unloaded += (_, _) => _pulseTimer.Stop();
        }
        UpdatePulses();
        // Shows the 12 most recent history entries.
        Activity.ItemsSource = History.Load().Take(12).ToList();
        ShowStats();
        // Never leave the dashboard looking "found nothing" when there's plainly an issue: show the last scan's results.
        var last = PcStats.Compare().last;
        // Only fills an empty list when no scan is running, so a live scan's results or fixes are
        // never replaced by older ones.
        if (last != null && _findings.Count == 0 && _scanning == 0)
        {
            SetScore(last.Score, last.Protection);
            if (last.Issues.Count > 0)
            {
                // Rebuilds findings from the stored [Title, Detail, Area] arrays. They have no fix
                // actions, so they show no Fix button until a scan runs. ElementAtOrDefault allows
                // arrays shorter than three items.
                _findings = last.Issues.Select(i => new Finding("!", Ui.Brush(i.ElementAtOrDefault(2) == "Security" ? "Bad" : "Warn"), i[0], i.ElementAtOrDefault(1) ?? "", i.ElementAtOrDefault(2) ?? "", null)).ToList();
                // The stored snapshot keeps ignored findings too, so they are filtered out again
                // here.
                _ignored = _findings.Where(IsIgnored).ToList();
                _findings = _findings.Except(_ignored).ToList();
                ShowFindings();
                if (_findings.Count > 0)
                {
                    ResultsTitle.Text = $"{_findings.Count} issue(s) from the last scan ({last.When:ddd HH:mm})";
                    Subline.Text = "Run Smart Scan to fix them, or ignore the ones you don't want fixed.";
                    // Starts the automatic scan at ApplicationIdle priority, after the page has
                    // finished rendering. _scanning is checked again because a scan may have
                    // started in the meantime.
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        if (_scanning == 0) await RunAutoScanAsync();
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
        }

        var report = AutoCare.LastReport;
        var on = AppSettings.Load().AutoCareEnabled;
        if (AutoCare.Running)
        {
            CleanState.Text = "Running now";
            CleanDetail.Text = AutoCare.CurrentStep;
        }
        else if (report != null)
        {
            // Shows when the last run finished, for example "3 h ago".
            CleanState.Text = Ago(report.Finished);
            CleanDetail.Text = report.Summary;
        }
        else
        {
            CleanState.Text = on ? "Scheduled" : "Off";
            CleanDetail.Text = on ? "Runs daily when your PC is idle." : "Turn on Auto Care to keep your PC in shape.";
        }
        DriveInfo? roomy = null;
        // The finding from an earlier showing is replaced, not added again.
        _findings.RemoveAll(f => f.Title.StartsWith("Windows drive nearly full"));
        // Struggling reports whether the Windows drive is short of space and passes back a roomier
        // drive.
        if (SpaceBalancer.Struggling(out roomy) && roomy != null)
        {
            // This finding is added outside MeasureAsync. The next measure replaces _findings, so
            // it disappears after a scan until the page is shown again.
            _findings.Add(new Finding("!", Ui.Brush("Warn"), $"Windows drive nearly full - {roomy.Name.TrimEnd('\\')} has {Fmt.Bytes(roomy.AvailableFreeSpace)} free", "Move big folders and unused files to the roomier drive. Open Drives → Space balancer.", "Drives", async () =>
            {
                // Moves up to 50 entries of kind "File" suggested by SpaceBalancer to the roomier
                // drive.
                var moves = (await SpaceBalancer.FindAsync()).Where(x => x.Kind == "File").Take(50).ToList();
                if (moves.Count > 0) await SpaceBalancer.MoveAsync(moves, roomy);
            }, Auto: true));
        }

        // The system drive is the ready drive whose name starts with the root of the Windows
        // system directory, for example "C:\".
        var systemDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith(Path.GetPathRoot(Environment.SystemDirectory)!, StringComparison.OrdinalIgnoreCase));
        if (systemDrive is not null)
        {
            // Percent used. With 500 GB total and 60 GB free that is 88%, which is above 80 and up
            // to 90, so the bar turns Warn.
            var used = 100.0 * (systemDrive.TotalSize - systemDrive.AvailableFreeSpace) / systemDrive.TotalSize;
            DiskState.Text = Fmt.Bytes(systemDrive.AvailableFreeSpace) + " free";
            DiskBar.Value = used;
            DiskBar.Foreground = Ui.Brush(used > 90 ? "Bad" : used > 80 ? "Warn" : "Accent");
            DiskDetail.Text = $"{used:0}% used of {Fmt.Bytes(systemDrive.TotalSize)}";
        }
        // Ui.Monitor.Value is awaited before sampling, and the sample itself runs on a worker
        // thread.
        var monitor = await Ui.Monitor.Value;
        var s = await Task.Run(() => monitor.Sample());
        LoadState.Text = $"{s.Cpu:0}% CPU"; LoadDetail.Text = $"{s.MemPercent:0}% RAM in use ({Fmt.Bytes(s.MemUsed)} of {Fmt.Bytes(s.MemTotal)}) · up {s.Uptime.Days}d {s.Uptime.Hours}h";

        // Protection
        var defTask = _av.GetStatusAsync();
        // Both queries start before either is awaited, so the antivirus and firewall checks
        // overlap.
        var fwTask = _fw.GetProfilesAsync();
        var def = await defTask;
        var fwProfiles = await fwTask;
        // A null status means Windows Security didn't answer. RetryAvAsync is started without
        // awaiting it and updates the card later by itself.
        if (def is null)
        {
            AvState.Text = "Checking…"; AvState.Foreground = Ui.Brush("Warn"); AvDetail.Text = "Windows Security didn't answer yet - Dranoto will check again shortly.";
            RetryAvAsync();
        }
        else if (def.IsDefender && !def.RealTimeProtectionEnabled) { AvState.Text = "OFF"; AvState.Foreground = Ui.Brush("Bad"); AvDetail.Text = "Real-time protection is off - click to repair (Dranoto also tries automatically)."; }
        else if (!def.IsDefender) { AvState.Text = def.RealTimeProtectionEnabled ? "Protected" : "OFF"; AvState.Foreground = Ui.Brush(def.RealTimeProtectionEnabled ? "Good" : "Bad"); AvDetail.Text = $"By {def.Provider}" + (def.UpToDate ? " · up to date" : " · definitions out of date") + (def.Provider.Contains("AVG", StringComparison.OrdinalIgnoreCase) || def.Provider.Contains("Avast", StringComparison.OrdinalIgnoreCase) ? " · finish uninstalling it and restart so Dranoto + Defender take over" : ""); }
        else
        {
            var realTimeOn = def.RealTimeProtectionEnabled;
            // With Defender real-time protection on the card says "Protected". When it is off, a
            // running mode containing "Passive" shows "Passive"; anything else shows "OFF".
            AvState.Text = realTimeOn ? "Protected" : (def.AMRunningMode?.Contains("Passive") ?? false) ? "Passive" : "OFF";
            AvState.Foreground = Ui.Brush(!realTimeOn ? "Bad" : def.DefinitionsDue ? "Warn" : "Good");
            // Protection on but definitions due overrides the text with "Update due"; the colour
            // was already set to Warn above.
            if (realTimeOn && def.DefinitionsDue) AvState.Text = "Update due";
            // A quick-scan age of 1000 days or less is shown as a real age (0 is "today", 3 is "3d
            // ago"); larger values show "never".
            AvDetail.Text = "Definitions " + def.DefinitionsText + " · last scan " + (def.QuickScanAge <= 1000 ? (def.QuickScanAge == 0 ? "today" : $"{def.QuickScanAge}d ago") : "never");
        }
        // True only when there is at least one profile and every profile is enabled. It also feeds
        // protectedOk below.
        var firewallOn = fwProfiles.Count > 0 && fwProfiles.All(p => p.Enabled);
        // With no profiles the text is "Unknown", but firewallOn is false, so it is still coloured
        // Bad.
        FwState.Text = fwProfiles.Count == 0 ? "Unknown" : firewallOn ? "Active" : "Partly off";
        FwState.Foreground = Ui.Brush(firewallOn ? "Good" : "Bad");
        FwDetail.Text = string.Join(" · ", fwProfiles.Select(p => $"{p.Name} {(p.Enabled ? "on" : "OFF")}"));

        if (_scanning == 1)
        {
            Headline.Text = "Smart Scan running…";
            Headline.Foreground = Ui.Brush("Accent");
            Subline.Text = "Checking security, junk, registry, startup and updates. You can keep working.";
        }
        else if (ScheduledScanAt is { } at)
        {
            // Minutes until the scheduled scan, rounded up and at least 1. A scan due in 90
            // seconds shows 2 minutes, and one already overdue shows 1.
            var mins = Math.Max(1, (int)Math.Ceiling((at - DateTime.Now).TotalMinutes));
            Headline.Text = "Smart Scan starts shortly";
            Headline.Foreground = Ui.Brush("Accent");
            Subline.Text = $"Dranoto will check and tune your PC automatically in about {mins} minute{(mins == 1 ? "" : "s")}, once Windows has finished loading.";
        }
        else
        {
            // First run / it's been a while -> scan automatically (quietly, in the background).
            var due = !_autoScanned && !((History.Last("SmartScan") is { } lastScan) && (DateTime.Now - lastScan.When) <= TimeSpan.FromHours(24));
            // The flag is set even when Dranoto is paused, so a paused start doesn't trigger a
            // scan on every later showing.
            if (due) _autoScanned = true;
            if (due && !Dranoto.Core.Util.DranotoPause.Active) await RunAutoScanAsync();
            else if (_findings.Count == 0)
            {
                // An unknown antivirus status (null) is not held against protection, but the
                // firewall must be fully on.
                var protectedOk = (def == null || def.RealTimeProtectionEnabled) && firewallOn;
                var lastSnap = PcStats.Compare().last; var found = lastSnap?.Issues.Count ?? 0;
                // Counts the issues from the last recorded snapshot, because _findings is empty in
                // this branch.
                Headline.Text = protectedOk ? (found > 0 ? $"Protected · {found} thing(s) to tidy up" : "You're protected") : "Protection needs attention";
                Headline.Foreground = Ui.Brush(!protectedOk ? "Warn" : found > 0 ? "Accent" : "Good");
                Subline.Text = protectedOk
                    ? (lastSnap != null ? $"Last automatic check {lastSnap.When:ddd HH:mm} · health score {lastSnap.Score}. Dranoto checks again by itself when your PC is quiet." : "Smart Scan runs automatically - no need to click anything.")
                    : (def?.RealTimeProtectionEnabled == false ? "Real-time antivirus is off. Open Antivirus to turn it back on." : "Part of the firewall is off. Open Firewall to turn it back on.");
            }
        }
    }

    /// <summary>
    /// Tries up to six times, 20 seconds apart (about two minutes in all). The first status that
    /// comes back updates the card and ends the loop.
    /// </summary>
    private async Task RetryAvAsync()
    {
        // If a retry loop is already running, this call returns at once.
        if (Interlocked.Exchange(ref _avRetry, 1) == 1) return;
        try
        {
            // The UI refreshes while the page is open, so one early "checking" doesn't stick forever.
            for (var i = 0; i < 6; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(20));   // the antivirus settles after uninstalling another one
                var d = await _av.GetStatusAsync();
                // Still no answer: wait and try again.
                if (d is null) continue;
                var on = d.RealTimeProtectionEnabled;
                AvState.Text = on ? "Protected" : "OFF";
                AvState.Foreground = Ui.Brush(on ? "Good" : "Bad");
                AvDetail.Text = d.IsDefender ? "Definitions " + d.DefinitionsText : "By " + d.Provider;
                return;
            }
            // All six attempts came back empty.
            AvState.Text = "Unknown"; AvDetail.Text = "Windows Security isn't responding. A restart usually fixes this (often after uninstalling another antivirus).";
        }
        finally { Interlocked.Exchange(ref _avRetry, 0); }
    }

    private void Scam_Click(object sender, RoutedEventArgs e) => Ui.Main.Navigate("ScamCheck");
    private void AiShield_Click(object sender, RoutedEventArgs e) => Ui.Main.Navigate("AiShield");
    private void SecTest_Click(object sender, RoutedEventArgs e) => Ui.Main.Navigate("SecurityTest");
    private void Turbo_Click(object sender, RoutedEventArgs e) => Ui.Main.Navigate("Performance");

    private void Tile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each tile's Tag holds the name of the page to open.
        if ((sender as System.Windows.FrameworkElement)?.Tag is string tag) Ui.Main.Navigate(tag);
    }

    // ---- Smart Scan ----
    private async void Smart_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same guard as RunAutoScanAsync, so a click during an automatic scan does
        // nothing. Unlike that method, it leaves ScanRunning unchanged and runs with auto: false.
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
        try { await Ui.RunAsync(sender, () => SmartScanAsync(auto: false), "Scanning…"); }
        finally { Interlocked.Exchange(ref _scanning, 0); }
    }

    private async Task SmartScanAsync(bool auto)
    {
        // The progress area stays visible for the whole scan, including any auto-resolve, and the
        // finally block hides it.
        SmartProgress.Visibility = Visibility.Visible;
        try
        {
            // The full measure includes the Windows and app update searches.
            var snap = await MeasureAsync(includeUpdates: true);
            PcStats.Record(snap);
            SetScore(snap.Score, snap.Protection);
            ShowFindings();
            // The count excludes ignored findings, because MeasureAsync has already filtered them
            // out.
            History.Add("SmartScan", $"Smart Scan: {_findings.Count} issue(s), score {snap.Score}");

            // Only findings marked Auto are fixed without a click. Drive repair, Tamper Protection
            // and in-use junk are left for the user.
            var fixable = _findings.Where(f => f.Fix != null && f.Auto).ToList();
            var tamper = _findings.FirstOrDefault(f => !f.Auto && f.Title.StartsWith("Tamper"));
            var settings = AppSettings.Load();
            // The Tamper Protection notice appears only on automatic scans and at most once every
            // seven days; the time is saved before notifying.
            if (tamper != null && auto && DateTime.Now - settings.LastTamperNotice > TimeSpan.FromDays(7))
            {
                settings.LastTamperNotice = DateTime.Now;
                settings.Save();
                Ui.Main.Notify("Turn on Tamper Protection", "Windows only lets you switch this on (so malware can't). It takes one click.", NotifyKind.Warning, "Open", () => ShellLauncher.Open("windowsdefender://threatsettings"));
            }
            // Settings are loaded again here. A pause stops automatic fixes even though the scan
            // itself ran.
            if (fixable.Count > 0 && AppSettings.Load().AutoResolve && !Dranoto.Core.Util.DranotoPause.Active)
            {
                await ResolveAsync(fixable);
                // Measures again without searching for updates. Passing snap carries the update
                // counts over, or zeroes them when an update fix just ran.
                var after = await MeasureAsync(includeUpdates: false, prev: snap);
                PcStats.Record(after);
                SetScore(after.Score, after.Protection);
                ShowFindings();
                History.Add("SmartScan", $"Auto-resolved {fixable.Count} issue(s): score {snap.Score} → {after.Score}");
                // The success notice appears only when the health score actually rose.
                if (after.Score > snap.Score)
                    Ui.Main.Notify("Your PC is in better shape", $"Dranoto fixed {fixable.Count} issue(s) automatically. Health score {snap.Score} → {after.Score}.", NotifyKind.Success, "See stats", () => { Ui.Main.ShowFromTrayPublic(); Ui.Main.Navigate("Dashboard"); });
            }
            ShowStats();
        }
        finally
        {
            // Runs even when the scan throws, so the progress bar and status never stay stuck.
            SmartProgress.Visibility = Visibility.Collapsed;
            SmartStatus.Text = "";
            Activity.ItemsSource = History.Load().Take(12).ToList();
        }
    }

    // ---- fix actions ----
    /// <summary>Fix one issue with a single click, update the results, and check the score changed.</summary>
    private async void FixOne_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is the row's Finding; placeholder rows and findings without a fix are ignored.
        var f = (sender as FrameworkElement)?.Tag as Finding;
        if (f == null || f.Fix == null) return;
        await Ui.RunAsync(sender, async () =>
        {
            // When no snapshot exists yet, prev is null and MeasureAsync leaves both update counts
            // at their default.
            var before = PcStats.Compare().last;   // compare against the last results on record
            await ResolveAsync(new List<Finding> { f });
            var after = await MeasureAsync(includeUpdates: false, prev: before);   // recount WITHOUT re-scanning everything
            PcStats.Record(after);
            SetScore(after.Score, after.Protection);
            ShowFindings();
            ShowStats();
            await OnShownAsync();   // refresh the protection / drive / RAM cards
        }, "Fixing…");
    }

    private async void FixAll_Click(object sender, RoutedEventArgs e)
    {
        // Unlike auto-resolve, this takes every finding with a fix, including non-Auto ones such
        // as drive repair and Tamper Protection, so it may show prompts or open settings.
        var fixable = _findings.Where(f => f.Fix != null).ToList();
        if (fixable.Count == 0) return;
        await Ui.RunAsync(sender, async () =>
        {
            var before = PcStats.Compare().last;
            await ResolveAsync(fixable);
            var after = await MeasureAsync(includeUpdates: false, prev: before);
            PcStats.Record(after);
            SetScore(after.Score, after.Protection);
            ShowFindings();
            ShowStats();
            await OnShownAsync();   // refresh the protection / drive / RAM cards
        }, "Fixing…");
    }

    /// <summary>Update the dashboard's score when another page learns a new one, so it never shows a stale number.</summary>
    public void RefreshScore(int score) { if (_scanning == 0) SetScore(score); }

    // ---- measuring ----
    private async Task<HealthSnapshot> MeasureAsync(bool includeUpdates, HealthSnapshot? prev = null)
    {
        // Replaces the list at the start, so earlier findings, including the drive-full one added
        // by OnShownAsync, are dropped. Each step below appends to the new list.
        _findings = new();
        var snap = new HealthSnapshot();

        SmartStatus.Text = "Checking protection…";
        // These two run one after the other here; the audit needs both results.
        var def = await _av.GetStatusAsync();
        var fw = await _fw.GetProfilesAsync();

        SmartStatus.Text = "Running security check…";
        var audit = await new SecurityAudit().RunAsync(def, fw);
        // Only Warning and Critical results become findings.
        foreach (var a in audit.Where(a => a.Severity is Severity.Warning or Severity.Critical))
        {
            // Tamper Protection gets its own finding with Auto false and a fix that opens the
            // Windows Security settings page, not the audit's own fix.
            if (a.Title.StartsWith("Tamper protection", StringComparison.OrdinalIgnoreCase))
                // It's a setting WINDOWS owns - a program can't and shouldn't be able to switch it on.
                _findings.Add(new Finding(a.Icon, Ui.For(a.Severity), a.Title, "Windows only lets you switch this on yourself (so malware can't). Click Resolve to open the switch: Virus & threat protection settings → Tamper Protection → On.", "Security", () => { ShellLauncher.Open("windowsdefender://threatsettings"); return Task.CompletedTask; }, Auto: false));
            else
                _findings.Add(new Finding(a.Icon, Ui.For(a.Severity), a.Title, a.Detail, "Security", a.Fix == null ? null : async () => await a.Fix()));
        }
        // Every finding so far came from the audit, so this is the security count.
        snap.SecurityIssues = _findings.Count;

        SmartStatus.Text = "Looking for junk files…";
        var clean = new CleanupService();
        await clean.AnalyzeAsync();
        // Only selected categories count, matching what CleanAsync would remove.
        var junk = clean.Categories.Where(c => c.Selected).Sum(c => c.FoundBytes);
        snap.JunkBytes = junk;
        // Count junk as an issue only if it wasn't just locked by a running app (handled separately below).
        if (junk - _junkInUse > 200 * 1024 * 1024)
            _findings.Add(new Finding("!", Ui.Brush("Warn"), Fmt.Bytes(junk) + " of junk files", "Temp files, caches and leftovers that can be safely removed.", "Cleanup", async () =>
            {
                SmartStatus.Text = "Cleaning junk files…";
                // The closure reuses the analysed service, so it cleans exactly what this scan
                // counted.
                var (freed, _, skipped) = await clean.CleanAsync(new Progress<string>(m => SmartStatus.Text = m));
                // Recount: some files may have been locked (e.g. browser cache in use).
                await clean.AnalyzeAsync();
                // The recount becomes the new in-use amount for the next measure.
                _junkInUse = clean.Categories.Where(c => c.Selected).Sum(c => c.FoundBytes);
                History.Add("Cleanup", "Smart Scan cleaned " + Fmt.Bytes(freed) + (skipped > 0 ? $" ({skipped} file(s) in use were skipped - close browsers/apps and they'll go next time)" : ""));
            }));
        else if (junk > 200 * 1024 * 1024)
            _findings.Add(new Finding("i", Ui.Brush("Muted"), Fmt.Bytes(junk) + " of junk is in use", "Open programs (often browsers) are using these files. Click Clean up to close them and clean now, or Dranoto cleans them automatically when the PC is quiet.", "Cleanup", CleanInUseAsync, Auto: false));

        SmartStatus.Text = "Checking the registry…";
        try
        {
            // A registry scan failure is logged as a warning and the other checks go on.
            var reg = await RegistryCleaner.ScanAsync();
            snap.RegistryIssues = reg.Count;
            // One entry reads "entry", any other count "entries".
            if (reg.Count > 0) _findings.Add(new Finding("!", Ui.Brush("Warn"), $"{reg.Count} broken registry entr{(reg.Count == 1 ? "y" : "ies")}", "Leftovers from uninstalled apps. Backed up before removal and can be restored from Auto Care.", "Registry", async () => await RegistryCleaner.CleanAsync(reg)));
        }
        catch (Exception ex) { Log.Warn("Registry scan: " + ex.Message); }

        SmartStatus.Text = "Checking startup apps…";
        // Only startup items that are currently enabled are counted.
        var startup = await Task.Run(() => new StartupManager().GetItems().Where(i => i.Enabled).ToList());
        snap.StartupApps = startup.Count;
        string[] safeToDelay = { "Spotify", "Discord", "Steam", "EpicGamesLauncher", "Epic Games", "Skype", "Zoom", "iTunesHelper", "Adobe Creative Cloud", "AdobeGCInvoker", "CCleaner", "uTorrent", "BitTorrent", "Opera Browser Assistant", "Microsoft Edge Update", "GoogleUpdate", "Teams", "Cortana", "Battle.net", "EADM", "Origin", "Ubisoft", "GOG Galaxy", "Dropbox Update", "WhatsApp", "Telegram" };
        // An item matches when its name or command contains any listed name, ignoring case.
        var delay = startup.Where(i => safeToDelay.Any(n => i.Name.Contains(n, StringComparison.OrdinalIgnoreCase) || i.Command.Contains(n, StringComparison.OrdinalIgnoreCase))).ToList();
        if (delay.Count > 0)
            _findings.Add(new Finding("!", Ui.Brush("Warn"), delay.Count + " app(s) slow down start-up", string.Join(", ", delay.Take(5).Select(i => i.Name)) + " - they'll still open whenever you launch them.", "Performance", () =>
            {
                var sm = new StartupManager();
                // Each item is disabled separately; one that fails doesn't stop the rest.
                foreach (var i in delay) { try { sm.SetEnabled(i, false); } catch { } }
                History.Add("Startup", "Smart Scan: stopped " + string.Join(", ", delay.Select(i => i.Name)) + " launching at start-up");
                return Task.CompletedTask;
            }));
        else if (startup.Count > 12)
            _findings.Add(new Finding("!", Ui.Brush("Warn"), $"{startup.Count} apps launch at startup", "Review them on the Startup page - disabling ones you don't need makes boot faster.", "Performance", null));

        // Hard-drive warnings - SMART/reallocated sectors, NTFS corruption, a dirty disk still needing its check.
        SmartStatus.Text = "Checking drive health and start-up time…";
        // Disk checks hit WMI and can fail when a drive is slow or failing.
        // They're a nice-to-have, so a failure here must not abort the whole scan.
        try
        {
            foreach (var d in (await PcHealth.DisksAsync()).Where(d => d.Warning))
            {
                var disk = d;
                var label = disk.Label;
                // A failing drive is coloured Bad, a merely suspicious one Warn. The fix is
                // BackupAndRepairAsync, and Auto is false, so it runs only when clicked.
                _findings.Add(new Finding("!", Ui.Brush(disk.Failing ? "Bad" : "Warn"), disk.Failing ? $"Drive may be failing: {label}" : $"Drive to keep an eye on: {label}", disk.Summary + ". " + disk.Advice, "Drives", () => BackupAndRepairAsync(disk), Auto: false));
            }

            // A missing boot time is stored as 0, which the metrics table shows as "-".
            snap.BootSeconds = (await PcHealth.LastBootSecondsAsync()) ?? 0;

            // Windows reporting devices as faulty - a network adapter it thinks is missing, a chipset driver
            // that didn't start. These are the ones where the wifi card or an audio chip has gone quiet.
            var bad = await PcHealth.ProblemDevicesAsync();
            // The finding lists up to four device labels.
            if (bad.Count > 0)
            {
                _findings.Add(new Finding("!", Ui.Brush("Warn"), $"{bad.Count} device(s) not working properly", string.Join(", ", bad.Take(4).Select(b => b.Label)) + ". Dranoto restarts them, re-detects hardware and fetches working drivers.", "Devices", async () =>
                {
                    // left holds the devices that are still faulty after the repair.
                    var (_, left) = await PcHealth.RepairDevicesAsync(bad, new Progress<string>(m => SmartStatus.Text = m));
                    // When devices are still faulty, the Intel notice is shown only if Intel's
                    // assistant is installed; otherwise a general notice is shown.
                    if (left.Count > 0 && PcHealth.IntelAssistantInstalled)
                        Ui.Main.Notify("Intel drivers needed", "Dranoto installed Intel Driver & Support Assistant. Open it to install Intel's latest chipset, Management Engine and graphics drivers, then restart.", NotifyKind.Warning, "Open Intel DSA", () => ShellLauncher.Open(PcHealth.IntelDriversPage), sticky: true);
                    else if (left.Count > 0)
                        Ui.Main.Notify($"{left.Count} device(s) still need attention", string.Join(", ", left.Take(3)) + ". A restart often finishes the repair; if not, the device may need its maker's driver or be faulty.", NotifyKind.Warning, sticky: true);
                }));
            }
        }
        catch (Exception ex) { Log.Warn("Health check: " + ex.Message); }

        // Free disk space.
        var sys = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith(Path.GetPathRoot(Environment.SystemDirectory)!, StringComparison.OrdinalIgnoreCase));
        // With no matching system drive, the free space is recorded as 0.
        snap.FreeDisk = sys?.AvailableFreeSpace ?? 0;

        // Memory in use, for the before/after comparison.
        try { var monitor = await Ui.Monitor.Value; var s = await Task.Run(() => monitor.Sample()); snap.RamPercent = Math.Round(s.MemPercent, 0); } catch { }
        // Spam counts come from Mail Shield's running total.
        snap.SpamBlocked = MailShield.BlockedCount;

        if (includeUpdates)
        {
            SmartStatus.Text = "Checking for updates…";
            var upd = new UpdateService();
            var wu = await upd.SearchWindowsUpdatesAsync();
            snap.WindowsUpdates = wu.Count;
            UpdState.Text = wu.Count == 0 ? "Up to date" : $"{wu.Count} available";
            UpdState.Foreground = Ui.Brush(wu.Count == 0 ? "Good" : "Warn");
            if (wu.Count > 0)
            {
                // Shown in Bad when any waiting update has a severity set. Each update is listed
                // by KB number, or by title when it has none.
                _findings.Add(new Finding("!", Ui.Brush(wu.Any(u => !string.IsNullOrEmpty(u.Severity)) ? "Bad" : "Warn"), $"{wu.Count} Windows update(s) waiting", string.Join(", ", wu.Take(3).Select(u => u.KB ?? u.Title)), "Updates", async () =>
                {
                    var res = await upd.InstallWindowsUpdatesAsync(wu, new Progress<string>(m => SmartStatus.Text = m), CancellationToken.None);
                    // Only a successful install lets the next measure report zero Windows updates.
                    if (res.Ok) _winFixed = true;
                }));
            }
            var apps = await upd.SearchAppUpdatesAsync();
            snap.AppUpdates = apps.Count;
            UpdDetail.Text = $"{wu.Count} Windows · {apps.Count} app updates";
            if (apps.Count > 0)
            {
                _findings.Add(new Finding("!", Ui.Brush("Warn"), $"{apps.Count} outdated app(s)", string.Join(", ", apps.Take(4).Select(a => a.Name)), "Updates", async () =>
                {
                    await upd.InstallAppUpdatesAsync(apps, new Progress<string>(), CancellationToken.None);
                    // The flag is set once the install call returns, whatever it installed.
                    _appsFixed = true;
                }));
            }
        }
        else if (prev != null)
        {
            // Without a search, update counts come from prev unless a fix ran since then. With no
            // prev, both stay at their default.
            snap.WindowsUpdates = _winFixed ? 0 : prev.WindowsUpdates;
            snap.AppUpdates = _appsFixed ? 0 : prev.AppUpdates;
            // Only the Windows updates finding is recreated, with no fix action; outdated apps are
            // counted but not listed.
            if (snap.WindowsUpdates > 0) _findings.Add(new Finding("!", Ui.Brush("Warn"), $"{snap.WindowsUpdates} Windows update(s) waiting", "Auto Care installs these when your PC is idle.", "Updates", null));
            UpdDetail.Text = $"{snap.WindowsUpdates} Windows · {snap.AppUpdates} app updates";
        }
        // Clears both flags so a later measure goes back to using prev.
        _appsFixed = _winFixed = false;

        // Stored as [Title, Detail, Area], the format OnShownAsync reads back. Ignored findings
        // are still included, because filtering happens below.
        snap.Issues = _findings.Select(f => new[] { f.Title, f.Detail, f.Area }).ToList();
        snap.Protection = Math.Clamp(SecurityAudit.Score(audit), 0, 100);
        // Takes the audit score, less 5 for each non-security finding, with at most 20 taken off.
        // An audit score of 90 with 3 such findings gives 75; with 6 it gives 70. Ignored findings
        // still count.
        snap.Score = Math.Clamp(SecurityAudit.Score(audit) - Math.Min(20, _findings.Count(f => f.Area != "Security") * 5), 0, 100);
        // Splits the ignored findings out only after the snapshot is complete.
        _ignored = _findings.Where(IsIgnored).ToList();
        _findings = _findings.Except(_ignored).ToList();
        return snap;
    }

    private static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        // Under an hour shows minutes, under a day shows hours, and anything older shows days.
        // Ninety minutes gives "1 h ago".
        return d.TotalMinutes < 60 ? $"{(int)d.TotalMinutes} min ago" : d.TotalHours < 24 ? $"{(int)d.TotalHours} h ago" : $"{(int)d.TotalDays} days ago";
    }

    /// <summary>Fix a set of findings by running their fix actions.</summary>
    private async Task ResolveAsync(List<Finding> fixable)
    {
        // Called once before any fix in the batch runs.
        await Ui.SafetyPointAsync("Smart Scan fixes");
        var ok = 0;
        foreach (var f in fixable)
        {
            SmartStatus.Text = "Fixing: " + f.Title;
            // Callers pass only findings with a fix, so Fix is not null. Security fixes are left
            // out of the IssuesResolved total. A failure is logged and the loop moves on.
            try { await f.Fix!(); if (f.Area != "Security") ok++; }
            catch (Exception ex) { Log.Error("Fix failed: " + f.Title, ex); }
        }
        // The totals are updated once with the batch's count, and only when something succeeded.
        if (ok > 0) PcStats.AddTotals(t => t.IssuesResolved += ok);
        SmartStatus.Text = "";
    }

    // ---- before/after comparison ----
    private static readonly Metric[] Metrics =
    {
        new("Health score", s => s.Score, v => $"{v:0}", true),
        new("Security issues", s => s.SecurityIssues, v => $"{v:0}", false),
        new("Junk files", s => s.JunkBytes, v => Fmt.Bytes((long)v), false),
        new("Free disk space", s => s.FreeDisk, v => Fmt.Bytes((long)v), true),
        new("Windows start-up time", s => s.BootSeconds, v => v <= 0 ? "-" : $"{v:0.#} s", false),
        new("Registry problems", s => s.RegistryIssues, v => $"{v:0}", false),
        new("Startup apps", s => s.StartupApps, v => $"{v:0}", false),
        new("Windows updates waiting", s => s.WindowsUpdates, v => $"{v:0}", false),
        new("Outdated apps", s => s.AppUpdates, v => $"{v:0}", false),
        new("Spam senders blocked", s => s.SpamBlocked, v => $"{v:N0}", true),
        new("Memory in use", s => s.RamPercent, v => $"{v:0}%", false),
    };

    private void ShowStats()
    {
        // Compare returns the first snapshot, the previous one and the current one. With no
        // current snapshot the comparison card is left as it was.
        var (baseline, prevSnap, current) = PcStats.Compare();
        if (current != null)
        {
            CompareCard.Visibility = Visibility.Visible;
            var g = CompareGrid;
            // Adds one text cell at the given row and column. Header cells are muted and smaller,
            // and an explicit colour overrides that.
            void Cell(int r, int col, string text, Brush? fg = null, bool bold = false, bool head = false, HorizontalAlignment ha = HorizontalAlignment.Left)
            {
                var t = new TextBlock { Text = text, Margin = new Thickness(0, 6, 8, 6), FontWeight = bold || head ? FontWeights.SemiBold : FontWeights.Normal, HorizontalAlignment = ha };
                if (head) { t.Foreground = Ui.Brush("Muted"); t.FontSize = 11.5; }
                if (fg != null) t.Foreground = fg;
                Grid.SetRow(t, r);
                Grid.SetColumn(t, col);
                g.Children.Add(t);
            }

            // The grid is rebuilt from scratch each time, so repeated calls don't stack rows.
            g.Children.Clear();
            g.RowDefinitions.Clear();
            g.ColumnDefinitions.Clear();
            // Five star columns: the label gets 2.2 shares, the three values 1 each, and the
            // change column 1.3.
            foreach (var w in new[] { 2.2, 1, 1, 1, 1.3 })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition());
            Cell(0, 0, "", head: true);
            Cell(0, 1, baseline != null ? $"FIRST CHECK\n{baseline.When:dd MMM}" : "", head: true, ha: HorizontalAlignment.Right);
            Cell(0, 2, prevSnap != null ? $"PREVIOUS\n{prevSnap.When:dd MMM HH:mm}" : "", head: true, ha: HorizontalAlignment.Right);
            Cell(0, 3, $"NOW\n{current.When:dd MMM HH:mm}", head: true, ha: HorizontalAlignment.Right);
            Cell(0, 4, "CHANGE", head: true, ha: HorizontalAlignment.Right);

            int row = 1, better = 0;
            foreach (var m in Metrics)
            {
                g.RowDefinitions.Add(new RowDefinition());
                var line = new Border { BorderBrush = Ui.Brush("Border"), BorderThickness = new Thickness(0, 1, 0, 0) };
                Grid.SetRow(line, row);
                Grid.SetColumnSpan(line, 5);
                g.Children.Add(line);
                Cell(row, 0, m.Name);
                if (baseline != null) Cell(row, 1, m.Show(m.Get(baseline)), Ui.Brush("Muted"), ha: HorizontalAlignment.Right);
                if (prevSnap != null) Cell(row, 2, m.Show(m.Get(prevSnap)), Ui.Brush("Muted"), ha: HorizontalAlignment.Right);
                Cell(row, 3, m.Show(m.Get(current)), bold: true, ha: HorizontalAlignment.Right);
                // Change is measured against the first check when there is one, otherwise against
                // the previous one.
                var from = baseline ?? prevSnap;
                // With a single snapshot, from is current, so no change cell is drawn.
                if (from != null && from != current)
                {
                    var diff = m.Get(current) - m.Get(from);
                    var improved = m.HigherIsBetter ? diff > 0 : diff < 0;
                    // Differences under half a unit count as no change. For example, RAM at 41.6
                    // now against 41.4 before shows a dash.
                    if (Math.Abs(diff) < 0.5)
                        Cell(row, 4, "–", Ui.Brush("Muted"), ha: HorizontalAlignment.Right);
                    else
                    {
                        if (improved) better++;
                        // Byte metrics show a size, memory shows percentage points, and all other
                        // metrics show a whole number.
                        var amount = m.Name is "Junk files" or "Free disk space" ? Fmt.Bytes((long)Math.Abs(diff))
                            : m.Name == "Memory in use" ? $"{Math.Abs(diff):0} pts" : $"{Math.Abs(diff):N0}";
                        // Improvements get "▲ better"; anything worse gets only "▼". For junk that
                        // fell from 2 GB to 500 MB the difference is negative and lower is better,
                        // so the row counts as better.
                        Cell(row, 4, (improved ? "▲ better " : "▼ ") + amount, Ui.Brush(improved ? "Good" : "Warn"), bold: true, ha: HorizontalAlignment.Right);
                    }
                }
                row++;
            }
            // better counts the metrics that improved since the first check, out of all eleven.
            CompareNote.Text = baseline != null && baseline != current
                ? $"{better} of {Metrics.Length} measures better than your first check"
                : "Your first check - improvements will show here.";
        }

        var totals = PcStats.Totals();

        // Lifetime totals - hero + everything Dranoto has done, since the counter was introduced.
        var rows = new[] {
            ("Junk cleaned",                Fmt.Bytes(totals.JunkFreed)),
            ("Threats dealt with",          totals.ThreatsRemoved.ToString("N0")),
            ("Virus scans",                 totals.VirusScans.ToString("N0")),
            ("Security fixes",              totals.SecurityFixed.ToString("N0")),
            ("Issues resolved",             totals.IssuesResolved.ToString("N0")),
            ("Apps updated",                totals.AppsUpdated.ToString("N0")),
            ("Windows updates",             totals.WindowsUpdates.ToString("N0")),
            ("Drivers updated",             totals.DriverUpdates.ToString("N0")),
            ("Registry entries fixed",      totals.RegistryFixed.ToString("N0")),
            ("Spammers learned",            totals.SpammersLearned.ToString("N0")),
            ("Start-up apps delayed",       totals.StartupAppsDelayed.ToString("N0")),
            ("Drives optimised",            totals.DrivesOptimised.ToString("N0")),
            ("Drive repairs",               totals.DrivesRepaired.ToString("N0")),
            ("Devices repaired",            totals.DevicesRepaired.ToString("N0")),
            ("Unused programs removed",     totals.ProgramsRemoved.ToString("N0")),
            ("Space balanced",              Fmt.Bytes(totals.SpaceMoved)),
            ("Antivirus updates",           totals.DefinitionUpdates.ToString("N0")),
            ("Memory freed",                Fmt.Bytes(totals.MemoryFreed)),
            ("Turbo sessions",              totals.TurboSessions.ToString("N0")),
            ("Scam checks",                 totals.ScamChecks.ToString("N0")),
            ("Auto Care runs",              totals.AutoCareRuns.ToString("N0")),
        };
        TotalsGrid.Children.Clear();
        // The first four totals are always shown. The others appear only when their formatted
        // value is neither "0" nor "0 B".
        foreach (var (label, value) in rows.Where((x, i) => i < 4 || (x.Item2 is not "0" and not "0 B")))
        {
            var p = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 4, 12, 10) };
            p.Children.Add(new System.Windows.Controls.TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Accent") });
            p.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Foreground = Ui.Brush("Muted"), FontSize = 12 });
            TotalsGrid.Children.Add(p);
        }

        // Threat summary - what Dranoto blocked for you (the local Threat Vault).
        var attackSummary = new (string Label, int Value, string Tip)[]
        {
            ("Viruses stopped",
             totals.VirusesStopped,
             "Malware Microsoft Defender detected and blocked"),
            ("Network attacks blocked",
             totals.NetworkAttacksBlocked,
             "Unwanted incoming connections the firewall dropped (port scans, probes)"),
            ("Dangerous websites blocked",
             totals.WebThreatsBlocked,
             "Phishing, scam and malware sites blocked by network protection"),
            ("Ransomware attempts",
             totals.RansomwareBlocked,
             "Untrusted apps stopped from changing your protected folders"),
            ("Exploit & script attacks",
             totals.ExploitsBlocked,
             "Booby-trapped documents, scripts and drivers stopped by attack-surface rules"),
            ("Password guesses refused",
             totals.SignInAttacks,
             "Failed remote/network sign-in attempts"),
            ("ClickFix tricks blocked",
             totals.ClickFixBlocked,
             "Hidden commands copied by fake 'I'm not a robot' pages"),
            ("Spam & scam senders blocked",
             totals.SpammersLearned,
             "Senders Mail Shield learned and blocked in every account"),
        };
        AttacksGrid.Children.Clear();
        foreach (var (label, value, tip) in attackSummary)
        {
            var p = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 4, 12, 10), ToolTip = tip };
            // Non-zero counts are drawn in the accent colour, zeros muted.
            p.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{value:N0}", FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(value > 0 ? "Accent" : "Muted") });
            p.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Foreground = Ui.Brush("Muted"), FontSize = 12 });
            AttacksGrid.Children.Add(p);
        }
        var s = AppSettings.Load();
        // Values are summed as long so a large total can't overflow int. Extra parts are added
        // only when the firewall block list is active and non-empty, when attackers were shared,
        // and when a security test summary exists.
        AttacksTotal.Text = $"{attackSummary.Sum(a => (long)a.Value):N0} in total · since {totals.Since:dd MMM yyyy}" + (s.ThreatVaultBlock && s.ThreatVaultBlocked > 0 ? $" · firewall blocking {s.ThreatVaultBlocked:N0} known attackers" : "")
            + (totals.AttackersShared > 0 ? $" · {totals.AttackersShared:N0} shared with the Threat Vault" : "")
            + (SecurityTest.LastSummary() is { } st ? $" · security test {st.Score}/100" : "");
        AttacksCard.Visibility = Visibility.Visible;

        // Everything Dranoto CONTRIBUTES, across all its cloud features. Fetched quietly in the background.
        _ = ShowNetworkAsync();

        // The lifetime card always shows, even when every total is zero.
        TotalsSince.Text = "since " + totals.Since.ToString("dd MMM yyyy");
        TotalsCard.Visibility = Visibility.Visible;
    }

    // Everything all Dranoto PCs contribute together (network effect), fetched quietly.
    private static Dranoto.Core.Util.NetworkStats.Snapshot? _net;
    private static DateTime _netAt;
    /// <summary>
    /// Fetches the network-wide counts at most once every 30 minutes and otherwise reuses the
    /// cached snapshot.
    /// </summary>
    private async Task ShowNetworkAsync()
    {
        try
        {
            if (_net == null || (DateTime.Now - _netAt) > TimeSpan.FromMinutes(30))
            {
                _net = await Dranoto.Core.Util.NetworkStats.FetchAsync();
                _netAt = DateTime.Now;
            }
            // Nothing is drawn until the fetched snapshot reports at least one protected PC.
            if (_net is not { ProtectedPcs: > 0 } s) return;
            NetText.Inlines.Clear();
            NetText.Inlines.Add(new System.Windows.Documents.Run("Across all Dranoto PCs: ") { FontWeight = FontWeights.SemiBold });
            NetText.Inlines.Add(new System.Windows.Documents.Run($"{s.AttacksBlocked:N0} attacks blocked · {s.VirusesStopped:N0} viruses stopped · {s.ClickFixBlocked:N0} ClickFix tricks · {s.VaultIndicators:N0} known threats in the Threat Vault · {s.ProtectedPcs:N0} PCs in {s.Countries} countries  →"));
            NetBar.Visibility = Visibility.Visible;
        }
        catch { /* offline - the dashboard works anyway */ }
    }

    /// <summary>
    /// Opens the stats page under the SpamBankClient base address in the browser.
    /// </summary>
    private void Net_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Dranoto.Core.Account.AccountService.OpenBrowser(Dranoto.Core.Spam.SpamBankClient.BaseUrl + "/stats");

    private void ShowFindings()
    {
        ResultsCard.Visibility = Visibility.Visible;
        // An empty list shows a single placeholder row whose flags hide both buttons.
        ResultsList.ItemsSource = _findings.Count == 0 ? new List<Finding> { new("✔", Ui.Brush("Good"), "No issues found", "Your PC is in great shape.", "", null, true, true) } : _findings;
        ResultsTitle.Text = _findings.Count == 0 ? "All clear" : $"{_findings.Count} issue(s) found";
        // Resolve all is offered whenever at least one visible finding has a fix, Auto or not.
        FixAllBtn.Visibility = _findings.Any(f => f.Fix != null) ? Visibility.Visible : Visibility.Collapsed;
        // Reflect the scan in the page itself so the user never sees a stale "not checked"/"unknown".
        Headline.Text = _findings.Count == 0 ? "You're protected" : $"{_findings.Count} thing(s) to look at";
        Headline.Foreground = Ui.Brush(_findings.Count == 0 ? "Good" : "Warn");
        Subline.Text = _findings.Count == 0
            ? $"Smart Scan finished {DateTime.Now:HH:mm}."
            : "Fix each issue below, or Resolve all. If something can't be fixed now, choose Ignore for now or Always ignore.";
        // The ignored-count note is shown only when something is hidden.
        IgnoredNote.Visibility = _ignored.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        IgnoredText.Text = $"{_ignored.Count} ignored issue(s) hidden. ";
    }

    private void SetScore(int? score, int protection = -1)
    {
        // The tray is told only about a known score; null leaves it unchanged.
        if (score is int sv) Ui.Main.SetTrayProtection(sv);
        ScoreText.Text = score?.ToString() ?? "--";
        // The dash length is the score's fraction of 2π × 5.5 (WPF dash lengths are multiples of
        // StrokeThickness). A score of 85 gives about 29.4. The 1000 gap keeps the dash from
        // repeating around the ring.
        var pct = (score ?? 0) / 100.0 * (2 * Math.PI * 5.5);
        Ring.StrokeDashArray = new DoubleCollection { pct, 1000 };
        // 85 and up is Good, 60 to 84 is Warn, no score is Accent, and anything lower is Bad.
        Ring.Stroke = Ui.Brush(score is >= 85 ? "Good" : score is >= 60 ? "Warn" : score is null ? "Accent" : "Bad");
    }
}
