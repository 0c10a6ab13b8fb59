/*
 * Shows the state of Microsoft Defender on one page and lets the user act on it through a single
 * DefenderService instance. The page covers the engine, definitions, tamper protection, the five
 * shields, exclusions and threat history, and its actions are scans, shield switches, repair,
 * quarantine, exclusions and threat removal. OnShownAsync is the one refresh routine, and almost
 * every action ends by awaiting it so the controls show the state after the change. A scan runs as
 * a guided scan. It reports through a Progress callback and feeds a queue of current file names
 * that a dispatcher timer reads, while _scanCts lets the Cancel button stop it. The _loading flag
 * and the _threats list are shared between the refresh and the shield and threat handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App.Pages;

public partial class ProtectionPage : UserControl, IPage
{
    /// <summary>
    /// Every Defender query and command on this page goes through this one service object.
    /// </summary>
    private readonly DefenderService _av = new();
    /// <summary>
    /// Replaced at the start of each scan, so Cancel always targets the most recent scan. It stays
    /// null until the first scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Last loaded threat history. Select-all, Picked and the quarantine and remove buttons all
    /// read it, and each refresh replaces it.
    /// </summary>
    private List<ThreatDetection> _threats = new();
    /// <summary>
    /// True while OnShownAsync is writing check states, so Shield_Click ignores those changes
    /// instead of sending them to Defender.
    /// </summary>
    private bool _loading;

    public ProtectionPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// All three queries start before the first await, so they run at the same time. Status and
    /// preferences are awaited first because the shield section needs both, and the threat history
    /// is awaited last.
    /// </summary>
    public async Task OnShownAsync()
    {
        // Cleared in the finally block, so an exception during the refresh can't leave the shield
        // handler switched off for good.
        _loading = true;
        try
        {
            var statusT = _av.GetStatusAsync();
            var prefT = _av.GetPreferencesAsync();
            var threatT = _av.GetThreatHistoryAsync();

            var st = await statusT;
            var prefs = await prefT;
            // The warning appears when there is no status, real-time protection is off, or
            // Defender is the provider but reports no engine version. For example, Defender with
            // an empty AMEngineVersion counts as down even if real-time protection is on.
            var engineDown = st == null || !st.RealTimeProtectionEnabled
                             || (string.IsNullOrEmpty(st.AMEngineVersion) && st.IsDefender);
            EngineDown.Visibility = engineDown ? Visibility.Visible : Visibility.Collapsed;
            // Only set when another provider is registered. With no status, or with Defender as
            // provider, the text keeps whatever it held before.
            if (st != null && !st.IsDefender)
                EngineDownWhy.Text = $"{st.Provider} is registered as your antivirus, so Windows keeps its own engine off. If you've uninstalled it, click Repair and Dranoto will clear what it left behind.";

            // Three exclusive cases set the engine line: no status, engine stopped, or engine
            // running with its details. In the first case DefsLine is left untouched.
            if (st == null)
            {
                EngineLine.Text =
                    "Microsoft Defender engine is not available. If another antivirus is installed, Windows disables Defender - Dranoto's scanning relies on it.";
            }
            else if (!st.EngineRunning)
            {
                EngineLine.Text =
                    "Microsoft Defender's engine isn't running, so scanning and the shields below are paused. Click Repair antivirus to switch it back on.";
                // The platform suffix is added only when AMProductVersion is a non-empty string.
                DefsLine.Text = "Definitions: unavailable while the engine is off" +
                                (st.AMProductVersion is { Length: > 0 } pp ? $" · platform {pp}" : "");
            }
            else
            {
                // The passive-mode warning uses a null-safe check, so a missing AMRunningMode
                // counts as not passive.
                EngineLine.Text =
                    $"Engine {st.AMEngineVersion} · mode: {st.AMRunningMode} · tamper protection {(st.IsTamperProtected ? "on" : "off")}" +
                    (st.AMRunningMode?.Contains("Passive") == true
                        ? "  ⚠ Another antivirus is active, so the engine is in passive mode."
                        : "");
                DefsLine.Text = $"Definitions {st.AntivirusSignatureVersion}" +
                    (string.IsNullOrEmpty(st.AntivirusSignatureLastUpdated) ? "" : $" · updated {st.AntivirusSignatureLastUpdated}") +
                    $" · {st.DefinitionsText}{(st.AMProductVersion is { Length: > 0 } pv ? $" · platform {pv}" : "")}";
            }
            if (st != null)
            {
                DefsLine.Foreground = Ui.Brush(st.DefinitionsDue ? "Warn" : "Muted");

                RtSw.IsChecked = st.RealTimeProtectionEnabled;
                TamperOn.Visibility = st.IsTamperProtected ? Visibility.Visible : Visibility.Collapsed;
                // The button is hidden when tamper protection is on. It is also hidden when a
                // reason says it's unavailable, unless that reason comes with PlatformTooOld. So
                // not protected, with a reason and PlatformTooOld set, still shows the button.
                TamperBtn.Visibility = st.IsTamperProtected
                                       || (st.TamperUnavailableReason != null
                                           && !st.PlatformTooOld)
                    ? Visibility.Collapsed : Visibility.Visible;
                // The unavailability reason is appended only when the engine is running and tamper
                // protection is off.
                if (st is { EngineRunning: true, IsTamperProtected: false } &&
                    st is { TamperUnavailableReason: { } tr })
                    EngineLine.Text += " · tamper protection not available: " + tr;
            }

            // The shields count as usable only when the engine is running and real-time protection
            // is on. Either one false disables all five switches.
            var engineOn = st is { EngineRunning: true, RealTimeProtectionEnabled: true };
            foreach (var shield in new[] { RtSw, CloudSw, WebSw, RansomSw, PuaSw })
            {
                shield.IsEnabled = engineOn;
                shield.ToolTip = engineOn
                    ? null
                    : "Paused - the antivirus engine isn't running. Click Repair antivirus.";
            }
            // Without this, switches would keep check states from an earlier refresh while the
            // engine is off.
            if (!engineOn)
            {
                // show the real state, not a stale toggle
                RtSw.IsChecked = CloudSw.IsChecked = WebSw.IsChecked = RansomSw.IsChecked = PuaSw.IsChecked = false;
            }
            // Preference values are applied only when the engine is on. The exclusion list is
            // likewise left as it was when the engine is off or preferences are null.
            if (prefs is not null && engineOn)
            {
                // Any positive MAPSReporting level counts as cloud protection on, but the other
                // three need exactly 1. For example, EnableNetworkProtection = 2 shows unchecked.
                CloudSw.IsChecked = prefs.MAPSReporting > 0;
                WebSw.IsChecked = prefs.EnableNetworkProtection == 1;
                RansomSw.IsChecked = prefs.EnableControlledFolderAccess == 1;
                PuaSw.IsChecked = prefs.PUAProtection == 1;
                // Entries beginning with "N/A" are dropped, and a null list becomes an empty one
                // so the list box is cleared.
                Exclusions.ItemsSource = prefs.ExclusionPath?.Where(p => !p.StartsWith("N/A")).ToList() ?? new();
            }

            // The same list feeds both the grid and _threats, so ticks made in the grid are the
            // Selected flags that Picked reads.
            var th = await threatT;
            Threats.ItemsSource = th;
            _threats = th;
            // An empty history hides the grid and the action buttons and shows the no-threats
            // message; otherwise it's the reverse.
            ThreatActions.Visibility = th.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            NoThreats.Visibility = th.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Threats.Visibility = th.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Lets other pages start a quick scan as if the button had been clicked. The result is
    /// discarded, the same as for a click, and nothing starts while a scan is running.
    /// </summary>
    public void StartQuickScan() { if (QuickBtn.IsEnabled) Quick_Click(QuickBtn, new()); }

    /// <summary>
    /// The returned task is discarded. Scan reports failures from its own try block to the log and
    /// history.
    /// </summary>
    private void Quick_Click(object sender, RoutedEventArgs e) => _ = Scan(ScanKind.Quick);
    private void Full_Click(object sender, RoutedEventArgs e) => _ = Scan(ScanKind.Full);
    private void Custom_Click(object sender, RoutedEventArgs e)
    {
        // Scanning starts only if the user confirms a folder, and the folder path is passed as the
        // custom target.
        var dlg = new OpenFolderDialog { Title = "Choose a folder or drive to scan" };
        if (dlg.ShowDialog() == true) _ = Scan(ScanKind.Custom, dlg.FolderName);
    }

    private async void Boot_Click(object sender, RoutedEventArgs e)
    {
        // The boot-time scan bypasses Scan. It runs through Ui.RunAsync, so the live panel, the
        // Cancel button and the scan history entry are not used for it.
        if (!Ui.Confirm("Boot-time scan restarts your PC within about a minute and scans for ~15 minutes before Windows loads.\n\nSave your work first. Continue?"))
            return;
        await Ui.RunAsync(sender, () => _av.ScanAsync(ScanKind.Offline, null, Ui.LogTo(ScanLog)));
    }

    /// <summary>
    /// Order matters here: token first, then buttons disabled, then the guided scan is created. The
    /// guided scan must exist before the timer and progress callback, which both read from it.
    /// </summary>
    private async Task Scan(ScanKind kind, string? path = null)
    {
        _scanCts = new CancellationTokenSource();
        SetScanning(true);
        ScanLog.Clear();
        var started = DateTime.Now;
        // One guided scan object per run. The timer drains its CurrentFiles queue, and RunAsync
        // below drives it.
        var guided = _av.CreateGuidedScan();

        LivePanel.Visibility = Visibility.Visible;
        LivePhase.Text = "Preparing…";
        LiveWhere.Text = LiveFile.Text = LiveCounts.Text = "";

        // Live readout of the file the engine is on right now.
        var ticker = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        // Each tick removes at most one file name, so the label shows entries in queue order
        // rather than only the newest.
        ticker.Tick += (_, _) => { if (guided.CurrentFiles.TryDequeue(out var f)) LiveFile.Text = f; };
        ticker.Start();

        var log = Ui.LogTo(ScanLog);
        string lastLoc = "";
        // A Progress created on the UI thread posts its callback back to that thread, which is why
        // this callback can touch controls directly.
        var prog = new Progress<ScanProgress>(p =>
        {
            LivePhase.Text = p.Phase == "Scanning" ? "Scanning" : p.Phase;
            LiveWhere.Text = p.Location.Length > 0 ? "📁 " + p.Location : "";
            ScanBar.IsIndeterminate = false;
            // Math.Max keeps Maximum at least 1 when Total is 0.
            ScanBar.Maximum = Math.Max(1, p.Total);
            ScanBar.Value = p.Done;
            // The location index is Done + 1 capped at Total. Done = 3, Total = 10 shows "Location
            // 4 of 10"; Done = 10 shows "10 of 10". The colon in mm\:ss is escaped as TimeSpan
            // formatting requires.
            LiveCounts.Text =
                $"Location {Math.Min(p.Done + 1, p.Total)} of {p.Total} · {p.Files:N0} files checked · {(p.ThreatLocations == 0 ? "no threats so far" : $"threats in {p.ThreatLocations} location(s)")} · {(DateTime.Now - started):mm\\:ss}";
            // A location is logged only when it changes, so repeated progress reports for the same
            // folder add one log line.
            if (p.Location.Length > 0 && p.Location != lastLoc)
            {
                log.Report("Scanning " + p.Location);
                lastLoc = p.Location;
            }
        });

        ShellResult r;
        try
        {
            // Offline scans go straight to the service, and every other kind goes through the
            // guided scan.
            if (kind == ScanKind.Offline)
            {
                r = await _av.ScanAsync(kind, path, log, _scanCts.Token);
            }
            else
            {
                // Quick uses the fixed quick target list. Full takes the root of every ready fixed
                // drive, and Custom takes the chosen folder. The latter two are split by
                // GuidedScan.Split with 350 and 150 respectively. Only Quick passes true as
                // RunAsync's second argument.
                var targets = kind switch
                {
                    ScanKind.Quick => GuidedScan.QuickTargets(),
                    ScanKind.Full => GuidedScan.Split(DriveInfo.GetDrives()
                        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                        .Select(d => d.RootDirectory.FullName), 350),
                    _ => GuidedScan.Split(new[] { path! }, 150),
                };
                var (code, done) = await guided.RunAsync(targets, kind == ScanKind.Quick, prog, _scanCts.Token);
                // Codes 2, 0 and -3 get their own wording, and any other code, including -2, is
                // recorded as "stopped".
                History.Add("Scan", $"{kind} scan " + code switch
                {
                    2 => $"threats found and handled in {done} location(s)",
                    0 => "no threats found",
                    -3 => "couldn't run (engine off)",
                    _ => "stopped"
                } + $" ({(DateTime.Now - started).TotalMinutes:0.#} min)");
                // The guided result is wrapped as a ShellResult with empty output and error, so
                // the message switch below serves both paths.
                r = new ShellResult(code, "", "");
            }

            // For guided scans the default case shows only the code, because Error is empty.
            string msg = r.ExitCode switch
            {
                0 => "✔ Scan complete - no threats found.",
                2 => "⚠ Threats were found and handled. See the threat history below.",
                -2 => "Scan stopped.",
                -3 => "✖ The scan couldn't run because the antivirus engine isn't running. Click “Repair antivirus” above.",
                _ => $"Scan finished (code {r.ExitCode}). {r.Error}"
            };
            ScanLog.AppendText(Environment.NewLine + msg + Environment.NewLine);
            // A notification is raised only for code 2. Its action brings the window back from the
            // tray and opens the Quarantine page.
            if (r.ExitCode == 2)
                Ui.Main.Notify("Threats found and blocked",
                    "Dranoto found and dealt with threats. They can no longer harm your PC.",
                    NotifyKind.Critical,
                    "View details", () =>
                    {
                        Ui.Main.ShowFromTrayPublic();
                        Ui.Main.Navigate("Quarantine");
                    }, false);
        }
        catch (Exception ex)
        {
            // A failure is written to the error log, the history and the scan log box, so the user
            // sees it on the page.
            Log.Error("Scan", ex);
            History.Add("Scan", $"{kind} scan failed: {ex.Message}");
            ScanLog.AppendText(Environment.NewLine + "✖ The scan failed: " + ex.Message + Environment.NewLine);
        }
        finally
        {
            // Runs on success, failure or cancel. It stops the timer, turns the live panel into a
            // summary, re-enables the buttons and refreshes the page.
            ticker.Stop();
            LivePhase.Text = "Last scan";
            LiveFile.Text = "";
            LiveWhere.Text = $"Finished {DateTime.Now:HH:mm} · took {(DateTime.Now - started):mm\\:ss}";
            ScanBar.IsIndeterminate = true;
            SetScanning(false);
            await OnShownAsync();
        }
    }

    /// <summary>
    /// While a scan runs, all four scan buttons are disabled and Cancel and the progress bar are
    /// shown. StartQuickScan uses QuickBtn.IsEnabled as its test for a running scan.
    /// </summary>
    private void SetScanning(bool on)
    {
        QuickBtn.IsEnabled = FullBtn.IsEnabled = CustomBtn.IsEnabled = BootBtn.IsEnabled = !on;
        CancelBtn.Visibility = ScanBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing before the first scan. Afterwards it cancels the token of the latest scan, even
    /// one that has already finished.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

    /// <summary>
    /// The refresh runs inside RunAsync after the update, so the definitions line shows the new
    /// version before the busy state ends.
    /// </summary>
    private async void UpdateDefs_Click(object sender, RoutedEventArgs e) =>
        await Ui.RunAsync(sender, async () =>
        {
            await _av.UpdateSignaturesAsync(Ui.LogTo(ScanLog), true);
            await OnShownAsync();
        }, "Updating…");

    /// <summary>
    /// Turning a shield off needs confirmation, and declining ticks the box again. Turning one on
    /// goes straight through.
    /// </summary>
    private async void Shield_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not CheckBox cb) return;
        bool on = cb.IsChecked == true;
        if (!on && !Ui.Confirm("Turning a shield off lowers your protection. Continue?"))
        {
            cb.IsChecked = true;
            return;
        }

        // The Tag picks the setting. Any tag other than the four listed falls through to the PUA
        // setting.
        var r = (string?)cb.Tag switch
        {
            "rt" => await _av.SetRealTimeAsync(on),
            "cloud" => await _av.SetCloudProtectionAsync(on),
            "web" => await _av.SetNetworkProtectionAsync(on),
            "ransom" => await _av.SetRansomwareShieldAsync(on),
            _ => await _av.SetPuaAsync(on)
        };
        if (!r.Ok)
        {
            // Either of the two listed error codes offers a repair. If the user declines, the
            // method falls through to the refresh. Any other error is shown as a message.
            var why = Shell.Explain(r.Error.Trim());
            // If the engine has been switched off at system level, offer the fix instead of a dead end.
            if (r.Error.Contains("0x800106ba", StringComparison.OrdinalIgnoreCase) ||
                r.Error.Contains("0x800704ec", StringComparison.OrdinalIgnoreCase))
            {
                // RepairAsync refreshes the page itself, which is why this path returns without a
                // second refresh.
                if (Ui.Confirm(why + "\n\nRepair the antivirus now?"))
                {
                    await RepairAsync();
                    return;
                }
            }
            else
            {
                Ui.Info(why);
            }
        }
        // The refresh re-reads the real setting, so a failed change puts the checkbox back to the
        // actual state.
        await OnShownAsync();
    }

    private async void Repair_Click(object sender, RoutedEventArgs e) => await RepairAsync();

    /// <summary>
    /// The Repair button stays disabled until the repair ends, and the finally block re-enables it
    /// and refreshes even when the repair throws.
    /// </summary>
    private async Task RepairAsync()
    {
        RepairBtn.IsEnabled = false;
        ScanLog.Clear();
        try
        {
            var r = await DefenderRepair.RunAsync(Ui.LogTo(ScanLog));
            // Three outcomes: the engine is working; another antivirus is still installed and must
            // be uninstalled; or a restart is needed to finish.
            if (r.Working)
                Ui.Main.Notify("Antivirus is on", "Microsoft Defender engine is running and real-time protection is on.",
                    NotifyKind.Success, null, null, true);
            else if (r.OtherAvStillInstalled)
                Ui.Info(r.OtherAv + " is still installed, so Windows keeps its own engine switched off.\n\nUninstall " + r.OtherAv + " from Settings → Apps, restart the PC, and Dranoto will switch protection on by itself.");
            else
                Ui.Main.Notify("Restart to finish", "Dranoto cleared what was keeping the antivirus off. Restart your PC and protection switches on automatically.",
                    NotifyKind.Warning, null, null, true);

            // The restart flag is written into AppSettings and saved, separately from the message
            // shown above.
            if (r.NeedsRestart)
            {
                var left = AppSettings.Load();
                left.RepairAfterRestart = true;
                left.Save();
            }
        }
        finally
        {
            RepairBtn.IsEnabled = true;
            await OnShownAsync();
        }
    }

    private async void ProtectFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is added to the ransomware shield's protected folders only if the user picks
        // one.
        var dlg = new OpenFolderDialog { Title = "Folder to protect from ransomware" };
        if (dlg.ShowDialog() == true) await Ui.RunAsync(sender, () => _av.AddProtectedFolderAsync(dlg.FolderName));
    }

    private async void AllowApp_Click(object sender, RoutedEventArgs e)
    {
        // The file filter limits the choice to .exe files before the app is allowed through the
        // ransomware shield.
        var dlg = new OpenFileDialog { Title = "App allowed through the ransomware shield", Filter = "Programs (*.exe)|*.exe" };
        if (dlg.ShowDialog() == true) await Ui.RunAsync(sender, () => _av.AllowAppThroughRansomwareShieldAsync(dlg.FileName));
    }

    private async void Quarantine_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            // The full listing goes into the scan log, but the prompt shows at most 1500
            // characters. A 2000-character listing shows its first 1500 plus "…".
            var items = await _av.ListQuarantineAsync();
            ScanLog.Text = "QUARANTINE\n" + items;
            var name = Ui.Prompt(
                (items.Length > 1500 ? items[..1500] + "…" : items) +
                "\n\nTo restore a false positive, type its threat name exactly as listed:",
                "Quarantine");
            // Empty or whitespace-only input does nothing. The name is trimmed before it's passed
            // to the restore call.
            if (!string.IsNullOrWhiteSpace(name) &&
                Ui.Confirm($"Restore '{name}'? Only do this if you're sure it's safe."))
            {
                var r = await _av.RestoreFromQuarantineAsync(name.Trim());
                Ui.Info(r.Ok ? "Restored." : "Restore failed:\n" + r.Output + r.Error);
            }
        });
    }

    private void SelectAllThreats_Click(object sender, RoutedEventArgs e)
    {
        // Every loaded threat gets the select-all state, and Refresh redraws the grid so the new
        // flags appear.
        foreach (var t in _threats) t.Selected = SelectAllThreats.IsChecked == true;
        Threats.Items.Refresh();
    }

    private List<ThreatDetection> Picked()
    {
        // Commits any pending grid edit first, so a checkbox just clicked is included in Selected
        // before filtering.
        Threats.CommitEdit();
        return _threats.Where(t => t.Selected).ToList();
    }

    // “Selected” means the ticked threats only; if nothing is ticked, Act says so.
    private void QuarantineSel_Click(object sender, RoutedEventArgs e) => _ = Act(sender, Picked(), remove: false);
    /// <summary>
    /// Quarantine-all takes only threats marked Active, while Remove-all below takes every threat
    /// in the history.
    /// </summary>
    private void QuarantineAll_Click(object sender, RoutedEventArgs e) => _ = Act(sender, _threats.Where(t => t.Active).ToList(), remove: false);
    private void RemoveSel_Click(object sender, RoutedEventArgs e) => _ = Act(sender, Picked(), remove: true);
    private void RemoveAll_Click(object sender, RoutedEventArgs e) => _ = Act(sender, _threats.ToList(), remove: true);

    private async Task Act(object sender, List<ThreatDetection> list, bool remove)
    {
        // An empty list stops here with a hint, so the service is never called with nothing to do.
        if (list.Count == 0)
        {
            Ui.Info(remove
                ? "Tick the threats to remove first."
                : "There's nothing left to quarantine - tick threats or use Quarantine all when something needs action.");
            return;
        }

        // The confirmation lists at most 8 names, but the count covers the whole list. For 12
        // threats it shows 8 bullets and "12 threat(s)".
        var names = string.Join("\n• ", list.Take(8).Select(t => $"{t.ThreatName} ({t.ThreatStatus})"));
        string verb = remove ? "Permanently remove" : "Quarantine";
        string consequence = remove
            ? "Infected files are deleted and quarantined copies are emptied. This can't be undone."
            : "The files are locked away where they can't run. You can restore them later from quarantine.";
        if (!Ui.Confirm($"{verb} {list.Count} threat(s)?\n\n• {names}\n\n{consequence}")) return;

        await Ui.RunAsync(sender, async () =>
        {
            ScanLog.Clear();
            var result = await _av.ActOnThreatsAsync(list, remove, Ui.LogTo(ScanLog));

            // If the engine couldn't finish the job, offer the fallback before anything is reported as done.
            if (result.Remaining.Count > 0 &&
                Ui.Confirm($"{result.Remaining.Count} file(s) are still on disk (in use or protected):\n\n• " +
                           string.Join("\n• ", result.Remaining.Take(6)) +
                           (remove ? "\n\nDelete them now?" : "\n\nMove them to Dranoto's quarantine?")))
            {
                if (remove)
                {
                    // Each delete failure is swallowed separately, so one locked file doesn't stop
                    // the rest. Whatever remains is counted below.
                    foreach (var p in result.Remaining) { try { System.IO.File.Delete(p); } catch { } }
                }
                else
                {
                    DefenderService.QuarantineFiles(result.Remaining);
                }
            }

            // Files still on disk, whether a fallback failed or was declined, are reported rather
            // than counted as dealt with.
            var still = result.Remaining.Count(System.IO.File.Exists);
            // A warning appears if any remaining file still exists, whether the fallback failed or
            // was declined. Otherwise the notice reports the full list count as dealt with.
            Ui.Main.Notify(still > 0 ? (remove ? "Some files couldn't be removed" : "Some files couldn't be moved") : remove ? "Threats removed" : "Threats quarantined",
                still > 0 ? $"{still} file(s) are locked. Close the program using them (or restart) and try again." : $"{list.Count} threat(s) dealt with.",
                still > 0 ? NotifyKind.Warning : NotifyKind.Success, null, null, true);
            // The select-all box is cleared because the refresh below replaces _threats with fresh
            // rows.
            SelectAllThreats.IsChecked = false;
            await OnShownAsync();
        }, remove ? "Removing…" : "Quarantining…");
    }

    private void Tamper_Click(object sender, RoutedEventArgs e)
    {
        // The page only opens Windows Security and explains the steps. The next refresh picks up
        // the new tamper state.
        ShellLauncher.Open("windowsdefender://threatsettings");
        Ui.Info("Windows Security is open at Virus & threat protection settings.\n\n" +
                "Scroll to “Tamper Protection” and switch it On. Windows only lets you do this yourself - that's what stops malware turning it off.\n\n" +
                "Come back here and it'll show ✔ On.");
    }

    private async void RemoveThreats_Click(object sender, RoutedEventArgs e)
    {
        await Ui.RunAsync(sender, async () =>
        {
            var res = await _av.RemoveThreatsThoroughAsync(null);

            // Nothing found and nothing left means the history had no active threats. Nothing left
            // but threats found means all were removed.
            if (res.Threats == 0 && res.Remaining.Count == 0)
            {
                Ui.Info("There are no active threats - everything in the history has already been quarantined, removed or blocked.");
            }
            else if (res.Remaining.Count == 0)
            {
                Ui.Main.Notify("Threats removed", $"{res.Removed.Count} infected file(s) removed. Your PC is clean.",
                    NotifyKind.Success, null, null, true);
            }
            else if (Ui.Confirm($"The antivirus engine couldn't remove {res.Remaining.Count} file(s) - they may be in use or in a protected folder:\n\n• " +
                                string.Join("\n• ", res.Remaining.Take(8)) +
                                "\n\nMove them to Dranoto's quarantine? They'll be disabled (renamed and moved) and can be restored later if needed."))
            {
                var moved = DefenderService.QuarantineFiles(res.Remaining);
                // Files the move didn't handle count as still locked. If 5 remain and 3 are moved,
                // 2 are reported.
                var still = res.Remaining.Count - moved.Count;
                Ui.Main.Notify(still == 0 ? "Threats quarantined" : "Some files couldn't be moved",
                    still == 0
                        ? $"{moved.Count} file(s) moved to Dranoto quarantine."
                        : $"{still} file(s) are locked. Close the program using them (or restart) and try again.",
                    still == 0 ? NotifyKind.Success : NotifyKind.Warning, null, null, true);
            }
            // The refresh also runs when the user declines the quarantine offer, with no
            // notification in that case.
            await OnShownAsync();
        }, "Removing…");
    }

    private async void AddExclusion_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Folder to exclude from scanning" };
        // The exclusion is added only after both a folder choice and the confirmation, and the
        // refresh then updates the list.
        if (dlg.ShowDialog() == true && Ui.Confirm($"Files in {dlg.FolderName} won't be scanned. Only do this for folders you trust. Continue?"))
            await Ui.RunAsync(sender, async () => { await _av.AddExclusionAsync(dlg.FolderName); await OnShownAsync(); });
    }

    private async void RemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a string entry is selected in the exclusion list.
        if (Exclusions.SelectedItem is string s)
            await Ui.RunAsync(sender, async () => { await _av.RemoveExclusionAsync(s); await OnShownAsync(); });
    }
}
