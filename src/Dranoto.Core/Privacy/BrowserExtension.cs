namespace Dranoto.Core.Privacy;

/// <summary>
/// One installed browser extension as BrowserShield reads it from the browser's profile, marked
/// trusted (AppSettings.TrustedExtensions) or blocked (browser policy).
/// </summary>
public sealed class BrowserExtension
{
    public string Browser { get; init; } = "";
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Profile { get; init; } = "";
    public string Folder { get; init; } = "";
    /// <summary>Can read and change every website.</summary>
    public bool AllSites { get; init; }
    public bool FromStore { get; init; }
    public List<string> RiskyPermissions { get; init; } = [];
    public bool Trusted { get; set; }
    public bool Blocked { get; set; }

    /// <summary>What AppSettings.TrustedExtensions holds for this extension.</summary>
    public string Key => Browser + ":" + Id;

    /// <summary>High: every site plus outside the store or risky permissions; Medium: one of those; else Low.</summary>
    public string RawRisk
    {
        get
        {
            var flags = (AllSites ? 1 : 0) + (FromStore ? 0 : 1) + (RiskyPermissions.Count > 0 ? 1 : 0);
            return AllSites && flags >= 2 ? "High" : flags >= 1 ? "Medium" : "Low";
        }
    }

    public string Risk => Blocked ? "Removed" : Trusted ? "Trusted" : RawRisk;

    public bool NeedsAction => !Blocked && !Trusted && RawRisk is "High" or "Medium";

    /// <summary>BrowserShield.BlockExtension can block it by policy (not Opera).</summary>
    public bool CanRemove => Browser is "Chrome" or "Edge" or "Brave" or "Firefox";

    public string Why => string.Join(", ", new[]
    {
        AllSites ? "read and change every website" : null,
        FromStore ? null : "installed from outside the store",
    }.OfType<string>().Concat(RiskyPermissions));
}
