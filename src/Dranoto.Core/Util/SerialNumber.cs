using System.Net.Http.Json;
using Dranoto.Core.Spam;

namespace Dranoto.Core.Util;

/// <summary>
/// This PC's Dranoto serial, assigned by SpamBank when the PC reports and stored in
/// <see cref="AppSettings.Serial"/>.
/// </summary>
public static class SerialNumber
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The stored serial.</summary>
    public static string Current => AppSettings.Load().Serial;

    /// <summary>The footer text: the serial, when there is one, followed by the app version.</summary>
    public static string Display => (string.IsNullOrEmpty(Current) ? "" : Current + " · ")
        + "v" + SelfUpdater.Current.ToString(3);

    /// <summary>
    /// Ask SpamBank for this PC's serial and store it. Returns the stored serial when
    /// SpamBank isn't set up or can't be reached.
    /// </summary>
    public static async Task<string> EnsureAsync()
    {
        var s = AppSettings.Load();
        // Without SpamBank configured, no install id is created and nothing is sent.
        if (!SpamBankClient.Configured) return s.Serial;      // nothing to talk to yet
        if (string.IsNullOrEmpty(s.InstallId))
        {
            // Created once and saved, so every later request from this PC carries the same id.
            s.InstallId = Guid.NewGuid().ToString("N");
            s.Save();
        }
        try
        {
            using var r = await Http.PostAsJsonAsync(
                SpamBankClient.BaseUrl + "/api/serial",
                new { installId = s.InstallId, version = SelfUpdater.Current.ToString(3),
                    host = Environment.MachineName });
            r.EnsureSuccessStatusCode();
            var body = await r.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            var serial = body?.GetValueOrDefault("serial");
            if (!string.IsNullOrEmpty(serial) && serial != s.Serial)
            {
                // Reloads before writing so settings saved elsewhere during the request are not
                // overwritten with the copy loaded before it.
                s = AppSettings.Load();
                s.Serial = serial;
                s.Save();
            }
            return AppSettings.Load().Serial;
        }
        catch (Exception ex)
        {
            Log.Warn($"Serial: {ex.Message}");
            // On any failure the serial loaded at the start is returned unchanged.
            return s.Serial;
        }
    }
}
