namespace Dranoto.Core.Spam;

/// <summary>A sender seen in junk mail.</summary>
public sealed class JunkSender
{
    /// <summary>
    /// Required when the sender is created and fixed after that, so every sender has an address.
    /// </summary>
    public required string Email { get; init; }
    public string Name { get; set; } = "";
    public string Account { get; set; } = "";
    public int Count { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>
    /// Starts selected, so a newly found sender is included unless someone unticks it.
    /// </summary>
    public bool Selected { get; set; } = true;
    /// <summary>Where it was seen — "junk" by default.</summary>
    public string Source { get; set; } = "junk";
    /// <summary>Subjects seen from them, so they can be recognised.</summary>
    public List<string> Subjects { get; set; } = new();
    public string Why { get; set; } = "";
}

/// <summary>
/// What the mail filters are written from.
/// </summary>
public sealed class MailProtection
{
    /// <summary>
    /// Can be set only when the object is made, and stays off unless asked for.
    /// </summary>
    public bool TagBreaches { get; init; }
    /// <summary>
    /// Lists start empty rather than null, so filter writing can go through them without checks.
    /// </summary>
    public List<string> Block { get; init; } = new();
    public List<string> Allow { get; init; } = new();
    /// <summary>Domains breached — addresses that come from these can be less certain than they look.</summary>
    public List<string> BreachedDomains { get; init; } = new();
    /// <summary>Whether mail is also tested against this copy's own rules. On by default.</summary>
    public bool Heuristics { get; init; } = true;
}

/// <summary>
/// A mail client account that has filters.
/// </summary>
public sealed record ThunderbirdAccount(string Profile, string Folder, string Server)
{
    /// <summary>Folders that already count as junk on this account.</summary>
    public List<string> JunkFolders { get; init; } = new();

    /// <summary>Where mail caught by a block rule should be sent, if there is somewhere.</summary>
    public string? JunkUri { get; init; }

    /// <summary>For telling which local folder among several already belongs to this server.</summary>
    public string? ServerKey { get; init; }

    /// <summary>The account's filter file.</summary>
    public string FilterFile => Path.Combine(Folder, "msgFilterRules.dat");
}
