/*
 * Lists the programs and scheduled tasks that start at sign-in and lets the user switch each one
 * on or off through a shared StartupManager. OnShownAsync loads both lists and the summary count,
 * and the click handlers pass the checkbox state back to the manager.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Dranoto.App.Pages;

// ════════════════ STARTUP PROGRAMS ════════════════

public partial class StartupPage : System.Windows.Controls.UserControl, IPage
{
    readonly Dranoto.Core.Maintenance.StartupManager _mgr = new();
    public StartupPage() { InitializeComponent(); }

    public async Task OnShownAsync()
    {
        // GetItems runs on a thread-pool thread, and the list and summary are then set back on the
        // UI thread.
        var items = await Task.Run(_mgr.GetItems);
        Items.ItemsSource = items;
        int on = items.Count(i => i.Enabled);
        Summary.Text = $"{on} of {items.Count} startup programs are enabled. Each one slows sign-in a little - turn off anything you don't need running all the time. Changes are reversible and nothing is deleted.";

        Tasks.ItemsSource = (await _mgr.GetLogonTasksAsync()).Select(t => new TaskRow(t)).ToList();
    }

    /// <summary>Scheduled tasks that start at sign-in.</summary>
    public sealed record TaskRow(Dranoto.Core.Maintenance.StartupManager.TaskEntry T)
    { public bool On => T.State != "Disabled"; }

    async void TaskToggle_Click(object sender, RoutedEventArgs e)
    {
        // The CheckBox Tag carries the row, and by the time Click fires IsChecked already holds
        // the new state the user picked.
        if (sender is not System.Windows.Controls.CheckBox { Tag: TaskRow row } cb) return;
        await Ui.RunAsync(null, async () =>
        {
            await _mgr.SetTaskEnabledAsync(row.T, cb.IsChecked == true);
            // Reloads both lists so the task row shows the state the manager now reports.
            await OnShownAsync();
        });
    }

    async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox { Tag: Dranoto.Core.Maintenance.StartupItem item } cb) return;
        // SetEnabled is synchronous, so it is wrapped in a completed task, and the list is not
        // reloaded afterwards.
        await Ui.RunAsync(null, () => { _mgr.SetEnabled(item, cb.IsChecked == true); return Task.CompletedTask; });
    }

    void Open_Click(object sender, RoutedEventArgs e)
    {
        // Explorer is opened only when the selected item has a path that exists, and /select
        // highlights that file.
        if (Items.SelectedItem is Dranoto.Core.Maintenance.StartupItem it && it.FilePath is { } p && File.Exists(p))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{p}\"");
    }
}
