/*
 * Runs the firewall page: it shows profile state, the lockdown and smart-firewall switches, this
 * app's own rules and the total rule count, and it turns clicks into changes through
 * FirewallService. OnShownAsync loads everything. Most change handlers run their change inside
 * Ui.RunAsync and then call OnShownAsync again, so the controls show the result rather than the
 * click.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

/// <summary>
/// Plain-English control of the Windows firewall. No ports, no protocol
/// numbers - just "block an app" and "block an address", which is what people
/// actually want. More detail is one click away for anyone who wants it.
/// </summary>
public partial class FirewallPage : UserControl, IPage
{
    /// <summary>
    /// One service instance is shared by every handler on this page.
    /// </summary>
    private readonly FirewallService _fw = new();

    public FirewallPage()
    {
        InitializeComponent();
    }

    public async Task OnShownAsync()
    {
        // Everything is gathered in parallel.
        var profilesT = _fw.GetProfilesAsync();
        // The four queries start before any await so they run together. The awaits below then fill
        // the controls in a fixed order.
        var lockT = Shell.PowerShellAsync(
            "(Get-NetFirewallProfile -Name Public).AllowInboundRules");
        var rulesT = _fw.GetDranotoRulesAsync();
        var countT = _fw.CountAllRulesAsync();

        var profiles = await profilesT;
        Profiles.ItemsSource = profiles.Select(p => new
        {
            p.Name,
            State = p.Enabled ? "ON" : "OFF",
            p.DefaultInboundAction
        }).ToList();

        // Without the Count check, an empty list would read as on, because All returns true for no
        // elements. With three profiles and one disabled, the result is off.
        bool on = profiles.Count > 0 && profiles.All(p => p.Enabled);
        MasterSw.IsChecked = on;
        FwState.Text = on ? "Firewall is on" : "Firewall is OFF";
        FwState.Foreground = Ui.Brush(on ? "Good" : "Bad");

        var lockState = await lockT;
        // Locked means local inbound rules are ignored on the Public profile. Only the exact text
        // False turns the switch on; an error, empty output or True leaves it off. Trim drops the
        // trailing newline.
        LockSw.IsChecked = lockState.Output.Trim() == "False";

        SmartSw.IsChecked = AppSettings.Load().SmartFirewall;

        Rules.ItemsSource = await rulesT;
        // N0 adds group separators, so 1234 shows as 1,234 in an English culture.
        RuleCount.Text = $"{await countT:N0} rules in total on this PC";
    }

    private async void Master_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires, IsChecked already holds the new state.
        bool on = MasterSw.IsChecked == true;
        if (!on && !Ui.Confirm(
            "Turning the firewall off exposes your PC to the network. Are you sure?"))
        {
            // The click has already flipped the switch, so it is set back on to match reality.
            MasterSw.IsChecked = true; // user backed out
            return;
        }
        await Ui.RunAsync(null, async () =>
        {
            await _fw.SetAllProfilesAsync(on);
            await OnShownAsync();
        });
    }

    private async void Smart_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Load();
        // The setting is saved either way, but only switching it on runs the smart firewall and
        // refreshes.
        s.SmartFirewall = SmartSw.IsChecked == true;
        s.Save();
        if (s.SmartFirewall)
        {
            await Ui.RunAsync(null, async () =>
            {
                await Ui.Main.RunSmartFirewallAsync();
                await OnShownAsync();
            });
        }
    }

    private async void Lock_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(null, async () =>
        {
            await _fw.SetLockdownAsync(LockSw.IsChecked == true);
            await OnShownAsync();
        });
    }

    private async void BlockApp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose the program to block",
            Filter = "Programs (*.exe)|*.exe"
        };
        // A cancelled dialog makes no change.
        if (dlg.ShowDialog() != true) return;

        await Ui.RunAsync(sender, async () =>
        {
            await _fw.BlockProgramAsync(dlg.FileName);
            await OnShownAsync();
        });
    }

    private async void BlockIp_Click(object sender, RoutedEventArgs e)
    {
        string? ip = Ui.Prompt(
            "IP address or range to block (e.g. 203.0.113.7 or 203.0.113.0/24):",
            "Block address");
        if (string.IsNullOrWhiteSpace(ip)) return;

        var parts = ip.Split('/');
        if (!System.Net.IPAddress.TryParse(parts[0].Trim(), out _) ||
            parts.Length > 2 ||
            (parts.Length == 2 && !(int.TryParse(parts[1], out int bits) && bits >= 0 && bits <= 128)))
        {
            Ui.Info("That doesn't look like an IP address.");
            return;
        }
        await Ui.RunAsync(sender, async () =>
        {
            // The trimmed text is passed as typed, prefix included.
            await _fw.BlockAddressAsync(ip.Trim());
            await OnShownAsync();
        });
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Returns when nothing is selected.
        if (Rules.SelectedItem is not FirewallRule rule) return;
        await Ui.RunAsync(sender, async () =>
        {
            await _fw.RemoveRuleAsync(rule.Name);
            await OnShownAsync();
        });
    }

    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the .msc console, which is not an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wf.msc")
        { UseShellExecute = true });
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm(
            "Reset the firewall to Windows defaults? This removes ALL custom rules, " +
            "including ones made by other apps."))
            return;

        await Ui.RunAsync(sender, async () =>
        {
            await _fw.ResetToDefaultsAsync();
            await OnShownAsync();
        });
    }
}
