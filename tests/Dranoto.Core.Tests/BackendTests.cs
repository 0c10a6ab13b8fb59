/*
 * Drives the core's clients against the running backend fixture, checking both what they return
 * and what lands in the fixture's Store or data folder. The clients reach the server through
 * AppSettings.SpamBankUrl. Tests that point it elsewhere to provoke a failure restore it in a
 * finally block. Settings saved by one test carry into later tests of the "backend" collection, so
 * several checks use lower bounds rather than exact counts. Some tests seed the fixture by writing
 * files under backend.Data, or read backend.Store to act as a browser.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dranoto.Core.Account;
using Dranoto.Core.Security;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;
using Dranoto.Core.Vault;

namespace Dranoto.Core.Tests;

/// <summary>Core's own clients against the backend replacement.</summary>
[Collection("backend")]
public class BackendTests(BackendFixture backend)
{
    [Fact]
    public async Task SpamLookup_RisesWithReportsAndFallsWhenWithdrawn()
    {
        // The same number is later written in local form, with and without a space, and every form
        // must land on one record.
        const string number = "+447700900555";
        // Country is saved before the first report so that the local-format numbers below are read
        // as UK numbers.
        var s = AppSettings.Load(); s.Country = "GB"; s.Save();
        Assert.Contains("Robocall", (await SpamBankClient.CategoriesAsync()).Phone);
        Assert.Equal("unknown", (await SpamBankClient.LookupAsync(number)).Verdict);
        await SpamBankClient.ReportAsync(number, "scam", "fake bank", "dranoto-win");
        await SpamBankClient.ReportAsync("07700 900555", "scam", "", "dranoto-win");   // a local number counts as +44

        var after = await SpamBankClient.LookupAsync(number);
        // Two reports, one from each form of the number, give the "likely_spam" verdict, and since
        // both used "scam" only one category comes back.
        Assert.Equal((2, "likely_spam"), (after.Reports, after.Verdict));
        Assert.Equal("scam", Assert.Single(after.Categories).Category);
        Assert.Equal(2, (await SpamBankClient.LookupAsync("07700900555")).Reports);

        // The call returns 1 for the one number passed, yet the next lookup shows both reports
        // gone.
        Assert.Equal(1, await SpamBankClient.WithdrawReportsAsync([number]));
        Assert.Equal(0, (await SpamBankClient.LookupAsync(number)).Reports);

        s.SpamBankUrl = backend.Url + "/nothing-here"; s.Save();   // an error status with an empty body
        // The expected message carries only the status code; the finally block restores the URL so
        // later tests still reach the backend.
        try { Assert.Equal("Spam Quarantine error 404", (await Assert.ThrowsAsync<InvalidOperationException>(() => SpamBankClient.LookupAsync(number))).Message); }
        finally { s.SpamBankUrl = backend.Url; s.Save(); }
    }

    [Fact]
    public async Task ScamCheck_FlagsWarningSignsButNotOrdinaryWordsOrABrandsOwnSignIn()
    {
        // "wonder" and "won't" both begin with "won", and the won-something check must not fire on
        // them.
        var plain = await ScamChecker.CheckAsync("Thanks for shopping with us. Your shipping details are below, and we wonder if you won't mind leaving a review.");
        Assert.Empty(plain.Reasons);
        Assert.Contains("Says you've won something", (await ScamChecker.CheckAsync("You won a gift card! Send your PIN to claim it.")).Reasons);
        // Only the start of the reason is checked, so its wording after "Premium-rate" may change.
        Assert.Contains((await ScamChecker.CheckAsync("+44 909 876 5432")).Reasons, r => r.StartsWith("Premium-rate"));

        const string signIn = "It's a sign-in or 'verify' page on a website that doesn't belong to the company";
        // A sign-in page on the brand's own domain, with the brand only echoed in a query
        // parameter, must not raise the warning, while an unrelated host that names the brand in
        // its path must.
        Assert.DoesNotContain(signIn, (await ScamChecker.CheckAsync("https://www.amazon.co.uk/ap/signin?return_to=amazon.co.uk")).Reasons);
        Assert.Contains(signIn, (await ScamChecker.CheckAsync("https://secure-login.example.net/amazon/verify")).Reasons);
    }

    [Fact]
    public async Task MyLists_FeedTheFilter_LessAllowedDomains()
    {
        await SpamBankClient.ChangeMyListAsync("block", ["junk@spam.example", "hi@friend.example"]);
        // A whole domain is allowed by writing it with a leading "@"; the call returns the updated
        // lists.
        var lists = await SpamBankClient.ChangeMyListAsync("allow", ["@friend.example"]);
        Assert.Contains("junk@spam.example", lists.Block);

        var filter = await SpamBankClient.MyFilterAsync();
        Assert.Contains("junk@spam.example", filter.Block);
        Assert.DoesNotContain("hi@friend.example", filter.Block);   // its domain is allowed
        // Only a lower bound, since the lists are shared with earlier tests on the same backend.
        Assert.True(filter.PersonalCount >= 2);
        // Breached domains come with the filter; shop.example is not among the entries added in
        // this test.
        Assert.Contains("shop.example", filter.BreachedDomains);

        await SpamBankClient.ChangeMyListAsync("block", remove: ["junk@spam.example"]);
        Assert.DoesNotContain("junk@spam.example", (await SpamBankClient.MyListsAsync()).Block);
    }

    [Fact]
    public async Task BreachLookups_ByEmailAndByPasswordHashPrefix()
    {
        // A mixed-case address must match exactly one breach, whose DataText is a single
        // comma-separated string.
        var b = Assert.Single(await SpamBankClient.BreachesAsync("Ann@mail.example"));
        Assert.Equal(("ShopLeak", "email address, password"), (b.Name, b.DataText));
        Assert.Empty(await SpamBankClient.BreachesAsync("nobody@mail.example"));

        // An unknown passphrase gives 0 rather than an error.
        Assert.Equal(4242, await PasswordVault.BreachCountAsync(BackendFixture.BreachedPassword));
        Assert.Equal(0, await PasswordVault.BreachCountAsync("a never-leaked passphrase 8c1f"));
    }

    [Fact]
    public async Task Account_SignUpSignInDevicesAndSharedSettings()
    {
        // A new address on each run, so sign-up never meets an account already in the fixture's
        // store.
        var email = $"pc-{Guid.NewGuid():N}@mail.example";
        // DPAPI keeps the token on Windows only; here it stays in memory, as "don't keep me signed in" does.
        typeof(AccountService).GetField("_keepNext", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        // Signing up registers this PC as the main device, on the Free plan with no days left.
        var info = await AccountService.SignUpAsync("Ann", email, "correct horse 1");
        Assert.Equal(email, info.Email);
        Assert.True(info.ThisPcIsMain);
        Assert.Equal(AccountService.DeviceId, info.ThisPc!.Id);
        Assert.Equal(("Free", 0), (info.Licence.Plan, info.Licence.DaysLeft));

        await AccountService.SignOutAsync();
        Assert.False(AccountService.SignedIn);
        await Assert.ThrowsAsync<InvalidOperationException>(() => AccountService.SignInAsync(email, "wrong password", keepSignedIn: false));
        info = await AccountService.SignInAsync(email, "correct horse 1", keepSignedIn: false);
        // Signing back in from the same DeviceId does not add a second device.
        Assert.Single(info.Devices);

        // This PC publishes; a second PC, signed in over HTTP, sees the settings.
        var s = AppSettings.Load(); s.GameTurbo = false; s.Save();
        // Publishing from the main PC is what lets the second PC read the settings, and InstallId
        // must be left out of what is shared.
        await AccountService.CopySettingsToOtherPcsAsync();
        using var other = await SecondPcAsync(email);
        var shared = await other.GetFromJsonAsync<JsonObject>("settings");
        Assert.False((bool)shared!["settings"]!["GameTurbo"]!);
        Assert.False(shared["settings"]!.AsObject().ContainsKey("InstallId"));

        // The second PC becomes main and publishes; this PC pulls once.
        (await other.PostAsJsonAsync("device/main", new { device_id = "PC-other" })).EnsureSuccessStatusCode();
        // The published copy flips GameTurbo back on so the pull can be seen, and carries a
        // different Serial that the pull must not take over.
        var published = AccountService.ExportSettings(); published["GameTurbo"] = true; published["Serial"] = "DRN-0000-0000-0000";
        (await other.PostAsJsonAsync("settings", new { settings = published })).EnsureSuccessStatusCode();
        // RefreshAsync picks up the main-PC change, so this PC now sees two devices and is no
        // longer main.
        info = (await AccountService.RefreshAsync())!;
        Assert.Equal(2, info.Devices.Count);
        Assert.False(info.ThisPcIsMain);
        var serial = AppSettings.Load().Serial;
        // PullSettingsAsync returns the name of the publishing PC, the one SecondPcAsync
        // registered; a second call returns null because nothing newer was published.
        Assert.Equal("Other PC", await AccountService.PullSettingsAsync());
        Assert.True(AppSettings.Load().GameTurbo);
        Assert.Equal(serial, AppSettings.Load().Serial);   // the serial is this PC's own
        Assert.Null(await AccountService.PullSettingsAsync());

        // Closing the account: once the close is approved in the browser, the account and its sessions are gone.
        var closing = AccountService.RequireApprovalAsync("close", null, CancellationToken.None);
        string? id = null;
        // Polls every 50 ms for an approval under this email; the IsCompleted check ends the loop
        // if the task finishes first, leaving id null.
        while (id == null && !closing.IsCompleted) { await Task.Delay(50); id = backend.Store.Approvals.FirstOrDefault(kv => kv.Value.Email == email).Key; }
        await new HttpClient().GetStringAsync(backend.Url + "/account/approve?id=" + id);
        Assert.True(await closing);
        await AccountService.SignOutAsync();
        // The account and the second PC's token are both gone: sign-in fails, and the other client
        // gets 401.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AccountService.SignInAsync(email, "correct horse 1", keepSignedIn: false));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await other.GetAsync("me")).StatusCode);
    }

    /// <summary>
    /// Acts as a separate PC over plain HTTP. It logs in, sends the returned token as a Bearer
    /// header on later requests, and registers as "PC-other" named "Other PC", which is the name
    /// the pull reports. The caller disposes the client.
    /// </summary>
    async Task<HttpClient> SecondPcAsync(string email)
    {
        // The trailing slash lets relative paths such as "login" and "settings" resolve under this
        // base.
        var http = new HttpClient { BaseAddress = new Uri(backend.Url + "/api/account/") };
        var login = await (await http.PostAsJsonAsync("login", new { email, password = "correct horse 1" })).Content.ReadFromJsonAsync<JsonObject>();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login!["token"]!);
        (await http.PostAsJsonAsync("device/register", new { device_id = "PC-other", name = "Other PC", os = "Windows", version = "1.0.0", local_key = "" })).EnsureSuccessStatusCode();
        return http;
    }

    [Fact]
    public async Task Serial_IsIssuedOnceAndKept()
    {
        // The first call issues a serial and stores it in the settings, and a later call returns
        // the same one. It has the form DRN- plus three groups of four uppercase hex digits.
        var serial = await SerialNumber.EnsureAsync();
        Assert.Matches(@"^DRN-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", serial);
        Assert.Equal(serial, AppSettings.Load().Serial);
        Assert.Equal(serial, await SerialNumber.EnsureAsync());
    }

    [Fact]
    public async Task Statistics_ReportedTotalsAreCountedInTheNetworkFigures()
    {
        var s = AppSettings.Load(); s.ShareStats = true; s.Save();
        // Three stopped viruses are added locally, and the network snapshot must then equal the
        // local total.
        PcStats.AddTotals(t => t.VirusesStopped += 3);
        await NetworkStats.ReportAsync();
        var snap = await NetworkStats.FetchAsync();
        // ProtectedPcs and VaultIndicators are lower bounds, as the backend is shared by the
        // collection.
        Assert.True(snap!.ProtectedPcs >= 1);
        Assert.Equal(PcStats.Totals().VirusesStopped, snap.VirusesStopped);
        Assert.True(snap.VaultIndicators >= 2);
    }

    [Fact]
    public async Task ErrorReports_AreSentOnceThenTheQueueIsEmpty()
    {
        var s = AppSettings.Load(); s.SendErrorReports = true; s.Save();
        ErrorReporter.Hook();
        Log.Error("Backup", new IOException(@"C:\Users\ann\file.txt is locked"));
        Log.Error("Backup", new IOException(@"C:\Users\ann\file.txt is locked"));
        // Batches already in the store are counted first and skipped in the check.
        int before = backend.Store.Errors.Count;

        // Two flushes yet one new batch: the second flush finds the queue empty.
        await ErrorReporter.FlushAsync();
        await ErrorReporter.FlushAsync();

        var batch = Assert.Single(backend.Store.Errors.Skip(before));
        var item = batch.Items.Select(i => i!.AsObject()).Single(i => (string)i["area"]! == "Backup");
        // The two identical errors are merged into one item with count 2, and the user folder in
        // the message becomes %USERPROFILE%.
        Assert.Equal(2, (int)item["count"]!);
        Assert.Contains("%USERPROFILE%", (string)item["message"]!);
    }

    [Fact]
    public async Task Update_CheckedThenDownloadedAndVerified_WrongHashRefused()
    {
        var dir = Directory.CreateDirectory(Path.Combine(backend.Data, "update")).FullName;
        // 4096 random bytes, so the expected SHA-256 is computed here and compared as lowercase
        // hex.
        var build = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(Path.Combine(dir, "Dranoto.exe"), build);
        File.WriteAllText(Path.Combine(dir, "version.txt"), "99.1.0");

        var r = await SelfUpdater.CheckAsync();
        Assert.Equal(("99.1.0", 4096L), (r!.Version, r.Size));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(build)).ToLowerInvariant(), r.Sha256);

        // Right version and size but a hash of 64 zeros: the download must be refused.
        var tampered = new SelfUpdater.Release { Available = true, Version = r.Version, Size = r.Size, Sha256 = new string('0', 64) };
        Assert.False(await SelfUpdater.DownloadAsync(tampered));
        Assert.True(await SelfUpdater.DownloadAsync(r));
        Assert.Equal(build, File.ReadAllBytes(Path.Combine(Paths.Data, "update", "Dranoto.new.exe")));

        // With no version file published, CheckAsync returns null.
        File.Delete(Path.Combine(dir, "version.txt"));
        Assert.Null(await SelfUpdater.CheckAsync());
    }

    [Fact]
    public async Task SecurityTestDefinitions_NewerListIsCachedAndUsed()
    {
        // The script's only suspicious part is the captcha-verify number, which the built-in rules
        // do not flag.
        const string twoLines = "powershell Start-Process https://x.example/captcha-verify-4821\nWrite-Host done";
        Assert.False(await SecurityTest.RefreshAsync());   // nothing published yet
        Assert.False(AiShield.IsClickFix(twoLines, out _));
        // Publishing version 7 adds a click-fix pattern; the doubled backslash is JSON escaping,
        // so the pattern read is captcha-verify-\d+.
        File.WriteAllText(Path.Combine(backend.Data, "selftest.json"), """
            {"version":7,"riskyPorts":[{"port":6379,"name":"Redis","why":"Open databases get wiped."}],"clickFixPatterns":["captcha-verify-\\d+"],"updated":"2026-12-01"}
            """);
        Assert.True(await SecurityTest.RefreshAsync());
        Assert.Equal(7, SecurityTest.Current.Version);
        Assert.True(AiShield.IsClickFix(twoLines, out var why));   // the new pattern catches what the built-in rules let through
        Assert.Contains("seen recently", why);
        // The newer list is also cached as security-test.json under Paths.UserData.
        Assert.Contains("\"version\":7", File.ReadAllText(Path.Combine(Paths.UserData, "security-test.json")));
    }

    [Fact]
    public async Task ThreatVault_ChecksLinksAndSharesAttackersOnlyWhenAllowed()
    {
        // The fixture rates bad.example as malicious with score 95 under "Phishing site", and
        // fine.example as clean.
        var bad = await ThreatVault.CheckAsync("https://bad.example/login");
        Assert.Equal(("malicious", 95, "Phishing site"), (bad!.Verdict, bad.Score, bad.Matches[0].CategoryLabel));
        Assert.Equal("clean", (await ThreatVault.CheckAsync("https://fine.example"))!.Verdict);

        (string, string, int, string)[] seen = [("198.51.100.9", "bruteforce", 12, "RDP"), ("192.168.1.20", "portscan", 5, "")];
        var s = AppSettings.Load(); s.ShareAttackers = false; s.Save();
        await ThreatVault.ReportAsync(seen);
        Assert.DoesNotContain("198.51.100.9", backend.Store.Attackers.Keys);

        s.ShareAttackers = true; s.Save();
        // The counter is read first; it rises by one, for the single public address sent, while
        // the private one is held back.
        var shared = PcStats.Totals().AttackersShared;
        await ThreatVault.ReportAsync(seen);
        Assert.Contains("198.51.100.9", backend.Store.Attackers.Keys);
        Assert.DoesNotContain("192.168.1.20", backend.Store.Attackers.Keys);
        Assert.Equal(shared + 1, PcStats.Totals().AttackersShared);
    }

    [Fact]
    public async Task PublicIp_IsWhatTheServerSees_NullWhenOffline()
    {
        // The server answers with the address it sees the request come from, which is loopback for
        // the local fixture.
        Assert.Equal("127.0.0.1", await NetworkMonitor.GetPublicIpAsync());
        // Port 9 on loopback serves as an address with no server; the lookup must return null
        // rather than throw.
        var s = AppSettings.Load(); s.SpamBankUrl = "http://127.0.0.1:9"; s.Save();
        try { Assert.Null(await NetworkMonitor.GetPublicIpAsync()); }
        finally { s.SpamBankUrl = backend.Url; s.Save(); }
    }
}
