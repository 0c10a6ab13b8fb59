/*
 * Cuts the PC off and puts it back exactly. Lockdown saves the firewall profiles and the names of
 * the allow rules it disables to a JSON file. It then blocks both directions and adds allow rules,
 * all under one display name, for this executable, DNS and DHCP service traffic and the account
 * server. The file's presence is what Active reports; Unlock replays it through PowerShell and
 * deletes it only on success. Wipe and End of life shred private folders, then hand over to a
 * Windows reset.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Privacy;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// The account's emergency tools for a lost or stolen PC: the lockdown (every connection but
/// Dranoto's own cut, screen locked; undone exactly by Unlock), remote wipe, Format and End of life.
/// </summary>
public static class KillSwitch
{
    /// <summary>
    /// Persisted lockdown state; Profiles keeps PowerShell's compressed JSON as raw text and is
    /// parsed only when unlocking.
    /// </summary>
    sealed class Lockdown
    {
        public DateTime Since { get; set; }
        public string Profiles { get; set; } = "[]";
        public List<string> DisabledRules { get; set; } = [];
    }

    /// <summary>
    /// Every allow rule the lockdown adds shares this display name, so Unlock removes them all with
    /// one Remove-NetFirewallRule.
    /// </summary>
    const string AllowRule = "Dranoto kill switch: Dranoto only";
    static string FilePath => Path.Combine(Paths.UserData, "lockdown.json");
    [DllImport("user32.dll")] static extern bool LockWorkStation();

    static Lockdown? Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Lockdown>(File.ReadAllText(FilePath)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Reads the file on every access; an unreadable file counts as no lockdown.
    /// </summary>
    public static bool Active => Load() != null;
    public static DateTime Since => Load()?.Since ?? default;

    public static async Task<string> LockdownAsync(IProgress<string>? progress = null)
    {
        // Only relocks the screen, leaving the file alone so the saved original settings aren't
        // replaced by the locked-down ones.
        if (Active) { LockWorkStation(); return "The kill switch is already on."; }
        progress?.Report("Saving your firewall settings…");
        // Each value is stringified inside PowerShell, so the JSON holds text such as True or
        // Block that Unlock passes straight back as parameter values.
        var profiles = await Shell.PowerShellAsync(
            "Get-NetFirewallProfile | Select-Object Name,@{n='Enabled';e={\"$($_.Enabled)\"}},@{n='In';e={\"$($_.DefaultInboundAction)\"}}," +
            "@{n='Out';e={\"$($_.DefaultOutboundAction)\"}},@{n='Rules';e={\"$($_.AllowInboundRules)\"}} | ConvertTo-Json -Compress");
        if (!profiles.Ok) return "Couldn't read the firewall: " + Shell.Explain(profiles.Error);
        // Written before anything changes, so the original profiles are on disk even if a later
        // step fails.
        var state = new Lockdown { Since = DateTime.Now, Profiles = profiles.Output.Trim() };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(state));

        // The account's unlock page opens in the browser, so the server at BaseUrl stays reachable.
        var serverRule = "";
        // The server rule is a script fragment starting with "; " that is appended to the main
        // script; if the lookup fails it stays empty and the lockdown goes on without it.
        try
        {
            var server = new Uri(SpamBankClient.BaseUrl);
            var ips = await Dns.GetHostAddressesAsync(server.Host);
            serverRule = $"; New-NetFirewallRule -DisplayName '{AllowRule}' -Group '{FirewallService.RuleGroup}' -Direction Outbound -Protocol TCP " +
                         $"-RemoteAddress {string.Join(",", ips.Select(a => Shell.PsQuote(a.ToString())))} -RemotePort {server.Port} -Action Allow | Out-Null";
        }
        catch (Exception ex) { Log.Warn("Kill switch: couldn't look up the account server - " + ex.Message); }

        progress?.Report("Cutting the internet and your network…");
        var exe = Environment.ProcessPath ?? "";
        // Disables the enabled allow rules in the same script that returns their names; saving
        // them right away lets Unlock re-enable exactly these.
        var rules = await Shell.PowerShellJsonAsync<string>(
            "$r = Get-NetFirewallRule -Enabled True -Action Allow; $r | Disable-NetFirewallRule; @($r.Name)");
        state.DisabledRules = rules;
        File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        // With outbound blocked by default on every profile, only the explicit allow rules added
        // here let traffic out.
        var r = await Shell.PowerShellAsync(
            "Set-NetFirewallProfile -All -Enabled True -DefaultInboundAction Block -DefaultOutboundAction Block -AllowInboundRules False; " +
            $"New-NetFirewallRule -DisplayName '{AllowRule}' -Group '{FirewallService.RuleGroup}' -Direction Outbound -Program {Shell.PsQuote(exe)} -Action Allow | Out-Null; " +
            // Dranoto's own lookups go through Windows' DNS client, and the address lease through DHCP.
            $"New-NetFirewallRule -DisplayName '{AllowRule}' -Group '{FirewallService.RuleGroup}' -Direction Outbound -Protocol UDP -RemotePort 53 -Service Dnscache -Action Allow | Out-Null; " +
            $"New-NetFirewallRule -DisplayName '{AllowRule}' -Group '{FirewallService.RuleGroup}' -Direction Outbound -Protocol UDP -RemotePort 67 -Service Dhcp -Action Allow | Out-Null" + serverRule);
        // The screen is locked even when the firewall script failed; the returned message then
        // says the lockdown only partly worked.
        LockWorkStation();
        History.Add("Firewall", "Kill switch: PC locked down");
        return r.Ok ? "Locked down: the internet and network are cut and the screen is locked. Only Dranoto stays online."
                    : "Lockdown only partly worked: " + Shell.Explain(r.Error);
    }

    public static async Task<string> UnlockAsync(IProgress<string>? progress = null)
    {
        if (Load() is not { } state) return "The kill switch isn't on.";
        progress?.Report("Putting your network back…");
        var script = new List<string> { $"Remove-NetFirewallRule -DisplayName '{AllowRule}' -ErrorAction SilentlyContinue" };
        // An empty Profiles parses as an empty array, and a lone object (one profile) is wrapped
        // into a one-element list.
        using (var doc = JsonDocument.Parse(state.Profiles.Length > 0 ? state.Profiles : "[]"))
        {
            var list = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : [doc.RootElement];
            foreach (var p in list)
                script.Add($"Set-NetFirewallProfile -Name {Shell.PsQuote(p.GetPropertyOrDefault("Name"))} -Enabled {p.GetPropertyOrDefault("Enabled")} " +
                           $"-DefaultInboundAction {p.GetPropertyOrDefault("In")} -DefaultOutboundAction {p.GetPropertyOrDefault("Out")} -AllowInboundRules {p.GetPropertyOrDefault("Rules")}");
        }
        if (state.DisabledRules.Count > 0)
            script.Add("Enable-NetFirewallRule -Name @(" + string.Join(",", state.DisabledRules.Select(Shell.PsQuote)) + ") -ErrorAction SilentlyContinue");
        // One PowerShell call with a five-minute limit; the state file is kept on failure, so
        // Unlock can be run again.
        var r = await Shell.PowerShellAsync(string.Join("; ", script), TimeSpan.FromMinutes(5));
        if (!r.Ok) return "Couldn't restore the network: " + Shell.Explain(r.Error);
        File.Delete(FilePath);
        History.Add("Firewall", "Kill switch ended: network restored");
        return "Lockdown ended: your network is back as it was.";
    }

    /// <summary>Remote wipe: shreds the most private data, then resets Windows with nothing kept.</summary>
    public static async Task WipeAsync()
    {
        History.Add("Account", "Remote wipe started");
        // One pass over each existing folder, with no progress or cancellation; if the
        // device-management wipe call fails, the reset dialog is opened instead.
        await Shredder.ShredAsync(PrivateFolders().Where(Directory.Exists), 1, null, CancellationToken.None);
        var r = await Shell.PowerShellAsync(
            "Get-CimInstance -Namespace root/cimv2/mdm/dmmap -ClassName MDM_RemoteWipe | Invoke-CimMethod -MethodName doWipeMethod");
        if (!r.Ok) StartFormat();
    }

    /// <summary>
    /// The app's own user data (including its state files), browser and mail profile folders,
    /// Documents and Desktop; callers keep only those that exist.
    /// </summary>
    static IEnumerable<string> PrivateFolders()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Paths.UserData;
        yield return Path.Combine(local, @"Google\Chrome\User Data");
        yield return Path.Combine(local, @"Microsoft\Edge\User Data");
        yield return Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data");
        yield return Path.Combine(roam, @"Mozilla\Firefox\Profiles");
        yield return Path.Combine(roam, "Thunderbird");
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    }

    /// <summary>Opens Windows' "Reset this PC".</summary>
    public static string StartFormat()
    {
        // Started through the shell; a null process means nothing was launched.
        var r = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("systemreset.exe", "-factoryreset") { UseShellExecute = true });
        History.Add("Account", "Format: Reset this PC opened");
        return r != null ? "Reset this PC is open" : "Couldn't open Reset this PC";
    }

    /// <summary>Internal drives other than the Windows drive.</summary>
    public static List<DriveInfo> DataDrives()
    {
        // A root like "C:\" is compared case-insensitively with each drive's Name, so the Windows
        // drive is excluded.
        var system = Path.GetPathRoot(Environment.SystemDirectory);
        return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady
                   && !string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Overwrites every other internal drive, shreds this user's files, then resets Windows.</summary>
    public static async Task<string> EndOfLifeAsync(IProgress<string> progress)
    {
        History.Add("Account", "End of life started");
        // Drives are formatted one at a time, and the first failure returns at once, skipping the
        // shredding and the reset.
        foreach (var d in DataDrives())
        {
            progress.Report($"Overwriting {d.Name}… (this takes a long time)");
            // "D:\" becomes "D:" for format; echo Y answers its prompt, and each drive gets up to
            // 24 hours.
            var letter = d.Name.TrimEnd('\\');
            var r = await Shell.RunAsync("cmd.exe", $"/c echo Y| format {letter} /FS:NTFS /P:1 /Y", TimeSpan.FromHours(24));
            if (!r.Ok) return $"Couldn't erase {letter}: " + Shell.Explain(r.Error + r.Output);
        }
        progress.Report("Shredding your files…");
        await Shredder.ShredAsync(PrivateFolders().Where(Directory.Exists), 1, progress, CancellationToken.None);
        progress.Report("Starting the Windows reinstall…");
        return StartFormat();
    }
}
