/*
 * Fills the page's toggles from saved settings, reads Thunderbird's identities, accounts and
 * existing filter senders on a worker thread, then fetches the user's block and allow lists from
 * the spam server. Apply_Click closes Thunderbird if it is open, runs the sync-and-apply step,
 * reports the counts and reopens the app. Option_Click saves the toggles and reapplies at once
 * when the community setting changes. The block and allow handlers normalise input through Clean,
 * send it to the server and store the lists it returns in _lists, which ShowLists redraws from.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages
{
    // Turns on Mail Shield across every account inside Thunderbird, and is the place where
    // Dranoto's community spam list is switched on.
    public partial class MailShieldPage : UserControl, IPage
    {
        private static readonly Regex Valid = new Regex(
            @"^(@([a-z0-9-]+\.)+[a-z]{2,24}|[a-z0-9._%+\-']+@([a-z0-9-]+\.)+[a-z]{2,24})$");

        /// <summary>
        /// Holds the last lists returned by the server; every list call replaces it and ShowLists
        /// only reads it, and it starts empty so ShowLists works before the first fetch.
        /// </summary>
        private SpamBankClient.MyLists _lists = new SpamBankClient.MyLists();
        /// <summary>
        /// While true, Option_Click returns at once, so settings are not written back while
        /// OnShownAsync is still copying them into the toggles.
        /// </summary>
        private bool _loading;

        public MailShieldPage()
        {
            InitializeComponent();
        }

        // ---- Shown ----------------------------------------------------------

        public async Task OnShownAsync()
        {
            _loading = true;
            var s = AppSettings.Load();
            CommunitySw.IsChecked = s.UseCommunitySpamList;
            ShareSw.IsChecked = s.ShareBlockedSpam;
            LearnSw.IsChecked = s.AutoLearnJunk;
            BreachSw.IsChecked = s.TagBreachedSenders;
            AutoSw.IsChecked = s.AutoUpdateThunderbirdFilter;
            _loading = false;

            // The three lookups run together on one pool thread and come back as a tuple, keeping
            // the UI thread free.
            var (ids, accounts, withFilter) = await Task.Run(() => (
                ThunderbirdService.Identities(),
                ThunderbirdService.Accounts(),
                ThunderbirdService.AccountsWithFilter()));

            // Picks up filters the user created themselves inside Thunderbird, so blocking a
            // sender there blocks everywhere.
            var found = await Task.Run(ThunderbirdService.FilterSenders);
            // Names at most three distinct accounts: senders found in accounts a, b, c and d list
            // only a, b, c.
            FiltersFound.Text = found.Count == 0
                ? "No existing block / delete / junk filters found in your accounts."
                : $"Found {found.Count} sender(s) in your existing block / delete / junk filters" +
                  $" ({string.Join(", ", found.Select(f => f.Account).Distinct().Take(3))}). " +
                  "They're added to your block list and applied to every account.";

            // Counts only accounts that already carry the filter, not all accounts found.
            AccCount.Text = withFilter.ToString();
            Identities.Text = ThunderbirdService.Installed
                ? $"{accounts.Count} account(s) found: {string.Join(", ", accounts.Select(a => a.Server))}" +
                  (ids.Count > 0 ? $"\nYour addresses: {string.Join(", ", ids)}" : "")
                : "Thunderbird isn't installed for this Windows user.";

            // The property pattern matches only when LastApplied has a value, binding it to t;
            // otherwise the not-set-up text is shown.
            Status.Text = MailShield.LastApplied is { } t
                ? $"Last protected {t:dd MMM HH:mm}" +
                  (ThunderbirdService.Running ? " · Thunderbird is open - close it to update protection" : "")
                : "Not set up yet - click “Protect all accounts now”.";

            // Without a configured server the status text built above is replaced, and the list
            // fetch and junk learning are skipped.
            if (!SpamBankClient.Configured)
            {
                Status.Text = "Set the Spam Quarantine server in Settings first.";
                return;
            }

            try
            {
                _lists = await SpamBankClient.MyListsAsync();
                ShowLists();

                // Keep every account learning from its own Junk folder between syncs.
                if (s.AutoLearnJunk && ThunderbirdService.Installed &&
                    DateTime.Now - ThunderbirdService.LastScanAt > TimeSpan.FromMinutes(10))
                {
                    // Reached only when auto-learning is on, Thunderbird is installed and the last
                    // scan is over ten minutes old, so reopening the page doesn't rescan every
                    // time.
                    var learned = await MailShield.LearnFromJunkAsync();
                    var accScans = ThunderbirdService.LastScan;
                    // Counts accounts whose scan found at least one folder against all scanned
                    // accounts, e.g. "2 of 3 account(s)".
                    Status.Text += $"\nJunk folders scanned in {accScans.Count(a => a.Folders > 0)} of {accScans.Count} account(s)" +
                                   (learned > 0 ? $" · learned {learned} new spammer(s)" : "");
                    if (learned > 0)
                    {
                        // The block list is fetched again only when learning added senders, since
                        // otherwise it hasn't changed.
                        _lists = await SpamBankClient.MyListsAsync();
                        ShowLists();
                    }
                }
            }
            catch (Exception ex) { Status.Text = "Couldn't reach the Spam Quarantine: " + ex.Message; }
        }

        private void ShowLists()
        {
            // Entries starting with '+' are hidden; the query is lowercased and matched with a
            // case-sensitive Contains, and an empty query shows every remaining entry.
            var q = BlockFilter.Text.Trim().ToLowerInvariant();
            // Community senders are added to Thunderbird, not listed by hand.
            BlockList.ItemsSource = _lists.Block.Where(b => !b.StartsWith('+') &&
                (q.Length == 0 || b.Contains(q))).ToList();
            AllowList.ItemsSource = _lists.Allow;
            // Counts all personal entries regardless of the filter text, formatted with group
            // separators (1234 becomes "1,234" in English cultures).
            PersonalCount.Text = _lists.Block.Count(b => !b.StartsWith('+')).ToString("N0");
        }

        /// <summary>
        /// Each keystroke only refilters the cached _lists; no server call is made.
        /// </summary>
        private void Filter_Changed(object sender, TextChangedEventArgs e) => ShowLists();

        // ---- Turn it on -----------------------------------------------------

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Holds whatever CloseAsync returns, launched again in the finally block to bring the
            // app back.
            string? reopen = null;
            if (ThunderbirdService.Running)
            {
                if (!Ui.Confirm("Thunderbird will close for a moment so Dranoto can write the protection " +
                        "into every account, then it reopens automatically.\n\nContinue?", "Dranoto"))
                    return;
                Status.Text = "Closing Thunderbird…";
                reopen = await ThunderbirdService.CloseAsync();
                // Checked again after the close attempt; if Thunderbird is still running, nothing
                // is written.
                if (ThunderbirdService.Running)
                {
                    Ui.Info("Thunderbird didn't close. Close it yourself, then click again.");
                    return;
                }
            }

            // Shown before the work starts and collapsed in the finally block, so it clears even
            // when the sync throws.
            Busy.Visibility = Visibility.Visible;
            await Ui.RunAsync(sender, async () =>
            {
                try
                {
                    // Progress created here on the UI thread posts each message back to it, so
                    // setting Status from the callback is allowed.
                    var r = await MailShield.SyncAndApplyAsync(LearnSw.IsChecked == true,
                        new Progress<string>(m => this.Status.Text = m));
                    PersonalCount.Text = r.Personal.ToString("N0");
                    CommunityCount.Text = r.Community.ToString("N0");
                    // The breach count is shown only while the breach toggle is on; otherwise the
                    // field reads "off".
                    BreachCount.Text = BreachSw.IsChecked == true ? r.BreachDomains.ToString("N0") : "off";
                    AccCount.Text = r.Accounts.ToString();
                    Status.Text = $"✔ {r.Accounts} account folder(s) protected · {r.Blocked:N0} senders blocked" +
                                  (r.Learned > 0 ? $" · learned {r.Learned} new spammers from your Junk folders" : "");

                    // Sharing learned senders with everyone else - quiet, in the background.
                    _ = Task.Run(() => MailShield.ShareBlockedAsync());

                    Ui.Main.Notify("Mail Shield is on", $"{r.Accounts} mail account folder(s) protected.",
                        NotifyKind.Success);
                }
                finally
                {
                    // Runs whether or not the sync succeeded, so Thunderbird is reopened either
                    // way; launch errors are swallowed.
                    Busy.Visibility = Visibility.Collapsed;
                    // Reopen the app the user uses, since Thunderbird was closed for them.
                    if (reopen != null)
                        try { ShellLauncher.Run(reopen, ""); } catch { }
                }
                // Reached only if the sync didn't throw, since the exception passes through the
                // finally block.
                _lists = await SpamBankClient.MyListsAsync();
                ShowLists();
                // Replaces the account summary with per-account scan results, e.g. "Scanned: work
                // (12 spammer(s)) · home (no spam folder synced)".
                var scan = ThunderbirdService.LastScan;
                if (scan.Count > 0)
                    Identities.Text = "Scanned: " + string.Join(" · ", scan.Select(a => a.Account + " (" +
                        (a.Folders == 0 ? "no spam folder synced"
                                        : $"{a.Seen} spammer(s)") + ")"));
            }, "Protecting…");
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var s = AppSettings.Load();
            var newCommunity = CommunitySw.IsChecked == true;
            // Only a change to the community toggle triggers a reapply; the other toggles are just
            // saved.
            var changed = newCommunity != s.UseCommunitySpamList;
            s.UseCommunitySpamList = newCommunity;
            s.ShareBlockedSpam = ShareSw.IsChecked == true;
            s.AutoLearnJunk = LearnSw.IsChecked == true;
            s.TagBreachedSenders = BreachSw.IsChecked == true;
            s.AutoUpdateThunderbirdFilter = AutoSw.IsChecked == true;
            s.Save();

            // Take the community list out (or put it back) right away.
            if (changed && !ThunderbirdService.Running && ThunderbirdService.AccountsWithFilter() > 0)
            {
                // Reapplies without junk learning and isn't awaited; ContinueWith runs off the UI
                // thread, so the status is set through the Dispatcher, and a failed run leaves the
                // status unchanged.
                _ = MailShield.SyncAndApplyAsync(false).ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                        Dispatcher.Invoke(() => Status.Text = newCommunity
                            ? "✔ Known-spam protection on in every account"
                            : "Known-spam protection off - only your own list is used");
                });
            }
            else if (changed) Status.Text = "Saved - applied when Thunderbird is next closed.";
        }

        // ---- Block / allow --------------------------------------------------

        private static string? Clean(string raw)
        {
            var v = raw.Trim().ToLowerInvariant().Trim('<', '>');
            // "shop.com" becomes "@shop.com"; anything still failing Valid, including empty input,
            // returns null.
            if (v.Length > 0 && !v.Contains('@') && v.Contains('.')) v = "@" + v; // a bare domain
            return Valid.IsMatch(v) ? v : null;
        }

        private async void AddBlock_Click(object sender, RoutedEventArgs e)
        {
            var v = Clean(BlockBox.Text);
            if (v == null) { Ui.Info("Enter an email address (offers@shop.com) or a domain (@shop.com)."); return; }
            // Only whole-domain blocks ask for confirmation; single addresses go straight through.
            if (v.StartsWith('@') && !Ui.Confirm(
                    "Block EVERY sender at " + v + "? Don't do this for big email providers like @gmail.com.", "Dranoto"))
                return;

            await Ui.RunAsync(sender, async () =>
            {
                // The server answers with the updated lists, which replace _lists; only full
                // addresses are reported, and a failed report is ignored.
                _lists = await SpamBankClient.ChangeMyListAsync("block", new[] { v });
                // Optionally report the sender as marketing spam too.
                if (ReportToo.IsChecked == true && !v.StartsWith('@'))
                    try { await SpamBankClient.ReportAsync(v, "Marketing spam", "", "dranoto-mailshield"); } catch { }
                // The box is cleared only after the server call returns.
                BlockBox.Clear();
                ShowLists();
            });
        }

        private async void AddAllow_Click(object sender, RoutedEventArgs e)
        {
            var v = Clean(AllowBox.Text);
            if (v == null) { Ui.Info("Enter an email address or a domain (@yourbank.co.uk)."); return; }
            await Ui.RunAsync(sender, async () =>
            {
                _lists = await SpamBankClient.ChangeMyListAsync("allow", new[] { v });
                AllowBox.Clear();
                ShowLists();
            });
        }

        private async void RemoveBlock_Click(object sender, RoutedEventArgs e)
        {
            // Only entries visible under the current filter can be selected, and the '+' entries
            // are never shown, so they can't be removed here.
            var sel = BlockList.SelectedItems.Cast<string>().ToList();
            if (sel.Count == 0) return;
            await Ui.RunAsync(sender, async () =>
            {
                _lists = await SpamBankClient.ChangeMyListAsync("block", remove: sel);
                ShowLists();
            });
        }

        private async void RemoveAllow_Click(object sender, RoutedEventArgs e)
        {
            var sel = AllowList.SelectedItems.Cast<string>().ToList();
            if (sel.Count == 0) return;
            await Ui.RunAsync(sender, async () =>
            {
                _lists = await SpamBankClient.ChangeMyListAsync("allow", remove: sel);
                ShowLists();
            });
        }

        private void CopyKey_Click(object sender, RoutedEventArgs e)
        {
            // Puts the key in the box as well as on the clipboard, so the user can see what was
            // copied.
            KeyBox.Text = SpamBankClient.UserKey;
            Clipboard.SetText(KeyBox.Text);
        }

        private async void SetKey_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled prompt returns null and becomes an empty string, which ends the handler
            // below.
            var key = (Ui.Prompt("Paste the Dranoto key from your other PC. This PC will then share its " +
                "block and trust lists:", "Use existing key") ?? "").Trim();
            if (string.IsNullOrEmpty(key)) return;
            // A key must be 32 to 128 letters, digits, underscores or hyphens.
            if (!Regex.IsMatch(key, "^[A-Za-z0-9_-]{32,128}$")) { Ui.Info("That doesn't look like a Dranoto key."); return; }
            // The key is saved and the box masked, then the page reloads so the lists shown are
            // the ones tied to the new key.
            var s = AppSettings.Load(); s.UserKey = key; s.Save();
            KeyBox.Text = "••••••••••••••••••••••••••••••";
            await OnShownAsync();
        }
    }
}
