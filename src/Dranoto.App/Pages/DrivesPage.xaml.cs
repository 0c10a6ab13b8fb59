/*
 * Runs the drives page: it lists drives for optimising, analysing and error checking, shows disk
 * health, repairs system files, and balances space by moving chosen folders and files off the
 * Windows drive onto another drive, with undo. OnShownAsync fills the drive list, starts the
 * health query in the background and rebuilds the balancer view. Moves and undos call it again so
 * free space, candidates and moved items show the new state. Every long action goes through Long,
 * which makes the cancellation source that Stop_Click cancels and sends progress to LogBox.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class DrivesPage : UserControl, IPage
{
    /// <summary>
    /// Pairs a target drive with its display text for the TargetDrive list; UpdateMoveBtn and
    /// Move_Click only act when the selected item is this type.
    /// </summary>
    private sealed record DriveChoice(DriveInfo Drive, string Label);

    /// <summary>
    /// Replaced on each Long run, so Stop cancels only the most recent operation.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly DriveOptimizer _opt = new();
    /// <summary>
    /// Candidates from the last scan; their Selected flags, set from the list, decide the button
    /// text and what Move_Click moves.
    /// </summary>
    private List<MoveCandidate> _cands = new();

    public DrivesPage() { InitializeComponent(); }

    public async Task OnShownAsync()
    {
        Drives.ItemsSource = await _opt.GetDrivesAsync();
        // Not awaited, so slow disk queries don't hold up the rest of the page; the continuation
        // may run off the UI thread, hence Dispatcher.Invoke, and a failed query leaves the list
        // unchanged.
        _ = Task.Run(() => PcHealth.DisksAsync()).ContinueWith(t => { if (t.IsCompletedSuccessfully) Dispatcher.Invoke(() => Health.ItemsSource = t.Result); });
        await ShowBalancerAsync();
    }

    private async void RepairDisk_Click(object s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is not DiskHealth d) return;
        // Drives whose health shows a warning go to the dashboard's backup-and-repair flow instead
        // of a direct repair.
        if (d.Warning)
        {
            await Ui.RunAsync(s, () => ((DashboardPage)Ui.Main.GetPage("Dashboard")).BackupAndRepairAsync(d), "Backing up…");
            return;
        }
        await Ui.RunAsync(s, () => Long(async (p, ct) =>
        {
            var result = await PcHealth.RepairDiskAsync(d, p);
            p.Report($"✔ {d.Label}: {result}");
            if (d.Warning) p.Report("This drive's health sensors show wear - please back up important files. Software can repair the file system but not worn-out hardware.");
        }), "Checking…");
    }

    private async Task ShowBalancerAsync()
    {
        var sys = SpaceBalancer.SystemDrive;
        var targets = SpaceBalancer.TargetDrives();

        TargetDrive.ItemsSource = targets.Select(d => new DriveChoice(d, $"{d.Name.TrimEnd('\\')} {d.VolumeLabel} - {Fmt.Bytes(d.AvailableFreeSpace)} free")).ToList();
        // Preselects the first target so the move button can enable as soon as something is
        // ticked.
        TargetDrive.SelectedIndex = 0;

        var moved = SpaceBalancer.Moved();
        MovedList.ItemsSource = moved;
        MovedTitle.Visibility = moved.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // With no other drive there is nowhere to move to, so candidates are cleared and moving is
        // disabled.
        if (targets.Count == 0)
        {
            BalanceSummary.Text = $"Windows drive {sys.Name.TrimEnd('\\')}: {Fmt.Bytes(sys.AvailableFreeSpace)} free. No other internal drive to move files to - plug in or add a drive and Dranoto can balance space onto it.";
            MoveBtn.IsEnabled = false;
            Candidates.ItemsSource = null;
            return;
        }

        BalanceSummary.Text = "Looking for big folders and files you could move off the Windows drive…";
        _cands = await SpaceBalancer.FindAsync();
        Candidates.ItemsSource = _cands;
        var struggling = SpaceBalancer.Struggling(out _);
        // The message combines free space, whether anything was found, and the Auto Care note only
        // when the drive is struggling.
        BalanceSummary.Text = (struggling ? $"⚠ Your Windows drive {sys.Name.TrimEnd('\\')} is nearly full ({Fmt.Bytes(sys.AvailableFreeSpace)} free). " : $"Windows drive {sys.Name.TrimEnd('\\')}: {Fmt.Bytes(sys.AvailableFreeSpace)} free. ")
                              + (_cands.Count == 0 ? "Nothing big to move." : "Move personal folders and large unused files to a roomier drive. Folders stay working exactly as before, files leave a link behind, and everything can be moved back.")
                              + (struggling ? " Auto Care moves large unused files by itself when space runs low." : "");
        UpdateMoveBtn();
    }

    private void Candidate_Click(object s, RoutedEventArgs e) => UpdateMoveBtn();

    private void UpdateMoveBtn()
    {
        var sel = _cands.Where(c => c.Selected).ToList();
        // Needs at least one ticked candidate and a chosen target.
        MoveBtn.IsEnabled = sel.Count > 0 && TargetDrive.SelectedItem is DriveChoice;
        MoveBtn.Content = sel.Count == 0 ? "Move selected" : $"Move {Fmt.Bytes(sel.Sum(c => c.Size))}";
    }

    private async void Move_Click(object s, RoutedEventArgs e)
    {
        if (TargetDrive.SelectedItem is not DriveChoice t) return;
        var sel = _cands.Where(c => c.Selected).ToList();
        var total = sel.Sum(c => c.Size);
        // 2L << 30 is 2 GiB kept free on the target: with 50 GiB free, a 49 GiB selection is over
        // the 48 GiB limit and is refused.
        if (total > t.Drive.AvailableFreeSpace - (2L << 30)) { Ui.Info($"{t.Drive.Name} doesn't have enough free space for that. Untick something and try again."); return; }
        // The confirmation lists at most the first eight items.
        if (!Ui.Confirm($"Move {Fmt.Bytes(total)} to {t.Drive.Name}?\n\n• {string.Join("\n• ", sel.Take(8).Select(c => c.Name + " (" + c.SizeText + ")"))}\n\nFolders keep working from their new place; files leave a link behind. You can move anything back later. Large folders can take a while - you can keep working.", "Dranoto")) return;
        await Ui.RunAsync(s, () => Long(async (p, ct) =>
        {
            var freed = await SpaceBalancer.MoveAsync(sel, t.Drive, p, ct);
            p.Report($"✔ Freed {Fmt.Bytes(freed)} on {SpaceBalancer.SystemDrive.Name}. If a moved folder looks empty in an open Explorer window, close and reopen it.");
            Ui.Main.Notify("Space freed", $"Moved {Fmt.Bytes(freed)} to {t.Drive.Name}. Your Windows drive has room to breathe.", NotifyKind.Success, null, null, true);
            // Refreshes the page so the moved list and free space match the new layout.
            await OnShownAsync();
        }), "Moving…");
    }

    private async void Undo_Click(object s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is not MoveRecord m) return;
        // Shows the current place first and the original place after the arrow.
        if (!Ui.Confirm($"Move this back to the Windows drive?\n\n{m.To}\n→ {m.From}", "Dranoto")) return;
        await Ui.RunAsync(s, () => Long(async (p, ct) =>
        {
            await SpaceBalancer.UndoAsync(m, p);
            p.Report("✔ Moved back.");
            await OnShownAsync();
        }), "Moving back…");
    }

    /// <summary>
    /// A cancelled run logs "Stopped."; other exceptions pass up to Ui.RunAsync, and finally hides
    /// Busy and Stop either way.
    /// </summary>
    private async Task Long(Func<IProgress<string>, CancellationToken, Task> work)
    {
        _cts = new();
        Busy.Visibility = StopBtn.Visibility = Visibility.Visible;
        try { await work(Ui.LogTo(LogBox), _cts.Token); }
        catch (OperationCanceledException) { LogBox.AppendText("Stopped.\n"); }
        finally { Busy.Visibility = StopBtn.Visibility = Visibility.Collapsed; }
    }

    private async void Optimise_Click(object s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is not DriveInfoEx d) return;
        await Ui.RunAsync(s, () => Long(async (p, ct) =>
        {
            p.Report($"{d.OptimiseAction} on {d.Letter}…");
            var r = await _opt.OptimizeAsync(d, p, ct);
            p.Report(r.Ok ? $"✔ {d.Letter} optimised." : $"Finished with code {r.ExitCode}.");
        }), "Working…");
    }

    private async void OptimiseAll_Click(object s, RoutedEventArgs e)
    {
        await Ui.RunAsync(s, () => Long(async (p, ct) =>
        {
            // The drive list is read fresh; cancellation is checked between drives, and each
            // drive's result is not reported.
            foreach (var d in await _opt.GetDrivesAsync())
            { ct.ThrowIfCancellationRequested(); p.Report($"── {d.Letter} ({d.MediaType}): {d.OptimiseAction}"); await _opt.OptimizeAsync(d, p, ct); }
            p.Report("✔ All drives optimised.");
        }), "Optimising…");
    }

    private async void Analyse_Click(object s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is not DriveInfoEx d) return;
        await Ui.RunAsync(s, async () => LogBox.AppendText($"{d.Letter}: {await _opt.AnalyzeAsync(d)}\n"), "Analysing…");
    }

    private async void Check_Click(object s, RoutedEventArgs e)
    {
        if ((s as Button)?.Tag is not DriveInfoEx d) return;
        await Ui.RunAsync(s, () => Long(async (p, _) =>
        {
            p.Report($"Scanning {d.Letter} for file-system errors (online, no restart)…");
            var r = await _opt.CheckDiskAsync(d, p);
            // The scan counts as clean only if the output contains "NoErrorsFound"; otherwise the
            // whole trimmed output is shown.
            p.Report(r.Output.Contains("NoErrorsFound") ? "✔ No errors found." : r.Output.Trim());
        }), "Checking…");
    }

    private async void Repair_Click(object s, RoutedEventArgs e)
    {
        if (!Ui.Confirm("Repair Windows system files? This takes 10-30 minutes. You can keep using the PC.", "Dranoto")) return;
        await Ui.RunAsync(s, () => Long((p, ct) => _opt.RepairSystemFilesAsync(p, ct)), "Repairing…");
    }

    /// <summary>
    /// Does nothing before the first long run, while _cts is still null.
    /// </summary>
    private void Stop_Click(object s, RoutedEventArgs e) => _cts?.Cancel();
}
