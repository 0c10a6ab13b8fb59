/*
 * Runs the main window and the work that lives beside it: a tray icon and menu, page navigation,
 * and the background tasks that start after launch. The constructor wires the tray and a network
 * monitor, then starts an 8-second timer that drives QuietScheduler, and registers the recurring
 * jobs. Once the window loads, or StartInTray runs, StartBackgroundWork starts delayed one-time
 * passes that mostly stamp AppSettings so they don't repeat. Results reach the user through
 * Notify. GetPage creates pages on demand and caches them in _pages. ExitApp is the shutdown path,
 * coordinated with OnClosing and OnClosed through the _exiting and _closed flags.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Dranoto.App.Pages;
using Dranoto.Core.Account;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Performance;
using Dranoto.Core.Privacy;
using Dranoto.Core.Security;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Dranoto.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tray icon kept for the whole life of the window; ExitApp hides and disposes it.
    /// </summary>
    readonly WinForms.NotifyIcon _tray;
    /// <summary>
    /// Page cache keyed by nav tag. GetPage and PrewarmAsync fill it, and ExitApp disposes the
    /// cached pages that implement IDisposable.
    /// </summary>
    readonly Dictionary<string, UserControl> _pages = new();
    /// <summary>
    /// Snapshot is called once at startup and on every timer tick; the NewExternalConnection event
    /// feeds the pop-up handler set up in the constructor.
    /// </summary>
    readonly NetworkMonitor _net = new();
    /// <summary>
    /// Main heartbeat: every 8 seconds it takes a network snapshot, and on slower multiples of the
    /// tick it runs the scheduler, the mail check and the update retry.
    /// </summary>
    readonly DispatcherTimer _netTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Latest protection score, 0 to 100, for the tray tooltip; -1 until a score is known, which
    /// makes TrayText show the plain name.
    /// </summary>
    int _protection = -1;
    /// <summary>
    /// _exiting lets OnClosing pass a close through and stops OnClosed re-entering ExitApp. _closed
    /// stops ExitApp calling Close on a window that already closed. _wasPaused is the pause state
    /// last drawn by UpdatePausedUi, so the timer can redraw once after a pause ends.
    /// </summary>
    bool _exiting, _closed, _wasPaused;
    /// <summary>
    /// Either 0 or 1, swapped with Interlocked.Exchange so the body of StartBackgroundWork runs
    /// only once.
    /// </summary>
    int _backgroundStarted;
    /// <summary>
    /// Id of the password-reset request already shown. It is static, so it is shared by every
    /// MainWindow in the process, but it is not kept across a restart.
    /// </summary>
    static string? _resetNotified;

    /// <summary>
    /// Order matters in this constructor: RegisterJobs must run before WireBusyDots, because busy
    /// dots are only wired to jobs that are already in QuietScheduler.Jobs.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // The icon stream comes from an embedded pack resource; if the resource were missing, the
        // null-forgiving access would make this line throw.
        _tray = new WinForms.NotifyIcon
        {
            Text = "Dranoto Security",
            Icon = new Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Assets/dranoto.ico"))!.Stream),
            Visible = true
        };
        // The handler queues UpdatePausedUi on the dispatcher instead of calling it, so WPF
        // controls are touched on the UI thread whatever thread raises Changed.
        DranotoPause.Changed += () => Dispatcher.BeginInvoke(UpdatePausedUi);
        // The right button is handled on MouseUp and the left on MouseClick; the menu is queued
        // with BeginInvoke, so it opens after the tray's own mouse handling returns.
        _tray.MouseUp += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Right) Dispatcher.BeginInvoke(() => ShowTrayMenu());
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) ShowFromTray();
        };

        _net.NewExternalConnection += c =>
        {
            // Default-off setting: most new connections are apps that
            // legitimately phone home. This only controls the pop-up.
            if (!AppSettings.Load().ShowNewConnectionAlerts) return;
            // Listed processes are skipped by an exact, case-sensitive name match, so only other
            // programs can raise the pop-up.
            if (c.ProcessName is "svchost" or "firefox" or "MsMpEng" or "Dranoto"
                or "System" or "msedge" or "chrome" or "brave" or "opera") return;

            // The Review action brings the window back and opens the Network page.
            Notify("New outbound connection", $"{c.ProcessName} → {c.RemoteAddress}:{c.RemotePort}", NotifyKind.Info,
                "Review", () => { ShowFromTray(); Navigate("Network"); });
        };
        // Counts timer ticks and is captured by the Tick handler. It keeps counting while paused,
        // so the cadences below keep their phase across a pause.
        int ticks = 0;
        _netTimer.Tick += async (_, _) =>
        {
            // The snapshot runs even while paused, and any error is swallowed so one failed pass
            // can't break the timer handler.
            try { _net.Snapshot(); } catch { }           // fast pass, every tick
            // While paused, nothing beyond the snapshot runs.
            if (DranotoPause.Active) { ticks++; return; }
            // _wasPaused is still true on the first tick after a pause ends, so the tooltip and
            // banner are reset once here; UpdatePausedUi then clears the flag.
            if (_wasPaused) UpdatePausedUi();

            // Counting from 1, the scheduler runs on ticks 1, 9, 17… (about every 64 s), the mail
            // check on 15, 30… (every 2 min) and the update retry on 18, 33… (every 2 min, 24 s
            // later), so the two 2-minute checks never share a tick.
            ticks++;
            // Heavier work runs on a slower cadence than the 8s tick.
            if (ticks % 8 == 1) await QuietScheduler.TickAsync();
            if (ticks % 15 == 0)                            // ~2 min
            {
                // The mail client's running state is sampled every 2 minutes. A change from
                // running to closed while a refresh is owed triggers the refresh now instead of
                // waiting for the hourly Mail Shield job.
                bool tbOpen = ThunderbirdService.Running;
                if (_tbWasRunning && !tbOpen && _tbPending) await MaybeRefreshThunderbirdAsync();
                _tbWasRunning = tbOpen;
            }
            // Re-try a downloaded update so it doesn't wait for the next scheduled check.
            if (_pendingUpdate != null && ticks % 15 == 3)
                await CheckForUpdateAsync(false);
        };
        // Registers the recurring jobs with QuietScheduler; they start being considered when the
        // first tick calls TickAsync.
        RegisterJobs();
        WireBusyDots();
        // Shows whatever serial is known now, then refreshes it once SerialNumber.EnsureAsync
        // finishes on a worker thread.
        UpdateSerialText();
        _ = Task.Run(async () =>
        {
            await SerialNumber.EnsureAsync();
            // Back on the UI thread before touching SerialText.
            await Dispatcher.InvokeAsync(UpdateSerialText);
        });
        // Show the last known score in the tray tooltip straight away.
        var cached = PcStats.Compare().last;
        if (cached != null) SetTrayProtection(cached.Score);
        _netTimer.Start();
        // A first snapshot is taken straight away instead of only after the first 8-second tick.
        try { _net.Snapshot(); } catch { }

        // NavHome is checked here so the first Nav_Checked event only fires
        // once the controls look finished.
        Loaded += (_, _) =>
        {
            NavHome.IsChecked = true;
            // The switch is set from the saved value here; Dnd_Click writes it back when the user
            // flips it.
            DndSwitch.IsChecked = AppSettings.Load().DoNotDisturb;
            // StartInTray may already have scheduled this; the Interlocked guard in
            // StartBackgroundWork keeps only the first call.
            StartBackgroundWork();
        };
    }

    // Startup work that isn't needed for the first frame runs after the window is up.
    async void StartBackgroundWork()
    {
        if (Interlocked.Exchange(ref _backgroundStarted, 1) == 1) return; // restore path may race the Loaded event

        // The async calls in this method are started without awaiting, so each runs its own delays
        // and work side by side while this method moves on.
        Installer.EnsureRegisteredAsync();

        // The clipboard watcher has to run once the message pump is up.
        try { ClipboardGuard.Start(this); }
        catch (Exception ex) { Log.Warn("ClickFix guard: " + ex.Message); }

        // EnsureAiShieldAsync waits two minutes internally before it does
        // anything, so it's safe to call straight away.
        EnsureAiShieldAsync();

        // FixDownloadPolicies runs on the thread pool, off the UI thread.
        _ = Task.Run(BrowserShield.FixDownloadPolicies);

        // Most of these wait on their own before working: 8 seconds for linking, 45 seconds for
        // the antivirus check, a minute for best settings, 40 or 120 seconds for Auto Care, and at
        // least 75 seconds for the Smart Scan.
        FirstRunSetupAsync();
        PrewarmAsync();
        StartupAutoCareAsync();
        StartupSmartScanAsync();
        AutoRepairAntivirusAsync();
        EnsureAntiTrackAsync();
        EnsureBestSettingsAsync();
        LinkThisPcAsync();

        // Let people know an automatic update installed. We only get
        // "--updated" when an update just installed, and we remember which
        // version we've already said hello about.
        var version = SelfUpdater.Current.ToString(3);
        var settings = AppSettings.Load();
        // All three conditions must hold: the --updated argument, a version not yet greeted, and
        // SetNoticeShown. SetNoticeShown saves the version and returns true, and it runs only when
        // the first two pass, so the greeting appears once per version.
        if (Environment.GetCommandLineArgs().Contains("--updated")
            && settings.UpdatedNoticeVersion != version
            && SetNoticeShown(version))
        {
            Notify("Dranoto updated to " + SelfUpdater.Current.ToString(3),
                "The latest protection and fixes are installed.",
                NotifyKind.Success, "What's new", () => ShellLauncher.Open("https://securesuite.example/support"), true);
        }

        // Awaited last, so a failure is logged under First-run setup without stopping the work
        // already started above.
        try { await SettingsPage.EnsureDefaultsAsync(); }
        catch (Exception ex) { Log.Error("First-run setup", ex); }
    }

    /// <summary>
    /// Used when the app starts hidden in the tray: Loaded does not run for a window that was never
    /// shown, so this method does Loaded's work instead.
    /// </summary>
    public void StartInTray()
    {
        // EnsureHandle creates the native window handle without showing the window, so code that
        // needs this window's handle has one.
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        NavHome.IsChecked = true;
        // Queued at ApplicationIdle, so the background start waits until the dispatcher has
        // nothing more urgent. DndSwitch is not set on this path, only in Loaded.
        Dispatcher.BeginInvoke(StartBackgroundWork, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The menu is rebuilt each time it opens, so the Turbo and pause entries reflect the state at
    /// that moment.
    /// </summary>
    void ShowTrayMenu()
    {
        // The list mixes TrayMenu.Item entries, the string "-", plain heading strings and a nested
        // List of items, which is why it is typed as object.
        var items = new List<object>
        {
            new TrayMenu.Item("◈", "Open Dranoto", ShowFromTray, Bold: true),
            new TrayMenu.Item("⚡", "Run Smart Scan", () => { ShowFromTray(); Navigate("Dashboard"); ((DashboardPage)GetPage("Dashboard")).RunAutoScanAsync(); }, "Check and tune your PC now"),
            new TrayMenu.Item("🛡", "Quick virus scan", () => { ShowFromTray(); Navigate("Protection"); ((ProtectionPage)GetPage("Protection")).StartQuickScan(); }),
            new TrayMenu.Item("✧", "Clean junk", () => { ShowFromTray(); Navigate("Cleanup"); }),
            Dranoto.Core.Performance.TurboMode.On
                ? new TrayMenu.Item("🚀", "Stop Turbo Mode", () => _ = System.Threading.Tasks.Task.Run(Dranoto.Core.Performance.TurboMode.StopAsync), Dranoto.Core.Performance.TurboMode.Describe())
                : new TrayMenu.Item("🚀", "Turbo Mode (1 hour)", () => _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Starts a one-hour Turbo Mode on a worker thread. The lines it returns are
                    // joined with " · " into the confirmation, which is marshalled back with
                    // Dispatcher.Invoke.
                    var done = await Dranoto.Core.Performance.TurboMode.StartAsync(TimeSpan.FromHours(1), "you", false);
                    Dispatcher.Invoke(() => Notify("Turbo Mode on", string.Join(" · ", done), NotifyKind.Success, userInitiated: true));
                }), "Maximum speed for games and heavy apps"),
            new TrayMenu.Item("🔎", "Is this a scam?", () => { ShowFromTray(); Navigate("ScamCheck"); }, "Check a link, email, phone number or message"),
            "-"
        };
        // A Resume entry appears only while paused, and the submenu heading wording follows the
        // same state.
        if (DranotoPause.Active)
            items.Add(new TrayMenu.Item("▶", "Resume Dranoto", DranotoPause.Resume, "Paused " + DranotoPause.Describe(), Bold: true));
        items.Add(DranotoPause.Active ? "Pause for longer" : "Pause Dranoto");
        // Each choice starts a new pause through PauseDranoto, and null means no end time. "Until
        // tomorrow" ends at 07:00 the next day: at 22:30 the span is 8 h 30 min, and at 00:30 it
        // is 30 h 30 min, because Today has already moved on.
        items.Add(new List<TrayMenu.Item>
        {
            new("", "15 min", () => PauseDranoto(TimeSpan.FromMinutes(15))),
            new("", "1 hour", () => PauseDranoto(TimeSpan.FromHours(1))),
            new("", "4 hours", () => PauseDranoto(TimeSpan.FromHours(4))),
            new("", "Until tomorrow", () => PauseDranoto((DateTime.Today.AddDays(1).AddHours(7)) - DateTime.Now)),
            new("", "Until restart", () => PauseDranoto(null))
        });
        items.Add("-");
        // Exit asks first; only a confirmed choice reaches ExitApp.
        items.Add(new TrayMenu.Item("⏻", "Exit Dranoto",
            () => { if (Ui.Confirm("Exit Dranoto?\nYour antivirus and firewall keep running, but Auto Care, Mail Shield and updates stop until Dranoto starts again.", "Dranoto")) ExitApp(); },
            Danger: true));
        TrayMenu.Show(items);
    }

    /// <summary>
    /// Builds a mail link whose subject carries the three-part version, with spaces percent-encoded
    /// as %20.
    /// </summary>
    void SupportMail_Click(object sender, RoutedEventArgs e) =>
        ShellLauncher.Open("mailto:support@securesuite.example?subject=Dranoto%20" + SelfUpdater.Current.ToString(3) + "%20support");

    void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Bring the window to the very top without leaving it permanently
        // pinned above every other app.
        Topmost = true;
        Activate();
        Topmost = false;
        Focus();
        // Redraws the pause banner in case the pause state changed while the window was hidden.
        UpdatePausedUi();
    }

    /// <summary>
    /// Public wrapper so code outside the window can bring it forward.
    /// </summary>
    public void ShowFromTrayPublic() => ShowFromTray();

    /// <summary>
    /// If Windows reports real-time antivirus as off, tries DefenderRepair once and tells
    /// the user plainly what's left to do: uninstall another antivirus, or restart.
    /// </summary>
    async Task AutoRepairAntivirusAsync()
    {
        try
        {
            // Let Windows settle after login before touching the security stack.
            await Task.Delay(TimeSpan.FromSeconds(45));

            // A fresh DefenderService is created for each check, and its status decides everything
            // below.
            var status = await new DefenderService().GetStatusAsync();
            // Healthy means real-time protection is on, whichever product reports it. A null
            // status matches neither pattern, so it is treated as not healthy.
            if (status is { RealTimeProtectionEnabled: true, IsDefender: true }
                or { IsDefender: false, RealTimeProtectionEnabled: true }) return;     // healthy

            var s = AppSettings.Load();
            // Try at most once per 6 hours, unless a restart was asked for last time.
            if (!s.RepairAfterRestart && DateTime.Now - s.LastAutoRepair < TimeSpan.FromHours(6)) return;
            // The attempt is stamped and saved before the repair runs, so a repair that throws
            // still counts toward the 6-hour limit.
            s.LastAutoRepair = DateTime.Now;
            // Clearing the flag here means only the first launch after a restart request skips the
            // throttle, not every later one.
            s.RepairAfterRestart = false;
            s.Save();

            var result = await Task.Run(() => DefenderRepair.RunAsync());

            if (result.Working)
            {
                Notify("Antivirus switched back on", "Real-time protection was off - Dranoto repaired it. You're protected.", NotifyKind.Success, userInitiated: true);
                return;
            }

            // Another antivirus is still installed. Only the user can remove it, so the notice's
            // action opens the Windows apps settings.
            if (result.OtherAvStillInstalled)
            {
                Notify(result.OtherAv + " is still installed", "Windows keeps its antivirus engine off while " + result.OtherAv +
                    " is installed. Uninstall it and restart - Dranoto takes over automatically.",
                    NotifyKind.Critical, "Open Apps", () => ShellLauncher.Open("ms-settings:appsfeatures"));
                return;
            }

            // What the repair can't fix on the spot, a restart finishes.
            Notify("Restart to switch antivirus on", "Dranoto cleared what was keeping real-time protection off. Restart to finish.",
                NotifyKind.Critical);
            // Settings are reloaded rather than reusing s, so anything saved during the long
            // repair isn't overwritten by the older copy. The flag lets the next launch retry
            // without the 6-hour wait.
            s = AppSettings.Load();
            s.RepairAfterRestart = true;
            s.Save();
        }
        catch (Exception ex) { Log.Warn("Auto antivirus repair: " + ex.Message); }
    }

    // ── One-time “best settings” pass shortly after launch ────────────────────
    async Task EnsureBestSettingsAsync()
    {
        try
        {
            // Waits a minute after startup before touching any settings.
            await Task.Delay(TimeSpan.FromMinutes(1));
            var settings = AppSettings.Load();
            // Already stamped at version 2 or later: nothing to do.
            if (settings.BestSettingsApplied && settings.BestSettingsVersion >= 2) return;
            // from is the stamp version already covered, and only tweaks with Since above it are
            // tried. Never applied gives 0, so every recommended tweak with Since 1 or more is
            // tried. Applied at version 1, or at an unset 0 raised to 1, gives 1, so only tweaks
            // added since version 1 are tried.
            int from = settings.BestSettingsApplied ? Math.Max(1, settings.BestSettingsVersion) : 0;
            int n = 0;
            await Task.Run(async () =>
            {
                // Every catalogued performance + speed setting recommended
                // since the stamp and still off.
                foreach (var t in TweakCatalog.Performance().Concat(BrowserShield.WebSpeed())
                             .Where(t => t.Recommended && t.Since > from))
                {
                    // Each tweak is refreshed first, so ones already applied are skipped and not
                    // counted; a failing tweak is swallowed so the rest still run.
                    try { await t.RefreshAsync(); if (!t.IsApplied) { await t.SetAsync(true); n++; } }
                    catch { }
                }
            });
            // Reloaded before stamping so changes saved during the pass survive. The stamp is
            // written even when some tweaks failed, so those aren't retried on later launches.
            settings = AppSettings.Load(); settings.BestSettingsApplied = true; settings.BestSettingsVersion = 2; settings.Save();
            // Only a non-zero count produces a history entry and a notice.
            if (n > 0)
            {
                History.Add("Performance", $"Applied {n} recommended performance setting(s)");
                Notify("PC tuned for speed", $"Dranoto applied {n} recommended performance setting(s): Game Mode, faster menus, quicker start-up apps, lighter browsers and more. Change any of them on the Performance page.",
                    NotifyKind.Success, "See settings", () => { ShowFromTray(); Navigate("Performance"); }, true);
            }
        }
        catch (Exception ex) { Log.Warn("Best settings: " + ex.Message); }
    }

    // ── AntiTrack, applied once on first run ──────────────────────────────────
    async Task EnsureAntiTrackAsync()
    {
        try
        {
            var settings = AppSettings.Load();
            // Runs only when AntiTrack is switched on and hasn't been applied yet.
            if (!settings.AntiTrack || settings.AntiTrackApplied) return;
            int n = 0;
            await Task.Run(async () =>
            {
                // Uses the same refresh-then-set pattern as EnsureBestSettingsAsync, with n
                // counting only the protections actually switched on here.
                foreach (var t in BrowserShield.AntiTrack().Where(g => g.Recommended))
                {
                    try
                    {
                        await t.RefreshAsync();
                        if (!t.IsApplied) { await t.SetAsync(true); n++; }
                    }
                    catch { }
                }
            });
            // Stamped whatever the count, so a run where everything was already on still marks
            // AntiTrack as applied.
            settings = AppSettings.Load(); settings.AntiTrackApplied = true; settings.Save();
            if (n > 0)
            {
                History.Add("Browser", $"AntiTrack turned on ({n} protections)");
                Notify("AntiTrack is on", "Trackers, third-party cookies and ad profiling are now blocked in your browsers. Restart your browser for it to take effect.",
                    NotifyKind.Success, "Settings", () => { ShowFromTray(); Navigate("Browser"); }, true);
            }
        }
        catch (Exception ex) { Log.Warn("AntiTrack: " + ex.Message); }
    }

    // ── Account: auto-link this PC + apply remote commands ────────────────────
    async Task LinkThisPcAsync()
    {
        // Waits 8 seconds after launch before talking to the account service.
        await Task.Delay(TimeSpan.FromSeconds(8));

        // done means a pending link was redeemed; import names the PC that settings came from, or
        // is null; error holds a message to show when linking failed.
        var (done, import, error) = await AccountService.RedeemPendingLinkAsync();
        if (done)
        {
            Notify("This PC is linked to your account",
                $"Signed in as {AccountService.Current?.Email}." +
                (import == null ? "" : $" Settings copied from your main PC ({import}).") +
                " Add this PC's own passkey to sign in with your fingerprint.",
                NotifyKind.Success, "Add passkey", async () =>
                {
                    try { await AccountService.OpenAddPasskeyAsync(); }
                    catch { }
                }, true);
            // A successful link ends here, so the sign-in nudge below never follows it.
            return;
        }
        // An error notice doesn't return, so the one-time sign-in nudge can still follow when the
        // user isn't signed in.
        if (error != null)
        {
            Notify("Couldn't link automatically", error, NotifyKind.Warning, "Sign in", () =>
            {
                ShowFromTray(); Navigate("Account");
            }, true);
        }

        // First-run courtesy: once, nudge people to sign in.
        var s = AppSettings.Load();
        // The flag is saved before the notice, so the nudge appears at most once even if the user
        // ignores it.
        if (!AccountService.SignedIn && !s.LinkPromptShown)
        {
            s.LinkPromptShown = true;
            s.Save();
            Notify("Link this PC to your Dranoto account",
                "Sign in with your email and password so this PC shares protection and spam settings with your other PCs.",
                NotifyKind.Info, "Sign in", () => { ShowFromTray(); Navigate("Account"); }, true);
        }
    }

    // Refresh account + handle remote commands (wipe / lockdown) pushed by the owner.
    async Task AccountSyncAsync()
    {
        // A failed refresh is logged and ends this sync, so commands, reset approvals and settings
        // are not checked this round.
        try { await AccountService.RefreshAsync(); }
        catch (Exception ex) { Log.Warn("Account: " + ex.Message); return; }
        var (action, id) = await AccountService.PendingCommandAsync();
        // Both the action and its id are needed. An action the switch doesn't list falls through
        // without any acknowledgement.
        if (action != null && id != null)
        {
            switch (action)
            {
                // Wipe reports "started" before erasing and sends no "done" afterwards.
                case "wipe":
                    await AccountService.AckAsync(id, "started");
                    Notify("Remote wipe", "This PC is being erased from your Dranoto account.", NotifyKind.Critical);
                    await KillSwitch.WipeAsync();
                    break;
                // Lockdown is acknowledged before it runs. The unlock message says the network
                // comes back, so the acknowledgement goes out while the network is still up.
                case "lockdown":
                    await AccountService.AckAsync(id, "done");
                    await KillSwitch.LockdownAsync();
                    Notify("Kill switch", "This PC was locked down from your Dranoto account.", NotifyKind.Critical);
                    break;
                // The scan runs on the UI thread through the dashboard page. Unwrap makes the
                // await cover the whole async scan, not just its start, so "done" is sent only
                // after the scan finishes.
                case "fix":
                    await AccountService.AckAsync(id, "started");
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await ((DashboardPage)GetPage("Dashboard")).RunAutoScanAsync();
                    }).Task.Unwrap();
                    await AccountService.AckAsync(id, "done");
                    break;
                // Unlock runs first and is acknowledged afterwards, once the network is back.
                case "unlock":
                    await KillSwitch.UnlockAsync();
                    await AccountService.AckAsync(id, "done");
                    Notify("Lockdown ended", "Your network is back.", NotifyKind.Success);
                    break;
            }
        }

        // Show at most one approval toast per request.
        var reset = AccountService.PendingReset;
        // Shown once per reset Id: later syncs that see the same request skip the notice.
        if (reset != null && reset.Id != _resetNotified)
        {
            _resetNotified = reset.Id;
            // Where is optional; an empty value gives no location suffix.
            var where = string.IsNullOrEmpty(reset.Where) ? "" : $" (requested from {reset.Where})";
            Notify("Approve password reset?",
                $"Someone asked to reset your Dranoto account password{where}. If it was you, click Approve and the reset page opens here. If not, ignore this - nothing changes.",
                NotifyKind.Warning, "Approve", async () =>
                {
                    // Approval errors are shown to the user as a notice rather than only logged.
                    try { await AccountService.ApproveResetAsync(reset.Id); }
                    catch (Exception ex) { Notify("Password reset", ex.Message, NotifyKind.Warning, userInitiated: true); }
                });
        }

        // Settings copied from the owner's main PC, when the server has any for this PC.
        try
        {
            // A non-null result names the PC the settings were copied from and triggers the
            // notice; null shows nothing.
            var copiedFrom = await AccountService.PullSettingsAsync();
            if (copiedFrom != null) Notify("Settings copied", $"Dranoto copied your settings from your main PC ({copiedFrom}).", NotifyKind.Info);
        }
        catch (Exception ex) { Log.Warn("Settings sync: " + ex.Message); }
    }

    // AI Shield: apply the attack-surface reductions once, shortly after launch.
    async Task EnsureAiShieldAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2)); // let startup settle first
            if (AppSettings.Load().AiShieldApplied) return;
            // ApplyRecommendedAsync runs on the thread pool and returns descriptions of what it
            // changed; they are joined with "; " into the notice.
            var done = await Task.Run(AiShield.ApplyRecommendedAsync);
            // Stamped even when nothing changed, so the pass isn't repeated on later launches.
            var s = AppSettings.Load(); s.AiShieldApplied = true; s.Save();
            if (done.Count > 0)
                Notify("Attack Shield on", "Dranoto locked down the script, macro and password-guessing tricks attacks rely on: " + string.Join("; ", done) + ".",
                    NotifyKind.Success, "See AI Shield", () => { ShowFromTray(); Navigate("AiShield"); }, true);
        }
        catch (Exception ex) { Log.Warn("AI Shield: " + ex.Message); }
    }

    // Once a week, roll up what Dranoto did in the background and show ONE
    // friendly summary. Baselines the first week quietly.
    void WeeklyReportCheck()
    {
        // Totals are running counters from PcStats; the report works on the difference between
        // these and a saved JSON baseline.
        var s = AppSettings.Load();
        var now = PcStats.Totals();
        // On the first call, a baseline and the current time are saved and nothing is reported, so
        // the first report covers a full week.
        if (string.IsNullOrEmpty(s.WeeklyBaseline))
        {
            s.WeeklyBaseline = System.Text.Json.JsonSerializer.Serialize(now);
            s.LastWeeklyReport = DateTime.Now;
            s.Save();
            return;
        }
        // The job calls this every 6 hours, but a report goes out only once 7 days have passed
        // since the last report or baseline.
        if (DateTime.Now - s.LastWeeklyReport < TimeSpan.FromDays(7)) return;

        CareTotals prev;
        // A baseline that won't parse becomes all zeros, so that report counts all-time totals
        // instead of one week.
        try { prev = System.Text.Json.JsonSerializer.Deserialize<CareTotals>(s.WeeklyBaseline) ?? new CareTotals(); }
        catch { prev = new CareTotals(); }

        var parts = new List<string>();
        // Adds a phrase only for a positive change; zero or negative differences are dropped. For
        // example, ThreatsRemoved of 12 now and 9 in the baseline gives "3 threat(s) dealt with".
        void add(long d, string text) { if (d > 0) parts.Add(text); }
        add(now.ThreatsRemoved - prev.ThreatsRemoved, $"{now.ThreatsRemoved - prev.ThreatsRemoved} threat(s) dealt with");
        add(now.VirusScans - prev.VirusScans, $"{now.VirusScans - prev.VirusScans} virus scan(s)");
        add(now.JunkFreed - prev.JunkFreed, Fmt.Bytes(now.JunkFreed - prev.JunkFreed) + " junk cleaned");
        // The three update counters are summed before the difference is taken, so they share one
        // phrase; the fixes on the line below work the same way.
        add((now.AppsUpdated + now.WindowsUpdates + now.DriverUpdates) - (prev.AppsUpdated + prev.WindowsUpdates + prev.DriverUpdates),
            $"{(now.AppsUpdated + now.WindowsUpdates + now.DriverUpdates) - (prev.AppsUpdated + prev.WindowsUpdates + prev.DriverUpdates)} update(s) installed");
        add(now.DefinitionUpdates - prev.DefinitionUpdates, $"antivirus updated {now.DefinitionUpdates - prev.DefinitionUpdates}×");
        add(now.SpammersLearned - prev.SpammersLearned, $"{now.SpammersLearned - prev.SpammersLearned} spammer(s) blocked");
        add((now.SecurityFixed + now.IssuesResolved) - (prev.SecurityFixed + prev.IssuesResolved), $"{(now.SecurityFixed + now.IssuesResolved) - (prev.SecurityFixed + prev.IssuesResolved)} issue(s) fixed");
        add(now.MemoryFreed - prev.MemoryFreed, Fmt.Bytes(now.MemoryFreed - prev.MemoryFreed) + " memory freed");

        // Health change: compare the snapshot from a week ago to the latest.
        var snaps = PcStats.Snapshots();
        // The reference is the newest snapshot at least 7 days old, falling back to the oldest
        // snapshot when none is that old.
        var weekAgoSnap = snaps.LastOrDefault(x => x.When <= DateTime.Now.AddDays(-7)) ?? snaps.FirstOrDefault();
        var latestSnap = snaps.LastOrDefault();
        // With no snapshots there is no health text. The score is shown as "old → new" only when
        // two distinct snapshots have different scores; otherwise just the latest score is shown.
        var health = latestSnap == null ? "" :
            weekAgoSnap != null && !ReferenceEquals(weekAgoSnap, latestSnap) && latestSnap.Score != weekAgoSnap.Score
                ? $" Health score {weekAgoSnap.Score} → {latestSnap.Score}."
                : $" Health score {latestSnap.Score}.";

        // The new baseline is saved before the notice, so the next report counts from now.
        s.WeeklyBaseline = System.Text.Json.JsonSerializer.Serialize(now);
        s.LastWeeklyReport = DateTime.Now;
        s.Save();

        // At most 6 of the 8 possible phrases are listed, in the order they were added.
        var text = parts.Count == 0 ? "A quiet week - nothing needed fixing. Your PC stayed protected."
            : "This week Dranoto: " + string.Join(", ", parts.Take(6)) + ".";
        History.Add("Report", text + health);
        Notify("Your week with Dranoto", text + health, NotifyKind.Success, "See details",
            () => { ShowFromTray(); Navigate("Dashboard"); }, true);
    }

    /// <summary>
    /// Time of the last "couldn't update" warning. Starting at MinValue makes the first failure
    /// warn at once; it is static, so it is shared across windows.
    /// </summary>
    static DateTime _avUpdateWarnedAt = DateTime.MinValue;

    /// <summary>
    /// Each job gets its interval in Every, NeedsQuiet or Background flags for QuietScheduler, and
    /// optionally an Enabled callback. Enabled reads settings when it is called, not when the job
    /// is registered.
    /// </summary>
    void RegisterJobs()
    {
        // S() reloads settings on every call, so Enabled and Run see changes the user saved after
        // registration.
        AppSettings S() => AppSettings.Load();

        // Smart Scan has no Enabled callback, so it has no setting to switch it off here.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Smart Scan", What = "Checks security, junk, registry, startup and updates, and fixes what it safely can",
            Every = TimeSpan.FromHours(24), NeedsQuiet = true,
            Run = () => ((DashboardPage)GetPage("Dashboard")).RunAutoScanAsync()
        });

        // Runs only while Auto Care is enabled; a null progress and manual set to false mark this
        // as an automatic run.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Auto Care", What = "Cleans junk & registry, installs app/Windows/driver updates, optimises drives",
            Every = TimeSpan.FromHours(23), NeedsQuiet = true, Enabled = () => S().AutoCareEnabled,
            Run = () => RunAutoCareAsync(null, false)
        });

        // FirstRunDelay is set to one day. The scan runs on the thread pool, and its Ok flag
        // decides whether the history entry mentions warnings.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Full virus scan", What = "Deep scan of every file with the antivirus engine",
            Every = TimeSpan.FromDays(7), NeedsQuiet = true, FirstRunDelay = TimeSpan.FromDays(1),
            Run = async () =>
            {
                var full = await Task.Run(() => new DefenderService().ScanAsync(ScanKind.Full));
                History.Add("Scan", "Weekly full scan finished" + (full.Ok ? "" : " (with warnings)"));
            }
        });

        // Only risky extensions produce a notice; a tune-up that finds none stays silent.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Web tune-up", What = "Clears browser caches, refreshes DNS, speeds up and re-secures your browsers",
            Every = TimeSpan.FromDays(3), NeedsQuiet = true,
            Run = async () => { var r = await Task.Run(() => WebTuneUp.RunAsync()); if (r.RiskyExtensions > 0) Notify("Risky browser extension", $"{r.RiskyExtensions} extension(s) need a decision.", NotifyKind.Warning, "Review", () => { ShowFromTray(); Navigate("Browser"); }); }
        });

        // Enabled only when a removal age in months is set, and that same value is passed to
        // AutoCleanAsync.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Unused programs", What = "Removes programs you haven't used for your chosen time (7-day heads-up first)",
            Every = TimeSpan.FromDays(7), NeedsQuiet = true, Enabled = () => S().AutoRemoveUnusedMonths > 0,
            Run = async () =>
            {
                var (warned, removed) = await Task.Run(() => UnusedApps.AutoCleanAsync(S().AutoRemoveUnusedMonths));
                // Warned programs get a 7-day notice naming up to 4 of them. Removed ones are
                // listed up to 4 with an "and N more" tail; for example, 6 removed gives four
                // names and "and 2 more".
                if (warned.Count > 0) Notify($"{warned.Count} unused program(s) will be removed in 7 days", string.Join(", ", warned.Take(4)) + ". Open Cleanup and click Keep on anything you still want.",
                    NotifyKind.Warning, "Review", () => { ShowFromTray(); Navigate("Cleanup"); });
                if (removed.Count > 0) Notify("Unused programs removed", string.Join(", ", removed.Take(4)) + (removed.Count > 4 ? $" and {removed.Count - 4} more" : "") + ". A restore point was made first.", NotifyKind.Success, userInitiated: true);
            }
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Error reports", Background = true,
            What = "Sends anonymous error reports so problems get fixed (no personal data)",
            Every = TimeSpan.FromMinutes(15), Enabled = () => S().SendErrorReports,
            Run = ErrorReporter.FlushAsync
        });

        // The same refresh the constructor does: ensure the serial, then update the label on the
        // UI thread.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Serial check-in", Background = true, What = "Keeps this PC's serial and version up to date on securesuite.example",
            Every = TimeSpan.FromHours(12),
            Run = async () =>
            {
                await SerialNumber.EnsureAsync();
                await Dispatcher.InvokeAsync(UpdateSerialText);
            }
        });

        // Calls RefreshProtectionScoreAsync, which updates both the dashboard score and the tray
        // tooltip.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Protection level", Background = true, What = "Keeps the score on the dashboard and the tray icon hover up to date",
            Every = TimeSpan.FromMinutes(15), Run = RefreshProtectionScoreAsync
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Security test definitions", Background = true, What = "Keeps the Security test's list of attack tools and exposed AI services up to date",
            Every = TimeSpan.FromHours(24), Run = async () => await SecurityTest.RefreshAsync()
        });

        // Anonymous running totals, switchable in Settings.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Share anonymous stats", Background = true,
            What = "Sends this PC's running totals (numbers only) to securesuite.example/stats",
            Every = TimeSpan.FromHours(24), Enabled = () => AppSettings.Load().ShareStats,
            Run = NetworkStats.ReportAsync
        });

        // Only runs while an account session exists.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Account sync", Background = true,
            What = "Remote lockdown/wipe commands, password-reset approvals, settings from your main PC and your licence",
            Every = TimeSpan.FromMinutes(2), Enabled = () => AccountService.SignedIn,
            Run = AccountSyncAsync
        });

        // The firewall sync runs on the thread pool, off the scheduler's calling thread.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Threat Vault blocklist", Background = true,
            What = "Blocks known attackers and botnet servers in Windows Firewall",
            Every = TimeSpan.FromHours(6),
            Run = () => Task.Run(ThreatVault.SyncFirewallAsync)
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Attack counter", Background = true,
            What = "Counts viruses, network attacks, dangerous sites and password guesses Windows blocked",
            Every = TimeSpan.FromMinutes(30),
            Run = () => Task.Run(AttackStats.CollectAsync)
        });

        // Enabled while game turbo is on or a Turbo Mode is active, so a timed Turbo can still be
        // ended after game turbo is switched off. A non-null string from TickAsync becomes a
        // notice.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Game Turbo", Background = true,
            What = "Turbo Mode on while a game runs, off when it closes; ends timed Turbo",
            Every = TimeSpan.FromMinutes(1), Enabled = () => S().GameTurbo || TurboMode.On,
            Run = async () => { var n = await Task.Run(() => TurboMode.TickAsync(S().GameTurbo)); if (n != null) Notify("Turbo Mode", n, NotifyKind.Info); }
        });

        // Frees memory only when the load is 88 percent or more; below that the job does nothing.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Memory guard", Background = true,
            What = "Frees memory from idle background apps when RAM is nearly full",
            Every = TimeSpan.FromMinutes(10),
            Run = () => Task.Run(() => { if (MemoryBoost.LoadPercent() >= 88) MemoryBoost.Run(true); })
        });

        // Runs every 6 hours, but WeeklyReportCheck only reports once 7 days have passed.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Weekly report", What = "A short summary of what Dranoto did for your PC this week",
            Every = TimeSpan.FromHours(6),
            Run = () => { WeeklyReportCheck(); return Task.CompletedTask; }
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Threat definitions", Background = true, What = "Keeps the antivirus definitions, engine and platform up to date",
            Every = TimeSpan.FromHours(2),
            Run = () => Task.Run(() => new DefenderService().UpdateSignaturesAsync())
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Antivirus freshness check",
            What = "Updates the antivirus as soon as Windows says it's out of date",
            Every = TimeSpan.FromMinutes(20),
            Run = async () =>
            {
                var av = new DefenderService();
                var status = await av.GetStatusAsync();
                // A null status, or one that doesn't report definitions as due, ends the job
                // quietly.
                if (status?.DefinitionsDue != true) return;
                var r = await Task.Run(() => av.UpdateSignaturesAsync());
                // Only failed updates warn, and only when more than 6 hours have passed since the
                // last warning.
                if (!r.Ok && DateTime.Now - _avUpdateWarnedAt > TimeSpan.FromHours(6))
                {
                    // Warn at most once every six hours.
                    _avUpdateWarnedAt = DateTime.Now;
                    Notify("Antivirus couldn't update", "Dranoto will keep trying. Check the PC is online - Windows Update or a proxy may be blocking Microsoft's servers.",
                        NotifyKind.Warning, "Open Antivirus", () => { ShowFromTray(); Navigate("Protection"); });
                }
            }
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Smart firewall", What = "Secures newly installed software automatically",
            Every = TimeSpan.FromMinutes(30), Enabled = () => S().SmartFirewall,
            Run = RunSmartFirewallAsync
        });

        // Runs every 5 minutes while the shield is on; RansomwareGuardAsync returns at once if a
        // previous run is still going.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Ransomware shield check", What = "Lets trusted apps (Visual Studio, Office…) save to protected folders",
            Every = TimeSpan.FromMinutes(5), Enabled = () => RansomwareGuard.ShieldOn,
            Run = RansomwareGuardAsync
        });

        // Hourly. The 2-minute timer check can also call the same method right after the mail
        // client closes.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Mail Shield", What = "Reads every account's junk folders and your own block/delete/junk filters, blocks those senders in all accounts",
            Every = TimeSpan.FromHours(1), Run = MaybeRefreshThunderbirdAsync
        });

        // A one-time repair: once it has run, DeletedRepairDone switches this job off for good.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Mail Shield repair", Background = true,
            What = "Unblocks genuine senders older versions learned from Deleted folders",
            Every = TimeSpan.FromHours(6), Enabled = () => !S().DeletedRepairDone && ThunderbirdService.Installed,
            Run = async () =>
            {
                var unblocked = await MailShield.CleanDeletedMistakesAsync();
                // Marked done whatever the count, so the repair never runs again.
                var s = AppSettings.Load(); s.DeletedRepairDone = true; s.Save();
                if (unblocked > 0)
                    Notify("Mail Shield repaired", $"{unblocked} genuine sender(s) that were wrongly blocked from your Deleted folders are unblocked again.", NotifyKind.Success);
            }
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Spam Quarantine sharing", Background = true,
            What = "Adds senders you've blocked to the community Spam Quarantine (anonymously)",
            Every = TimeSpan.FromHours(3),
            Enabled = () => S().ShareBlockedSpam && ThunderbirdService.Installed,
            Run = () => MailShield.ShareBlockedAsync(25)
        });

        QuietScheduler.Register(new AutoJob
        {
            Name = "Dranoto updates", What = "Checks for a new version and installs it when you're not busy",
            // Installation itself only happens when idle.
            Every = TimeSpan.FromMinutes(15), Enabled = () => S().AutoUpdateApp,
            Run = () => CheckForUpdateAsync(false)
        });

        // Calls CheckRestart without force, so the pause, 4-hour spacing, snooze and pending
        // checks all apply.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Restart check", What = "Pops up if Windows needs a restart to finish updates",
            Every = TimeSpan.FromMinutes(10),
            Run = () => { CheckRestart(force: false); return Task.CompletedTask; }
        });

        // Keeps your country's spam framework current.
        QuietScheduler.Register(new AutoJob
        {
            Name = "Local spam settings",
            What = "Keeps your country's spam numbers and advice up to date",
            Every = TimeSpan.FromHours(12),
            Run = DetectCountryAsync
        });
    }

    // ── Startup: one quiet smart scan a short while after login ───────────────
    async Task StartupSmartScanAsync()
    {
        try
        {
            // Skipped when History shows a Smart Scan within the last 30 minutes.
            var last = History.Last("SmartScan")?.When;
            if (last != null && DateTime.Now - last.Value < TimeSpan.FromMinutes(30)) return;

            // Let the desktop settle first.
            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
            // Uptime comes from Environment.TickCount64. Normally the wait is 75 seconds; within 3
            // minutes of boot it stretches to 30 seconds past the 3-minute mark, so 1 minute of
            // uptime gives a wait of 2 min 30 s.
            var wait = TimeSpan.FromSeconds(75);
            if (uptime < TimeSpan.FromMinutes(3)) wait = TimeSpan.FromMinutes(3) - uptime + TimeSpan.FromSeconds(30);
            // The planned time is published on DashboardPage, and StartupAutoCareAsync holds off
            // while it is set. It is cleared after the wait and in the error path.
            DashboardPage.ScheduledScanAt = DateTime.Now + wait;
            await Task.Delay(wait);
            DashboardPage.ScheduledScanAt = null;
            // A pause that began during the wait cancels the scan.
            if (DranotoPause.Active) return;

            var dash = (DashboardPage)GetPage("Dashboard");
            QuietScheduler.MarkRan("Smart Scan");
            await dash.RunAutoScanAsync();
        }
        catch (Exception ex) { Log.Warn("Startup Smart Scan: " + ex.Message); DashboardPage.ScheduledScanAt = null; }
    }

    // ── Ransomware Guard: one-click allow for trusted blocked apps ────────────
    // Single-flight: overlapping calls are skipped.
    int _cfaBusy;

    async Task RansomwareGuardAsync()
    {
        // Exchange returns the old value: 1 means another run holds the flag, so this call
        // returns. The finally block resets the flag to 0.
        if (Interlocked.Exchange(ref _cfaBusy, 1) == 1) return;
        try
        {
            // AutoAllowAsync reports the apps it allowed itself and the blocks that need the
            // user's decision.
            var result = await Task.Run(() => RansomwareGuard.AutoAllowAsync());
            // Up to 3 allowed apps are named in one notice.
            if (result.Allowed.Count > 0)
                Notify("Trusted app allowed", string.Join(", ", result.Allowed.Select(RansomwareGuard.FriendlyName).Take(3))
                    + " was blocked by the ransomware shield. It's signed by a trusted publisher, so Dranoto allowed it - try saving again.", NotifyKind.Info, userInitiated: true);
            // At most 2 decision notices per run, so a burst of blocks can't flood the screen.
            foreach (var block in result.NeedsYou.Take(2))
            {
                // exe is captured by this notice's Allow action, so each notice allows its own
                // app.
                var exe = block.App;
                Notify("Ransomware shield blocked an app", $"{RansomwareGuard.FriendlyName(exe)} tried to change {System.IO.Path.GetFileName(block.Target)}. It isn't from a verified publisher. Allow it only if you trust it.", NotifyKind.Warning,
                    "Allow it", async () =>
                    {
                        // The allow runs only when the user clicks, and its result decides which
                        // follow-up notice appears.
                        var ok = await new DefenderService().AllowAppThroughRansomwareShieldAsync(exe);
                        Notify(ok.Ok ? "App allowed" : "Couldn't allow the app",
                            ok.Ok ? $"{System.IO.Path.GetFileName(exe)} can now save to protected folders." : "Allow it in Windows Security → Ransomware protection.",
                            ok.Ok ? NotifyKind.Success : NotifyKind.Warning, userInitiated: true);
                    });
            }
        }
        catch (Exception ex) { Log.Warn("Ransomware guard: " + ex.Message); }
        finally { Interlocked.Exchange(ref _cfaBusy, 0); }
    }

    // ── Country setup: SpamBank knows which spam a country actually gets ──────
    async Task DetectCountryAsync()
    {
        try
        {
            // Settings are read before detection so the old country can be compared with the new
            // one.
            var before = AppSettings.Load();
            // No SpamBank endpoint is configured, so there is nothing to detect.
            if (!SpamBankClient.Configured) return;
            // A 2-letter country checked less than 12 hours ago is kept; an empty or malformed
            // value always triggers detection.
            if (before.Country.Length == 2 && DateTime.Now - before.CountryChecked < TimeSpan.FromHours(12)) return;

            var s = await SpamBankClient.DetectCountryAsync();
            // A notice appears only when the country changed to a 2-letter code. It adds the
            // calling-code line only when one is known, then either the local spam-number count
            // with thousands separators or a reporting tip.
            if (before.Country != s.Country && s.Country.Length == 2)
            {
                Notify($"Spam protection set for {s.CountryName}",
                    (s.CallingCode.Length > 0 ? $"Local numbers like {s.PhoneExample} are checked as +{s.CallingCode}. " : "") +
                    (s.LocalSpamNumbers > 0 ? $"{s.LocalSpamNumbers:N0} known spam numbers in your area." : "Local reporting tips added to Spam Shield."),
                    NotifyKind.Info, "Open", () => { ShowFromTray(); Navigate("Spam"); },
                    userInitiated: before.Country.Length == 0); // first detection: always say so
            }
        }
        catch (Exception ex) { Log.Warn("Country detection: " + ex.Message); }
    }

    /// <summary>
    /// Time the restart toast was last shown; its default value lets the first check through.
    /// </summary>
    DateTime _restartShown;

    /// <summary>
    /// force, used by Auto Care, skips the 4-hour spacing, the snooze and the pending test, but a
    /// pause or Do Not Disturb still blocks the prompt.
    /// </summary>
    void CheckRestart(bool force = false)
    {
        if (DranotoPause.Active || DoNotDisturb.Active) return;
        if (!force && DateTime.Now - _restartShown < TimeSpan.FromHours(4)) return;
        // Respect "later": don't re-prompt until the snooze window passes.
        if (!force && AppSettings.Load().RestartSnoozedUntil > DateTime.Now) return;
        if (!RestartCheck.Pending() && !force) return;
        // Stamped before showing, so checks in the next 4 hours stay quiet even if the toast is
        // ignored.
        _restartShown = DateTime.Now;

        // The first callback restarts after confirmation; the second is the "later" snooze.
        Toasts.ShowRestart(() =>
        {
            if (!Ui.Confirm("Restart your PC now?\nSave any open work first - Windows will restart in 1 minute.", "Dranoto")) return;
            // shutdown.exe with /r /t 60 restarts after 60 seconds and shows the quoted comment;
            // the call isn't awaited.
            Dranoto.Core.Util.Shell.RunAsync("shutdown.exe", @"/r /t 60 /c ""Dranoto: restarting to finish installing updates.""");
            Notify("Restarting in 1 minute", "Save your work. To cancel, run: shutdown /a", NotifyKind.Warning, userInitiated: true);
        }, () =>
        {
            // "Later": suppress the reminder for about 4 hours.
            var s = AppSettings.Load();
            // "Later" moves RestartSnoozedUntil 4 hours ahead, and checks without force return
            // until then.
            s.RestartSnoozedUntil = DateTime.Now.AddHours(4);
            s.Save();
        });
    }

    /// <summary>
    /// A null duration pauses until restart. Otherwise the end time is shown as HH:mm; for example,
    /// 1 hour started at 14:20 reads "until 15:20".
    /// </summary>
    void PauseDranoto(TimeSpan? duration)
    {
        string when = duration == null ? "until Dranoto restarts" : $"until {DateTime.Now + duration.Value:HH:mm}";
        Notify("Dranoto paused", $"Background tasks and pop-ups are paused {when}. Windows antivirus and firewall stay on.",
            NotifyKind.Info, "Resume", DranotoPause.Resume, true);
        // The notice is raised while the pause is not yet active; PauseFor starts it afterwards.
        DranotoPause.PauseFor(duration);
    }

    // ── Tray integration ──────────────────────────────────────────────────────
    string TrayText() => _protection < 0 ? "Dranoto Security" : $"Dranoto Security - score {_protection}";

    /// <summary>
    /// Updates the tray tooltip score and reports it to the account.
    /// Marshals itself: background jobs call this off the UI thread.
    /// </summary>
    public void SetTrayProtection(int p)
    {
        // Calls from other threads are re-queued on the dispatcher and return at once, so the work
        // below always runs on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => SetTrayProtection(p)); return; }
        // Clamped to 0..100 (130 becomes 100, -5 becomes 0), so TrayText never shows an
        // out-of-range score.
        _protection = Math.Clamp(p, 0, 100);
        // While paused, the tooltip is drawn by UpdatePausedUi, which restores TrayText once the
        // pause ends.
        if (!DranotoPause.Active) _tray.Text = TrayText();

        var current = PcStats.Compare().last;
        // The first string of each recorded issue is sent; no record gives an empty list.
        var issues = current?.Issues.Select(i => i[0]).ToList() ?? new List<string>();
        // The report is started without awaiting.
        AccountService.ReportHealthAsync(_protection, issues);
    }

    /// <summary>
    /// Measures the score the same way the dashboard strip does (audit + antivirus + firewall), adjusted for anything that
    /// needs the user to come back - so the number on the page and the tray never disagree.
    /// </summary>
    async Task RefreshProtectionScoreAsync()
    {
        // measured is the raw audit score. The penalty below is how far the last recorded Score
        // sat under the last recorded Protection, meaning points still owed to things that wait on
        // the user.
        int measured = await MeasureProtectionAsync();
        var cmp = PcStats.Compare();
        var last = cmp.last;
        // With nothing recorded yet, the raw score goes straight to the tray.
        if (last == null) { SetTrayProtection(measured); return; }

        // A Protection below 0 means none was recorded, so there is no penalty. Example: a last
        // Protection of 90 and Score of 80 give a penalty of 10, so a new measurement of 85 shows
        // 75. A Score above Protection gives 0, never a bonus.
        int pendingPenalty = last.Protection < 0 ? 0 : Math.Max(0, last.Protection - last.Score);
        int score = Math.Clamp(measured - pendingPenalty, 0, 100);

        // The record and the dashboard are only updated when the measurement changed; the tray is
        // updated either way.
        if (measured != last.Protection)
        {
            last.Protection = measured;
            last.Score = score;
            last.When = DateTime.Now;
            PcStats.Record(last);
            // The as-cast gives null for a page that isn't a DashboardPage, and ?. then skips the
            // refresh.
            await Dispatcher.InvokeAsync(() => (GetPage("Dashboard") as DashboardPage)?.RefreshScore(score));
        }

        SetTrayProtection(score);
    }

    /// <summary>
    /// The three steps run in sequence because each feeds the next: the antivirus status and
    /// firewall profiles are inputs to the audit, and SecurityAudit.Score turns its items into the
    /// number.
    /// </summary>
    static async Task<int> MeasureProtectionAsync()
    {
        var status = await new DefenderService().GetStatusAsync();
        var profiles = await new FirewallService().GetProfilesAsync();
        var items = await new SecurityAudit().RunAsync(status, profiles);
        return SecurityAudit.Score(items);
    }


    /// <summary>
    /// The one place that draws pause state: tooltip, banner and banner text. It also records the
    /// state in _wasPaused so the timer can redraw after a pause ends.
    /// </summary>
    void UpdatePausedUi()
    {
        bool paused = DranotoPause.Active;
        _wasPaused = paused;
        _tray.Text = paused ? "Dranoto Security - paused " + DranotoPause.Describe() : TrayText();
        PausedBanner.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        PausedText.Text = paused ? "Paused " + DranotoPause.Describe() : "";
    }
    /// <summary>
    /// Resume goes through DranotoPause; its Changed event then redraws the UI through the handler
    /// set in the constructor.
    /// </summary>
    void Resume_Click(object sender, RoutedEventArgs e) => DranotoPause.Resume();

    // ── Notifications ─────────────────────────────────────────────────────────
    public void Notify(string title, string text, NotifyKind kind = NotifyKind.Info,
                       string? actionLabel = null, Action? onAction = null, bool userInitiated = false,
                       bool sticky = false, bool linger = false)
    {
        // sticky stays until closed; linger stays a little longer than usual. Either counts as asked for.
        Toasts.Show(title, text, kind, actionLabel, onAction, userInitiated || sticky || linger,
                    sticky ? TimeSpan.FromHours(1) : linger ? TimeSpan.FromSeconds(20) : null);
    }

    // Runs Auto Care shortly after launch when it's due, once any scan has finished.
    async Task StartupAutoCareAsync()
    {
        // The first launch, with no Auto Care report yet, waits 40 seconds; later launches wait
        // 120.
        await Task.Delay(TimeSpan.FromSeconds(Dranoto.Core.Maintenance.AutoCare.LastReport == null ? 40 : 120));
        // Polls every 10 seconds while a Smart Scan is scheduled or running, so the two never run
        // at once.
        while (DashboardPage.ScheduledScanAt.HasValue || DashboardPage.ScanRunning)
            await Task.Delay(TimeSpan.FromSeconds(10)); // don't double up on a scan that's seconds away, or already going
        // Whether Auto Care is due is checked only after the waiting; a pause or Do Not Disturb
        // skips the run entirely.
        if (!Dranoto.Core.Maintenance.AutoCare.IsDue || DoNotDisturb.Active || DranotoPause.Active) return;
        Notify("Auto Care is tuning up your PC", "Cleaning junk, checking security and installing updates in the background. You can keep working.", NotifyKind.Info,
            "Watch", () => { ShowFromTray(); Navigate("AutoCare"); }, true);
        QuietScheduler.MarkRan("Auto Care");
        await RunAutoCareAsync(null, false);
    }

    public async Task RunSmartFirewallAsync()
    {
        // Same single-flight pattern as RansomwareGuardAsync, using _smartBusy.
        if (Interlocked.Exchange(ref _smartBusy, 1) == 1) return;
        try
        {
            var blocked = await Task.Run(() => SmartFirewall.SecureAsync());
            // Each program that SecureAsync blocked gets its own notice, whose Allow action
            // unblocks that path without awaiting the result.
            foreach (var a in blocked)
            {
                var exe = a.Program;
                Notify("Blocked " + Path.GetFileName(exe), $"{a.Reason}. If you trust this program, allow it.", NotifyKind.Warning, "Allow it",
                    () => _ = SmartFirewall.UnblockAsync(exe));
            }
        }
        catch (Exception ex) { Log.Warn("Smart firewall: " + ex.Message); }
        finally { Interlocked.Exchange(ref _smartBusy, 0); }
    }

    /// <summary>
    /// 0 when idle, 1 while RunSmartFirewallAsync is running.
    /// </summary>
    int _smartBusy;

    /// <summary>
    /// Saves the greeted version and returns true, so the call can sit last in the &amp;&amp; chain
    /// in StartBackgroundWork and only runs when the checks before it pass.
    /// </summary>
    static bool SetNoticeShown(string version)
    {
        var s = AppSettings.Load();
        s.UpdatedNoticeVersion = version;
        s.Save();
        return true;
    }

    // ── Serial / account copy ─────────────────────────────────────────────────
    void UpdateSerialText() => SerialText.Text = SerialNumber.Display;

    async void CopySerial_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process holds the clipboard; in that case the
        // icon is left unchanged.
        try { Clipboard.SetText("Dranoto " + SerialNumber.Display + " · " + Environment.MachineName); }
        catch { return; }
        // The icon switches for 1.5 seconds as confirmation, then switches back.
        CopyIcon.Text = "\uE73E"; // check
        await Task.Delay(1500);
        CopyIcon.Text = "\uE8C8"; // copy
    }

    // ── Self update ───────────────────────────────────────────────────────────
    Dranoto.Core.Util.SelfUpdater.Release? _pendingUpdate;
    bool _hardened;     // Thunderbird address-protection done this session
    /// <summary>
    /// Whether the mail client was running at the last 2-minute timer check; used to spot it
    /// closing.
    /// </summary>
    bool _tbWasRunning;
    /// <summary>
    /// True means a filter refresh is owed once the mail client is closed. It starts true, so the
    /// first check applies one.
    /// </summary>
    bool _tbPending = true;

    /// <summary>
    /// Checks for a newer build and downloads it; it is only installed when the app isn't busy,
    /// so nobody is ever kicked out mid-scan. Returns a short status line for the manual-check button.
    /// </summary>
    public async Task<string> CheckForUpdateAsync(bool manual)
    {
        try
        {
            // Automatic checks stop here when auto-update is off; a manual check always continues.
            if (!manual && !AppSettings.Load().AutoUpdateApp) return "Automatic updates are off.";
            // Reuse an already downloaded candidate instead of checking again.
            var latest = _pendingUpdate ?? await SelfUpdater.CheckAsync();
            // No pending download and nothing newer: report the current version.
            if (latest == null) return "Dranoto " + SelfUpdater.Current.ToString(3) + " is the latest version.";

            // Downloading is safe at any time; installing is gated below.
            if (!await SelfUpdater.DownloadAsync(latest))
                return "The update couldn't be verified, so it wasn't installed. Dranoto will try again later.";
            // Remembered so later checks, including the 2-minute timer retry, reuse this download
            // instead of checking again.
            _pendingUpdate = latest;

            // Idle means: not on screen or not active, or no input for 2 minutes.
            bool idle = !IsVisible || !IsActive || Dranoto.Core.Maintenance.AutoCare.IdleTime() > TimeSpan.FromMinutes(2);

            var s = AppSettings.Load();
            // Attempt counts are cleared when the last attempt was more than a day ago, so a
            // version that failed yesterday gets three fresh tries.
            if (DateTime.Now - s.LastUpdateAttempt > TimeSpan.FromDays(1)) s.UpdateAttempts.Clear();
            // Counts are kept per version; a missing entry reads as 0.
            int attempts = s.UpdateAttempts.GetValueOrDefault(latest.Version);
            // Automatic installs stop after 3 attempts. At exactly 3 the count is raised to 4 and
            // a one-time notice goes out; at 4 or more only the status line is returned. Manual
            // checks skip this limit.
            if (!manual && attempts >= 3)
            {
                // In-app install exhausted: say so once and send people to the full installer.
                if (attempts == 3)
                {
                    s.UpdateAttempts[latest.Version] = 4;
                    s.Save();
                    Notify("Dranoto " + latest.Version + " couldn't install",
                        "Something on this PC keeps stopping the update. Download it from securesuite.example and run it once - your settings are kept.",
                        NotifyKind.Warning, "Download", () => ShellLauncher.Open("https://securesuite.example/download/Dranoto.exe"));
                }
                return "Dranoto " + latest.Version + " couldn't install automatically - download it from securesuite.example.";
            }
            // Manual checks install right away. Automatic ones install only when idle, outside Do
            // Not Disturb and with no Auto Care running; otherwise the download waits for a later
            // check.
            if (manual || (idle && !DoNotDisturb.Active && !Dranoto.Core.Maintenance.AutoCare.Running))
            {
                // Count the attempt BEFORE installing: a successful install
                // restarts and kills this process.
                s.UpdateAttempts[latest.Version] = attempts + 1;
                // LastUpdateAttempt drives the one-day reset of the counts above.
                s.LastUpdateAttempt = DateTime.Now;
                s.Save();
                // Once the new build is launched, the single-instance guard is released so it can
                // start; a failed install keeps it, so no second copy starts beside this one.
                if (SelfUpdater.ApplyAndRestart(latest.Version)) { ((App)Application.Current).ReleaseSingleInstance(); ExitApp(); return "Updating…"; }
                // Only a manual failure reports the reason. An automatic failure stays silent
                // until the attempt limit is reached.
                if (manual)
                {
                    Notify("Dranoto " + latest.Version + " couldn't install",
                        "Reason: " + SelfUpdater.LastError + ". Download it from securesuite.example and run it once - your settings are kept.",
                        NotifyKind.Warning, "Download", () => ShellLauncher.Open("https://securesuite.example/download/Dranoto.exe"), userInitiated: true);
                    return $"Couldn't install {latest.Version}: {SelfUpdater.LastError}. Use Download below.";
                }
            }
            // Also reached after a failed automatic install, or when the app isn't idle.
            return "Dranoto " + latest.Version + " is ready and will install when you're not busy.";
        }
        catch (Exception ex) { Log.Warn("Update check: " + ex.Message); return "Couldn't check for updates right now."; }
    }

    // ── Auto Care ─────────────────────────────────────────────────────────────
    public async Task RunAutoCareAsync(IProgress<string>? progress, bool manual)
    {
        // Runs on the thread pool with no cancellation; a null report ends here without any
        // notice.
        var report = await Task.Run(() => Dranoto.Core.Maintenance.AutoCare.RunAsync(progress, CancellationToken.None, manual));
        if (report == null) return;

        if (report.ThreatsFound)
            Notify("Threats found and blocked", "Auto Care's scan found threats and dealt with them.", NotifyKind.Critical, "View", () => { ShowFromTray(); Navigate("Quarantine"); });

        if (report.SecurityRisks.Count > 0)
            Notify($"{report.SecurityRisks.Count} security risk(s) need you", string.Join(" · ", report.SecurityRisks.Take(2)), NotifyKind.Warning, "Fix now",
                () => { ShowFromTray(); Navigate("SecurityCheck"); });

        // An extension warning gets its own notice even when nothing else
        // went wrong, so it can't hide inside the routine Auto Care summary.
        if (report.RiskyExtensions.Count > 0)
            Notify("Risky browser extension found", $"{string.Join(", ", report.RiskyExtensions.Take(2))} can read everything you do online.", NotifyKind.Warning, "Review", () => { ShowFromTray(); Navigate("Browser"); });

        // Forces the restart prompt past its 4-hour spacing, snooze and pending check; a pause or
        // Do Not Disturb still block it.
        if (report.RestartNeeded) CheckRestart(force: true);

        // The drive warning replaces the usual finished notice when more than 2 GiB (2,147,483,648
        // bytes) could be moved and SpaceBalancer names a drive to move it to.
        if (report.FolderSuggestion > 2L * 1024 * 1024 * 1024 && SpaceBalancer.Struggling(out var d) && d != null)
            Notify("Your Windows drive is nearly full", $"Move your Downloads, Videos and other big folders to {d.Name.TrimEnd('\\')} to free up to {Fmt.Bytes(report.FolderSuggestion)}. Everything keeps working.",
                NotifyKind.Warning, "Free up space", () => { ShowFromTray(); Navigate("Drives"); });
        else Notify("Auto Care finished", report.Summary, NotifyKind.Success, userInitiated: true);
    }

    async Task FirstRunSetupAsync()
    {
        var s = AppSettings.Load();
        if (s.FirstRunDone) return;
        // Claim the first run synchronously, before any network wait: two
        // overlapping launches could otherwise both pass this gate.
        s.FirstRunDone = true;
        s.Save();

        // applied counts settings switched on. It is only changed inside the single worker task,
        // one step after another.
        int applied = 0;
        await Task.Run(async () =>
        {
            var av = new DefenderService();
            // Each step has its own try/catch, so one failure doesn't skip the rest. Turning the
            // firewall on counts whenever the call returns, while the antivirus settings count
            // only when their result is Ok.
            try { await new FirewallService().SetAllProfilesAsync(true); applied++; } catch { }
            // The SmartFirewall pass isn't counted in applied.
            try { await SmartFirewall.SecureAsync(); } catch { }
            try { if ((await av.SetPuaAsync(true)).Ok) applied++; } catch { }
            try { if ((await av.SetCloudProtectionAsync(true)).Ok) applied++; } catch { }
            try { if ((await av.SetNetworkProtectionAsync(true)).Ok) applied++; } catch { }

            // Every recommended privacy and browser protection, applied one by one.
            foreach (var d in TweakCatalog.Privacy().Concat(BrowserShield.Security()).Concat(BrowserShield.AntiTrack()).Where(d => d.Recommended))
            {
                // Refreshed first so protections already on are skipped and not counted.
                try { await d.RefreshAsync(); if (!d.IsApplied) { await d.SetAsync(true); applied++; } }
                catch { }
            }

            try { await av.UpdateSignaturesAsync(); } catch { }

            // The first run should leave the PC mail-protected too. Skips when
            // no SpamBank endpoint is configured or no mail client is installed.
            try
            {
                // Mail protection is set up only when the client is installed and closed and a
                // SpamBank endpoint exists. It counts once if at least one account was covered.
                if (ThunderbirdService.Installed && !ThunderbirdService.Running && SpamBankClient.Configured)
                    if ((await MailShield.SyncAndApplyAsync(true)).Accounts > 0) applied++;
            }
            catch { }
        });

        // The history line carries the count of settings switched on.
        History.Add("Setup", $"Recommended protection switched on ({applied} settings)");
        Notify("You're set up", "Dranoto switched on the recommended protection and will keep your PC in shape automatically.", NotifyKind.Success,
            "Review", () => { ShowFromTray(); Navigate("Dashboard"); }, true);
    }

    void Dnd_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Load();
        // IsChecked is nullable; only true counts as on.
        s.DoNotDisturb = DndSwitch.IsChecked == true;
        s.Save();
        History.Add("Settings", $"Do Not Disturb {(s.DoNotDisturb ? "on" : "off")}");
    }

    // ── Thunderbird auto-import ───────────────────────────────────────────────
    async Task MaybeRefreshThunderbirdAsync()
    {
        try
        {
            var s = AppSettings.Load();
            // Needs both the auto-update setting and a configured SpamBank endpoint.
            if (!s.AutoUpdateThunderbirdFilter || !SpamBankClient.Configured) return;
            if (!ThunderbirdService.Installed) return;

            // How many accounts there are, and how many already have our filter.
            var (tb, withFilter) = await Task.Run(() => (ThunderbirdService.Accounts().Count, ThunderbirdService.AccountsWithFilter()));

            // While the client is open, only work that can be done in place runs; the filter
            // refresh waits until it closes.
            if (ThunderbirdService.Running)
            {
                // Privacy: stop the client showing full addresses (one-time).
                if (!_hardened) _hardened = ThunderbirdService.ApplyHardening() > 0;
                // Catch spam Thunderbird misses while it's open (optional).
                if (s.AutoLearnJunk) await MailShield.LearnFromJunkAsync();
                _tbPending = true; // applied on its own once it closes
                return;
            }

            // Still apply once after Thunderbird closes. Otherwise skip until the
            // 20h cadence - but never skip while any account is still unprotected.
            if (!_tbPending && withFilter >= tb &&
                MailShield.LastApplied is DateTime la && DateTime.Now - la < TimeSpan.FromHours(20)) return;

            // The skip above needs all three: nothing owed, every account already filtered, and a
            // last apply under 20 hours ago. With 3 accounts and only 2 filtered, the refresh
            // always runs.
            var result = await MailShield.SyncAndApplyAsync(s.AutoLearnJunk);
            // Cleared only after the apply returns; an exception leaves it set, so the next check
            // tries again.
            _tbPending = false;
            // The coverage notice appears only when some account lacked the filter before and the
            // apply now covers more accounts than had it.
            if (withFilter < tb && result.Accounts > withFilter)
                Notify("Mail Shield now covers every account", $"{result.Accounts} mail account folder(s) protected.", NotifyKind.Success);
        }
        catch (Exception ex) { Log.Warn("Mail Shield refresh: " + ex.Message); }
    }

    // ── Navigation ────────────────────────────────────────────────────────────
    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Only radio buttons whose Tag is a string navigate.
        if (sender is RadioButton { Tag: string tag }) Navigate(tag);
    }

    public void Navigate(string tag)
    {
        // Checks every rendered radio button carrying this tag, so a page opened from code also
        // lights its nav button; buttons already checked are left alone.
        foreach (var r in FindRadios(this).Where(r => (r.Tag as string) == tag && r.IsChecked != true))
            r.IsChecked = true;
        var page = GetPage(tag);
        // The cached page instance becomes the content, so returning to a tag shows the same page
        // object.
        Host.Content = page;
        // Pages that refresh themselves when shown.
        if (page is IPage p) NavigatedShow(tag, p);
    }

    /// <summary>
    /// Reverse lookup by reference; a page that isn't in the cache gives null.
    /// </summary>
    public string TagOf(UserControl page) => _pages.FirstOrDefault(kv => kv.Value == page).Key;

    // Lights the busy dot on a section's nav button while its work runs.
    void WireBusyDots()
    {
        // Activity reports busy changes per section name, and every nav button whose tag matches,
        // ignoring case, gets its dot set.
        Activity.Changed += (section, busy) =>
        {
            foreach (var r in FindNav(this))
                if (string.Equals(r.Tag as string, section, StringComparison.OrdinalIgnoreCase))
                    NavBusy.SetIsBusy(r, busy);
        };
        // Only jobs named in JobSection get a handler, and only jobs registered before this runs.
        foreach (var job in QuietScheduler.Jobs)
            if (JobSection.TryGetValue(job.Name, out var section))
                job.PropertyChanged += (_, e) =>
                {
                    // Only State changes matter; other property changes are ignored.
                    if (e.PropertyName != nameof(AutoJob.State)) return;
                    Dispatcher.BeginInvoke(() =>
                    {
                        // On the UI thread, the first Running notice opens an Activity token for
                        // the section and stores it. When the job stops, the token is removed and
                        // disposed, so a repeated notice never opens a second token.
                        if (job.Running && !_jobBusy.ContainsKey(job)) _jobBusy[job] = Activity.Begin(section);
                        else if (!job.Running && _jobBusy.Remove(job, out var b)) b.Dispose();
                    });
                };
    }

    /// <summary>
    /// Open Activity tokens per running job; only touched inside dispatcher callbacks.
    /// </summary>
    readonly Dictionary<AutoJob, IDisposable> _jobBusy = new();
    /// <summary>
    /// Maps job names from RegisterJobs to nav tags. The names must match those strings, ignoring
    /// case, or the job gets no busy dot.
    /// </summary>
    static readonly Dictionary<string, string> JobSection = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Smart Scan"] = "Dashboard", ["Auto Care"] = "AutoCare",
        ["Full virus scan"] = "Protection", ["Threat definitions"] = "Protection",
        ["Antivirus freshness check"] = "Protection",
        ["Mail Shield"] = "Mail", ["Mail Shield repair"] = "Mail",
        ["Spam Quarantine sharing"] = "Spam", ["Web tune-up"] = "Browser",
        ["Unused programs"] = "Cleanup", ["Smart firewall"] = "Firewall",
        ["Threat Vault blocklist"] = "Firewall", ["Dranoto updates"] = "Updates",
        ["Memory guard"] = "Performance",
    };
    /// <summary>
    /// Walks the logical tree, unlike FindRadios, and yields only radio buttons with a string Tag.
    /// </summary>
    static IEnumerable<RadioButton> FindNav(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is RadioButton rb && rb.Tag is string) yield return rb;
            foreach (var r in FindNav(child)) yield return r;
        }
    }

    public UserControl GetPage(string tag)
    {
        // Each tag's page is created once and reused.
        if (!_pages.TryGetValue(tag, out var p))
        {
            // An unknown tag gets a new DashboardPage cached under that tag, separate from the one
            // under "Dashboard".
            p = tag switch
            {
                "Dashboard" => new DashboardPage(),
                "SecurityCheck" => new SecurityCheckPage(),
                "Protection" => new ProtectionPage(),
                "Firewall" => new FirewallPage(),
                "Network" => new NetworkPage(),
                "Vpn" => new VpnPage(),
                "Vault" => new VaultPage(),
                "Cleanup" => new CleanupPage(),
                "Performance" => new PerformancePage(),
                "Startup" => new StartupPage(),
                "Drives" => new DrivesPage(),
                "Updates" => new UpdatesPage(),
                "Privacy" => new PrivacyPage(),
                "Settings" => new SettingsPage(),
                "Spam" => new SpamShieldPage(),
                "ScamCheck" => new ScamCheckPage(),
                "AiShield" => new AiShieldPage(),
                "Account" => new AccountPage(),
                "SecurityTest" => new SecurityTestPage(),
                "Mail" => new MailShieldPage(),
                "AutoCare" => new AutoCarePage(),
                "Browser" => new BrowserShieldPage(),
                "Breach" => new BreachGuardPage(),
                "Drivers" => new DriversPage(),
                "Quarantine" => new QuarantinePage(),
                "Shredder" => new ShredderPage(),
                "Rescue" => new RescuePage(),
                _ => new DashboardPage()
            };
            _pages[tag] = p;
        }
        return p;
    }

    /// <summary>
    /// When each tag's page last refreshed on being shown.
    /// </summary>
    readonly Dictionary<string, DateTime> _lastShown = new();

    void NavigatedShow(string tag, IPage p)
    {
        // A page shown again within 45 seconds isn't refreshed, except the live ones.
        bool fresh = _lastShown.TryGetValue(tag, out var prev) && DateTime.Now - prev < TimeSpan.FromSeconds(45);
        // Example: leaving Cleanup and coming back 30 seconds later shows it without a refresh,
        // while 50 seconds later it refreshes. Performance and Network refresh every time.
        if (fresh && tag is not ("Performance" or "Network")) return;
        // The time is stamped only when a refresh actually starts.
        _lastShown[tag] = DateTime.Now;
        // Started without awaiting; SafeShow catches and logs its own errors.
        SafeShow(p);
    }

    /// <summary>
    /// Wrapped so an exception becomes an entry in the log instead of an app
    /// that disappears.
    /// </summary>
    async Task SafeShow(IPage p)
    {
        // Yield first so the click's repaint lands before any work starts.
        await Dispatcher.Yield(DispatcherPriority.Background);
        // A thin loading strip, ref-counted so overlapping refreshes keep it
        // lit until the last one settles.
        Interlocked.Increment(ref _loading);
        LoadBar.Visibility = Visibility.Visible;
        try
        {
            await p.OnShownAsync();
        }
        catch (Exception ex) { Log.Error("Page refresh failed", ex); }
        finally
        {
            // Only the last refresh to finish hides the bar. With two overlapping refreshes the
            // count reaches 2; the first to finish leaves 1, so the bar stays lit.
            if (Interlocked.Decrement(ref _loading) == 0) LoadBar.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Number of page refreshes in progress.
    /// </summary>
    int _loading;

    /// <summary>
    /// Builds the common pages one at a time a few seconds in, each step
    /// yielding first, so clicks later find the pages already built.
    /// </summary>
    async Task PrewarmAsync()
    {
        _ = Ui.Monitor.Value;
        // Pages built here go into _pages just as GetPage's do, and tags already built are
        // skipped.
        foreach (var tag in new[] { "Protection", "Firewall", "AutoCare", "Mail", "Cleanup", "Performance", "Settings", "SecurityCheck", "Spam" })
        {
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await Task.Delay(150); // let pointer input finish before building
            // The fallback arm builds SpamShieldPage, which only the last tag, "Spam", reaches.
            if (!_pages.ContainsKey(tag)) _pages[tag] = tag switch
            {
                "Protection" => new ProtectionPage(), "Firewall" => new FirewallPage(),
                "AutoCare" => new AutoCarePage(), "Mail" => new MailShieldPage(),
                "Cleanup" => new CleanupPage(), "Performance" => new PerformancePage(), "Settings" => new SettingsPage(), "SecurityCheck" => new SecurityCheckPage(), _ => new SpamShieldPage()
            };
        }
    }

    /// <summary>
    /// Walks the visual tree, so it finds only buttons that are already rendered; any RadioButton
    /// counts, whatever its Tag.
    /// </summary>
    static IEnumerable<RadioButton> FindRadios(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is RadioButton rb) yield return rb;
            foreach (var r in FindRadios(c)) yield return r;
        }
    }


    // ── Close behaviour ───────────────────────────────────────────────────────
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // With MinimizeToTray on and no exit in progress, closing hides the window instead.
        // ExitApp sets _exiting first, so its own Close goes through.
        if (!_exiting && AppSettings.Load().MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            var s = AppSettings.Load();
            // The tray hint appears once; the flag is saved before the notice.
            if (!s.TrayHintShown)
            {
                s.TrayHintShown = true;
                s.Save();
                Notify("Dranoto is still protecting you", "Dranoto keeps running in the tray. Right-click the icon to exit.", userInitiated: true);
            }
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;   // ExitApp must NOT call Close() again - this already IS the close
        base.OnClosed(e);
        // Closed without going through ExitApp: still shut down cleanly.
        if (!_exiting) ExitApp();
    }

    // ── Exit ──────────────────────────────────────────────────────────────────
    public void ExitApp()
    {
        // Set first so OnClosing doesn't turn the Close below into a hide.
        _exiting = true;
        _netTimer.Stop();
        // The icon is taken out of the tray, then disposed.
        _tray.Visible = false;
        _tray.Dispose();
        // Only cached pages that implement IDisposable are disposed.
        foreach (var p in _pages.Values.OfType<IDisposable>()) p.Dispose();
        // Skipped when OnClosed called this, since the window is already closing.
        if (!_closed) Close();
        Application.Current.Shutdown();
    }
}
