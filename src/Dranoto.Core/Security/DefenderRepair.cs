using System.IO;
using Microsoft.Win32;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// Switches Microsoft Defender back ON.
/// </summary>
/// <remarks>
/// <para>
/// Once a third-party antivirus is installed, Windows keeps the Defender engine switched off.
/// Policy values left behind by such a product or a bad tweak can keep it off afterwards too.
/// </para>
/// <para>
/// This is a real gap in the suite's protection, not cosmetics, so the fix lives here:
/// </para>
/// <list type="bullet">
///   <item><description>start the <c>WinDefend</c> family of services,</description></item>
///   <item><description>clear the <c>DisableAntiSpyware</c> / <c>DisableAntiVirus</c> policy
///         values a third-party product or a bad tweak can leave behind,</description></item>
///   <item><description><c>MpCmdRun -wdenable</c> to switch the engine back on,</description></item>
///   <item><description><c>Set-MpPreference -DisableRealtimeMonitoring $false</c> (may simply be
///         rejected while Defender is genuinely disabled - in that case a restart is needed
///         and we say so).</description></item>
/// </list>
/// </remarks>
public static class DefenderRepair
{
    /// <summary>
    /// Values under this policy key are deleted rather than set to zero. A missing value and a
    /// cleared one both leave Defender's own settings in charge.
    /// </summary>
    private const string Pol = @"SOFTWARE\Policies\Microsoft\Windows Defender";

    /// <summary>
    /// Steps run in a fixed order: look for other antivirus products, clear policies, start the
    /// engine, then re-read the status. Steps only ever set NeedsRestart, never clear it. Progress
    /// may be null.
    /// </summary>
    public static async Task<RepairResult> RunAsync(IProgress<string>? progress = null)
    {
        var r = new RepairResult();

        // 1. Third-party AV registered through the same hook? If its product is still
        //    installed there is nothing to repair - make that crystal clear.
        progress?.Report("Checking for other antivirus products…");
        // SecurityCenter2 lists every registered antivirus, Defender included, which is why
        // Defender is filtered out below.
        var av = await Shell.PowerShellJsonAsync<OtherAv>(
            "Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | " +
            "Select-Object displayName,instanceGuid,pathToSignedProductExe,productState",
            timeout: TimeSpan.FromSeconds(40));
        // Case-insensitive substring match, so any product whose display name contains "Defender"
        // is treated as Defender itself and skipped.
        foreach (var a in av.Where(a => !a.displayName.Contains("Defender", StringComparison.OrdinalIgnoreCase)))
        {
            // The registered path may hold variables such as %ProgramFiles%. A null path becomes
            // empty and counts as not installed.
            var installed = Environment.ExpandEnvironmentVariables(a.pathToSignedProductExe ?? "");
            if (installed.Length > 0 && File.Exists(installed))
            {
                // An installed product overwrites OtherAv, so the last installed one wins. A
                // leftover registration only fills OtherAv while it is still unset.
                r.OtherAv = a.displayName;
                r.OtherAvStillInstalled = true;
                Note($"{a.displayName} is still installed - Windows keeps Defender off while it's there.", ref r, progress);
            }
            else
            {
                Note($"{a.displayName} left a registration behind - a restart lets Windows clear it.", ref r, progress);
                r.OtherAv ??= a.displayName;
                r.NeedsRestart = true;
            }
        }

        // 2. Policy switches that disable Defender outright.
        progress?.Report("Clearing settings that switch Defender off…");
        try
        {
            // The 64-bit view makes a 32-bit process edit the real HKLM key, not the WOW6432Node
            // copy. Any failure, such as missing rights, is caught and reported, and the repair
            // carries on.
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            int cleared = 0;
            using (var k = hk.OpenSubKey(Pol, writable: true))
            {
                // A missing key means no policy was set. Only values that exist are counted, so
                // cleared is the number actually removed.
                if (k is not null)
                    foreach (var name in new[] { "DisableAntiSpyware", "DisableAntiVirus",
                                                 "DisableRoutinelyTakingAction", "ServiceKeepAlive" })
                        if (k.GetValue(name) is not null) { k.DeleteValue(name, false); cleared++; }
            }
            using (var k = hk.OpenSubKey(Pol + @"\Real-Time Protection", writable: true))
            {
                if (k is not null)
                    foreach (var name in new[] { "DisableRealtimeMonitoring", "DisableBehaviorMonitoring",
                                                 "DisableOnAccessProtection", "DisableScanOnRealtimeEnable",
                                                 "DisableIOAVProtection" })
                        if (k.GetValue(name) is not null) { k.DeleteValue(name, false); cleared++; }
            }
            if (cleared > 0)
            {
                Note($"Removed {cleared} setting(s) that were keeping Defender switched off.", ref r, progress);
                r.NeedsRestart = true;   // Group Policy cache resolves on restart
            }
        }
        catch (Exception ex) { Note("Couldn't check Defender policies: " + ex.Message, ref r, progress); }

        // 3. Bring the engine back.
        progress?.Report("Starting the antivirus engine…");
        // Each service start has its own try, so one missing or refusing service doesn't stop the
        // others. Failures are ignored here; the status re-read at the end decides the outcome.
        await Shell.PowerShellAsync(
            "foreach($s in 'WinDefend','WdNisSvc','SecurityHealthService'){ try { Start-Service $s -ErrorAction Stop } catch {} }",
            TimeSpan.FromSeconds(60));

        var cmdRun = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        if (File.Exists(cmdRun))
            await Shell.RunAsync(cmdRun, "-wdenable", TimeSpan.FromSeconds(60));

        // This can be rejected while Defender is disabled. Its result isn't checked, because step
        // 4 judges the outcome.
        await Shell.PowerShellAsync("Set-MpPreference -DisableRealtimeMonitoring $false", TimeSpan.FromSeconds(60));

        // 4. Tell the truth about the outcome.
        DefenderService.InvalidateStatus();
        var st = await new DefenderService().GetStatusAsync();
        // Working needs both the Defender provider and real-time protection on. A null status
        // fails the pattern and counts as not working.
        r.Working = st is { IsDefender: true, RealTimeProtectionEnabled: true };

        if (r.Working)
            Note("✔ Microsoft Defender engine is running and real-time protection is on.", ref r, progress);
        else if (r.OtherAvStillInstalled)
            Note($"Uninstall {r.OtherAv} (Settings → Apps), restart, and Dranoto will switch protection on automatically.", ref r, progress);
        else
        {
            // A restart is asked for whenever the engine isn't working and no other antivirus is
            // installed, even if no earlier step asked for one.
            r.NeedsRestart = true;
            Note("Restart your PC to finish - Dranoto will switch real-time protection on after the restart.", ref r, progress);
        }

        // The summary follows the same precedence as the messages above: working first, then other
        // antivirus, then restart.
        History.Add("Shield",
            "Antivirus repair: " + (r.Working ? "engine running" : r.OtherAvStillInstalled ? r.OtherAv + " still installed" : "restart needed"));
        return r;
    }

    /// <summary>
    /// Every message goes to the result's step list, to the progress callback if there is one, and
    /// to the log.
    /// </summary>
    private static void Note(string s, ref RepairResult r, IProgress<string>? progress)
    {
        r.Steps.Add(s);
        progress?.Report(s);
        Log.Info("[DefenderRepair] " + s);
    }

    /// <summary>
    /// Property names mirror the fields selected in the CIM query.
    /// </summary>
    private sealed class OtherAv
    {
        public string displayName { get; set; } = "";
        public string instanceGuid { get; set; } = "";
        public string? pathToSignedProductExe { get; set; }
        public long productState { get; set; }
    }
}
