/*
 * Builds browser profile folders under the user's local and roaming application data, then checks
 * how BrowserShield reads and rates the extensions in them, and how VpnService lists an imported
 * tunnel file. Chromium extensions come from manifest.json files, and Firefox ones come from the
 * profile's extensions.json. The trusted-extension setting is cleared at the end so later tests do
 * not inherit it.
 */
using Dranoto.Core.Privacy;
using Dranoto.Core.Util;

namespace Dranoto.Core.Tests;

[Collection("settings")]
public class PrivacyTests
{
    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void Extensions_ReadFromChromiumAndFirefoxProfiles_WithRiskAndTrust()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Each Chromium extension sits in a folder named by its id, holding a version folder with
        // manifest.json.
        var chrome = Path.Combine(local, @"Google\Chrome\User Data", "Default", "Extensions");
        // The trailing comma in this manifest must not stop it being read.
        Write(Path.Combine(chrome, "sidebarai", "1.0_0", "manifest.json"),
            """{ "name": "GPT Sidebar", "version": "1.0", "host_permissions": ["<all_urls>"], "permissions": ["cookies", "storage"], }""");
        Write(Path.Combine(chrome, "notesext", "2.1_0", "manifest.json"),
            """{ "name": "Notes", "version": "2.1", "permissions": ["storage"], "update_url": "https://clients2.google.com/service/update2/crx" }""");
        Write(Path.Combine(chrome, "trustme", "1.0_0", "manifest.json"),
            """{ "name": "Work tool", "version": "1.0", "content_scripts": [{ "matches": ["https://*/*"] }] }""");
        Write(Path.Combine(roaming, @"Mozilla\Firefox\Profiles", "abc.default", "extensions.json"), """
            { "addons": [
              { "id": "grabber@ext", "type": "extension", "location": "app-profile", "version": "3.0",
                "defaultLocale": { "name": "Page Grabber" }, "sourceURI": "https://files.example/grabber.xpi",
                "userPermissions": { "permissions": ["tabs"], "origins": ["<all_urls>"] } },
              { "id": "helper@local", "type": "extension", "location": "app-profile", "version": "1.0",
                "defaultLocale": { "name": "Side Helper" } },
              { "id": "builtin@mozilla.org", "type": "extension", "location": "app-builtin" } ] }
            """);
        // Trust is given as a browser prefix and extension id, here the Chrome folder name.
        var s = AppSettings.Load(); s.TrustedExtensions = ["chrome:trustme"]; s.Save();

        var list = BrowserShield.Extensions().ToDictionary(x => x.Name);

        // All-sites access plus cookies rates High and needs action.
        Assert.Equal(("High", true, true), (list["GPT Sidebar"].Risk, list["GPT Sidebar"].NeedsAction, list["GPT Sidebar"].AllSites));
        Assert.Contains("cookies", list["GPT Sidebar"].Why);
        Assert.Equal(("Low", false), (list["Notes"].Risk, list["Notes"].NeedsAction));
        // A trusted extension keeps its raw High rating but shows as Trusted and needs no action.
        Assert.Equal(("Trusted", "High", false), (list["Work tool"].Risk, list["Work tool"].RawRisk, list["Work tool"].NeedsAction));
        Assert.Equal(("High", "Firefox", true), (list["Page Grabber"].Risk, list["Page Grabber"].Browser, list["Page Grabber"].CanRemove));
        Assert.Equal(("Medium", false), (list["Side Helper"].Risk, list["Side Helper"].FromStore));   // sideloaded, no source address
        // Entries with location app-builtin are left out.
        Assert.DoesNotContain(list.Values, x => x.Id == "builtin@mozilla.org");
        Assert.Equal(["GPT Sidebar", "Page Grabber"], list.Values.Where(x => x.Risk == "High").Select(x => x.Name).Order());
        // The list as returned, unsorted here, must start with a High entry.
        Assert.Equal("High", BrowserShield.Extensions()[0].Risk);   // riskiest first
        s.TrustedExtensions = []; s.Save();
    }

    [Fact]
    public void Vpn_ImportedConfigIsListedWithItsServer()
    {
        var conf = Path.Combine(TestHome.NewFolder(), "home office (nl).conf");
        // The [Peer] Endpoint line gives the tunnel's server.
        File.WriteAllText(conf, "[Interface]\nPrivateKey = x\nAddress = 10.6.0.2/32\n\n[Peer]\nPublicKey = y\nEndpoint = vpn.example.net:51820\n");
        var vpn = new VpnService();

        vpn.Import(conf);

        // The tunnel is named from the file name without .conf, with each space and bracket turned
        // into "_": "home office (nl)" becomes "home_office__nl_".
        var t = Assert.Single(vpn.GetTunnels(), t => t.Name == "home_office__nl_");
        Assert.Equal(("vpn.example.net:51820", false), (t.Endpoint, t.Connected));
    }
}
