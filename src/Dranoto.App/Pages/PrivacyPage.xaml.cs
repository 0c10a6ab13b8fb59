/*
 * Lists privacy tweaks beside a live view of which apps are using the camera or microphone. On
 * show, each tweak's state is refreshed before rows are bound. Device access is re-read on show,
 * on the refresh button, and every five seconds while the page is visible. Toggling one tweak or
 * applying the recommended set rebuilds the rows from the tweaks afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Performance;
using Dranoto.Core.Privacy;

namespace Dranoto.App.Pages;

public partial class PrivacyPage : UserControl, IPage
{
    private readonly List<Tweak> _tweaks = TweakCatalog.Privacy();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public PrivacyPage()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => RefreshAccess();
        // Polling runs only while the page is visible, so a hidden page stops reading device
        // access.
        IsVisibleChanged += (_, _) => { if (IsVisible) _timer.Start(); else _timer.Stop(); };
    }

    public async Task OnShownAsync()
    {
        // A failing tweak is skipped, so the remaining tweaks still refresh and the list still
        // binds.
        foreach (var t in _tweaks) { try { await t.RefreshAsync(); } catch { } }
        Tweaks.ItemsSource = _tweaks.Select(t => new PerformancePage.TweakRow(t)).ToList();
        RefreshAccess();
        _timer.Start();
    }

    private void RefreshAccess()
    {
        var all = DeviceAccessMonitor.Read();
        Access.ItemsSource = all;
        var inUse = all.Where(a => a.InUse).ToList();
        SpyStatus.Text = inUse.Count == 0
            ? "No app is using your camera or microphone right now."
            : "⚠ In use now: " + string.Join(", ", inUse.Select(a => a.App + " (" + a.Device + ")"));
        SpyStatus.Foreground = Ui.Brush(inUse.Count == 0 ? "Good" : "Bad");
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAccess();

    private async void Tweak_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything but a checkbox tagged with a row are ignored.
        if (sender is not CheckBox cb || cb.Tag is not PerformancePage.TweakRow row) return;
        await Ui.RunAsync(null, async () =>
        {
            await row.T.SetAsync(cb.IsChecked == true);
            Tweaks.ItemsSource = _tweaks.Select(t => new PerformancePage.TweakRow(t)).ToList();
        });
    }

    private async void Recommended_Click(object sender, RoutedEventArgs e) => await Ui.RunAsync(sender, async () =>
    {
        // The safety point is taken before any tweak changes.
        await Ui.SafetyPointAsync("privacy settings");
        // Tweaks already applied are left alone.
        foreach (var t in _tweaks.Where(t => t.Recommended && !t.IsApplied)) await t.SetAsync(true);
        Tweaks.ItemsSource = _tweaks.Select(t => new PerformancePage.TweakRow(t)).ToList();
    }, "Applying…");
}
