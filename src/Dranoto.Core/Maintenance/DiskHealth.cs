using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>
/// How a drive's health looks - its self-reported condition, temperature, SSD wear, and powered-on time.
/// We never guess at health from disk speed; if the drive doesn't report it, we say so.
/// </summary>
public sealed class DiskHealth
{
    public string FriendlyName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Letters { get; set; } = "";
    public string MediaType { get; set; } = "";
    public long Size { get; set; }
    public string HealthStatus { get; set; } = "";
    public string OperationalStatus { get; set; } = "";
    /// <summary>
    /// A null value means the drive doesn't report it. Lifted comparisons such as Wear &gt;= 80 are
    /// false for null, so missing data never raises Warning.
    /// </summary>
    public int? Temperature { get; set; }
    public int? Wear { get; set; }
    public long? ReadErrorsUncorrected { get; set; }
    public long? PowerOnHours { get; set; }
    /// <summary>
    /// The count covers the last 14 days, as Summary states. Three or more makes the drive Failing,
    /// and one or two only a Warning.
    /// </summary>
    public int RecentDiskErrors { get; set; }
    public bool ErrorsGrowing { get; set; }

    /// <summary>The drive's own health reading is bad - back it up now.</summary>
    public bool Failing => HealthStatus == "Unhealthy" || OperationalStatus.Contains("Predictive", StringComparison.OrdinalIgnoreCase) || RecentDiskErrors >= 3 || ErrorsGrowing;

    /// <summary>Worth a look - also true for every failing drive.</summary>
    public bool Warning => Failing || HealthStatus == "Warning" || Wear >= 80 || Temperature >= 65 || ReadErrorsUncorrected > 0 || RecentDiskErrors > 0;

    public string Label => Letters.Length > 0 ? Letters + " (" + FriendlyName + ")" : FriendlyName;

    /// <summary>"3,876 days powered on", "12 unreadable sector(s) in its lifetime (rising)", "2 disk error(s) in the last 14 days" - only what's actually true of this drive.</summary>
    public string Summary
    {
        get
        {
            // An empty HealthStatus is shown as "Health unknown".
            var bits = new List<string> { HealthStatus == "" ? "Health unknown" : HealthStatus };
            // A null or 0 °C temperature is left out. A Wear of 0 is still shown.
            if (Temperature is > 0) bits.Add(Temperature + "°C");
            if (Wear is { } w) bits.Add(w + "% worn");
            // Integer division, so 93,030 hours shows as 3,876 days.
            if (PowerOnHours is > 0) bits.Add(((PowerOnHours / 24) ?? 0).ToString("N0") + " days powered on");
            if (ReadErrorsUncorrected is > 0) bits.Add(ReadErrorsUncorrected + " unreadable sector(s) in its lifetime" + (ErrorsGrowing ? " (rising)" : ""));
            if (RecentDiskErrors > 0) bits.Add(RecentDiskErrors + " disk error(s) in the last 14 days");
            if (OperationalStatus.Contains("Predictive", StringComparison.OrdinalIgnoreCase)) bits.Add("drive predicts failure");
            return string.Join(" · ", bits);
        }
    }

    /// <summary>What to do about it - backing up is the first step for a drive that shows any warning.</summary>
    public string RepairLabel => Warning ? "Back up & repair" : "Check & repair";

    /// <summary>Plain language: what's actually going on, and what to do.</summary>
    public string Advice
    {
        get
        {
            // The order matters because Failing is checked before the milder causes. The last line
            // covers a "Warning" status or one or two recent disk errors.
            if (!Warning) return "No problems.";
            if (Failing) return "This drive is showing signs of failing now - copy your files off it first (Back up & repair does this), then plan to replace it.";
            if (Wear >= 80) return "This SSD is near the end of its life - back up and plan a replacement.";
            if (Temperature >= 65) return "Running hot - check the PC's fans and airflow.";
            // Reaching this line means Failing is false, so ErrorsGrowing is false as well.
            if (ReadErrorsUncorrected > 0) return "The drive has had unreadable sectors in the past but the count isn't rising and it reports healthy - keep a backup and Dranoto will warn you if it gets worse.";
            return "Windows reports a problem with this drive - back up your files.";
        }
    }
}
