/*
 * Code-behind for a page that drives two VPN routes: a Cloudflare WARP on/off button and WireGuard
 * tunnels managed through one shared VpnService, plus a secure-DNS switch and a public-IP line.
 * OnShownAsync is the central refresh. Every handler except the DNS switch ends by calling it, so
 * the page re-reads real state instead of assuming what an action did. Long actions run inside
 * Ui.RunAsync with busy text, and WARP status is re-queried at click time rather than taken from
 * the displayed label.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dranoto.Core.Privacy;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class VpnPage : UserControl, IPage
{
    /// <summary>
    /// Single instance shared by all handlers; its tunnel list and Installed flag are re-read on
    /// every refresh.
    /// </summary>
    private readonly VpnService _vpn = new();

    public VpnPage() => InitializeComponent();

    //  ---------------- free Cloudflare WARP ------------------------

    private async Task ShowWarpAsync()
    {
        // The label shows "Connected" when connected, WARP's own status text when installed but
        // disconnected, and "Off" when not installed.
        var s = await CloudflareWarp.StatusAsync();
        WarpState.Text = s.Connected ? "Connected" : s.Installed ? s.Text : "Off";
        WarpState.Foreground = Ui.Brush(s.Connected ? "Good" : "Text");
        WarpBtn.Content = s.Connected ? "Turn off" : "Turn on free VPN";
        WarpBtn.Style = (Style)Application.Current.Resources[s.Connected ? "Danger" : "Primary"];
    }

    /// <summary>
    /// While connected the button is styled Danger and offers "Turn off"; otherwise it is Primary.
    /// </summary>
    private async void Warp_Click(object sender, RoutedEventArgs e)
    {
        WarpBusy.Visibility = Visibility.Visible;
        await Ui.RunAsync(sender, async () =>
        {
            // The toggle branches on live status, so a stale label can't make it connect twice or
            // disconnect by mistake.
            var now = await CloudflareWarp.StatusAsync();
            if (now.Connected)
            {
                await CloudflareWarp.DisconnectAsync();
                WarpMsg.Text = "VPN off.";
            }
            else
            {
                // ConnectAsync runs on a pool thread through Task.Run, so progress messages are
                // marshalled back to the UI thread through Dispatcher.Invoke.
                var p = new Progress<string>(m => Dispatcher.Invoke(() => WarpMsg.Text = m));
                var s = await Task.Run(() => CloudflareWarp.ConnectAsync(p));
                if (s.Connected)
                {
                    WarpMsg.Text = "✔ You're protected by Cloudflare WARP. It reconnects automatically after a restart.";
                    Ui.Main.Notify("Free VPN on", "Your traffic is encrypted through Cloudflare WARP.", NotifyKind.Success);
                }
                else
                {
                    WarpMsg.Text = $"WARP says: {s.Text}. Try again in a moment.";
                }
            }
            // Both refreshes run after either branch, because switching WARP can change the public
            // IP shown further down.
            await ShowWarpAsync();
            await OnShownAsync();
        }, busyText: "Working…");
        WarpBusy.Visibility = Visibility.Collapsed;
    }

    private void WarpTerms_Click(object sender, RoutedEventArgs e)
        => ShellLauncher.Open(CloudflareWarp.TermsUrl);

    public async Task OnShownAsync()
    {
        // Not awaited, so the WARP label updates on its own while the tunnel list and IP check
        // proceed.
        _ = ShowWarpAsync();
        InstallCard.Visibility = _vpn.Installed ? Visibility.Collapsed : Visibility.Visible;

        var tunnels = _vpn.GetTunnels();
        Tunnels.ItemsSource = tunnels.Select(t => new Row(t)).ToList();

        // When several tunnels are up, only the first connected one is named.
        var active = tunnels.FirstOrDefault(t => t.Connected);
        VpnState.Text = active == null ? "Not connected" : $"Protected via {active.Name}";
        VpnState.Foreground = Ui.Brush(active == null ? "Warn" : "Good");
        // Connect needs WireGuard installed and at least one imported tunnel.
        ConnectBtn.IsEnabled = _vpn.Installed && tunnels.Count > 0;
        DisconnectBtn.Visibility = active == null ? Visibility.Collapsed : Visibility.Visible;

        IpLine.Text = "Checking your public IP…";
        var ip = await NetworkMonitor.GetPublicIpAsync();
        // A null IP is treated as offline. The wording depends only on the WireGuard tunnel, not
        // on WARP.
        IpLine.Text = ip == null ? "Offline"
            : active == null ? $"Your IP {ip} is visible to every site you visit."
            : $"Sites now see {ip} instead of your real address.";

        DnsSw.IsChecked = await SecureDns.IsEnabledAsync();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Falls back from the selected row to the first listed row, and prompts for an import only
        // when the list is empty.
        var row = Tunnels.SelectedItem as Row ?? (Tunnels.Items.Count > 0 ? (Row)Tunnels.Items[0]! : null);
        if (row == null) { Ui.Info("Import a server config first."); return; }
        await Ui.RunAsync(sender, async () =>
        {
            var r = await _vpn.ConnectAsync(row.T);
            // Don't say it's connected if it wasn't — show WireGuard's own reason.
            if (!r.Ok) Ui.Info("Couldn't connect:\n" + r.Error + r.Output);
            // The page is refreshed after a fixed 1.5 s pause, whether or not the connect
            // succeeded.
            await Task.Delay(1500);
            await OnShownAsync();
        }, busyText: "Connecting…");
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // Every connected tunnel is disconnected one after another, using a freshly read list
            // rather than the selection.
            foreach (var t in _vpn.GetTunnels().Where(t => t.Connected))
                await _vpn.DisconnectAsync(t);
            await Task.Delay(1000);
            await OnShownAsync();
        });
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "WireGuard config",
            Filter = "WireGuard config (*.conf)|*.conf",
            Multiselect = true,
        };
        // ShowDialog returns bool?, so both cancel and close leave without importing.
        if (dlg.ShowDialog() != true) return;
        foreach (var f in dlg.FileNames) _vpn.Import(f);
        // The refresh is not awaited; the handler returns as soon as the files are imported.
        _ = OnShownAsync();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // No internet needed — the installer ships with Dranoto.
            using var msi = typeof(App).Assembly.GetManifestResourceStream("Dranoto.App.Bundled.wireguard-amd64.msi");
            var r = await VpnService.InstallAsync(msi);
            // Success is judged by re-checking Installed rather than r.Ok, so the message appears
            // only if WireGuard is still absent.
            if (!_vpn.Installed)
                Ui.Info("WireGuard didn't install. Please try again, or install it from wireguard.com/install.\n\n" +
                        (r.Error + r.Output).Trim());
            await OnShownAsync();
        }, busyText: "Installing…");
    }

    private async void Dns_Click(object sender, RoutedEventArgs e)
    {
        // No sender is passed, so no button is disabled. The switch has already flipped by the
        // time this runs, so IsChecked holds the requested state.
        await Ui.RunAsync(null, async () =>
        {
            if (DnsSw.IsChecked == true) await SecureDns.EnableAsync();
            else await SecureDns.DisableAsync();
            // Reading the state back makes the switch revert if enabling or disabling did not take
            // effect.
            DnsSw.IsChecked = await SecureDns.IsEnabledAsync();
        });
    }

    /// <summary>
    /// Display projection for the tunnel list. A null endpoint shows as an empty string, and only
    /// connected tunnels get a status marker.
    /// </summary>
    public sealed record Row(VpnTunnel T)
    {
        public string Name => T.Name;
        public string Endpoint => T.Endpoint == null ? "" : $"Server {T.Endpoint}";
        public string StatusText => T.Connected ? "  ● connected" : "";
    }
}
