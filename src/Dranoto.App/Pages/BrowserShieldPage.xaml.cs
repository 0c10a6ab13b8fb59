/*
 * Runs a page that manages browser protection tweaks, a web tune-up, and the installed browser
 * extensions, each with a risk rating the user can act on. OnShownAsync first re-reads the tweak
 * states, then loads the extensions, then shows the last tune-up report. After any change to an
 * extension, the handlers reload the extension list, so the summary, the bulk-remove button and
 * the per-row buttons reflect the new state. Trusted extension keys are kept in AppSettings, which
 * is loaded and saved on each change. Each extension is wrapped in an ExtRow, whose computed
 * properties set the row colour and which buttons it shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Dranoto.Core.Performance;
using Dranoto.Core.Privacy;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages {
    /// <summary>
    /// Interaction logic for BrowserShieldPage.xaml
    /// </summary>
    public partial class BrowserShieldPage : UserControl, IPage {
        /// <summary>
        /// These tweak lists are built once per page. Refresh re-reads the state of these same
        /// Tweak objects rather than fetching new ones.
        /// </summary>
        private readonly List<Tweak> _sec = BrowserShield.Security();
        private readonly List<Tweak> _anti = BrowserShield.AntiTrack();
        /// <summary>
        /// Holds the result of the latest LoadExtensions. RemoveRisky_Click filters this cached
        /// list, not the live browser state.
        /// </summary>
        private List<BrowserExtension> _ext = [];

        public BrowserShieldPage() {
            InitializeComponent();
        }
        public async Task OnShownAsync() {
            await Refresh();
            await LoadExtensions();
            ShowTune();
        }

        // ------------------------------------------------------------ web tune-up

        private void ShowTune() {
            // A null report means the tune-up has never run. The Secure DNS tip is appended only
            // when the report shows it off.
            var r = WebTuneUp.LastReport;
            TuneStatus.Text = r is null
                ? "Not run yet."
                : $"Last tune-up {r.When:ddd dd MMM HH:mm}: {r.Summary}" +
                  (r.SecureDns ? "" : "  Tip: turn on Secure DNS (Privacy page) for faster, safer lookups.");
        }

        /// <summary>
        /// The spinner is shown before the work and collapsed after it. The Progress is created
        /// inside Task.Run, where there is no UI synchronization context, so each message is
        /// marshalled back with Dispatcher.Invoke.
        /// </summary>
        private async void Tune_Click(object sender, RoutedEventArgs e) {
            TuneBusy.Visibility = Visibility.Visible;
            await Ui.RunAsync(sender, async () => {
                var r = await Task.Run(() => WebTuneUp.RunAsync(new Progress<string>(m => Dispatcher.Invoke(() => TuneStatus.Text = m))));
                // The run is recorded only after RunAsync has returned a report.
                QuietScheduler.MarkRan("Web tune-up");
                ShowTune();
                await Refresh();
                await LoadExtensions();

                Ui.Main.Notify("Web tune-up done", r.Summary + " Restart your browser to feel the difference.", NotifyKind.Success);
            }, "Tuning…");
            TuneBusy.Visibility = Visibility.Collapsed;
        }

        // ------------------------------------------------------------ extensions

        private async Task LoadExtensions() {
            _ext = await Task.Run(BrowserShield.Extensions);
            Ext.ItemsSource = _ext.Select(x => new ExtRow { X = x }).ToList();

            // Only extensions still needing action are counted. For example, 2 high and 1 medium
            // give "2 high-risk and 1 medium-risk…"; when both counts are zero, the total checked
            // is shown instead.
            var high = _ext.Count(x => x.NeedsAction && x.RawRisk == "High");
            var med = _ext.Count(x => x.NeedsAction && x.RawRisk == "Medium");
            ExtSummary.Text = high + med == 0
                ? $"✔ {_ext.Count} extension(s) checked - nothing needs your attention."
                : $"{high} high-risk and {med} medium-risk extension(s) need a decision. Remove the ones you don't use, or click “I trust it” to stop the warning.";
            // Uses the same filter as RemoveRisky_Click, so the button appears only when that
            // handler would have something to remove.
            RemoveRiskyBtn.Visibility = _ext.Any(x => x.NeedsAction && x.RawRisk == "High" && x.CanRemove) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Maps the clicked control's Tag back to its extension. It yields null when the sender
        /// isn't a FrameworkElement or the Tag isn't an ExtRow, and the handlers then return
        /// silently.
        /// </summary>
        private static BrowserExtension? Of(object sender) => (sender as FrameworkElement)?.Tag is ExtRow r ? r.X : null;

        private async void Remove_Click(object sender, RoutedEventArgs e) {
            if (Of(sender) is not { } x) return;
            if (!Ui.Confirm($"Remove “{x.Name}” from {x.Browser}?\n\n{x.Browser} will switch it off and uninstall it the next time it starts. You can bring it back with “Allow again”.",
                    "Dranoto"))
                return;

            await Ui.RunAsync(sender, async () => {
                await Task.Run(() => BrowserShield.BlockExtension(x));
                Untrust(x); // it's gone now, so the Trusted entry would be stale
                await LoadExtensions();
                Ui.Main.Notify("Extension removed", $"{x.Name} will be removed when {x.Browser} restarts.", NotifyKind.Success);
            });
        }

        private async void RemoveRisky_Click(object sender, RoutedEventArgs e) {
            var list = _ext.Where(x => x.NeedsAction && x.RawRisk == "High" && x.CanRemove).ToList();
            if (list.Count == 0) return;
            if (!Ui.Confirm($"Remove {list.Count} high-risk extension(s)?\n\n• " + string.Join("\n• ", list.Select(x => x.Name + " (" + x.Browser + ")")) +
                            "\n\nThey're uninstalled when each browser restarts and can be allowed again later.", "Dranoto"))
                return;

            await Ui.RunAsync(sender, async () => {
                // The blocks run one after another on a single background thread. List.ForEach
                // stops at the first call that throws.
                await Task.Run(() => list.ForEach(BrowserShield.BlockExtension));
                await LoadExtensions();
                Ui.Main.Notify("Risky extensions removed", $"{list.Count} extension(s) will be removed when your browsers restart.", NotifyKind.Success);
            }, "Removing…");
        }

        private async void Allow_Click(object sender, RoutedEventArgs e) {
            if (Of(sender) is not { } x) return;

            await Ui.RunAsync(sender, async () => {
                await Task.Run(() => BrowserShield.AllowExtension(x));
                await LoadExtensions();
                // Shown only when allowing worked; a failure is reported by RunAsync instead.
                Ui.Info($"{x.Name} is allowed again. Reinstall it from the {x.Browser} web store if it was already removed.");
            });
        }

        private async void Trust_Click(object sender, RoutedEventArgs e) {
            if (Of(sender) is not { } x) return;
            var st = AppSettings.Load();
            // The Contains check keeps the trusted list free of duplicates. Save runs either way.
            if (!st.TrustedExtensions.Contains(x.Key)) st.TrustedExtensions.Add(x.Key);
            st.Save();
            History.Add("Browser", $"Marked extension {x.Name} ({x.Browser}) as trusted");
            await LoadExtensions();
        }

        private async void Untrust_Click(object sender, RoutedEventArgs e) {
            if (Of(sender) is not { } x) return;
            Untrust(x);
            await LoadExtensions();
        }

        private static void Untrust(BrowserExtension x) {
            var st = AppSettings.Load();
            // Settings are written only when Remove returns true, that is, when the key was
            // actually present.
            if (st.TrustedExtensions.Remove(x.Key)) st.Save();
        }

        private void OpenPage_Click(object sender, RoutedEventArgs e) {
            if (Of(sender) is not { } x) return;
            // A null exe means there is no way to launch the extensions page, so the user gets a
            // manual instruction instead.
            var (exe, arg) = BrowserShield.ExtensionPage(x);
            if (exe is null) {
                Ui.Info($"Open {x.Browser} and go to its Extensions page to manage “{x.Name}”.");
                return;
            }
            // A launch failure is shown as a message rather than escaping the click handler.
            try { ShellLauncher.Run(exe, arg); }
            catch (Exception ex) { Ui.Info($"Couldn't open {x.Browser}: {ex.Message}"); }
        }

        // ------------------------------------------------------------ protections

        private async Task Refresh() {
            foreach (var t in _sec.Concat(_anti))
                try { await t.RefreshAsync(); } catch { /* one failed check shouldn't break the page */ }
            // The row lists are rebuilt only after every tweak has refreshed, so the bindings pick
            // up the new states.
            Sec.ItemsSource = _sec.Select(t => new PerformancePage.TweakRow(t)).ToList();
            Anti.ItemsSource = _anti.Select(t => new PerformancePage.TweakRow(t)).ToList();
        }

        private async void Tweak_Click(object sender, RoutedEventArgs e) {
            if (sender is not CheckBox cb || cb.Tag is not PerformancePage.TweakRow row) return;
            // After setting the tweak, Refresh rebuilds the rows, so the checkbox ends up showing
            // the tweak's re-read state rather than just the click.
            await Ui.RunAsync(null, async () => { await row.T.SetAsync(cb.IsChecked == true); await Refresh(); });
        }

        private async void All_Click(object sender, RoutedEventArgs e) {
            await Ui.RunAsync(sender, async () => {
                // Only recommended tweaks that aren't already applied are set, one at a time,
                // followed by a single Refresh.
                foreach (var t in _sec.Concat(_anti).Where(t => t.Recommended && !t.IsApplied))
                    await t.SetAsync(true);
                await Refresh();
                Ui.Info("Done. Restart your browsers for the protections to take effect.");
            }, "Applying…");
        }

        // extension row for the Extensions list: shows where it came from and what it can read
        public sealed class ExtRow {
            public required BrowserExtension X { get; init; }
            /// <summary>
            /// For example, Browser "Chrome", Profile "Work" and Version "1.2" give "  ·  Chrome
            /// (Work)  ·  v1.2". A profile of "" or "Default", or an empty version, is left out.
            /// </summary>
            public string Sub => "  ·  " + X.Browser + (X.Profile is "" or "Default" ? "" : " (" + X.Profile + ")") + (X.Version.Length > 0 ? "  ·  v" + X.Version : "");
            public string WhyText => X.Why.Length > 0 ? "Can: " + X.Why : "Limited permissions.";
            /// <summary>
            /// The colour follows the displayed Risk, not RawRisk. Any value not listed falls back
            /// to the Accent brush.
            /// </summary>
            public Brush RiskBrush => Ui.Brush(X.Risk switch { "High" => "Bad", "Medium" => "Warn", "Removed" => "Muted", "Trusted" => "Good", _ => "Accent" });
            /// <summary>
            /// Remove is shown for unblocked, removable extensions whose raw risk isn't Low, or
            /// that are trusted. Blocked ones get Allow instead.
            /// </summary>
            public Visibility RemoveVis => (!X.Blocked && X.CanRemove && X.RawRisk != "Low") || (!X.Blocked && X.CanRemove && X.Trusted) ? Visibility.Visible : Visibility.Collapsed;
            public Visibility TrustVis => X.NeedsAction ? Visibility.Visible : Visibility.Collapsed;
            public Visibility AllowVis => X.Blocked ? Visibility.Visible : Visibility.Collapsed;
            /// <summary>
            /// Untrust is shown only for trusted extensions that aren't blocked.
            /// </summary>
            public Visibility UntrustVis => X.Trusted && !X.Blocked ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
