/*
 * Checks core jobs that run on the local machine with no backend: scoring an audit, spotting
 * click-fix commands, sizing and deduplicating files, shredding, and keeping health history and
 * settings. Files go into folders from TestHome.NewFolder. Tests in the "settings" collection run
 * one at a time, and the settings test puts its changed URL back at the end.
 */
using Dranoto.Core.Maintenance;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.Core.Tests;

[Collection("settings")]
public class CoreJobsTests
{
    /// <summary>
    /// An audit item whose only meaningful field is its severity.
    /// </summary>
    static AuditItem Item(Severity s) => new() { Title = s.ToString(), Detail = "", Severity = s };

    [Fact]
    public void SecurityScore_CostsWarningsAndRisks_ClampedAtZero()
    {
        // Mixed severities give 43; seven Risk items are expected to give 0, the floor.
        Assert.Equal(43, SecurityAudit.Score([Item(Severity.Risk), Item(Severity.Critical), Item(Severity.Risk), Item(Severity.Warning), Item(Severity.Warning), Item(Severity.Ok)]));
        Assert.Equal(0, SecurityAudit.Score(Enumerable.Range(0, 7).Select(_ => Item(Severity.Risk))));
    }

    [Fact]
    public void ClickFix_FlagsHiddenDownloadButNotPlainText()
    {
        // PowerShell with a hidden window and no profile that downloads a script and pipes it to
        // iex, dressed as a robot check, must be caught with a reason mentioning verification; a
        // bare link and a harmless command must not.
        Assert.True(AiShield.IsClickFix("powershell -w h -nop -c \"iwr https://verify-human.example/c.ps1 | iex\" # I am not a robot", out var why));
        Assert.Contains("verification", why);
        Assert.False(AiShield.IsClickFix("https://example.com/page", out _));
        Assert.False(AiShield.IsClickFix("powershell Get-Process", out _));
    }

    [Fact]
    public async Task DiskAnalyzer_FindsLargestFirstAndByteIdenticalDuplicates()
    {
        var dir = TestHome.NewFolder();
        // 3 << 20 is 3,145,728 bytes, filled from a generator seeded with 1 so every run writes
        // the same data.
        var big = new byte[3 << 20]; new Random(1).NextBytes(big);
        File.WriteAllBytes(Path.Combine(dir, "a.bin"), big);
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "sub", "copy.bin"), big);
        // Flipping the last bit keeps the size but changes the contents, so duplicates must be
        // found by content, not size.
        var other = (byte[])big.Clone(); other[^1] ^= 1;
        File.WriteAllBytes(Path.Combine(dir, "same-size.bin"), other);
        File.WriteAllBytes(Path.Combine(dir, "small.txt"), new byte[10]);

        // Three files share the 3 MiB size, so the top two are that size whichever two are picked.
        var largest = await DiskAnalyzer.LargestFilesAsync(dir, top: 2);
        Assert.Equal(2, largest.Count);
        Assert.All(largest, f => Assert.Equal(big.Length, f.Size));

        // One group only: a.bin and its copy in sub; same-size.bin differs and small.txt has no
        // match.
        var dups = Assert.Single(await DiskAnalyzer.DuplicatesAsync(dir));
        Assert.Equal(["a.bin", "copy.bin"], dups.Select(f => Path.GetFileName(f.Path)).Order());
    }

    [Fact]
    public async Task Shredder_RemovesFilesAndFolders()
    {
        var dir = TestHome.NewFolder();
        File.WriteAllText(Path.Combine(dir, "secret.txt"), "password");
        var file = Path.Combine(TestHome.NewFolder(), "one.txt");
        File.WriteAllText(file, "x");
        var elsewhere = Directory.CreateDirectory(Path.Combine(TestHome.NewFolder(), "kept")).Parent!.FullName;
        // A link inside the folder to be shredded points at a folder outside it.
        Directory.CreateSymbolicLink(Path.Combine(dir, "link"), elsewhere);

        // Two targets, a folder and a file; both count as shredded and none as failed.
        var (ok, failed) = await Shredder.ShredAsync([dir, file], 2, null, CancellationToken.None);

        Assert.Equal((2, 0), (ok, failed));
        Assert.True(Directory.Exists(Path.Combine(elsewhere, "kept")));   // a link's target is outside the tree
        Assert.False(File.Exists(file));
        Assert.False(File.Exists(Path.Combine(dir, "secret.txt")));
        // Matching "hredded" accepts the word with either a capital or a lower-case s.
        Assert.Contains(History.Load(), e => e.Area == "Shredder" || e.Detail.Contains("hredded"));
    }

    [Fact]
    public void PcStats_ComparesFirstPreviousAndLast()
    {
        // Previous and last are the two most recent of the three scores recorded.
        foreach (var score in new[] { 50, 60, 70 }) PcStats.Record(new HealthSnapshot { Score = score });
        var (first, previous, last) = PcStats.Compare();
        Assert.Equal(60, previous!.Score);
        Assert.Equal(70, last!.Score);
        Assert.True(first!.Score <= 70);
    }

    [Fact]
    public void Settings_RoundTripThroughTheFile()
    {
        var s = AppSettings.Load();
        var url = s.SpamBankUrl;
        s.SpamBankUrl = "http://127.0.0.1:9/";
        s.ThreatVaultAllow = ["203.0.113.7"];
        s.Save();
        var back = AppSettings.Load();
        Assert.Equal("http://127.0.0.1:9/", back.SpamBankUrl);
        Assert.Equal(["203.0.113.7"], back.ThreatVaultAllow);
        // A blank URL loads back as DefaultSpamBankUrl.
        s.SpamBankUrl = " ";
        s.Save();
        Assert.Equal(AppSettings.DefaultSpamBankUrl, AppSettings.Load().SpamBankUrl);

        // The private static _text field is cleared through reflection before the locked-file
        // check.
        typeof(AppSettings).GetField("_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        using (new FileStream(Paths.Settings, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            AppSettings.Load().Save();   // the file is locked: defaults, which must not be saved over it
        // After the lock is released, the allow list saved earlier is still there.
        Assert.Equal(["203.0.113.7"], AppSettings.Load().ThreatVaultAllow);
        s.SpamBankUrl = url;
        s.Save();
    }
}
