/*
 * Lists the items Windows Defender has quarantined and restores a selected one. OnShownAsync gets
 * the list from the page's single DefenderService instance, binds it and sets the empty-state
 * text. Refresh and every restore attempt, whether it succeeds or fails, run OnShownAsync again so
 * the list matches Defender's current state.
 */
using System.Windows.Controls;
using Dranoto.Core.Security;

namespace Dranoto.App.Pages;

/// <summary>Everything Windows Defender moved out of the way instead of deleting - restorable.</summary>
public partial class QuarantinePage : UserControl, IPage
{
    private readonly DefenderService _av = new();

    public QuarantinePage() => InitializeComponent();

    public async Task OnShownAsync()
    {
        var items = await _av.GetQuarantineAsync();
        Items.ItemsSource = items;
        // Zero items shows the placeholder, and any item hides it.
        Empty.Visibility = items.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        => await Ui.RunAsync(sender, OnShownAsync);

    private async void Restore_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Items.SelectedItem is not DefenderService.QuarantineItem q) { Ui.Info("Select an item first."); return; }
        if (!Ui.Confirm($"Restore everything quarantined as \"{q.ThreatName}\"?\n\n{q.File}\n\nRestored files can run again. Only do this if you're sure it's safe - consider adding an exclusion too, or it will be caught again."))
            return;
        await Ui.RunAsync(sender, async () =>
        {
            // The restore is keyed by threat name with no path, so every file quarantined under
            // that name comes back, as the prompt warns.
            var r = await _av.RestoreFromQuarantineAsync(q.ThreatName, null);
            Ui.Info(r.Ok ? "Restored to its original location." : "Restore failed:\n" + (r.Output + r.Error).Trim());
            await OnShownAsync();
        }, "Restoring…");
    }
}
