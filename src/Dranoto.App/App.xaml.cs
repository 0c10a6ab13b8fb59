using System.Diagnostics;
using System.Windows;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App;

/// <summary>Attached property so navigation buttons can be disabled while a scan runs (used from XAML).</summary>
public static class NavBusy
{
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.RegisterAttached("IsBusy", typeof(bool), typeof(NavBusy), new(false));
    public static bool GetIsBusy(DependencyObject o) => (bool)o.GetValue(IsBusyProperty);
    public static void SetIsBusy(DependencyObject o, bool v) => o.SetValue(IsBusyProperty, v);
}

/// <summary>
/// Tracks which pages are busy so the UI can show "busy" and the sidebar can stop switching away mid-job.
/// Sections are named after their page (a page's XAML <c>Tag</c>) or are a named task such as "Backup". Counted, so
/// several jobs in the same area don't clear the busy state when the first one finishes.
/// </summary>
public static class Activity
{
    private static readonly Dictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);

    public static event Action<string, bool>? Changed;

    /// <summary>Marks a section busy until the returned token is disposed.</summary>
    public static IDisposable Begin(string section)
    {
        // An empty or null section yields a token whose Dispose does nothing, so callers can use
        // the same using-pattern without a real section.
        if (string.IsNullOrEmpty(section))
            return new Token(null);
        var first = false;
        lock (Counts)
        {
            // Counting rather than flagging lets two overlapping jobs in one section keep it busy
            // until both finish. Only the 0→1 step raises Changed, so listeners see one "busy" per
            // idle-to-busy transition.
            Counts[section] = Counts.GetValueOrDefault(section) + 1;
            first = Counts[section] == 1;
        }
        if (first)
            Raise(section, true);
        return new Token(section);
    }

    public static bool IsBusy(string section) { lock (Counts) { return Counts.GetValueOrDefault(section) > 0; } }

    private static void End(string section)
    {
        var idle = false;
        lock (Counts)
        {
            // Clamped at zero so an extra End on a section that was never begun (or already idle)
            // can't drive the count negative and leave later Begins out of step.
            var left = Math.Max(0, Counts.GetValueOrDefault(section) - 1);
            Counts[section] = left;
            idle = left == 0;
        }
        if (idle)
            Raise(section, false);
    }

    private static void Raise(string section, bool busy)
    {
        // With no running Application there is no Dispatcher, and the change is dropped rather
        // than raised on a worker thread.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null)
            return;
        if (d.CheckAccess())
            Changed?.Invoke(section, busy);
        else
            d.BeginInvoke(() => Changed?.Invoke(section, busy));
    }

    /// <summary>The busy section (page) an element belongs to, found from the UserControl that owns its page.</summary>
    public static string? SectionOf(object? element)
    {
        // Visual parents are tried first and logical parents used as a fallback, so elements in
        // popups or non-visual content still walk up to their page's UserControl.
        for (System.Windows.DependencyObject? d = element as System.Windows.DependencyObject; d != null;
             d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(d) ?? System.Windows.LogicalTreeHelper.GetParent(d)
                 : System.Windows.LogicalTreeHelper.GetParent(d))
        {
            // The first UserControl that Ui.Main recognises wins; nested UserControls that carry
            // no tag are passed over.
            if (d is System.Windows.Controls.UserControl uc && Ui.Main?.TagOf(uc) is { } tag)
                return tag;
        }
        return null;
    }

    private sealed class Token : IDisposable
    {
        private string? _section;
        public Token(string? section) => _section = section;
        /// <summary>
        /// Clearing _section makes a second Dispose a no-op, so disposing a token twice never ends
        /// someone else's job in the same section.
        /// </summary>
        public void Dispose() { if (_section != null) { End(_section); _section = null; } }
    }
}

public partial class App : System.Windows.Application
{
    private Mutex? _single;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Last-resort handlers: a page that deals with bad or missing data shouldn't be able to take the built-in
        // tools down. Errors are logged and reported instead of closing the app.
        DispatcherUnhandledException += OnUnhandled;
        ErrorReporter.Hook();
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => { if (ev.ExceptionObject is Exception ex) ErrorReporter.Report("Crash", ex); };
        // SetObserved marks the fault as handled so an unobserved task exception is reported
        // rather than left for the runtime's default handling.
        TaskScheduler.UnobservedTaskException += (_, ev) => { ErrorReporter.Report("Background task", ev.Exception); ev.SetObserved(); };

        // When Windows starts a scheduled task it passes --quickscan / --clean. Just run that and
        // quit - never bring up the full window or a second instance.
        var args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();

        // Scheduled jobs are skipped while the person has paused protection - turning it off has to be durable even
        // though the Defender scan and cleanup tasks keep firing.
        if ((args.Contains("--quickscan") || args.Contains("--clean")) && DranotoPause.Active)
        {
            Log.Info("Scheduled task skipped - Dranoto is paused " + DranotoPause.Describe());
            Shutdown();
            return;
        }

        if (args.Contains("--quickscan"))
        {
            // a scheduled scan waits out a game or movie, but for at most three hours
            await DoNotDisturb.WaitUntilFreeAsync(TimeSpan.FromHours(3));
            await new DefenderService().UpdateSignaturesAsync();
            await new DefenderService().ScanAsync(ScanKind.Quick);
            Shutdown();
            return;
        }
        if (args.Contains("--clean"))
        {
            await DoNotDisturb.WaitUntilFreeAsync(TimeSpan.FromHours(3));
            await new Dranoto.Core.Maintenance.CleanupService().CleanAsync();
            Shutdown();
            return;
        }

        // Picks up an account link from the download filename on the first real launch, before anything tries to sign in.
        Dranoto.Core.Account.AccountService.CaptureLinkFromFileName(Environment.ProcessPath);

        // Installing / updating: hand over to the in-app installer and stop.
        if (Installer.HandOverIfNeeded(e.Args))
        {
            Shutdown();
            return;
        }
        Installer.RecordInstalledVersion();

        // Global\ names the mutex across all sessions, so a second user's or a scheduled copy sees
        // the running one too.
        _single = new Mutex(true, "Global\\DranotoSecurityApp", out bool isNew);

        // The updater launches us the moment it swaps the exe, which is often before it has quit the running copy.
        // Don't fail with "already in the way" - wait (up to 30s) for the old copy to exit and take the slot.
        if (!isNew && args.Contains("--updated"))
        {
            // An AbandonedMutexException means the old copy exited without releasing; the wait
            // still grants ownership, so it counts as acquired.
            try { isNew = _single.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { isNew = true; }
        }

        if (!isNew)
        {
            // Another copy is already running: bring it to the front and quit.
            NativeHelpers.BringExistingToFront("Dranoto Security");
            Shutdown();
            return;
        }

        Log.Info($"Dranoto {typeof(App).Assembly.GetName().Version} starting");
        // Tidy up the leftover .old.exe if the last update launched us a moment ago.
        SelfUpdater.CleanupOld();
        var w = new MainWindow();
        if (args.Contains("--tray")) w.StartInTray();
        else w.Show();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled", e.Exception);
        ErrorReporter.Report("UI", e.Exception);

        // Keep the app running: show what went wrong and mark the error as handled.
        try
        {
            Dialog.Show("Something went wrong",
                e.Exception.Message + "\n\nDranoto is still running. If this keeps happening, send the log file to support@helpdesk.example.",
                DialogKind.Warning);
        }
        catch
        {
            // the dialog couldn't be shown - fall back to a notification
            try { Toasts.Show("Something went wrong", e.Exception.Message, NotifyKind.Critical, null, null, true); } catch { }
        }
        // Without Handled the dispatcher would rethrow and close the app, even after the dialog or
        // toast.
        e.Handled = true;
    }

    /// <summary>
    /// Releases the single-instance mutex before a self-update launches the replacement copy. The mutex is
    /// AbandonedMutexException-tolerant, so the new process would still start without this - but releasing it
    /// first keeps the hand-off clean (the new instance grabs it cleanly instead of waiting out the timeout).
    /// </summary>
    public void ReleaseSingleInstance()
    {
        // ReleaseMutex throws if this thread doesn't own it; that is ignored so Dispose and the
        // null reset still happen.
        try { _single?.ReleaseMutex(); } catch { }
        _single?.Dispose();
        _single = null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _single?.Dispose();
        base.OnExit(e);
    }
}
