/*
 * Builds and shows a borderless, topmost popup menu near the mouse cursor from a mixed list of
 * entries: items, separators, section headers and rows of chips. Show first closes any menu still
 * open, then assembles a white rounded card with a brand header and one visual per entry, wiring
 * each clickable visual to close the window and then run its action. The static _open field is the
 * only state shared between calls. The window stays invisible until Loaded, when it is positioned
 * inside the work area and faded in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Dranoto.Core.Util;
using WinForms = System.Windows.Forms;

namespace Dranoto.App;

/// <summary>
/// A small, wide, rounded, fully light-themed tray menu. Every item can carry an icon and an
/// optional second line ("Sub") so feature rows explain what they do — nothing is cryptic.
/// </summary>
public static class TrayMenu
{
    /// <summary>
    /// The menu window currently on screen, or null; Show closes it before opening a new one.
    /// </summary>
    private static Window? _open;

    /// <summary>
    /// Icon is rendered as text, not an image; Danger paints icon and label with the "Bad" brush,
    /// and Bold only changes the label weight.
    /// </summary>
    public sealed record Item(string Icon, string Text, Action OnClick,
                              string? Sub = null, bool Bold = false, bool Danger = false);

    /// <summary>Shows the menu near the cursor. Entries: <see cref="Item"/> (incl. feature cards),
    /// "-" separator, string section header, or an <see cref="IEnumerable{Item}"/> (chips row).</summary>
    public static void Show(IEnumerable<object> entries)
    {
        // Any earlier menu is closed here, so at most one menu created by Show is left open.
        _open?.Close();
        // Opacity starts at 0 so the window is not seen before Loaded moves it; SizeToContent
        // gives real ActualWidth and ActualHeight for that placement.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Topmost = true, SizeToContent = SizeToContent.WidthAndHeight,
            Opacity = 0
        };

        // The 14-unit margin keeps the drop shadow inside the transparent window so it is not
        // clipped.
        var card = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(16), Margin = new Thickness(14),
            Padding = new Thickness(8), MinWidth = 270,
            Effect = new DropShadowEffect
            {
                BlurRadius = 30, ShadowDepth = 5, Opacity = 0.22,
                Color = Color.FromRgb(0x1C, 0x25, 0x41)
            }
        };
        var root = new StackPanel();

        // Header: big brand mark (native 128 source, crisp) + title + protection state.
        var header = new DockPanel { Margin = new Thickness(8, 6, 8, 8) };
        var mark = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/dranoto-128.png")),
            Width = 30, Height = 30, Margin = new Thickness(0, 0, 10, 0)
        };
        // High-quality scaling because the 128-pixel source is drawn at 30 units.
        RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
        DockPanel.SetDock(mark, Dock.Left);
        header.Children.Add(mark);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "Dranoto", FontWeight = FontWeights.SemiBold,
            FontSize = 14.5, Foreground = Ui.Brush("Text") });
        // Status text and colour both follow DranotoPause.Active.
        titles.Children.Add(new TextBlock
        {
            Text = DranotoPause.Active ? "⏸ Paused " + DranotoPause.Describe() : "● Protecting your PC",
            FontSize = 11.5, Foreground = DranotoPause.Active ? Ui.Brush("Warn") : Ui.Brush("Good")
        });
        header.Children.Add(titles);
        root.Children.Add(header);
        root.Children.Add(new Border { Height = 1, Background = Ui.Brush("Border"), Margin = new Thickness(6, 2, 6, 4) });
        foreach (var e in entries)
        {
            // The "-" case must stay before the general string case, or separators would show as
            // "-" headers; entries matching no case are skipped silently.
            switch (e)
            {
                case string s when s == "-":
                    root.Children.Add(new Border { Height = 1, Background = Ui.Brush("Border"), Margin = new Thickness(6, 4, 6, 4) });
                    break;
                case string s:
                    root.Children.Add(new TextBlock { Text = s.ToUpperInvariant(), FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Muted"),
                        Margin = new Thickness(12, 6, 0, 2) });
                    break;
                case IEnumerable<Item> chips:
                    // MaxWidth 260 makes the chips wrap onto further lines instead of widening the
                    // card.
                    var row = new WrapPanel { Margin = new Thickness(8, 2, 8, 4), MaxWidth = 260 };
                    foreach (var c in chips)
                    {
                        var chip = new Border
                        {
                            CornerRadius = new CornerRadius(10), Background = Ui.Brush("AccentSoft"),
                            Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(3),
                            Cursor = Cursors.Hand,
                            Child = new TextBlock { Text = c.Text, FontSize = 12,
                                Foreground = Ui.Brush("AccentDark"), FontWeight = FontWeights.SemiBold }
                        };
                        chip.MouseEnter += (_, _) =>
                        {
                            chip.Background = Ui.Brush("Accent");
                            ((TextBlock)chip.Child).Foreground = Brushes.White;
                        };
                        chip.MouseLeave += (_, _) =>
                        {
                            chip.Background = Ui.Brush("AccentSoft");
                            ((TextBlock)chip.Child).Foreground = Ui.Brush("AccentDark");
                        };
                        // The menu closes before the action runs, so a click runs OnClick only
                        // after the window is closed.
                        chip.MouseLeftButtonUp += (_, _) => { w.Close(); c.OnClick?.Invoke(); };
                        row.Children.Add(chip);
                    }
                    root.Children.Add(row);
                    break;
                case Item it:
                    var r = new Border
                    {
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 12, 8),
                        Cursor = Cursors.Hand, Background = Brushes.Transparent
                    };
                    var body = new DockPanel();
                    var ic = new TextBlock { Text = it.Icon, Width = 26, FontSize = 14,
                        Foreground = it.Danger ? Ui.Brush("Bad") : Ui.Brush("Accent"),
                        VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(ic, Dock.Left);
                    body.Children.Add(ic);
                    var cmd = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    cmd.Children.Add(new TextBlock { Text = it.Text, FontSize = 13.5,
                        FontWeight = it.Bold ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = it.Danger ? Ui.Brush("Bad") : Ui.Brush("Text") });
                    // The second line is added only when Sub is non-null.
                    if (it.Sub is not null)
                        cmd.Children.Add(new TextBlock { Text = it.Sub, FontSize = 11, Foreground = Ui.Brush("Muted") });
                    body.Children.Add(cmd);
                    r.Child = body;
                    r.MouseEnter += (_, _) => r.Background = Ui.Brush("AccentSoft");
                    r.MouseLeave += (_, _) => r.Background = Brushes.Transparent;
                    r.MouseLeftButtonUp += (_, _) => { w.Close(); it.OnClick?.Invoke(); };
                    root.Children.Add(r);
                    break;
            }
        }
        card.Child = root;
        w.Content = card;
        // Clicking elsewhere deactivates and closes the menu; any exception from Close here is
        // swallowed.
        w.Deactivated += (_, _) => { try { w.Close(); } catch { } };
        // Escape only reaches this handler because Loaded activates the window.
        w.KeyDown += (_, k) => { if (k.Key == Key.Escape) w.Close(); };
        // _open is cleared only if it still points at this window, so a closing old menu never
        // drops the reference to a newer one.
        w.Closed += (_, _) => { if (ReferenceEquals(_open, w)) _open = null; };
        w.Loaded += (_, _) =>
        {
            var src = PresentationSource.FromVisual(w);
            // M11 converts device pixels to DIPs: at 150% scaling it is about 0.667, so a cursor X
            // of 1500 px becomes 1000; with no presentation source the scale stays 1.0.
            double scale = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
            var c = WinForms.Cursor.Position; var wa = SystemParameters.WorkArea;
            // The menu opens up and left of the cursor, its right edge 20 and bottom edge 10 units
            // past it: cursor (1000, 800) with a 300×400 window gives left 720, top 410.
            double left = c.X * scale - w.ActualWidth + 20;
            double top = c.Y * scale - w.ActualHeight + 10;
            // Clamp into the work area: with Right 1920 and width 300, a left of 1700 becomes
            // min(1700, 1620) = 1620; if the window is wider than the area, Max lets the left edge
            // win.
            w.Left = Math.Max(wa.Left, Math.Min(left, wa.Right - w.ActualWidth));
            w.Top = Math.Max(wa.Top, Math.Min(top, wa.Bottom - w.ActualHeight));
            // quick fade-in
            w.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            // Activation gives the window focus, so Deactivated and Escape handling work.
            w.Activate();
        };
        // _open is set before the non-modal Show, which returns at once.
        _open = w; w.Show();
    }
}
