using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

public sealed class InstalledApp
{
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallLocation { get; set; } = "";
    public string Uninstall { get; set; } = "";
    public string QuietUninstall { get; set; } = "";
    /// <summary>
    /// Also the fallback for LastUsedText when there is no record of use.
    /// </summary>
    public DateTime? Installed { get; set; }
    /// <summary>
    /// When this app was last opened. Null if there's no record - the app can
    /// still be removed, it just can't be judged unused.
    /// </summary>
    public DateTime? LastUsed { get; set; }
    /// <summary>
    /// 0 when no size is known, and SizeText then shows nothing.
    /// </summary>
    public long Size { get; set; }
    public string RegKey { get; set; } = "";
    /// <summary>
    /// New entries start selected.
    /// </summary>
    public bool Selected { get; set; } = true;

    public string SizeText => Size > 0 ? Fmt.Bytes(Size) : "";

    /// <summary>"Not used since Jun 2024" - the basis for the recommendation,
    /// stated in a sentence instead of left to be subtracted from dates.</summary>
    public string LastUsedText => LastUsed is { } d
        ? $"Last used {d:dd MMM yyyy}"
        : Installed is { } i ? $"Not used since install ({i:MMM yyyy})" : "No record of use";

    /// <summary>True when Windows has a non-interactive uninstall for this app.</summary>
    public bool CanRemoveSilently => QuietUninstall.Length > 0 || Uninstall.Contains("MsiExec", StringComparison.OrdinalIgnoreCase);
}
