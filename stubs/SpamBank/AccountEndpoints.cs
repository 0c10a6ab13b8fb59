// Local stand-in for the Dranoto backend: the account (sign-up, sign-in, this PC and the others,
// shared settings, approvals, remote commands). A plain stand-in for the sign-in service: tokens
// are random, approvals are given by opening the address the server returns, and the licence is
// always unpaid.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SpamBank;

public static class AccountEndpoints
{
    public const int BanAfter = 10;

    static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
    static string NewId(int bytes = 18) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    static string Hash(string password, string salt) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256, 32));
    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static object Info(Account a, Store s) => new
    {
        email = a.Email,
        name = a.Name,
        created = a.Created,
        licence = new { plan = "Free", start = a.Created, expires = 0, total_days = 0, days_left = 0, renews = "" },
        billing = new { plan = "Free", price = "", period = "", payment_method = (string?)null, next_payment = (double?)null },
        has_passkey = false,
        list_key = a.ListKey,
        devices = a.Devices.Values.Select(d => new
        {
            id = d.Id, name = d.Name, main = d.Id == a.MainDevice,
            online = Store.Unix - d.LastSeen < 300, last_seen = d.LastSeen,
            health = d.Health, issues = d.Issues, fix_queued = d.Commands.Any(c => c.Command == "fix"),
        }),
    };

    public static void Map(WebApplication app, Store s)
    {
        // The signed-in session behind the bearer token, with its account.
        (Session, Account)? Who(HttpContext c)
        {
            var h = c.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ") || !s.Sessions.TryGetValue(h[7..], out var sess)) return null;
            lock (s.Gate) return s.Accounts.TryGetValue(sess.Email, out var a) ? (sess, a) : null;
        }
        string Token(string email, string? device = null)
        {
            var t = NewId(30);
            s.Sessions[t] = new Session(email, device);
            return t;
        }
        RouteHandlerBuilder Signed(string method, string path, Func<HttpContext, Session, Account, JsonObject?, IResult> handler) =>
            app.MapMethods("/api/account/" + path, [method], async (HttpContext c) =>
            {
                if (Who(c) is not var (sess, acc)) return Error(401, "Please sign in again.");
                var body = c.Request.HasJsonContentType() ? await c.Request.ReadFromJsonAsync<JsonObject>() : null;
                lock (s.Gate) return handler(c, sess, acc, body);
            });

        app.MapPost("/api/account/signup", (JsonObject b) =>
        {
            var email = ((string?)b["email"] ?? "").Trim();
            var password = (string?)b["password"] ?? "";
            if (!email.Contains('@')) return Error(400, "Enter a valid email address.");
            if (password.Length < 8) return Error(400, "Use at least 8 characters for your password.");
            lock (s.Gate)
            {
                if (s.Accounts.ContainsKey(email)) return Error(409, "An account with this email already exists - sign in instead.");
                var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                s.Accounts[email] = new Account { Email = email, Name = (string?)b["name"] ?? "", Salt = salt, PasswordHash = Hash(password, salt), Created = Store.Unix };
            }
            return Results.Json(new { token = Token(email) });
        });

        app.MapPost("/api/account/login", (HttpContext c, JsonObject b) =>
        {
            var ip = c.Connection.RemoteIpAddress?.ToString() ?? "?";
            if (s.FailedLogins.GetValueOrDefault(ip) >= BanAfter) return Error(429, "Too many wrong passwords - try again later.");
            var email = ((string?)b["email"] ?? "").Trim();
            Account? a;
            lock (s.Gate) s.Accounts.TryGetValue(email, out a);
            if (a == null || Hash((string?)b["password"] ?? "", a.Salt) != a.PasswordHash)
            {
                s.FailedLogins.AddOrUpdate(ip, 1, (_, n) => n + 1);
                return Error(401, "Wrong email or password.");
            }
            return Results.Json(new { token = Token(a.Email) });
        });

        Signed("POST", "logout", (c, sess, a, b) =>
        {
            s.Sessions.TryRemove(c.Request.Headers.Authorization.ToString()[7..], out _);
            return Results.Json(new { ok = true });
        });

        Signed("POST", "device/register", (c, sess, a, b) =>
        {
            var id = (string?)b?["device_id"] ?? "";
            if (id.Length == 0) return Error(400, "device_id is required.");
            if (!a.Devices.TryGetValue(id, out var d)) a.Devices[id] = d = new Device { Id = id };
            d.Name = (string?)b!["name"] ?? d.Name;
            d.Os = (string?)b["os"] ?? "";
            d.Version = (string?)b["version"] ?? "";
            d.LocalKey = (string?)b["local_key"] ?? "";
            d.LastSeen = Store.Unix;
            a.MainDevice ??= id;
            if (a.ListKey.Length == 0) a.ListKey = d.LocalKey;
            s.Sessions[c.Request.Headers.Authorization.ToString()[7..]] = sess with { DeviceId = id };
            return Results.Json(Info(a, s));
        });

        Signed("GET", "me", (c, sess, a, b) =>
        {
            if (sess.DeviceId != null && a.Devices.TryGetValue(sess.DeviceId, out var d)) d.LastSeen = Store.Unix;
            return Results.Json(Info(a, s));
        });

        Signed("POST", "device/main", (c, sess, a, b) =>
        {
            var id = (string?)b?["device_id"] ?? "";
            if (!a.Devices.ContainsKey(id)) return Error(404, "That PC isn't on your account.");
            a.MainDevice = id;
            return Results.Json(new { ok = true });
        });

        Signed("POST", "device/health", (c, sess, a, b) =>
        {
            if (sess.DeviceId == null || !a.Devices.TryGetValue(sess.DeviceId, out var d)) return Error(400, "Register this PC first.");
            d.Health = (int?)b?["score"];
            d.Issues = b?["issues"]?.AsArray().Select(i => (string?)i ?? "").Take(10).ToList() ?? [];
            d.LastSeen = Store.Unix;
            return Results.Json(new { ok = true });
        });

        Signed("POST", "device/command", (c, sess, a, b) =>
        {
            var command = (string?)b?["command"] ?? "";
            if (command is not ("fix" or "wipe" or "lockdown" or "unlock")) return Error(400, "Unknown command.");
            if (!a.Devices.TryGetValue((string?)b!["device_id"] ?? "", out var d)) return Error(404, "That PC isn't on your account.");
            d.Commands.Enqueue((NewId(9), command));
            return Results.Json(new { ok = true });
        });

        Signed("GET", "device/commands", (c, sess, a, b) =>
        {
            if (sess.DeviceId == null || !a.Devices.TryGetValue(sess.DeviceId, out var d)) return Results.Json(new { });
            d.LastSeen = Store.Unix;
            d.Version = c.Request.Query["version"].ToString() is { Length: > 0 } v ? v : d.Version;
            var next = d.Commands.Count > 0 ? d.Commands.Peek() : default;
            var reset = a.Resets.LastOrDefault();
            return Results.Json(new
            {
                command = next.Command,
                id = next.Id,
                reset_request = reset.Id == null ? null : new { id = reset.Id, created = reset.Created, where = reset.Where },
            });
        });

        Signed("POST", "device/commands/ack", (c, sess, a, b) =>
        {
            var id = (string?)b?["id"];
            var state = (string?)b?["state"];
            if (sess.DeviceId != null && a.Devices.TryGetValue(sess.DeviceId, out var d) && d.Commands.Count > 0 && d.Commands.Peek().Id == id
                && (state == "done" || d.Commands.Peek().Command == "wipe"))
                d.Commands.Dequeue();
            return Results.Json(new { ok = true });
        });

        Signed("POST", "settings", (c, sess, a, b) =>
        {
            if (b?["settings"] is not JsonObject settings) return Error(400, "settings are required.");
            if (sess.DeviceId != a.MainDevice) return Error(403, "Only the main PC can publish settings.");
            a.Settings = (JsonObject)settings.DeepClone();
            a.SettingsVersion++;
            a.SettingsFrom = a.Devices.GetValueOrDefault(sess.DeviceId ?? "")?.Name;
            return Results.Json(new { version = a.SettingsVersion });
        });
        Signed("GET", "settings", (c, sess, a, b) => Results.Json(new { version = a.SettingsVersion, from_device = a.SettingsFrom, settings = a.Settings }));
        Signed("POST", "settings/applied", (c, sess, a, b) => Results.Json(new { ok = true }));

        // Approvals: confirm/start returns the page that approves when opened.
        Signed("POST", "confirm/start", (c, sess, a, b) =>
        {
            var action = (string?)b?["action"] ?? "";
            if (action is not ("format" or "endoflife" or "lockdown" or "unlock" or "close")) return Error(400, "Unknown action.");
            var id = NewId();
            s.Approvals[id] = new Approval(a.Email, action, DateTime.UtcNow.AddMinutes(15));
            return Results.Json(new { id, url = $"{Base(c)}/account/approve?id={id}", has_passkey = false });
        });
        Signed("GET", "confirm/status", (c, sess, a, b) =>
        {
            if (!s.Approvals.TryGetValue(c.Request.Query["id"].ToString(), out var ap) || ap.Email != a.Email) return Error(404, "Unknown approval.");
            if (ap.Status == "pending" && DateTime.UtcNow > ap.Expires) ap.Status = "expired";
            var status = ap.Status;
            if (status == "approved") ap.Status = "used";   // an approval counts once
            if (status == "approved" && ap.Action == "close")
            {
                s.Accounts.Remove(a.Email);
                foreach (var t in s.Sessions.Where(kv => kv.Value.Email == a.Email).Select(kv => kv.Key).ToList()) s.Sessions.TryRemove(t, out _);
            }
            return Results.Json(new { status, action = ap.Action });
        });
        app.MapGet("/account/approve", (string id) =>
        {
            if (!s.Approvals.TryGetValue(id, out var ap) || ap.Status != "pending") return Results.Content("<p>This approval link isn't valid any more.</p>", "text/html");
            ap.Status = "approved";
            return Results.Content($"<p>Approved: {ap.Action}. You can close this page.</p>", "text/html");
        });

        // Browser sign-in: the page the app opens takes the email and password.
        app.MapPost("/api/account/app-login/start", (HttpContext c) =>
        {
            var code = NewId();
            s.AppLogins[code] = null;
            return Results.Json(new { code, url = $"{Base(c)}/account/app-login?code={code}" });
        });
        app.MapGet("/api/account/app-login/poll", (string code) =>
            !s.AppLogins.TryGetValue(code, out var token) ? Results.Json(new { status = "expired" })
            : token == null ? Results.Json(new { status = "pending" })
            : Results.Json(new { status = s.AppLogins.TryRemove(code, out _) ? "approved" : "expired", token }));
        app.MapGet("/account/app-login", (string code) => Results.Content(
            $"<form method='post'><input type='hidden' name='code' value='{System.Net.WebUtility.HtmlEncode(code)}'>" +
            "<input name='email' placeholder='Email'><input name='password' type='password' placeholder='Password'><button>Sign in</button></form>", "text/html"));
        app.MapPost("/account/app-login", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            Account? a;
            lock (s.Gate) s.Accounts.TryGetValue(f["email"].ToString().Trim(), out a);
            if (a == null || Hash(f["password"].ToString(), a.Salt) != a.PasswordHash || !s.AppLogins.ContainsKey(f["code"].ToString()))
                return Results.Content("<p>Wrong email or password, or the sign-in link expired.</p>", "text/html");
            s.AppLogins[f["code"].ToString()] = Token(a.Email);
            return Results.Content("<p>Signed in - go back to Dranoto.</p>", "text/html");
        });

        // Password resets asked for on the website show on the account's PCs for approval.
        app.MapGet("/account", (HttpContext c, string? forgot, string? email) =>
        {
            if (forgot == "1" && email != null)
                lock (s.Gate)
                    if (s.Accounts.TryGetValue(email.Trim(), out var a))
                        a.Resets.Add((NewId(9), Store.Unix, c.Connection.RemoteIpAddress?.ToString() ?? "the website"));
            return Results.Content(forgot == "1"
                ? "<form><input type='hidden' name='forgot' value='1'><input name='email' placeholder='Email'><button>Reset my password</button></form><p>Approve the reset in Dranoto on one of your PCs.</p>"
                : "<p>Your Dranoto account: create one or sign in from the Account page in Dranoto.</p>", "text/html");
        });
        Signed("POST", "reset/approve", (c, sess, a, b) =>
        {
            var id = (string?)b?["id"];
            if (a.Resets.RemoveAll(r => r.Id == id) == 0) return Error(404, "That reset request is gone.");
            return Results.Json(new { url = $"{Base(c)}/account?reset={id}" });
        });

        // Install links: a download named Dranoto-Setup-{code}.exe signs the new PC into the account.
        Signed("POST", "install-link", (c, sess, a, b) =>
        {
            var code = NewId(21);
            s.InstallLinks[code] = a.Email;
            return Results.Json(new { code, file = $"Dranoto-Setup-{code}.exe" });
        });
        app.MapPost("/api/account/install-link/redeem", (JsonObject b) =>
            s.InstallLinks.TryRemove((string?)b["code"] ?? "", out var email)
                ? Results.Json(new { token = Token(email) })
                : Error(404, "This download link was already used or has expired."));

        Signed("POST", "web-link", (c, sess, a, b) => Results.Json(new { url = $"{Base(c)}/account?email={Uri.EscapeDataString(a.Email)}" }));
    }
}
