// Local stand-in for the Dranoto backend (the server at AppSettings.SpamBankUrl): Spam Quarantine,
// breach checks, Threat Vault, statistics, error reports, serials, self-test lists and updates, all
// kept in memory or read from its data folder. Start: dotnet run --project stubs/SpamBank --urls http://127.0.0.1:5080
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SpamBank;

public static class SpamBankServer
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The server with every endpoint mapped; its data folder is SPAMBANK_DATA, else ./data.</summary>
    public static WebApplication Create(string[] args, string? dataFolder = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var store = new Store(dataFolder ?? Environment.GetEnvironmentVariable("SPAMBANK_DATA") ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        MapSpam(app, store);
        MapService(app, store);
        AccountEndpoints.Map(app, store);
        return app;
    }

    static string Reporter(HttpContext c) => c.Connection.RemoteIpAddress?.ToString() ?? "?";
    static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
    static string Norm(string v) => v.Trim().ToLowerInvariant().Replace(" ", "");
    /// <summary>Norm, with a local number (one leading 0) in the international form of the country <paramref name="cc"/>.</summary>
    static string Norm(string v, string? cc)
    {
        var n = Norm(v);
        var c = Countries.FirstOrDefault(x => x.Code.Equals(cc ?? "", StringComparison.OrdinalIgnoreCase));
        return c.Code != null && n.StartsWith('0') && !n.StartsWith("00") ? "+" + c.Calling + n[1..] : n;
    }

    /// <summary>spam: widely reported by 3+ people; likely_spam: 2+ reports; suspicious: one.</summary>
    static string Verdict(List<SpamReport> r) =>
        r.Select(x => x.Reporter).Distinct().Count() >= 3 ? "spam" : r.Count >= 2 ? "likely_spam" : r.Count == 1 ? "suspicious" : "unknown";

    static List<string> Community(Store s)
    {
        lock (s.Gate) return s.Reports.Where(kv => Verdict(kv.Value) == "spam").Select(kv => kv.Key).ToList();
    }

    static List<string> BreachedDomains(Store s) =>
        s.Json("breaches.json")?.AsArray().Select(b => (string?)b?["domain"]).OfType<string>().Where(d => d.Length > 0).Distinct().ToList() ?? [];

    // Report categories for /api/categories; reports are filed under these names.
    static readonly string[] PhoneCategories = ["Scam", "Robocall", "Telemarketing", "Phishing", "Silent call", "Debt / claims", "Other"];
    static readonly string[] EmailCategories = ["Phishing", "Scam", "Marketing spam", "Malware", "Extortion", "Other"];

    // Country table for /api/locale and local numbers: code, flag, name, calling code, example number, advice.
    static readonly (string Code, string Flag, string Name, string Calling, string Example, string[] Advice)[] Countries =
    [
        ("GB", "🇬🇧", "United Kingdom", "44", "07700 900123", ["Forward scam texts to 7726.", "Report scam calls to Action Fraud."]),
        ("IE", "🇮🇪", "Ireland", "353", "085 123 4567", ["Report scams to the Gardaí."]),
        ("US", "🇺🇸", "United States", "1", "(201) 555-0123", ["Forward scam texts to 7726 (SPAM).", "Report fraud at reportfraud.ftc.gov."]),
        ("CA", "🇨🇦", "Canada", "1", "(506) 234-5678", ["Report fraud to the Canadian Anti-Fraud Centre."]),
        ("AU", "🇦🇺", "Australia", "61", "0412 345 678", ["Report scams to Scamwatch."]),
        ("DE", "🇩🇪", "Germany", "49", "01512 3456789", ["Report nuisance calls to the Bundesnetzagentur."]),
        ("FR", "🇫🇷", "France", "33", "06 12 34 56 78", ["Forward scam texts to 33700."]),
        ("NL", "🇳🇱", "Netherlands", "31", "06 12345678", ["Report fraud to the Fraudehelpdesk."]),
    ];

    static void MapSpam(WebApplication app, Store s)
    {
        app.MapGet("/api/lookup", (string q, string? cc) =>
        {
            var v = Norm(q, cc);
            if (v.Length == 0) return Error(400, "Enter a phone number or email address.");
            List<SpamReport> r;
            int? domainReports = null;
            lock (s.Gate)
            {
                r = s.Reports.TryGetValue(v, out var list) ? list.ToList() : [];
                if (v.Contains('@'))
                {
                    var domain = v.Split('@')[^1];
                    domainReports = s.Reports.Where(kv => kv.Key.EndsWith("@" + domain)).Sum(kv => kv.Value.Count);
                }
            }
            var verdict = Verdict(r);
            return Results.Json(new
            {
                kind = v.Contains('@') ? "email" : "phone",
                value = v,
                display = q.Trim(),
                verdict,
                status = r.Count == 0 ? "clear" : verdict == "spam" ? "confirmed" : "reported",
                reports = r.Count,
                reporters = r.Select(x => x.Reporter).Distinct().Count(),
                comments = r.Where(x => x.Comment.Length > 0).Select(x => new { category = x.Category, comment = x.Comment, date = x.When.ToString("yyyy-MM-dd") }),
                categories = r.GroupBy(x => x.Category).Select(g => new { category = g.Key, count = g.Count() }),
                last_reported = r.Count == 0 ? null : r.Max(x => x.When).ToString("yyyy-MM-dd"),
                domain_reports = domainReports,
                note = r.Count == 0 ? "Nobody has reported this yet." : null,
            });
        });

        app.MapGet("/api/locale", (string? hint, string? cc, string? list) =>
        {
            var c = Countries.FirstOrDefault(x => x.Code.Equals(cc ?? "", StringComparison.OrdinalIgnoreCase));
            if (c.Code == null) c = Countries.FirstOrDefault(x => x.Code.Equals(hint ?? "", StringComparison.OrdinalIgnoreCase));
            int local = 0;
            if (c.Code != null) lock (s.Gate) local = s.Reports.Keys.Count(k => k.StartsWith("+" + c.Calling));
            return Results.Json(new
            {
                country = c.Code,
                name = c.Name ?? "",
                example = c.Example ?? "",
                advice = c.Advice ?? [],
                calling_code = c.Calling,
                local_numbers = local,
                countries = list == "1" ? Countries.Select(x => new object[] { x.Code, x.Flag, x.Name, x.Calling }) : null,
            });
        });

        app.MapGet("/api/categories", () => Results.Json(new { threshold = 3, phone = PhoneCategories, email = EmailCategories }));

        app.MapPost("/api/report", (HttpContext ctx, ReportBody b) =>
        {
            var v = Norm(b.value ?? "", b.country);
            if (v.Length == 0) return Error(400, "Nothing to report.");
            int n;
            lock (s.Gate)
            {
                if (!s.Reports.TryGetValue(v, out var list)) s.Reports[v] = list = [];
                list.Add(new SpamReport(b.category ?? "other", b.comment ?? "", b.source ?? "", b.country ?? "", b.name, Reporter(ctx), DateTime.UtcNow));
                n = list.Count;
            }
            return Results.Json(new { message = $"Thanks - {n} report(s) of {v} so far." });
        });

        app.MapPost("/api/report/withdraw", (HttpContext ctx, WithdrawBody b) =>
        {
            var me = Reporter(ctx);
            int withdrawn = 0;
            lock (s.Gate)
                foreach (var v in (b.values ?? []).Take(500).Select(Norm))
                    if (s.Reports.TryGetValue(v, out var list) && list.RemoveAll(r => r.Reporter == me) > 0)
                    {
                        withdrawn++;
                        if (list.Count == 0) s.Reports.Remove(v);
                    }
            return Results.Json(new { withdrawn });
        });

        app.MapGet("/api/feed", (string kind) =>
        {
            var emails = kind == "emails";
            lock (s.Gate)
                return Results.Json(new
                {
                    items = s.Reports.Where(kv => kv.Key.Contains('@') == emails && Verdict(kv.Value) == "spam")
                                     .Select(kv => new object[] { kv.Key, kv.Value.Count })
                });
        });

        MyList Mine(HttpContext ctx) => s.Lists.GetOrAdd(ctx.Request.Headers["X-User-Key"].ToString(), _ => new MyList());
        object Lists(MyList l) { lock (l) return new { block = l.Block.ToList(), allow = l.Allow.ToList() }; }
        bool HasKey(HttpContext ctx) => ctx.Request.Headers["X-User-Key"].ToString().Length >= 20;

        app.MapGet("/api/my/list", (HttpContext ctx) => HasKey(ctx) ? Results.Json(Lists(Mine(ctx))) : Error(401, "Missing user key."));
        app.MapPost("/api/my/list", (HttpContext ctx, ListBody b) =>
        {
            if (!HasKey(ctx)) return Error(401, "Missing user key.");
            var l = Mine(ctx);
            lock (l)
            {
                var set = b.list == "allow" ? l.Allow : b.list == "block" ? l.Block : null;
                if (set == null) return Error(400, "list must be block or allow.");
                foreach (var a in b.add ?? []) set.Add(a.Trim());
                foreach (var r in b.remove ?? []) set.Remove(r.Trim());
            }
            return Results.Json(Lists(l));
        });
        app.MapGet("/api/my/filter", (HttpContext ctx, string? community) =>
        {
            if (!HasKey(ctx)) return Error(401, "Missing user key.");
            var l = Mine(ctx);
            List<string> personal, allow;
            lock (l) { personal = l.Block.ToList(); allow = l.Allow.ToList(); }
            var shared = community == "0" ? [] : Community(s).Where(v => v.Contains('@')).ToList();
            bool Allowed(string v) => allow.Contains(v, StringComparer.OrdinalIgnoreCase) || allow.Contains("@" + v.Split('@')[^1], StringComparer.OrdinalIgnoreCase);
            return Results.Json(new
            {
                personal_count = personal.Count,
                community_count = shared.Count,
                block = personal.Concat(shared).Distinct(StringComparer.OrdinalIgnoreCase).Where(v => !Allowed(v)),
                allow,
                breached_domains = BreachedDomains(s),
            });
        });

        app.MapGet("/api/breach", (string email) => Results.Json(new
        {
            breaches = (s.Json("breaches.json")?.AsArray() ?? [])
                .Where(b => b?["emails"]?.AsArray().Any(e => string.Equals((string?)e, email.Trim(), StringComparison.OrdinalIgnoreCase)) == true)
                .Select(b => new { name = (string?)b!["name"], date = (string?)b["date"], domain = (string?)b["domain"], data = b["data"]?.AsArray().Select(d => (string?)d) ?? [] }),
        }));

        // k-anonymity: only the first five hex characters of a SHA-1 arrive; every suffix under them goes back.
        app.MapGet("/api/breach/range/{prefix}", (string prefix) =>
        {
            if (prefix.Length != 5 || !prefix.All(Uri.IsHexDigit)) return Error(400, "Send the first five hex characters of the SHA-1.");
            var file = s.DataFile("pwned-passwords.txt");
            var lines = File.Exists(file)
                ? File.ReadLines(file).Where(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(l => l.Trim()[5..].ToUpperInvariant())
                : [];
            return Results.Text(string.Join("\r\n", lines));
        });
    }

    static void MapService(WebApplication app, Store s)
    {
        app.MapGet("/api/ip", (HttpContext ctx) => Results.Json(new { ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() }));

        app.MapPost("/api/serial", (SerialBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.installId)) return Error(400, "installId is required.");
            var serial = s.Serials.GetOrAdd(b.installId, id =>
            {
                var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("serial|" + id)));
                return $"DRN-{h[..4]}-{h[4..8]}-{h[8..12]}";
            });
            return Results.Json(new Dictionary<string, string> { ["serial"] = serial });
        });

        app.MapPost("/api/stats/report", (StatsBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.install) || b.totals == null) return Error(400, "install and totals are required.");
            s.Stats[b.install] = b.totals;
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/network-stats", () =>
        {
            var totals = new Dictionary<string, long>();
            foreach (var t in s.Stats.Values)
                foreach (var (k, v) in t) totals[k] = totals.GetValueOrDefault(k) + v;
            var intel = (s.Json("threatvault.json")?.AsArray() ?? []).Select(e => (string?)e?["type"]).ToList();
            int attackers, countries;
            lock (s.Gate)
            {
                attackers = s.Attackers.Count;
                countries = s.Reports.Values.SelectMany(r => r).Select(r => r.Country).Where(c => c.Length > 0).Distinct().Count();
            }
            string[] attackKeys = ["VirusesStopped", "WebThreatsBlocked", "RansomwareBlocked", "ExploitsBlocked", "SignInAttacks", "NetworkAttacksBlocked", "ClickFixBlocked"];
            return Results.Json(new
            {
                protected_pcs = s.Stats.Count,
                countries,
                attacks_blocked = attackKeys.Sum(k => totals.GetValueOrDefault(k)),
                totals,
                threat_vault = new { ip = intel.Count(t => t == "ip") + attackers, domain = intel.Count(t => t == "domain"), url = intel.Count(t => t == "url"), hash = intel.Count(t => t == "hash") },
                site_defence = new { banned_total = s.FailedLogins.Count(kv => kv.Value >= AccountEndpoints.BanAfter) },
            });
        });

        app.MapPost("/api/errors", (ErrorBody b) =>
        {
            if (b.items == null) return Error(400, "items are required.");
            lock (s.Gate) s.Errors.Add(new ErrorBatch(b.install ?? "", b.version ?? "", b.os ?? "", b.items));
            return Results.Json(new { received = b.items.Count });
        });

        // Updates: data/update/Dranoto.exe with its version in data/update/version.txt.
        string UpdateExe() => Path.Combine(s.DataFolder, "update", "Dranoto.exe");
        app.MapGet("/api/version", () =>
        {
            var exe = UpdateExe();
            var versionFile = Path.Combine(s.DataFolder, "update", "version.txt");
            if (!File.Exists(exe) || !File.Exists(versionFile)) return Results.Json(new { available = false, version = "", sha256 = "", size = 0L });
            using var f = File.OpenRead(exe);
            return Results.Json(new
            {
                available = true,
                version = File.ReadAllText(versionFile).Trim(),
                sha256 = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant(),
                size = new FileInfo(exe).Length,
            });
        });
        app.MapGet("/download/Dranoto.exe", () => File.Exists(UpdateExe())
            ? Results.File(UpdateExe(), "application/octet-stream", "Dranoto.exe")
            : Results.NotFound());

        app.MapGet("/api/v1/selftest", () => s.Json("selftest.json") is { } d ? Results.Json(d) : Error(404, "No self-test list published."));

        // Threat Vault: the intel in data/threatvault.json plus the attackers Dranoto copies report.
        app.MapGet("/api/threatvault/check", (string url) =>
        {
            var u = url.Trim();
            var host = Uri.TryCreate(u.Contains("://") ? u : "http://" + u, UriKind.Absolute, out var uri) ? uri.Host : u;
            var hits = (s.Json("threatvault.json")?.AsArray() ?? [])
                .Where(e => (string?)e?["value"] is { } v && (v.Equals(u, StringComparison.OrdinalIgnoreCase) || v.Equals(host, StringComparison.OrdinalIgnoreCase)))
                .Select(e => (Category: (string?)e!["category"] ?? "", Label: (string?)e["category_label"] ?? "", Score: (int?)e["score"] ?? 0))
                .ToList();
            lock (s.Gate)
                if (s.Attackers.TryGetValue(host, out var a))
                    hits.Add(("attacker", $"Attacker ({a.Kind}) seen by {a.Installs.Count} PC(s)", Math.Min(100, 40 + 20 * a.Installs.Count)));
            var score = hits.Count == 0 ? 0 : hits.Max(h => h.Score);
            return Results.Json(new
            {
                verdict = score >= 75 ? "malicious" : score >= 40 ? "suspicious" : "clean",
                score,
                matches = hits.OrderByDescending(h => h.Score).Select(h => new { category = h.Category, category_label = h.Label }),
            });
        });
        app.MapPost("/api/threatvault/report", (AttackBody b) =>
        {
            int accepted = 0;
            lock (s.Gate)
                foreach (var a in b.attackers ?? [])
                {
                    if (!IPAddress.TryParse(a.ip, out _)) continue;
                    var e = s.Attackers.TryGetValue(a.ip!, out var x) ? x : (Reports: 0, Installs: new HashSet<string>(), Kind: a.kind ?? "");
                    e.Installs.Add(b.install ?? "");
                    s.Attackers[a.ip!] = (e.Reports + Math.Max(1, a.count), e.Installs, a.kind ?? e.Kind);
                    accepted++;
                }
            return Results.Json(new { accepted });
        });
        // Repeat attackers (reported by two or more PCs) join the blocklist.
        app.MapGet("/api/threatvault/blocklist", () =>
        {
            var ips = (s.Json("threatvault.json")?.AsArray() ?? []).Where(e => (string?)e?["type"] == "ip").Select(e => (string?)e!["value"]).OfType<string>().ToList();
            lock (s.Gate) ips.AddRange(s.Attackers.Where(kv => kv.Value.Installs.Count >= 2).Select(kv => kv.Key));
            return Results.Json(new { ips = ips.Distinct() });
        });

        app.MapGet("/stats", () =>
        {
            long installs = s.Stats.Count;
            return Results.Content($"<html><body><h1>Dranoto network</h1><p>{installs} protected PC(s) report their statistics.</p></body></html>", "text/html");
        });
        app.MapGet("/spam", () => Results.Content(
            $"<html><body><h1>Spam Quarantine</h1><p>{Community(s).Count} value(s) on the community list.</p></body></html>", "text/html"));
    }

    public sealed record ReportBody(string? value, string? category, string? comment, string? source, string? country, string? name);
    public sealed record WithdrawBody(List<string>? values);
    public sealed record ListBody(string? list, List<string>? add, List<string>? remove);
    public sealed record SerialBody(string? installId, string? version, string? host);
    public sealed record StatsBody(string? install, string? version, Dictionary<string, long>? totals);
    public sealed record ErrorBody(string? install, string? version, string? os, JsonArray? items);
    public sealed record Attacker(string? ip, string? kind, int count, string? detail);
    public sealed record AttackBody(string? install, List<Attacker>? attackers);
}
