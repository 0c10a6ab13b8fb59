using Microsoft.Win32;

namespace Dranoto.Core.Privacy;

/// <summary>
/// One row of "who has tried to use your camera / microphone / location".
/// </summary>
public sealed record DeviceAccess(string Device, string App, DateTime? LastStart, bool InUse)
{
    /// <summary>A short description of the last event.</summary>
    public string When => InUse ? "IN USE NOW" : LastStart?.ToString("dd MMM yyyy HH:mm") ?? "-";
}

/// <summary>
/// Reads Windows' own record of which apps have used your camera, microphone
/// and location — <c>HKCU\...\CapabilityAccessManager\ConsentStore</c>.
/// </summary>
public static class DeviceAccessMonitor
{
    private const string Root = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    public static List<DeviceAccess> Read()
    {
        var found = new List<DeviceAccess>();
        // capability key -> friendly device name
        var capabilities = new[]
        {
            ("webcam", "Camera"),
            ("microphone", "Microphone"),
            ("location", "Location"),
        };

        foreach (var (cap, friendly) in capabilities)
        {
            using var key = Registry.CurrentUser.OpenSubKey(Root + cap);
            if (key == null) continue;

            foreach (var sub in key.GetSubKeyNames())
            {
                // Desktop apps sit one level deeper under NonPackaged. That key itself is not
                // listed as an app.
                if (sub == "NonPackaged")
                {
                    // Each non-packaged app is a nested key; '#' encodes '\'.
                    using var np = key.OpenSubKey(sub);
                    if (np == null) continue;
                    foreach (var app in np.GetSubKeyNames())
                        Add(found, friendly, np, app, app.Replace('#', '\\'));
                    continue;
                }
                // Packaged (Store) apps: key name starts with the package family
                // name, e.g. "Microsoft.WindowsCamera_8wekyb...".
                Add(found, friendly, key, sub, sub.Split('_')[0]);
            }
        }
        // in use first, then most recent
        return found.OrderByDescending(a => a.InUse)
                    .ThenByDescending(a => a.LastStart).ToList();
    }

    private static void Add(List<DeviceAccess> list, string device, RegistryKey parent, string sub, string display)
    {
        using var k = parent.OpenSubKey(sub);
        if (k == null) return;
        // FILETIME values. A missing, non-QWORD or zero start counts as never used.
        long start = k.GetValue("LastUsedTimeStart") is long l && l > 0 ? l : 0;
        // A stop of 0 with a start set means the session is still open, so InUse is true. A
        // missing stop becomes -1 and never counts as in use.
        long stop = k.GetValue("LastUsedTimeStop") is long s ? s : -1;
        // If the display string has no file-name part, it is shown whole.
        list.Add(new DeviceAccess(device,
            Path.GetFileName(display) is { Length: > 0 } f ? f : display,
            start > 0 ? DateTime.FromFileTime(start) : null,
            start > 0 && stop == 0));
    }
}
