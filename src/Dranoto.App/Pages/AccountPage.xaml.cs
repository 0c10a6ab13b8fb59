/*
 * Drives the account screen of the app, with sign-in and sign-up, the licence, the list of linked
 * PCs, passkeys and the passkey-approved destructive actions. Render is the single place that
 * turns AccountService.Current and KillSwitch state into visible controls, and nearly every
 * handler ends by calling it so the screen matches the service. Click handlers wrap their work in
 * Ui.RunAsync with a busy label. Browser-based waits share one cancellation source, so starting a
 * new wait cancels the one before it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dranoto.Core.Account;
using Dranoto.Core.Security;

namespace Dranoto.App.Pages;

public partial class AccountPage : UserControl, IPage
{
    public AccountPage()
    {
        InitializeComponent();
        // Changed may be raised off the UI thread, so Render is queued through the Dispatcher
        // rather than called directly; any account change redraws the page.
        AccountService.Changed += () => Dispatcher.BeginInvoke(Render);
    }

    /// <summary>
    /// Shared by Passkey_Click, Approve and Close_Click: each cancels the previous source and makes
    /// a new one, so only the latest browser or approval wait stays live.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Set on the first Create account click and never reset, so every later click submits the
    /// sign-up.
    /// </summary>
    bool _signUp;

    /// <summary>
    /// The remembered email is filled in only when the box is empty, so text the user already typed
    /// is kept. The page renders at once from cached state, then, if signed in, refreshes from the
    /// service and renders again; a refresh error is shown in PcMsg instead of being thrown.
    /// </summary>
    public async Task OnShownAsync()
    {
        if (Email.Text.Length == 0)
        {
            var remembered = AccountService.RememberedEmail ?? string.Empty;
            if (remembered.Length > 0)
            {
                Email.Text = remembered;
                RememberChk.IsChecked = true;
            }
        }

        Render();
        if (AccountService.SignedIn)
        {
            try { await AccountService.RefreshAsync(); } catch (Exception ex) { PcMsg.Text = ex.Message; }
            Render();
        }
    }

    /// <summary>
    /// Takes Unix seconds, truncating any fraction through the long cast, and formats the local
    /// date; zero or negative means no date and shows "-".
    /// </summary>
    static string Day(double t) => t > 0
        ? DateTimeOffset.FromUnixTimeSeconds((long)t).LocalDateTime.ToString("d MMM yyyy")
        : "-";

    // One row per computer: its health verdict plus a fix button so the owner can act
    // on any PC from here.
    public sealed record PcRow(
        string Id,
        string Name,
        string Badges,
        string Status,
        string Health,
        System.Windows.Media.Brush HealthColor,
        Visibility FixVisibility,
        string FixLabel,
        bool IsThisPc);

    /// <summary>
    /// Switches between the signed-out card and the signed-in panel, then fills the panel; nothing
    /// below runs while signed out, so the lock buttons are only updated when signed in.
    /// </summary>
    void Render()
    {
        var info = AccountService.Current;
        var signedIn = AccountService.SignedIn && info != null;
        SignedOutCard.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!signedIn || info == null) return;

        Hello.Text = "Hello" + (string.IsNullOrWhiteSpace(info.Name) ? "" : ", " + info.Name);
        Who.Text = info.Email + " · member since " + Day(info.Created);

        var b = info.Billing;
        Plan.Text = b.Plan;
        Price.Text = b.Price + " " + b.Period;
        LicDates.Text = $"{Day(info.Licence.Start)} - {Day(info.Licence.Expires)} (renews {info.Licence.Renews})";
        DaysLeft.Text = $"{info.Licence.DaysLeft} days";
        Payment.Text = b.PaymentMethod ?? "None needed - Dranoto is free";
        // The maximum is kept at least 1, so a licence with TotalDays 0 still gives the bar a
        // valid range of 1 instead of 0.
        LicBar.Maximum = Math.Max(1, info.Licence.TotalDays);
        LicBar.Value = info.Licence.DaysLeft;

        // Status is always "online" for this PC. The colour is Accent from 85, Warn from 60 to 84
        // and Bad below 60, so a score of 72 is Warn. Only the first three issues are listed but
        // the full count is shown: five issues read "5 issue(s): " followed by three names. Fix
        // shows only when a score exists and it is under 100 or any issue is listed.
        Pcs.ItemsSource = info.Devices.Select(d => new PcRow(
            d.Id,
            d.Name,
            (d.Main ? "   MAIN" : "") + (d.IsThisPc ? "   THIS PC" : ""),
            d.IsThisPc ? "online" : d.Online ? "online" : "last seen " + Day(d.LastSeen),
            d.Health.HasValue
                ? $"Score {d.Health} · " + (d.Issues.Count == 0 ? "no issues" : $"{d.Issues.Count} issue(s): " + string.Join(" · ", d.Issues.Take(3)))
                : "Health: waiting for this PC's first check",
            d.Health.HasValue ? Ui.Brush(d.Health >= 85 ? "Accent" : d.Health >= 60 ? "Warn" : "Bad") : Ui.Brush("Muted"),
            d.Health.HasValue && (d.Health < 100 || d.Issues.Count > 0) ? Visibility.Visible : Visibility.Collapsed,
            d.FixQueued ? "Fix queued…" : "Fix",
            d.IsThisPc)).ToList();

        // Null when no device is marked main, which the note below shows as "not set".
        var main = info.Devices.FirstOrDefault(d => d.Main);
        // Make-main and pull buttons appear only on a PC that is not main; copy appears only on
        // the main PC and only when at least one other PC is linked.
        MainBtn.Visibility = info.ThisPcIsMain ? Visibility.Collapsed : Visibility.Visible;
        CopyBtn.Visibility = info.ThisPcIsMain && info.Devices.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        PullBtn.Visibility = !info.ThisPcIsMain ? Visibility.Visible : Visibility.Collapsed;
        PcsNote.Text = info.ThisPcIsMain
            ? "This is your main PC. Copy its settings to your other PCs whenever you change something."
            : "Your main PC is " + (main?.Name ?? "not set") + ". Its settings are copied here automatically.";

        KeyState.Text = (info.HasPasskey ? "✔ Your account has a passkey. " : "No passkey yet. ")
            + "Each PC, phone or tablet has its own passkey (its fingerprint, face or PIN), so add "
            + "one on every device you sign in from. Passkeys also approve Format, the kill switch, "
            + "End of life and closing your account.";
        KeyBtn.Content = "Add a passkey for this PC";

        // Lock state is read from KillSwitch on this PC, not from the account data.
        var locked = KillSwitch.Active;
        LockBtn.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        UnlockBtn.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        LockState.Text = locked ? $"  · ACTIVE since {KillSwitch.Since:HH:mm}" : "";
    }

    // "Fix" on another PC: queue a fix and scan for it to run within a few minutes.
    async void FixPc_Click(object sender, RoutedEventArgs e)
    {
        // Each Fix button carries its PcRow in Tag; anything else is ignored.
        if ((sender as FrameworkElement)?.Tag is not PcRow row) return;
        if (row.IsThisPc)
        {
            // For this PC no fix is queued: the Dashboard is shown and its scan started without
            // awaiting, so this handler returns while the scan runs.
            Ui.Main.Navigate("Dashboard");
            var dash = (DashboardPage)Ui.Main.GetPage("Dashboard");
            dash.RunAutoScanAsync();
            return;
        }
        await Ui.RunAsync(sender, async () =>
        {
            await AccountService.QueueFixAsync(row.Id);
            PcMsg.Text = $"✔ {row.Name} will run Smart Scan and fix what it can within a few minutes (it needs to be on and online).";
            // Refreshing and rendering after queuing lets the row show the "Fix queued…" label.
            await AccountService.RefreshAsync();
            Render();
        }, "Queuing…");
    }

    // Passkey sign-in opens a page in the browser and signs this app in when it returns.
    async void Passkey_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any earlier browser wait before starting this one.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        await Ui.RunAsync(sender, async () =>
        {
            // Progress is built on the UI thread, so status messages from the sign-in are posted
            // back to it and can set AuthMsg.
            await AccountService.SignInWithBrowserAsync(new Progress<string>(m => AuthMsg.Text = m), _cts.Token);
            AuthMsg.Text = "";
            Render();
            Ui.Main.Notify("Signed in", "Dranoto is signed in as " + AccountService.Current?.Email + ".", NotifyKind.Success);
        }, "Waiting for your browser…");
    }

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            try
            {
                // IsChecked is nullable, so == true treats an unset box as false.
                await AccountService.SignInAsync(Email.Text.Trim(), Pw.Password,
                    KeepChk.IsChecked == true, RememberChk.IsChecked == true);
                // The password is cleared only after a successful sign-in; on failure it stays so
                // the user can retry.
                Pw.Clear();
                AuthMsg.Text = "";
                Render();

                // A newly linked PC picks up the main PC's settings straight away.
                string? from = null;
                // A failed settings pull is swallowed so the sign-in still counts; from stays null
                // and the "copied from" part of the notice is left out.
                try { from = await AccountService.PullSettingsAsync(); } catch { }

                Ui.Main.Notify("This PC is linked to your account",
                    (from == null ? "" : "Settings copied from your main PC (" + from + "). ")
                    + "Add this PC's own passkey so next time you sign in with your fingerprint.",
                    NotifyKind.Success, "Add passkey",
                    async () => { try { await AccountService.OpenAddPasskeyAsync(); } catch { } });
            }
            catch (Exception ex)
            {
                // Any sign-in error, including one from the notice, is shown as text under the
                // form.
                AuthMsg.Text = ex.Message;
            }
        }, "Signing in…");
    }

    async void SignUp_Click(object sender, RoutedEventArgs e)
    {
        // The first click only reveals the name fields and asks for a second click.
        if (!_signUp)
        {
            // First click reveals the name box.
            _signUp = true;
            NameBox.Visibility = Visibility.Visible;
            NameLabel.Visibility = Visibility.Visible;
            AuthMsg.Text = "Enter your name below, then click Create account again.";
            return;
        }
        await Ui.RunAsync(sender, async () =>
        {
            try
            {
                // The name is sent trimmed as typed, even when empty.
                await AccountService.SignUpAsync(NameBox.Text.Trim(), Email.Text.Trim(), Pw.Password);
                Pw.Clear();
                AuthMsg.Text = "";
                Render();
            }
            catch (Exception ex) { AuthMsg.Text = ex.Message; }
        }, "Creating…");
    }

    // Forgotten passwords recover through the browser's password help page.
    void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // The password help page is built from the same base address the account pages use.
        AccountService.OpenBrowser(Dranoto.Core.Spam.SpamBankClient.BaseUrl + "/account?forgot=1");
        AuthMsg.Text = "Your browser opened the password help page: use your passkey, "
            + "or send a reset request and we'll reply with a one-time link.";
    }

    // New customers create their account with a passkey in the browser, then come back
    // here and click "Sign in with a passkey".
    void PasskeySignUp_Click(object sender, RoutedEventArgs e)
    {
        AccountService.OpenSignUpPage();
        AuthMsg.Text = "Create your account with a passkey in the browser, then click "
            + "'Sign in with a passkey' here.";
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // Render afterwards shows the signed-out card again.
            await AccountService.SignOutAsync();
            Render();
        });
    }

    void Web_Click(object sender, RoutedEventArgs e)
    {
        AccountService.OpenBrowser(Dranoto.Core.Spam.SpamBankClient.BaseUrl + "/account");
    }

    async void AddKey_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            await AccountService.OpenAddPasskeyAsync();
            PcMsg.Text = "Your browser opened - confirm with your fingerprint, face or PIN to add this PC's passkey.";
        }, "Opening…");
    }

    async void MakeMain_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // Rendering afterwards hides Make main and shows the copy button if other PCs exist.
            await AccountService.MakeThisMainAsync();
            PcMsg.Text = "✔ This PC is now your main PC (only one PC can be main).";
            Render();
        }, "Saving…");
    }

    async void Copy_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // The returned count of other PCs is reported to the user as-is.
            var sent = await AccountService.CopySettingsToOtherPcsAsync();
            PcMsg.Text = $"✔ Settings sent - your {sent} other PC(s) will copy them within a few minutes.";
        }, "Copying…");
    }

    async void Pull_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // Null means there was nothing new to copy from the main PC.
            var from = await AccountService.PullSettingsAsync();
            PcMsg.Text = from == null ? "Already up to date with the main PC." : "✔ Settings copied from " + from + ".";
        }, "Copying…");
    }

    // Approvals are passkey-gated: this PC carries on only if the action was approved.
    async Task<bool> Approve(object sender, string action)
    {
        // Any pending browser or approval wait is cancelled so only this approval is awaited.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // Stays false unless the approval call returns true, so a wait that ends without approving
        // counts as a refusal.
        bool ok = false;
        await Ui.RunAsync(sender, async () =>
            ok = await AccountService.RequireApprovalAsync(action,
                new Progress<string>(m => FmtMsg.Text = m), _cts.Token), "Waiting for approval…");
        if (!ok) FmtMsg.Text = "Not approved - nothing was changed.";
        return ok;
    }

    async void Format_Click(object sender, RoutedEventArgs e)
    {
        // The order is confirm, then approve, then act, so nothing starts unless the user passes
        // both.
        if (!Ui.Confirm("Format this PC and reinstall Windows?\n" +
                "EVERYTHING on this PC - files, photos, apps and settings - will be erased. " +
                "This cannot be undone.\n\n" +
                "Back up anything you need first. You'll approve with your password and passkey, " +
                "then Windows' Reset this PC opens.", "Format and reinstall Windows")) return;
        if (!await Approve(sender, "format")) return;

        await Ui.RunAsync(sender, () =>
        {
            // StartFormat returns the status text that begins the message; the rest tells the user
            // which Reset options to choose.
            FmtMsg.Text = KillSwitch.StartFormat() + " - choose 'Remove everything', then 'Cloud download'.";
            return Task.CompletedTask;
        });
    }

    // End of life: shred every internal drive, then reinstall Windows.
    async void EndOfLife_Click(object sender, RoutedEventArgs e)
    {
        // When no extra drives are found the list is omitted from the warning.
        var drives = KillSwitch.DataDrives();
        var driveList = drives.Count == 0 ? "" : "\n\nOther drives that will be shredded: " +
            string.Join(", ", drives.Select(d => $"{d.Name.TrimEnd('\\')} {d.VolumeLabel} ({Dranoto.Core.Util.Fmt.Bytes(d.TotalSize)})"));
        if (!Ui.Confirm("End of life: shred and delete EVERYTHING on this PC?\n\n" +
                "Every file, photo, app, password and setting on every internal drive is destroyed so it can never be recovered, then Windows reinstalls itself clean." + driveList + "\n\n" +
                "Copy anything you want to keep to another PC or USB drive FIRST. Unplug USB drives you don't want erased.\n\nThis cannot be undone.", "End of life")) return;
        // Cancelling the prompt gives null, which fails the check like any text other than ERASE
        // after trimming.
        if (Ui.Prompt("To confirm, type ERASE (capitals).", "End of life")?.Trim() != "ERASE")
        {
            FmtMsg.Text = "Not confirmed - nothing was changed.";
            return;
        }
        if (!await Approve(sender, "endoflife")) return;

        await Ui.RunAsync(sender, async () =>
        {
            // Sign out first, then start End of life.
            try { await AccountService.SignOutAsync(); } catch { }
            // Sign-out errors are ignored above so End of life still starts; progress messages
            // replace FmtMsg until the final status is written.
            FmtMsg.Text = await KillSwitch.EndOfLifeAsync(new Progress<string>(m => FmtMsg.Text = m));
        }, "Starting…");
    }

    async void Lockdown_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm("Activate the kill switch?\n" +
                "This PC will be cut off from the internet and your network straight away and the screen locked. " +
                "Only Dranoto and its unlock page stay reachable.\n\n" +
                "Ending the lockdown needs your password and passkey again.", "Kill switch")) return;
        if (!await Approve(sender, "lockdown")) return;

        await Ui.RunAsync(sender, async () =>
        {
            // Render afterwards swaps the Lock button for Unlock and shows the active-since time.
            FmtMsg.Text = await KillSwitch.LockdownAsync(new Progress<string>(m => FmtMsg.Text = m));
            Render();
        }, "Locking down…");
    }

    async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Unlocking has no confirmation dialog, only the passkey approval.
        if (!await Approve(sender, "unlock")) return;
        await Ui.RunAsync(sender, async () =>
        {
            FmtMsg.Text = await KillSwitch.UnlockAsync(new Progress<string>(m => FmtMsg.Text = m));
            Render();
        }, "Restoring…");
    }

    async void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing the account needs a passkey approval first.
        if (!Ui.Confirm("Close your Dranoto account?\n" +
                "Your account, PC list, passkeys, synced settings and personal spam lists " +
                "will be permanently deleted. This cannot be undone.", "Close account")) return;
        // Closing runs its own approval inline rather than through Approve, so its messages go to
        // PcMsg and a refusal shows no "not approved" text.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        await Ui.RunAsync(sender, async () =>
        {
            var ok = await AccountService.RequireApprovalAsync("close",
                new Progress<string>(m => PcMsg.Text = m), _cts.Token);
            // The account is signed out only when approved; Render runs either way.
            if (ok)
            {
                await AccountService.SignOutAsync();
                Ui.Main.Notify("Account closed", "Your Dranoto account has been deleted. Dranoto keeps protecting this PC.", NotifyKind.Info);
            }
            Render();
        }, "Waiting for approval…");
    }
}
