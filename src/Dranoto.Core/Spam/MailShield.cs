using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Spam;

public sealed record MailShieldResult(int Accounts, int Learned, int Blocked, int Personal,
    int Community, int Allowed, int BreachDomains);


/// <summary>
/// Mail Shield keeps your mail clean without setup: it learns spammers from your Junk
/// folders, shares blocked senders with the community quarantine, and keeps senders you
/// marked "not spam" on your allow list.
/// </summary>
public static partial class MailShield
{
    static string Cache => Path.Combine(Paths.UserData, "mailshield-cache.json");

    /// <summary>
    /// Puts the senders found in your Junk folders on your personal block list -
    /// skipping your own addresses, allow-listed senders and domains, and senders
    /// already blocked. Returns how many were added.
    /// </summary>
    public static async Task<int> LearnFromJunkAsync()
    {
        var own = ThunderbirdService.Identities();
        var mine = await SpamBankClient.MyListsAsync();
        var allow = new HashSet<string>(mine.Allow, StringComparer.OrdinalIgnoreCase);
        var block = new HashSet<string>(mine.Block, StringComparer.OrdinalIgnoreCase);

        var junk = await ThunderbirdService.JunkSendersAsync();
        // Allow-listed domains are stored as "@domain", so each sender is checked both as a full
        // address and by its domain. All comparisons ignore case.
        var fresh = junk.Select(j => j.Email)
            .Where(e => !own.Contains(e) && !allow.Contains(e)
                && !allow.Contains("@" + e.Split('@').Last()) && !block.Contains(e))
            .ToList();

        // When no new sender is found, nothing is sent, counted or logged.
        if (fresh.Count > 0)
            await SpamBankClient.ChangeMyListAsync("block", fresh, null);

        if (fresh.Count > 0)
            PcStats.AddTotals(t => t.SpammersLearned += fresh.Count);

        if (fresh.Count > 0)
            History.Add("Spam", $"Mail Shield learned {fresh.Count} new spammer(s) from your Junk folders");
        return fresh.Count;
    }

    static string ReportedFile => Path.Combine(Paths.UserData, "reported-senders.json");

    /// <summary>
    /// Reports the senders caught by your Junk folders and filters to the community
    /// quarantine - at most <paramref name="max"/> per run, each sender only once.
    /// Needs sharing switched on (Settings) and the community set up. Never reports
    /// your own addresses or domains, or allow-listed senders.
    /// </summary>
    public static async Task<int> ShareBlockedAsync(int max = 25)
    {
        // Sharing is opt-in. If the setting is off or the community isn't configured, nothing is
        // read or sent and 0 is returned.
        if (!AppSettings.Load().ShareBlockedSpam || !SpamBankClient.Configured) return 0;

        HashSet<string> done;
        try
        {
            // The reported-senders file prevents repeat reports across runs. If it is missing or
            // unreadable, an empty set is used.
            done = File.Exists(ReportedFile)
                ? new HashSet<string>(
                    JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ReportedFile)) ?? new(),
                    StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch { done = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }

        var own = ThunderbirdService.Identities();
        var ownDomains = own.Select(o => o.Split('@').Last()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mine = await SpamBankClient.MyListsAsync();
        var allow = new HashSet<string>(mine.Allow, StringComparer.OrdinalIgnoreCase);

        var junk = await ThunderbirdService.JunkSendersAsync();
        // Keeps one display name per address, ignoring case; the first name seen wins.
        var names = junk.GroupBy(j => j.Email, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

        // Take(max) runs after every filter, so skipped senders don't count towards the per-run
        // limit.
        var fresh = junk
            .Where(j => j.Source is "junk" or "filter")            // the two reliable signals
            .Select(j => j.Email)
            .Where(e => e.Contains('@') && !e.StartsWith('@') && !done.Contains(e)
                && !own.Contains(e) && !allow.Contains(e)          // never report yourself or allow-listed senders
                && !allow.Contains("@" + e.Split('@').Last())
                && !ownDomains.Contains(e.Split('@').Last()))      // never report your own domain
            .Take(max)
            .ToList();

        int n = 0;
        // The first failed report ends the run, and the remaining senders are left for the next
        // run.
        foreach (var e in fresh)
        {
            var display = names.GetValueOrDefault(e);
            // A name in brackets or one containing an address is sent as no name.
            if (display is { } d && (d.StartsWith('(') || d.Contains('@'))) display = null;
            try
            {
                await SpamBankClient.ReportAsync(e, "Marketing spam", "", "dranoto-mailshield", display);
                n++;
                // A sender is marked as reported only after its report succeeded.
                done.Add(e);
                // Each report waits 2.5 s, so a full run of 25 takes at least 62.5 s.
                await Task.Delay(2500);   // rate-limit friendly
            }
            catch (Exception ex) { Log.Warn("Share spam: " + ex.Message); break; }
        }

        // Saved even after a failure, so successful reports are remembered. A failed write is
        // ignored.
        try { File.WriteAllText(ReportedFile, JsonSerializer.Serialize(done.ToList())); } catch { }
        if (n > 0) History.Add("Spam", $"Added {n} blocked sender(s) to the Spam Quarantine");
        return n;
    }

    /// <summary>
    /// Cleans up mistakes already made: genuine senders found in Deleted folders are
    /// taken off your personal block list and your public reports of them are
    /// withdrawn. Returns how many were unblocked.
    /// </summary>
    public static async Task<int> CleanDeletedMistakesAsync()
    {
        // A fresh scan, so LastDeletedRejected is current.
        await ThunderbirdService.JunkSendersAsync();
        // Only entries shaped like addresses are used.
        var wrong = ThunderbirdService.LastDeletedRejected.Where(e => e.Contains('@') && !e.StartsWith('@')).ToList();
        if (wrong.Count == 0) return 0;

        var mine = await SpamBankClient.MyListsAsync();
        var onList = wrong.Where(e => mine.Block.Contains(e, StringComparer.OrdinalIgnoreCase)).ToList();
        if (onList.Count > 0) await SpamBankClient.ChangeMyListAsync("block", null, onList);

        // Withdraws reports for every genuine sender found, not only those still on the block
        // list.
        int withdrawn = await WithdrawAsync(wrong);
        if (onList.Count + withdrawn > 0)
        {
            History.Add("Spam", $"Mail Shield repair: {onList.Count} genuine sender(s) from Deleted folders unblocked, {withdrawn} public report(s) withdrawn");
            // Only the list changed - re-sync while Thunderbird is closed.
            if (!ThunderbirdService.Running)
                try { await SyncAndApplyAsync(false); } catch { }
        }
        // Counts unblocked senders only, not withdrawn reports.
        return onList.Count;
    }

    /// <summary>
    /// Publicly withdraws community reports previously made by this Dranoto copy for
    /// the given senders, and forgets them as reported. Returns how many were withdrawn.
    /// </summary>
    public static async Task<int> WithdrawAsync(IEnumerable<string> senders)
    {
        HashSet<string> done;
        try
        {
            done = File.Exists(ReportedFile)
                ? new HashSet<string>(
                    JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ReportedFile)) ?? new(),
                    StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch { done = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }

        // Only senders this copy reported can be withdrawn. Matching ignores case.
        var mine = senders.Where(done.Contains).ToList();
        if (mine.Count == 0) return 0;

        int n = 0;
        try { n = await SpamBankClient.WithdrawReportsAsync(mine); }
        catch (Exception ex) { Log.Warn("Withdraw: " + ex.Message); return 0; }   // keep in `done` to retry later
        // Senders are forgotten once the withdrawal call returns, whatever count it reports.
        foreach (var e in mine) done.Remove(e);
        try { File.WriteAllText(ReportedFile, JsonSerializer.Serialize(done.ToList())); } catch { }
        return n;
    }

    /// <summary>
    /// "Not spam" - the true opposite of a spam mark. The senders are put on your
    /// allow list, and any public community reports you've made for them are
    /// withdrawn too.
    /// </summary>
    public static async Task NotSpamAsync(IEnumerable<string> senders)
    {
        // Entries without '@' are dropped, and addresses differing only in case count once.
        var list = senders.Where(e => e.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return;
        // The allow entry is added before any reports are withdrawn.
        await SpamBankClient.ChangeMyListAsync("allow", list, null);
        await WithdrawAsync(list);
        History.Add("Spam", $"Marked {list.Count} sender(s) as not spam - they'll always reach your inbox");
        // The filter is re-applied only while Thunderbird is closed, and failures are ignored.
        if (!ThunderbirdService.Running)
            try { await SyncAndApplyAsync(false); } catch { }
    }

    /// <summary>How many senders the cached filter blocks.</summary>
    public static int BlockedCount
    {
        get
        {
            try
            {
                if (!File.Exists(Cache)) return 0;
                // Any read or parse failure shows as 0 blocked.
                var f = JsonSerializer.Deserialize<SpamBankClient.MyFilter>(File.ReadAllText(Cache));
                return f?.Block.Count ?? 0;
            }
            catch { return 0; }
        }
    }

    /// <summary>When the mail filter file was last written.</summary>
    public static DateTime? LastApplied
    {
        get
        {
            var file = Path.Combine(Paths.UserData, ".tbfilter");
            // Local write time. Null until the filter file has been written.
            return File.Exists(file) ? File.GetLastWriteTime(file) : null;
        }
    }
}
