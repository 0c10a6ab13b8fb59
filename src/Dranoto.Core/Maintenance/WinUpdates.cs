namespace Dranoto.Core.Maintenance;

using System.Text.Json;
using Dranoto.Core.Util;

/// <summary>A pending Windows cumulative update, security advisory, or driver.</summary>
public sealed class WinUpdate
{
    public string Title { get; set; }
    public string KB { get; set; }
    public long Size { get; set; }
    public bool IsDriver { get; set; }
    public string? Severity { get; set; }
    public string SizeText => Size > 0 ? Fmt.Bytes(Size) : "";
    /// <summary>
    /// Driver takes precedence over severity. Severity "Critical" gives "Security · Critical".
    /// </summary>
    public string Kind => IsDriver ? "Driver" : !string.IsNullOrEmpty(Severity) ? "Security · " + Severity : "Update";
    /// <summary>Checked by default — installing a pending cumulative/security update is the point of the cleanup.</summary>
    public bool Selected { get; set; } = true;
}

/// <summary>A third-party app with a newer version than what's installed on this computer</summary>
public sealed class AppUpdate
{
    public required string Name            { get; init; }
    public required string Id              { get; init; }
    public required string Version         { get; init; }
    public required string Available       { get; init; }
    /// <summary>a winget query for this exact package: by id when winget had one, falling back to its own name —
    /// or by the id prefix when the name is cut off too ("Spotify…")</summary>
    public string WingetQuery => Id.EndsWith('…')
        ? (Name.EndsWith('…') ? "--id \"" + Id.TrimEnd('…') + "\"" : "--name \"" + Name + "\" --exact")
        : "--id \"" + Id + "\" --exact";
    public bool Selected       { get; set; } = true;
}
