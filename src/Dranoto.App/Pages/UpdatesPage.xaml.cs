/*
 * Shows the app's own update status and lists Windows and winget updates, then installs the ones
 * the user selects. OnShownAsync starts the self-update status without awaiting it, shows the
 * restart card if a reboot is pending and runs the full search only the first time the page is
 * shown. CheckAsync runs both searches at the same time and stores the results in _wu and _apps.
 * The install handlers install the selected entries from those lists and then search again.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class UpdatesPage : System.Windows.Controls.UserControl, IPage
{
    readonly UpdateService _svc = new();
    List<WinUpdate> _wu = new();
    List<AppUpdate> _apps = new();
    bool _checked;
    bool _qLoading;   // keeps the on/off switch loaded with the saved setting from raising toggles

    public UpdatesPage() { InitializeComponent(); }

    private async Task ShowDranotoAsync(bool check)
    {
        // The flag is raised only while IsChecked is set, so QAuto_Click returns early and the
        // saved setting is not written back.
        _qLoading = true;
        var s = AppSettings.Load();
        QAutoSw.IsChecked = s.AutoUpdateApp;
        _qLoading = false;
        QVersion.Text = $"Version {SelfUpdater.Current.ToString(3)} installed";
        // A missing "Dranoto updates" job shows "-" as the last check time.
        var job = QuietScheduler.Jobs.FirstOrDefault(j => j.Name == "Dranoto updates");
        QStatus.Text = s.AutoUpdateApp
            ? $"Checked every 15 minutes - new versions install themselves when you're not busy. Last check: {job?.LastText ?? "-"}."
            : "Automatic updates are off. Turn them on to always have the latest protection.";
        // When check is false only the text is refreshed, and no request goes to the update
        // server.
        if (!check) return;

        QStatus.Text = "Checking for a new version…";
        try
        {
            // A null result means no newer version was found.
            var v = await SelfUpdater.CheckAsync();
            QStatus.Text = v is null
                ? $"✔ You have the latest version ({SelfUpdater.Current.ToString(3)})."
                : $"Version {v.Version} is available" + (s.AutoUpdateApp ? " - installing it when you're not busy, or click Update now." : ". Click Update now to install.");
            QCheckBtn.Content = v is null ? "Check now" : $"Update to {v.Version} now";
            // A null style puts the button back to its default look.
            QCheckBtn.Style = v is null ? null : (Style)FindResource("Primary");
        }
        catch { QStatus.Text = "Couldn't reach the update server just now."; }
    }

    private void QAuto_Click(object sender, RoutedEventArgs e)
    {
        if (_qLoading) return;
        var s = AppSettings.Load();
        s.AutoUpdateApp = QAutoSw.IsChecked == true;
        s.Save();
        History.Add("Settings", $"Dranoto automatic updates {(s.AutoUpdateApp ? "on" : "off")}");
        // Not awaited, and passes false so the text refreshes without another server check.
        _ = ShowDranotoAsync(false);
    }

    private void QDownload_Click(object sender, RoutedEventArgs e) => ShellLauncher.Open("https://downloads.example/download/Dranoto.exe");

    private async void QCheck_Click(object sender, RoutedEventArgs e)
        => await Ui.RunAsync(sender, async () => { QStatus.Text = await Ui.Main.CheckForUpdateAsync(true); QuietScheduler.MarkRan("Dranoto updates"); }, "Checking…");

    public Task OnShownAsync()
    {
        // Not awaited, so the version check runs alongside the update search.
        _ = ShowDranotoAsync(true);
        RebootCard.Visibility = UpdateService.RebootPending() ? Visibility.Visible : Visibility.Collapsed;
        // _checked stays true after the first search, so later visits keep the earlier results
        // until Check is clicked.
        return _checked ? Task.CompletedTask : CheckAsync();
    }

    async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    Task CheckAsync() => Ui.RunAsync(CheckBtn, async () =>
    {
        // Set before searching, so a failed search is not retried automatically when the page is
        // shown again.
        _checked = true;
        Busy.Visibility = Visibility.Visible;
        try
        {
            LogBox.AppendText("Searching Windows Update…\n");
            // Both searches start before either is awaited, so Windows Update and winget run at
            // the same time.
            var wuTask = _svc.SearchWindowsUpdatesAsync();
            LogBox.AppendText("Checking apps with winget…\n");
            var appTask = _svc.SearchAppUpdatesAsync();
            _wu = await wuTask;
            _apps = await appTask;
            Wu.ItemsSource = _wu;
            Apps.ItemsSource = _apps;
            WuTitle.Text = _wu.Count == 0 ? "Windows & drivers - up to date ✔" : $"Windows & drivers - {_wu.Count} available";
            AppsTitle.Text = _apps.Count == 0 ? "Apps - all up to date ✔" : $"Apps - {_apps.Count} updates available";
            InstallWuBtn.IsEnabled = _wu.Count > 0;
            InstallAppsBtn.IsEnabled = _apps.Count > 0;
            LogBox.AppendText($"Found {_wu.Count} Windows and {_apps.Count} app updates.\n");
        }
        finally { Busy.Visibility = Visibility.Collapsed; }
    }, "Checking…");

    private async void InstallWu_Click(object sender, RoutedEventArgs e)
    {
        // The selected updates are copied before any await, so the install uses the selection made
        // at the moment of the click.
        var sel = _wu.Where(u => u.Selected).ToList();
        if (sel.Count == 0) return;
        await Ui.RunAsync(sender, async () =>
        {
            // A safety point is made before Windows updates, but not before app updates.
            await Ui.SafetyPointAsync("Windows updates");
            Busy.Visibility = Visibility.Visible;
            try
            {
                var r = await _svc.InstallWindowsUpdatesAsync(sel, Ui.LogTo(LogBox));
                // The install output is searched for this marker to decide whether to show the
                // restart card.
                if (r.Output.Contains("REBOOT_REQUIRED")) RebootCard.Visibility = Visibility.Visible;
            }
            finally { Busy.Visibility = Visibility.Collapsed; }
            // Sits outside the finally, so the list is searched again only if the install did not
            // throw.
            await CheckAsync();
        }, "Installing…");
    }

    private async void InstallApps_Click(object sender, RoutedEventArgs e)
    {
        var sel = _apps.Where(a => a.Selected).ToList();
        if (sel.Count == 0) return;
        await Ui.RunAsync(sender, async () =>
        {
            Busy.Visibility = Visibility.Visible;
            try { await _svc.InstallAppUpdatesAsync(sel, Ui.LogTo(LogBox)); }
            finally { Busy.Visibility = Visibility.Collapsed; }
            await CheckAsync();
        }, "Updating…");
    }

    private void Reboot_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm("Restart now? Save your work first.", "Dranoto")) return;
        // The restart starts only after confirmation, with a five-second delay and no console
        // window.
        Process.Start(new ProcessStartInfo("shutdown", "/r /t 5") { CreateNoWindow = true, UseShellExecute = false });
    }
}
