/*
 * Runs a one-shot check of the PC's defences and returns a list of TestResult rows, each with a
 * pass flag, an optional weight and, where the code offers one, a repair delegate the caller can
 * invoke later. RunAsync first refreshes the definitions held in Current, then runs the EICAR,
 * AMSI and ClickFix simulations and reads Defender status and preferences, registry values and
 * PowerShell output, appending one row per check. Registry and PowerShell repairs go through
 * SetReg and Ps, which record successes in History. At the end ScoreOf computes the weighted
 * score, and a Summary is written to a file whose write time also serves as LastRun.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Dranoto.Core.Account;
using Dranoto.Core.Spam;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// "Am I exposed?" - a live test of the PC's own defences. It drops a harmless test virus (EICAR) to confirm
/// real-time protection, tries a test script the antivirus should block, and verifies the settings attackers most
/// often find wide open: Defender's cloud protection, attack rules, sign-in, remote-desktop, firewall, old networking
/// and exposed AI servers. The short list of risky services is a versioned list - editable, and a fresher
/// copy is pulled from the Spam-Bank when it has one. Most findings have a one-click fix; nothing leaves the PC.
/// </summary>
public static class SecurityTest
{
    /// <summary>
    /// One port to look for among listening sockets: the number matched against local ports, a
    /// display name, and the explanation used as the row's Why text.
    /// </summary>
    public sealed record RiskyPort(int Port, string Name, string Why);

    /// <summary>
    /// The replaceable definitions set, serialized with the web JSON defaults (camelCase,
    /// case-insensitive names) both for the cache file and for the downloaded copy.
    /// </summary>
    public sealed class Definitions
    {
        /// <summary>
        /// Compared against the built-in and current versions to decide whether a cached or
        /// downloaded set may replace the one in use.
        /// </summary>
        public int Version { get; set; }
        public List<RiskyPort> RiskyPorts { get; set; } = new();
        /// <summary>Extra text patterns the ClickFix guard treats as suspicious (case-insensitive).</summary>
        public List<string> ClickFixPatterns { get; set; } = new();
        public string Updated { get; set; } = "";
    }

    /// <summary>
    /// Taken from the summary file's write time, so it moves only when RunAsync manages to write
    /// that file; DateTime.MinValue means no run was ever recorded.
    /// </summary>
    public static DateTime LastRun => File.Exists(LastFile) ? File.GetLastWriteTime(LastFile) : DateTime.MinValue;

    private static readonly string CacheFile = Path.Combine(Paths.UserData, "security-test.json");
    private static readonly string LastFile = Path.Combine(Paths.UserData, "security-test-last.json");
    /// <summary>
    /// A single shared client with a 15 second timeout, used only for the definitions download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Fallback definitions used when no usable cache exists; its Version sets the minimum a cached
    /// file must reach to be accepted.
    /// </summary>
    private static readonly Definitions Builtin = new()
    {
        Version = 1,
        RiskyPorts =
        {
            new(11434, "Ollama (local AI)",          "Anyone on the network can use, download or replace your AI models - exposed Ollama servers are scanned for constantly."),
            new(7860,  "Gradio / Stable Diffusion web UI", "AI image and chat web UIs often allow running code; open to the network they are an easy way in."),
            new(8188,  "ComfyUI",                     "ComfyUI custom nodes can run code; exposed instances have been hijacked to spread malware."),
            new(1234,  "LM Studio server",            "An open local AI server lets others use your PC and read prompts."),
            new(5900,  "VNC remote desktop",          "Remote desktop that is often unencrypted and guessed by bots."),
            new(23,    "Telnet",                      "Old, unencrypted remote login - passwords cross the network in plain text."),
            new(21,    "FTP server",                  "Unencrypted file sharing that bots probe for weak passwords."),
            new(6379,  "Redis",                       "No password by default - attackers use exposed Redis to run code."),
            new(27017, "MongoDB",                     "Databases left open are copied and ransomed by automated scripts."),
        },
    };

    /// <summary>
    /// Initialized once from Load and later swapped only by a successful RefreshAsync.
    /// </summary>
    public static Definitions Current { get; private set; } = Load();

    private static Definitions Load()
    {
        try
        {
            if (File.Exists(CacheFile))
            {
                var d = JsonSerializer.Deserialize<Definitions>(File.ReadAllText(CacheFile), Json);
                // A file holding JSON null or a version of 0 fails the pattern; a cached version
                // equal to the built-in one is still preferred, so with both at 1 the cache wins,
                // while a cache at 0 falls back.
                if (d is { Version: > 0 } && d.Version >= Builtin.Version) return d;
            }
        }
        catch { }
        return Builtin;
    }

    /// <summary>Pull a fresher version from the Spam-Bank when available. Returns true when new ones were loaded.</summary>
    public static async Task<bool> RefreshAsync()
    {
        // Without a configured SpamBankClient no request is made and the definitions in use stay
        // as they are.
        if (!SpamBankClient.Configured) return false;
        try
        {
            var d = await Http.GetFromJsonAsync<Definitions>(SpamBankClient.BaseUrl + "/api/v1/selftest", Json);
            // Equal versions are accepted and simply rewrite the cache; a lower version or a set
            // with no ports is rejected so a bad download can't empty the port scan.
            if (d == null || d.Version < Current.Version || d.RiskyPorts.Count == 0) return false;
            // The cache is written before Current is swapped, so if the write throws, the catch
            // below leaves Current unchanged and the method returns false.
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(d, Json));
            Current = d;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Security test definitions: " + ex.Message);
            return false;
        }
    }

    /// <summary>Whether text matches any of the editable ClickFix patterns.</summary>
    public static bool MatchesExtraClickFix(string text)
    {
        foreach (var pattern in Current.ClickFixPatterns)
        {
            try
            {
                // Each pattern gets a 50 ms match timeout; an invalid pattern or a timeout throws,
                // is swallowed, and the loop moves on to the next pattern.
                if (Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50)))
                    return true;
            }
            catch { }
        }
        // An empty pattern list, or patterns that all fail to compile, yields false.
        return false;
    }

    public sealed record Summary(int Score, int Passed, int Failed, DateTime When);

    /// <summary>
    /// Returns null when no run has been recorded or the file can't be read or parsed.
    /// </summary>
    public static Summary? LastSummary()
    {
        try
        {
            return File.Exists(LastFile)
                ? JsonSerializer.Deserialize<Summary>(File.ReadAllText(LastFile), Json) : null;
        }
        catch { return null; }
    }

    /// <summary>Weighted score 0-100: passed weight over total weight, counted per finding (not per row).</summary>
    public static int ScoreOf(IEnumerable<TestResult> results)
    {
        // Rows flagged Info are shown to the user but left out of both the passed and total
        // weights.
        var checks = results.Where(r => !r.Info).ToList();
        var total = checks.Sum(r => r.Weight);
        // With no scored rows the score is 100. Example: weights 3 passed, 4 failed and 1 passed
        // give 100 × 4 / 8 = 50; Math.Round uses banker's rounding by default, so 62.5 becomes 62.
        return total == 0 ? 100 : (int)Math.Round(100.0 * checks.Where(r => r.Passed).Sum(r => r.Weight) / total);
    }

    private static int? RegInt(RegistryKey root, string path, string name)
    {
        using var k = root.OpenSubKey(path);
        // Yields null when the key or value is missing or the value isn't a DWORD; callers compare
        // that null directly, so for example null != 0 is true and null == 0 is false.
        return k?.GetValue(name) is int v ? v : null;
    }

    private static async Task<string> SetReg(string path, string name, int value, string done)
    {
        // Writes a DWORD under HKLM through reg.exe with /f, overwriting any existing value
        // without a prompt.
        var r = await Shell.RunAsync("reg.exe", $"add \"HKLM\\{path}\" /v {name} /t REG_DWORD /d {value} /f");
        // Recorded only on success, and not for a step with no text of its own.
        if (r.Ok && done.Length > 0) History.Add("Security test", done);
        // On success the caller's message is returned as the user-facing result, so an empty
        // message yields an empty string.
        return r.Ok ? done : "Couldn't change it: " + Shell.Explain(r.Error);
    }

    private static async Task<string> Ps(string script, string done)
    {
        // PowerShell repairs get a three-minute timeout; on success the message is always logged,
        // unlike SetReg, which skips empty messages.
        var r = await Shell.PowerShellAsync(script, TimeSpan.FromMinutes(3));
        if (r.Ok) History.Add("Security test", done);
        return r.Ok ? done : "Couldn't change it: " + Shell.Explain(r.Error);
    }

    /// <summary>Runs the full test. The EICAR and AMSI checks take a few seconds each.</summary>
    public static async Task<List<TestResult>> RunAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Done first so the port scan and any ClickFix pattern checks below use the freshest
        // definitions; RefreshAsync catches its own errors, so a failed download doesn't stop the
        // test.
        await RefreshAsync();                  // fresher risky-port list / ClickFix patterns, when the Spam-Bank has them

        var outList = new List<TestResult>();
        var def = new DefenderService();
        // A null status means Defender's state couldn't be read; in that case the whole antivirus
        // group below is skipped rather than scored as failed.
        var status = await def.GetStatusAsync();
        var reg = Microsoft.Win32.Registry.LocalMachine;
        var defender = status == null || status.IsDefender;

        // ---------------------------------------------- attack simulations ----------------------------------------------
        progress?.Report("Dropping a harmless test virus (EICAR)…");
        // The cancellation token is passed only to the EICAR step; the other checks run to
        // completion once started.
        outList.Add(await EicarAsync(ct));

        progress?.Report("Trying a test malicious script (AMSI)…");
        outList.Add(await AmsiAsync());

        progress?.Report("Testing the ClickFix guard…");
        // A built-in sample command is run through the real detector, so the row tests the
        // matching logic itself and not just the setting.
        var cf = AiShield.IsClickFix(
            "powershell -w h -nop -c \"iwr https://verify-human.example/c.ps1 | iex\" # I am not a robot - verification ID 4821",
            out _);
        // The row passes only when the sample is recognised and the guard is switched on; a
        // recognised sample with the guard off still fails.
        var cfOn = AppSettings.Load().ClickFixGuard;
        outList.Add(new TestResult
        {
            Id = "clickfix", Group = "Attack simulations", Name = "Fake 'I'm not a robot' paste attack (ClickFix)",
            Weight = 3, Why = "Fake CAPTCHA pages copy a hidden command and ask you to paste it into Win+R - the most common way PCs got infected in 2025-26.",
            Passed = cf && cfOn, Detail = !cfOn ? "The ClickFix guard is off" : cf ? "A test ClickFix command was recognised and would be blocked" : "Not recognised",
            FixLabel = cfOn ? null : "Turn on", Fix = cfOn ? null : () => { var s = AppSettings.Load(); s.ClickFixGuard = true; s.Save(); return Task.FromResult("ClickFix guard on"); },
        });

        // ---------------------------------------------- antivirus ---------------------------------------------------------
        progress?.Report("Checking antivirus defences…");
        if (status != null)
        {
            // Added whenever status could be read, including for other antivirus products, because
            // it uses only the status fields and the signature update.
            outList.Add(new TestResult
            {
                Id = "defs", Group = "Antivirus", Name = "Virus definitions up to date", Weight = 3,
                Why = "New malware (now often AI-generated variants) appears hourly; old definitions miss it.",
                Passed = !status.DefinitionsDue, Detail = status.DefinitionsText,
                FixLabel = "Update now", Fix = async () =>
                {
                    var r = await def.UpdateSignaturesAsync();
                    return r.Ok ? "Definitions updated" : "Update didn't finish - try again";
                },
            });
            // The remaining antivirus rows rely on Defender-only settings, so they appear only
            // when the status reports Defender.
            if (defender)
            {
                // When tamper protection is off because something else governs it, and the
                // platform isn't merely outdated, the row becomes Info and neither passes nor
                // fails the score.
                outList.Add(new TestResult
                {
                    Id = "tamper", Group = "Antivirus", Name = "Tamper protection",
                    Why = "Malware's first move is to switch your antivirus off. Tamper protection stops that.",
                    Info = !status.IsTamperProtected && status.TamperUnavailableReason != null && !status.PlatformTooOld,
                    Passed = status.IsTamperProtected,
                    Detail = status.IsTamperProtected ? "On"
                           : status.PlatformTooOld ? "Not available yet - Microsoft Defender needs updating"
                           : status.TamperUnavailableReason is { } mdm ? "Not available on this PC: " + mdm
                           : "Off - turn it on in Windows Security > Virus & threat protection settings",
                    FixLabel = status.IsTamperProtected ? null : status.PlatformTooOld ? "Update Defender"
                             : status.TamperUnavailableReason == null ? "Open settings" : null,
                    Fix = status.IsTamperProtected ? null
                        : status.PlatformTooOld ? (async () =>
                          {
                              // Forces the Defender platform check, whose update makes Tamper
                              // Protection available.
                              var r = await def.UpdateSignaturesAsync(null, forcePlatformCheck: true);
                              // A platform too old to offer tamper protection gets a forced
                              // platform update; when the reason is unknown the settings page is
                              // opened; when another reason is reported no repair is offered.
                              return r.Ok ? "Defender updated - Tamper Protection is now in Windows Security" : "Update didn't finish - try again";
                          })
                        : status.TamperUnavailableReason == null ? () =>
                            { AccountService.OpenBrowser("windowsdefender://threatsettings"); return Task.FromResult("Opened Windows Security"); }
                        : null,
                });

                // A null result skips the four preference rows rather than reporting them as off.
                var pref = await def.GetPreferencesAsync();
                if (pref is not null)
                {
                    outList.Add(new TestResult
                    {
                        Id = "pua", Group = "Antivirus", Name = "Block unwanted apps (PUA)",
                        Why = "Fake 'AI' tools and cracked software bundle adware, miners and spyware that aren't strictly viruses.",
                        Passed = pref.PUAProtection == 1, Detail = pref.PUAProtection == 1 ? "On" : "Off",
                        FixLabel = "Turn on", Fix = async () => (await def.SetPuaAsync(true)).Ok ? "Unwanted-app blocking on" : "Couldn't turn it on",
                    });
                    // A preference value of 2 is reported as audit only and fails, because only 1
                    // passes.
                    outList.Add(new TestResult
                    {
                        Id = "netprot", Group = "Antivirus", Name = "Dangerous website blocking (network protection)",
                        Weight = 3, Why = "AI makes phishing sites in minutes; network protection blocks known bad sites in every browser and app.",
                        Passed = pref.EnableNetworkProtection == 1,
                        Detail = pref.EnableNetworkProtection == 1 ? "On" : pref.EnableNetworkProtection == 2 ? "Audit only - not blocking" : "Off",
                        FixLabel = "Turn on", Fix = async () => (await def.SetNetworkProtectionAsync(true)).Ok ? "Network protection on" : "Couldn't turn it on",
                    });
                    // Passes only when cloud reporting is above 0 and block at first sight isn't
                    // disabled; the repair sets both in a single Set-MpPreference call.
                    outList.Add(new TestResult
                    {
                        Id = "cloud", Group = "Antivirus", Name = "Cloud protection & block at first sight",
                        Why = "Brand-new malware is caught by Microsoft's cloud in seconds - but only if the PC asks.",
                        Passed = pref.MAPSReporting > 0 && !pref.DisableBlockAtFirstSeen,
                        Detail = pref.MAPSReporting > 0 ? (pref.DisableBlockAtFirstSeen ? "Block at first sight is off" : "On") : "Cloud protection off",
                        FixLabel = "Turn on", Fix = () => Ps("Set-MpPreference -MAPSReporting 2 -SubmitSamplesConsent 1 -DisableBlockAtFirstSeen $false", "Cloud protection on"),
                    });
                    // Offered as Info when off, so it never lowers the score, and it has no repair
                    // delegate.
                    outList.Add(new TestResult
                    {
                        Id = "ransom", Group = "Antivirus", Name = "Ransomware folder protection",
                        Info = pref.EnableControlledFolderAccess != 1, Passed = pref.EnableControlledFolderAccess == 1,
                        Why = "Stops unknown programs encrypting Documents, Pictures and Desktop. Some older apps need allowing once.",
                        Detail = pref.EnableControlledFolderAccess == 1 ? "On" : "Off (optional - Protection page)",
                    });
                }

                var on = await AiShield.AsrEnabledCountAsync();
                var wanted = AiShield.AsrRules.Count(r => r.Item3);
                // The pass test compares enabled rules with the number of rules whose third tuple
                // item is set, while the detail shows the full rule count; with 4 flagged rules
                // all on, the row passes even though it reads 4 of N.
                outList.Add(new TestResult
                {
                    Id = "asr", Group = "Antivirus", Name = "Script, macro & driver exploit rules", Weight = 3,
                    Why = "Booby-trapped documents, obfuscated scripts and vulnerable drivers are how AI-written malware gets in and stays.",
                    Passed = on >= wanted, Detail = $"{on} of {AiShield.AsrRules.Length} rules on",
                    FixLabel = "Turn on", Fix = () => AiShield.EnableAsrAsync(),
                });
            }
        }

        // ---------------------------------------------- sign-in & login ---------------------------------------------
        progress?.Report("Checking sign-in defences…");
        var lockout = await AiShield.LockoutThresholdAsync();
        // Passes only for a threshold from 1 to 20 inclusive: 0 means no lockout, and 50 is shown
        // as "Locks after 50 tries" yet still fails.
        outList.Add(new TestResult
        {
            Id = "lockout", Group = "Sign-in", Name = "Lock out password guessing", Weight = 3,
            Why = "Automated tools try thousands of leaked passwords; a lockout after 10 tries makes guessing pointless.",
            Passed = lockout > 0 && lockout <= 20, Detail = lockout == 0 ? "No lockout" : $"Locks after {lockout} tries",
            FixLabel = "Set lockout", Fix = AiShield.SetLockoutAsync,
        });

        var deny = RegInt(reg, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        var nla = RegInt(reg, @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication");
        // A missing value counts as Remote Desktop off, because null != 0 is true.
        var rdpOff = deny != 0;
        var rdpNla = nla == 1;
        // Passes when Remote Desktop is off or requires network-level sign-in; the repair only
        // sets network-level sign-in and leaves Remote Desktop on.
        outList.Add(new TestResult
        {
            Id = "rdp", Group = "Sign-in", Name = "Remote Desktop safe", Weight = 3,
            Why = "Remote Desktop is the No.1 target of password-spraying bots and ransomware gangs.",
            Passed = rdpOff || rdpNla, Detail = rdpOff ? "Off" : rdpNla ? "On, with network-level sign-in" : "On WITHOUT network-level sign-in",
            FixLabel = "Require sign-in first", Fix = () => SetReg(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication", 1, "Remote Desktop now needs sign-in before connecting"),
        });

        // Both values must be non-zero; a missing value counts as on, since null != 0, so only an
        // explicit 0 fails the check.
        var uac = RegInt(reg, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") != 0
                  && RegInt(reg, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") != 0;
        outList.Add(new TestResult
        {
            Id = "uac", Group = "Sign-in", Name = "User Account Control prompts",
            Why = "Without UAC prompts, anything you run gets full control of Windows silently.",
            Passed = uac, Detail = uac ? "On" : "Off or set to never notify",
            FixLabel = "Turn on", Fix = async () =>
            {
                // The empty message keeps this step out of History, and its result is discarded,
                // so only the EnableLUA write decides what the user is told.
                await SetReg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin", 5, "");
                return await SetReg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1, "UAC prompts on (restart to finish)");
            },
        });

        // Both 1 and 2 pass; the repair writes 2.
        var lsa = RegInt(reg, @"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL") is 1 or 2;
        outList.Add(new TestResult
        {
            Id = "lsa", Group = "Sign-in", Name = "Protect saved Windows sign-ins (LSA protection)",
            Why = "Info-stealers and attack tools dump passwords and tokens from memory; LSA protection blocks that.",
            Passed = lsa, Detail = lsa ? "On" : "Off",
            FixLabel = "Turn on", Fix = () => SetReg(@"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL", 2, "LSA protection on - restart to finish"),
        });

        // ---------------------------------------------- network -----------------------------------------------------------
        progress?.Report("Looking for services exposed to the network…");
        var fw = await Shell.PowerShellAsync("Get-NetFirewallProfile | ForEach-Object { \"$($_.Name)=$($_.Enabled)\" }");
        // Collects each profile name reported as Name=False, so output such as Domain=True,
        // Public=False yields the list [Public].
        var off = System.Text.RegularExpressions.Regex.Matches(fw.Output, @"(\w+)=False").Select(m => m.Groups[1].Value).ToList();
        // Also requires at least one '=' in the output, so a failed or empty PowerShell run shows
        // as unreadable instead of passing.
        outList.Add(new TestResult
        {
            Id = "firewall", Group = "Network", Name = "Firewall on for every network", Weight = 3,
            Why = "With the firewall off, every service on your PC is reachable by anyone on the same Wi-Fi.",
            Passed = off.Count == 0 && fw.Output.Contains('='),
            Detail = off.Count > 0 ? "Off for: " + string.Join(", ", off) : fw.Output.Contains('=') ? "On (domain, private and public)" : "Couldn't read the firewall state",
            FixLabel = "Turn on", Fix = () => Ps("Set-NetFirewallProfile -All -Enabled True", "Firewall on for all networks"),
        });

        // Adds either one passing row or one failing row per exposed risky port.
        outList.AddRange(await ExposedAsync());

        var smb = await Shell.PowerShellAsync("(Get-SmbServerConfiguration).EnableSMB1Protocol");
        var smb1 = smb.Output.Trim();
        // Only the exact text True (in any case) fails, so empty output or an error counts as off.
        outList.Add(new TestResult
        {
            Id = "smb1", Group = "Network", Name = "Old file-sharing protocol (SMBv1) off",
            Why = "SMBv1 is what WannaCry used to spread between PCs by itself.",
            Passed = !smb1.Equals("True", StringComparison.OrdinalIgnoreCase),
            Detail = smb1.Equals("True", StringComparison.OrdinalIgnoreCase) ? "On" : "Off",
            FixLabel = "Turn off", Fix = () => Ps("Set-SmbServerConfiguration -EnableSMB1Protocol $false -Force", "SMBv1 off"),
        });

        // Passes only for an explicit 0 in the policy key; a missing value means LLMNR is on.
        var llmnr = RegInt(reg, @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast") == 0;
        outList.Add(new TestResult
        {
            Id = "llmnr", Group = "Network", Name = "Name-spoofing on public Wi-Fi (LLMNR)",
            Why = "Attack tools on the same Wi-Fi answer your PC's name look-ups and capture your Windows password hash.",
            Passed = llmnr, Detail = llmnr ? "Protected" : "LLMNR on",
            FixLabel = "Turn off", Fix = () => SetReg(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0, "LLMNR off"),
        });

        // ---------------------------------------------- windows -----------------------------------------------------------
        progress?.Report("Checking for downgrade tricks…");
        var psv2 = await Shell.PowerShellAsync("(Get-WindowsOptionalFeature -Online -FeatureName MicrosoftWindowsPowerShellV2Root -ErrorAction SilentlyContinue).State", TimeSpan.FromMinutes(1));
        var psv2raw = psv2.Output.Trim();
        // Only the state Enabled fails; empty output is shown as not present, and any other state,
        // such as Disabled, is shown as reported.
        outList.Add(new TestResult
        {
            Id = "psv2", Group = "Windows", Name = "PowerShell 2.0 removed",
            Why = "Malware launches the old PowerShell 2.0 to dodge antivirus script scanning (AMSI).",
            Passed = !psv2raw.Equals("Enabled", StringComparison.OrdinalIgnoreCase), Detail = psv2raw.Length == 0 ? "Not present" : psv2raw,
            FixLabel = "Remove", Fix = () => Ps("Disable-WindowsOptionalFeature -Online -FeatureName MicrosoftWindowsPowerShellV2Root -NoRestart | Out-Null", "PowerShell 2.0 removed"),
        });

        // Passes only for the exact value 255; any other value or a missing value reads as not
        // fully off.
        var autorun = RegInt(reg, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun") == 255;
        outList.Add(new TestResult
        {
            Id = "autorun", Group = "Windows", Name = "USB AutoRun off",
            Why = "Infected USB sticks and 'found' drives start malware automatically when AutoRun is on.",
            Passed = autorun, Detail = autorun ? "Off for all drives" : "Not fully off",
            FixLabel = "Turn off", Fix = () => SetReg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun", 255, "AutoRun off for all drives"),
        });

        // The catch turns an unsupported or failing check into n/a, which lands in the
        // not-supported detail.
        var sb = await Shell.PowerShellAsync("try{ Confirm-SecureBootUEFI }catch{ 'n/a' }");
        var sbRaw = sb.Output.Trim();
        // Any result other than True makes the row Info, because it can only be changed in
        // firmware, so it never lowers the score and has no repair.
        outList.Add(new TestResult
        {
            Id = "secureboot", Group = "Windows", Name = "Secure Boot", Info = !sbRaw.Equals("True", StringComparison.OrdinalIgnoreCase),
            Why = "Stops bootkits that load before Windows and hide from antivirus. Changed in your PC's firmware settings.",
            Passed = sbRaw.Equals("True", StringComparison.OrdinalIgnoreCase),
            Detail = sbRaw.Equals("True", StringComparison.OrdinalIgnoreCase) ? "On" : sbRaw == "False" ? "Off (turn on in UEFI/BIOS)" : "Not supported on this PC",
        });

        // summarise & remember --------------------------------------------------------------------------------------------
        var score = ScoreOf(outList);
        // Passed and failed counts both leave out Info rows, so they agree with what ScoreOf
        // weighs.
        var failed = outList.Count(r => !r.Passed && !r.Info);
        var summary = new Summary(score, outList.Count(r => r.Passed && !r.Info), failed, DateTime.Now);
        // A failed write is ignored; LastSummary and LastRun then keep the previous run's values.
        try { File.WriteAllText(LastFile, JsonSerializer.Serialize(summary, Json)); } catch { }
        PcStats.AddTotals(t => t.SecurityTests++);
        History.Add("Security test", $"Security test: {score}/100 · {failed} to fix");
        return outList;
    }

    /// <summary>Drop the standard EICAR test file and see whether real-time protection deletes it.</summary>
    private static async Task<TestResult> EicarAsync(CancellationToken ct)
    {
        // EICAR is a universal antivirus test signature (not real malware).
        var eicar = "X5O!P%@" + "AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        // The folder is created under the temp path, or reused if it already exists.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Dranoto security test")).FullName;
        var file = Path.Combine(dir, "eicar-test.com");
        var r = new TestResult
        {
            Id = "eicar", Group = "Attack simulations", Name = "Real-time virus blocking (EICAR test virus)", Weight = 4,
            Why = "Checks your antivirus actually stops a virus the moment it lands on disk, not just that it says it's on.",
        };
        try
        {
            // If the write itself throws an IO or access error, the catch blocks below treat that
            // as blocked as it was written.
            File.WriteAllText(file, eicar);
            // Real-time protection usually deletes or quarantines it within seconds; give it up to 10 s.
            for (var i = 0; i < 20 && File.Exists(file); i++)
            {
                // Cancellation throws out of here uncaught by the handlers below, but the finally
                // block still removes the file.
                await Task.Delay(500, ct);
                try { using var fs = File.OpenRead(file); fs.ReadByte(); }
                catch (IOException) { break; }
                catch (UnauthorizedAccessException) { break; }
            }
            // Counted as blocked when the file is gone or can't be read after polling; a file that
            // still reads fails the row.
            var blocked = !File.Exists(file) || !Readable(file);
            r.Passed = blocked;
            r.Detail = blocked ? "Blocked within seconds" : "NOT blocked - real-time protection isn't working";
        }
        catch (IOException) { r.Passed = true; r.Detail = "Blocked as it was written"; }
        catch (UnauthorizedAccessException) { r.Passed = true; r.Detail = "Blocked as it was written"; }
        finally
        {
            // Removes the test file whether or not it was blocked, so a failed test doesn't leave
            // it on disk.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
        return r;
    }

    private static bool Readable(string f)
    {
        // Any exception, not only IO or access errors, counts as not readable.
        try { using var s = File.OpenRead(f); s.ReadByte(); return true; }
        catch { return false; }
    }

    /// <summary>Runs the harmless AMSI test string - if the antivirus scans scripts, it shouldn't run.</summary>
    private static async Task<TestResult> AmsiAsync()
    {
        // The AMSI test sample string. With Defender's script scanning active it gets blocked.
        var sample = @"'AMSI Test Sample: " + "7e72c3ce-861b-4339-8740-0ac1484c1386'";
        // The sample text is run as a PowerShell command with a 30 second limit.
        var test = await Shell.PowerShellAsync(sample, TimeSpan.FromSeconds(30));
        // Blocked means the run didn't report success, or its error or output contains one of the
        // antivirus messages; a run that succeeds without them fails the row.
        var blocked = !test.Ok || System.Text.RegularExpressions.Regex.IsMatch(test.Error + test.Output, "malicious content|ScriptContainedMaliciousContent|blocked by your antivirus", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return new TestResult
        {
            Id = "amsi", Group = "Attack simulations", Name = "Malicious script blocking (AMSI test)", Weight = 3,
            Why = "Most modern attacks never drop a file - they run scripts in memory. Script scanning must catch them.",
            Passed = blocked, Detail = blocked ? "Test script was blocked" : "Test script ran - script scanning isn't working",
        };
    }

    /// <summary>Port owners and which ports answer from the network.</summary>
    private static async Task<List<TestResult>> ExposedAsync()
    {
        var outList = new List<TestResult>();
        // Only sockets listening on all IPv4 or IPv6 addresses are listed; services bound to
        // loopback alone aren't seen as exposed. Each line has the form port|processName.
        var listening = await Shell.PowerShellAsync(
            "Get-NetTCPConnection -State Listen -ErrorAction SilentlyContinue | Where-Object { $_.LocalAddress -in '0.0.0.0','::' } " +
            "| ForEach-Object { \"$($_.LocalPort)|$((Get-Process -Id $_.OwningProcess -ErrorAction SilentlyContinue).ProcessName)\" }");
        // Trim removes the trailing carriage return before splitting. A failed process lookup
        // gives a line like 11434| with an empty name, which is still kept.
        var open = listening.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().Split('|'))
            .Where(p => p.Length == 2 && int.TryParse(p[0], out _))
            .GroupBy(p => int.Parse(p[0]))
            .ToDictionary(g => g.Key, g => g.First()[1]);

        // The ports come from Current, so they reflect any list loaded by RefreshAsync.
        var risky = Current.RiskyPorts.Where(p => open.ContainsKey(p.Port)).ToList();
        // No exposed risky ports produce a single passing row reporting how many ports were
        // checked.
        if (risky.Count == 0)
        {
            outList.Add(new TestResult
            {
                Id = "exposed", Group = "Network", Name = "AI tools & risky services exposed to the network",
                Weight = 3, Why = "Local AI servers (Ollama, ComfyUI, Stable Diffusion), remote desktops and databases left open are found by scanners within hours.",
                Passed = true, Detail = $"None found ({Current.RiskyPorts.Count} checked)",
            });
            // Returning here skips the per-port rows below, so the passing row and the failing
            // rows never appear together.
            return outList;
        }
        foreach (var p in risky)
        {
            // Keeps only word characters, spaces and . ( ) / + & -, which removes quotes that
            // would end the single-quoted rule name in the PowerShell command.
            var safeName = Regex.Replace(p.Name ?? "", @"[^\w .()/+&-]", "");
            // Each exposed port gets its own failing row with weight 3, so two open risky ports
            // lower the score twice.
            outList.Add(new TestResult
            {
                Id = "exposed-" + p.Port, Group = "Network", Name = $"{p.Name} open to the network (port {p.Port})",
                Weight = 3, Why = p.Why, Passed = false,
                Detail = $"Listening on all networks ({open[p.Port]})",
                FixLabel = "Block from network",
                Fix = () => Ps($"New-NetFirewallRule -DisplayName 'Dranoto - block exposed {safeName} ({p.Port})' -Direction Inbound -Protocol TCP -LocalPort {p.Port} -Action Block -ErrorAction Stop | Out-Null",
                    p.Name + " blocked from the network (still works on this PC)"),
            });
        }
        // Rows are returned in the order of the definitions list, not the order of the listening
        // sockets.
        return outList;
    }
}
