using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Dranoto.Core.Util;

/// <summary>
/// Keeps Dranoto itself up to date against the SpamBank site, using its
/// <c>/api/version</c> and <c>/download/Dranoto.exe</c> endpoints. The new build is
/// downloaded and SHA-256 verified, then swapped in while the old file is kept as
/// <c>Dranoto.exe.old</c> (a running executable can be renamed on Windows but not
/// overwritten). The new build is then started as the tray app.
/// </summary>
public static class SelfUpdater
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Ten minutes leaves room for the whole executable on a slow connection.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"Dranoto-Updater/{typeof(SelfUpdater).Assembly.GetName().Version}");
        return c;
    }

    /// <summary>
    /// The directory is created on every access, so callers can write into it straight away.
    /// </summary>
    private static string Staging => Directory.CreateDirectory(Path.Combine(Paths.Data, "update")).FullName;
    private static string StagedExe => Path.Combine(Staging, "Dranoto.new.exe");
    private static string StagedInfo => Path.Combine(Staging, "Dranoto.new.version");

    /// <summary>
    /// A build without a version counts as 0.0, so any published version is newer.
    /// </summary>
    public static Version Current => typeof(SelfUpdater).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Removes the previous build if a restart already happened.</summary>
    public static void CleanupOld()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Deleting fails while the previous process still holds the old file. The error is
            // swallowed, and the delete is tried again on a later start.
            if (exe != null && File.Exists(exe + ".old")) File.Delete(exe + ".old");
        }
        catch { }
    }

    /// <summary>Asks the site for its version. Null when there is no newer build.</summary>
    public static async Task<Release?> CheckAsync()
    {
        var url = AppSettings.Load().SpamBankUrl.TrimEnd('/');
        if (string.IsNullOrEmpty(url)) return null;
        // Network and JSON errors are not caught here; they reach the caller.
        var r = await Http.GetFromJsonAsync<Release>(url + "/api/version");
        // Compare numerically, so 1.2.10 correctly beats 1.2.9.
        return r is { Available: true } && Version.TryParse(r.Version, out var v) && v > Current ? r : null;
    }

    /// <summary>
    /// Downloads and verifies the build into staging. Cancel <paramref name="ct"/> to stop.
    /// Resumable in a sense: an identical file already staged is reused.
    /// </summary>
    public static async Task<bool> DownloadAsync(Release r, CancellationToken ct = default)
    {
        // The version file holds the hash and is written only after verification, so a match means
        // the staged exe already passed the checks.
        if (File.Exists(StagedInfo) && File.ReadAllText(StagedInfo) == r.Sha256 && File.Exists(StagedExe))
            return true;

        var url = AppSettings.Load().SpamBankUrl.TrimEnd('/');
        // The download goes to a .part file, so an interrupted transfer never looks like a staged
        // build.
        var tmp = StagedExe + ".part";

        // ResponseHeadersRead streams the body to disk instead of buffering the whole file in
        // memory.
        using (var resp = await Http.GetAsync(url + "/download/Dranoto.exe", HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(tmp);
            await src.CopyToAsync(dst, ct);
        }

        // Read after the write stream is closed, so the length is final.
        var info = new FileInfo(tmp);
        string hash;
        await using (var fs = File.OpenRead(tmp))
        {
            hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
        }
        // The size and the hash must both match. The size goes in the log because it shows a
        // truncated download at a glance.
        if (info.Length != r.Size || !hash.Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            Log.Warn($"Update {r.Version} failed verification (size {info.Length}/{r.Size})");
            return false;
        }

        // The version file is written only once the verified exe is in place.
        File.Move(tmp, StagedExe, true);
        File.WriteAllText(StagedInfo, r.Sha256);
        Log.Info($"Update {r.Version} downloaded and verified");
        return true;
    }

    /// <summary>The last swap-in problem, in plain language, for the tray notice.</summary>
    public static string? LastError { get; private set; }

    /// <summary>
    /// Swaps the staged build in and starts it. Call only once nothing else is running,
    /// because the two writing to the file at once would not work.
    /// </summary>
    public static bool ApplyAndRestart(string version)
    {
        // Cleared first, so a message from an earlier attempt is never shown for this one.
        LastError = null;
        var exe = Environment.ProcessPath;
        if (exe == null || !File.Exists(StagedExe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            LastError = File.Exists(StagedExe)
                ? "Dranoto couldn't find its own file"
                : "the downloaded update is missing (your antivirus may have removed it)";
            return false;
        }

        try
        {
            // Order matters: clear a stale .old, move the running file aside, then move the new
            // build into its path.
            if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
            File.Move(exe, exe + ".old"); // rename-able even while running
            File.Move(StagedExe, exe);
            // The staged exe is gone, so the version file would point a later DownloadAsync at
            // nothing.
            File.Delete(StagedInfo);

            Util.History.Add("Update", "Dranoto updated to " + version);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--tray --updated")
            {
                UseShellExecute = false
            });
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Applying update failed", ex);
            // The reason the notice shows, instead of a bare yes/no in the log.
            LastError = ex is UnauthorizedAccessException
                ? "Windows blocked replacing Dranoto's file (another security product or folder protection may be stopping it)"
                : ex is IOException ? "Dranoto's file is in use or locked" : ex.Message;
            // A failed move may have left the old file renamed; put it back.
            try
            {
                // The old file is restored only when the path is empty, meaning the rename worked
                // but the new build never landed.
                if (!File.Exists(exe) && File.Exists(exe + ".old")) File.Move(exe + ".old", exe);
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Mirrors the JSON from /api/version; the attributes map its lowercase keys.
    /// </summary>
    public sealed class Release
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
    }
}
