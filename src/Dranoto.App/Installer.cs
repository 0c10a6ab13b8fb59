using System.Diagnostics;
using System.IO;
using System.Windows;
using Dranoto.Core.Util;

namespace Dranoto.App;

/// <summary>
/// Makes the desktop exe deploy like an installer: launching a copy of Dranoto from
/// anywhere (Downloads, a desktop shortcut) hands off to the persistent install at
/// %ProgramFiles%\Dranoto — refreshing it when the launched exe is newer — and re-registers
/// the start-up / quick-scan tasks so they always point at the live binary.
/// </summary>
public static class Installer
{
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Dranoto");
    public static string InstalledExe => Path.Combine(InstallDir, "Dranoto.exe");

    /// <summary>Stored version of the install — independent of the binary's own file version, which an over-writing copy may not refresh.</summary>
    static string VersionFile => Path.Combine(InstallDir, "version.txt");

    static Version? InstalledVersion()
    {
        try
        {
            if (File.Exists(VersionFile) && Version.TryParse(File.ReadAllText(VersionFile).Trim(), out var v)) return v;
            if (File.Exists(InstalledExe)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion, out var ev) && ev > new Version(0, 0, 0, 0)) return ev;
        }
        catch { }
        return null;
    }

    /// <summary>Record the running version as the install's version (after an update runs for real, or on first run).</summary>
    public static void RecordInstalledVersion()
    {
        try
        {
            var me = Environment.ProcessPath;
            // Only the copy running from the install folder writes the version, so a portable copy
            // never claims the install.
            if (me != null && Path.GetFullPath(me).Equals(Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(VersionFile, SelfUpdater.Current.ToString());
        }
        catch { }
    }

    /// <summary>
    /// If this copy isn't running from the install folder (and <paramref name="args"/> doesn't
    /// opt out with --portable), make sure the install holds the running version and
    /// relaunch from there. Returns true when the caller must stop (hand-over happened).
    /// </summary>
    public static bool HandOverIfNeeded(string[] args)
    {
        var me = Environment.ProcessPath;
        // Returns false to keep running in place: when there is no process path, when portable
        // mode is asked for, or when this is already the installed copy.
        if (me == null || args.Contains("--portable")) return false;
        if (Path.GetFullPath(me).Equals(Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var running = SelfUpdater.Current;
            var installed = File.Exists(InstalledExe) ? InstalledVersion() : null;
            // The install is replaced only when it is missing, unreadable or older. An equal or
            // newer install is simply launched.
            if (installed == null || installed < running)
            {
                // Close any other running copies so the install can be replaced.
                foreach (var p in Process.GetProcessesByName("Dranoto"))
                    if (p.Id != Environment.ProcessId) { try { p.Kill(entireProcessTree: true); p.WaitForExit(8000); } catch { } }
                Directory.CreateDirectory(InstallDir);
                if (File.Exists(InstalledExe))
                { try { if (File.Exists(InstalledExe + ".old")) File.Delete(InstalledExe + ".old"); } catch { } try { File.Move(InstalledExe, InstalledExe + ".old"); } catch { } }
                File.Copy(me, InstalledExe, overwrite: true);
                File.WriteAllText(VersionFile, running.ToString());
                Log.Info($"Installed Dranoto {running} to {InstalledExe} (was {installed?.ToString() ?? "not installed"})");
                CreateShortcuts();
            }
            // Arguments that contain spaces are re-quoted. Embedded quotes are not escaped.
            var relayed = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            // --updated tells the installed copy that a fresh install or update has just taken
            // place.
            Process.Start(new ProcessStartInfo(InstalledExe, (relayed + ((installed == null || installed < running) ? " --updated" : "")).Trim()) { UseShellExecute = false });
            return true;
        }
        catch (Exception e) { Log.Warn("Install/hand-over failed, running from here: " + e.Message); return false; }
    }

    /// <summary>Start-menu (and desktop, on first install) shortcuts to the installed exe.</summary>
    static void CreateShortcuts()
    {
        try
        {
            var start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Dranoto.lnk");
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Dranoto.lnk");
            var lines = string.Join(";", new[] { start, desktop }.Select(l =>
                $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut({Shell.PsQuote(l)});$s.TargetPath={Shell.PsQuote(InstalledExe)};$s.WorkingDirectory={Shell.PsQuote(InstallDir)};$s.Description='Dranoto Total Security';$s.Save()"));
            // Not awaited: shortcut creation runs in the background and its result is never
            // checked.
            Shell.PowerShellAsync(lines, TimeSpan.FromSeconds(30));
        }
        catch { }
    }

    /// <summary>
    /// Ensure start-up/scheduled-quick-scan/folder-access entries point at the current binary path.
    /// Recreates a missing start-menu shortcut even when the paths are already registered.
    /// Cheap on later runs — skips entirely when nothing needs changing.
    /// </summary>
    public static async Task EnsureRegisteredAsync()
    {
        var me = Environment.ProcessPath;
        if (me == null) return;
        var s = AppSettings.Load();
        // The startup task is checked only when start-with-Windows is enabled.
        var tasksOk = !s.StartWithWindows || (await Shell.RunAsync("schtasks.exe", "/query /tn \"\\Dranoto\\Dranoto Startup\"", TimeSpan.FromSeconds(20))).Ok;
        // Only the installed copy checks for its start-menu shortcut, so portable copies never
        // create one.
        var shortcutsOk = !Path.GetFullPath(me).Equals(Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)
            || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Dranoto.lnk"));
        if (!shortcutsOk) CreateShortcuts();
        // Nothing is re-registered when the recorded path matches this exe and the startup task
        // exists.
        if (string.Equals(s.RegisteredExe, me, StringComparison.OrdinalIgnoreCase) && tasksOk) return;
        try
        {
            await Scheduler.SetStartupAsync(me, s.StartWithWindows);
            await Scheduler.SetDailyAsync("Dranoto Quick Scan", me, "--quickscan", s.ScheduledScanTime, s.ScheduledQuickScan);
            // Controlled folder access is keyed by path, so each new exe location has to be
            // allowed again.
            await Shell.PowerShellAsync("Add-MpPreference -ControlledFolderAccessAllowedApplications " + Shell.PsQuote(me) + " -ErrorAction SilentlyContinue", TimeSpan.FromSeconds(30));
            s = AppSettings.Load(); // re-read — the key fields may have changed while the tasks registered
            s.RegisteredExe = me;
            s.Save();
            Log.Info("Start-up and scheduled tasks now point to " + me);
        }
        catch (Exception e) { Log.Warn("Registering tasks: " + e.Message); }
    }
}
