/*
 * Lays out a mail-client profile with one POP account and a Junk folder, then checks the
 * junk-sender scan and the sync that writes filter rules from it. The constructor runs before each
 * test and rewrites the profile list, the account preferences, the Junk mailbox and its summary,
 * so each test starts from the same four messages. The sync test also talks to the backend and
 * restores the server URL after its offline step.
 */
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Tests;

/// <summary>A Thunderbird profile laid out in the test's folder, against the backend replacement.</summary>
[Collection("backend")]
public class MailShieldTests
{
    /// <summary>
    /// The account's mail folder, given in prefs.js as server1's directory; the filter rules file
    /// is read from here.
    /// </summary>
    readonly string _mail;

    public MailShieldTests()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
        var profile = Path.Combine(root, "Profiles", "t.default");
        _mail = Path.Combine(profile, "Mail", "pop.mail.example");
        Directory.CreateDirectory(_mail);
        // IsRelative=1 makes Path relative to the profile root.
        File.WriteAllText(Path.Combine(root, "profiles.ini"), "[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/t.default\n");
        // The identity's address is the one the scan must treat as the user's own.
        File.WriteAllText(Path.Combine(profile, "prefs.js"),
            $"user_pref(\"mail.server.server1.directory\", \"{_mail}\");\n" +
            "user_pref(\"mail.server.server1.type\", \"pop3\");\n" +
            "user_pref(\"mail.server.server1.userName\", \"me@mail.example\");\n" +
            "user_pref(\"mail.server.server1.hostname\", \"pop.mail.example\");\n" +
            "user_pref(\"mail.identity.id1.useremail\", \"me@mail.example\");\n");
        // Two messages come from the prize sender, one from the user's own address and one from
        // friends.example. The first From splits the name into two Q-encoded words; under RFC 2047
        // the space between them is dropped and "_" decodes as a space, giving "Prize Team", the
        // same name as the second message.
        File.WriteAllText(Path.Combine(_mail, "Junk"),
            "From - Mon Jan 01 00:00:00 2024\nFrom: =?UTF-8?Q?Prize?= =?UTF-8?Q?_Team?= <winner@prizes.example>\nSubject: You won\n\nClaim now\n\n" +
            "From - Mon Jan 01 00:00:00 2024\nFrom: Prize Team <winner@prizes.example>\nSubject: Last chance\n\nClaim\n\n" +
            "From - Tue Jan 02 00:00:00 2024\nFrom: <me@mail.example>\nSubject: note to self\n\nhi\n\n" +
            "From - Tue Jan 02 00:00:00 2024\nFrom: pal@friends.example\nSubject: lunch?\n\nhi\n");
        // The same folder's summary names the same two messages.
        File.WriteAllText(Path.Combine(_mail, "Junk.msf"), "<(83=sender)>\n<(A1=winner@prizes.example)>\n[1(^83^A1)]\n[2(^83^A1)]\n");
    }

    [Fact]
    public async Task JunkScan_FindsSendersButNotTheUsersOwn()
    {
        // The two prize messages fold into one sender with count 2, and the user's own address is
        // not listed.
        var senders = await ThunderbirdService.JunkSendersAsync();
        var prize = Assert.Single(senders, s => s.Email == "winner@prizes.example");
        Assert.Equal((2, "Prize Team"), (prize.Count, prize.Name));
        Assert.DoesNotContain(senders, s => s.Email == "me@mail.example");
        // LastScan records one folder scanned and at least two messages seen.
        Assert.Contains(ThunderbirdService.LastScan, a => a.Folders == 1 && a.Seen >= 2);
    }

    [Fact]
    public async Task SyncAndApply_LearnsBlocksAndRecordsWhatWasApplied_RemoveFilterTakesItOut()
    {
        await SpamBankClient.ChangeMyListAsync("allow", ["@friends.example"]);
        var s = AppSettings.Load(); s.TagBreachedSenders = true; s.Save();

        var steps = new Steps();
        // Steps records progress as it is reported, so its four messages can be counted straight
        // after the await.
        var r = await MailShield.SyncAndApplyAsync(learn: true, steps);

        Assert.Equal(1, r.Accounts);
        Assert.True(r.Learned >= 1);
        Assert.Equal(1, r.BreachDomains);
        var rules = File.ReadAllText(Path.Combine(_mail, "msgFilterRules.dat"));
        Assert.Contains("winner@prizes.example", rules);
        Assert.DoesNotContain("me@mail.example", rules);
        Assert.DoesNotContain("pal@friends.example", rules);
        Assert.Contains("shop.example", rules);
        Assert.Equal(r.Blocked, MailShield.BlockedCount);
        Assert.True(DateTime.Now - MailShield.LastApplied < TimeSpan.FromMinutes(1));
        Assert.Equal(4, steps.Seen.Count);

        var url = s.SpamBankUrl; s.SpamBankUrl = "http://127.0.0.1:1"; s.Save();   // the server can't be reached
        try
        {
            var offline = await MailShield.SyncAndApplyAsync(learn: true);
            Assert.Equal((1, 0, r.Blocked), (offline.Accounts, offline.Learned, offline.Blocked));   // the saved filter
        }
        finally { s.SpamBankUrl = url; s.Save(); }

        // RemoveFilter returns 1 here, and the prize sender's rule is gone from the file.
        Assert.Equal(1, ThunderbirdService.RemoveFilter());
        Assert.DoesNotContain("winner@prizes.example", File.ReadAllText(Path.Combine(_mail, "msgFilterRules.dat")));
    }
}
