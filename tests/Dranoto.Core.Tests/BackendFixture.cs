/*
 * Starts the SpamBank server inside the test process on a free loopback port, with its own data
 * folder. Before starting, it writes one breach record, the password-hash lines and two Threat
 * Vault entries into that folder. It then saves the bound address as AppSettings.SpamBankUrl, so
 * code under test reaches this server.
 */
using System.Security.Cryptography;
using System.Text;
using Dranoto.Core.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SpamBank;

namespace Dranoto.Core.Tests;

/// <summary>
/// The backend replacement on 127.0.0.1 with a data folder of its own, and the settings pointed at
/// it the way the program reads them (AppSettings.SpamBankUrl).
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public Store Store => App.Services.GetRequiredService<Store>();
    public string Url { get; private set; } = "";
    public string Data { get; } = TestHome.NewFolder();

    public static readonly string BreachedPassword = "Summer2019!";

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(Data, "breaches.json"), """
            [{"name":"ShopLeak","date":"2021-03-01","domain":"shop.example","data":["email address","password"],"emails":["ann@mail.example"]}]
            """);
        var sha = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(BreachedPassword)));
        // Both lines begin with the same five-character SHA-1 prefix, so a range query for it
        // returns two suffixes: the password's own, with count 4242, and a second one with count
        // 7.
        File.WriteAllLines(Path.Combine(Data, "pwned-passwords.txt"), [sha + ":4242", sha[..5] + "0000000000000000000000000000000000A:7"]);
        File.WriteAllText(Path.Combine(Data, "threatvault.json"), """
            [{"type":"domain","value":"bad.example","category":"phishing","category_label":"Phishing site","score":95},
             {"type":"ip","value":"203.0.113.50","category":"botnet","category_label":"Botnet server","score":90}]
            """);
        App = SpamBankServer.Create([], Data);
        // Port 0 lets the operating system choose a free port; the address actually bound is read
        // back after StartAsync.
        App.Urls.Add("http://127.0.0.1:0");
        await App.StartAsync();
        Url = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var s = AppSettings.Load();
        s.SpamBankUrl = Url;
        s.Save();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>
/// Every test in this collection shares one fixture, and the tests run one at a time.
/// </summary>
[CollectionDefinition("backend", DisableParallelization = true)]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>;
