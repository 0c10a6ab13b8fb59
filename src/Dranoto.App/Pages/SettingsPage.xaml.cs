/*
 * Binds the settings page's switches and text boxes to an AppSettings instance and keeps Windows
 * scheduled tasks in step with it. OnShownAsync reloads the settings and fills the controls under
 * the _loading flag. Changed validates the scan time, copies every control back, saves, and then
 * updates the startup entry and the daily tasks only for what changed. EnsureDefaultsAsync does
 * the first-launch registration once, guarded by a marker file. The other handlers open the logs
 * folder, System Restore and support pages, run the update check, or exit.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class SettingsPage : UserControl, IPage
{
    /// <summary>
    /// Path of the running executable, registered as the program for the startup entry and the
    /// daily tasks.
    /// </summary>
    private static string Exe => Environment.ProcessPath!;
    private AppSettings _s = AppSettings.Load();
    /// <summary>
    /// While this is true, Changed ignores events raised as the controls are filled from settings.
    /// </summary>
    private bool _loading;

    public SettingsPage() => InitializeComponent();

    public Task OnShownAsync()
    {
        _loading = true;
        // Reloads on every show, so values saved elsewhere appear here.
        _s = AppSettings.Load();
        StartWin.IsChecked = _s.StartWithWindows;
        Tray.IsChecked = _s.MinimizeToTray;
        Alerts.IsChecked = _s.ShowNewConnectionAlerts;
        NotifyAllSw.IsChecked = _s.NotifyAll;
        ErrorsSw.IsChecked = _s.SendErrorReports;
        TvBlockSw.IsChecked = _s.ThreatVaultBlock;
        TvShareSw.IsChecked = _s.ShareAttackers;
        StatsSw.IsChecked = _s.ShareStats;
        AutoUpd.IsChecked = _s.AutoUpdateApp;
        Restore.IsChecked = _s.CreateRestorePointBeforeChanges;
        SchedScan.IsChecked = _s.ScheduledQuickScan;
        ScanTime.Text = _s.ScheduledScanTime;
        SchedClean.IsChecked = _s.ScheduledCleanup;
        AutoDnd.IsChecked = _s.AutoDndFullScreen;
        AutoTb.IsChecked = _s.AutoUpdateThunderbirdFilter;
        ServerUrl.Text = _s.SpamBankUrl;
        About.Text = $"Dranoto {typeof(App).Assembly.GetName().Version?.ToString(3)} · © 2026 Dranoto (Example Software Ltd) · Windows {Environment.OSVersion.Version}\n" +
                     $"Detection engine: Microsoft Defender · Data: {Paths.Data}";
        _loading = false;
        return Task.CompletedTask;
    }

    private async void Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // A bare hour such as "14" is read as 14:00, not as a number of days.
        if (!TimeSpan.TryParse(ScanTime.Text.Contains(':') ? ScanTime.Text : ScanTime.Text + ":00", out var t))
        {
            // An unparsable time reverts the box to the last saved value and returns before any
            // setting is assigned or saved.
            ScanTime.Text = _s.ScheduledScanTime;
            return;
        }
        // These comparisons must run before _s is overwritten. For example, a stored "09:00"
        // against the typed text "9" counts as a schedule change, and the time is then normalised
        // back to "09:00".
        bool startChanged = _s.StartWithWindows != (StartWin.IsChecked == true);
        bool schedChanged = _s.ScheduledQuickScan != (SchedScan.IsChecked == true) ||
                            _s.ScheduledCleanup != (SchedClean.IsChecked == true) ||
                            _s.ScheduledScanTime != ScanTime.Text;
        _s.StartWithWindows = StartWin.IsChecked == true;
        _s.MinimizeToTray = Tray.IsChecked == true;
        _s.ShowNewConnectionAlerts = Alerts.IsChecked == true;
        _s.NotifyAll = NotifyAllSw.IsChecked == true;
        _s.SendErrorReports = ErrorsSw.IsChecked == true;
        bool tv = _s.ThreatVaultBlock;
        _s.ThreatVaultBlock = TvBlockSw.IsChecked == true;
        _s.ShareAttackers = TvShareSw.IsChecked == true;
        _s.ShareStats = StatsSw.IsChecked == true;
        // When the block switch flips, the firewall sync runs on the thread pool after half a
        // second and is not awaited.
        if (tv != _s.ThreatVaultBlock) _ = Task.Run(async () => { await Task.Delay(500); await Dranoto.Core.Security.ThreatVault.SyncFirewallAsync(); });
        _s.AutoUpdateApp = AutoUpd.IsChecked == true;
        _s.CreateRestorePointBeforeChanges = Restore.IsChecked == true;
        _s.ScheduledQuickScan = SchedScan.IsChecked == true;
        // Stores the time as zero-padded hours and minutes, so "14" becomes "14:00".
        _s.ScheduledScanTime = $"{t.Hours:00}:{t.Minutes:00}";
        _s.ScheduledCleanup = SchedClean.IsChecked == true;
        _s.AutoDndFullScreen = AutoDnd.IsChecked == true;
        _s.AutoUpdateThunderbirdFilter = AutoTb.IsChecked == true;
        _s.SpamBankUrl = ServerUrl.Text.Trim();
        // Saving happens before the scheduler calls, so the settings file holds the new values
        // even if those calls fail.
        _s.Save();
        await Ui.RunAsync(null, async () =>
        {
            if (startChanged) await Scheduler.SetStartupAsync(Exe, _s.StartWithWindows);
            if (schedChanged)
            {
                // scans + cleanup run with parameters - each gets its own task
                await Scheduler.SetDailyAsync("Dranoto Quick Scan", Exe, "--quickscan", _s.ScheduledScanTime, _s.ScheduledQuickScan);
                // Cleanup runs 30 minutes after the scan. The hh format keeps only the hours of
                // the day, so 23:45 gives 00:15.
                await Scheduler.SetDailyAsync("Dranoto Cleanup", Exe, "--clean",
                    (t + TimeSpan.FromMinutes(30)).ToString(@"hh\:mm"), _s.ScheduledCleanup);
            }
        });
    }

    /// <summary>One-time init: default settings on first launch.</summary>
    public static async Task EnsureDefaultsAsync()
    {
        // The marker file records that first-launch setup is done.
        var marker = Path.Combine(Paths.UserData, ".initialised");
        if (File.Exists(marker)) return;
        var s = AppSettings.Load();
        s.Save();
        await Scheduler.SetStartupAsync(Exe, s.StartWithWindows);
        await Scheduler.SetDailyAsync("Dranoto Quick Scan", Exe, "--quickscan", s.ScheduledScanTime, s.ScheduledQuickScan);
        // The marker is written last, so if any earlier step throws, setup is retried on the next
        // launch.
        File.WriteAllText(marker, DateTime.Now.ToString("o"));
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
        => await Ui.RunAsync(sender, async () => Ui.Info(await Ui.Main.CheckForUpdateAsync(manual: true)), "Checking…");

    /// <summary>
    /// ArgumentList passes the logs path as a single argument, so spaces in it need no quoting.
    /// </summary>
    private void Logs_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { Paths.Logs } });
    private void Restore_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("rstrui.exe") { UseShellExecute = true });
    private void Support_Click(object sender, RoutedEventArgs e) => ShellLauncher.Open("https://vendor.example/support");
    /// <summary>
    /// The email subject carries the current version to three components.
    /// </summary>
    private void Email_Click(object sender, RoutedEventArgs e) => ShellLauncher.Open("mailto:support@vendor.example?subject=Dranoto%20" + SelfUpdater.Current.ToString(3) + "%20support");
    private void Legal_Click(object sender, RoutedEventArgs e) => ShellLauncher.Open("https://vendor.example/eula");
    private void Exit_Click(object sender, RoutedEventArgs e) => Ui.Main.ExitApp();
}
