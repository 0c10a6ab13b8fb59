/*
 * Shows a page of attack defences: three blocked-attack counters from PcStats, a readiness score
 * and one row per AiDefence item returned by AiShield.CheckAsync. LoadAsync fills the counters,
 * runs the check off the UI thread, stores the result in _items and then calls Render, which
 * rebuilds every row from that field. The ClickFix toggle, the self-report checkboxes, successful
 * fixes and Fix All all end by calling LoadAsync again, so rows are redrawn from a fresh check
 * rather than edited in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class AiShieldPage : UserControl, IPage
{
    /// <summary>
    /// Holds the latest successful check; if a check throws, the previous list is kept.
    /// </summary>
    List<AiDefence> _items = new();

    public AiShieldPage() => InitializeComponent();

    public async Task OnShownAsync() => await LoadAsync();

    async Task LoadAsync()
    {
        var t = PcStats.Totals();
        ClickFixText.Text = $"{t.ClickFixBlocked:N0}";
        ExploitText.Text = $"{t.ExploitsBlocked:N0}";
        SignInText.Text = $"{t.SignInAttacks:N0}";
        // Placeholder while the check runs; if the check throws, the method returns early, so this
        // and the old rows stay on screen.
        ScoreText.Text = "…";

        try { _items = await Task.Run(AiShield.CheckAsync); }
        catch (Exception ex) { Log.Warn("AI Shield check: " + ex.Message); return; }

        var done = _items.Count(i => i.Done);
        ScoreText.Text = $"{done} / {_items.Count}";
        // Integer thresholds: with 6 items, 5 or 6 done is Good, 3 or 4 is Warn (6 / 2 = 3) and 0
        // to 2 is Bad; an empty list counts as Good because 0 >= -1.
        ScoreText.Foreground = Ui.Brush(done >= _items.Count - 1 ? "Good" : done >= _items.Count / 2 ? "Warn" : "Bad");
        // An empty list also reads as fully prepared.
        ScoreSub.Text = done == _items.Count ? "Fully prepared" : $"{_items.Count - done} defence(s) to go";
        // Uses the same filter as FixAll_Click, so the button shows only when that loop has work
        // to do.
        FixAllBtn.Visibility = _items.Any(i => !i.Done && i.Kind == "fix" && i.Fix != null && i.Link == null)
            ? Visibility.Visible : Visibility.Collapsed;
        Render();
    }

    void Render()
    {
        List.Children.Clear();
        // False sorts before true, so unfinished items come first; OrderBy is stable, so the
        // check's order holds within each group.
        foreach (var d in _items.OrderBy(i => i.Done))
        {
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 10) };

            var dot = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top,
                Background = Ui.Brush(d.Done ? "Good" : (d.Kind == "you" ? "Muted" : "Warn"))
            };
            dot.Child = new TextBlock
            {
                Text = d.Done ? "✔" : (d.Kind == "you" ? "?" : "!"),
                Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            DockPanel.SetDock(actions, Dock.Right);

            // The clickfix id is tested before Kind, so that item always gets the switch.
            if (d.Id == "clickfix")
            {
                var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = d.Done, VerticalAlignment = VerticalAlignment.Center, ToolTip = "ClickFix guard on/off" };
                // Saves the guard setting, then reloads so the row shows the state the check now
                // reports.
                sw.Click += (_, _) => { var s = AppSettings.Load(); s.ClickFixGuard = sw.IsChecked == true; s.Save(); _ = LoadAsync(); };
                actions.Children.Add(sw);
            }
            else if (d.Kind == "you")
            {
                var cb = new CheckBox { Content = "I've done this", IsChecked = d.Done, VerticalAlignment = VerticalAlignment.Center };
                cb.Click += (_, _) => { Mark(d.Id, cb.IsChecked == true); _ = LoadAsync(); };
                var url = d.Link;
                // Only web links get a How button; a "dranoto:" link on a self-report item shows
                // nothing.
                if (url != null && url.StartsWith("http"))
                {
                    var howBtn = new Button { Content = "How", Margin = new Thickness(0, 0, 8, 0) };
                    howBtn.Click += (_, _) => ShellLauncher.Open(url);
                    actions.Children.Add(howBtn);
                }
                actions.Children.Add(cb);
            }
            else if (d.FixLabel != null)
            {
                // A finished item keeps its button only when it has a Link, so navigation stays
                // reachable; such a button keeps the default style.
                if (!d.Done || d.Link != null)
                {
                    var fix = new Button { Content = d.FixLabel };
                    if (!d.Done) fix.Style = (Style)FindResource("Primary");
                    fix.Click += async (s, _) =>
                    {
                        // Strips the scheme before navigating, e.g. "dranoto:settings" becomes
                        // "settings".
                        if (d.Link != null && d.Link.StartsWith("dranoto:")) { Ui.Main.Navigate(d.Link["dranoto:".Length..]); return; }
                        // On failure the warning is shown and no reload happens; with neither a
                        // navigation link nor Fix, the click does nothing.
                        if (d.Fix != null) await Ui.RunAsync(s, async () =>
                        {
                            try { var msg = await Task.Run(d.Fix); Ui.Main.Notify(d.Title, msg, NotifyKind.Success); await LoadAsync(); }
                            catch (Exception ex) { Ui.Main.Notify(d.Title, ex.Message, NotifyKind.Warning); }
                        }, "Applying…");
                    };
                    actions.Children.Add(fix);
                }
            }
            row.Children.Add(actions);

            var textCol = new StackPanel();
            textCol.Children.Add(new TextBlock
            {
                FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                Inlines = { new Run(d.Title), new Run("   " + d.Status) { Foreground = Ui.Brush(d.Done ? "Good" : "Warn"), FontWeight = FontWeights.Normal, FontSize = 12 } }
            });
            textCol.Children.Add(new TextBlock { Text = d.Detail, Style = (Style)FindResource("Sub"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            row.Children.Add(textCol);

            List.Children.Add(row);
            // A divider follows every row, including the last.
            List.Children.Add(new Border { Height = 1, Background = Ui.Brush("Border"), Opacity = .6 });
        }
    }

    /// <summary>
    /// Records a user's self-report for the five known ids; any other id leaves the settings
    /// unchanged but still saves them.
    /// </summary>
    static void Mark(string id, bool on)
    {
        var s = AppSettings.Load();
        switch (id)
        {
            case "safeword": s.AiSafeWordSet = on; break;
            case "passkeys": s.AiPasskeysSet = on; break;
            case "verify": s.AiVerifyRule = on; break;
            case "agents": s.AiAgentRule = on; break;
            case "share": s.AiShareLess = on; break;
        }
        s.Save();
    }

    async void FixAll_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            var msgs = new List<string>();
            // Items with any Link are left out here. A single click on one whose link starts with
            // "dranoto:" navigates instead of running Fix.
            foreach (var d in _items.Where(i => !i.Done && i.Kind == "fix" && i.Fix != null && i.Link == null))
            {
                // Fixes run one at a time, and a failure is kept as a titled message so the rest
                // still run.
                try { msgs.Add(await Task.Run(d.Fix!)); }
                catch (Exception ex) { msgs.Add(d.Title + ": " + ex.Message); }
            }
            // When nothing ran, no notice is shown, but the page still reloads.
            if (msgs.Count > 0) Ui.Main.Notify("Attack Shield", string.Join(" · ", msgs), NotifyKind.Success);
            await LoadAsync();
        }, "Applying…");
    }

    /// <summary>
    /// Reruns the full load under the same busy wrapper the fix buttons use.
    /// </summary>
    async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await Ui.RunAsync(sender, LoadAsync, "Checking…");
}
