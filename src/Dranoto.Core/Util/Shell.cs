using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dranoto.Core.Util;

/// <summary>Exit code plus captured text, since the console windows are hidden.</summary>
public sealed record ShellResult(int ExitCode, string Output, string Error)
{
    public bool Ok => ExitCode == 0;
}

/// <summary>
/// Runs programs without showing a console window, and captures their output.
/// All PowerShell in this project is launched through <see cref="PowerShellAsync"/>;
/// <see cref="PowerShellJsonAsync{T}"/> turns structured PowerShell output into deserialised objects.
/// </summary>
public static class Shell
{
    /// <summary>Runs a program with its console window hidden and captures its output.</summary>
    public static Task<ShellResult> RunAsync(string file, string args, TimeSpan? timeout = null,
        IProgress<string>? lines = null, CancellationToken ct = default)
    {
        return RunCoreAsync(file, args, timeout, lines, ct, false);
    }

    private static async Task<ShellResult> RunCoreAsync(string file, string args, TimeSpan? timeout,
        IProgress<string>? lines, CancellationToken ct, bool hideChildWindows)
    {
        using var p = new Process
        {
            StartInfo = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            },
            EnableRaisingEvents = true
        };

        var outSb = new StringBuilder();
        var errSb = new StringBuilder();
        p.OutputDataReceived += (_, e) => { if (e.Data == null) return; outSb.AppendLine(e.Data); lines?.Report(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) errSb.AppendLine(e.Data); };

        try { p.Start(); }
        catch (Exception ex) { return new ShellResult(-1, "", ex.Message); }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        using var hiderCts = new CancellationTokenSource();
        if (hideChildWindows) ChildWindowHider.WatchAsync(p.Id, hiderCts.Token);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout != null) cts.CancelAfter(timeout.Value);

        try
        {
            await p.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            return new ShellResult(-2, outSb.ToString(), "Cancelled or timed out");
        }
        p.WaitForExit(); // flush the async readers
        hiderCts.Cancel();

        return new ShellResult(p.ExitCode, outSb.ToString(), CleanError(errSb.ToString()));
    }

    /// <summary>
    /// PowerShell reports errors as CLIXML (<c>#&lt; CLIXML &lt;Objs ...&gt;...</c>) when its output
    /// is redirected; pull out just the human-readable lines.
    /// </summary>
    public static string CleanError(string err)
    {
        if (string.IsNullOrWhiteSpace(err) || !err.Contains("CLIXML")) return err;
        var parts = Regex.Matches(err, @"<S S=""Error"">(.*?)</S>", RegexOptions.Singleline)
            .Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Replace("_x000D__x000A_", "\n").Replace("_x000A_", "\n"));
        var joined = string.Concat(parts);
        return joined.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith("At line") && !l.StartsWith("+"))
               ?? joined.Trim();
    }

    /// <summary>Translates common Windows / Defender error codes into plain language.</summary>
    public static string Explain(string err)
    {
        if (err.Contains("0x800106ba", StringComparison.OrdinalIgnoreCase))
            return "Microsoft Defender's engine isn't running on this PC. This usually happens when another antivirus (such as AVG) is still installed or left pieces behind. Click “Repair antivirus” and Dranoto will fix it.";
        if (err.Contains("0x80070005", StringComparison.OrdinalIgnoreCase) || err.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            return "Windows refused the change. If Tamper Protection is on, change this shield in Windows Security instead.";
        if (err.Contains("0x800704ec", StringComparison.OrdinalIgnoreCase))
            return "Microsoft Defender has been switched off by a group policy (often left behind by another antivirus). Click “Repair antivirus” to fix it.";
        return err.Length > 300 ? err[..300] + "…" : err;
    }

    /// <summary>Runs a PowerShell script. Object output must go through ConvertTo-Json.</summary>
    public static Task<ShellResult> PowerShellAsync(string script, TimeSpan? timeout = null,
        IProgress<string>? lines = null, CancellationToken ct = default)
    {
        var full = "# Dranoto Security - maintenance script\r\n" +
                   "$ProgressPreference='SilentlyContinue';$ErrorActionPreference='Stop';[Console]::OutputEncoding=[Text.Encoding]::UTF8;\r\n" +
                   script;
        return RunScriptAsync(full, timeout ?? TimeSpan.FromMinutes(2), lines, ct);
    }

    private static string ScriptDir => Directory.CreateDirectory(Path.Combine(Paths.Data, "scripts")).FullName;

    /// <summary>
    /// Runs the script as a real file (<c>-File</c>) instead of -Command, so no quoting mistakes
    /// or argument-length limits.
    /// </summary>
    private static async Task<ShellResult> RunScriptAsync(string body, TimeSpan timeout, IProgress<string>? lines, CancellationToken ct)
    {
        // A unique name avoids clashes with concurrent runs.
        var file = Path.Combine(ScriptDir, "q-" + Guid.NewGuid().ToString("N") + ".ps1");
        await File.WriteAllTextAsync(file, body, new UTF8Encoding(true), ct);
        try
        {
            return await RunAsync("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + file + "\"", timeout, lines, ct);
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }

    /// <summary>Runs a script whose output is an object or array and deserialises it.</summary>
    public static async Task<List<T>> PowerShellJsonAsync<T>(string script, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var r = await PowerShellAsync("@(" + script + ") | ConvertTo-Json -Depth 4 -Compress", timeout, ct: ct).ConfigureAwait(false);
        var json = r.Output.Trim();
        if (string.IsNullOrEmpty(json)) return new List<T>();
        var opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };
        try
        {
            // Defensive: even with the @(...) wrap, JSON can still arrive as a bare object
            // when ConvertTo-Json yields one item in some hosts. Accept both shapes.
            if (json.StartsWith('['))
                return JsonSerializer.Deserialize<List<T>>(json, opts) ?? new List<T>();
            var single = JsonSerializer.Deserialize<T>(json, opts);
            return single != null ? new List<T> { single } : new List<T>();
        }
        catch (JsonException ex)
        {
            Log.Warn("JSON parse failed: " + ex.Message);
            return new List<T>();
        }
    }

    /// <summary>Single-quote escape for embedding a value inside a PowerShell single-quoted string.</summary>
    public static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";
}
