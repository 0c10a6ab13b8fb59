/*
 * Runs the breach-check page. It keeps a list of watched email addresses in the saved settings and
 * looks each one up through SpamBankClient. It shows the combined breaches newest first, and it
 * checks a typed password's breach count through PasswordVault. Adding or removing an address
 * saves the settings and then calls OnShownAsync to rebind the list.
 */
using System.Windows;
using System.Windows.Controls;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;
using Dranoto.Core.Vault;

namespace Dranoto.App.Pages;

public partial class BreachGuardPage : UserControl, IPage
{
    public BreachGuardPage() => InitializeComponent();

    public Task OnShownAsync()
    {
        // ToList binds a new list each time, so the list box is refreshed by replacing its source.
        Emails.ItemsSource = AppSettings.Load().BreachEmails.ToList();
        return Task.CompletedTask;
    }

    void AddEmail_Click(object s, RoutedEventArgs e)
    {
        // Trimming and lower-casing let Contains catch duplicates that differ only in case or
        // spacing. The check that follows only looks for an "@" and a ".".
        var v = EmailBox.Text.Trim().ToLowerInvariant();
        if (!v.Contains('@') || !v.Contains('.')) { Ui.Info("Enter a valid email address."); return; }
        var st = AppSettings.Load();
        if (!st.BreachEmails.Contains(v)) st.BreachEmails.Add(v);
        st.Save();
        EmailBox.Clear();
        _ = OnShownAsync();
    }

    void RemoveEmail_Click(object s, RoutedEventArgs e)
    {
        if (Emails.SelectedItem is not string v) return;
        var st = AppSettings.Load();
        st.BreachEmails.Remove(v);
        st.Save();
        _ = OnShownAsync();
    }

    /// <summary>
    /// Pairs each breach with the address it was found for, so one grid can hold the results for
    /// every address.
    /// </summary>
    public sealed record Row(string Email, BreachInfo B);

    async void CheckEmails_Click(object s, RoutedEventArgs e)
    {
        await Ui.RunAsync(s, async () =>
        {
            var rows = new List<Row>();
            foreach (var em in AppSettings.Load().BreachEmails)
            {
                EmailStatus.Text = "Checking " + em + "…";
                try
                {
                    var found = await SpamBankClient.BreachesAsync(em);
                    rows.AddRange(found.Select(b => new Row(em, b)));
                }
                catch (Exception ex) { EmailStatus.Text = ex.Message; return; }
                // Waits 1.6 seconds between address lookups.
                await Task.Delay(1600);
            }
            // Sorted by breach date, newest first.
            Breaches.ItemsSource = rows.OrderByDescending(r => r.B.Date).ToList();
            EmailStatus.Text = rows.Count == 0 ? "✔ No breaches found for your addresses." : $"⚠ Found in {rows.Count} breach(es). See what leaked below.";
            EmailStatus.Foreground = Ui.Brush(rows.Count == 0 ? "Good" : "Bad");
            History.Add("BreachGuard", $"Checked {AppSettings.Load().BreachEmails.Count} email(s): {rows.Count} breach(es)");
        }, "Checking…");
    }

    async void CheckPw_Click(object s, RoutedEventArgs e)
    {
        // An empty password box does nothing.
        if (Pw.Password.Length == 0) return;
        await Ui.RunAsync(s, async () =>
        {
            var n = await PasswordVault.BreachCountAsync(Pw.Password);
            PwResult.Text = n == 0
                ? "✔ Not found in any known breach."
                : $"⚠ Seen {n:N0} times in breaches - don't use this password.";
            PwResult.Foreground = Ui.Brush(n == 0 ? "Good" : "Bad");
            // The password is cleared once the result is shown.
            Pw.Clear();
        }, "Checking…");
    }

    void Vault_Click(object s, RoutedEventArgs e) => Ui.Main.Navigate("Vault");
}
