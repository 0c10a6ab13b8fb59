/*
 * Scores a pasted message, link, email address or phone number for scam signs and returns a
 * verdict capped at 100 with its reasons. CheckAsync pulls links, email addresses and phone
 * numbers out of the input, runs CheckUrl and CheckDomain on them, matches the Phrases patterns,
 * and then asks the spam bank and the Threat Vault. QuickSender reuses CheckDomain and Phrases for
 * a mail sender without any network call. Both sum their score through a local Add that ignores a
 * reason already given. CheckDomain's look-alike test rests on the Brands table of legitimate
 * domains.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Dranoto.Core.Util;

namespace Dranoto.Core.Spam;

/// <summary>
/// Checks a message, link, sender, phone number or email address for scam signs.
///
/// The checks are rule based. They look for the things scams actually use:
/// pretending to be a brand, look-alike web addresses, urgency and threats, and
/// requests for codes or card details. Where configured, the community spam bank
/// and the Threat Vault are also asked. The result is a 0-100 risk score with the
/// reasons listed in plain English.
///
/// Because "googIe.com" and "paypaI.com" can only be spotted by comparing against
/// known brands, there's a built-in list of the senders/domains most often copied
/// (the UK's HMRC/DVLA/Royal Mail/DPD/DHL, the big banks, Microsoft, Apple, Google,
/// Amazon, PayPal, Netflix, WhatsApp, etc.).
/// </summary>
public static class ScamChecker
{
    /// <summary>Brand -> the domains (and parent companies) that legitimately use it.</summary>
    private static readonly Dictionary<string, string[]> Brands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["paypal"]      = new[] { "paypal.com", "paypal.co.uk", "paypal.me" },
        ["amazon"]      = new[] { "amazon.com", "amazon.co.uk", "amazonaws.com", "amazon.de" },
        ["microsoft"]   = new[] { "microsoft.com", "live.com", "outlook.com", "office.com",
                                  "microsoftonline.com", "windows.com" },
        ["apple"]       = new[] { "apple.com", "icloud.com" },
        ["netflix"]     = new[] { "netflix.com" },
        ["ionos"]       = new[] { "ionos.com", "ionos.co.uk", "ionos.de", "1and1.com" },
        ["hmrc"]        = new[] { "gov.uk" },
        ["dvla"]        = new[] { "gov.uk" },
        ["royalmail"]   = new[] { "royalmail.com", "royalmail.co.uk" },
        ["evri"]        = new[] { "evri.com" },
        ["dpd"]         = new[] { "dpd.co.uk", "dpd.com" },
        ["dhl"]         = new[] { "dhl.com", "dhl.co.uk" },
        ["barclays"]    = new[] { "barclays.co.uk", "barclays.com" },
        ["hsbc"]        = new[] { "hsbc.co.uk", "hsbc.com" },
        ["lloyds"]      = new[] { "lloydsbank.com", "lloydsbank.co.uk" },
        ["natwest"]     = new[] { "natwest.com" },
        ["santander"]   = new[] { "santander.co.uk", "santander.com" },
        ["nationwide"]  = new[] { "nationwide.co.uk" },
        ["halifax"]     = new[] { "halifax.co.uk" },
        ["monzo"]       = new[] { "monzo.com" },
        ["revolut"]     = new[] { "revolut.com" },
        ["google"]      = new[] { "google.com", "google.co.uk", "gmail.com", "youtube.com" },
        ["facebook"]    = new[] { "facebook.com", "fb.com", "meta.com" },
        ["instagram"]   = new[] { "instagram.com" },
        ["whatsapp"]    = new[] { "whatsapp.com", "whatsapp.net" },
        ["ebay"]        = new[] { "ebay.com", "ebay.co.uk" },
        ["dropbox"]     = new[] { "dropbox.com" },
        ["docusign"]    = new[] { "docusign.com", "docusign.net" },
        ["coinbase"]    = new[] { "coinbase.com" },
        ["binance"]     = new[] { "binance.com" },
        ["tvlicensing"] = new[] { "tvlicensing.co.uk" },
        ["ee"]          = new[] { "ee.co.uk" },
        ["bt"]          = new[] { "bt.com" },
        ["vodafone"]    = new[] { "vodafone.co.uk", "vodafone.com" },
        ["o2"]          = new[] { "o2.co.uk" },
        ["norton"]      = new[] { "norton.com" },
        ["mcafee"]      = new[] { "mcafee.com" },
        ["dranoto"]     = new[] { "dranotoav.example" },
    };

    /// <summary>Domain endings used heavily for scam sites.</summary>
    private static readonly string[] RiskyTlds = { "top", "xyz", "icu", "click", "zip", "mov", "cfd",
        "sbs", "rest", "quest", "buzz", "monster", "cyou", "lol", "bond", "tk", "ml", "ga", "cf", "gq",
        "work", "live", "shop", "support", "online", "site", "fun", "info", "cam", "loan", "win", "bid" };

    private static readonly string[] Shorteners = { "bit.ly", "tinyurl.com", "t.co", "goo.gl", "ow.ly",
        "is.gd", "cutt.ly", "rebrand.ly", "shorturl.at", "rb.gy", "t.ly", "tiny.cc", "s.id", "qrco.de" };

    /// <summary>
    /// Compared with the registrable domain, so a mail host such as mx.gmail.com still counts as
    /// gmail.com.
    /// </summary>
    private static readonly string[] FreeMail = { "gmail.com", "outlook.com", "hotmail.com", "yahoo.com",
        "aol.com", "icloud.com", "proton.me", "protonmail.com", "gmx.com", "mail.com", "yandex.com", "live.com" };

    /// <summary>Things scams say. Each pattern and how much it adds to the score.</summary>
    private static readonly (string Pattern, string Note, int Score)[] Phrases =
    {
        (@"\b(account|service|mailbox|card).{0,25}(suspend|locked|disabled|terminat|deactivat)", "Threatens to suspend or lock an account", 20),
        (@"\b(verify|confirm|update|validate).{0,30}(account|identity|details|payment|password|billing)", "Asks you to 'verify' or 'update' details", 20),
        (@"\b(within|in)\s+(24|48|12)\s*h|\burgent|immediately|final (notice|warning)|last chance|act now", "Pressure to act urgently", 15),
        (@"gift ?cards?|itunes card|google play card|steam card", "Asks for gift cards - no real company does this", 35),
        (@"\b(bitcoin|crypto|usdt|wallet address|btc)\b", "Mentions crypto payment", 20),
        (@"(parcel|package|delivery).{0,40}(fee|held|failed|redeliver|customs)", "Parcel fee / failed delivery story", 25),
        (@"\b(tax )?refund\b|you are owed|unclaimed|compensation", "Promises a refund or money owed", 15),
        (@"(\bwon\b(?!['’]t)|winner|prize|lottery|congratulations)", "Says you've won something", 20),
        (@"(password|\bpin\b|one[- ]time (code|passcode)|\botp\b|security code)", "Asks for a password or security code", 25),
        (@"(hi mum|hi dad|new number|lost my phone)", "'Hi Mum/Dad, new number' scam pattern", 50),
        (@"(webcam|recorded you|pornographic|adult site).{0,60}", "Sextortion threat", 40),
        (@"(remote access|anydesk|teamviewer|ultraviewer|quick ?assist)", "Asks you to install remote-access software", 35),
        (@"(invoice|payment).{0,30}(overdue|failed|declined|unpaid)", "Fake unpaid invoice / failed payment", 20),
        (@"(win(dows)?\s*\+\s*r|press.{0,20}(windows key|win key)|open (the )?run (box|dialog)|paste.{0,30}(terminal|powershell|run box|command prompt)|ctrl\s*\+\s*v.{0,30}enter)",
         "Tells you to paste something into Windows - the 'ClickFix' trick", 60),
        (@"(i am not a robot|verify you are human|human verification).{0,80}(press|paste|run|win)",
         "Fake 'I am not a robot' check that asks you to run something", 50),
        (@"(it'?s me|this is (your )?(son|daughter|mum|mom|dad|grandson|granddaughter|boss)).{0,80}(money|transfer|bail|hospital|urgent|help)",
         "Urgent money request from 'family' or 'your boss' - classic voice-clone/deepfake script", 35),
        (@"(keep (this|it) (between us|secret|confidential)|don'?t tell (anyone|mum|dad))", "Asks you to keep it secret - a pressure tactic", 25),
        (@"(new bank details|changed (our|my) bank|updated (account|bank) details)", "Says bank details have changed - payment redirection fraud", 40),
        (@"\b(safe account|move your money)", "Asks you to move money to a 'safe account'", 45),
        (@"\b(bank transfer|send (me )?money|pay (me|now))", "Asks for a bank transfer or payment", 15),
    };

    /// <summary>How brand keys are written when shown to the user.</summary>
    static readonly Dictionary<string, string> Display = new(StringComparer.OrdinalIgnoreCase)
    {
        ["paypal"] = "PayPal", ["ionos"] = "IONOS", ["hmrc"] = "HMRC", ["dvla"] = "DVLA",
        ["royalmail"] = "Royal Mail", ["dpd"] = "DPD", ["dhl"] = "DHL", ["hsbc"] = "HSBC",
        ["natwest"] = "NatWest", ["ebay"] = "eBay", ["docusign"] = "DocuSign",
        ["tvlicensing"] = "TV Licensing", ["ee"] = "EE", ["bt"] = "BT", ["o2"] = "O2",
        ["mcafee"] = "McAfee", ["whatsapp"] = "WhatsApp",
    };

    /// <summary>
    /// Returns the capped score, the detected kind, a display value and the reasons, plus the spam
    /// bank result when a lookup came back.
    /// </summary>
    public static async Task<ScamVerdict> CheckAsync(string input)
    {
        // Null is treated as empty; an empty input finds no links, addresses or numbers and scores
        // 0 as Text.
        input = (input ?? "").Trim();
        var reasons = new List<string>();
        int risk = 0;
        // Adds the score only the first time a reason text appears; e.g. two http links give one
        // 'isn't secure' reason and +10, not +20.
        void Add(int s, string why) { if (!reasons.Contains(why)) { reasons.Add(why); risk += s; } }

        // what kind of thing is this?
        var urls = Regex.Matches(input,
            @"(https?://[^\s<>""']+|www\.[^\s<>""']+|\b[a-z0-9][a-z0-9\-]{0,62}(\.[a-z0-9\-]{1,63})*\.(com|co\.uk|uk|net|org|io|info|biz|xyz|top|icu|click|shop|online|site|live|app|me|ly|gl|gd|at|co|support|cfd|sbs|zip|mov)(/[^\s]*)?)",
            RegexOptions.IgnoreCase)
            .Select(m => m.Value.TrimEnd('.', ',', ')', ']')).Distinct().ToList();

        var emails = Regex.Matches(input, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")
            .Select(m => m.Value).Distinct().ToList();
        urls.RemoveAll(u => !u.Contains("://") && !u.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            && emails.Any(e => e.EndsWith("@" + u, StringComparison.OrdinalIgnoreCase) || e.Contains(u, StringComparison.OrdinalIgnoreCase)));

        // Runs of digits, spaces, dashes and brackets are kept only if they hold 9 to 15 digits,
        // so short codes and amounts fall out.
        var phones = Regex.Matches(input, @"(\+?\d[\d\s\-()]{7,}\d)")
            .Select(m => m.Value.Trim()).Where(p => { int d = p.Count(char.IsDigit); return d >= 9 && d <= 15; })
            .Distinct().ToList();

        // Any input with a space and over 60 characters is a Message even if it contains links;
        // shorter input is named by the first kind found, in the order link, email, phone.
        string kind = input.Contains(' ') && input.Length > 60 ? "Message"
            : urls.Count > 0 ? "Link"
            : emails.Count > 0 ? "Email address"
            : phones.Count > 0 ? "Phone number"
            : "Text";
        // A long message is summarised by its length instead of being echoed back.
        string value = kind == "Message" ? $"{input.Length} characters" : input;

        // At most 10 links and 5 addresses are checked; Split('@')[1] is the domain because the
        // email pattern allows no second '@'.
        foreach (var u in urls.Take(10)) CheckUrl(u, Add);
        foreach (var e in emails.Take(5)) CheckDomain(e.Split('@')[1], Add, e);

        // Phrase rules run only on input containing a space, so a lone link or address is not
        // matched against words like 'verify' or 'secure' inside its own text.
        if (input.Contains(' '))
            foreach (var (p, note, s) in Phrases)
                if (Regex.IsMatch(input, p, RegexOptions.IgnoreCase)) Add(s, note);

        // hidden / zero-width / right-to-left characters used to disguise text
        if (input.Any(c => c is '\u200B' or '\u200C' or '\u200D' or '\u202E' or '\u2060'))
            Add(30, "Contains hidden or right-to-left characters used to disguise text");

        // community spam bank (only if configured)
        SpamLookup? community = null;
        // Only one value goes to the spam bank: the first email, else the first phone, else
        // 'check@' plus the first link's host, so a link is looked up by its domain.
        var key = emails.FirstOrDefault() ?? phones.FirstOrDefault() ?? (urls.Count > 0 ? "check@" + Host(urls[0]) : null);
        if (key != null && SpamBankClient.Configured)
        {
            // Any failure of the lookup is logged and the check carries on with the rule-based
            // score.
            try
            {
                community = await SpamBankClient.LookupAsync(key);
                // The three verdicts are exclusive; 'unknown' or any other value adds nothing
                // here, but DomainReports is still weighed below.
                if (community.Verdict == "spam")
                    Add(70, $"Reported by {community.Reporters} people in the Dranoto Spam Quarantine ({string.Join(", ", community.Categories.Select(c => c.Category))})");
                else if (community.Verdict == "likely_spam")
                    Add(50, $"Reported {community.Reports} time(s) in the Dranoto Spam Quarantine");
                else if (community.Verdict == "suspicious")
                    Add(30, "Already reported to the Dranoto Spam Quarantine (not yet confirmed)");
                // The property pattern is false for null, so a missing domain count adds nothing;
                // 3 or more reports on the domain add 30.
                if (community.DomainReports is > 2)
                    Add(30, $"{community.DomainReports} other addresses on that domain have been reported as spam");
            }
            catch (Exception ex) { Log.Warn("Scam check lookup: " + ex.Message); }
        }

        // Threat Vault for any URLs
        foreach (var u in urls.Take(3))
        {
            // Only the first three links are sent to the Threat Vault; a null result adds nothing.
            var tv = await Security.ThreatVault.CheckAsync(u);
            if (tv?.Verdict == "malicious")
                Add(80, $"On the Dranoto Threat Vault: {tv.Matches.FirstOrDefault()?.CategoryLabel ?? "malicious"} (confidence {tv.Score}%)");
            else if (tv?.Verdict == "suspicious")
                Add(45, "Reported to the Dranoto Threat Vault (" + tv.Matches.FirstOrDefault()?.CategoryLabel + ")");
        }

        // phone-number specifics
        if (phones.Count > 0 && Regex.IsMatch(phones[0], @"^(\+44\s*\(?0?\)?\s*|0)(9|871|872|873|70)"))
            Add(25, "Premium-rate or 'personal' (070) number - often used by scammers");
        // Adds 10 only when the settings country is GB, the input is a long Message and its first
        // number has a foreign + prefix, e.g. '+234 801 234 5678' in a text.
        if (phones.Count > 0 && phones[0].StartsWith("+") && !phones[0].StartsWith("+44")
            && AppSettings.Load().Country == "GB" && kind == "Message")
            Add(10, "Overseas number in a message claiming to be local");

        // The History label uses the uncapped total, with 70 and 35 as the dangerous and
        // suspicious cut-offs.
        History.Add("Spam", "Scam check (" + kind + "): " + (risk >= 70 ? "dangerous" : risk >= 35 ? "suspicious" : "no warning signs"));
        PcStats.AddTotals(t => t.ScamChecks++);

        // The cap is applied only here because the weights can sum past 100: a malicious Threat
        // Vault hit plus a confirmed spam bank match is already 150.
        return new ScamVerdict(Math.Min(100, risk), kind, value, reasons, community);
    }

    // ---------- sender-header check for the mail client ----------

    /// <summary>Quick check on a sender address (and display name) for an incoming message.</summary>
    public static (int Score, List<string> Reasons) QuickSender(string email, string name, IEnumerable<string> subjects)
    {
        var reasons = new List<string>();
        int risk = 0;
        void Add(int s, string why) { if (!reasons.Contains(why)) { reasons.Add(why); risk += s; } }

        // Lower-casing here lets the brand and local-part patterns below use lower case only.
        email = (email ?? "").Trim().ToLowerInvariant();
        int at = email.LastIndexOf('@');
        // No '@', or one at the very start, leaves no local part to judge, so the score is 0 with
        // no reasons.
        if (at <= 0) return (0, reasons);
        var local = email[..at];
        var domain = email[(at + 1)..];

        // The domain goes through the same look-alike test as links, but with the sender wording
        // and a weight of 70 for a brand mismatch.
        CheckDomain(domain, Add, email);

        // display name claims a brand the address isn't from
        if (!string.IsNullOrWhiteSpace(name))
        {
            // The name is reduced to lower-case letters and digits, so 'Pay Pal' and 'Pay-Pal'
            // both become paypal.
            var n = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]", "");
            var reg = Registrable(domain);
            foreach (var (brand, okDomains) in Brands)
            {
                // Brand keys under four letters are skipped so short keys like 'ee' or 'bt' don't
                // match inside ordinary names.
                if (brand.Length < 4 || !n.Contains(brand)) continue;
                // Stops at the first brand whose domains don't fit, so this adds 45 at most once;
                // a brand whose domain does fit just moves on to the next brand.
                if (!okDomains.Any(r => reg == r || domain.EndsWith("." + r)))
                {
                    Add(45, "Name says " + Cap(brand) + " but the address is " + reg);
                    break;
                }
            }
            // Covers zero-width space, non-joiner and joiner, word joiner and right-to-left
            // override.
            if (Regex.IsMatch(name, @"[\u200B-\u200D\u2060\u202E]"))
                Add(30, "Hidden characters in the sender name");
        }

        // local-part weirdness
        if (Regex.IsMatch(local, @"^[a-z0-9]{14,}$") && Regex.Matches(local, @"\d").Count >= 4)
            Add(15, "Random-looking address");
        // Example: 'security-01' or 'noreply123' counts as throwaway; 'support' alone does not,
        // since two or more digits must follow.
        if (Regex.IsMatch(local, @"(no-?reply|support|security|billing|account|verify|update|service)[-._]?\d{2,}"))
            Add(10, "Throwaway 'support'-style address");

        // subject phrases (sender context)
        foreach (var subj in (subjects ?? Enumerable.Empty<string>()).Take(8))
        {
            if (string.IsNullOrWhiteSpace(subj)) continue;
            foreach (var (p, note, s) in Phrases)
                if (Regex.IsMatch(subj, p, RegexOptions.IgnoreCase)) Add(s, note);
            // Only fires when an earlier check already raised the score, and the shared reason
            // text limits it to +5 however many subjects repeat it.
            if (Regex.IsMatch(subj, @"(^|\s)(re|fwd?):\s*(re|fwd?):", RegexOptions.IgnoreCase) && risk > 0)
                Add(5, "Fake reply/forward chain");
        }

        return (Math.Min(100, risk), reasons);
    }

    // ---------- presentation helpers ----------

    static string Host(string url)
    {
        // Bare hosts get a scheme so Uri can parse them; if parsing still fails the raw text is
        // returned as the host.
        if (!url.Contains("://")) url = "http://" + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : url;
    }

    // ---------- link analysis ----------

    static string Registrable(string host)
    {
        // crude registrable-domain: keep last two labels, e.g. micros0ft.com or login.micros0ft.co.uk
        var parts = host.Split('.');
        // Keeps three labels for a two-letter country ending under co, org, gov, ac, com or net:
        // login.micros0ft.co.uk gives micros0ft.co.uk.
        if (parts.Length >= 3 && parts[^2] is "co" or "org" or "gov" or "ac" or "com" or "net" && parts[^1].Length == 2)
            return string.Join('.', parts[^3..]);
        // Otherwise the last two labels, so login.micros0ft.com gives micros0ft.com; a
        // single-label host comes back unchanged.
        return parts.Length >= 2 ? string.Join('.', parts[^2..]) : host;
    }

    /// <summary>
    /// Scores one link through the add callback; its weights stack with those CheckDomain adds for
    /// the same host.
    /// </summary>
    static void CheckUrl(string url, Action<int, string> add)
    {
        var raw = url;
        if (!url.Contains("://")) url = "http://" + url;
        // A link Uri can't parse is ignored and adds nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
        var host = u.Host.ToLowerInvariant();

        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            add(10, "Link isn't secure (http, not https)");
        if (u.UserInfo.Length > 0 || raw.Contains("@"))
            add(35, "Link hides its real destination with an '@'");
        if (IPAddress.TryParse(host, out _))
            add(40, "Link goes to a raw IP address instead of a website name");
        if (Shorteners.Contains(host))
            add(20, "Shortened link (" + host + ") hides where it really goes");
        // Four dots means five or more labels, e.g. paypal.com.secure.login.top.
        if (host.Count(ch => ch == '.') >= 4)
            add(15, "Unusually many sub-domains (a common disguise)");
        if (raw.Length > 200)
            add(5, "Very long, padded link");

        // True when CheckDomain judged the host a brand fake or a one-letter misspelling, which
        // also unlocks the sign-in rule below.
        bool lookalike = CheckDomain(host, add);

        // login/account path on an unrelated domain is a very strong tell
        var path = u.AbsolutePath + u.Query;
        // Sign-in words may be in the host or the path. They only count on a look-alike domain, or
        // when the path names a brand key of four or more letters that the host doesn't belong to.
        if (Regex.IsMatch(host + path, @"(login|signin|sign-in|verify|secure|account|update|wallet|banking|password)", RegexOptions.IgnoreCase)
            && (lookalike || Brands.Where(b => b.Key.Length >= 4 && !b.Value.Any(r => host == r || host.EndsWith("." + r)))
                .Any(b => path.Contains(b.Key, StringComparison.OrdinalIgnoreCase))))
            add(25, "It's a sign-in or 'verify' page on a website that doesn't belong to the company");
    }

    /// <summary>Flags look-alike domains. Returns true if it reads like a deliberate fake.</summary>
    static bool CheckDomain(string host, Action<int, string> add, string? email = null)
    {
        // Trailing dots are removed so 'paypal.com.' compares equal to paypal.com.
        host = host.ToLowerInvariant().TrimEnd('.');

        // A label starting with xn-- is punycode, the form non-Latin look-alike letters take in a
        // host.
        if (host.StartsWith("xn--") || host.Contains(".xn--"))
            add(40, host + " uses look-alike foreign letters (punycode)");

        // The risky-ending, legitimacy and misspelling tests use the registrable domain; the brand
        // mention itself is searched across the whole host.
        string reg = Registrable(host);
        var firstLabel = reg.Split('.')[0];
        // For x.co.uk this is uk, so only endings listed in RiskyTlds that stand alone are
        // flagged.
        var tld = reg.Split('.')[^1];

        if (RiskyTlds.Contains(tld))
            add(15, "." + tld + " domains are cheap and heavily used for scams");

        // strip the trick characters people use to fake letters
        string squashed = host.Replace("0", "o").Replace("1", "l").Replace("rn", "m").Replace("vv", "w");
        // Joining the labels finds a brand split by dots or hyphens, e.g. pay-pal.top gives
        // paypaltop, which contains paypal.
        string normal = Regex.Replace(squashed, @"[\-.]", "");
        // Brand keys shorter than four letters must be a whole label: dpd-parcel.com matches dpd,
        // but debt-help.com does not match bt.
        var labels = Regex.Split(squashed, @"[\-.]");

        foreach (var (brand, okDomains) in Brands)
        {
            bool mentionsBrand = brand.Length >= 4
                ? normal.Contains(brand.ToLowerInvariant())
                : labels.Contains(brand.ToLowerInvariant());
            if (!mentionsBrand) continue;

            // Legitimate if the registrable domain or host is one of the brand's domains or the
            // host sits under one; e.g. login.microsoftonline.com is legitimate for microsoft.
            bool legit = okDomains.Any(r => reg == r || host.EndsWith("." + r) || host == r);
            // A legitimate match ends the whole check with false, so no later brand, misspelling
            // or free-mail test runs for that host.
            if (legit) return false;

            // A brand named on a foreign domain scores 50 for a link and 70 for a sender.
            add(email == null ? 50 : 70,
                email == null
                    ? "Pretends to be " + Cap(brand) + " but the website is " + reg
                    : "Claims to be " + Cap(brand) + " but is sent from " + reg);
            // Traced: paypa1.com squashes to paypal.com, names paypal on the wrong domain (+50)
            // and differs from the host as given (+15).
            if (squashed != host) add(15, "Swaps letters for look-alikes (1 for l, 0 for o, rn for m)");
            // Only the first brand found is reported.
            return true;
        }

        // close misspelling of a well-known brand (edit distance 1)
        foreach (var brand in Brands.Keys.Where(b => b.Length >= 5))
        {
            // Reached only when no brand is named in the host; compares the unsquashed first label
            // with brands of five or more letters, so amazom.com is one edit from amazon and
            // scores 50.
            if (firstLabel != brand && Distance(firstLabel, brand) == 1)
            {
                add(50, reg + " is one letter away from " + Cap(brand));
                return true;
            }
        }

        // a free-mail address claiming to be a company
        if (email != null && FreeMail.Contains(reg))
        {
            var display = email.Split('@')[0];
            // Brand keys of four or more letters are joined into one alternation; being plain
            // letters and digits they need no escaping.
            if (Regex.IsMatch(display, string.Join('|', Brands.Keys.Where(b => b.Length >= 4)), RegexOptions.IgnoreCase))
                add(35, "A company name on a free " + reg + " address - real companies don't email from these");
        }
        // False means no deliberate fake was found, though punycode, risky-ending or free-mail
        // reasons may still have been added.
        return false;
    }

    /// <summary>
    /// Known keys use their set spelling (hmrc gives HMRC); others are title-cased, so amazon gives
    /// Amazon.
    /// </summary>
    static string Cap(string s) => Display.TryGetValue(s, out var d) ? d : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s);

    /// <summary>
    /// Levenshtein edit distance, built as a table of costs between every pair of prefixes.
    /// </summary>
    static int Distance(string a, string b)
    {
        // Lengths more than one apart are at least two edits away, so 2 is returned without
        // building the table; the caller only tests for exactly 1.
        if (Math.Abs(a.Length - b.Length) > 1) return 2;
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        // Each cell takes the cheapest of a deletion, an insertion, or a match or substitution
        // from the neighbouring cells.
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                   d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }
}
