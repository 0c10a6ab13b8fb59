/*
 * Shows DRANOTO's own notification cards, stacked bottom-right above the taskbar. Show and
 * ShowRestart both run on the UI dispatcher: they evict the oldest card once four are open, build
 * a ToastWindow, record it in Open and call Restack before the window is shown. Restack places the
 * newcomer 24 units below its slot so that its Loaded animation slides it up, and moves every
 * other card to its new slot. When a card closes, its Closed handler removes it from Open and
 * restacks the rest.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using Dranoto.Core.Util;

namespace Dranoto.App;

/// <summary>
/// Slack-style notifications, DRANOTO's own: stack up in the bottom-right corner, slide in with
/// a cubic-out ease, each repositioning to its neighbour's slot as one closes. Left accent rail
/// by severity, rounded card with a soft shadow. Clicking a toast without an action opens DRANOTO;
/// nothing sticky is stolen.
///
/// Notification discipline: by default DRANOTO speaks only on critical trouble and exceeded
/// allowances. Everything else stays quiet unless the user (notify-all) or the action itself
/// (userInitiated) asks.
/// </summary>
public static class Toasts
{
    /// <summary>
    /// Open cards, oldest first and newest last; it is read and changed only inside
    /// Dispatcher.Invoke callbacks, so only the UI thread touches it.
    /// </summary>
    private static readonly List<ToastWindow> Open = [];

    /// <summary>Whether this kind of toast is allowed to appear right now.</summary>
    public static bool ShouldShow(NotifyKind kind, bool userInitiated)
    {
        // The checks run in order, so Critical gets past do-not-disturb and pause, but those two
        // silence even user-initiated toasts. With NotifyAll off, an unrequested Info or Success
        // toast is dropped while a Warning still shows.
        if (kind == NotifyKind.Critical) return true;                 // trouble always speaks
        if (DoNotDisturb.Active || DranotoPause.Active) return false; // quiet hours / scheduled pause
        if (userInitiated) return true;                               // you asked, it answers
        return AppSettings.Load().NotifyAll || kind == NotifyKind.Warning;
    }

    public static void Show(string title, string text, NotifyKind kind = NotifyKind.Info,
                            string? actionLabel = null, Action? onAction = null, bool userInitiated = false, TimeSpan? stay = null)
    {
        // The message is logged before filtering, so suppressed toasts still reach the log.
        Log.Info($"[notify:{kind}] {title} - {text}");
        if (!ShouldShow(kind, userInitiated)) return;
        // Invoke is synchronous, so a caller on a worker thread waits until the card has been
        // created and shown.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Open.Count >= 4)
            {
                // Dismiss only starts the fade; the card's Closed handler later calls Open.Remove,
                // which finds nothing because it is already gone, and then restacks.
                var oldest = Open[0]; Open.RemoveAt(0); oldest.Dismiss();
            }
            ToastWindow w = new(title, text, kind, actionLabel, onAction, stay: stay);
            w.Closed += (_, _) => { Open.Remove(w); Restack(); };
            Open.Add(w);
            // Must run before Show so Top and TargetTop are set when the Loaded slide-in reads
            // TargetTop.
            Restack(w);
            w.Show();
        });
    }

    /// <summary>
    /// Skips ShouldShow, so the restart prompt appears even during do-not-disturb or a scheduled
    /// pause.
    /// </summary>
    public static void ShowRestart(Action restartNow, Action later)
    {
        Log.Info("[notify:restart] Restart needed to finish updates");

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Open.Count >= 4) { var oldest = Open[0]; Open.RemoveAt(0); oldest.Dismiss(); }
            // stays up for two minutes and offers "Later" besides "Restart now"
            ToastWindow w = new(
                title: "Restart needed",
                text: "Updates are installed and need a restart to finish. Save your work, then restart when it suits you.",
                NotifyKind.Warning, "Restart now", restartNow,
                secondLabel: "Later", onSecond: later,
                stay: TimeSpan.FromMinutes(2), glyph: "⟳");
            w.Closed += (_, _) => { Open.Remove(w); Restack(); };
            Open.Add(w);
            Restack(w);
            w.Show();
        });
    }

    /// <summary>
    /// Walks from newest to oldest, giving each card its height plus a 10-unit gap. Example:
    /// work-area bottom 1040 gives 1026; a newest card 118 high lands at Top 908, and the next
    /// card's bottom edge is at 898.
    /// </summary>
    private static void Restack(ToastWindow? initial = null)
    {
        var wa = SystemParameters.WorkArea;
        double bottom = wa.Bottom - 14;
        // stack upwards from the bottom-right corner, newest at the bottom
        for (int i = Open.Count - 1; i >= 0; i--)
        {
            var t = Open[i];
            t.UpdateLayout();
            // Height is NaN because the window sizes to its content; before the first show
            // ActualHeight can still be 0, so 118 serves as an estimate.
            double h = double.IsNaN(t.Height) ? (t.ActualHeight > 0 ? t.ActualHeight : 118) : t.Height;
            bottom -= h;
            // Width is fixed at 380, so every card shares the same left edge, 14 units in from the
            // work-area's right side.
            t.Left = wa.Right - t.Width - 14;
            if (t == initial) { t.Top = bottom + 24; t.TargetTop = bottom; } // newcomers slide up into place
            else t.SlideTo(bottom);
            bottom -= 10;
        }
    }

    private sealed class ToastWindow : Window
    {
        /// <summary>
        /// Final Top for the slide-in animation started in Loaded; set by Restack.
        /// </summary>
        public double TargetTop;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Set by the first Dismiss so repeated clicks, ticks or evictions start only one fade and
        /// one Close.
        /// </summary>
        private bool _closing;

        public ToastWindow(string title, string text, NotifyKind kind, string? actionLabel, Action? onAction,
                           string? secondLabel = null, Action? onSecond = null, TimeSpan? stay = null, string? glyph = null)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            // Not activating the window keeps keyboard focus in whatever the user was doing.
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            Width = 380;
            SizeToContent = SizeToContent.Height;
            // Starts invisible; the Loaded handler fades it to 1.
            Opacity = 0;

            Brush accent = kind switch
            {
                NotifyKind.Critical => Ui.Brush("Bad"),
                NotifyKind.Warning => Ui.Brush("Warn"),
                NotifyKind.Success => Ui.Brush("Good"),
                _ => Ui.Brush("Accent"),
            };

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(10), // room for the drop shadow inside the transparent window
                BorderBrush = new SolidColorBrush(Color.FromRgb(220, 226, 238)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.18, Color = Color.FromRgb(28, 37, 65) },
            };

            var grid = new Grid();
            // Columns: the 5-wide accent rail, the icon, the text stack taking the remaining
            // width, and the close glyph.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // accent rail
            var rail = new Border { Background = accent, CornerRadius = new CornerRadius(14, 0, 0, 14) };
            grid.Children.Add(rail);

            var icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/dranoto.png")), Width = 34, Height = 34, Margin = new Thickness(14, 16, 10, 16), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(icon, 1);
            grid.Children.Add(icon);

            var stack = new StackPanel { Margin = new Thickness(0, 14, 0, 14) };
            stack.Children.Add(new TextBlock { Text = "DRANOTO", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = accent, Margin = new Thickness(0, 0, 0, 2) });
            stack.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Text"), TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = Ui.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            // A button appears only when both label and callback are given; a second button is
            // added only inside this branch, so it never shows without a primary one.
            if (actionLabel != null && onAction != null)
            {
                var btn = new Button { Content = actionLabel, Style = (Style)Application.Current.Resources["Primary"], HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 5, 12, 5), FontSize = 12 };
                btn.Click += (_, _) => { onAction(); Dismiss(); };
                if (secondLabel != null)
                {
                    var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    var second = new Button { Content = secondLabel, Margin = new Thickness(8, 10, 0, 0), Padding = new Thickness(12, 5, 12, 5), FontSize = 12 };
                    second.Click += (_, _) => { onSecond?.Invoke(); Dismiss(); };
                    row.Children.Add(btn); row.Children.Add(second);
                    stack.Children.Add(row);
                }
                else stack.Children.Add(btn);
            }
            Grid.SetColumn(stack, 2);
            grid.Children.Add(stack);

            var close = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.Brush("Muted"), Margin = new Thickness(10, 12, 14, 0), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top };
            close.MouseLeftButtonUp += (_, _) => Dismiss();
            Grid.SetColumn(close, 3);
            grid.Children.Add(close);

            card.Child = grid;
            Content = card;

            // clicking the body opens DRANOTO when the toast has no action of its own
            card.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks on the close glyph bubble up to the card; this stops them from also
                // opening the main window.
                if (e.OriginalSource is TextBlock tb && tb.Text == "✕") return;
                // Cards that carry an action ignore clicks on the body.
                if (onAction == null) { Ui.Main.ShowFromTrayPublic(); Dismiss(); }
            };

            // Defaults: Critical stays 3600 seconds (an hour), Warning 12, others 6; a given stay
            // overrides all three.
            _timer = new DispatcherTimer { Interval = stay ?? TimeSpan.FromSeconds(kind == NotifyKind.Critical ? 3600 : kind == NotifyKind.Warning ? 12 : 6) };
            _timer.Tick += (_, _) => Dismiss();
            // Hovering pauses the countdown; leaving starts it again from the full interval.
            MouseEnter += (_, _) => _timer.Stop();
            MouseLeave += (_, _) => _timer.Start();

            Loaded += (_, _) =>
            {
                // slide up into place while fading in
                BeginAnimation(TopProperty, new DoubleAnimation(TargetTop, TimeSpan.FromMilliseconds(260))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
                // The countdown starts only once the card is loaded, not when it is constructed.
                _timer.Start();
                if (kind is NotifyKind.Warning or NotifyKind.Critical) System.Media.SystemSounds.Exclamation.Play();
            };
        }

        public void SlideTo(double top)
        {
            // Replaces any running Top animation, including a slide-in still in progress, and
            // animates from the current position.
            BeginAnimation(TopProperty, new DoubleAnimation(top, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        public void Dismiss()
        {
            if (_closing) return;
            _closing = true;
            _timer.Stop();
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
            // Close raises Closed, which lets Toasts drop the card and restack the others.
            fade.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
