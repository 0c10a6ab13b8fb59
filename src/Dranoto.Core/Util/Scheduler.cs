namespace Dranoto.Core.Util;

/// <summary>
/// Creates the background schedules through Windows Task Scheduler, so the chosen
/// maintenance happens while Dranoto itself is closed.
/// </summary>
public static class Scheduler
{
    /// <summary>
    /// Task Scheduler folder paths start and end with a backslash.
    /// </summary>
    private const string Folder = @"\Dranoto\";

    /// <summary>Run the tray app at every logon, as the current user, elevated.</summary>
    public static Task<ShellResult> SetStartupAsync(string exe, bool on)
        => on
            ? Shell.PowerShellAsync(
                $"$a=New-ScheduledTaskAction -Execute {Shell.PsQuote(exe)} -Argument '--tray'; " +
                $"$t=New-ScheduledTaskTrigger -AtLogOn -User $env:USERNAME; " +
                $"$p=New-ScheduledTaskPrincipal -UserId $env:USERNAME -RunLevel Highest -LogonType Interactive; " +
                $"$s=New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit 0; " +
                $"Register-ScheduledTask -TaskPath '{Folder}' -TaskName 'Dranoto Startup' -Action $a -Trigger $t -Principal $p -Settings $s -Force | Out-Null")
            : Remove("Dranoto Startup");

    /// <summary>Run one command at a time of day, at its highest available rights.</summary>
    public static Task<ShellResult> SetDailyAsync(string name, string exe, string args, string time, bool on)
        => on
            ? Shell.PowerShellAsync(
                $"$a=New-ScheduledTaskAction -Execute {Shell.PsQuote(exe)} -Argument {Shell.PsQuote(args)}; " +
                $"$t=New-ScheduledTaskTrigger -Daily -At {Shell.PsQuote(time)}; " +
                $"$p=New-ScheduledTaskPrincipal -UserId \"$env:USERDOMAIN\\$env:USERNAME\" -RunLevel Highest -LogonType S4U; " +
                $"$s=New-ScheduledTaskSettingsSet -StartWhenAvailable -RunOnlyIfIdle:$false -AllowStartIfOnBatteries; " +
                $"Register-ScheduledTask -TaskPath '{Folder}' -TaskName {Shell.PsQuote(name)} -Action $a -Trigger $t -Principal $p -Settings $s -Force | Out-Null")
            : Remove(name);

    /// <summary>
    /// SilentlyContinue makes turning off a task that was never created a no-op instead of an
    /// error.
    /// </summary>
    private static Task<ShellResult> Remove(string name)
        => Shell.PowerShellAsync($"Unregister-ScheduledTask -TaskPath '{Folder}' -TaskName {Shell.PsQuote(name)} -Confirm:$false -ErrorAction SilentlyContinue");
}
