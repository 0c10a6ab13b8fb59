/*
 * Runs a WPF page with three maintenance tools: cleanup of junk categories held by one
 * CleanupService, a list of installed programs unused for a chosen period with Keep and Uninstall
 * actions, and folder scans for the largest files and for duplicate sets. OnShownAsync runs each
 * time the page is shown. It restores the auto-removal choice from settings, starts the
 * unused-program scan if no result is stored yet, and runs the category analysis only the first
 * time. Category ticks live on the service's own category objects, and UpdateTotal recalculates
 * the total and the Select all box after every change. Long operations are wrapped in Ui.RunAsync
 * with the triggering control and a busy caption.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class CleanupPage : UserControl, IPage
{
    private readonly CleanupService _svc = new();

    public CleanupPage()
    {
        InitializeComponent();
        Cats.ItemsSource = _svc.Categories;
    }

    /// <summary>
    /// Set at the start of AnalyzeAsync, so later showings skip the automatic analysis, while the
    /// Analyze button still runs it.
    /// </summary>
    private bool _analysed;

    public Task OnShownAsync()
    {
        // The flag makes AutoRemove_Changed ignore the SelectedIndex change below, so restoring
        // the stored value is not saved again and logged to History.
        _loadingUnused = true;
        var m = AppSettings.Load().AutoRemoveUnusedMonths;
        // 6 maps to index 1, 12 to 2 and 24 to 3; any other stored value, including 0, selects
        // index 0, so this mapping must match the order of the AutoRemove items.
        AutoRemove.SelectedIndex = m == 6 ? 1 : m == 12 ? 2 : m == 24 ? 3 : 0;
        _loadingUnused = false;
        if (_unused == null)
            _ = LoadUnusedAsync();
        return _analysed ? Task.CompletedTask : AnalyzeAsync();
    }

    // --- programs that have not been used -------------------------------------------------

    List<InstalledApp>? _unused;
    bool _loadingUnused;
    /// <summary>
    /// Reads the numeric Tag of the selected period item, and falls back to 12 when there is no
    /// item or the Tag is not a number.
    /// </summary>
    private int Months => int.TryParse(((UnusedPeriod.SelectedItem as ComboBoxItem)?.Tag as string), out var m) ? m : 12;

    private async Task LoadUnusedAsync()
    {
        UnusedStatus.Text = "Looking for programs you don't use…";
        var months = Months;
        // A month is taken as 30.4 days, so 6 months gives a span of 182.4 days.
        var found = await UnusedApps.FindAsync(TimeSpan.FromDays(months * 30.4));
        // The period was changed while this scan ran: the scan for the new period fills the list.
        if (months != Months) return;
        _unused = found;
        UnusedList.ItemsSource = _unused;
        var size = _unused.Sum(a => a.Size);
        // The size part is added only when the summed size is above zero.
        UnusedStatus.Text = _unused.Count == 0
            ? $"✔ No programs unused for {(UnusedPeriod.SelectedItem as ComboBoxItem)?.Content}."
            : $"{_unused.Count} program(s) not used for {(UnusedPeriod.SelectedItem as ComboBoxItem)?.Content}{(size > 0 ? " · " + Fmt.Bytes(size) : "")}. Untick anything you still want, or click Keep.";
        UpdateUninstallBtn();
    }

    private void UpdateUninstallBtn()
    {
        // Counts ticked entries; UnusedCheck_Click calls this after each tick so the button label
        // stays current.
        int n = _unused?.Count(a => a.Selected) ?? 0;
        UninstallBtn.IsEnabled = n > 0;
        UninstallBtn.Content = n == 0 ? "Uninstall selected" : $"Uninstall {n}";
    }

    private void UnusedCheck_Click(object sender, RoutedEventArgs e) => UpdateUninstallBtn();
    private void UnusedPeriod_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded check skips SelectionChanged events raised while the XAML is still being
        // built.
        if (IsLoaded) _ = LoadUnusedAsync();  // the user changed the period - re-list
    }

    private void AutoRemove_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingUnused) return;  // just filling the list - don't save a half-built choice
        if (AutoRemove.SelectedItem is not ComboBoxItem c) return;

        var s = AppSettings.Load();
        // The Tag holds the number of months, and 0 means automatic removal is off.
        s.AutoRemoveUnusedMonths = int.Parse((string)c.Tag);
        s.Save();
        History.Add("Settings", s.AutoRemoveUnusedMonths == 0
            ? "Automatic removal of unused programs off"
            : $"Remove programs unused for {s.AutoRemoveUnusedMonths} months automatically");
    }

    private async void Keep_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is InstalledApp a)
        {
            UnusedApps.Keep(a.Name);
            // Rescans after recording the kept name, so the list is rebuilt from a fresh result.
            await LoadUnusedAsync();
        }
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied before the dialog, because LoadUnusedAsync replaces _unused
        // afterwards.
        var sel = _unused?.Where(a => a.Selected).ToList() ?? new();
        if (sel.Count == 0) return;

        // Only the first 10 names are listed; the count in the title still covers the whole
        // selection.
        if (!Ui.Confirm($"Uninstall {sel.Count} program(s)?\n\n• " + string.Join("\n• ", sel.Take(10).Select(a => a.Name + " - " + a.LastUsedText.ToLower())) +
            "\n\nA restore point is made first. Some programs may open their own uninstaller - just follow it.", "Dranoto")) return;

        await Ui.RunAsync(sender, async () =>
        {
            UnusedStatus.Text = "Creating a restore point…";
            // The restore point is awaited before any program is uninstalled.
            await RestorePoint.CreateAsync("Dranoto - remove unused programs");

            int done = 0;
            foreach (var a in sel)
            {
                UnusedStatus.Text = "Uninstalling " + a.Name + "…";
                // Only calls that return true are counted: with 3 selected and one failure, the
                // message reads "2 of 3".
                if (await UnusedApps.UninstallAsync(a)) done++;
            }
            Ui.Main.Notify("Unused programs removed", $"{done} of {sel.Count} program(s) uninstalled.", NotifyKind.Success);
            await LoadUnusedAsync();
        }, "Uninstalling…");
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync();

    private Task AnalyzeAsync() => Ui.RunAsync(AnalyzeBtn, async () =>
    {
        // The flag is set before the first await, so OnShownAsync does not start a second analysis
        // while this one runs.
        _analysed = true;
        CleanBtn.IsEnabled = false;
        Busy.Visibility = Visibility.Visible;
        try
        {
            await _svc.AnalyzeAsync(new Progress<string>(s => Status.Text = s));
        }
        finally { Busy.Visibility = Visibility.Collapsed; CleanBtn.IsEnabled = true; }

        // Clearing ItemsSource and assigning it again makes the list regenerate its rows, so the
        // new sizes and ticks are shown.
        Cats.ItemsSource = null;
        Cats.ItemsSource = _svc.Categories;
        UpdateTotal();
        Status.Text = $"Analysis finished {DateTime.Now:HH:mm}.";
    }, "Analysing…");

    private void Check_Click(object sender, RoutedEventArgs e) => UpdateTotal();

    private HashSet<string>? _defaults;

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // The first time Select all or Recommended is used, the current ticks are saved as the
        // recommended set; Recommended later restores exactly that set.
        _defaults ??= new HashSet<string>(_svc.Categories.Where(c => c.Selected).Select(c => c.Name));
        bool state = SelectAll.IsChecked == true;
        foreach (var c in _svc.Categories) c.Selected = state;
        Cats.ItemsSource = null; Cats.ItemsSource = _svc.Categories;
        UpdateTotal();
    }

    private void Recommended_Click(object sender, RoutedEventArgs e)
    {
        _defaults ??= new HashSet<string>(_svc.Categories.Where(c => c.Selected).Select(c => c.Name));
        foreach (var c in _svc.Categories) c.Selected = _defaults.Contains(c.Name);
        Cats.ItemsSource = null; Cats.ItemsSource = _svc.Categories;
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        long total = _svc.Categories.Where(c => c.Selected).Sum(c => c.FoundBytes);
        int n = _svc.Categories.Count(c => c.Selected);
        // All ticked gives true, none gives false, and a mix gives null, which is the box's
        // indeterminate state.
        SelectAll.IsChecked = n == _svc.Categories.Count ? true : n == 0 ? false : null;
        Total.Text = total > 0 ? Fmt.Bytes(total) + " to clean" : "";
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _svc.Categories.Where(c => c.Selected).ToList();
        if (chosen.Count == 0) return;

        // Recycle Bin is found by its exact category name and needs an extra confirmation.
        if (chosen.Any(c => c.Name == "Recycle Bin") &&
            !Ui.Confirm("Recycle Bin is selected - its contents will be permanently deleted. Continue?", "Dranoto"))
            return;

        await Ui.RunAsync(sender, async () =>
        {
            Busy.Visibility = Visibility.Visible;
            try
            {
                var (freed, removed, locked) = await _svc.CleanAsync(new Progress<string>(s => Status.Text = s));
                Status.Text = $"Done - freed {Fmt.Bytes(freed)} ({removed:N0} files). {locked:N0} files were in use and skipped.";
                Ui.Main.Notify("Cleanup complete", "Freed " + Fmt.Bytes(freed) + " of space.", NotifyKind.Success);
            }
            finally { Busy.Visibility = Visibility.Collapsed; }

            Cats.ItemsSource = null; Cats.ItemsSource = _svc.Categories;
            UpdateTotal();
        }, "Cleaning…");
    }

    // --- disk analysis ---------------------------------------------------------------------

    private static string? PickFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Choose a drive or folder to analyse" };
        // Returns null when the dialog is cancelled, and the callers then stop.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    private async void Largest_Click(object sender, RoutedEventArgs e)
    {
        var root = PickFolder();
        if (root == null) return;
        await Ui.RunAsync(sender, async () =>
        {
            DiskStatus.Text = "Scanning " + root + "…";
            // At most 150 files are requested.
            var files = await DiskAnalyzer.LargestFilesAsync(root, 150);
            Files.ItemsSource = files.Select(f => new FileRow(f.Path, f.Size, f.Modified, "")).ToList();
            DiskStatus.Text = $"The {files.Count} largest files in {root} - together {Fmt.Bytes(files.Sum(f => f.Size))}.";
        }, "Scanning…");
    }

    private async void Dupes_Click(object sender, RoutedEventArgs e)
    {
        var root = PickFolder();
        if (root == null) return;
        await Ui.RunAsync(sender, async () =>
        {
            DiskStatus.Text = "Comparing files in " + root + " (1 MB and larger)…";
            var groups = await DiskAnalyzer.DuplicatesAsync(root);

            var rows = new List<FileRow>();
            int n = 1;
            foreach (var g in groups)
            {
                // Every file in a set gets the same "#n" label, numbered from 1 in the order the
                // sets arrive.
                foreach (var f in g) rows.Add(new FileRow(f.Path, f.Size, f.Modified, $"#{n}"));
                n++;
            }
            Files.ItemsSource = rows;
            // Each set counts the first file's size once per extra copy: three copies of 10 MB
            // give 20 MB.
            long recover = groups.Sum(x => x[0].Size * (x.Count - 1));
            DiskStatus.Text = groups.Count == 0
                ? "No duplicates found."
                : $"{groups.Count} sets of identical files - {Fmt.Bytes(recover)} could be freed by keeping one copy of each.";
        }, "Comparing…");
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Files.SelectedItem is FileRow r)
            Process.Start("explorer.exe", "/select,\"" + r.Path + "\"");
    }

    /// <summary>
    /// Row shown in the Files list; Group is empty for the largest-files list and holds the set
    /// label for duplicates.
    /// </summary>
    private sealed record FileRow(string Path, long Size, DateTime Modified, string Group)
    {
        public string SizeText => Fmt.Bytes(Size);
    }
}
