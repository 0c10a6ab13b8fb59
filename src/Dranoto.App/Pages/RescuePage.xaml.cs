/*
 * Offers ways to recover a PC from outside the running Windows session: a Defender offline scan,
 * the Recovery Drive creator, a restart into the recovery menu and the Windows download page. The
 * two actions that restart the PC ask for confirmation first, and the others launch straight away.
 */
using System.Diagnostics;
using System.Windows.Controls;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

/// <summary>For PCs that won't boot or are deeply infected - scan from outside Windows.</summary>
public partial class RescuePage : UserControl
{
    public RescuePage() => InitializeComponent();

    private async void Offline_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!Ui.Confirm("Your PC will restart within about a minute and scan for ~15 minutes before Windows loads.\n\nSave your work first. Continue?")) return;
        await Ui.RunAsync(sender, async () => await new DefenderService().ScanAsync(ScanKind.Offline, null));
    }

    private void RecoveryDrive_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        History.Add("Rescue", "Opened Recovery Drive creator");
        // UseShellExecute lets the shell locate the tool by its bare name.
        Process.Start(new ProcessStartInfo("RecoveryDrive.exe") { UseShellExecute = true });
    }

    private void Advanced_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!Ui.Confirm("Restart now into the Windows recovery menu? Save your work first.")) return;
        // /r restarts, /o boots into the advanced startup menu and /t 5 waits five seconds. No
        // window is shown, and the code does not wait for the process to exit.
        Process.Start(new ProcessStartInfo("shutdown", "/r /o /t 5") { CreateNoWindow = true, UseShellExecute = false });
    }

    private void Media_Click(object sender, System.Windows.RoutedEventArgs e)
        => ShellLauncher.Open("https://www.microsoft.com/software-download/windows11");
}
