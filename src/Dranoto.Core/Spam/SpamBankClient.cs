using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dranoto.Core.Util;

namespace Dranoto.Core.Spam;

/// <summary>
/// The report categories from the server — a block threshold plus the category names for phone
/// numbers and for email addresses. The server defines the list; the client just uses it.
/// </summary>
public sealed class SpamCategories
{
    [JsonPropertyName("threshold")] public int Threshold { get; set; }
    [JsonPropertyName("phone")] public List<string> Phone { get; set; } = new();
    [JsonPropertyName("email")] public List<string> Email { get; set; } = new();
}

/// <summary>One data breach a mailbox was found in.</summary>
public sealed class BreachInfo
{
    [JsonPropertyName("name")]   public string? Name    { get; set; }
    [JsonPropertyName("date")]   public string? Date    { get; set; }
    [JsonPropertyName("domain")] public string? Domain  { get; set; }
    [JsonPropertyName("data")]   public List<string> Data { get; set; } = new();

    /// <summary>What the breach leaked, ready to show — "email address, password, dates".</summary>
    public string DataText => string.Join(", ", Data);
}

/// <summary>
/// Talks to the spam bank, and works out which country's numbers to check for.
/// </summary>
public sealed class SpamBankClient
{
    public static string BaseUrl => AppSettings.Load().SpamBankUrl.TrimEnd('/');
    /// <summary>
    /// False for an empty or relative address, which makes every request through Send fail before
    /// anything is sent.
    /// </summary>
    public static bool Configured => Uri.TryCreate(BaseUrl, UriKind.Absolute, out _);

    /// <summary>
    /// One client is shared by every request, and a call that takes longer than 15 seconds is
    /// cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static async Task<T> Send<T>(HttpRequestMessage req)
    {
        if (!Configured)
            throw new InvalidOperationException("The Spam Quarantine server address isn't set. Add it in Settings.");
        req.Headers.Add("User-Agent", "Dranoto/0.2");
        using var res = await Http.SendAsync(req);
        if (!res.IsSuccessStatusCode)
        {
            // The server's "error" text becomes the message; without it, or with a body that isn't
            // JSON, the status code is used, e.g. "Spam Quarantine error 503".
            Dictionary<string, JsonElement>? err = null;
            try { err = await res.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>().ConfigureAwait(false); } catch { }
            throw new InvalidOperationException((err?.GetValueOrDefault("error") is { ValueKind: JsonValueKind.String } e ? e.GetString() : null)
                ?? $"Spam Quarantine error {(int)res.StatusCode}");
        }
        return (await res.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>Country used for the check, as stored in the settings.</summary>
    public static string Country => AppSettings.Load().Country;

    /// <summary>Asks the server about a phone number or email address and returns the fact sheet.</summary>
    public static Task<SpamLookup> LookupAsync(string q)
        => Send<SpamLookup>(new HttpRequestMessage(HttpMethod.Get,
            BaseUrl + "/api/lookup?q=" + Uri.EscapeDataString(q) + (Country.Length == 2 ? "&cc=" + Country : "")));

    public sealed class LocaleInfo
    {
        [JsonPropertyName("country")]        public string? Country { get; set; }
        [JsonPropertyName("name")]           public string Name { get; set; } = "";
        [JsonPropertyName("example")]        public string Example { get; set; } = "";
        [JsonPropertyName("advice")]         public List<string> Advice { get; set; } = new();
        [JsonPropertyName("calling_code")]   public string? CallingCode { get; set; }
        [JsonPropertyName("local_numbers")]  public int LocalNumbers { get; set; }
        [JsonPropertyName("countries")]      public List<List<System.Text.Json.JsonElement>>? Countries { get; set; }
    }

    /// <summary>
    /// The spam bank's answer about which country this is. The server does the look-up and holds
    /// the list, so the client doesn't ship a country table that has to be kept up to date.
    /// </summary>
    public static Task<LocaleInfo> LocaleAsync(string? cc = null, bool list = false)
    {
        var region = "";
        // Some systems can't report a region, so the hint is then sent empty and the server
        // decides on its own.
        try { region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { }
        // A country code is passed only when it has exactly two characters; list=1 also asks for
        // the full country list.
        var url = BaseUrl + "/api/locale?hint=" + region
                + (cc != null && cc.Length == 2 ? "&cc=" + cc : "")
                + (list ? "&list=1" : "");
        return Send<LocaleInfo>(new HttpRequestMessage(HttpMethod.Get, url));
    }

    /// <summary>
    /// Works out this user's country and turns that country's spam numbers on.
    /// </summary>
    public static async Task<AppSettings> DetectCountryAsync(string? choose = null)
    {
        var s = AppSettings.Load();
        // An explicit choice wins. Otherwise a country the person picked earlier is sent back so
        // it is kept, and with neither the server guesses from the region hint.
        var cc = choose ?? (s.CountryManual ? s.Country : null);
        var info = await LocaleAsync(cc);
        // With no country in the answer the settings are returned as they were, unsaved.
        if (string.IsNullOrEmpty(info.Country)) return s;

        // Worked out before the overwrite below, since afterwards the two would always match.
        var changed = s.Country != info.Country;
        s.Country         = info.Country;
        s.CountryName     = info.Name;
        s.CallingCode     = info.CallingCode ?? "";
        s.PhoneExample    = info.Example;
        s.LocalAdvice     = info.Advice;
        s.LocalSpamNumbers = info.LocalNumbers;
        s.CountryChecked  = DateTime.Now;
        // Automatic detection never clears a manual choice, so once set it stays set.
        if (choose != null) s.CountryManual = true;   // remember the person's own choice
        s.Save();

        // Only say it when it changed.
        if (changed) History.Add("Spam",
            $"Spam protection set for {info.Name}{(info.CallingCode is null ? "" : $" (+{info.CallingCode})")}");
        return s;
    }

    /// <summary>The report categories: phone and email category names and the block threshold.</summary>
    public static Task<SpamCategories> CategoriesAsync()
        => Send<SpamCategories>(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/categories"));

    /// <summary>
    /// Tells the bank about a number or email address. <paramref name="value"/> is the phone
    /// number or email; <paramref name="category"/> one of the categories.
    /// </summary>
    /// <param name="name">The caller's name, if known.</param>
    public static async Task<string> ReportAsync(string value, string category, string comment, string source, string? name = null)
    {
        // The country comes from the settings at the moment of sending. Send throws on failure, so
        // history records only accepted reports.
        var r = await Send<Dictionary<string, object>>(new HttpRequestMessage(HttpMethod.Post,
            BaseUrl + "/api/report")
        { Content = JsonContent.Create(new { value, category, comment, source, country = Country, name }) });
        History.Add("Spam", $"Reported {value} as {category}");
        // Falls back to "Reported." when the reply has no message or the message is null.
        return r.TryGetValue("message", out var m) ? m?.ToString() ?? "Reported." : "Reported.";
    }

    /// <summary>A community list: "numbers" or "emails".</summary>
    public static async Task<List<string>> FeedAsync(string kind)
    {
        var f = await Send<Feed>(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/feed?kind=" + kind));
        // Each item's first element is the value. Empty items, nulls and empty strings are
        // dropped, and a first element that isn't a string or null throws.
        return f.Items.Where(i => i.Count > 0).Select(i => i[0].GetString() ?? "").Where(s => s.Length > 0).ToList();
    }

    /// <summary>
    /// This copy's own key, made the first time it's needed from 30 random bytes.
    /// It identifies the copy and nothing else.
    /// </summary>
    public static string UserKey
    {
        get
        {
            var s = AppSettings.Load();
            if (string.IsNullOrEmpty(s.UserKey))
            {
                // Thirty bytes make exactly 40 Base64 characters with no padding. Swapping '+' and
                // '/' leaves only letters, digits, '-' and '_', so the key goes into a header
                // unchanged.
                s.UserKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(30))
                    .Replace('+', '-').Replace('/', '_');
                // Saved at once so that later reads return the same key.
                s.Save();
            }
            return s.UserKey;
        }
    }

    private static HttpRequestMessage Mine(HttpMethod m, string path)
    {
        var r = new HttpRequestMessage(m, BaseUrl + path);
        // Every /api/my request goes through here so the server can tell whose lists to use.
        r.Headers.Add("X-User-Key", UserKey);
        return r;
    }

    private sealed class Feed { [JsonPropertyName("items")] public List<List<System.Text.Json.JsonElement>> Items { get; set; } = new(); }

    /// <summary>Takes back reports of the given values (at most 500) and returns how many
    /// the server withdrew.</summary>
    public static async Task<int> WithdrawReportsAsync(IEnumerable<string> values)
    {
        // Only the first 500 values are sent, so callers with more must split them. This request
        // skips Send, so an error status doesn't throw, and the count is 0 when the reply has no
        // "withdrawn" field.
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/report/withdraw")
        { Content = JsonContent.Create(new { values = values.Take(500).ToList() }) };
        req.Headers.Add("User-Agent", "Dranoto/" + Core.Util.SelfUpdater.Current.ToString(3));

        using var res = await Http.SendAsync(req);
        var r = await res.Content.ReadFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>();
        // GetInt32 throws if "withdrawn" isn't a whole number.
        return r != null && r.TryGetValue("withdrawn", out var w) ? w.GetInt32() : 0;
    }

    /// <summary>This account's own block and allow lists.</summary>
    public static Task<MyLists> MyListsAsync() => Send<MyLists>(Mine(HttpMethod.Get, "/api/my/list"));

    public static Task<MyLists> ChangeMyListAsync(string list, IEnumerable<string>? add = null, IEnumerable<string>? remove = null)
    {
        var r = Mine(HttpMethod.Post, "/api/my/list");
        // Missing add or remove lists are sent as empty arrays so both fields are always present;
        // the reply holds the lists after the change.
        r.Content = JsonContent.Create(new { list, add = add?.ToList() ?? new(), remove = remove?.ToList() ?? new() });
        return Send<MyLists>(r);
    }

    /// <summary>This account's filter; the community list is left out when the settings turn it off.</summary>
    public static Task<MyFilter> MyFilterAsync()
        => Send<MyFilter>(Mine(HttpMethod.Get,
            "/api/my/filter" + (AppSettings.Load().UseCommunitySpamList ? "" : "?community=0")));

    /// <summary>This account's own block and allow lists.</summary>
    public sealed class MyLists
    {
        [JsonPropertyName("block")] public List<string> Block { get; set; } = new();
        [JsonPropertyName("allow")] public List<string> Allow { get; set; } = new();
    }

    /// <summary>This account's filter: what to block, what to allow, and breached domains.</summary>
    public sealed class MyFilter
    {
        [JsonPropertyName("personal_count")] public int PersonalCount { get; set; }
        [JsonPropertyName("community_count")] public int CommunityCount { get; set; }
        [JsonPropertyName("block")] public List<string> Block { get; set; } = new();
        [JsonPropertyName("allow")] public List<string> Allow { get; set; } = new();
        /// <summary>Domains known to have leaked mail addresses.</summary>
        [JsonPropertyName("breached_domains")] public List<string> BreachedDomains { get; set; } = new();
    }

    /// <summary>Every breach this address is known to be in.</summary>
    public static async Task<List<BreachInfo>> BreachesAsync(string email)
    {
        var r = await Send<BreachResult>(new HttpRequestMessage(HttpMethod.Get,
            BaseUrl + "/api/breach?email=" + Uri.EscapeDataString(email)));
        return r.Breaches;
    }

    private sealed class BreachResult
    {
        [JsonPropertyName("breaches")] public List<BreachInfo> Breaches { get; set; } = new();
    }
}
