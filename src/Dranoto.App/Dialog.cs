/*
 * Builds a themed modal window in code and blocks until it closes, returning true only when the
 * primary button's click handler ran. The accent brush and glyph come from the dialog kind. The
 * card stacks a title row with a badge, the wrapped message, an optional caller-supplied input
 * control and the buttons. Both button handlers write one captured result flag before closing the
 * window. The Loaded handler fades and scales the card in and then sets focus. A visible main
 * window, when there is one, becomes the owner and is slightly dimmed while the dialog is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Dranoto.App;

/// <summary>In-app, visually themed replacement for every native message box.</summary>
public static class Dialog
{
    /// <summary>Pops a themed modal. <paramref name="input"/> optionally adds a text box / password box.</summary>
    public static bool Show(string title, string message, DialogKind kind = DialogKind.Info,
        string primary = "OK", string? secondary = null, Control? input = null)
    {
        // With no visible main window the dialog has no owner, so it gets a taskbar entry, stays
        // topmost and centres on the screen instead.
        var owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(o => o.IsVisible);
        // Opacity starts at 0 so the fade-in in Loaded begins from invisible. The chromeless,
        // transparent window lets the card's rounded corners and shadow show.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height, Width = 460,
            ShowInTaskbar = owner == null, Topmost = owner == null,
            Title = "Dranoto", WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, Opacity = 0,
        };
        (Brush accent, string glyph) = kind switch
        {
            DialogKind.Danger => (Ui.Brush("Bad"), "!"),
            DialogKind.Warning => (Ui.Brush("Warn"), "!"),
            DialogKind.Success => (Ui.Brush("Good"), "✓"),
            DialogKind.Question => (Ui.Brush("Accent"), "?"),
            _ => (Ui.Brush("Accent"), "i"),
        };

        // The 18-unit margin leaves room inside the transparent window for the drop shadow to
        // render.
        var card = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(18), Margin = new Thickness(18),
            Padding = new Thickness(26, 24, 26, 20),
            Effect = new DropShadowEffect { BlurRadius = 34, ShadowDepth = 6, Opacity = 0.22, Color = Color.FromRgb(28, 37, 65) },
        };
        var stack = new StackPanel();

        // Title row with a coloured glyph badge.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var badge = new Grid { Width = 42, Height = 42, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
        badge.Children.Add(new Ellipse { Fill = accent, Opacity = 0.14 });
        badge.Children.Add(new TextBlock { Text = glyph, Foreground = accent, FontSize = 20, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        head.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("Text") });
        stack.Children.Add(head);

        // The left margin of 56 is the badge width (42) plus its right margin (14), so the message
        // lines up under the title text. The bottom gap shrinks to 12 when an input follows.
        stack.Children.Add(new TextBlock
        {
            Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("Muted"),
            FontSize = 13.5, LineHeight = 20, Margin = new Thickness(56, 0, 0, input == null ? 22 : 12),
            MaxHeight = 420,
        });
        if (input != null) { input.Margin = new Thickness(56, 0, 0, 22); stack.Children.Add(input); }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Closing the window any other way leaves this false.
        var result = false;
        if (secondary != null)
        {
            var no = new Button { Content = secondary, IsCancel = true, MinWidth = 96, Margin = new Thickness(0, 0, 10, 0) };
            no.Click += (_, _) => { result = false; w.Close(); };
            actions.Children.Add(no);
        }
        var yes = new Button
        {
            Content = primary, IsDefault = true, MinWidth = 96, Margin = new Thickness(0),
            Style = (Style)Application.Current.Resources[kind == DialogKind.Danger ? "DangerSolid" : "Primary"],
        };
        yes.Click += (_, _) => { result = true; w.Close(); };
        // Without a secondary button, Escape activates the primary button, so dismissing a
        // one-button dialog returns true.
        if (secondary == null) yes.IsCancel = true;
        actions.Children.Add(yes);
        stack.Children.Add(actions);

        card.Child = stack;
        w.Content = card;
        // DragMove throws if the button is no longer pressed when it runs, so that failure is
        // swallowed.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) try { w.DragMove(); } catch { } };

        w.Loaded += (_, _) =>
        {
            w.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            // The card grows from 96% to full size about its centre while the window fades in.
            card.RenderTransform = new ScaleTransform(0.96, 0.96);
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            var grow = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            ((ScaleTransform)card.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            ((ScaleTransform)card.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            (input ?? yes).Focus();
        };
        // The owner's opacity is restored only after ShowDialog returns, because that call blocks
        // until the dialog closes.
        if (owner != null) owner.Opacity = 0.97;
        w.ShowDialog();
        if (owner != null) owner.Opacity = 1;
        return result;
    }
}
