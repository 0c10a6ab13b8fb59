using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// A snapshot of Microsoft Defender's health: protection switches, virus-definition and
/// scan fields.
/// </summary>
public sealed class DefenderStatus
{
    public bool AMServiceEnabled { get; set; }
    public bool AntivirusEnabled { get; set; }
    public bool RealTimeProtectionEnabled { get; set; }
    public bool BehaviorMonitorEnabled { get; set; }
    public bool IoavProtectionEnabled { get; set; }
    public bool OnAccessProtectionEnabled { get; set; }
    public bool IsTamperProtected { get; set; }
    /// <summary>
    /// SignatureHours -1 means the age is unknown. It shows as plain "up to date" and never passes
    /// the over-24-hours test in DefinitionsDue.
    /// </summary>
    public bool UpToDate { get; set; } = true;
    public int SignatureHours { get; set; } = -1;

    /// <summary>Where the Tamper-Protection setting is being enforced <i>from</i>. Knowing this
    /// is the difference between "you can fix this" and "only your administrator can" (see
    /// <see cref="TamperUnavailableReason"/>).</summary>
    public string? TamperProtectionSource { get; set; }

    /// <summary>Why the Tamper-Protection toggle is switched off, as the user should hear it;
    /// <c>null</c> when it's fine to change.</summary>
    public string? TamperUnavailableReason
    {
        get
        {
            // Checks run in order and the first match wins, so a stopped engine is reported even
            // on a managed machine.
            if (!EngineRunning) return "Microsoft Defender's engine isn't running - click Repair antivirus and it comes back";

            // A null running mode skips this check. Any value other than "Normal", in any case,
            // blocks the toggle.
            if (AMRunningMode is { } mode && !mode.Equals("Normal", StringComparison.OrdinalIgnoreCase))
                return "another antivirus is in charge (Microsoft Defender is in " + mode + " mode)";

            // Only these exact source strings count as organisational management. Any other value,
            // including null, falls through.
            if (TamperProtectionSource is "ATP" or "Intune" or "ConfigMgr" or "MDE" or "E5 transition")
                return "it's managed by your organisation (" + TamperProtectionSource + ")";

            // A null or unparsable AMProductVersion makes PlatformTooOld false, so the toggle is
            // then reported as changeable.
            return PlatformTooOld
                ? "the Microsoft Defender platform on this PC is too old to have it"
                : null;
        }
    }

    /// <summary>True when the Defender platform predates Tamper Protection (older than
    /// 4.18.1906). Lets the UI say why, instead of greying the switch in silence.</summary>
    public bool PlatformTooOld
        => System.Version.TryParse(AMProductVersion, out var v) && v < new Version(4, 18, 1906);
    public string? AntivirusSignatureVersion { get; set; }
    public string? AntivirusSignatureLastUpdated { get; set; }
    /// <summary>
    /// DefinitionsDue treats any value of 1 or more here as due, alongside SignatureHours above 24.
    /// </summary>
    public int AntivirusSignatureAge { get; set; }
    public string? QuickScanEndTime { get; set; }
    public string? FullScanEndTime { get; set; }
    public int QuickScanAge { get; set; }
    public int FullScanAge { get; set; }
    public string? AMEngineVersion { get; set; }
    public string? AMRunningMode { get; set; }
    public string? Provider { get; set; }
    public bool DefenderSignaturesOutOfDate { get; set; }
    public string? AMProductVersion { get; set; }

    /// <summary>Is Defender's scanning engine actually running? Not the same as whether the
    /// service <em>exists</em>: with no engine version reported, the signature fields are
    /// blank and saying anything about their age would be wrong.</summary>
    public bool EngineRunning => !IsDefender || !string.IsNullOrEmpty(AMEngineVersion);

    /// <summary>Definitions <em>actually</em> need refreshing: flagged out of date, or more
    /// than a day old.</summary>
    public bool DefinitionsDue => IsDefender && EngineRunning && (
        DefenderSignaturesOutOfDate || !UpToDate || SignatureHours > 24 || AntivirusSignatureAge >= 1);

    public string DefinitionsText
    {
        get
        {
            // Other providers expose only the UpToDate flag, so no age is shown for them.
            if (!IsDefender) return UpToDate ? "up to date" : "out of date";
            if (!EngineRunning) return "unavailable while the engine is off";  // it isn't tracked then
            if (DefinitionsDue)
            {
                // Due with an unknown or zero hour count, for example SignatureHours 0 with
                // AntivirusSignatureAge 1, gives no age.
                if (SignatureHours <= 0) return "update due";
                // Integer division: 50 hours reads "2 days old - update due", while 47 reads "47
                // hours old - update due".
                return SignatureHours >= 48 ? $"{SignatureHours / 24} days old - update due"
                                            : $"{SignatureHours} hours old - update due";
            }
            if (SignatureHours < 0) return "up to date";
            // 0 hours reads "just now", and 5 reads "(5h ago)".
            return SignatureHours >= 1 ? $"up to date ({SignatureHours}h ago)" : "up to date (just now)";
        }
    }

    /// <summary>
    /// A null Provider is treated as Defender, so a status that never set the provider counts as
    /// Defender.
    /// </summary>
    public bool IsDefender => Provider is null || Provider.Contains("Defender", StringComparison.OrdinalIgnoreCase);
}

public sealed class AvProduct
{
    public string displayName { get; set; } = "";
    public long productState { get; set; }

    // productState bit layout: bits 12-15 = state (1 or 3 = on), bits 4-7 = signature status (0 = up to date).
    public bool Enabled  { get { long s = (productState >> 12) & 0x0F; return s == 0x01 || s == 0x03; } }
    /// <summary>
    /// Example: productState 0x61100 gives (0x61100 &gt;&gt; 12) &amp; 0xF = 1, so Enabled, and
    /// (0x61100 &gt;&gt; 4) &amp; 0xF = 0, so UpToDate.
    /// </summary>
    public bool UpToDate { get => ((productState >> 4) & 0x0F) == 0x00; }
}

public sealed class DefenderPreferences
{
    public bool DisableRealtimeMonitoring { get; set; }
    public int PUAProtection { get; set; }
    public int EnableNetworkProtection { get; set; }
    public int EnableControlledFolderAccess { get; set; }
    public int MAPSReporting { get; set; }
    public int SubmitSamplesConsent { get; set; }
    public bool DisableBlockAtFirstSeen { get; set; }
    public string[]? ExclusionPath { get; set; }
    public string[]? ControlledFolderAccessProtectedFolders { get; set; }
}

/// <summary>
/// In Files, entries without a "file:" prefix become empty and are dropped by the length filter. So
/// is anything of three characters or fewer, such as "C:\". A path is cut at the first "-&gt;".
/// </summary>
public sealed class ThreatDetection
{
    public string? ThreatName { get; set; }
    public string? SeverityName { get; set; }
    public string? CategoryName { get; set; }
    public string? InitialDetectionTime { get; set; }
    public string? Resources { get; set; }
    public string? ActionTaken { get; set; }
    public string? ThreatStatus { get; set; }
    public long ThreatID { get; set; }
    public bool Selected { get; set; }

    public string NeedsAction => Active ? "⚠ Yes" : "✔ Done";
    /// <summary>
    /// Any status not listed, including null, shows as done.
    /// </summary>
    public bool Active => ThreatStatus is "Detected" or "Allowed" or "Unknown" or "Other"
                                       or "Quarantine failed" or "Remove failed" or "Clean failed" or "Abandoned";

    /// <summary>
    /// The local path(s) this detection points at, normalised for removal. Defender reports
    /// paths as <c>file:_C:\…</c> or <c>file:C:\…</c>; stripping the prefix (and any
    /// <c>-&gt;</c> suffix) gives a bare path.
    /// </summary>
    public IEnumerable<string> Files => (Resources ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(r => r.StartsWith("file:_", StringComparison.OrdinalIgnoreCase) ? r[6..]
                   : r.StartsWith("file:",  StringComparison.OrdinalIgnoreCase) ? r[5..] : "")
        .Select(f => f.Contains("->") ? f[..f.IndexOf("->", StringComparison.Ordinal)] : f)
        .Where(f => f.Length > 3);
}

/// <summary>Result of a threat removal - the outcome is stated <b>against the files on
/// disk</b>, not against Defender's own status flag.</summary>
/// <param name="Removed">Paths confirmed gone from disk.</param>
/// <param name="Remaining">Paths still on disk after the attempt.</param>
/// <param name="Threats">How many detections were processed.</param>
public sealed record RemovalResult(List<string> Removed, List<string> Remaining, int Threats);
