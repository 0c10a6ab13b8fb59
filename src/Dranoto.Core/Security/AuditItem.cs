using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// One security finding. Severity: Good (✔), Info (ℹ), Warning (!), Critical (✖).
/// </summary>
public sealed class AuditItem
{
    public required string Title { get; init; }
    public required string Detail { get; init; }
    public Severity Severity { get; init; }
    /// <summary>Label for the fix action, e.g. "Turn ransomware protection ON"; the action itself is <see cref="Fix"/>.</summary>
    public string? FixLabel { get; init; }
    public Func<Task<ShellResult>>? Fix
    {
        get => _fix;
        // The wrapper adds one to SecurityFixed only when the fix returns Ok. A null fix stays
        // null, and the getter returns the wrapper rather than the delegate given.
        init => _fix = value == null ? null : async () =>
        {
            var r = await value();
            if (r.Ok) PcStats.AddTotals(t => t.SecurityFixed++);
            return r;
        };
    }
    private readonly Func<Task<ShellResult>>? _fix;
    public string Icon => Severity switch { Severity.Good => "✔", Severity.Info => "ℹ", Severity.Warning => "!", _ => "✖" };
}
