/*
 * A plain set of running totals for the work the app has done, from bytes freed to attacks
 * blocked, with Since marking when counting began.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using Dranoto.Core;

namespace Dranoto.Core.Util;

/// <summary>
/// NetworkStats reads every int and long property here by reflection and sends each one by name, so
/// a new counter of either type is reported with no other change; Since, a DateTime, is left out.
/// </summary>
public sealed class CareTotals
{
    /// <summary>
    /// Set to local time when an instance is built; a stored value replaces it on deserialization.
    /// </summary>
    public DateTime Since { get; set; } = DateTime.Now;
    public long JunkFreed { get; set; }
    public int RegistryFixed { get; set; }
    public int AppsUpdated { get; set; }
    public int WindowsUpdates { get; set; }
    public int DriverUpdates { get; set; }
    public int SecurityFixed { get; set; }
    public int SpammersLearned { get; set; }
    public int DrivesOptimised { get; set; }
    public int AutoCareRuns { get; set; }
    public int IssuesResolved { get; set; }
    public int ThreatsRemoved { get; set; }
    public int VirusScans { get; set; }
    public int StartupAppsDelayed { get; set; }
    public int ProgramsRemoved { get; set; }
    public long SpaceMoved { get; set; }     // bytes moved off the C: drive
    public int DevicesRepaired { get; set; }
    public int DrivesRepaired { get; set; }
    public int ExtensionsBlocked { get; set; }
    public int DefinitionUpdates { get; set; }
    public int TurboSessions { get; set; }
    public long MemoryFreed { get; set; }
    public int ScamChecks { get; set; }
    public int VirusesStopped { get; set; }
    public int WebThreatsBlocked { get; set; }
    public int RansomwareBlocked { get; set; }
    public int ExploitsBlocked { get; set; }
    public int SignInAttacks { get; set; }       // logins pushed into lockout
    public int NetworkAttacksBlocked { get; set; }
    public int ClickFixBlocked { get; set; }
    public int AttackersShared { get; set; }     // IPs/domains contributed
    public int SecurityTests { get; set; }
}
