using Dranoto.Core.Util;
using System.IO;

namespace Dranoto.Core.Privacy;

/// <summary>
/// Cloudflare WARP — Cloudflare's free VPN / privacy client. In WARP+DoH mode
/// it tunnels both traffic and DNS through Cloudflare.
///
/// WARP needs the client, so it's <b>installed on demand</b> when you turn it
/// on, through winget or Cloudflare's own installer. Cloudflare publishes their
/// terms at <see cref="TermsUrl"/>.
/// WARP is controlled through its own CLI (<c>warp-cli</c>) once installed.
/// </summary>
public static class CloudflareWarp
{
    private const string MsiUrl = "https://1111-releases.cloudflareclient.com/win/latest";
    public const string TermsUrl = "https://www.cloudflare.com/application/terms/";

    /// <summary>
    /// Full path of warp-cli.exe under Program Files, or null when the file isn't there. The path
    /// is rebuilt and checked on every read, so an install that just finished shows up at once.
    /// </summary>
    public static string? Cli
    {
        get
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"Cloudflare\Cloudflare WARP\warp-cli.exe");
            return File.Exists(p) ? p : null;
        }
    }

    /// <summary>
    /// Reads Cli each time, which the wait loop after install depends on.
    /// </summary>
    public static bool Installed => Cli != null;

    public sealed record WarpStatus(bool Installed, bool Connected, string Text);

    public static async Task<WarpStatus> StatusAsync()
    {
        var cli = Cli;
        if (cli == null) return new WarpStatus(false, false, "Not installed");
        var r = await Shell.RunAsync(cli, "--accept-tos status", TimeSpan.FromSeconds(15));
        var text = r.Output;
        // With case ignored, "Disconnected" contains "connected", so the second check keeps a
        // disconnected client from reading as connected.
        bool connected = text.Contains("Connected", StringComparison.OrdinalIgnoreCase)
                         && !text.Contains("Disconnected", StringComparison.OrdinalIgnoreCase);
        // Checked in this order. Any other output, including empty output from a failed call,
        // shows as "Disconnected".
        var label = connected ? "Connected"
                  : text.Contains("Connecting", StringComparison.OrdinalIgnoreCase) ? "Connecting…"
                  : text.Contains("Registration Missing", StringComparison.OrdinalIgnoreCase) ? "Not set up"
                  : "Disconnected";
        return new WarpStatus(true, connected, label);
    }

    /// <summary>
    /// Downloads and silently installs the WARP client if it isn't there.
    /// Progress flows back through <paramref name="progress"/>. Tries winget
    /// first; falls back to Cloudflare's MSI directly.
    /// </summary>
    public static async Task<bool> InstallAsync(IProgress<string>? progress = null)
    {
        if (Installed) return true;
        progress?.Report("Installing Cloudflare WARP…");
        // Success is judged only by whether warp-cli.exe exists afterwards.
        await Shell.RunAsync("winget",
            "install --id Cloudflare.Warp -e --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
            TimeSpan.FromMinutes(8));

        if (!Installed)
        {
            // winget not present or failed — pull the MSI straight from Cloudflare.
            progress?.Report("Downloading Cloudflare WARP…");
            // The file name is fixed, so File.Create overwrites any MSI left from an earlier run.
            var msi = Path.Combine(Path.GetTempPath(), "Cloudflare_WARP.msi");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                await using var src = await http.GetStreamAsync(MsiUrl);
                await using var dst = File.Create(msi);
                await src.CopyToAsync(dst);
            }
            progress?.Report("Installing Cloudflare WARP…");
            await Shell.RunAsync("msiexec.exe", $"/i \"{msi}\" /qn /norestart", TimeSpan.FromMinutes(8));
            // A failed delete is ignored. The outcome is decided by the poll below.
            try { File.Delete(msi); } catch { /* ignore */ }
        }

        // The CLI may appear after the installer returns. This waits up to 30 × 2 s = 60 s for it.
        for (int i = 0; i < 30 && !Installed; i++) await Task.Delay(2000);
        History.Add("VPN", Installed ? "Cloudflare WARP installed" : "Cloudflare WARP install failed");
        return Installed;
    }

    /// <summary>
    /// Installs WARP if needed, registers a (free) account if needed, sets DNS
    /// to WARP + private DoH, and connects.
    /// </summary>
    public static async Task<WarpStatus> ConnectAsync(IProgress<string>? progress = null)
    {
        if (!await InstallAsync(progress))
            throw new InvalidOperationException("Cloudflare WARP couldn't be installed. Check your internet connection and try again.");
        // Safe to assert non-null because InstallAsync returned true only once Cli was found.
        var cli = Cli!;

        progress?.Report("Setting up your free WARP account…");
        // First run needs a one-time account registration.
        var st = await Shell.RunAsync(cli, "--accept-tos status", TimeSpan.FromSeconds(15));
        // && binds tighter than ||. Either "Registration Missing", or "registration" without a
        // case-sensitive "Connected", triggers registration.
        if (st.Output.Contains("Registration Missing", StringComparison.OrdinalIgnoreCase)
            || st.Output.Contains("registration", StringComparison.OrdinalIgnoreCase) && !st.Output.Contains("Connected"))
        {
            var reg = await Shell.RunAsync(cli, "--accept-tos registration new", TimeSpan.FromSeconds(60));
            // If "registration new" fails, the older "register" command is tried. Its result isn't
            // checked, and setup continues either way.
            if (!reg.Ok)
                await Shell.RunAsync(cli, "--accept-tos register", TimeSpan.FromSeconds(60)); // older builds
        }

        // WARP + private DoH for both traffic and DNS.
        await Shell.RunAsync(cli, "--accept-tos mode warp+doh", TimeSpan.FromSeconds(20));

        progress?.Report("Connecting…");
        await Shell.RunAsync(cli, "--accept-tos connect", TimeSpan.FromSeconds(30));

        // Wait (briefly) for the tunnel to confirm.
        WarpStatus s = new(true, false, "Connecting…");
        // Up to 15 polls 1.5 s apart, about 22 s plus each status call. The last status is
        // returned even if it never connected.
        for (int i = 0; i < 15; i++)
        {
            s = await StatusAsync();
            if (s.Connected) break;
            await Task.Delay(1500);
        }
        History.Add("VPN", s.Connected ? "Cloudflare WARP connected" : $"Cloudflare WARP: {s.Text}");
        return s;
    }

    public static async Task DisconnectAsync()
    {
        var cli = Cli;
        // The history entry is written even when the CLI is absent and nothing ran.
        if (cli != null) await Shell.RunAsync(cli, "--accept-tos disconnect", TimeSpan.FromSeconds(20));
        History.Add("VPN", "Cloudflare WARP disconnected");
    }
}
