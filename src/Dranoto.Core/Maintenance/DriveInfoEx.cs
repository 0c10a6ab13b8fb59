/*
 * Holds one drive's capacity and health readings and formats them as display text.
 */
using System.Security.Principal;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

public sealed class DriveInfoEx
{
    public string DriveLetter { get; set; }
    public string Letter { get => DriveLetter + ":"; }
    public string Label { get; set; }
    public string FileSystem { get; set; }
    public long Size { get; set; }
    public long SizeRemaining { get; set; }

    public string MediaType { get; set; }        // SSD / HDD / Unknown
    public string? HealthStatus { get; set; }    // Healthy / Warning / Unhealthy
    public string? BusType { get; set; }
    public string? Model { get; set; }
    public int? Temperature { get; set; }        // °C, may be unavailable
    public int? Wear { get; set; }               // % used (SSD)
    public long? PowerOnHours { get; set; }

    /// <summary>
    /// A Size of zero gives 0 instead of dividing by zero; Size 500 with 125 remaining gives 75.
    /// </summary>
    public double UsedPercent => Size == 0 ? 0 : 100.0 * (Size - SizeRemaining) / Size;
    public string SpaceText => $"{Fmt.Bytes(SizeRemaining)} free of {Fmt.Bytes(Size)}";
    public bool IsSsd => MediaType is "SSD" or "SCM";
    /// <summary>
    /// SSD or SCM media gets TRIM, HDD gets defragmentation, and any other media type gets the
    /// generic label.
    /// </summary>
    public string OptimiseAction => IsSsd ? "TRIM (SSD)" : MediaType == "HDD" ? "Defragment (HDD)" : "Optimise";
    /// <summary>
    /// Parts are joined with " · ". Temperature and power-on hours appear only when above zero, and
    /// wear appears whenever it has a value, including 0.
    /// </summary>
    public string HealthText => (HealthStatus ?? "Unknown") + (Temperature is > 0 ? $" · {Temperature}°C" : "")
        + (Wear is int w ? $" · {w}% wear" : "") + (PowerOnHours is > 0 ? $" · {PowerOnHours:N0} h on" : "");
}
