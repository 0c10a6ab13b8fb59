/*
 * Runs a security audit and lists its findings, with a fix button on each item that has a fix.
 * RunAsync fetches Defender status and then the firewall profiles, feeds both into SecurityAudit,
 * wraps each result in a Row and writes a score line coloured by the worst severity found. A fix
 * runs after a confirmation prompt and a safety point, and then the whole audit runs again to show
 * the new state.
 */
using System.Windows.Controls;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

/// <summary>A plain-English health check: protection / updates / firewall - each with a Fix button.</summary>
public partial class SecurityCheckPage : UserControl, IPage
{
    private bool _ran;

    public SecurityCheckPage() => InitializeComponent();

    /// <summary>
    /// The audit runs by itself only the first time the page is shown. _ran is set as soon as a run
    /// starts, so a failed run is not retried on showing and needs Run_Click.
    /// </summary>
    public Task OnShownAsync() => _ran ? Task.CompletedTask : RunAsync(null);

    private async void Run_Click(object sender, System.Windows.RoutedEventArgs e)
        => await RunAsync(sender);

    private Task RunAsync(object? sender) => Ui.RunAsync(sender ?? RunBtn, async () =>
    {
        _ran = true;
        Busy.Visibility = System.Windows.Visibility.Visible;
        try
        {
            var av = await new DefenderService().GetStatusAsync();
            var fw = await new FirewallService().GetProfilesAsync();
            var items = await new SecurityAudit().RunAsync(av, fw);

            Items.ItemsSource = items.Select(i => new Row(i)).ToList();
            var risks = items.Count(i => i.Severity == Severity.Risk);
            var warns = items.Count(i => i.Severity == Severity.Warning);
            Summary.Text = $"Security score {SecurityAudit.Score(items)}/100  ·  {risks} risk(s), {warns} warning(s), {items.Count(i => i.Severity == Severity.Good)} passed";
            Summary.Foreground = Ui.Brush(risks > 0 ? "Bad" : warns > 0 ? "Warn" : "Good");
        }
        finally { Busy.Visibility = System.Windows.Visibility.Collapsed; }
    }, "Checking…");

    private async void Fix_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Goes on only for a button whose Tag is a Row with a non-null Fix delegate.
        if (sender is not Button { Tag: Row { Item.Fix: { } fix } row }) return;
        if (!Ui.Confirm($"{row.Item.FixLabel}: {row.Item.Title}?\n\n{row.Item.Detail}")) return;

        await Ui.RunAsync(sender, async () =>
        {
            await Ui.SafetyPointAsync(row.Item.Title);
            var r = await fix();
            if (!r.Ok) Ui.Info("That didn't work:\n" + r.Error.Trim());
        }, "Working…");

        // Runs after the fix whether it succeeded or not, so the list shows the current state.
        await RunAsync(null);
    }

    public sealed record Row(AuditItem Item)
    {
        public System.Windows.Media.Brush Color => Ui.For(Item.Severity);
        public System.Windows.Visibility FixVisibility => Item.Fix != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
}
