/*
 * Drives a live performance dashboard. A 1.5 s dispatcher timer, running while the page is
 * visible, samples the system monitor, keeps the last 60 CPU, memory and disk percentages, redraws
 * three canvas graphs and refreshes the process table on alternate ticks. OnShownAsync has to run
 * first, because sampling does nothing until it has the monitor; it also refreshes the tweaks and
 * shows the Turbo Mode state. The buttons start or stop Turbo Mode, free memory and flush DNS,
 * restart Explorer, end the selected process, and toggle tweaks.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dranoto.Core.Performance;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class PerformancePage : UserControl, IPage, IDisposable
{
    private SystemMonitor? _mon;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Rolling histories capped at 60 values by Push, so each graph covers about 90 s at the 1.5 s
    /// interval.
    /// </summary>
    private readonly Queue<double> _cpu = new(), _mem = new(), _disk = new();
    private readonly List<Tweak> _tweaks = TweakCatalog.Performance();
    private int _tick;

    public PerformancePage()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Sample();
        // Hiding the page stops sampling, and showing it again resumes sampling.
        IsVisibleChanged += (_, _) => { if (IsVisible) _timer.Start(); else _timer.Stop(); };
    }

    public async Task OnShownAsync()
    {
        // The ??= keeps the first monitor obtained, so later visits don't await it again.
        _mon ??= await Ui.Monitor.Value;
        _timer.Start();
        Sample();
        // A tweak whose refresh throws is skipped silently, so it doesn't stop the rest from being
        // listed.
        foreach (var c in _tweaks) { try { await c.RefreshAsync(); } catch { } }
        Tweaks.ItemsSource = _tweaks.Select(t => new TweakRow(t)).ToList();
        ShowTurbo();
    }

    private void ShowTurbo()
    {
        var on = TurboMode.On;
        TurboState.Text = TurboMode.Describe();
        TurboOff.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Chained assignment: both start buttons hide while Turbo is on, leaving only the stop
        // button.
        TurboHour.Visibility = TurboOn.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        GameTurboSw.IsChecked = AppSettings.Load().GameTurbo;
    }

    private async Task StartTurbo(object sender, TimeSpan? d)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // ConfigureAwait(true) resumes on the UI thread, which ShowTurbo and Notify need
            // because they touch controls. A null duration means Turbo has no end time.
            var notes = await Task.Run(() => TurboMode.StartAsync(d, "you", false)).ConfigureAwait(true);
            ShowTurbo();
            Ui.Main.Notify("Turbo Mode on", string.Join(" · ", notes)
                         + (d is null ? ". Stop it here or from the tray." : $". Back to normal at {DateTime.Now + d:HH:mm}."),
                NotifyKind.Success, linger: true);
        }, "Turbo…");
    }

    private async void TurboHour_Click(object s, RoutedEventArgs e) => await StartTurbo(s, TimeSpan.FromHours(1));
    private async void TurboOn_Click(object s, RoutedEventArgs e) => await StartTurbo(s, null);

    private async void TurboOff_Click(object s, RoutedEventArgs e) => await Ui.RunAsync(s, async () =>
    {
        await Task.Run(TurboMode.StopAsync);
        ShowTurbo();
    }, "Restoring…");

    private void GameTurbo_Click(object s, RoutedEventArgs e)
    {
        var cfg = AppSettings.Load();
        cfg.GameTurbo = GameTurboSw.IsChecked == true;
        cfg.Save();
    }

    private void Sample()
    {
        if (_mon is null) return;
        var snap = _mon.Sample();

        Push(_cpu, snap.Cpu);
        Push(_mem, snap.MemPercent);
        Push(_disk, snap.DiskPercent);

        CpuText.Text = $"{snap.Cpu:0}%";
        MemText.Text = $"{snap.MemPercent:0}%";
        MemDetail.Text = $"{Fmt.Bytes(snap.MemUsed)} of {Fmt.Bytes(snap.MemTotal)}";
        DiskText.Text = $"{snap.DiskPercent:0}%";
        NetText.Text = $"{Fmt.Bytes(snap.NetBytesPerSec)}/s";
        UpText.Text = $"Up {(int)snap.Uptime.TotalDays}d {snap.Uptime.Hours}h {snap.Uptime.Minutes}m";
        ProcText.Text = $"{snap.ProcessCount} processes";

        Draw(CpuGraph, _cpu);
        Draw(MemGraph, _mem);
        Draw(DiskGraph, _disk);

        // The check runs before the increment, so the first sample (tick 0) fills the table at
        // once.
        if (_tick++ % 2 == 0) // refresh the table every ~3 s
        {
            // The selection is remembered by PID because new row objects replace the old ones. If
            // that process has gone, FirstOrDefault gives null and nothing stays selected.
            var sel = (Procs.SelectedItem as ProcessRow)?.Pid;
            var procs = _mon.TopProcesses(60);
            Procs.ItemsSource = procs;
            if (sel is int p) Procs.SelectedItem = procs.FirstOrDefault(x => x.Pid == p);
        }
    }

    private static void Push(Queue<double> q, double v) { q.Enqueue(v); while (q.Count > 60) q.Dequeue(); }

    private static void Draw(Canvas c, Queue<double> q)
    {
        c.Children.Clear();
        double w = c.ActualWidth, h = c.ActualHeight;
        // A line needs at least two points and a canvas that has been laid out.
        if (w <= 0 || q.Count < 2) return;
        var pts = new PointCollection();
        int i = 0; int n = q.Count;
        foreach (var v in q)
            pts.Add(new System.Windows.Point(w * i++ / 59.0 + (60 - n) * w / 59.0, h - h * Math.Clamp(v, 0, 100) / 100.0));
        var area = new PointCollection(pts);
        // Drops down to the baseline at both ends to close the filled area.
        area.Add(new System.Windows.Point(pts[^1].X, h)); area.Add(new System.Windows.Point(pts[0].X, h));
        c.Children.Add(new Polygon { Points = area, Fill = Ui.Brush("AccentSoft") });
        c.Children.Add(new Polyline { Points = pts, Stroke = Ui.Brush("Accent"), StrokeThickness = 2 });
    }

    private async void Boost_Click(object sender, RoutedEventArgs e) => await Ui.RunAsync(sender, async () =>
    {
        var freed = await Task.Run(() => MemoryBoost.Run(true));
        await Core.Security.NetworkMonitor.FlushDnsAsync();
        Ui.Main.Notify("Boost complete", "Freed " + Fmt.Bytes(freed) + " of memory from idle apps and Windows' standby cache - the app you're using wasn't touched.",
            NotifyKind.Success, linger: true);
    }, "Boosting…");

    private void Explorer_Click(object sender, RoutedEventArgs e)
    {
        // A failure to end any one instance is ignored, and a new shell is started either way.
        foreach (var p in Process.GetProcessesByName("explorer")) { try { p.Kill(); } catch { } }
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
        History.Add("Performance", "Restarted Windows Explorer");
    }

    private void Kill_Click(object sender, RoutedEventArgs e)
    {
        if (Procs.SelectedItem is not ProcessRow r) return;
        if (!Ui.Confirm($"End {r.Name} (PID {r.Pid})? Unsaved work in it will be lost.", "Dranoto")) return;
        // Nothing is removed here; the row disappears on a later table refresh.
        if (!SystemMonitor.Kill(r.Pid)) Ui.Info("Windows wouldn't let Dranoto end that process (it may be protected).");
    }

    private async void Tweak_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: TweakRow row } cb) return;
        await Ui.RunAsync(null, async () =>
        {
            await row.T.SetAsync(cb.IsChecked == true);
            // New row objects make the bindings read each tweak's current state again.
            Tweaks.ItemsSource = _tweaks.Select(t => new TweakRow(t)).ToList();
        });
    }

    /// <summary>
    /// Only the timer needs stopping.
    /// </summary>
    public void Dispose() => _timer.Stop();

    /// <summary>
    /// Wraps a tweak for the list, adding a restart note and a star for recommended tweaks.
    /// </summary>
    public sealed record TweakRow(Tweak T)
    {
        public string Name => T.Name;
        public string Description => T.Description + (T.NeedsRestart ? " (restart needed)" : "");
        public bool IsApplied => T.IsApplied;
        public string Star => T.Recommended ? " ★" : "";
    }
}
