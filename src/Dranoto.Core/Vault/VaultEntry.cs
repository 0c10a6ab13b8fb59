namespace Dranoto.Core.Vault;

/// <summary>One saved login.</summary>
public sealed class VaultEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Url { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>Base32 secret for one-time codes; empty when the login has none.</summary>
    public string TotpSecret { get; set; } = "";
    /// <summary>Times the password was seen in breaches; null until checked.</summary>
    public int? BreachCount { get; set; }
    public DateTime Modified { get; set; } = DateTime.Now;
}
