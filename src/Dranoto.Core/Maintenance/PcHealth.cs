using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>Extras to cleaning and drivers: device problems, drive health, when the PC last started.</summary>
public static class PcHealth
{
    public const string IntelDriversPage = "https://www.intel.com/content/www/us/en/support/intel-driver-support-assistant.html";

    /// <summary>How long the last startup took, in seconds, from Windows' own boot log. Null if it can't be read.</summary>
    public static async Task<double?> LastBootSecondsAsync()
    {
        // Diagnostics-Performance event 100 records how long the previous boot took, in milliseconds.
        var r = await Shell.PowerShellAsync(
            "$e = Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-Diagnostics-Performance/Operational'; Id=100} -MaxEvents 1 -ErrorAction SilentlyContinue; " +
            "if($e){ $x=[xml]$e.ToXml(); ($x.Event.EventData.Data | Where-Object Name -eq 'BootTime').'#text' }", TimeSpan.FromSeconds(30));
        // Example: a BootTime of 23456 ms gives 23.5 s. No event, text that won't parse, or 0
        // gives null.
        return double.TryParse(r.Output.Trim(), out double ms) && ms > 0 ? Math.Round(ms / 1000.0, 1) : null;
    }

    public sealed class ProblemDevice
    {
        public string FriendlyName { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string Class { get; set; } = "";
        public string Status { get; set; } = "";
        public int Problem { get; set; }
        /// <summary>
        /// Example: "Camera (Image)", or just "Camera" when Class is empty.
        /// </summary>
        public string Label => FriendlyName + (Class.Length > 0 ? $" ({Class})" : "");
    }

    /// <summary>
    /// Checks the disk holding these letters and repairs what it can.
    /// </summary>
    public static async Task<string> RepairDiskAsync(DiskHealth disk, IProgress<string>? progress = null)
    {
        string friendlyName = disk.Label;
        progress?.Report($"Checking {friendlyName}…");
        // only NTFS and ReFS volumes can be checked and repaired
        string disknum = int.TryParse(disk.DeviceId, out int dn) ? dn.ToString() : "-1";
        // Each volume goes scan → spot fix → offline fix, moving on only while errors remain. On
        // the system drive the offline fix waits for the next restart.
        var r = await Shell.PowerShellAsync(
            "$out=@(); $vols = Get-Partition -DiskNumber " + disknum + " -ErrorAction SilentlyContinue | Get-Volume | Where-Object { $_.DriveLetter -and $_.FileSystem -in 'NTFS','ReFS' }; if(-not $vols){ 'No drive letters found on this disk'; return }; " +
            "foreach($v in $vols){ $r = Repair-Volume -DriveLetter $v.DriveLetter -Scan -ErrorAction SilentlyContinue; " +
            " if($r -eq 'NoErrorsFound'){ $out += \"$($v.DriveLetter): no file-system errors\" } " +
            " else { $f = Repair-Volume -DriveLetter $v.DriveLetter -SpotFix -ErrorAction SilentlyContinue; " +
            "  if($f -ne 'NoErrorsFound'){ if($v.DriveLetter -eq $env:SystemDrive[0]){ Repair-Volume -DriveLetter $v.DriveLetter -OfflineScanAndFix -ErrorAction SilentlyContinue | Out-Null; $out += \"$($v.DriveLetter): repair scheduled for next restart\" } else { Repair-Volume -DriveLetter $v.DriveLetter -OfflineScanAndFix -ErrorAction SilentlyContinue | Out-Null; $out += \"$($v.DriveLetter): repaired (offline fix)\" } } " +
            "  else { $out += \"$($v.DriveLetter): errors fixed\" } } }; $out -join '; '", TimeSpan.FromHours(2));
        // Empty output becomes "Checked.", which matches none of the repair words below.
        string msg = string.IsNullOrWhiteSpace(r.Output) ? "Checked." : r.Output.Trim();
        History.Add("Drives", $"Drive check {friendlyName}: {msg}");
        // Repairs are counted by matching the script's wording, and only once per call however
        // many volumes were fixed.
        if (msg.Contains("fixed") || msg.Contains("repaired") || msg.Contains("repair scheduled"))
            PcStats.AddTotals(t => t.DrivesRepaired++);
        return msg;
    }

    public static async Task<List<ProblemDevice>> ProblemDevicesAsync()
    {
        // 22 = disabled by the user, 45 = device not connected — neither is a fault and they'd be noise
        return await Shell.PowerShellJsonAsync<ProblemDevice>(
            "Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -in 'Error','Degraded','Unknown' -and $_.ConfigManagerErrorCode -notin 0,22,45 } | " +
            "Select-Object FriendlyName,InstanceId,Class,@{n='Status';e={\"$($_.Status)\"}},@{n='Problem';e={[int]$_.ConfigManagerErrorCode}}",
            TimeSpan.FromSeconds(60));
    }

    /// <summary>True after Intel's driver assistant has been installed for a device that is still broken.</summary>
    public static bool IntelAssistantInstalled { get; private set; }

    public static bool IsIntel(ProblemDevice d) => d.InstanceId.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase)
        || d.FriendlyName.Contains("Intel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Makes Windows forget the device and find it again, restarting its driver — the closest Windows lets software
    /// get to "reinstall the driver". After, looks for a real driver on Microsoft Update if the device is still broken;
    /// for Intel devices that still fail, it then installs Intel's own driver assistant.
    /// </summary>
    public static async Task<(List<string> Fixed, List<string> StillProblem)> RepairDevicesAsync(List<ProblemDevice> devices, IProgress<string>? progress = null)
    {
        // a normal restart first — pnputil happily reports "restarted" for a device that is still broken
        foreach (var d in devices)
        {
            progress?.Report($"Restarting {d.FriendlyName}…");
            // Devices restart one at a time, each with its own 60-second limit. The result isn't
            // read, and the later scan decides what counts as fixed.
            await Shell.RunAsync("pnputil.exe", $"/restart-device \"{d.InstanceId}\"", TimeSpan.FromSeconds(60));
        }
        progress?.Report("Re-detecting hardware…");
        await Shell.RunAsync("pnputil.exe", "/scan-devices", TimeSpan.FromMinutes(2));
        await Task.Delay(3000);
        var after = await ProblemDevicesAsync();
        // A device is still broken only if its InstanceId shows up in a fresh problem scan. One
        // that no longer appears at all counts as fixed.
        var still = devices.Where(d => after.Any(a => a.InstanceId == d.InstanceId)).ToList();
        if (still.Count > 0)
        {
            // Windows itself often holds a correctly-fitting driver the user's machine never downloaded
            progress?.Report("Looking for working drivers on Windows Update…");
            // A failed search or install is only logged, and the result of the restart pass
            // stands.
            try
            {
                var upd = new UpdateService();
                var found = (await upd.SearchAsync("IsInstalled=0 and IsHidden=0 and Type='Driver'")).ToList();
                // Every pending driver update the user hasn't hidden is installed, not just those
                // for the failing devices. A throwaway Progress is passed when the caller gave none.
                if (found.Count > 0) await upd.InstallWindowsUpdatesAsync(found, progress ?? new Progress<string>());
                after = await ProblemDevicesAsync();
                still = devices.Where(d => after.Any(a => a.InstanceId == d.InstanceId)).ToList();
            }
            catch (Exception ex) { Log.Warn("Driver search: " + ex.Message); }
        }
        // Intel chipset/graphics drivers are OEM packages that don't carry on Windows Update. Intel's own
        // Driver & Support Assistant detects exactly which ones the machine needs and is how Intel recommends
        // getting them — the generic device browser can't find anything, so install that instead.
        if (still.Any(IsIntel))
        {
            progress?.Report("Intel devices need Intel's own drivers - installing Intel Driver & Support Assistant…");
            IntelAssistantInstalled = (await Shell.RunAsync("winget", "install --id Intel.IntelDriverAndSupportAssistant -e --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", TimeSpan.FromMinutes(10))).Ok;
        }
        // Except compares by reference, which works because still is filtered from this same
        // devices list.
        var fixedNow = devices.Except(still).Select(d => d.Label).ToList();
        if (fixedNow.Count > 0) PcStats.AddTotals(t => t.DevicesRepaired += fixedNow.Count);
        // At most three still-failing device names go into the history line.
        History.Add("Drivers", $"Device repair: {fixedNow.Count} fixed{(still.Count > 0 ? $", {still.Count} still need attention ({string.Join(", ", still.Select(s => s.FriendlyName).Take(3))})" : "")}");
        return (fixedNow, still.Select(s => s.Label).ToList());
    }

    public static async Task<List<DiskHealth>> DisksAsync()
    {
        var disks = await Shell.PowerShellJsonAsync<DiskHealth>(
            // storage/disk errors in the last 14 days, to set against the drive's own health verdict
            "$since=(Get-Date).AddDays(-14); $ev=@(Get-WinEvent -FilterHashtable @{LogName='System';Id=7,51,153;StartTime=$since} -ErrorAction SilentlyContinue | Where-Object { $_.ProviderName -in 'disk','Disk','stornvme','storahci','iaStorAC','iaStorA' }); " +
            "Get-PhysicalDisk | ForEach-Object { $r = $_ | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue; $n=$_.DeviceId; $l = (Get-Partition -DiskNumber $_.DeviceId -ErrorAction SilentlyContinue | Where-Object DriveLetter | ForEach-Object { \"$($_.DriveLetter):\" }) -join ', '; " +
            "$errs = @($ev | Where-Object { $_.Message -match ('Harddisk' + $n + '\\\\DR') -or $_.Message -match ('Harddisk' + $n + '\\b') }).Count; " +
            "[pscustomobject]@{ FriendlyName=$_.FriendlyName; DeviceId=\"$($_.DeviceId)\"; Letters=$l; MediaType=\"$($_.MediaType)\"; HealthStatus=\"$($_.HealthStatus)\"; OperationalStatus=\"$($_.OperationalStatus -join ',')\"; Size=[long]$_.Size; Temperature=$(if($r.Temperature){[int]$r.Temperature}else{$null}); Wear=$(if($r.Wear -ne $null){[int]$r.Wear}else{$null}); ReadErrorsUncorrected=$(if($r.ReadErrorsUncorrected -ne $null){[long]$r.ReadErrorsUncorrected}else{$null}); PowerOnHours=$(if($r.PowerOnHours){[long]$r.PowerOnHours}else{$null}); RecentDiskErrors=$errs } }",
            TimeSpan.FromSeconds(60));
        // keyed per drive + model so one drive's numbers going up doesn't get credited to another one sharing its number
        string stateFile = Path.Combine(Paths.UserData, "disk-errors.json");
        Dictionary<string, long> lastErr;
        // A missing, unreadable or corrupt state file starts an empty map, so no drive is flagged
        // as growing on that run.
        try { lastErr = File.Exists(stateFile) ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(stateFile)) ?? new() : new(); }
        catch { lastErr = new(); }
        foreach (var d in disks)
        {
            // The key is the disk number plus model name and size in bytes, so two drives of the
            // same model and size keep entries of their own.
            string key = d.DeviceId + "|" + d.FriendlyName + "|" + d.Size;
            if (d.ReadErrorsUncorrected is long cur)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The "|grew" entry shares the dictionary with the counts but holds a Unix time,
                // not a count. A drive seen for the first time only gets a baseline and can't be
                // flagged on that run.
                if (lastErr.TryGetValue(key, out long before) && cur > before) lastErr[key + "|grew"] = now;   // only meaningful once there's an earlier check to compare with
                // ErrorsGrowing stays true for 30 days after the last recorded rise (30 × 24 ×
                // 3600 = 2,592,000 seconds), even if the count stops climbing.
                d.ErrorsGrowing = lastErr.TryGetValue(key + "|grew", out long grewAt) && now - grewAt < 30L * 24 * 3600;   // nothing new for a month and it stops being a "now"
                // Example: a counter that reads 5 and later 3 keeps 5 stored, so growth is flagged
                // again only once it passes 5.
                lastErr[key] = Math.Max(cur, lastErr.GetValueOrDefault(key));                                       // never forget the high-water mark or it re-fires
            }
        }
        // A failed write is ignored, and the next run compares against the older file.
        try { File.WriteAllText(stateFile, JsonSerializer.Serialize(lastErr)); } catch { }
        return disks;
    }
}
