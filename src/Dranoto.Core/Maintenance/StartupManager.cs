/*
 * Lists programs set to run at sign-in from the Run registry keys and the Startup folders, and
 * switches them on or off by writing the StartupApproved values Windows reads, leaving the Run
 * value or shortcut itself in place. GetItems gathers entries through ReadRun and ReadFolder, each
 * storing the hive, approved key and value name that SetEnabled later writes to, then fills in
 * publisher and an impact guess from the file ExtractPath finds. Logon and boot scheduled tasks
 * are listed and toggled separately through PowerShell. Each toggle is recorded in History.
 */
using Microsoft.Win32;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>
/// Hive, ApprovedKey and ValueName locate the item's StartupApproved value, and SetEnabled relies
/// on all three being set.
/// </summary>
public sealed class StartupItem
{
    public required string Name { get; init; }
    public required string Command { get; init; }
    public required string Location { get; init; }
    public bool Enabled { get; set; }
    public string Publisher { get; set; } = "";
    public string Impact { get; set; } = "";

    // how to toggle
    internal RegistryKey? Hive { get; init; }
    internal string? ApprovedKey { get; init; }
    internal string? ValueName { get; init; }
    public string? FilePath { get; set; }
}

public sealed class StartupManager
{
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public List<StartupItem> GetItems()
    {
        var items = new List<StartupItem>();
        ReadRun(items, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Run", "Registry (you)");
        ReadRun(items, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "Run", "Registry (all users)");
        // 32-bit Run entries use the "Run32" approved subkey, so their on/off state is kept apart
        // from the 64-bit Run key.
        ReadRun(items, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "Registry (all users, 32-bit)");
        ReadFolder(items, Registry.CurrentUser, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder (you)");
        // The all-users Startup folder is paired with LocalMachine, so its approval is read and
        // written under that hive.
        ReadFolder(items, Registry.LocalMachine, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Startup folder (all users)");

        foreach (var it in items)
        {
            it.FilePath = ExtractPath(it.Command);
            // With no path, or no file at that path, Impact becomes "Missing file"; an error
            // reading version info leaves Publisher and Impact empty.
            if (it.FilePath != null && File.Exists(it.FilePath))
            {
                try
                {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(it.FilePath);
                    it.Publisher = vi.CompanyName ?? "";
                    // Impact rests on file size alone: 50 MB gives High, 10 MB gives Medium and 5
                    // MB gives Low; exactly 40 MB is still Medium.
                    var mb = new FileInfo(it.FilePath).Length / 1048576.0;
                    it.Impact = mb > 40 ? "High" : mb > 8 ? "Medium" : "Low";
                }
                catch { }
            }
            else it.Impact = "Missing file";
        }
        // Sorting by name alone mixes registry and folder entries together.
        return items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void ReadRun(List<StartupItem> items, RegistryKey hive, string path, string approvedSub, string label)
    {
        using var k = hive.OpenSubKey(path);
        if (k == null) return;
        foreach (var name in k.GetValueNames())
        {
            // The unnamed default value of a Run key is skipped.
            if (string.IsNullOrEmpty(name)) continue;
            items.Add(new StartupItem
            {
                Name = name, Command = k.GetValue(name)?.ToString() ?? "", Location = label,
                Hive = hive, ApprovedKey = Approved + approvedSub, ValueName = name,
                Enabled = IsApproved(hive, Approved + approvedSub, name)
            });
        }
    }

    private static void ReadFolder(List<StartupItem> items, RegistryKey hive, string folder, string label)
    {
        if (!Directory.Exists(folder)) return;
        // The approved value name is the file name with its extension, while the shown Name drops
        // the extension.
        foreach (var f in Directory.GetFiles(folder).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
        {
            var vn = Path.GetFileName(f);
            items.Add(new StartupItem
            {
                Name = Path.GetFileNameWithoutExtension(f), Command = f, Location = label,
                Hive = hive, ApprovedKey = Approved + "StartupFolder", ValueName = vn,
                Enabled = IsApproved(hive, Approved + "StartupFolder", vn)
            });
        }
    }

    /// <summary>
    /// A missing key, a missing value or an empty blob all count as enabled, so items Windows never
    /// toggled show as on.
    /// </summary>
    private static bool IsApproved(RegistryKey hive, string key, string name)
    {
        using var k = hive.OpenSubKey(key);
        var v = k?.GetValue(name) as byte[];
        // Windows marks disabled items where the first byte is odd (3)
        return v == null || v.Length == 0 || (v[0] & 1) == 0;
    }

    public void SetEnabled(StartupItem item, bool enabled)
    {
        // Taken before item.Enabled is overwritten; setting the same state again still writes the
        // blob and History but leaves the totals alone.
        bool changed = item.Enabled != enabled;
        using var k = item.Hive!.CreateSubKey(item.ApprovedKey!, true)!;
        // 12-byte blob: 0x02 = enabled, 0x03 = disabled (+FILETIME)
        var blob = new byte[12];
        // Only the disabled blob carries a timestamp, the current UTC FILETIME in bytes 4 to 11.
        blob[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled)
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(blob, 4);
        k.SetValue(item.ValueName!, blob, RegistryValueKind.Binary);
        item.Enabled = enabled;
        Dranoto.Core.Util.History.Add("Startup", item.Name + " " + (enabled ? "enabled" : "disabled") + " at startup");
        if (changed)
            PcStats.AddTotals(t => t.StartupAppsDelayed = Math.Max(0, t.StartupAppsDelayed + (enabled ? -1 : 1)));
    }

    /// <summary>Pulls the executable path out of a startup command line.</summary>
    public static string? ExtractPath(string cmd)
    {
        // "C:\A B\app.exe" -x gives C:\A B\app.exe, and C:\Tools\t.exe /s gives C:\Tools\t.exe.
        // Without .exe, a command that is itself an existing file (a startup-folder shortcut) is
        // taken whole, and otherwise the first space-separated word.
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        // An empty pair of quotes or a missing closing quote returns null.
        if (cmd.StartsWith('"'))
        {
            int end = cmd.IndexOf('"', 1);
            return end > 1 ? cmd.Substring(1, end - 1) : null;
        }
        int exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // For C:\Program Files\x.exe /a this returns C:\Program Files\x.exe; an unquoted path with
        // spaces, no .exe and no matching file is cut at its first space.
        return exe > 0 ? cmd.Substring(0, exe + 4) : File.Exists(cmd) ? cmd : cmd.Split(' ')[0];
    }

    // --- logon scheduled tasks (the ones that start with the computer) ---

    public sealed class TaskEntry
    {
        /// <summary>
        /// Filled from PowerShell JSON by property name; the query turns State into text, so it
        /// arrives as a name such as Ready rather than a number.
        /// </summary>
        public string? TaskName { get; set; }
        public string? TaskPath { get; set; }
        public string? State { get; set; }
        public string? Author { get; set; }
        public string? Action { get; set; }
    }

    /// <summary>
    /// Third-party tasks that start with the computer or when you log in. These
    /// can load things without showing in the registry list above.
    /// Microsoft's own tasks are left alone.
    /// </summary>
    public Task<List<TaskEntry>> GetLogonTasksAsync() => Shell.PowerShellJsonAsync<TaskEntry>(
        "Get-ScheduledTask | Where-Object { $_.TaskPath -notlike '\\Microsoft\\*' -and " +
        "($_.Triggers | Where-Object { $_.CimClass.CimClassName -in 'MSFT_TaskLogonTrigger','MSFT_TaskBootTrigger' }) } | " +
        "Select-Object TaskName,TaskPath,@{n='State';e={\"$($_.State)\"}},Author," +
        "@{n='Action';e={($_.Actions | ForEach-Object { $_.Execute }) -join '; '}}");

    /// <summary>
    /// The History entry is added whatever the command's outcome, and the result is handed back for
    /// the caller to check.
    /// </summary>
    public async Task<Dranoto.Core.Util.ShellResult> SetTaskEnabledAsync(TaskEntry t, bool enabled)
    {
        var r = await Shell.PowerShellAsync(
            $"{(enabled ? "Enable" : "Disable")}-ScheduledTask -TaskPath {Shell.PsQuote(t.TaskPath)} -TaskName {Shell.PsQuote(t.TaskName)} | Out-Null");
        Dranoto.Core.Util.History.Add("Startup", "Scheduled task " + t.TaskName + " " + (enabled ? "enabled" : "disabled"));
        return r;
    }
}
