using System.Text.Json;
using Microsoft.Win32;

namespace Dranoto.Core.Security;
using Dranoto.Core.Util;

/// <summary>
/// Ransomware shield helpers. If the shield is on, Controlled Folder Access blocks writes to
/// protected folders by apps it doesn't recognise. AutoAllow reads the recent CFA blocks and
/// allows any blocked app that is trusted-signed. Anything else is surfaced as <c>NeedsYou</c>
/// for a manual decision, never auto-allowed.
/// </summary>
public static class RansomwareGuard
{
    private static bool? _shieldOn;
    private static DateTime _shieldChecked;

    /// <summary>True if Controlled Folder Access is on. Cached 30 min.</summary>
    public static bool ShieldOn
    {
        get
        {
            if (_shieldOn == null || (DateTime.Now - _shieldChecked) > TimeSpan.FromMinutes(30))
            {
                // The time is stamped before the read, so a failed read is also cached for 30
                // minutes.
                _shieldChecked = DateTime.Now;
                try
                {
                    using var m = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access");
                    using var p = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access");
                    // The policy value takes precedence over the local setting. Only 1 (block) counts
                    // as on: absent is Windows' default of off, and 2 only audits.
                    var v = p?.GetValue("EnableControlledFolderAccess") ?? m?.GetValue("EnableControlledFolderAccess");
                    _shieldOn = v != null && Convert.ToInt32(v) == 1;
                }
                catch { _shieldOn = true; }
            }
            return _shieldOn.Value;
        }
    }

    private static string SeenFile => Path.Combine(Paths.UserData, "cfa-handled.json");

    /// <summary>Recent CFA blocks (App = Process Name, Target = Path, When), via Defender Operational 1123.</summary>
    public static async Task<List<CfaBlock>> RecentBlocksAsync(TimeSpan window)
    {
        // The window is rounded up to whole minutes with a minimum of one, so 90 s becomes 2 min.
        // At most 200 events are read. Doubled braces are literal PowerShell braces.
        var q = $@"$ErrorActionPreference='SilentlyContinue';$ev = Get-WinEvent -FilterHashtable @{{LogName='Microsoft-Windows-Windows Defender/Operational'; Id=1123; StartTime=(Get-Date).AddMinutes(-{Math.Max(1, (int)Math.Ceiling(window.TotalMinutes))})}} -MaxEvents 200;@($ev | ForEach-Object {{ $x=[xml]$_.ToXml(); $d=@{{}}; $x.Event.EventData.Data | ForEach-Object {{ $d[$_.Name]=$_.'#text' }}; [pscustomobject]@{{App=$d['Process Name']; Target=$d['Path']; When=$_.TimeCreated.ToString('o')}} }}) | ConvertTo-Json -Compress";
        var r = await Shell.PowerShellAsync(q);
        var list = new List<CfaBlock>();
        if (!r.Ok || string.IsNullOrWhiteSpace(r.Output)) return list;
        try
        {
            using var doc = JsonDocument.Parse(r.Output.Trim());
            // A single event can arrive as a lone object instead of an array, and both forms are
            // read.
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            foreach (var e in arr)
            {
                var app = e.TryGetProperty("App", out var a) ? a.GetString() ?? "" : "";
                if (app.Length == 0) continue;
                var target = e.TryGetProperty("Target", out var t) ? t.GetString() ?? "" : "";
                // A time that cannot be parsed becomes DateTime.MinValue, so that block sorts last
                // when picking the newest.
                list.Add(new CfaBlock(app, target, DateTime.TryParse(e.TryGetProperty("When", out var w2) ? w2.GetString() : null, out var dt) ? dt : DateTime.MinValue));
            }
        }
        catch (Exception ex) { Log.Warn("CFA events: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Automatically allow trusted-signed apps (<c>IsTrustedSigned</c>) that Controlled Folder Access recently blocked.
    /// Returns apps it allowed plus apps it refused that still need a manual decision.
    /// Safe to call repeatedly, tracks handled apps in a local file.
    /// </summary>
    public static async Task<CfaResult> AutoAllowAsync(TimeSpan? window = null)
    {
        // Until a read finds blocks, a call looks back over the given window, or 24 h. Later calls
        // ignore the window and look back from the last read that found blocks plus one minute of
        // overlap, e.g. 11 min if it was 10 min ago, so a failed read leaves no gap.
        var w = _lastQuery == DateTime.MinValue ? (window ?? TimeSpan.FromHours(24)) : (DateTime.Now - _lastQuery) + TimeSpan.FromMinutes(1);
        var asked = DateTime.Now;
        var blocks = await RecentBlocksAsync(w);
        if (blocks.Count > 0) _lastQuery = asked;
        var seen = Seen();
        var allowed = new List<string>();
        var needs = new List<CfaBlock>();
        // Paths are grouped case-insensitively, so one exe is handled once per run.
        foreach (var grp in blocks.GroupBy(b => b.App, StringComparer.OrdinalIgnoreCase))
        {
            var exe = grp.Key;
            // Missing files are skipped without being marked seen.
            if (seen.Contains(exe) || !File.Exists(exe)) continue;
            if (SmartFirewall.IsTrustedSigned(exe))
            {
                var r = await new DefenderService().AllowAppThroughRansomwareShieldAsync(exe);
                // A failed allow is not marked seen, so the app is tried again if it is blocked
                // again.
                if (r.Ok) { allowed.Add(exe); seen.Add(exe); }
            }
            else
            {
                needs.Add(grp.OrderByDescending(b => b.When).First());
                seen.Add(exe); // don't re-prompt every run; user can allow from this list
            }
        }
        // Write errors are swallowed, so a later run may handle these apps again.
        Save(seen);
        if (allowed.Count > 0) History.Add("Shield", "Ransomware shield: allowed trusted app(s) " + string.Join(", ", allowed.Select(Path.GetFileName)));
        return new CfaResult(allowed, needs);
    }

    /// <summary>Pretty name for an exe: "Ableton Live 12 Suite (Ableton.exe)" from its version info.</summary>
    public static string FriendlyName(string exe)
    {
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            var name = !string.IsNullOrWhiteSpace(vi.FileDescription) ? vi.FileDescription : vi.ProductName;
            return string.IsNullOrWhiteSpace(name) ? Path.GetFileName(exe) : $"{name} ({Path.GetFileName(exe)})";
        }
        catch { return Path.GetFileName(exe); }
    }

    private static HashSet<string> Seen()
    {
        // A missing, unreadable or null file gives an empty case-insensitive set.
        try { return File.Exists(SeenFile) ? new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(SeenFile)) ?? new List<string>(), StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }
    private static void Save(HashSet<string> s) { try { File.WriteAllText(SeenFile, JsonSerializer.Serialize(s.ToList())); } catch { } }
    private static DateTime _lastQuery = DateTime.MinValue;
}
