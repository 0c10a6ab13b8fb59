/*
 * A plain mutable holder for a result: status flags, optional details about another antivirus, and
 * a list of steps.
 */
using Microsoft.Win32;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

public sealed class RepairResult
{
    public bool Working { get; set; }
    public bool NeedsRestart { get; set; }
    /// <summary>
    /// Get-only and created empty, so steps can only be appended and the list is never null.
    /// </summary>
    public List<string> Steps { get; } = new();
    public string? OtherAv { get; set; }
    public bool OtherAvStillInstalled { get; set; }
}
