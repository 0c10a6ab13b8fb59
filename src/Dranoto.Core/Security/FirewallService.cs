/*
 * Manages Windows Defender Firewall by building PowerShell or netsh command strings and running
 * them through Shell, returning either the raw ShellResult or JSON deserialized into
 * FirewallProfile and FirewallRule lists. Each block method creates its rules in the RuleGroup
 * group, so GetDranotoRulesAsync can list them and RemoveRuleAsync can delete them by Name. Every
 * method that changes the firewall also writes a History entry, whatever the command's result.
 */
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

public sealed class FirewallProfile
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public string DefaultInboundAction { get; set; } = "";
    public string DefaultOutboundAction { get; set; } = "";
}

public sealed class FirewallRule
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Action { get; set; } = "";
    public bool Enabled { get; set; }
    public string Program { get; set; } = "";
    public string RemoteAddress { get; set; } = "";
}

/// <summary>
/// Windows Defender Firewall management - enable/disable the profiles, lockdown mode,
/// block a specific program or address, and reset the lot to Windows defaults.
/// </summary>
public sealed class FirewallService
{
    public const string RuleGroup = "Dranoto";

    /// <summary>
    /// Enabled is rebuilt by comparing the stringified value with 'True', so the JSON carries a
    /// real boolean. The two actions are stringified so they arrive as names such as Block rather
    /// than enum numbers.
    /// </summary>
    public Task<List<FirewallProfile>> GetProfilesAsync() =>
        Shell.PowerShellJsonAsync<FirewallProfile>(
            "Get-NetFirewallProfile | Select-Object Name,@{n='Enabled';e={\"$($_.Enabled)\" -eq 'True'}}," +
            "@{n='DefaultInboundAction';e={\"$($_.DefaultInboundAction)\"}}," +
            "@{n='DefaultOutboundAction';e={\"$($_.DefaultOutboundAction)\"}}");

    public async Task<ShellResult> SetAllProfilesAsync(bool enabled)
    {
        // -All covers the Domain, Private and Public profiles in one call.
        var r = await Shell.PowerShellAsync("Set-NetFirewallProfile -All -Enabled " + (enabled ? "True" : "False"));
        // Added after the command returns but without checking r, so a failed change is still
        // logged.
        History.Add("Firewall", "Firewall " + (enabled ? "enabled" : "DISABLED") + " on all profiles");
        return r;
    }

    /// <summary>Lockdown mode blocks all inbound connections (outbound still allowed).</summary>
    public async Task<ShellResult> SetLockdownAsync(bool on)
    {
        // With AllowInboundRules False, the profiles ignore inbound allow rules. NotConfigured
        // hands that choice back to the default rather than forcing True.
        var r = await Shell.PowerShellAsync("Set-NetFirewallProfile -All -AllowInboundRules " + (on ? "False" : "NotConfigured"));
        History.Add("Firewall", on ? "Lockdown mode ON - all inbound blocked" : "Lockdown mode off");
        return r;
    }

    /// <summary>
    /// Looks up each rule's application and address filters to fill Program and RemoteAddress.
    /// Several addresses are joined into one string, so two addresses arrive as "a,b".
    /// SilentlyContinue means an empty group yields no rules instead of an error.
    /// </summary>
    public Task<List<FirewallRule>> GetDranotoRulesAsync() =>
        Shell.PowerShellJsonAsync<FirewallRule>(
            "Get-NetFirewallRule -Group 'Dranoto' -ErrorAction SilentlyContinue | ForEach-Object { $a=$_ | Get-NetFirewallApplicationFilter; $ad=$_ | Get-NetFirewallAddressFilter; [pscustomobject]@{Name=$_.Name;DisplayName=$_.DisplayName;Direction=\"$($_.Direction)\";Action=\"$($_.Action)\";Enabled=($_.Enabled -eq 'True');Program=$a.Program;RemoteAddress=($ad.RemoteAddress -join ',')} }");

    /// <summary>Total firewall rule count.</summary>
    public Task<int> CountAllRulesAsync() =>
        Shell.PowerShellAsync("(Get-NetFirewallRule | Measure-Object).Count")
             .ContinueWith(t => int.TryParse(t.Result.Output.Trim(), out var n) ? n : 0);

    /// <summary>Block a program from using the internet (both directions).</summary>
    public async Task<ShellResult> BlockProgramAsync(string exePath)
    {
        // The file name only labels the rules and the log entry. The program filter itself uses
        // the full quoted path.
        var name = Path.GetFileName(exePath);
        var prog = Shell.PsQuote(exePath);
        // Creates an outbound and an inbound rule in one PowerShell run. Out-Null drops the rule
        // objects, so r carries little output.
        var r = await Shell.PowerShellAsync(
            $"New-NetFirewallRule -DisplayName {Shell.PsQuote("Dranoto: block " + name + " (out)")} -Group '{RuleGroup}' -Direction Outbound -Program {prog} -Action Block | Out-Null;" +
            $"New-NetFirewallRule -DisplayName {Shell.PsQuote("Dranoto: block " + name + " (in)")} -Group '{RuleGroup}' -Direction Inbound -Program {prog} -Action Block | Out-Null");
        History.Add("Firewall", "Blocked internet access for " + name);
        return r;
    }

    public async Task<ShellResult> BlockAddressAsync(string ip)
    {
        // The inbound rule's display name has no "(in)" suffix, unlike BlockProgramAsync. Only the
        // outbound rule is marked "(out)".
        var r = await Shell.PowerShellAsync(
            $"New-NetFirewallRule -DisplayName {Shell.PsQuote("Dranoto: block " + ip)} -Group '{RuleGroup}' -Direction Inbound -RemoteAddress {Shell.PsQuote(ip)} -Action Block | Out-Null;" +
            $"New-NetFirewallRule -DisplayName {Shell.PsQuote("Dranoto: block " + ip + " (out)")} -Group '{RuleGroup}' -Direction Outbound -RemoteAddress {Shell.PsQuote(ip)} -Action Block | Out-Null");
        History.Add("Firewall", "Blocked address " + ip);
        return r;
    }

    public async Task<ShellResult> RemoveRuleAsync(string ruleName)
    {
        // Expects the rule's Name as returned by GetDranotoRulesAsync, not its DisplayName.
        var r = await Shell.PowerShellAsync("Remove-NetFirewallRule -Name " + Shell.PsQuote(ruleName));
        History.Add("Firewall", "Removed rule " + ruleName);
        return r;
    }

    /// <summary>netsh advfirewall reset - Windows' own default firewall ruleset.</summary>
    public Task<ShellResult> ResetToDefaultsAsync()
    {
        // Logged before netsh runs, so the entry appears even if the reset fails. The reset also
        // deletes every rule in the Dranoto group.
        History.Add("Firewall", "Firewall reset to Windows defaults");
        // Run through netsh rather than PowerShell.
        return Shell.RunAsync("netsh", "advfirewall reset");
    }
}
