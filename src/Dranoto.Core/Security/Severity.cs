/*
 * Defines the four severity levels of a finding and a settable set of security-setting facts for
 * the audit, with non-zero defaults on a few numeric fields.
 */
namespace Dranoto.Core.Security;

/// <summary>
/// Risk and Ok are aliases with the same values as Critical and Good, so they compare equal and
/// AuditItem.Icon shows ✖ and ✔ for them.
/// </summary>
public enum Severity { Good, Info, Warning, Critical, Risk = Critical, Ok = Good }

/// <summary>
/// Facts about the PC's security settings that the audit checks.
/// </summary>
public sealed class AuditFacts
{
    public int EnableLUA { get; set; } = 1;
    public int ConsentPrompt { get; set; } = 5;
    public bool Smb1 { get; set; }
    public bool GuestEnabled { get; set; }
    public string AutoLogon { get; set; }
    public string SecureBoot { get; set; }
    public string BitLocker { get; set; }
    public int RdpDeny { get; set; } = 1;
    public int RdpNla { get; set; } = 1;
    public int FailedLogons24h { get; set; }
    public int NewAdmins { get; set; }
    public string Admins { get; set; }
    public int DaysSinceUpdate { get; set; } = -1;
    public bool AutoPlay { get; set; }
    public bool RemoteRegistry { get; set; }
    public bool PowerShellV2 { get; set; }
    public bool LsaProtection { get; set; }
    public bool HostsModified { get; set; }
    public string Proxy { get; set; }
    public bool Wdigest { get; set; }
}
