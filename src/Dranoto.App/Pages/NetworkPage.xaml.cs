/*
 * Shows the machine's network connections in a grid, refreshed every three seconds while the page
 * is visible, and lets the user block a program or remote address, end a process, look up an
 * address or flush DNS. Refresh takes a fresh snapshot into _all, updates the three counters, then
 * calls Apply. Apply filters, searches and sorts that cached list into the grid. Filter and search
 * changes call Apply alone, so they reuse the last snapshot instead of querying again. Each action
 * handler works on the grid's current selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dranoto.Core.Performance;
using Dranoto.Core.Security;

namespace Dranoto.App.Pages;

public partial class NetworkPage : UserControl, IPage
{
    private readonly NetworkMonitor _mon = new();
    private readonly FirewallService _fw = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Latest snapshot; Apply reads only this, so a failed refresh leaves the previous list in
    /// place.
    /// </summary>
    private List<Connection> _all = new();

    public NetworkPage()
    {
        InitializeComponent();

        _timer.Tick += (_, _) => Refresh();
        // Ticks stop while the page is hidden and resume when it becomes visible again.
        IsVisibleChanged += (_, _) => { if (IsVisible) _timer.Start(); else _timer.Stop(); };
    }

    public async Task OnShownAsync()
    {
        Refresh();
        _timer.Start();
        // Awaited after the first refresh and timer start, so the grid fills before this lookup
        // finishes; a null result shows "offline".
        PublicIp.Text = await NetworkMonitor.GetPublicIpAsync() ?? "offline";
    }

    private void Refresh()
    {
        // A failing snapshot returns before the counters or grid are touched, so they keep their
        // last values.
        try { _all = _mon.Snapshot(); } catch { return; }

        var external = _all.Where(c => c.State == "Established" && c.IsExternal).ToList();

        ExtCount.Text = external.Count.ToString();
        ListenCount.Text = _all.Count(c => c.IsListening).ToString();
        // Counts distinct process names among external established connections: two browser
        // connections plus one mail connection give 2.
        AppCount.Text = external.Select(c => c.ProcessName).Distinct().Count().ToString();

        Apply();
    }

    private void Apply()
    {
        // Guards against the change handlers running before the grid element exists.
        if (Grid == null)
            return;

        // Index 0 matches the same set ExtCount counts; any index other than 0 or 1, including -1
        // with nothing selected, shows everything.
        IEnumerable<Connection> view = Filter.SelectedIndex switch
        {
            0 => _all.Where(c => c.State == "Established" && c.IsExternal),
            1 => _all.Where(c => c.IsListening),
            _ => _all
        };

        var s = Search.Text.Trim();
        if (s.Length > 0)
        {
            // Only the process name ignores case; the address is a case-sensitive substring and
            // the port must match exactly, so "44" does not match 443.
            view = view.Where(c =>
                c.ProcessName.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                c.RemoteAddress.Contains(s) ||
                c.LocalPort.ToString() == s);
        }

        // Keep whatever's selected so the buttons don't lose track while the
        // list redraws underneath a human considering a Block.
        var selected = (Grid.SelectedItem as Connection)?.Key;

        var list = view.OrderBy(c => c.ProcessName).ThenBy(c => c.RemoteAddress).ToList();
        Grid.ItemsSource = list;

        // Matching by Key keeps the selection on the same connection across refreshes; if it is
        // gone, the selection becomes null.
        if (selected != null)
            Grid.SelectedItem = list.FirstOrDefault(c => c.Key == selected);
    }

    private Connection? Sel() => Grid.SelectedItem as Connection;

    private async void BlockApp_Click(object sender, RoutedEventArgs e)
    {
        var c = Sel();
        // Covers both no selection and a connection whose program path is unknown.
        if (c?.ProcessPath == null)
        {
            Ui.Info("Select a connection whose program path is known.");
            return;
        }
        if (!Ui.Confirm($"Block {c.ProcessName} from the internet?\n{c.ProcessPath}", "Dranoto"))
            return;
        await Ui.RunAsync(sender, () => _fw.BlockProgramAsync(c.ProcessPath));
    }

    private async void BlockIp_Click(object sender, RoutedEventArgs e)
    {
        var c = Sel();
        // Local or listening entries have no meaningful remote address to block.
        if (c == null || !c.IsExternal)
        {
            Ui.Info("Select an internet connection first.");
            return;
        }
        if (!Ui.Confirm($"Block all traffic to and from {c.RemoteAddress}?", "Dranoto"))
            return;
        await Ui.RunAsync(sender, () => _fw.BlockAddressAsync(c.RemoteAddress));
    }

    private void Lookup_Click(object sender, RoutedEventArgs e)
    {
        var c = Sel();
        if (c != null)
            ShellLauncher.Open($"https://ipinfo.io/{c.RemoteAddress}");
    }

    private void Kill_Click(object sender, RoutedEventArgs e)
    {
        var c = Sel();
        if (c == null)
            return;
        if (!Ui.Confirm($"End {c.ProcessName} (PID {c.Pid})? Unsaved work in it will be lost.", "Dranoto"))
            return;
        // The grid only drops the ended process's rows on the next timer tick.
        if (!SystemMonitor.Kill(c.Pid))
            Ui.Info("Windows wouldn't let Dranoto end that process.");
    }

    private async void Flush_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            await NetworkMonitor.FlushDnsAsync();
            Ui.Info("DNS cache flushed.");
        });
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => Apply();
    private void Search_Changed(object sender, TextChangedEventArgs e) => Apply();
}
