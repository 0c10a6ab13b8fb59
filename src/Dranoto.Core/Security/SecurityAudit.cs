/*
 * Runs a single PowerShell script that reads Windows security settings, services and event logs
 * into one AuditFacts object, then turns those facts into AuditItem findings, each with a Severity
 * and, where possible, a deferred Fix action. RunAsync also folds in the Defender status and
 * firewall profiles passed in by the caller, and returns the findings sorted by descending
 * Severity. Score then reduces any such list to a number from 0 to 100. Nothing on the machine is
 * changed until a caller invokes an item's Fix; each registry or script fix is also recorded in
 * History under "Hardening".
 */
using System.Text.Json.Serialization;
using Dranoto.Core.Util;
using System.Text.Json;

namespace Dranoto.Core.Security;

/// <summary>Dranoto's security posture scan - the things a basic antivirus doesn't check.</summary>
public sealed class SecurityAudit
{
    /// <summary>
    /// Every probe falls back to a value when it fails. RV returns its third argument if the
    /// registry value is missing, and each try/catch yields 0, -1, $false, '' or a marker string.
    /// So an unreadable setting produces a neutral or Info finding rather than an error. The
    /// ordered hashtable is emitted as one object whose keys match the AuditFacts properties read
    /// below.
    /// </summary>
    private const string Script = """

function RV($p,$n,$d){ try{ (Get-ItemProperty -Path $p -Name $n -ErrorAction Stop).$n }catch{ $d } }
$f=[ordered]@{}
$f.EnableLUA = [int](RV 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System' EnableLUA 1)
$f.ConsentPrompt = [int](RV 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System' ConsentPromptBehaviorAdmin 5)
$f.Smb1 = try{ (Get-SmbServerConfiguration -ErrorAction Stop).EnableSMB1Protocol }catch{ $false }
$f.RdpDeny = [int](RV 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server' fDenyTSConnections 1)
$f.RdpNla = [int](RV 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp' UserAuthentication 1)
$f.GuestEnabled = try{ [bool](Get-LocalUser -Name Guest -ErrorAction Stop).Enabled }catch{ $false }
$f.AutoLogon = [string](RV 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon' AutoAdminLogon '0')
$f.SecureBoot = try{ [string](Confirm-SecureBootUEFI -ErrorAction Stop) }catch{ 'Unsupported' }
$f.BitLocker = try{ [string](Get-BitLockerVolume -MountPoint $env:SystemDrive -ErrorAction Stop).ProtectionStatus }catch{ 'Unavailable' }
$f.FailedLogons24h = try{ @(Get-WinEvent -FilterHashtable @{LogName='Security';Id=4625;StartTime=(Get-Date).AddDays(-1)} -ErrorAction Stop).Count }catch{ 0 }
$f.NewAdmins = try{ @(Get-WinEvent -FilterHashtable @{LogName='Security';Id=4732;StartTime=(Get-Date).AddDays(-7)} -ErrorAction Stop | Where-Object { "$($_.Properties[4].Value)" -eq 'S-1-5-32-544' }).Count }catch{ 0 }
$f.Admins = try{ (Get-LocalGroupMember -SID 'S-1-5-32-544' -ErrorAction Stop | ForEach-Object { $_.Name }) -join ', ' }catch{ '' }
$f.DaysSinceUpdate = try{ $h=(New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher(); $c=$h.GetTotalHistoryCount(); if($c -gt 0){ [int]((Get-Date)-($h.QueryHistory(0,1)|Select -First 1).Date).TotalDays }else{-1} }catch{ -1 }
$f.AutoPlay = ([int](RV 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers' DisableAutoplay 0)) -eq 0
$f.RemoteRegistry = try{ (Get-Service RemoteRegistry -ErrorAction Stop).Status -eq 'Running' }catch{ $false }
$f.PowerShellV2 = try{ (Get-WindowsOptionalFeature -Online -FeatureName MicrosoftWindowsPowerShellV2Root -ErrorAction Stop).State -eq 'Enabled' }catch{ $false }
$f.LsaProtection = ([int](RV 'HKLM:\SYSTEM\CurrentControlSet\Control\Lsa' RunAsPPL 0)) -ge 1
$hosts = Get-Content "$env:SystemRoot\System32\drivers\etc\hosts" -ErrorAction SilentlyContinue | Where-Object { $_ -match '^\s*[^#\s]' -and $_ -notmatch 'localhost' }
$f.HostsModified = @($hosts).Count -gt 0
$f.Proxy = if(([int](RV 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings' ProxyEnable 0)) -eq 1){ [string](RV 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings' ProxyServer '') }else{ '' }
$f.Wdigest = ([int](RV 'HKLM:\SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest' UseLogonCredential 0)) -eq 1
[pscustomobject]$f
""";

    /// <summary>
    /// av may be null when Defender did not answer. fw is only scanned for disabled profiles, so an
    /// empty list counts as all profiles on.
    /// </summary>
    public async Task<List<AuditItem>> RunAsync(DefenderStatus? av, List<FirewallProfile> fw)
    {
        // Takes the first object the script produced. If the shell returns no objects, a default
        // AuditFacts is used instead, with a 3-minute timeout on the whole script.
        var facts = (await Shell.PowerShellJsonAsync<AuditFacts>(Script, TimeSpan.FromMinutes(3))).FirstOrDefault() ?? new AuditFacts();
        var items = new List<AuditItem>();
        // These service instances are created once and captured by the Fix lambdas below, so they
        // outlive this call for as long as the items do.
        var defender = new DefenderService();
        var firewall = new FirewallService();

        // ---- Antivirus ----
        if (av == null)
        {
            // The checks form an else-if chain, so at most one of the four antivirus status items
            // is added. A null av produces only this item and skips the definitions and tamper
            // checks further down.
            items.Add(new AuditItem { Title = "Antivirus status unknown",
                Detail = "Microsoft Defender didn't respond. If another antivirus is installed it may have taken over.", Severity = Severity.Warning });
        }
        else if (!av.EngineRunning)
        {
            // The repair result is mapped to a ShellResult: exit code 0 with a success message
            // when the engine is working afterwards, otherwise code 1 with a restart hint.
            items.Add(new AuditItem
            {
                Title = "Antivirus engine isn't running",
                Detail = "Microsoft Defender's engine isn't loaded, so files aren't being scanned. This usually happens after " +
                         "another antivirus (such as AVG) was installed or removed. Repair clears what it left behind and restarts the engine.",
                Severity = Severity.Risk, FixLabel = "Repair",
                Fix = async () => { var r = await DefenderRepair.RunAsync(); return new ShellResult(r.Working ? 0 : 1, r.Working ? "Antivirus engine running" : "Restart the PC to finish", ""); }
            });
        }
        else if (!av.RealTimeProtectionEnabled)
        {
            // A null AMRunningMode makes the condition false, so the generic "not scanned" text is
            // shown.
            items.Add(new AuditItem
            {
                Title = "Real-time protection is OFF",
                Detail = (av.AMRunningMode?.Contains("Passive") ?? false)
                    ? "Defender is in passive mode because another antivirus is registered. Make sure that one is active."
                    : "Files are not being scanned as they're opened.",
                Severity = Severity.Risk, FixLabel = "Turn on", Fix = () => defender.SetRealTimeAsync(true)
            });
        }
        else
        {
            items.Add(new AuditItem { Title = "Real-time protection active", Detail = $"Engine {av.AMEngineVersion}, definitions {av.AntivirusSignatureVersion}", Severity = Severity.Good });
        }

        // Severity escalates to Risk when SignatureHours is above 72 or AntivirusSignatureAge is
        // above 3. For example, 80 hours gives Risk, while 30 hours with an age of 1 gives
        // Warning.
        if (av != null && av.DefinitionsDue)
            items.Add(new AuditItem
            {
                Title = "Antivirus needs an update",
                Detail = $"Threat definitions are {av.DefinitionsText}. New malware appears every day - Dranoto updates them now and every 4 hours.",
                Severity = av.SignatureHours > 72 || av.AntivirusSignatureAge > 3 ? Severity.Risk : Severity.Warning,
                FixLabel = "Update", Fix = () => defender.UpdateSignaturesAsync()
            });

        // Three outcomes are possible. A too-old platform gets an update offer. A null
        // TamperUnavailableReason means tamper protection is simply switched off. Any other reason
        // adds no item at all.
        if (av != null && !av.IsTamperProtected)
        {
            if (av.PlatformTooOld)
            {
                items.Add(new AuditItem { Title = "Update Microsoft Defender to get Tamper Protection",
                    Detail = "The Tamper Protection switch is missing because Defender's platform on this PC is too old. Dranoto can " +
                             "install the latest Defender platform from Microsoft.",
                    Severity = Severity.Warning, FixLabel = "Update", Fix = () => defender.UpdateSignaturesAsync() });
            }
            else if (av.TamperUnavailableReason == null)
            {
                items.Add(new AuditItem { Title = "Tamper protection is off", Detail = "Malware can switch off your protection. Turn it on in Windows Security > Virus & threat protection settings.", Severity = Severity.Warning });
            }
        }

        // ---- Firewall ----
        var downProfiles = fw.Where(p => !p.Enabled).Select(p => p.Name).ToList();
        // Lists the names of disabled profiles, for example "Firewall is off: Public". The single
        // fix re-enables all profiles, not just those named.
        items.Add(downProfiles.Count > 0
            ? new AuditItem { Title = $"Firewall is off: {string.Join(", ", downProfiles)}", Detail = "Incoming connections aren't being filtered.", Severity = Severity.Risk, FixLabel = "Turn on", Fix = () => firewall.SetAllProfilesAsync(true) }
            : new AuditItem { Title = "Firewall on for all networks", Detail = "Domain, Private and Public profiles are enabled.", Severity = Severity.Good });

        // A static local function, so it captures no state from RunAsync. It quotes the key and
        // value name with PsQuote, creates the key if it is missing, writes a DWord, and logs the
        // label with " (failed)" appended when the result is not Ok.
        static async Task<ShellResult> Reg(string key, string name, int value, string label)
        {
            var r = await Shell.PowerShellAsync($"if(!(Test-Path {Shell.PsQuote(key)})){{New-Item {Shell.PsQuote(key)} -Force|Out-Null}}; Set-ItemProperty -Path {Shell.PsQuote(key)} -Name {Shell.PsQuote(name)} -Value {value} -Type DWord");
            History.Add("Hardening", label + (r.Ok ? "" : " (failed)"));
            return r;
        }
        // Same logging pattern as Reg, for ad-hoc scripts, with a longer 5-minute timeout because
        // feature removal and service changes can be slow.
        static async Task<ShellResult> Ps(string script, string label)
        {
            var r = await Shell.PowerShellAsync(script, TimeSpan.FromMinutes(5));
            History.Add("Hardening", label + (r.Ok ? "" : " (failed)"));
            return r;
        }
        // Used only by the LSA protection fix below.
        const string LsaKey = @"HKLM:\SYSTEM\CurrentControlSet\Control\Lsa";

        // ---- Windows sign-in & policy ----
        items.Add(facts.EnableLUA != 0
            ? (facts.ConsentPrompt != 0
                ? new AuditItem { Title = "User Account Control on", Detail = "Admin changes require approval.", Severity = Severity.Good }
                : new AuditItem { Title = "UAC never notifies", Detail = "Admin actions happen silently.", Severity = Severity.Warning,
                    FixLabel = "Fix", Fix = () => Reg("HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "ConsentPromptBehaviorAdmin", 5, "UAC prompts restored") })
            : new AuditItem { Title = "User Account Control is disabled", Detail = "Every program runs with full admin rights.", Severity = Severity.Risk,
                FixLabel = "Enable (restart)", Fix = () => Reg("HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", 1, "UAC enabled") });

        // Three bands apply: 10 or more gives Risk, 1 to 9 gives Info, and 0 adds nothing. For
        // example, 12 failures produce "12 failed sign-ins in 24 hours" as Risk.
        if (facts.FailedLogons24h >= 10)
            items.Add(new AuditItem { Title = $"{facts.FailedLogons24h} failed sign-ins in 24 hours",
                Detail = "Could be a password-guessing attack (or mistyped PINs). Check Event Viewer > Security, event 4625.", Severity = Severity.Risk });
        else if (facts.FailedLogons24h > 0)
            items.Add(new AuditItem { Title = $"{facts.FailedLogons24h} failed sign-in(s) in 24 hours", Detail = "Low count - usually typos.", Severity = Severity.Info });

        // Counts event 4732 for the Administrators group (S-1-5-32-544) over the last 7 days.
        // Admins is an empty string if the member list could not be read.
        if (facts.NewAdmins > 0)
            items.Add(new AuditItem { Title = "Administrator group changed this week",
                Detail = $"Current admins: {facts.Admins}. If you didn't add anyone, investigate.", Severity = Severity.Warning });

        if (facts.GuestEnabled)
            items.Add(new AuditItem { Title = "Guest account enabled", Detail = "Anyone can sign in without a password.", Severity = Severity.Risk,
                FixLabel = "Disable", Fix = () => Ps("Disable-LocalUser -Name Guest", "Guest account disabled") });

        // Compared as a string because the script casts the registry value with [string]. Only
        // exactly "1" triggers the item. The fix also removes any DefaultPassword value, ignoring
        // the error if it is absent.
        if (facts.AutoLogon == "1")
            items.Add(new AuditItem { Title = "Automatic sign-in is on", Detail = "Your password may be stored in the registry in plain text.", Severity = Severity.Risk,
                FixLabel = "Disable", Fix = () => Ps("Set-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon' AutoAdminLogon '0'; Remove-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon' DefaultPassword -ErrorAction SilentlyContinue", "Auto-logon disabled") });

        // True only when UseLogonCredential is exactly 1. A missing value reads as 0 and is not
        // flagged.
        if (facts.Wdigest)
            items.Add(new AuditItem { Title = "WDigest stores passwords in memory", Detail = "Credential-stealing tools like Mimikatz can read them.", Severity = Severity.Risk,
                FixLabel = "Fix", Fix = () => Reg(@"HKLM:\SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential", 0, "WDigest disabled") });

        // LsaProtection is true for any RunAsPPL value of 1 or more.
        items.Add(!facts.LsaProtection
            ? new AuditItem { Title = "Credential (LSA) protection off", Detail = "Helps stop password-dumping malware. Requires restart; rarely, old drivers/plugins break.", Severity = Severity.Info,
                FixLabel = "Enable", Fix = () => Reg(LsaKey, "RunAsPPL", 1, "LSA protection enabled") }
            : new AuditItem { Title = "Credential (LSA) protection on", Detail = "Windows sign-in secrets are shielded.", Severity = Severity.Good });

        // ---- Exposed services ----
        if (facts.RdpDeny == 0)
            items.Add(facts.RdpNla != 0
                ? new AuditItem { Title = "Remote Desktop is enabled", Detail = "Turn it off if you don't use it.", Severity = Severity.Warning,
                    FixLabel = "Disable RDP", Fix = () => Reg(@"HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 1, "Remote Desktop disabled") }
                : new AuditItem { Title = "Remote Desktop open without NLA", Detail = "A prime brute-force target.", Severity = Severity.Risk,
                    FixLabel = "Disable RDP", Fix = () => Reg(@"HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 1, "Remote Desktop disabled") });
        else items.Add(new AuditItem { Title = "Remote Desktop off", Detail = "No inbound remote sessions.", Severity = Severity.Good });

        if (facts.RemoteRegistry)
            items.Add(new AuditItem { Title = "Remote Registry service running", Detail = "Lets other machines read your registry.", Severity = Severity.Warning,
                FixLabel = "Stop & disable", Fix = () => Ps("Stop-Service RemoteRegistry -Force; Set-Service RemoteRegistry -StartupType Disabled", "Remote Registry disabled") });

        // Smb1 is false both when SMBv1 is disabled and when the server configuration cannot be
        // read.
        if (facts.Smb1)
            items.Add(new AuditItem { Title = "SMBv1 is enabled", Detail = "The protocol exploited by WannaCry.", Severity = Severity.Risk,
                FixLabel = "Disable", Fix = () => Ps("Set-SmbServerConfiguration -EnableSMB1Protocol $false -Force", "SMBv1 disabled") });

        if (facts.PowerShellV2)
            items.Add(new AuditItem { Title = "PowerShell 2.0 is installed", Detail = "Attackers use it to dodge script logging.", Severity = Severity.Warning,
                FixLabel = "Remove", Fix = () => Ps("Disable-WindowsOptionalFeature -Online -FeatureName MicrosoftWindowsPowerShellV2Root -NoRestart | Out-Null", "PowerShell 2.0 removed") });

        // ---- Drive & startup ----
        items.Add(facts.SecureBoot switch
        {
            "True" => new AuditItem { Title = "Secure Boot on", Detail = "Blocks boot-level rootkits.", Severity = Severity.Good },
            "False" => new AuditItem { Title = "Secure Boot off", Detail = "Enable it in your BIOS/UEFI settings to block bootkits.", Severity = Severity.Warning },
            _ => new AuditItem { Title = "Secure Boot not supported", Detail = "Legacy BIOS mode.", Severity = Severity.Info },
        });

        // ProtectionStatus is compared as text. Any value other than "On" or "Off", including
        // 'Unavailable' when the cmdlet fails, gives Info.
        items.Add(facts.BitLocker switch
        {
            "On" => new AuditItem { Title = "Drive encryption on", Detail = "Your data is safe if the laptop is stolen.", Severity = Severity.Good },
            "Off" => new AuditItem { Title = "System drive not encrypted", Detail = "Anyone with the laptop can read your files. Turn on BitLocker / Device encryption in Settings.", Severity = Severity.Warning },
            _ => new AuditItem { Title = "Drive encryption unavailable", Detail = "Windows Home may offer 'Device encryption' in Settings > Privacy & security.", Severity = Severity.Info },
        });

        // True when DisableAutoplay is 0 or missing. The fix writes 1 under HKCU, so it affects
        // only the current user.
        if (facts.AutoPlay)
            items.Add(new AuditItem { Title = "AutoPlay is on", Detail = "USB sticks can launch content automatically.", Severity = Severity.Info,
                FixLabel = "Disable", Fix = () => Reg(@"HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay", 1, "AutoPlay disabled") });

        // The script returns -1 when update history is empty or unreadable, which adds no item.
        // For example, 45 days gives Risk and 10 days gives Good.
        if (facts.DaysSinceUpdate > 30)
            items.Add(new AuditItem { Title = $"Last Windows update {facts.DaysSinceUpdate} days ago", Detail = "Unpatched systems are the #1 way in.", Severity = Severity.Risk });
        else if (facts.DaysSinceUpdate >= 0)
            items.Add(new AuditItem { Title = "Windows recently updated", Detail = $"{facts.DaysSinceUpdate} days since the last update.", Severity = Severity.Good });

        // Set when any hosts line is non-blank, does not start with #, and does not contain
        // "localhost". A missing file yields no lines and so no item.
        if (facts.HostsModified)
            items.Add(new AuditItem { Title = "Hosts file has custom entries", Detail = "Malware edits this to redirect sites. Review C:\\Windows\\System32\\drivers\\etc\\hosts.", Severity = Severity.Warning });

        // Proxy is non-empty only when ProxyEnable is 1. The fix clears ProxyEnable but leaves
        // ProxyServer in place.
        if (!string.IsNullOrEmpty(facts.Proxy))
            items.Add(new AuditItem { Title = $"A web proxy is set ({facts.Proxy})", Detail = "If you didn't set this, your browsing could be intercepted.", Severity = Severity.Warning,
                FixLabel = "Remove", Fix = () => Reg(@"HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", 0, "Proxy removed") });

        // The stable sort keeps findings of equal Severity in the order they were added above.
        return items.OrderByDescending(i => i.Severity).ToList();
    }

    /// <summary>
    /// Starts at 100 and subtracts 6 per Warning and 15 per Risk; other severities cost nothing.
    /// For example, 2 Risks and 3 Warnings give 100 - 30 - 18 = 52. Seven Risks would reach -5,
    /// which the clamp raises to 0.
    /// </summary>
    public static int Score(IEnumerable<AuditItem> items)
    {
        int score = 100;
        foreach (var i in items)
            score -= i.Severity switch { Severity.Warning => 6, Severity.Risk => 15, _ => 0 };
        return Math.Clamp(score, 0, 100);
    }
}
