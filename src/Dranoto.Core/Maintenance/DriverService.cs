using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>
/// Driver rows carry health data for the driver manager view. <see cref="Health"/> is the
/// plain-language verdict: OK, Old driver, or Problem.
/// </summary>
public sealed class DriverInfo
{
    public string? DeviceName { get; set; }
    public string? DeviceClass { get; set; }
    public string? DriverVersion { get; set; }
    public string? DriverDate { get; set; }
    public string? Provider { get; set; }
    public string? Status { get; set; }
    public string? InstanceId { get; set; }
    /// <summary>
    /// Whole years from days/365. PowerShell's [int] rounds, so 1,700 days (4.66 years) becomes 5.
    /// It is 0 when there is no driver date.
    /// </summary>
    public int AgeYears { get; set; }
    public string Health
    {
        get
        {
            // A null Status, meaning no present device matched, is not treated as a problem. Any
            // other value than "OK" is.
            if (Status is not null and not "OK") return "Problem (" + Status + ")";
            return AgeYears >= 5 ? "Old driver" : "OK";
        }
    }
}

/// <summary>Driver inventory plus driver update search through Windows Update.</summary>
public sealed class DriverService
{
    /// <summary>
    /// Drivers from Microsoft and rows with no device name are left out. Status comes only from
    /// present devices, so drivers for absent devices are judged by age alone.
    /// </summary>
    public Task<List<DriverInfo>> GetDriversAsync() => Shell.PowerShellJsonAsync<DriverInfo>(@"
$status=@{}; Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | ForEach-Object { $status[$_.InstanceId]=""$($_.Status)"" }
Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DeviceName -and $_.DriverProviderName -and $_.DriverProviderName -ne 'Microsoft' } | ForEach-Object {
  $d=$_.DriverDate; $age= if($d){ [int](((Get-Date)-$d).TotalDays/365) } else { 0 }
  [pscustomobject]@{ DeviceName=$_.DeviceName; DeviceClass=$_.DeviceClass; DriverVersion=$_.DriverVersion; DriverDate=$(if($d){$d.ToString('yyyy-MM-dd')});
    Provider=$_.DriverProviderName; Status=$status[$_.DeviceID]; InstanceId=$_.DeviceID; AgeYears=$age } }
", TimeSpan.FromMinutes(2));

    /// <summary>
    /// These rows have no date, so AgeYears stays 0. Every row's Health is therefore "Problem
    /// (...)".
    /// </summary>
    public Task<List<DriverInfo>> GetProblemDevicesAsync() => Shell.PowerShellJsonAsync<DriverInfo>(
        @"Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -in 'Error','Degraded','Unknown' } | Select-Object @{n='DeviceName';e={$_.FriendlyName}},@{n='DeviceClass';e={$_.Class}},@{n='Status';e={""$($_.Status)""}},@{n='InstanceId';e={$_.InstanceId}}");

    // Drivers come through Windows Update on Windows by design - there's no arbitrary-URL driver feed to contact.
    public Task<List<WinUpdate>> SearchDriverUpdatesAsync() => new UpdateService().SearchAsync("IsInstalled=0 and IsHidden=0 and Type='Driver'");

    public async Task<ShellResult> RescanHardwareAsync()
    {
        // History records the rescan whatever its result.
        var r = await Shell.RunAsync("pnputil.exe", "/scan-devices", TimeSpan.FromMinutes(2));
        History.Add("Drivers", "Hardware rescan");
        return r;
    }
}
