using System.Text.Json;

namespace Dranoto.Core.Util;

/// <summary>
/// A point-in-time reading of how the PC is doing.
/// </summary>
public sealed class HealthSnapshot
{
    /// <summary>
    /// Local time at construction. A deserialized value replaces it.
    /// </summary>
    public DateTime When { get; set; } = DateTime.Now;
    public int Score { get; set; }
    /// <summary>-1 when Windows security centre can't be read.</summary>
    public int Protection { get; set; } = -1;
    public int SecurityIssues { get; set; }
    public long JunkBytes { get; set; }
    public long FreeDisk { get; set; }
    public int StartupApps { get; set; }
    public int WindowsUpdates { get; set; }
    public int AppUpdates { get; set; }
    public int SpamBlocked { get; set; }
    public int RegistryIssues { get; set; }
    public double BootSeconds { get; set; }
    public double RamPercent { get; set; }
    /// <summary>
    /// Each issue is a string array whose layout is set by the code that fills it.
    /// </summary>
    public List<string[]> Issues { get; set; } = [];
}
