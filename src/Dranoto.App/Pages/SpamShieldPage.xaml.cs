/*
 * A WPF page where the user checks a phone number or email address against the spam service,
 * reports it, chooses the country area, edits their own block and allow lists, and scans
 * Thunderbird junk folders to report or trust the senders found there. OnShownAsync runs the
 * page's setup in order: Thunderbird status, an optional junk scan, categories from the service,
 * then the area card. Several handlers share a few fields: the category lists, the scanned junk
 * senders, the cached personal lists, and two flags. One flag stops overlapping scans and the
 * other hides selection changes the code makes itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class SpamShieldPage : UserControl, IPage
{
    /// <summary>
    /// Built-in category lists used until the service returns its own. The phone list applies when
    /// the query has no '@', and the email list otherwise.
    /// </summary>
    private SpamCategories _cats = new() { Phone = new() { "Scam", "Robocall", "Telemarketing", "Phishing", "Silent call", "Debt / claims", "Other" },
                                            Email = new() { "Phishing", "Scam", "Marketing spam", "Malware", "Extortion", "Other" } };
    /// <summary>
    /// Senders from the latest junk scan. ShowFound searches them, and trusting a sender removes it
    /// from this list.
    /// </summary>
    private List<JunkSender> _junk = new();
    /// <summary>
    /// Personal block and allow lists, fetched only by FindSender_Click. While this is null,
    /// ShowFound shows no results.
    /// </summary>
    private SpamBankClient.MyLists? _mine;
    /// <summary>
    /// Set for the whole scan so that a scan started by OnShownAsync and one started by the button
    /// don't run at the same time.
    /// </summary>
    private bool _scanning;
    private record AreaItem(string Code, string Label);   // "" = auto-detect
    private record FoundSender(string Sender, string Where);
    /// <summary>
    /// True while the code fills and selects AreaPick, so AreaPick_Changed ignores those selection
    /// changes.
    /// </summary>
    private bool _areaLoading;

    public SpamShieldPage()
    {
        InitializeComponent();
        // Typing or removing an '@' switches Category between the phone and email lists.
        Query.TextChanged += (_, _) => FillCategories();
        FillCategories();
        JunkCategory.ItemsSource = _cats.Email;
        // With the built-in list, index 2 is "Marketing spam".
        JunkCategory.SelectedIndex = 2;
    }

    public async Task OnShownAsync()
    {
        NotConfigured.Visibility = SpamBankClient.Configured ? Visibility.Collapsed : Visibility.Visible;
        RefreshTbStatus();
        CommunityChk.IsChecked = AppSettings.Load().UseCommunitySpamList;
        // A scan from the last 10 minutes whose senders this page hasn't loaded yet is rerun
        // without waiting for it.
        if (_junk.Count == 0 && ThunderbirdService.LastScanAt != default &&
            DateTime.Now - ThunderbirdService.LastScanAt <= TimeSpan.FromMinutes(10))
            _ = ScanAsync();
        // An older scan, or no scan at all (LastScanAt is default, so the gap is huge), starts a
        // scan here. It is awaited only at the end, so categories and the area load while it runs.
        var scan = DateTime.Now - ThunderbirdService.LastScanAt > TimeSpan.FromMinutes(10) ? ScanAsync() : Task.CompletedTask;
        if (SpamBankClient.Configured)
        {
            try
            {
                // If the service fails, the empty catch keeps the built-in categories.
                _cats = await SpamBankClient.CategoriesAsync();
                FillCategories();
                JunkCategory.ItemsSource = _cats.Email;
                // Math.Min keeps index 2 inside a shorter list. An empty list gives -1, which
                // leaves nothing selected.
                JunkCategory.SelectedIndex = Math.Min(2, _cats.Email.Count - 1);
            }
            catch { }
        }
        await ShowAreaAsync();
        await scan;
    }

    private async Task ShowAreaAsync()
    {
        // Settings are read again because DetectCountryAsync returns the updated settings, and the
        // rendering below uses them.
        var s = AppSettings.Load();
        // Detect once (every 12h) so the switcher can be filled; then render the results.
        if (SpamBankClient.Configured && (s.Country.Length != 2 || DateTime.Now - s.CountryChecked > TimeSpan.FromHours(12)
                                          || AreaPick.Items.Count == 0))
        {
            try
            {
                s = await SpamBankClient.DetectCountryAsync(null);
                if (AreaPick.Items.Count == 0)
                {
                    // Each country entry is an array: element 0 is the code, element 2 the name
                    // and element 3 the calling code, for example "Name  (+44)".
                    var li = await SpamBankClient.LocaleAsync(s.CountryManual ? s.Country : null, true);
                    var items = new List<AreaItem> { new("", "Automatic (detect)") };
                    if (li.Countries != null)
                        items.AddRange(li.Countries.Select(c => new AreaItem(c[0].GetString() ?? "",
                            c[2].GetString() + "  (+" + c[3].GetString() + ")")));
                    _areaLoading = true;
                    AreaPick.ItemsSource = items;
                    // A manual country that isn't in the list falls back to the "Automatic" entry
                    // at index 0.
                    AreaPick.SelectedItem = s.CountryManual ? items.FirstOrDefault(i => i.Code == s.Country) ?? items[0] : items[0];
                    _areaLoading = false;
                }
            }
            catch { }
        }
        // Without a valid two-letter code there is nothing to describe, so the card is hidden.
        if (s.Country.Length != 2) { AreaCard.Visibility = Visibility.Collapsed; return; }

        AreaCard.Visibility = Visibility.Visible;
        AreaCode.Text = s.Country;
        AreaTitle.Text = $"Spam protection for {s.CountryName}";
        // The first sentence is dropped when there is no calling code. N0 formats 12345 as
        // "12,345", and zero gives the "start the list" text instead.
        AreaDetail.Text = (s.CallingCode.Length > 0 ? $"Local numbers like {s.PhoneExample} are checked as +{s.CallingCode} automatically. " : "")
            + (s.LocalSpamNumbers > 0 ? $"{s.LocalSpamNumbers:N0} known spam numbers in your area." : "No local spam numbers listed yet - your reports start the list.");
        AreaAdvice.ItemsSource = s.LocalAdvice;
        AreaAuto.Text = s.CountryManual ? "Chosen by you" : "Detected from your connection";
        if (s.PhoneExample.Length > 0)
            Query.ToolTip = $"e.g. {s.PhoneExample}, +{s.CallingCode} … or someone@example.com";
    }

    /// <summary>
    /// Runs only on a selection made by the user. An empty code goes back to automatic detection,
    /// and any other code is passed on as the chosen country. Either way the card is redrawn
    /// afterwards.
    /// </summary>
    private async void AreaPick_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_areaLoading || AreaPick.SelectedItem is not AreaItem item) return;
        try
        {
            if (item.Code.Length == 0)
            {
                // Clearing CountryManual and resetting CountryChecked makes the 12-hour test in
                // ShowAreaAsync true, so the country is detected again.
                var s = AppSettings.Load(); s.CountryManual = false; s.CountryChecked = default; s.Save();
                await SpamBankClient.DetectCountryAsync(null);
            }
            else
                await SpamBankClient.DetectCountryAsync(item.Code);
            await ShowAreaAsync();
        }
        catch (Exception ex) { Ui.Info("Couldn't change area: " + ex.Message); }
    }

    /// <summary>
    /// Saves the setting first. When Thunderbird is open or no account has the filter yet, it stops
    /// there and reports that the change takes effect later; otherwise it syncs and applies the
    /// change now.
    /// </summary>
    private async void Community_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Load();
        s.UseCommunitySpamList = CommunityChk.IsChecked == true;
        s.Save();
        History.Add("Spam", "Known-spam protection " + (s.UseCommunitySpamList ? "on" : "off"));
        if (ThunderbirdService.Running || ThunderbirdService.AccountsWithFilter() == 0)
        {
            FindMsg.Text = "";
            TbStatus.Text = "Saved - applied to your accounts when Thunderbird is next closed.";
            return;
        }
        await Ui.RunAsync(null, async () =>
        {
            await MailShield.SyncAndApplyAsync();
            TbStatus.Text = s.UseCommunitySpamList
                ? "✔ Known-spam protection on in every account."
                : "Known-spam protection off - only your own block list is used.";
        }, "Updating…");
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) FindSender_Click(sender, e); }
    /// <summary>
    /// After the first search, each keystroke filters the cached lists locally without calling the
    /// service again.
    /// </summary>
    private void FindBox_Changed(object sender, TextChangedEventArgs e) { if (_mine != null) ShowFound(); }

    private async void FindSender_Click(object sender, RoutedEventArgs e)
    {
        if (!SpamBankClient.Configured) return;
        await Ui.RunAsync(sender as Button, async () =>
        {
            _mine = await SpamBankClient.MyListsAsync();
            ShowFound();
        }, "Searching…");
    }

    private void ShowFound()
    {
        var q = FindBox.Text.Trim().ToLowerInvariant();
        if (q.Length < 2 || _mine == null) { FindResults.Visibility = FindActions.Visibility = Visibility.Collapsed; return; }
        var allow = new HashSet<string>(_mine.Allow, StringComparer.OrdinalIgnoreCase);
        var found = _mine.Block.Where(b => !b.StartsWith('+') && b.Contains(q, StringComparison.OrdinalIgnoreCase))
                               .Select(b => new FoundSender(b, "your block list")).ToList();
        found.AddRange(_junk.Where(j => j.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
                                        && !found.Any(f => f.Sender.Equals(j.Email, StringComparison.OrdinalIgnoreCase)))
                            .Select(j => new FoundSender(j.Email, $"in Junk · {j.Account}")));
        found = found.Where(f => !allow.Contains(f.Sender)).Take(200).ToList();
        FindResults.ItemsSource = found;
        FindResults.Visibility = Visibility.Visible;
        FindActions.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FindMsg.Text = found.Count == 0 ? "" : "Select the senders that aren't spam.";
        // The placeholder row has an empty Where, so SelectedFound never returns it as a sender.
        if (found.Count == 0) FindResults.ItemsSource = new[] { new FoundSender("No blocked sender matches that.", "") };
        else FindResults.SelectAll();
    }

    /// <summary>
    /// Only rows with a non-empty Where are real senders; this skips the placeholder row.
    /// </summary>
    private List<string> SelectedFound() => FindResults.SelectedItems.OfType<FoundSender>()
        .Where(f => f.Where.Length > 0).Select(f => f.Sender).ToList();

    private async void NotSpam_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelectedFound();
        if (sel.Count == 0) return;
        await Ui.RunAsync(sender as Button, async () =>
        {
            // The sender is removed from the block list before being added to the allow list.
            // _mine takes the result of the second call, so the cache holds both changes.
            await SpamBankClient.ChangeMyListAsync("block", null, sel);   // remove
            _mine = await SpamBankClient.ChangeMyListAsync("allow", sel, null); // trust
            _junk.RemoveAll(j => sel.Contains(j.Email, StringComparer.OrdinalIgnoreCase));
            Junk.ItemsSource = null; Junk.ItemsSource = _junk;
            History.Add("Spam", $"Marked {sel.Count} sender(s) as not spam: {string.Join(", ", sel.Take(5))}");
            ShowFound();
            // While Thunderbird is open the sync is put off, and the message says so.
            FindMsg.Text = $"✔ {sel.Count} sender(s) unblocked and trusted in every account{(ThunderbirdService.Running ? " - applied when Thunderbird is next closed." : ".")}";
            if (!ThunderbirdService.Running) _ = MailShield.SyncAndApplyAsync();
        }, "Saving…");
    }

    private async void Unblock_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelectedFound();
        if (sel.Count == 0) return;
        await Ui.RunAsync(sender as Button, async () =>
        {
            _mine = await SpamBankClient.ChangeMyListAsync("block", null, sel);
            ShowFound();
            FindMsg.Text = $"✔ {sel.Count} sender(s) removed from your block list.";
            if (!ThunderbirdService.Running) _ = MailShield.SyncAndApplyAsync();
        }, "Saving…");
    }

    /// <summary>
    /// Shows the number of account folders, the number with the filter, and whether Thunderbird is
    /// open. The text is short when Thunderbird isn't installed.
    /// </summary>
    private void RefreshTbStatus()
    {
        if (!ThunderbirdService.Installed) { TbStatus.Text = "Thunderbird isn't installed for this Windows user."; return; }
        var accts = ThunderbirdService.Accounts();
        var withFilter = ThunderbirdService.AccountsWithFilter();
        TbStatus.Text = $"{accts.Count} mail account folder(s) found · Spam Quarantine filter active in {withFilter}"
                      + (ThunderbirdService.Running ? " · Thunderbird is open" : "");
    }

    // ---- Check ----
    private void FillCategories()
    {
        var list = Query.Text.Contains('@') ? _cats.Email : _cats.Phone;
        // The list is reassigned only when it changes, so the selected category survives typing
        // that keeps the same type.
        if (!ReferenceEquals(Category.ItemsSource, list)) { Category.ItemsSource = list; Category.SelectedIndex = 0; }
    }

    private void Query_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Check_Click(sender, e); }

    /// <summary>
    /// Looks up the trimmed query and shows the verdict, a badge colour, the report counts and up
    /// to 8 comments.
    /// </summary>
    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Query.Text)) return;
        await Ui.RunAsync(sender as Button, async () =>
        {
            var r = await SpamBankClient.LookupAsync(Query.Text.Trim());
            ResultBox.Visibility = Visibility.Visible;
            ResultValue.Text = r.Display ?? r.Value;
            VerdictText.Text = r.VerdictText;
            // "spam" maps to Bad, "likely_spam" and "suspicious" map to Warn, and any other
            // verdict maps to Accent.
            VerdictBadge.Background = Ui.Brush(r.Verdict switch
            {
                "spam" => "Bad",
                "likely_spam" or "suspicious" => "Warn",
                _ => "Accent",
            });
            // With 0 reporters the note from the service is shown, or a prompt if there is none.
            // Otherwise it lists the count, categories such as "Scam (3)", and any reports on the
            // same domain.
            ResultDetail.Text = r.Reporters == 0
                ? (r.Note ?? "Nobody has reported this yet. If it contacted you without permission, report it below.")
                : $"{r.Reporters} {(r.Reporters == 1 ? "person has" : "people have")} reported this · "
                  + string.Join(", ", r.Categories.Select(c => $"{c.Category} ({c.Count})"))
                  + (r.DomainReports > 0 ? $" · {r.DomainReports} other spam senders on this domain" : "");
            // A null Comments clears the list.
            ResultComments.ItemsSource = r.Comments?.Take(8).ToList();
        }, "Checking…");
    }

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Query.Text)) { ReportMsg.Text = "Enter the number or email above first."; return; }
        await Ui.RunAsync(sender, async () =>
        {
            // Uses "Other" when no category is selected. The service's reply is shown as the
            // message, and the comment box is cleared only if the report doesn't throw.
            ReportMsg.Text = await SpamBankClient.ReportAsync(Query.Text.Trim(), Category.SelectedItem as string ?? "Other",
                Comment.Text, "dranoto-win");
            Comment.Clear();
        }, "Reporting…");
    }

    private void OpenWeb_Click(object sender, RoutedEventArgs e)
    {
        if (SpamBankClient.Configured) ShellLauncher.Open(SpamBankClient.BaseUrl + "/spam");
    }

    // ---- Block (Thunderbird junk folders) ----
    private async void ScanJunk_Click(object sender, RoutedEventArgs e) => await Ui.RunAsync(sender, ScanAsync, "Scanning…");

    /// <summary>
    /// Runs only when Thunderbird is installed and no other scan is running. It replaces _junk with
    /// the new scan result and builds one status line per account.
    /// </summary>
    private async Task ScanAsync()
    {
        if (_scanning || !ThunderbirdService.Installed) return;
        _scanning = true;
        try
        {
            TbStatus.Text = "Scanning the Junk/Spam folders of every Thunderbird account…";
            _junk = await ThunderbirdService.JunkSendersAsync();
            Junk.ItemsSource = _junk;
            JunkActions.Visibility = _junk.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            JunkMsg.Text = "";
            var report = ThunderbirdService.LastScan;
            // An account with 0 folders gets the "not synced" text, and the tip below is added for
            // it.
            var detail = string.Join("\n", report.Select(a =>
                "   • " + a.Account + ": " + (a.Folders == 0 ? "no Junk folder synced yet" : $"{a.Seen} sender(s) in {a.Folders} junk folder(s)")));
            TbStatus.Text = (_junk.Count == 0 ? $"Scanned {report.Count} account(s) - no junk senders found." : $"Scanned {report.Count} account(s) - {_junk.Count} senders found. Untick any that aren't spam, then report.")
                          + (detail.Length > 0 ? "\n" + detail : "")
                          + (report.Any(a => a.Folders == 0) ? "\nTip: open an account's Junk folder in Thunderbird once so it syncs, and Dranoto will include it next time." : "");
        }
        finally { _scanning = false; }
    }

    private void JunkAll_Click(object sender, RoutedEventArgs e)
    {
        var on = JunkAll.IsChecked == true;
        foreach (var j in _junk) j.Selected = on;
        Junk.ItemsSource = null; Junk.ItemsSource = _junk;   // refresh checkboxes
    }

    private async void NotSpamJunk_Click(object sender, RoutedEventArgs e)
    {
        // On a DataGrid the first CommitEdit commits the cell and the second commits the row, so a
        // checkbox that was just clicked counts.
        Junk.CommitEdit();                                   // ← commit any checkbox still in edit mode
        Junk.CommitEdit();
        // Entries starting with '@' are left out of the trusted senders.
        var sel = _junk.Where(j => j.Selected).Select(j => j.Email).Where(x => !x.StartsWith('@')).ToList();
        if (sel.Count == 0) { JunkMsg.Text = "Tick the senders that aren't spam first."; return; }
        await Ui.RunAsync(sender, async () =>
        {
            await MailShield.NotSpamAsync(sel);
            _junk.RemoveAll(j => sel.Contains(j.Email, StringComparer.OrdinalIgnoreCase));
            Junk.ItemsSource = null; Junk.ItemsSource = _junk;
            JunkMsg.Text = $"✔ {sel.Count} sender(s) trusted - unblocked everywhere and any report withdrawn.";
        }, "Saving…");
    }

    private async void ReportJunk_Click(object sender, RoutedEventArgs e)
    {
        var sel = _junk.Where(j => j.Selected).ToList();
        if (sel.Count == 0) return;
        // Nothing is sent unless the user confirms.
        if (!Ui.Confirm($"Report {sel.Count} sender(s) to Spam Quarantine as \"{JunkCategory.SelectedItem}\"?\n\nOnly report senders that emailed you without permission.", "Dranoto")) return;
        await Ui.RunAsync(sender, async () =>
        {
            int ok = 0, fail = 0;
            string? limit = null;
            foreach (var j in sel)
            {
                // The position shown is the current sender, counting successes and failures.
                JunkMsg.Text = $"Reporting {ok + fail + 1}/{sel.Count}…";
                try { await SpamBankClient.ReportAsync(j.Email, JunkCategory.SelectedItem as string ?? "Marketing spam", "", "dranoto-thunderbird"); ok++; }
                catch (Exception ex) { fail++; if (ex.Message.Contains("limit")) { limit = ex.Message; break; } }
                // A 120 ms pause between reports spaces out the requests.
                await Task.Delay(120);
            }
            // A "limit" message that stopped the loop ends the summary in place of the thanks.
            JunkMsg.Text = $"Reported {ok} sender(s){(fail > 0 ? $", {fail} failed" : "")}. {limit ?? "Thank you!"}";
        }, "Reporting…");
    }

    private void Protect_Click(object sender, RoutedEventArgs e) => Ui.Main.Navigate("Mail");

    private void RemoveFilter_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // RemoveFilter returns the number of accounts changed. The status line is refreshed
            // before the confirmation is shown, and any error message is shown instead.
            var n = ThunderbirdService.RemoveFilter();
            RefreshTbStatus();
            Ui.Info($"Removed the Dranoto filter from {n} account(s).");
        }
        catch (Exception ex) { Ui.Info(ex.Message); }
    }
}
