using System.Text.Json;
using System.Text.RegularExpressions;
using Dranoto.Core.Privacy;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>One row on the "your AI exposure" card, computer side.</summary>
public sealed class AiDefence
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Detail { get; init; }
    /// <summary>auto = Dranoto protects it on its own · fix = one click can do it for you · you = a habit only you can form</summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Done and Status are settable so a row can be updated after a fix.
    /// </summary>
    public bool Done { get; set; }
    public string Status { get; set; } = "";
    public string? FixLabel { get; init; }
    /// <summary>
    /// When Fix is null, the row has no one-click action.
    /// </summary>
    public Func<Task<string>>? Fix { get; init; }
    public string? Link { get; init; }
}

/// <summary>
/// AI-era defences. Spots "paste this to fix it" commands on the clipboard, turns on the Defender
/// attack-surface rules and the account lockout that shut the usual doors, flags risky AI browser
/// extensions, and lists the habits that only the user can form.
/// </summary>
public static class AiShield
{
    /// <summary>
    /// cmd counts only with /c or /k, so the bare word "cmd" in prose does not match.
    /// </summary>
    static readonly Regex Interpreter = new(
        @"\b(powershell|pwsh|mshta|cmd(\.exe)?\s*/[ck]|rundll32|regsvr32|wscript|cscript|msiexec|certutil|bitsadmin|curl(\.exe)?|wget|finger(\.exe)?|conhost|forfiles|wmic|schtasks)\b",
        RegexOptions.IgnoreCase);

    // What actually makes a pasted command dangerous: a hidden window, a pasted payload, a download-and-run.
    static readonly Regex Danger = new(
        @"(-e(nc|ncodedcommand)?\s+[A-Za-z0-9+/=]{20,}" +
        @"|-w(indowstyle)?\s+h(idden)?" +
        @"|\b(iex|invoke-expression|iwr|irm|invoke-webrequest|invoke-restmethod|downloadstring|downloadfile|frombase64string|start-bitstransfer)\b" +
        @"|\|\s*iex" +
        @"|https?://" +
        @"|\\\\[a-z0-9.\-]+\\" +                     // \\host\share - a network payload
        @"|-urlcache|/transfer|javascript:|vbscript:|/i:http|--headless|-nop\b|bypass)",
        RegexOptions.IgnoreCase);

    // The wording that only ever appears in the trick itself
    static readonly Regex Lure = new(
        @"(i am not a robot|i'm not a robot|verification (id|code)|captcha|human verification|cloudflare|recaptcha|press (win|windows)|ctrl\s*\+\s*v|fix (the )?(error|issue)|#\s*✅|✔)",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// True if this clipboard text looks like a "paste this to fix/prove/verify" command.
    /// Deliberately needs both an interpreter AND a payload, so normal copy-paste (a URL, a shortcut's
    /// target, an ordinary command) never fires.
    /// </summary>
    public static bool IsClickFix(string text, out string why)
    {
        why = "";
        // Empty text and text over 8000 characters never count.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 8000) return false;
        var t = text.Trim();
        // Both are required; an interpreter name alone or a URL alone returns false.
        if (!(Interpreter.IsMatch(t) && Danger.IsMatch(t))) return false;

        // Any newline makes the text more than one line.
        var oneLiner = !t.Contains('\n');
        var fetches = Regex.IsMatch(t, @"https?://|\\\\[a-z0-9.\-]+\\|\b(iwr|irm|downloadstring|curl|wget|bitsadmin|certutil|mshta)\b", RegexOptions.IgnoreCase);
        var hidden = Regex.IsMatch(t, @"-w(indowstyle)?\s+h(idden)?|-enc|frombase64string|--headless|-nop\b", RegexOptions.IgnoreCase);

        // It has to start a script host or run what it fetched.
        var scriptRun = Regex.IsMatch(t, @"\b(powershell|pwsh|mshta|rundll32|regsvr32|msiexec|wscript|cscript|conhost)\b", RegexOptions.IgnoreCase);
        var runsContent = Regex.IsMatch(t, @"(\|\s*(iex|sh|bash|cmd)\b|&&|&\s*start\b|\bstart\s|\.(bat|cmd|exe|ps1|hta|vbs|js|msi|scr)\b)", RegexOptions.IgnoreCase);
        // Without a script host or a way to run content, a fetch alone is not enough.
        if (!(scriptRun || runsContent)) return false;

        // Known patterns are checked only after the interpreter, payload and run gates. A match
        // then skips the one-liner and hidden rule below.
        if (SecurityTest.MatchesExtraClickFix(t)) { why = "it matches a ClickFix trick seen recently"; return true; }

        // A download counts when it is a one-liner or hidden; a hidden one-liner counts even without one.
        if (!(fetches && (oneLiner || hidden)) && !(hidden && oneLiner))
            return false;

        // Lure wording takes priority over the hidden wording in the reason shown.
        why = Lure.IsMatch(t)
            ? "it's disguised as a 'verification' step"
            : hidden ? "it runs hidden and downloads code from the internet"
                : "it downloads and runs code from the internet";
        return true;
    }

    /// <summary>The ASR rules that stop a booby-trapped document or invoice being opened in the first place.</summary>
    public static readonly (string Id, string Name, bool Auto)[] AsrRules =
    {
        ("56a863a9-875e-4185-98a7-b882c64b5ce5", "Block abuse of exploited vulnerable signed drivers", true),
        ("9e6c4e1f-7d60-472f-ba1a-a39ef669e4b2", "Block credential stealing from Windows (LSASS)", true),
        ("e6db77e5-3df2-4cf1-b95a-636979351e5b", "Block persistence through WMI event subscription", true),
        ("d3e037e1-3eb8-44c8-a917-57927947596d", "Block JavaScript/VBScript from launching downloaded programs", true),
        ("be9ba2d9-53ea-4cdc-84e5-9b1eeee46550", "Block executable content from email and webmail", true),
        ("92e97fa1-2edf-4476-bdd6-9dd0b4dddc7b", "Block Win32 API calls from Office macros", true),
        ("3b576869-a4ec-4529-8536-b80a7769e899", "Block Office apps from creating executable content", true),
        ("7674ba52-37eb-4a4f-a9a1-f0f9a1619a2c", "Block Adobe Reader from creating child processes", true),
        // Legitimate deployment and remote-management scripts can trip this one,
        // so it is left out when the rules are applied unattended.
        ("5beb7efe-fd9a-4556-801d-275e5ffc04cc", "Block execution of potentially obfuscated scripts", false),
    };

    static int AutoCount => AsrRules.Count(r => r.Auto);   // recomputed each call, so adding a rule needs no second edit anywhere

    public static async Task<int> AsrEnabledCountAsync()
    {
        // Only action 1 counts, so a rule set to audit or warn is not reported as on.
        var read = await Shell.PowerShellAsync(
            "$p=Get-MpPreference; $i=@($p.AttackSurfaceReductionRules_Ids); $a=@($p.AttackSurfaceReductionRules_Actions); " +
            "for($n=0;$n -lt $i.Count;$n++){ if($a[$n] -eq 1){ $i[$n] } }");
        // Lines are lower-cased because the table's ids are lower case. Empty output yields a
        // count of 0.
        var have = read.Output.Split('\n').Select(l => l.Trim().ToLowerInvariant()).ToHashSet();
        return AsrRules.Count(r => have.Contains(r.Id));
    }

    /// <summary>
    /// This parameterless overload is the card's Fix delegate, so the button turns on every rule,
    /// including the one left out unattended.
    /// </summary>
    public static Task<string> EnableAsrAsync() => EnableAsrAsync(all: true);

    public static async Task<string> EnableAsrAsync(bool all)
    {
        // With all false, only rules marked Auto are applied.
        var want = AsrRules.Where(b => all || b.Auto).ToList();
        var ids = string.Join(",", want.Select(g => g.Id));
        // Add-MpPreference pairs ids with actions by position, so there is exactly one "Enabled"
        // per id, in the same order.
        var actions = string.Join(",", want.Select(_ => "Enabled"));
        var r = await Shell.PowerShellAsync(
            $"Add-MpPreference -AttackSurfaceReductionRules_Ids {ids} -AttackSurfaceReductionRules_Actions {actions}");
        // The count is read back rather than assumed from the command's result.
        var on = await AsrEnabledCountAsync();
        History.Add("AI Shield", $"Script & exploit lockdown: {on} of {AsrRules.Length} Defender rules on");
        // Success is judged by the re-read count as well as the exit result: any rule on is
        // reported as a count, not a failure.
        return r.Ok || on > 0 ? $"{on} of {AsrRules.Length} protection rules on" : "Couldn't turn the rules on: " + Shell.Explain(r.Error);
    }

    /// <summary>The account lockout threshold. 0 means no lockout at all.</summary>
    public static async Task<int> LockoutThresholdAsync()
    {
        var net = await Shell.RunAsync("net.exe", "accounts");
        var m = Regex.Match(net.Output, @"Lockout threshold:\s*(\S+)", RegexOptions.IgnoreCase);
        // A missing line or a non-numeric value reads as 0, meaning no lockout.
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    public static async Task<string> SetLockoutAsync()
    {
        // 10 tries, 15-minute reset window, 15-minute lockout.
        var r = await Shell.RunAsync("net.exe", "accounts /lockoutthreshold:10 /lockoutwindow:15 /lockoutduration:15");
        if (r.Ok) History.Add("AI Shield", "Password-guessing lockout: 10 wrong tries locks the account for 15 minutes");
        return r.Ok ? "10 wrong passwords now locks the account for 15 minutes" : "Couldn't set the lockout: " + Shell.Explain(r.Error);
    }

    /// <summary>AI-named extensions that can read every site, came from outside a store, or ask for risky permissions.</summary>
    public static List<BrowserExtension> RiskyAiExtensions() => BrowserShield.Extensions()
        .Where(x => !x.Trusted && !x.Blocked && AiName.IsMatch(x.Name)
                    && (x.AllSites || !x.FromStore || x.RiskyPermissions.Count > 0))
        .ToList();

    /// <summary>
    /// Whole words only, so "aim" or "paint" does not match "ai".
    /// </summary>
    static readonly Regex AiName = new(@"\b(ai|gpt|chatgpt|openai|copilot|gemini|claude|deepseek|llm|assistant|summari[sz]\w*|grammar|write|translator|sidebar)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The script lockdown and the brute-force lockout, in one click. The lockout is skipped when a policy
    /// is already in place, because replacing somebody else's number silently is its own mistake.
    /// </summary>
    public static async Task<List<string>> ApplyRecommendedAsync()
    {
        var done = new List<string>();
        // A null Defender status still counts as Defender, so the rules are tried. Only a
        // confirmed other antivirus skips them.
        if (((await new Dranoto.Core.Security.DefenderService().GetStatusAsync())?.IsDefender ?? true)
            && await AsrEnabledCountAsync() < AutoCount) done.Add(await EnableAsrAsync(all: false));
        // This only fills an empty policy; an existing threshold of any number is left alone.
        if (await LockoutThresholdAsync() == 0) done.Add(await SetLockoutAsync());
        return done;
    }

    /// <summary>Everything on the card, with its current state. Defaults here are safe to run unattended.</summary>
    public static async Task<List<AiDefence>> CheckAsync()
    {
        var s = AppSettings.Load();
        // This counts every rule in the table that is on, including the optional one, and is
        // compared against AutoCount for Done.
        var asr = await AsrEnabledCountAsync();
        // The card counts a lockout as done only between 1 and 20 tries. A value of 0 means no
        // lockout.
        var lockout = await LockoutThresholdAsync();
        var ext = RiskyAiExtensions();
        // Status shows the Defender warning only when the status is known and not Defender. A null
        // status shows the count.
        var av = await new Dranoto.Core.Security.DefenderService().GetStatusAsync();
        return new()
        {
            new()
            {
                // The blocked count comes from the running totals, not this pass.
                Id = "clickfix", Kind = "auto", Title = "'Paste this to fix it' (ClickFix) guard",
                Detail = "Fake CAPTCHA and error pages copy a hidden command to your clipboard and tell you to press "+
                         "Win+R and paste it. Dranoto spots these commands the moment they're copied from a browser "+
                         "and replaces them with a warning.",
                Done = s.ClickFixGuard, Status = s.ClickFixGuard ? $"On · {PcStats.Totals().ClickFixBlocked} blocked" : "Off",
            },
            new()
            {
                Id = "asr", Kind = "fix", Title = "Script & exploit lockdown",
                Detail = "AI makes new malware cheap, but it still needs the same doors: obfuscated scripts, booby-trapped "+
                         "Office/PDF files, email attachments, password theft from memory, vulnerable drivers. These Microsoft "+
                         "Defender rules shut them.",
                Done = asr >= AutoCount,
                Status = av?.IsDefender == false ? "Needs Microsoft Defender as your antivirus" : $"{asr} of {AsrRules.Length} rules on",
                FixLabel = "Turn on", Fix = EnableAsrAsync,
            },
            new()
            {
                Id = "lockout", Kind = "fix", Title = "Stop automated password guessing",
                Detail = "AI-driven tools try leaked and likely passwords at speed. Locking the account after 10 wrong "+
                         "tries makes guessing useless.",
                Done = lockout > 0 && lockout <= 20,
                Status = lockout == 0 ? "No lockout set" : $"Locks after {lockout} wrong tries",
                FixLabel = "Set lockout", Fix = SetLockoutAsync,
            },
            new()
            {
                Id = "ext", Kind = "fix", Title = "Fake and data-hungry 'AI' browser extensions",
                Detail = "Fake ChatGPT/AI helpers are a favourite way to steal logins and read every page you visit. "+
                         "Dranoto flags AI extensions that can read all websites or didn't come from the official store.",
                Done = ext.Count == 0,
                Status = ext.Count == 0 ? "None found" : $"{ext.Count} to review: " + string.Join(", ", ext.Take(3).Select(x => x.Name)),
                FixLabel = ext.Count == 0 ? null : "Review", Link = "dranoto:Browser",
            },
            new()
            {
                Id = "phish", Kind = "auto", Title = "AI-written phishing and scam messages",
                Detail = "AI phishing has perfect spelling and your name in it, so look at where it comes from, not how "+
                         "it reads. Mail Shield checks the real sender, and 'Is this a scam?' checks any link, number or "+
                         "message for look-alike sites and pressure tricks.",
                Done = s.UseCommunitySpamList, Status = "Mail Shield + scam checker", FixLabel = "Check a message", Link = "dranoto:ScamCheck",
            },
            new()
            {
                Id = "safeword", Kind = "you", Title = "Family & work safe word (voice-clone scams)",
                Detail = "A few seconds of someone's voice from a video is enough to clone it. Agree a word with family "+
                         "(and a call-back rule at work) and ask for it in any urgent call or voice note about money.",
                Done = s.AiSafeWordSet, Status = s.AiSafeWordSet ? "Done" : "Not yet",
            },
            new()
            {
                Id = "passkeys", Kind = "you", Title = "Passkeys or 2-step sign-in on email, bank and Microsoft/Google accounts",
                Detail = "Even a perfect AI phishing page can't use a passkey, and a stolen password alone is useless "+
                         "with 2-step sign-in. Start with your email - it resets everything else.",
                Done = s.AiPasskeysSet, Status = s.AiPasskeysSet ? "Done" : "Not yet",
                Link = "https://www.ncsc.gov.uk/collection/top-tips-for-staying-secure-online/activate-2-step-verification-on-your-email",
            },
            new()
            {
                Id = "verify", Kind = "you", Title = "Verify money requests on a second channel",
                Detail = "Deepfake video calls and cloned voices are used for 'urgent payment' and 'new bank details' "+
                         "requests. Always confirm by calling a number you already have - never one given in the message.",
                Done = s.AiVerifyRule, Status = s.AiVerifyRule ? "Done" : "Not yet",
            },
            new()
            {
                Id = "agents", Kind = "you", Title = "Keep AI assistants away from your logged-in accounts",
                Detail = "Web pages and emails can hide instructions for AI assistants and agent browsers "+
                         "('prompt injection'). Don't let an AI act on your email, bank or shopping accounts "+
                         "unsupervised, and check before it sends, buys or pays.",
                Done = s.AiAgentRule, Status = s.AiAgentRule ? "Done" : "Not yet",
            },
            new()
            {
                Id = "share", Kind = "you", Title = "Share less voice, video and personal detail publicly",
                Detail = "Public clips and posts are the raw material for clones and for convincing, personalised scams. "+
                         "Make social profiles private and keep voicemail greetings generic.",
                Done = s.AiShareLess, Status = s.AiShareLess ? "Done" : "Not yet",
            },
        };
    }
}
