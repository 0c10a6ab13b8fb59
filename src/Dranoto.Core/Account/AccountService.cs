using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Account;

/// <summary>
/// The connection to a Dranoto account. Signing in returns a token kept in the user-data
/// folder as account.dat, protected by Windows (DPAPI) for this user.
/// Sensitive actions additionally need approval with the account password + passkey.
/// </summary>
public static class AccountService
{
    /// <summary>
    /// One shared client serves every call. Its 20-second timeout surfaces as
    /// TaskCanceledException, which Call retries at most twice.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>This computer's stable device id (a hash of the Windows MachineGuid — no personal data).</summary>
    public static string DeviceId { get; } = MakeDeviceId();

    /// <summary>Fired whenever the signed-in state or the account changes.</summary>
    public static event Action? Changed;

    /// <summary>Whether to remember a persistent sign-in. Defaults to "stay signed in".</summary>
    private static bool _keepNext = true;

    public static AccountInfo? Current { get; private set; }

    private static string TokenFile => Path.Combine(Paths.UserData, "account.dat");
    private static string StateFile => Path.Combine(Paths.UserData, "account-state.json");

    private static string MakeDeviceId()
    {
        string seed;
        // Falls back to the machine name when the MachineGuid value is missing or the key can't be
        // read, so the id then changes with a rename.
        try { seed = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string ?? Environment.MachineName; }
        catch { seed = Environment.MachineName; }
        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("dranoto-device|" + seed)));
        // SHA-256 gives 44 Base64 characters. The first 22 are kept and made URL-safe, so the id
        // is always 25 characters: "PC-" plus 22.
        return "PC-" + hash[..22].Replace('+', '-').Replace('/', '_');
    }

    // ---- token, locked to this PC with DPAPI (user-scope protection, not machine) ----
    private static string? _sessionOnlyToken;

    private static string? Token
    {
        get
        {
            // A memory-only token wins over account.dat.
            if (_sessionOnlyToken != null) return _sessionOnlyToken;
            try
            {
                if (!File.Exists(TokenFile)) return null;
                // An unreadable file, or one protected for another Windows user, yields null,
                // which reads as signed out.
                var plain = Dpapi(File.ReadAllBytes(TokenFile), protect: false);
                return plain == null ? null : Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }
        set
        {
            try
            {
                // Any earlier memory-only token is dropped first, so every assignment replaces it.
                _sessionOnlyToken = null;
                if (value != null && !_keepNext)
                {
                    // "Don't keep me signed in": hold the token in memory only.
                    _sessionOnlyToken = value;
                    if (File.Exists(TokenFile)) File.Delete(TokenFile);
                    _keepNext = true; // one-shot; reverts to the default
                    return;
                }
                if (value == null) { if (File.Exists(TokenFile)) File.Delete(TokenFile); return; }
                // Any failure here, including this throw, is only logged, and no new token is kept
                // on disk.
                File.WriteAllBytes(TokenFile, Dpapi(Encoding.UTF8.GetBytes(value), protect: true) ?? throw new InvalidOperationException("Couldn't protect the sign-in token."));
            }
            catch (Exception ex) { Log.Warn("Account token: " + ex.Message); }
        }
    }

    /// <summary>
    /// Every check decrypts account.dat again unless a memory-only token is held.
    /// </summary>
    public static bool SignedIn => Token != null;

    private struct BLOB { public int cb; public IntPtr pb; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref BLOB i, string d, IntPtr e, IntPtr r, IntPtr p, int f, ref BLOB o);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref BLOB i, IntPtr d, IntPtr e, IntPtr r, IntPtr p, int f, ref BLOB o);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr p);

    /// <summary>
    /// Round-trips bytes through DPAPI and returns null when the call fails. Without the
    /// local-machine flag, the blob opens only for the same Windows user.
    /// </summary>
    private static byte[]? Dpapi(byte[] data, bool protect)
    {
        var inB = new BLOB { cb = data.Length, pb = Marshal.AllocHGlobal(data.Length) };
        Marshal.Copy(data, 0, inB.pb, data.Length);
        var outB = new BLOB();
        try
        {
            bool ok = protect
                ? CryptProtectData(ref inB, "Dranoto", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1 /*UI_FORBIDDEN*/, ref outB)
                : CryptUnprotectData(ref inB, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, ref outB);
            if (!ok) return null;
            var result = new byte[outB.cb];
            Marshal.Copy(outB.pb, result, 0, outB.cb);
            return result;
        }
        finally
        {
            // The input came from AllocHGlobal. The output is allocated by DPAPI and must be
            // released through LocalFree.
            Marshal.FreeHGlobal(inB.pb);
            if (outB.pb != IntPtr.Zero) LocalFree(outB.pb);
        }
    }

    /// <summary>
    /// Persisted in account-state.json. AppliedSettings is the last settings version applied or
    /// published on this PC.
    /// </summary>
    private sealed class State
    {
        public string? RememberEmail { get; set; }
        public string? Email { get; set; }
        public int AppliedSettings { get; set; }
        public DateTime LastSync { get; set; }
    }

    private static State LoadState()
    {
        // A missing, unreadable or "null" file all yield a fresh State.
        try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new State() : new State(); }
        catch { return new State(); }
    }

    private static void SaveState(State s)
    {
        // Write failures are dropped, so the next LoadState sees the older values.
        try { File.WriteAllText(StateFile, JsonSerializer.Serialize(s)); } catch { /* ignore */ }
    }

    // ---------------- HTTP ----------------

    private static async Task<T?> Call<T>(HttpMethod m, string path, object? body = null, bool auth = true)
    {
        // The server occasionally restarts (502/503/504) or the connection drops,
        // so retry a few times after a pause.
        int attempt = 0;
        while (true)
        {
            // Built inside the loop because an HttpRequestMessage can be sent only once, so each
            // retry needs a fresh one.
            using var req = new HttpRequestMessage(m, SpamBankClient.BaseUrl + "/api/account/" + path);
            req.Headers.Add("User-Agent", "Dranoto/" + SelfUpdater.Current.ToString(3));
            // The token is re-read on every attempt, so a sign-out between retries sends the
            // request without it.
            if (auth && Token is { } t) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
            if (body != null) req.Content = JsonContent.Create(body);
            HttpResponseMessage res;
            // One attempt counter serves all three retry kinds. Network errors retry after pauses
            // of 1.5, 3, 4.5 and 6 s. A timeout retries only while fewer than two retries of any
            // kind have been used.
            try { res = await Http.SendAsync(req); }
            catch (HttpRequestException) when (attempt++ < 4) { await Task.Delay(1500 * attempt); continue; }
            catch (TaskCanceledException) when (attempt++ < 2) { await Task.Delay(1500); continue; }
            // Short-circuit && increments attempt only for these statuses. The reply is disposed
            // before looping because a new request is built.
            if ((int)res.StatusCode is 502 or 503 or 504 && attempt++ < 4) { res.Dispose(); await Task.Delay(1500 * attempt); continue; }
            using (res)
            {
                var responseBody = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                string msg;
                // The server's JSON "error" text is preferred. An unparsable body or a missing
                // field falls back to the reason phrase, then to "Error".
                try { msg = JsonDocument.Parse(responseBody).RootElement.GetProperty("error").GetString() ?? res.ReasonPhrase ?? "Error"; }
                catch { msg = res.ReasonPhrase ?? "Error"; }
                // Only an auth failure on one of these signed-in endpoints drops the token.
                if (res.StatusCode == HttpStatusCode.Unauthorized && auth
                    && path.Split('?')[0] is "me" or "device/commands" or "settings")
                {
                    // Going through the setter also deletes account.dat.
                    Token = null;
                    Current = null;
                    Changed?.Invoke();
                }
                // Every non-success reply ends as an InvalidOperationException carrying that
                // message.
                throw new InvalidOperationException(msg);
            }
            return JsonSerializer.Deserialize<T>(responseBody);
            }
        }
    }

    // ---------------- sign in ----------------

    public static void OpenBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Open browser: " + ex.Message); }
    }

    public static async Task<AccountInfo> SignInWithBrowserAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var st = await Call<StartReply>(HttpMethod.Post, "app-login/start", new { }, auth: false);
        OpenBrowser(st!.Url);
        progress?.Report("Finish signing in in your browser (your passkey is offered automatically)…");
        // Polls every 2 s for up to 10 minutes, and statuses other than approved or expired keep
        // waiting. Cancelling ct ends the wait with TaskCanceledException.
        var until = DateTime.Now.AddMinutes(10);
        while (DateTime.Now < until)
        {
            await Task.Delay(2000, ct);
            var poll = await Call<PollReply>(HttpMethod.Get, "app-login/poll?code=" + Uri.EscapeDataString(st.Code), null, auth: false);
            if (poll!.Status == "approved" && poll.Token != null)
            {
                Token = poll.Token;
                return await RegisterAsync();
            }
            if (poll.Status == "expired") throw new InvalidOperationException("The sign-in link expired - try again.");
        }
        throw new TimeoutException("Sign-in timed out - try again.");
    }

    /// <summary>The email used last time (for the login form), or empty on the first sign-in.</summary>
    public static string RememberedEmail => LoadState().RememberEmail ?? "";

    public static async Task<AccountInfo> SignInAsync(string email, string password, bool keepSignedIn = true, bool rememberEmail = true)
    {
        // The email choice is saved before the login call, so it sticks even when the password is
        // wrong.
        var st = LoadState();
        st.RememberEmail = rememberEmail ? email : null;
        SaveState(st);
        var tok = await Call<TokenReply>(HttpMethod.Post, "login",
            new { email, password, client = "app", keep = keepSignedIn }, auth: false);
        // Must be set before Token is assigned, because the setter reads it and then resets it, and
        // after the call, so a failed sign-in leaves the default.
        _keepNext = keepSignedIn;
        Token = tok!.Token;
        return await RegisterAsync();
    }

    public static async Task<AccountInfo> SignUpAsync(string name, string email, string password)
    {
        var tok = await Call<TokenReply>(HttpMethod.Post, "signup", new { name, email, password }, auth: false);
        Token = tok!.Token;
        return await RegisterAsync();
    }

    public static void OpenSignUpPage() => OpenBrowser(SpamBankClient.BaseUrl + "/account");

    // ---------------- account + devices ----------------

    public static async Task SignOutAsync()
    {
        // A failed server logout is ignored, so the local sign-out always happens.
        try { await Call<JsonObject>(HttpMethod.Post, "logout", new { }); } catch { /* ignore */ }
        Token = null;
        Current = null;
        // Also clears the remembered email and the last applied settings version.
        SaveState(new State());
        History.Add("Account", "Signed out of the Dranoto account");
        Changed?.Invoke();
    }

    private static async Task<AccountInfo> RegisterAsync()
    {
        var info = await Call<AccountInfo>(HttpMethod.Post, "device/register", new
        {
            device_id = DeviceId,
            name = Environment.MachineName,
            os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            version = SelfUpdater.Current.ToString(3),
            local_key = SpamBankClient.UserKey
        })!;
        // Adopt the list key the account hands back when it differs from this PC's key.
        if (!string.IsNullOrEmpty(info.ListKey) && info.ListKey != SpamBankClient.UserKey)
        {
            var merged = AppSettings.Load();
            merged.UserKey = info.ListKey;
            merged.Save();
        }
        var st = LoadState();
        st.Email = info.Email;
        SaveState(st);
        Current = info;
        History.Add("Account", $"Signed in as {info.Email}" + (info.ThisPcIsMain ? " (main PC)" : ""));
        Changed?.Invoke();
        return info;
    }

    public static async Task<AccountInfo?> RefreshAsync()
    {
        // Clears Current without a network call when no token is held.
        if (!SignedIn) { Current = null; return null; }
        Current = await Call<AccountInfo>(HttpMethod.Get, "me");
        // Keep THIS machine registered if the account no longer lists it.
        if (Current!.ThisPc == null) Current = await RegisterAsync();
        // Changed also fires inside RegisterAsync, so after a re-registration listeners see it
        // twice.
        Changed?.Invoke();
        return Current;
    }

    public static async Task MakeThisMainAsync()
    {
        await Call<JsonObject>(HttpMethod.Post, "device/main", new { device_id = DeviceId });
        History.Add("Account", "This PC is now the main PC");
        await RefreshAsync();
    }

    /// <summary>Settings of this PC to publish from the main PC — every setting except
    /// device-specific ones (install state, scan history, keys…).</summary>
    public static JsonObject ExportSettings()
    {
        var node = (JsonObject)JsonSerializer.SerializeToNode(AppSettings.Load())!;
        foreach (var p in typeof(AppSettings).GetProperties())
        {
            // Removal goes by CLR property name, so this relies on AppSettings serialising under
            // those same names. All timestamps are treated as device-specific.
            if (p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?) || DeviceOnly.IsMatch(p.Name))
                node.Remove(p.Name);
        }
        return node;
    }

    /// <summary>
    /// Unanchored, so any property whose name contains one of these words counts as device-only,
    /// both on export and on pull.
    /// </summary>
    private static readonly Regex DeviceOnly = new(
        "(Applied|Done|Installed|InstallId|UserKey|Registered|Baseline|Synced|Snoozed|Checked|RepairAfterRestart|ThreatVaultBlocked|LastWeekly|Serial)",
        RegexOptions.Compiled);

    /// <summary>Main-PC action: publish this PC's settings — every other PC copies them in
    /// (Sync settings). Returns how many other PCs will.</summary>
    public static async Task<int> CopySettingsToOtherPcsAsync()
    {
        var r = await Call<JsonObject>(HttpMethod.Post, "settings", new { settings = ExportSettings() });
        // A reply without "version" counts as 0.
        int version = r?["version"]?.GetValue<int>() ?? 0;
        var st = LoadState();
        // Recording the published version keeps this PC from applying its own settings as new if
        // it later stops being the main PC.
        st.AppliedSettings = version;
        SaveState(st);
        // Counted from the cached Current, which may be stale, and 0 when no account is loaded.
        int others = Current?.Devices.Count(d => !d.IsThisPc) ?? 0;
        History.Add("Account", $"Settings published from the main PC (version {version}) - {others} other PC(s) will copy them");
        return others;
    }

    private static int _lastHealth = -1;

    /// <summary>Reports this PC's health score to the account. Reports only when the score
    /// changed or 30 minutes have passed.</summary>
    public static async Task ReportHealthAsync(int score, IEnumerable<string> issues)
    {
        if (!SignedIn) return;
        // _lastHealthAt starts at DateTime.MinValue, so the first call always sends. Only a
        // successful send updates both fields, so a failed report is retried on the next call.
        if (score == _lastHealth && DateTime.Now - _lastHealthAt < TimeSpan.FromMinutes(30)) return;
        try
        {
            // At most 10 issues are sent.
            await Call<JsonObject>(HttpMethod.Post, "device/health", new { score, issues = issues.Take(10).ToList() });
            _lastHealth = score;
            _lastHealthAt = DateTime.Now;
        }
        catch (Exception ex) { Log.Warn("Health report: " + ex.Message); }
    }
    private static DateTime _lastHealthAt;

    /// <summary>Main PC: ask another PC to run the repair itself.</summary>
    public static Task QueueFixAsync(string deviceId) =>
        Call<JsonObject>(HttpMethod.Post, "device/command", new { command = "fix", device_id = deviceId });

    // ---------------- security actions: password + passkey approval ----------------

    /// <summary>Ask the web for a one-time approval, open the page, and wait for the user to
    /// approve with their password + passkey. Returns true only when that happens in time.</summary>
    public static async Task<bool> RequireApprovalAsync(string action, IProgress<string>? progress, CancellationToken ct)
    {
        if (!SignedIn) throw new InvalidOperationException("Sign in to your Dranoto account first - this needs your password and passkey.");
        var st = await Call<StartReply>(HttpMethod.Post, "confirm/start", new { action });
        OpenBrowser(st!.Url);
        progress?.Report(st.HasPasskey
            ? "Approve in your browser with your password and passkey…"
            : "Add a passkey and approve in your browser…");
        // Polls every 2.5 s for up to 15 minutes. An HTTP error ends the wait with an exception,
        // not false.
        var until = DateTime.Now.AddMinutes(15);
        while (DateTime.Now < until)
        {
            await Task.Delay(2500, ct);
            var s = await Call<PollReply>(HttpMethod.Get, "confirm/status?id=" + Uri.EscapeDataString(st.Id));
            if (s!.Status == "approved") { History.Add("Account", "Approved with password + passkey: " + action); return true; }
            if (s.Status is "denied" or "expired" or "used") return false;
        }
        return false;
    }

    // ---------------- remote commands (from the web to this PC) ----------------

    public static ResetRequest? PendingReset { get; private set; }

    /// <summary>Gets the next pending command for this PC.</summary>
    public static async Task<(string? Command, string? Id)> PendingCommandAsync()
    {
        if (!SignedIn) return (null, null);
        // the version goes along on every poll
        var r = await Call<CmdReply>(HttpMethod.Get, "device/commands?version=" + SelfUpdater.Current.ToString(3));
        // Overwritten on every poll, so a reply without reset_request clears it.
        PendingReset = r?.Reset;
        return (r?.Command, r?.Id);
    }

    private sealed class CmdReply
    {
        [JsonPropertyName("command")] public string? Command { get; set; }
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("reset_request")] public ResetRequest? Reset { get; set; }
    }

    public sealed class ResetRequest
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("created")] public double Created { get; set; }
        [JsonPropertyName("where")] public string? Where { get; set; }
    }

    /// <summary>Marks the reset request approved, then opens the page the server returns
    /// for the next step.</summary>
    public static async Task ApproveResetAsync(string id)
    {
        var r = await Call<UrlReply>(HttpMethod.Post, "reset/approve", new { id });
        // Cleared only after the server accepted the approval, since Call throws otherwise.
        PendingReset = null;
        if (r?.Url is string url) OpenBrowser(url);
    }

    public static Task AckAsync(string id, string state) =>
        Call<JsonObject>(HttpMethod.Post, "device/commands/ack", new { id, state });

    // ---------------- install link: the EXE name carries a one-time code ----------------

    private static string PendingLinkFile => Path.Combine(Paths.UserData, "pending-link.txt");

    /// <summary>Remembers the one-time code carried in the installer's file name.</summary>
    public static void CaptureLinkFromFileName(string exePath)
    {
        try
        {
            var name = Path.GetFileName(exePath ?? "");
            // Accepts 20–40 code characters in any letter case, plus an optional " (1)"-style
            // suffix added when the same file is downloaded again.
            var m = Regex.Match(name, @"^Dranoto-Setup-([A-Za-z0-9_-]{20,40})(?:\s*\(\d+\))?\.exe$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                Directory.CreateDirectory(Paths.UserData);
                // Overwrites any earlier pending code.
                File.WriteAllText(PendingLinkFile, m.Groups[1].Value);
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>Sign the fresh install into the account behind its download link, and carry
    /// that account's saved settings over to this PC. Returns (ok, fromDevice, error).</summary>
    public static async Task<(bool Ok, string? From, string? Error)> RedeemPendingLinkAsync()
    {
        if (!File.Exists(PendingLinkFile)) return (false, null, null);
        var code = File.ReadAllText(PendingLinkFile).Trim();
        // Deleted before redeeming, so a code is tried once even if the call fails.
        try { File.Delete(PendingLinkFile); } catch { /* ignore */ }
        if (SignedIn) return (false, null, null); // already signed in — nothing to redeem
        try
        {
            // A link sign-in always stays signed in.
            _keepNext = true;
            var tok = await Call<TokenReply>(HttpMethod.Post, "install-link/redeem", new { code }, auth: false);
            Token = tok!.Token;
            await RegisterAsync();
            string? from = null;
            // A settings failure doesn't fail the redeem; From is then null.
            try { from = await PullSettingsAsync(); } catch { /* ignore */ }
            return (true, from, null);
        }
        catch (Exception ex) { return (false, null, ex.Message); }
    }

    /// <summary>Opens the one-time passkey-add page.</summary>
    public static async Task OpenAddPasskeyAsync()
    {
        var r = await Call<UrlReply>(HttpMethod.Post, "web-link", new { });
        if (r?.Url is string url) OpenBrowser(url);
    }

    /// <summary>
    /// The account's shared settings (everything a main PC published): applied once per new
    /// version. Returns which PC they came from when something was applied, else null.
    /// </summary>
    public static async Task<string?> PullSettingsAsync()
    {
        // The main PC is the settings source, so it never pulls.
        if (!SignedIn || Current?.ThisPcIsMain == true) return null;
        var r = await Call<SettingsReply>(HttpMethod.Get, "settings");
        var st = LoadState();
        // Applies only a version newer than the last one applied or published here.
        if (r!.Version <= st.AppliedSettings || r.Settings == null) return null;
        var node = (JsonObject)JsonSerializer.SerializeToNode(AppSettings.Load())!;
        foreach (var (key, val) in r.Settings)
            if (!DeviceOnly.IsMatch(key) && node.ContainsKey(key)) node[key] = val?.DeepClone();
        var merged = JsonSerializer.Deserialize<AppSettings>(node);
        merged?.Save();
        st.AppliedSettings = r.Version;
        SaveState(st);
        // An ack failure is ignored. The version is already recorded locally, so it won't be
        // applied again.
        try { await Call<JsonObject>(HttpMethod.Post, "settings/applied", new { version = r.Version }); } catch { /* ignore */ }
        History.Add("Account", "Copied settings from the main PC (" + r.From + ")");
        // Falls back to a generic label when the server names no device.
        return r.From ?? "the main PC";
    }

    private sealed class SettingsReply
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("from_device")] public string? From { get; set; }
        [JsonPropertyName("settings")] public JsonObject? Settings { get; set; }
    }

    private sealed class TokenReply
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
    }

    private sealed class UrlReply
    {
        [JsonPropertyName("url")] public string? Url { get; set; }
    }

    private sealed class StartReply
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("has_passkey")] public bool HasPasskey { get; set; }
    }

    private sealed class PollReply
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("action")] public string? Action { get; set; }
    }
}
