/*
 * Runs the security test, shows its score and per-group results, and applies fixes. RunAsync
 * awaits SecurityTest.RunAsync, stores the list in _results and calls Render, which fills the
 * score, pass and fail tiles and rebuilds one card per result group. Fix buttons carry their
 * TestResult in Tag. Fix_Click and FixAll_Click call the result's Fix delegate and then rerun the
 * whole test so the display shows the new state. Until a run happens in this page instance,
 * OnShownAsync shows the last saved summary instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dranoto.Core.Security;

namespace Dranoto.App.Pages;

public partial class SecurityTestPage : UserControl, IPage
{
    /// <summary>
    /// Results of the latest run. The list stays empty until a run finishes, which is how
    /// OnShownAsync decides whether to fall back to the saved summary.
    /// </summary>
    private List<TestResult> _results = new();
    public SecurityTestPage() => InitializeComponent();

    /// <summary>
    /// Refreshes the definitions header every time the page appears. The score tiles are filled
    /// from the saved summary only while no live run exists, so older data never overwrites fresher
    /// results.
    /// </summary>
    public Task OnShownAsync()
    {
        DefText.Text = $"v{SecurityTest.Current.Version}";
        DefSub.Text = $"{SecurityTest.Current.RiskyPorts.Count} exposed-service checks";
        if (_results.Count == 0)
        {
            var last = SecurityTest.LastSummary();
            if (last is not null)
            {
                ScoreText.Text = $"{last.Score}/100";
                PassText.Text = last.Passed.ToString();
                FailText.Text = last.Failed.ToString();
                // Shows the run time as day, short month and 24-hour time.
                ScoreSub.Text = $"Last run {last.When:d MMM HH:mm}";
            }
        }
        return Task.CompletedTask;
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync(sender);

    private async Task RunAsync(object? sender)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // Each progress message replaces the status line. The line is cleared once the run
            // returns.
            var prog = new Progress<string>(m => Status.Text = m);
            _results = await SecurityTest.RunAsync(prog);
            Status.Text = "";
            Render();
        }, "Testing…");
    }

    private void Render()
    {
        // Info results count in neither the pass tile nor the fail tile. For example, a score of
        // 70 gets the Muted brush and "Some gaps to close", while 85 or more gets Accent.
        int score = SecurityTest.ScoreOf(_results);
        int failed = _results.Count(r => !r.Passed && !r.Info);
        ScoreText.Text = $"{score}/100";
        ScoreText.Foreground = Ui.Brush(score >= 85 ? "Accent" : "Muted");
        ScoreSub.Text = score >= 85 ? "Well defended" : score >= 60 ? "Some gaps to close" : "Easy target - fix the gaps";
        PassText.Text = _results.Count(r => r.Passed && !r.Info).ToString();
        FailText.Text = failed.ToString();
        DefText.Text = $"v{SecurityTest.Current.Version}";
        DefSub.Text = $"{SecurityTest.Current.RiskyPorts.Count} exposed-service checks · updated {SecurityTest.Current.Updated}";
        // Shows the fix-all button only when at least one non-informational failure has a Fix
        // delegate.
        FixAllBtn.Visibility = _results.Any(r => !r.Passed && !r.Info && r.Fix is not null) ? Visibility.Visible : Visibility.Collapsed;

        // Cards are rebuilt from scratch on every render, so any earlier buttons and their
        // handlers are discarded.
        Groups.Children.Clear();
        foreach (var group in _results.GroupBy(r => r.Group))
        {
            var card = new Border { Style = (Style)FindResource("CardBorder") };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = group.Key, Style = (Style)FindResource("H2") });
            // Ordering on a bool puts false before true, so unpassed rows come first. OrderBy is
            // stable, so the order within each half is kept.
            foreach (var r in group.OrderBy(r => r.Passed))
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
                // The button is added before the icon and text so it keeps the right edge. The
                // text is the last child, so it fills the space that remains.
                if (!r.Passed && r.Fix is not null)
                {
                    var btn = new Button { Content = r.FixLabel ?? "Fix", VerticalAlignment = VerticalAlignment.Center, Tag = r };
                    btn.Click += Fix_Click;
                    DockPanel.SetDock(btn, Dock.Right);
                    row.Children.Add(btn);
                }
                // A passed result shows the tick even if it is also marked Info.
                var icon = new TextBlock
                {
                    Text = r.Passed ? "✔" : r.Info ? "ⓘ" : "✖",
                    FontSize = 16,
                    Width = 28,
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = r.Passed ? Ui.Brush("Accent") : r.Info ? Ui.Brush("Muted") :
                        new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35))
                };
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);

                var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                text.Children.Add(new TextBlock { Text = r.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = r.Detail, Foreground = r.Passed ? Ui.Brush("Muted") : Ui.Brush("Text"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = r.Why, Foreground = Ui.Brush("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                row.Children.Add(text);
                panel.Children.Add(row);
            }
            card.Child = panel;
            Groups.Children.Add(card);
        }
    }

    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose button is not tagged with a result that has a Fix.
        if ((sender as Button)?.Tag is not TestResult r || r.Fix is null) return;
        await Ui.RunAsync(sender, async () =>
        {
            var msg = await r.Fix();
            Ui.Main.Notify("Security test", msg, NotifyKind.Success);
        }, "Fixing…");
        // Reruns the full test, passing RunBtn as the sender, so the list reflects the fix.
        await RunAsync(RunBtn);
    }

    private async void FixAll_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // Skips results whose Id starts with "tamper". The empty catch means one failing fix
            // does not stop the rest of the loop.
            foreach (var r in _results.Where(r => !r.Passed && !r.Info && r.Fix is not null && !r.Id.StartsWith("tamper")))
            {
                Status.Text = "Fixing: " + r.Name;
                try { await r.Fix!(); } catch { }
            }
        }, "Fixing…");
        await RunAsync(RunBtn);
    }
}
