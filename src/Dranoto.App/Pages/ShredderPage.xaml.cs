/*
 * Lets the user queue files and folders for multi-pass shredding, or wipe free space on a ready
 * fixed or removable drive, through the Shredder service. Paths come from the file and folder
 * dialogs or from drag and drop, and all pass through Add, which drops protected locations and
 * duplicates before they reach the list bound to Targets. Each long operation stores a new
 * cancellation source in _cts and shows the stop button and busy indicator, hiding them again in a
 * finally block. Stop_Click cancels whichever operation last set _cts.
 */
using Microsoft.Win32;
using Dranoto.Core.Maintenance;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Dranoto.App.Pages;

public partial class ShredderPage : UserControl, IPage
{
    private readonly ObservableCollection<string> _targets = new();
    private CancellationTokenSource? _cts;

    public ShredderPage()
    {
        InitializeComponent();
        Targets.ItemsSource = _targets;
    }

    public Task OnShownAsync()
    {
        // The drive list is rebuilt each time the page is shown, so drives plugged in since then
        // appear.
        Drive.ItemsSource = DriveInfo.GetDrives()
                                     .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
                                     .Select(d => d.Name)
                                     .ToList();
        if (Drive.SelectedIndex < 0)
            Drive.SelectedIndex = 0;
        return Task.CompletedTask;
    }

    private void Add(IEnumerable<string> paths)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        foreach (string p in paths)
        {
            // Guard rails: refuse system and profile roots outright.
            if (p.Length <= 3 || p.StartsWith(windows, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(programs, StringComparison.OrdinalIgnoreCase)
                || p.TrimEnd('\\').Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            {
                Ui.Info("For safety, Dranoto won't shred system folders, whole drives or your entire user folder:\n" + p);
                continue;
            }
            // Duplicates are skipped by exact, case-sensitive string comparison.
            if (!_targets.Contains(p)) _targets.Add(p);
        }
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Files to shred", Multiselect = true };
        if (dlg.ShowDialog() == true) Add(dlg.FileNames);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Folder to shred (everything inside it)", Multiselect = true };
        if (dlg.ShowDialog() == true) Add(dlg.FolderNames);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => _targets.Clear();

    private void DragOverHandler(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; any other dragged data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Add(files);
    }

    private async void Shred_Click(object sender, RoutedEventArgs e)
    {
        if (_targets.Count == 0) return;

        // Each item in Passes carries its pass count as a string in Tag.
        int passes = int.Parse((string)((ComboBoxItem)Passes.SelectedItem).Tag);
        // The prompt lists at most eight paths; with ten targets it shows eight, then an ellipsis.
        if (!Ui.Confirm($"Permanently destroy {_targets.Count} item(s)?\n\n• " + string.Join("\n• ", _targets.Take(8)) + (_targets.Count > 8 ? "\n…" : "") + "\n\nThis cannot be undone.", "Dranoto - Data Shredder"))
            return;

        _cts = new CancellationTokenSource();
        StopBtn.Visibility = Busy.Visibility = Visibility.Visible;
        await Ui.RunAsync(sender, async () =>
        {
            try
            {
                // The targets are copied so the shredder works on a snapshot while the bound list
                // stays on the UI.
                var (files, failed) = await Shredder.ShredAsync(_targets.ToList(), passes, Ui.LogTo(LogBox), _cts.Token);
                LogBox.AppendText($"✔ Shredded {files} file(s).{(failed > 0 ? $" {failed} were in use - close the app using them and try again." : "")}\n");
                // Runs only if ShredAsync returns without throwing, so after a failure or cancel
                // the queue is kept for a retry.
                _targets.Clear();
            }
            finally { StopBtn.Visibility = Busy.Visibility = Visibility.Collapsed; }
        }, "Shredding…");
    }

    private async void Wipe_Click(object sender, RoutedEventArgs e)
    {
        if (Drive.SelectedItem is not string drive) return;
        if (!Ui.Confirm($"Wipe free space on {drive}? Existing files are kept. This can take an hour or more on large drives.", "Dranoto"))
            return;

        _cts = new CancellationTokenSource();
        StopBtn.Visibility = Busy.Visibility = Visibility.Visible;
        await Ui.RunAsync(sender, async () =>
        {
            try
            {
                await Shredder.WipeFreeSpaceAsync(drive, Ui.LogTo(LogBox), _cts.Token);
            }
            finally { StopBtn.Visibility = Busy.Visibility = Visibility.Collapsed; }
        }, "Wiping…");
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
}
