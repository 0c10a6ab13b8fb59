using Dranoto.Core.Util;

namespace Dranoto.Core.Privacy;

/// <summary>
/// Switches the active network's resolver to <b>Quad9</b>, the privacy- and
/// security-focused non-profit DNS resolver (9.9.9.9 / 149.112.112.112), with
/// encrypted DoH where available. Quad9 additionally blocks known-malicious domains.
/// Each change is recorded in the activity history.
/// </summary>
public static class SecureDns
{
    private const string Template = "https://dns.quad9.net/dns-query";
    public static readonly string[] Servers = { "9.9.9.9", "149.112.112.112" };

    /// <summary>True if any active IPv4 interface is already on Quad9.</summary>
    public static async Task<bool> IsEnabledAsync()
    {
        var r = await Shell.PowerShellAsync(
            "(Get-DnsClientServerAddress -AddressFamily IPv4 | Where-Object { $_.ServerAddresses } | Select-Object -ExpandProperty ServerAddresses) -join ','");
        // Only the first Quad9 address is tested, as a substring of all IPv4 servers joined. An
        // interface using just the second one reads as not enabled.
        return r.Output.Contains(Servers[0]);
    }

    /// <summary>Applies Quad9 (+ encrypted DoH) to every active network interface.</summary>
    public static async Task<ShellResult> EnableAsync()
    {
        // Addresses and template are written out literally here, so they must stay in step with
        // Servers and Template. Each DoH registration is caught, so an existing entry or failure
        // doesn't stop the server switch.
        const string script =
            "foreach($s in @('9.9.9.9','149.112.112.112')){ try { Add-DnsClientDohServerAddress -ServerAddress $s -DohTemplate 'https://dns.quad9.net/dns-query' -AllowFallbackToUdp $true -AutoUpgrade $true -ErrorAction Stop } catch {} };" +
            "Get-NetAdapter | Where-Object Status -eq 'Up' | ForEach-Object { Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses ('9.9.9.9','149.112.112.112') }; " +
            "Clear-DnsClientCache";
        var r = await Shell.PowerShellAsync(script);
        // History is recorded whatever the script's result; callers get the ShellResult to check.
        History.Add("Privacy", "Secure DNS enabled (Quad9, malware-blocking)");
        return r;
    }

    /// <summary>Reverts the change — back to DHCP/router-assigned ("automatic") DNS on every
    /// active interface — then flushes the cache so lookups use it.</summary>
    public static async Task<ShellResult> DisableAsync()
    {
        // Only adapters that are Up now are reset. One switched earlier and since down keeps
        // Quad9.
        var script = "Get-NetAdapter | Where-Object Status -eq 'Up' | ForEach-Object { Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ResetServerAddresses }; Clear-DnsClientCache";
        var r = await Shell.PowerShellAsync(script);
        History.Add("Privacy", "Secure DNS disabled (back to your router/ISP DNS)");
        return r;
    }
}
