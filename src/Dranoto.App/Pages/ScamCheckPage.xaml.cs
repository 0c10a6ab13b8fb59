/*
 * Scores pasted text, such as an email or phone number, for scam risk and offers follow-up
 * actions. Check_Click sends the text to ScamChecker, shows the verdict, stores it in _last, and
 * then extracts an email or number into _reportValue and _reportKind. Report_Click and Block_Click
 * read only that saved state, so they act on the last checked text even if the box has been edited
 * since.
 */
using System.Windows.Controls;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

/// <summary>Paste a suspicious email or phone number → risk score + what to do.</summary>
public partial class ScamCheckPage : UserControl, IPage
{
    /// <summary>
    /// Verdict from the latest check. It stays null until a check has run.
    /// </summary>
    private ScamVerdict? _last;
    private string? _reportValue;
    private string? _reportKind;

    public ScamCheckPage() => InitializeComponent();

    public Task OnShownAsync()
    {
        // Convenience: pull a clipboard number/email straight in if the box is empty.
        if (string.IsNullOrWhiteSpace(Input.Text) && System.Windows.Clipboard.ContainsText())
        {
            var t = System.Windows.Clipboard.GetText().Trim();
            // Only clipboard text of 6 to 3999 characters is pulled in, and only if it has a link,
            // an at-sign, nine or more digits in a row, or a group like "0800 123" (four or more
            // digits, a space, three or more digits). Ordinary clipboard text is left alone.
            if (t.Length is > 5 and < 4000 && (t.Contains("http") || t.Contains('@') || System.Text.RegularExpressions.Regex.IsMatch(t, @"\d{9,}|\d{4,}\s\d{3,}")))
                Input.Text = t;
        }
        Input.Focus();
        return Task.CompletedTask;
    }

    private async void Check_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var text = Input.Text.Trim();
        if (text.Length == 0) return;
        await Ui.RunAsync(sender, async () =>
        {
            _last = await ScamChecker.CheckAsync(text);
            var v = _last;

            ResultCard.Visibility = System.Windows.Visibility.Visible;
            RiskText.Text = v.Risk.ToString();
            // Risk 70 and up is Bad, 15 to 69 is Warn, and below 15 is Good, so a risk of 40 gives
            // Warn. The level text reuses the same brush.
            Badge.Background = Ui.Brush(v.Risk >= 70 ? "Bad" : v.Risk >= 15 ? "Warn" : "Good");
            LevelText.Text = v.Level;
            LevelText.Foreground = Badge.Background;
            KindText.Text = $"{v.Kind} · risk score {v.Risk}/100" + (v.Community is { Reports: > 0 } ? $" · {v.Community.Reports} community report(s)" : "");
            AdviceText.Text = v.Advice;
            Reasons.ItemsSource = v.Reasons.Count > 0 ? v.Reasons.Select(r => "⚠  " + r).ToList()
                                                      : new List<string> { "✔  No known scam tricks found, and nobody has reported it." };

            // Decide what we can offer to do about it.
            _reportValue = System.Text.RegularExpressions.Regex.Match(text, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}").Value is { Length: > 0 } email
                ? email
                : System.Text.RegularExpressions.Regex.Match(text, @"\+?\d[\d\s\-()]{7,}\d").Value is { Length: > 0 } num ? num : null;
            // An email match in the text wins over a phone match, which needs at least nine
            // characters of digits, spaces, dashes or brackets and may start with +. With neither
            // match _reportValue is null, and both buttons check for that before using the kind.
            _reportKind = _reportValue?.Contains('@') == true ? "email" : "phone";

            ReportBtn.Visibility = _reportValue != null && v.Risk >= 15 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Report needs a risk of 15 or more. Block also needs an email and a risk of 35 or
            // more, so an email scoring 20 shows only Report.
            BlockBtn.Visibility = _reportKind == "email" && _reportValue != null && v.Risk >= 35 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ReportStatus.Text = "";
        }, "Checking…");
    }

    private async void Report_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_reportValue == null || _last == null) return;
        await Ui.RunAsync(sender, async () =>
        {
            // An email whose reasons mention impersonation ("Pretends" or "Claims") is filed as
            // Phishing, and anything else as Scam. Only the first three reasons go into the note.
            var reason = _reportKind == "email" && _last.Reasons.Any(r => r.Contains("Pretends") || r.Contains("Claims")) ? "Phishing" : "Scam";
            var resp = await SpamBankClient.ReportAsync(_reportValue, reason, string.Join("; ", _last.Reasons.Take(3)), "scamcheck");
            ReportStatus.Text = "✔ " + (string.IsNullOrWhiteSpace(resp) ? "Reported - thank you, this helps protect everyone." : resp);
        }, "Reporting…");
    }

    private async void Block_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_reportValue == null) return;
        await Ui.RunAsync(sender, async () =>
        {
            await SpamBankClient.ChangeMyListAsync("block", new[] { _reportValue });
            // The sync is started without being awaited. While Thunderbird is running it is
            // skipped, and the message says the block applies when Thunderbird closes.
            if (!ThunderbirdService.Running) _ = MailShield.SyncAndApplyAsync(false, null);
            ReportStatus.Text = "✔ " + _reportValue + " is blocked in every mail account" + (ThunderbirdService.Running ? " (applied next time Thunderbird closes)." : ".");
        }, "Blocking…");
    }

    private void Paste_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (System.Windows.Clipboard.ContainsText()) Input.Text = System.Windows.Clipboard.GetText();
    }

    private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Input.Clear();
        ResultCard.Visibility = System.Windows.Visibility.Collapsed;
        Input.Focus();
    }
}
