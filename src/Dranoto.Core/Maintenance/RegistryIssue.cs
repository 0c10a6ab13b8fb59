namespace Dranoto.Core.Maintenance;

/// <summary>A registry problem the scan found — shown in the preview so the user sees exactly what will change.</summary>
public sealed class RegistryIssue
{
    public required string Category { get; init; }
    public required string Description { get; init; }
    public required string KeyPath { get; init; }
    public string? ValueName { get; init; }
    /// <summary>
    /// Every issue starts ticked, so the user opts out rather than in.
    /// </summary>
    public bool Selected { get; set; } = true;
}
