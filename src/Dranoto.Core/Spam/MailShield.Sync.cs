using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Spam;

public static partial class MailShield
{
    /// <summary>
    /// Learns from the Junk folders when asked, takes this account's filter (personal list plus,
    /// unless switched off, the community list; the last one kept when offline), writes it into
    /// every Thunderbird account and records when and what was applied.
    /// </summary>
    public static async Task<MailShieldResult> SyncAndApplyAsync(bool learn = false, IProgress<string>? progress = null)
    {
        var learned = 0;
        if (learn)
        {
            progress?.Report("Learning spammers from your Junk folders…");
            try { learned = await LearnFromJunkAsync(); }
            catch (Exception ex) { Log.Warn("Mail Shield: couldn't learn from Junk - " + ex.Message); }
        }

        progress?.Report("Fetching your block list and the known-spam list…");
        SpamBankClient.MyFilter filter;
        try
        {
            filter = await SpamBankClient.MyFilterAsync();
            File.WriteAllText(Cache, JsonSerializer.Serialize(filter));
        }
        catch (Exception ex) when (File.Exists(Cache))
        {
            Log.Warn("Mail Shield: using the saved filter - " + ex.Message);
            filter = JsonSerializer.Deserialize<SpamBankClient.MyFilter>(File.ReadAllText(Cache)) ?? new();
        }

        var tag = AppSettings.Load().TagBreachedSenders;
        progress?.Report("Protecting your mail accounts…");
        var accounts = ThunderbirdService.ApplyProtection(new MailProtection
        {
            Block = filter.Block, Allow = filter.Allow, BreachedDomains = filter.BreachedDomains, TagBreaches = tag,
        });
        File.WriteAllText(Path.Combine(Paths.UserData, ".tbfilter"), DateTime.Now.ToString("o"));
        progress?.Report($"Mail Shield applied to {accounts} account(s)");
        return new MailShieldResult(accounts, learned, filter.Block.Count, filter.PersonalCount, filter.CommunityCount,
            filter.Allow.Count, tag ? filter.BreachedDomains.Count : 0);
    }
}
