using System.IO;
using System.Net;
using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>
/// Turns incidents that are already logged into counted blocks, and writes down what the firewall refused.
///
/// None of this intercepts anything - Defender, the firewall and Windows have it done by the time it is
/// read. It is arithmetic over the Windows event logs and the firewall's own log file, each line counted
/// once, so the numbers are true rather than estimated. The one exception is the firewall log, which is
/// off until it is turned on here: turning it on is the only way those refusals are knowable afterwards.
/// </summary>
public static class AttackStats
{
    static readonly SemaphoreSlim Gate = new(1, 1);

    static string StatePath => Path.Combine(Paths.UserData, "attack-stats.json");

    sealed class StateFile { public DateTime Last { get; set; } public bool FirewallLogOn { get; set; } }

    public sealed class Counts
    {
        public int Viruses     { get; set; }   // detections (non-PUA, non-test)
        public int Web         { get; set; }   // malicious sites, downloads, phishing
        public int Ransomware  { get; set; }   // encrypted-folder attempts
        public int Exploits    { get; set; }   // exploits blocked before they ran
        public int SignIn      { get; set; }   // network logons refused (password guessing)
    }

    /// <summary>
    /// One pass over the event logs and the firewall log; repeat attackers are reported to the community list.
    /// Only events after the last pass are counted, so a second pass finds nothing and the totals never drift.
    /// </summary>
    public static async Task<string> CollectAsync()
    {
        // A second caller returns at once instead of queuing behind a running pass.
        if (!await Gate.WaitAsync(0)) return "already running";
        try
        {
            StateFile st;
            try
            {
                // A missing or corrupt state file starts fresh.
                st = File.Exists(StatePath)
                    ? JsonSerializer.Deserialize<StateFile>(File.ReadAllText(StatePath)) ?? new StateFile()
                    : new StateFile();
            }
            catch { st = new StateFile(); }

            // This is captured before the logs are read and saved as the next pass's start.
            var now = DateTime.Now;
            // On the first pass, the window is the later of when stats began and 30 days ago.
            // Stats begun 90 days ago give the last 30 days.
            var since = st.Last != default ? st.Last : Max(PcStats.Totals().Since, now.AddDays(-30));

            // Switch firewall logging on once. Logging only records drops; it blocks nothing extra.
            if (!st.FirewallLogOn)
            {
                var on = await Shell.PowerShellAsync(
                    "Set-NetFirewallProfile -All -LogBlocked True -LogMaxSizeKilobytes 16384 -ErrorAction Stop");
                // This is remembered only on success, so a failed attempt is retried next pass.
                st.FirewallLogOn = on.Ok;
            }

            // Invariant culture keeps the string parseable whatever the machine's regional format
            // is.
            var iso = since.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

            // Each source counts independently, so a short log (say, one that was just cleared) on one
            // only shortens that one - it cannot take the others down with it.
            var rows = await Shell.PowerShellJsonAsync<Counts>(
                $"$s=[datetime]::Parse('{iso}'); " +
                // Get-WinEvent throws when nothing matches, so count quietly instead of letting that happen.
                "function N($log,$ids){ try{ @(Get-WinEvent -FilterHashtable @{LogName=$log;Id=$ids;StartTime=$s} -ErrorAction Stop).Count }catch{ 0 } }; " +
                "$d='Microsoft-Windows-Windows Defender/Operational'; " +
                // Only interactive and network sign-ins are people typing passwords at you.
                "$si=0; try{ $si=@(Get-WinEvent -FilterHashtable @{LogName='Security';Id=4625;StartTime=$s} -ErrorAction Stop | Where-Object { $_.Properties[10].Value -in 3,10 }).Count }catch{}; " +
                // EICAR is what this product quarantines when you run its own test, so a test must not count as an attack.
                "$v=0; try{ $v=@(Get-WinEvent -FilterHashtable @{LogName=$d;Id=1116;StartTime=$s} -ErrorAction Stop | Where-Object { $_.Message -notmatch 'EICAR|AmsiTest|Dranoto security test' }).Count }catch{}; " +
                "[pscustomobject]@{ Viruses=$v; Web=(N $d 1126); Ransomware=(N $d 1123); Exploits=(N $d 1121); SignIn=$si }",
                TimeSpan.FromMinutes(3));
            // With no rows, all counts are zero.
            var c = rows.FirstOrDefault() ?? new Counts();

            // Firewall-refused traffic in the same window, counted from its own log file rather than scripted.
            var attackers = new Dictionary<string, (int n, HashSet<string> ports)>();
            // This also fills attackers as a side effect.
            var net = FirewallDrops(since, attackers);

            // --- Sign-ins and network attempts, by address ---
            // Logon type and the caller's address are each at a fixed position in event 4625, so no XML parsing.
            var ips = await Shell.PowerShellAsync(
                $"$s=[datetime]::Parse('{iso}'); " +
                "try{ Get-WinEvent -FilterHashtable @{LogName='Security';Id=4625;StartTime=$s} -ErrorAction Stop | Where-Object { $_.Properties[10].Value -in 3,10 } | ForEach-Object { $_.Properties[19].Value } | Group-Object | ForEach-Object { \"$($_.Name) $($_.Count)\" } }catch{}",
                TimeSpan.FromMinutes(2));

            PcStats.AddTotals(t =>
            {
                t.VirusesStopped        += c.Viruses;
                t.WebThreatsBlocked     += c.Web;
                t.RansomwareBlocked     += c.Ransomware;
                t.ExploitsBlocked       += c.Exploits;
                t.SignInAttacks         += c.SignIn;
                t.NetworkAttacksBlocked += net;
            });

            // Addresses with three or more failed sign-ins; anything that isn't an IP address is skipped.
            var toReport = new List<(string ip, string kind, int count, string detail)>();
            foreach (var line in ips.Output.Split('\n'))
            {
                var p = line.Trim().Split(' ');
                // Each line is "address count" from Group-Object. Fewer than three failures is
                // skipped.
                if (p.Length != 2 || !int.TryParse(p[1], out var n) || n < 3) continue;
                if (!IPAddress.TryParse(p[0], out _)) continue;
                toReport.Add((p[0], "bruteforce", n, "Failed Windows sign-ins"));
            }

            // Targeted-but-dropped traffic from one address only counts as a threat when it is clearly not
            // somebody's network housekeeping: five refusals anywhere, or three different services touched.
            foreach (var (ip, v) in attackers)
            {
                // Three or more ports makes it a portscan even at five or more drops. Two drops on
                // 3 ports is a portscan; six on one port is an exploit.
                if (v.n >= 5 || v.ports.Count >= 3)
                    toReport.Add((ip, v.ports.Count >= 3 ? "portscan" : "exploit", v.n,
                        "Ports " + string.Join(",", v.ports.Take(6))));
            }

            // The highest counts are reported first.
            if (toReport.Count > 0)
                await ThreatVault.ReportAsync(toReport.OrderByDescending(x => x.count));

            // This is reached only when nothing above threw. After an exception, Last is unchanged
            // and the next pass reads the same window again.
            st.Last = now;
            File.WriteAllText(StatePath, JsonSerializer.Serialize(st));
            var total = c.Viruses + c.Web + c.Ransomware + c.Exploits + c.SignIn + net;
            if (total > 0)
                Log.Info($"Attack stats: +{c.Viruses} viruses, +{c.Web} web, +{c.Ransomware} ransomware, +{c.Exploits} exploits, +{c.SignIn} sign-in, +{net} network");
            return $"{total} new";
        }
        catch (Exception ex) { Log.Warn("Attack stats: " + ex.Message); return ex.Message; }
        finally { Gate.Release(); }
    }

    static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>Blocked connection attempts since <paramref name="since"/>, and who tried them.</summary>
    static int FirewallDrops(DateTime since, Dictionary<string, (int n, HashSet<string> ports)> attackers)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "LogFiles", "Firewall", "pfirewall.log");
        if (!File.Exists(path)) return 0;
        var dropped = new HashSet<string>();
        try
        {
            // Shared read: the firewall is writing this file while we read it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Length < 20 || line[0] == '#') continue;
                var f = line.Split(' ');
                // date time action protocol src-ip dst-ip src-port dst-port size tcpflags tcpsyn tcpack tcpwin icmptype icmpcode info path direction
                if (f.Length < 17 || f[2] != "DROP" || f[16] != "RECEIVE") continue;
                if (!DateTime.TryParse(f[0] + " " + f[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)) continue;
                // This is strictly after, so an event at exactly the last pass time is not counted
                // twice.
                if (t <= since) continue;

                var src = f[4]; var dport = f[7];
                // Multicast and broadcast traffic is not an attempt on you.
                if (f[5].EndsWith(".255") || f[5].StartsWith("224.") || f[5].StartsWith("239.") || f[5].StartsWith("ff0", StringComparison.OrdinalIgnoreCase)) continue;
                if (src == "-") continue;
                // Local discovery chatter (NetBIOS, SSDP, mDNS, LLMNR, WS-Discovery) is not an attack either.
                if (f[3] == "UDP" && dport is "137" or "138" or "1900" or "5353" or "5355" or "3702") continue;
                // The same packet is logged more than once, and a second copy must not add to the totals.
                // Identical datagrams inside the same minute are counted as one.
                if (!dropped.Add($"{src}|{dport}|{t:yyyyMMddHHmm}")) continue;

                // Private addresses still add to the total but are never attributed or reported.
                if (IPAddress.TryParse(src, out var ip) && ThreatVault.IsPublic(ip))
                {
                    var v = attackers.TryGetValue(src, out var e) ? e : (0, new HashSet<string>());
                    v.Item2.Add(dport);
                    attackers[src] = (v.Item1 + 1, v.Item2);
                }
            }
        }
        catch (Exception ex) { Log.Warn("Firewall log: " + ex.Message); }
        // This counts distinct address, port and minute keys. Forty drops from one address to one
        // port within a minute count as 1.
        return dropped.Count;
    }
}
