/*
 * Runs the Auto Care page. It copies the saved Auto Care switches into check boxes and writes
 * every switch back whenever one is toggled. It shows either the last run report or live progress,
 * and lists the quiet-time scheduler jobs. It also handles the registry cleaner's scan, fix and
 * undo actions. OnShownAsync loads the switches under the _loading guard, refreshes the report and
 * schedule, and subscribes to QuietScheduler.Changed. A 5-second timer and the PollAsync loop keep
 * the schedule and the current-step text moving. The registry scan fills _issues, and the fix
 * action reads from it.
 */
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class AutoCarePage : UserControl, IPage
{
    /// <summary>
    /// Toggle_Click returns early while this is true, so the check-box changes made during loading
    /// are not saved back.
    /// </summary>
    bool _loading;
    /// <summary>
    /// OnShownAsync runs on every show, so this flag makes sure the Changed handler is added only
    /// once.
    /// </summary>
    bool _hooked;
    /// <summary>
    /// Created on the first ShowSchedule call and never replaced, so only one timer ticks.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _stateTimer;
    /// <summary>
    /// Stops a second PollAsync loop from starting when ShowReport runs again during a run.
    /// </summary>
    bool _polling;

    public AutoCarePage() => InitializeComponent();

    public Task OnShownAsync()
    {
        _loading = true;
        var s = AppSettings.Load();
        MasterSw.IsChecked = s.AutoCareEnabled;
        Junk.IsChecked = s.AcJunk;
        Reg.IsChecked = s.AcRegistry;
        Apps.IsChecked = s.AcAppUpdates;
        Win.IsChecked = s.AcWindowsUpdates;
        Drv.IsChecked = s.AcDrivers;
        Disk.IsChecked = s.AcDrives;
        Balance.IsChecked = s.AcBalance;
        Defs.IsChecked = s.AcDefinitions;
        Threat.IsChecked = s.AcThreatScan;
        Sec.IsChecked = s.AcSecurity;
        Mail.IsChecked = s.AcMailShield;
        Tasks.IsEnabled = s.AutoCareEnabled;
        _loading = false;
        ShowReport();
        ShowSchedule();
        if (!_hooked)
        {
            _hooked = true;
            // Queues ShowSchedule on this page's dispatcher, so the controls are updated on the UI
            // thread whatever thread raises Changed.
            QuietScheduler.Changed += () => Dispatcher.BeginInvoke(ShowSchedule);
        }
        return Task.CompletedTask;
    }

    void ShowSchedule()
    {
        // the list is bound once and then refreshed in place
        if (Schedule.ItemsSource is null) Schedule.ItemsSource = QuietScheduler.Jobs;
        foreach (var j in QuietScheduler.Jobs) j.Refresh();

        // keep "next run" countdowns moving between the quiet-sensor updates
        if (_stateTimer is null)
        {
            _stateTimer = new()
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _stateTimer.Tick += OnStateTick;
            _stateTimer.Start();
        }

        // IsQuiet reports through its out value why heavy jobs must wait, and that reason is shown
        // after "Waiting:".
        QuietNow.Text = QuietScheduler.IsQuiet(out var why)
            ? "● PC is quiet - heavy jobs can run now"
            : "● Waiting: " + why;
    }

    void OnStateTick(object? _, EventArgs __)
    {
        // The timer keeps ticking while the page is hidden, and this check skips the refresh work.
        if (!IsVisible) return;
        ShowSchedule();
    }

    void ShowReport()
    {
        var r = AutoCare.LastReport;
        var on = AppSettings.Load().AutoCareEnabled;
        // While a run is active the report is not shown. PollAsync updates the step text and calls
        // ShowReport again once the run ends, which then takes the path below.
        if (AutoCare.Running)
        {
            Summary.Text = "Auto Care is running…";
            RunBtn.IsEnabled = false;
            Busy.Visibility = Visibility.Visible;
            LastRun.Text = AutoCare.CurrentStep;
            _ = PollAsync();
            return;
        }
        Busy.Visibility = Visibility.Collapsed;
        RunBtn.IsEnabled = true;
        if (r is null)
        {
            Summary.Text = on ? "Auto Care will run the next time your PC is idle." : "Auto Care is off.";
            LastRun.Text = "";
            Problems.Text = "";
            return;
        }
        Summary.Text = r.Summary + (r.RestartNeeded ? "  Restart to finish updates." : "");
        // Minutes are truncated: a run from 10:00:00 to 10:47:40 shows "took 47 min".
        LastRun.Text = $"Last run {r.Finished:dd MMM HH:mm} · took {(int)(r.Finished - r.Started).TotalMinutes} min" +
                       (on ? " · next: after 24 h, when idle" : " · automatic runs are off");
        Problems.Text = r.Problems.Count > 0 ? "⚠ " + string.Join(" · ", r.Problems) : "";
    }

    async Task PollAsync()
    {
        // Returns at once if a loop is already running, so the page never runs two loops.
        if (_polling) return;
        _polling = true;
        while (AutoCare.Running)
        {
            LastRun.Text = AutoCare.CurrentStep;
            // Checks for the end of the run every 1.5 seconds.
            await Task.Delay(1500);
        }
        _polling = false;
        ShowReport();
    }

    void Toggle_Click(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        var st = AppSettings.Load();
        st.AutoCareEnabled = MasterSw.IsChecked == true;
        st.AcJunk = Junk.IsChecked == true;
        st.AcRegistry = Reg.IsChecked == true;
        st.AcAppUpdates = Apps.IsChecked == true;
        st.AcWindowsUpdates = Win.IsChecked == true;
        st.AcDrivers = Drv.IsChecked == true;
        st.AcDrives = Disk.IsChecked == true;
        st.AcBalance = Balance.IsChecked == true;
        st.AcDefinitions = Defs.IsChecked == true;
        st.AcThreatScan = Threat.IsChecked == true;
        st.AcSecurity = Sec.IsChecked == true;
        st.AcMailShield = Mail.IsChecked == true;
        // Every switch is saved together from the current check-box states, not just the one
        // clicked.
        st.Save();
        // Turning the master switch off disables the individual task switches without clearing
        // them.
        Tasks.IsEnabled = st.AutoCareEnabled;
        ShowReport();
    }

    async void Run_Click(object s, RoutedEventArgs e)
    {
        LogBox.Clear();
        LogBox.Visibility = Busy.Visibility = Visibility.Visible;
        Summary.Text = "Auto Care is running…";
        // The finally block hides the busy indicator and refreshes the report even when the run
        // throws.
        await Ui.RunAsync(s, async () =>
        {
            try { await Ui.Main.RunAutoCareAsync(Ui.LogTo(LogBox), true); }
            finally { Busy.Visibility = Visibility.Collapsed; ShowReport(); }
        }, "Running…");
    }

    // ---- registry cleaner ---------------------------------------------------

    List<RegistryIssue> _issues = new();

    async void RegScan_Click(object s, RoutedEventArgs e) =>
        await Ui.RunAsync(s, async () =>
        {
            // Replaces the list, so the fix action works on what this scan found and on each row's
            // Selected flag.
            _issues = await RegistryCleaner.ScanAsync();
            RegGrid.ItemsSource = _issues;
            RegStatus.Text = _issues.Count == 0
                ? "✔ No registry problems found."
                : $"{_issues.Count} leftover entr{(_issues.Count == 1 ? "y" : "ies")} found. Untick anything you want to keep, then Fix selected.";
        }, "Scanning…");

    async void RegFix_Click(object s, RoutedEventArgs e)
    {
        // With no row ticked, nothing is cleaned.
        if (!_issues.Any(i => i.Selected)) return;
        await Ui.RunAsync(s, async () =>
        {
            // Only the removed count is used. The rescan that follows shows whatever remains.
            var (removed, _) = await RegistryCleaner.CleanAsync(_issues);
            RegStatus.Text = $"✔ Removed {removed} entr{(removed == 1 ? "y" : "ies")}. A backup was saved - use “Undo last clean” to put them back.";
            _issues = await RegistryCleaner.ScanAsync();
            RegGrid.ItemsSource = _issues;
        }, "Fixing…");
    }

    async void RegRestore_Click(object s, RoutedEventArgs e)
    {
        // Null means no backup exists. Otherwise the file name of the path is shown in the
        // confirmation prompt.
        var b = RegistryCleaner.LatestBackup();
        if (b is null)
        {
            Ui.Info("There's no registry backup to restore yet.");
            return;
        }
        if (!Ui.Confirm("Put back the registry entries removed on " + Path.GetFileName(b) + "?", "Dranoto")) return;
        await Ui.RunAsync(s, async () =>
        {
            var n = await RegistryCleaner.RestoreAsync(b);
            RegStatus.Text = $"Restored {n} backup file(s).";
        });
    }
}
