using System.IO;
using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>
/// Update hub - two halves: Windows Update (OS and Microsoft product updates, driver + security
/// included; install list per the selection in the UI) and App updates (winget upgrade over all
/// installed apps).
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Pending updates only, leaving out those the user has hidden.
    /// </summary>
    private const string Criteria = "IsInstalled=0 and IsHidden=0";

    public Task<List<WinUpdate>> SearchWindowsUpdatesAsync() => SearchAsync(Criteria);

    /// <summary>Runs the Windows Update Agent COM API search; titles are returned verbatim so the same
    /// string can be matched back against the installation list.</summary>
    public Task<List<WinUpdate>> SearchAsync(string criteria) => Shell.PowerShellJsonAsync<WinUpdate>(
        "$s=New-Object -ComObject Microsoft.Update.Session; $r=$s.CreateUpdateSearcher().Search(" + Shell.PsQuote(criteria ?? "") + "); " +
        "foreach($u in $r.Updates){ [pscustomobject]@{ Title=$u.Title; " +
        "KB=(($u.KBArticleIDs | ForEach-Object { \"KB$_\" }) -join ','); Size=[long]$u.MaxDownloadSize; " +
        "IsDriver=($u.Type -eq 2); Severity=[string]$u.MsrcSeverity } }",
        TimeSpan.FromMinutes(10));

    /// <summary>Downloads + installs exactly the given titles through the same COM API, accepting each
    /// one's end-user licence. Progress lines are the WUA's own per-update result codes.</summary>
    public async Task<ShellResult> InstallWindowsUpdatesAsync(IEnumerable<WinUpdate> selected,
        IProgress<string> progress, CancellationToken ct = default)
    {
        var titles = selected.Select(u => u.Title).ToList();
        // An empty selection starts no PowerShell and writes no History entry.
        if (titles.Count == 0) return new ShellResult(0, "", "");
        var wanted = string.Join(",", titles.Select(Shell.PsQuote));
        var res = await Shell.PowerShellAsync(
            "$want=@(" + wanted + "); " +
            "$s=New-Object -ComObject Microsoft.Update.Session; " +
            "$r=$s.CreateUpdateSearcher().Search(\"IsInstalled=0 and IsHidden=0\"); " +
            "$c=New-Object -ComObject Microsoft.Update.UpdateColl; " +
            "foreach($u in $r.Updates){ if($want -contains $u.Title){ if(-not $u.EulaAccepted){$u.AcceptEula()}; [void]$c.Add($u) } }; " +
            "Write-Output \"Downloading $($c.Count) update(s)…\"; " +
            "$d=$s.CreateUpdateDownloader(); $d.Updates=$c; [void]$d.Download(); " +
            "Write-Output 'Installing…'; $i=$s.CreateUpdateInstaller(); $i.Updates=$c; $res=$i.Install(); " +
            "for($n=0;$n -lt $c.Count;$n++){ $code=$res.GetUpdateResult($n).ResultCode; Write-Output (\"{0} - {1}\" -f $c.Item($n).Title, @('Not started','In progress','Succeeded','Succeeded with errors','Failed','Aborted')[$code]) }; " +
            "if($res.RebootRequired){ Write-Output 'REBOOT_REQUIRED' }",
            TimeSpan.FromHours(3), progress, ct);

        var done = Succeeded(selected, res);
        var drv = done.Count(u => u.IsDriver);
        // Every non-driver update counts as a Windows update, e.g. 3 done with 1 driver gives win
        // 2.
        var win = done.Count - drv;
        if (done.Count > 0) PcStats.AddTotals(t => { t.WindowsUpdates += win; t.DriverUpdates += drv; });
        const string kind = "Update";
        History.Add(kind,
            $"Installed {done.Count} of {titles.Count} Windows update(s){(res.Output.Contains("REBOOT_REQUIRED") ? " - restart needed" : "")}");
        return res;
    }

    /// <summary>The updates that an install's output reports as succeeded.</summary>
    public static List<WinUpdate> Succeeded(IEnumerable<WinUpdate> selected, ShellResult res)
    {
        // Exact per-title outcome from the WUA's own result codes (line "<title> - Succeeded" /
        // "<title> - Succeeded with errors"), rather than a whole-session exit code or a crude
        // substring match that a longer title could easily satisfy.
        var okTitles = res.Output.Split('\n').Select(l => l.Trim())
            .Where(l => l.EndsWith(" - Succeeded") || l.EndsWith(" - Succeeded with errors"))
            .Select(l => l[..l.LastIndexOf(" - Succeeded", StringComparison.Ordinal)]).ToHashSet();
        // Only titles the WUA reported as succeeded count; a failed or aborted one is left out.
        return selected.Where(u => u.Title is not null && okTitles.Contains(u.Title)).ToList();
    }

    // ---- winget (app updates) ----
    public static bool WingetAvailable => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        @"Microsoft\WindowsApps\winget.exe"));

    public async Task<List<AppUpdate>> SearchAppUpdatesAsync()
    {
        // The last two flags keep winget from stopping at a prompt with no one to answer it.
        var raw = await Shell.RunAsync("winget", "upgrade --include-unknown --accept-source-agreements --disable-interactivity", TimeSpan.FromMinutes(3));
        return ParseWingetTable(raw.Output);
    }

    /// <summary>Parses winget's column-aligned table by computing each column's offset from the header
    /// row rather than splitting on whitespace - names and versions contain spaces. Field offsets are
    /// resolved once per header line, not per data line.</summary>
    public static List<AppUpdate> ParseWingetTable(string output)
    {
        var lines = output.Split('\n').Select(l =>
        {
            // Progress repaints reuse one line with bare carriage returns, so the trailing one is
            // stripped before splitting at the last one left.
            l = l.TrimEnd('\r'); // keep only the text after the last progress repaint
            var cr = l.LastIndexOf('\r'); return cr < 0 ? l : l[(cr + 1)..];
        }).ToArray();
        var list = new List<AppUpdate>();
        // The spaces around Id keep the header search from matching "Id" inside another word; a
        // missing header yields an empty list.
        int hdr = Array.FindIndex(lines, l => l.Contains(" Id ") && l.Contains("Version") && l.Contains("Available"));
        if (hdr < 0) return list;
        var head = lines[hdr];
        // The +1 moves past the leading space to the 'I'. Name or Source can be absent (-1);
        // Math.Max and Sub's b<0 branch cope with that.
        int nI = head.IndexOf("Name", StringComparison.Ordinal), iI = head.IndexOf(" Id ", StringComparison.Ordinal) + 1,
            iV = head.IndexOf("Version", StringComparison.Ordinal), iA = head.IndexOf("Available", StringComparison.Ordinal),
            iS = head.IndexOf("Source", StringComparison.Ordinal);
        // hdr + 2 skips the dashed rule under the header.
        for (int i = hdr + 2; i < lines.Length; i++)
        {
            var l = lines[i];
            // Rows shorter than the Available offset, and the summary and footer lines, are not
            // packages.
            if (l.Length < iA || l.Contains("upgrades available") || l.StartsWith("The following")) continue;
            // Clamps both ends to the line, so a short row gives "" rather than throwing.
            string Sub(int a, int b) { return a >= l.Length ? "" : l[a..Math.Min(b < 0 ? l.Length : b, l.Length)].Trim(); }
            var id = Sub(iI, iV);
            // An empty Id, or one holding a space, is not a package row.
            if (string.IsNullOrEmpty(id) || id.Contains(' ')) continue;
            list.Add(new AppUpdate { Name = Sub(Math.Max(nI, 0), iI), Id = id, Version = Sub(iV, iA), Available = Sub(iA, iS) });
        }
        return list;
    }

    public async Task<int> InstallAppUpdatesAsync(IEnumerable<AppUpdate> apps, IProgress<string> progress, CancellationToken ct = default)
    {
        int ok = 0;
        foreach (var a in apps)
        {
            // A cancellation thrown here also skips the History entry and totals for apps already
            // updated.
            ct.ThrowIfCancellationRequested();
            progress.Report($"Updating {a.Name} {a.Version} → {a.Available}…");
            var r = await Shell.RunAsync("winget",
                "upgrade " + a.WingetQuery + " --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
                TimeSpan.FromMinutes(20), null, ct);
            // Success is winget's exit code alone.
            if (r.Ok) ok++;
            progress.Report(r.Ok ? $"  ✔ {a.Name} updated" : $"  ✖ {a.Name} failed (code {r.ExitCode})");
        }
        // Written even when nothing updated; totals are only touched when at least one app
        // succeeded.
        History.Add("Update", $"Updated {ok} app(s)");
        if (ok > 0) PcStats.AddTotals(t => t.AppsUpdated += ok);
        return ok;
    }

    public static bool RebootPending()
    {
        using var k1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var k2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        // Only the keys' existence is checked, and either one means a restart is pending.
        return k1 is not null || k2 is not null;
    }
}
