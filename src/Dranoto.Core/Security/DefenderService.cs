using Dranoto.Core.Maintenance;
using Dranoto.Core.Util;
using System.Text.RegularExpressions;

namespace Dranoto.Core.Security;

/// <summary>Defender control through MpCmdRun and the Defender cmdlets. Everything here works on all Windows editions - unlike Windows Security itself.</summary>
public sealed class DefenderService
{
    private static readonly object StatusGate = new();

    /// <summary>
    /// One Defender read at a time. While signatures/platform are downloading the
    /// engine often doesn't answer for a while; this gate makes overlapping refreshes
    /// WAIT for that single in-flight read instead of each firing their own retries -
    /// which used to stack up invisible background processes until Dranoto hit the
    /// process cap and the window left the screen.
    /// </summary>
    private static Task<DefenderStatus?>? _inflight;
    private static DefenderStatus? _fallback;
    private static DateTime _fallbackAt = DateTime.MinValue;
    private static DateTime _platformCheckedAt = DateTime.MinValue;
    private static readonly SemaphoreSlim UpdateGate = new(1, 1);
    private static DefenderStatus? _lastGood;
    private static DateTime _lastGoodAt = DateTime.MinValue;
    /// <summary>
    /// Resolved on every access, so a newer platform folder that appears mid-session is picked up.
    /// </summary>
    private static string MpCmdRun
    {
        get
        {
            // Prefer the newest Defender Platform build - on Windows 11 the real binary lives there, not in Program Files.
            var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
            if (Directory.Exists(platform))
            {
                // Picks the greatest folder name by string order, not by parsed version. If that
                // folder lacks MpCmdRun.exe, the Program Files copy is used.
                var newest = Directory.GetDirectories(platform).OrderByDescending(d => d).FirstOrDefault();
                if (newest != null && File.Exists(Path.Combine(newest, "MpCmdRun.exe"))) return Path.Combine(newest, "MpCmdRun.exe");
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Windows Defender\MpCmdRun.exe");
        }
    }

    public Task<DefenderStatus?> GetStatusAsync()
    {
        // A good read is good for 45s - callers asking twice (status card + fix reads)
        // share one answer instead of each waiting on a query nobody asked for.
        if (_lastGood != null && DateTime.Now - _lastGoodAt < TimeSpan.FromSeconds(45)) return Task.FromResult(_lastGood);
        // The engine blocked our last, useless question on PURPOSE - asking again seconds
        // later just spawns the same wasted process. Keep the fallback for a couple of
        // minutes so each fix-refresh doesn't queue up yet another doomed Defender query.
        if (DateTime.Now - _fallbackAt < TimeSpan.FromMinutes(2)) return Task.FromResult(_fallback);
        Task<DefenderStatus?> shared;
        lock (StatusGate)
        {
            // One Defender read at a time, and every caller shares its answer. Only
            // ever run one of these at once - while definitions download the engine
            // often doesn't answer, and queueing duplicates is how Dranoto used to pile
            // up invisible Defender queries until it hit the process cap.
            shared = _inflight is { IsCompleted: false } running ? running : (_inflight = LookupStatusAsync());
        }
        return shared;
    }

    /// <summary>Forget the old read so the next ask really goes back to the engine.</summary>
    public static void InvalidateStatus() { _lastGoodAt = DateTime.MinValue; _fallbackAt = DateTime.MinValue; _inflight = null; }

    private async Task<DefenderStatus?> LookupStatusAsync()
    {
        var status = await LookupCoreAsync();
        // Remember the gap, so a flood of asks during the same engine outage doesn't
        // relaunch the same doomed read - one attempt wins the answer, the rest reuse it.
        if (status is not null && ReferenceEquals(status, _lastGood) && DateTime.Now - _lastGoodAt < TimeSpan.FromSeconds(5)) return status;
        _fallback = status; _fallbackAt = DateTime.Now;
        return status;
    }

    private async Task<DefenderStatus?> LookupCoreAsync()
    {
        // Ask twice, quickly: while a definition/platform update is downloading the
        // engine sometimes declines to answer for a moment, and a moment later
        // the same question comes back fine. The patient query below still backs this up.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var sound = await DefenderStatusAsync();
            if (sound is not null) { _lastGood = sound; _lastGoodAt = DateTime.Now; return sound; }
            // The delay also follows the second failed attempt, so the CIM query starts at least 3
            // seconds after the first try.
            await Task.Delay(1500);
        }

        // The engine can still decline the fast query while definitions download -
        // at which point Defender can look like it's disabled when it is simply busy.
        // Ask the status through CIM too, slowly and patiently, with a 40 second deadline.
        try
        {
            var full = (await Shell.PowerShellJsonAsync<DefenderStatus>("Get-CimInstance -Namespace root/Microsoft/Windows/Defender -ClassName MSFT_MpComputerStatus | Select-Object AMServiceEnabled,AntivirusEnabled,RealTimeProtectionEnabled,BehaviorMonitorEnabled,IoavProtectionEnabled,OnAccessProtectionEnabled,IsTamperProtected,AntivirusSignatureVersion,AntivirusSignatureAge,QuickScanAge,FullScanAge,AMEngineVersion,AMRunningMode",
                TimeSpan.FromSeconds(40))).FirstOrDefault();
            if (full is not null) { _lastGood = full; _lastGoodAt = DateTime.Now; return full; }
        }
        catch { /* fall through to the Security Center answer below */ }

        // Still nothing? Read Windows Security Center - it always answers (other antivirus
        // registers there too) and it's exactly what the Windows Security app itself shows.
        var avs = await SecurityCenterAsync();
        // An enabled non-Defender product comes first, then any enabled product, then the first
        // listed at all.
        var av = avs.FirstOrDefault(p => p.Enabled && !p.displayName.Contains("Defender", StringComparison.OrdinalIgnoreCase))
                 ?? avs.FirstOrDefault(p => p.Enabled) ?? avs.FirstOrDefault();
        if (av is not null)
        {
            Log.Warn($"Defender status unavailable - using Security Center: {av.displayName} state {av.productState:X}");
            // This is a new object, so LookupStatusAsync files it under _fallback rather than
            // treating it as a fresh read.
            return new DefenderStatus
            {
                Provider = av.displayName,
                AntivirusEnabled = av.Enabled,
                RealTimeProtectionEnabled = av.Enabled,
                UpToDate = av.UpToDate,
                AntivirusSignatureAge = av.UpToDate ? 0 : 7,
                QuickScanAge = 9999,
                AMRunningMode = av.displayName.Contains("Defender", StringComparison.OrdinalIgnoreCase) ? "Normal" : "Other antivirus",
            };
        }
        // When every read fails, only a short-lived last-good answer is honest enough to show.
        if (_lastGood is not null && DateTime.Now - _lastGoodAt < TimeSpan.FromHours(2)) return _lastGood;
        return null;
    }

    /// <summary>What Windows Security itself reads - works even where Get-MpComputerStatus fails. Any antivirus registers here; displayName is the clue to which one.</summary>
    public static async Task<List<AvProduct>> SecurityCenterAsync()
    {
        try
        {
            return await Shell.PowerShellJsonAsync<AvProduct>(
                "Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | Select-Object displayName,productState", TimeSpan.FromSeconds(30));
        }
        catch { return new(); }
    }

    /// <summary>
    /// Dates come back as 'g'-formatted strings, and missing scan end times as null. SignatureHours
    /// is whole hours since the last signature update, floored: 5 h 40 min gives 5, and no
    /// timestamp gives -1. TamperProtectionSource is turned into text.
    /// </summary>
    private async Task<DefenderStatus?> DefenderStatusAsync() => (await Shell.PowerShellJsonAsync<DefenderStatus>(
        "Get-MpComputerStatus | Select-Object AMServiceEnabled,AntivirusEnabled,RealTimeProtectionEnabled,BehaviorMonitorEnabled,IoavProtectionEnabled,OnAccessProtectionEnabled,IsTamperProtected,@{n='TamperProtectionSource';e={\"$($_.TamperProtectionSource)\"}},AntivirusSignatureVersion,@{n='AntivirusSignatureLastUpdated';e={$_.AntivirusSignatureLastUpdated.ToString('g')}},AntivirusSignatureAge,@{n='QuickScanEndTime';e={if($_.QuickScanEndTime){$_.QuickScanEndTime.ToString('g')}}},@{n='FullScanEndTime';e={if($_.FullScanEndTime){$_.FullScanEndTime.ToString('g')}}},QuickScanAge,FullScanAge,AMEngineVersion,AMRunningMode,DefenderSignaturesOutOfDate,AMProductVersion,@{n='SignatureHours';e={if($_.AntivirusSignatureLastUpdated){[int][math]::Floor(((Get-Date)-$_.AntivirusSignatureLastUpdated).TotalHours)}else{-1}}}",
        TimeSpan.FromSeconds(45))).FirstOrDefault();

    /// <summary>
    /// The enum settings are cast to [int] so they arrive as numbers, not names.
    /// </summary>
    public async Task<DefenderPreferences?> GetPreferencesAsync() => (await Shell.PowerShellJsonAsync<DefenderPreferences>(
        "Get-MpPreference | Select-Object DisableRealtimeMonitoring,@{n='PUAProtection';e={[int]$_.PUAProtection}},@{n='EnableNetworkProtection';e={[int]$_.EnableNetworkProtection}},@{n='EnableControlledFolderAccess';e={[int]$_.EnableControlledFolderAccess}},@{n='MAPSReporting';e={[int]$_.MAPSReporting}},@{n='SubmitSamplesConsent';e={[int]$_.SubmitSamplesConsent}},DisableBlockAtFirstSeen,ExclusionPath,ControlledFolderAccessProtectedFolders")).FirstOrDefault();

    public GuidedScan CreateGuidedScan() => new GuidedScan(MpCmdRun);

    /// <summary>MpCmdRun returns 2 for 'threat(s) found', and prints 'Failed with hr = 0x800106ba' while the engine is off.</summary>
    public static int Interpret(ShellResult r)
    {
        // -2 is passed through unchanged; ScanAsync reports it as cancelled.
        if (r.ExitCode == -2) return r.ExitCode;
        var text = r.Output + "\n" + r.Error;
        // The engine-off text is checked before the exit code. Even exit code 0 with "Failed with
        // hr" in the output is reported as -3.
        if (text.Contains("Failed with hr", StringComparison.OrdinalIgnoreCase) || text.Contains("0x800106ba", StringComparison.OrdinalIgnoreCase)) return -3; // engine not running - not the same as 'threats found'
        if (r.ExitCode == 0) return 0;
        // Exit code 2 alone is not trusted. "found 3 threats", or a "Threat " line without "found
        // no threats", gives 2. "found no threats" gives 0. Anything else is treated as engine not
        // running (-3).
        if (r.ExitCode == 2)
            return Regex.IsMatch(text, @"found\s+[1-9]\d*\s+threat", RegexOptions.IgnoreCase) || (text.Contains("Threat ", StringComparison.OrdinalIgnoreCase) && !text.Contains("found no threats", StringComparison.OrdinalIgnoreCase)) ? 2
                 : text.Contains("found no threats", StringComparison.OrdinalIgnoreCase) ? 0 : -3;
        return r.ExitCode;
    }

    public async Task<ShellResult> ScanAsync(ScanKind kind, string? path = null, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (kind == ScanKind.Offline)
        {
            // Recorded before Start-MpWDOScan runs, whatever it returns, and never added to the
            // scan totals.
            History.Add("Scan", "Offline (boot-time) scan scheduled - the PC will restart");
            return await Shell.PowerShellAsync("Start-MpWDOScan", TimeSpan.FromMinutes(1), progress, ct);
        }
        // For Custom, path must not be null. A trailing backslash gets "." appended: "C:\Temp\" is
        // passed as "C:\Temp\.". Any kind other than Quick, Full and Offline takes the custom
        // branch.
        var args = kind switch
        {
            ScanKind.Quick => "-Scan -ScanType 1",
            ScanKind.Full => "-Scan -ScanType 2",
            _ => "-Scan -ScanType 3 -File \"" + (path!.EndsWith('\\') ? path + "." : path) + "\"", // trailing quote right after a backslash would end the argument early
        };
        progress?.Report($"Starting {kind} scan…");
        var started = DateTime.Now;
        var raw = await Shell.RunAsync(MpCmdRun, args, TimeSpan.FromHours(12), progress, ct);
        var result = raw with { ExitCode = Interpret(raw) };
        var minutes = (DateTime.Now - started).TotalMinutes;
        var outcome = result.ExitCode switch { 0 => "no threats found", 2 => "threats found and handled", -2 => "cancelled", -3 => "couldn't run - antivirus engine not running", _ => $"finished with code {result.ExitCode}" };
        History.Add("Scan", $"{kind} scan {outcome} ({minutes:0.#} min){(kind == ScanKind.Custom ? " - " + path : "")}");
        // Only completed scans count; cancelled and engine-off runs don't.
        if (result.ExitCode == 0 || result.ExitCode == 2) PcStats.AddTotals(t => t.VirusScans++);
        return result;
    }

    public async Task<ShellResult> UpdateSignaturesAsync(IProgress<string>? progress = null, bool forcePlatformCheck = false)
    {
        // Wait(0) takes the gate without blocking when it is free; false means another update
        // holds it.
        var waited = !UpdateGate.Wait(0);
        if (waited)
        {
            progress?.Report("An antivirus update is already running - waiting for it…");
            await UpdateGate.WaitAsync();
        }
        DefenderStatus? before;
        try
        {
            // Only a caller that had to wait re-reads first. If the update it waited on left
            // definitions current, it returns without downloading again. A failed read gives null,
            // which is not false, so the update still runs. forcePlatformCheck skips this
            // shortcut.
            if (waited && !forcePlatformCheck && (before = await DefenderStatusAsync())?.DefinitionsDue == false)
                return new ShellResult(0, "Definitions already current: " + before.AntivirusSignatureVersion, "");
            return await UpdateCoreAsync(progress, forcePlatformCheck);
        }
        finally { UpdateGate.Release(); }
    }

    private async Task<ShellResult> UpdateCoreAsync(IProgress<string>? progress, bool forcePlatformCheck)
    {
        var before = await DefenderStatusAsync();
        progress?.Report("Updating threat definitions…");
        // MpCmdRun first, then Microsoft's own malware centre, then the Microsoft Update servers as a last resort.
        var result = await Shell.RunAsync(MpCmdRun, "-SignatureUpdate", TimeSpan.FromMinutes(10), progress);
        if (!result.Ok)
        {
            progress?.Report("Windows Update didn't respond - downloading directly from Microsoft's malware centre…");
            result = await Shell.RunAsync(MpCmdRun, "-SignatureUpdate -MMPC", TimeSpan.FromMinutes(10), progress);
        }
        if (!result.Ok)
        {
            progress?.Report("Trying Microsoft Update servers…");
            result = await Shell.PowerShellAsync("Update-MpSignature -UpdateSource MicrosoftUpdateServer -ErrorAction Stop", TimeSpan.FromMinutes(10), progress);
        }
        var platformExtras = 0;
        // Second leg: Defender ENGINE and platform payloads which were not downloaded by the quick signature-only call, such as WindowsUpdate-KB4052623.
        if (forcePlatformCheck || DateTime.Now - _platformCheckedAt > TimeSpan.FromHours(12)) // do not crawl Microsoft's search servers on every refresh
        {
            _platformCheckedAt = DateTime.Now; // even a failed or slow search is throttled
            try
            {
                progress?.Report("Checking for Defender engine and platform updates…");
                var pending = await PendingProtectionUpdatesAsync();
                if (pending.Count > 0)
                {
                    progress?.Report($"Installing {pending.Count} Defender update(s): {string.Join(", ", pending.Select(p => p.KB ?? p.Title))}…");
                    // The installer gets a non-null progress sink, and this run can't be
                    // cancelled.
                    var extra = await new UpdateService().InstallWindowsUpdatesAsync(pending, progress ?? new Progress<string>(), CancellationToken.None);
                    platformExtras = pending.Count; // relay/report the fact installation was attempted even when the optional signature leg fails
                    // The installer's result replaces the signature result only when the signature
                    // chain failed and the install succeeded.
                    if (!result.Ok && extra.Ok) result = extra;
                }
            }
            catch (Exception ex) { Log.Warn("Defender platform check: " + ex.Message); }
        }
        // Definitions are the package Dranoto actually downloaded. Engine/platform
        // payloads are optional extras reported separately.
        DefenderService.InvalidateStatus(); // got here because something wants a fresh answer, so this read is earned rather than wasted
        var after = await DefenderStatusAsync();
        var updated = after is not null && !after.DefinitionsDue;
        // A failed "before" read with a good "after" read counts as changed, so that update is
        // still added to the totals.
        var changed = after?.AntivirusSignatureVersion != before?.AntivirusSignatureVersion;
        History.Add("Update", updated ? $"Threat definitions {(changed ? "updated to " : "already current: ")}{after!.AntivirusSignatureVersion}{(platformExtras > 0 ? $" + {platformExtras} Defender engine/platform update(s)" : "")}"
                                           : $"Threat definition update didn't complete ({Shell.Explain(string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error)}) - definitions {after?.DefinitionsText ?? "unknown"}");
        if (changed && updated) PcStats.AddTotals(t => t.DefinitionUpdates++); // count each update once, when it genuinely landed
        // The read-back wins over exit codes. Current definitions give 0 even if every downloader
        // failed. A download that reported success but still reads back as due gives 1. Otherwise
        // the failing code is kept.
        return updated ? result with { ExitCode = 0 }                              // true state beats the downloader's exit code
               : result with { ExitCode = result.Ok ? 1 : result.ExitCode };       // ran, but the engine still can't read back: a warning, not a clean bill
    }

    /// <summary>On Windows 11 the Defender platform & security intelligence come from Microsoft Update - the Defender cmdlets can't pull it. This searches Microsoft Update for every pending Defender-related update.</summary>
    public static async Task<List<WinUpdate>> PendingProtectionUpdatesAsync() => await Shell.PowerShellJsonAsync<WinUpdate>(
        "$s=New-Object -ComObject Microsoft.Update.Session; $q=$s.CreateUpdateSearcher(); $q.ServerSelection=2; $q.Online=$true; $r=$q.Search(\"IsInstalled=0 and IsHidden=0\"); foreach($u in $r.Updates){ if($u.Title -match 'Defender|Security Intelligence|KB2267602|KB4052623|KB915597|Antimalware'){ [pscustomobject]@{ Title=$u.Title; KB=(($u.KBArticleIDs | ForEach-Object { \"KB$_\" }) -join ','); Size=[long]$u.MaxDownloadSize; IsDriver=$false; Severity=[string]$u.MsrcSeverity } } }", TimeSpan.FromMinutes(5));

    /// <summary>Everything Defender has seen here, newest first. Get-MpThreat describes the NAME - Get-MpThreatDetection carries the date and the action taken. They're stitched together in one engine round trip.</summary>
    public Task<List<ThreatDetection>> GetThreatHistoryAsync() => Shell.PowerShellJsonAsync<ThreatDetection>(
        "$t=@{}; Get-MpThreat | ForEach-Object { $t[$_.ThreatID]=$_ }; Get-MpThreatDetection | Sort-Object InitialDetectionTime -Descending | Select-Object -First 200 | ForEach-Object { $th=$t[$_.ThreatID]; [pscustomobject]@{ ThreatID=$_.ThreatID; ThreatName=$(if($th){$th.ThreatName}else{'Unknown'}); SeverityName=$(switch($th.SeverityID){1{'Low'}2{'Moderate'}4{'High'}5{'Severe'}default{'Unknown'}}); CategoryName=''; InitialDetectionTime=$_.InitialDetectionTime.ToString('g'); Resources=($_.Resources -join '; '); ActionTaken=$(switch($_.CleaningActionID){1{'Cleaned'}2{'Quarantined'}3{'Removed'}6{'Allowed'}9{'Blocked'}default{'None'}}); ThreatStatus=$(switch($_.ThreatStatusID){0{'Unknown'}1{'Detected'}2{'Cleaned'}3{'Quarantined'}4{'Removed'}5{'Allowed'}6{'Blocked'}102{'Quarantine failed'}103{'Remove failed'}104{'Allow failed'}105{'Abandoned'}107{'Block failed'}default{'Other'}}) } }",
        TimeSpan.FromMinutes(1));

    public async Task<string> ListQuarantineAsync()
    {
        var r = await Shell.RunAsync(MpCmdRun, "-Restore -ListAll", TimeSpan.FromMinutes(1));
        // Whitespace-only output, including a run that printed nothing, reads as an empty
        // quarantine.
        return string.IsNullOrWhiteSpace(r.Output) ? "Quarantine is empty." : r.Output.Trim();
    }

    public async Task<List<QuarantineItem>> GetQuarantineAsync()
    {
        var r = await Shell.RunAsync(MpCmdRun, "-Restore -ListAll", TimeSpan.FromMinutes(1));
        var items = new List<QuarantineItem>();
        string? name = null;
        // Splitting on '\n' leaves '\r' on each line; Trim removes it.
        foreach (var raw in r.Output.Split('\n'))
        {
            var line = raw.Trim();
            // Each "ThreatName = ..." line starts a new group, and the resource lines after it
            // belong to that name until the next one. Lines before the first ThreatName are
            // skipped.
            if (line.StartsWith("ThreatName", StringComparison.OrdinalIgnoreCase) && line.Contains('='))
            { name = line[(line.IndexOf('=') + 1)..].Trim(); continue; }
            if (name is null || !line.Contains(':')) continue;
            if (!(line.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("process:", StringComparison.OrdinalIgnoreCase)
                 || line.StartsWith("regkey", StringComparison.OrdinalIgnoreCase) || line.StartsWith("webfile", StringComparison.OrdinalIgnoreCase))) continue;
            var entry = line[(line.IndexOf(':') + 1)..];
            var q = entry.IndexOf(" quarantined at ", StringComparison.OrdinalIgnoreCase);
            // " quarantined at " is 16 characters, hence q + 16. "file:C:\x\a.exe quarantined at
            // <time>" gives File "C:\x\a.exe" and When "<time>". Without the marker the whole rest
            // is the file and When is empty.
            items.Add(new QuarantineItem(name, q > 0 ? entry[..q].Trim() : entry.Trim(), q > 0 ? entry[(q + 16)..].Trim() : ""));
        }
        return items;
    }

    public async Task<ShellResult> RestoreFromQuarantineAsync(string threatName, string? filePath = null)
    {
        // Quotes are stripped from the name so it can't close the argument early; filePath is
        // passed as given.
        var r = await Shell.RunAsync(MpCmdRun, "-Restore -Name \"" + threatName?.Replace("\"", "") + "\"" + (filePath is null ? "" : " -FilePath \"" + filePath + "\""), TimeSpan.FromMinutes(1));
        History.Add("Quarantine", $"Restore '{threatName}': {(r.Ok ? "done" : "failed")}");
        return r;
    }

    /// <summary>Worst-case clean-up for threats Defender won't finish on its own: pre-set every threat level to Quarantine, clear per-threat overrides, remove the threats, re-scan each leftover file, then remove again.</summary>
    public async Task<RemovalResult> RemoveThreatsThoroughAsync(IProgress<string>? progress = null)
    {
        var threats = await GetThreatHistoryAsync();
        var active = threats.Where(t => t.Active).ToList(); // one Defender 'threat' can name several files, and every one of them has to be tracked
        // Captured before anything is removed and limited to files that exist now. The
        // before/after comparison at the end depends on this list.
        var files = active.SelectMany(t => t.Files).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
        progress?.Report("Setting every threat level to quarantine…");
        await Shell.PowerShellAsync("Set-MpPreference -LowThreatDefaultAction Quarantine -ModerateThreatDefaultAction Quarantine -HighThreatDefaultAction Quarantine -SevereThreatDefaultAction Quarantine -UnknownThreatDefaultAction Quarantine");
        // The level presets above don't apply to threats with their own per-threat action. Clear any old per-threat override first, THEN remove.
        var ids = active.Select(t => t.ThreatID).Where(i => i > 0).Distinct().ToList();
        // Only overrides for the IDs being removed are cleared; overrides for other threats stay.
        if (ids.Count > 0) await Shell.PowerShellAsync("$p=Get-MpPreference; $ids=@(" + string.Join(",", ids) + "); for($i=0;$i -lt @($p.ThreatIDDefaultAction_Ids).Count;$i++){ $id=@($p.ThreatIDDefaultAction_Ids)[$i]; if($ids -contains $id){ Remove-MpPreference -ThreatIDDefaultAction_Ids $id -ErrorAction SilentlyContinue } }");
        progress?.Report("Removing threats…");
        await Shell.PowerShellAsync("Remove-MpThreat -ErrorAction SilentlyContinue", TimeSpan.FromMinutes(5));
        // Existence is re-checked here, so files the first removal already took are not
        // re-scanned.
        foreach (var f in files.Where(File.Exists))
        {
            progress?.Report($"Re-scanning {Path.GetFileName(f)}…");
            await Shell.RunAsync(MpCmdRun, "-Scan -ScanType 3 -File \"" + f + "\"", TimeSpan.FromMinutes(5));
        }
        await Task.Delay(2000);
        await Shell.PowerShellAsync("Remove-MpThreat -ErrorAction SilentlyContinue", TimeSpan.FromMinutes(5));
        var stillPresent = files.Where(File.Exists).ToList();
        var removed = files.Except(stillPresent, StringComparer.OrdinalIgnoreCase).ToList();
        History.Add("Scan", $"Threat removal: {removed.Count} file(s) removed, {stillPresent.Count} still present");
        CountThreats(active, stillPresent);
        return new RemovalResult(removed, stillPresent, active.Count);
    }

    /// <summary>Quarantine or remove specifically chosen threats (by engine threat ID, then re-scanning their files to force the action through immediately) - the targeted version of RemoveThreatsThoroughAsync's worst-case sweep.</summary>
    public async Task<RemovalResult> ActOnThreatsAsync(IEnumerable<ThreatDetection> threats, bool remove, IProgress<string>? progress = null)
    {
        var chosen = threats.ToList();
        var ids = chosen.Select(t => t.ThreatID).Where(i => i > 0).Distinct().ToList();
        // Unlike RemoveThreatsThoroughAsync, files are not filtered to those that exist at the
        // start. A file already gone before this call is reported as removed.
        var files = chosen.SelectMany(t => t.Files).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // 2 pairs with quarantine and 3 with remove, matching the progress messages.
        var action = remove ? 3 : 2;
        if (ids.Count > 0)
        {
            progress?.Report(remove ? "Setting these threats to be removed…" : "Setting these threats to be quarantined…");
            // One action per ID, in the same order. IDs 5 and 9 with remove become
            // "-ThreatIDDefaultAction_Ids 5,9 -ThreatIDDefaultAction_Actions 3,3". These overrides
            // stay in the preferences after this call; RemoveThreatsThoroughAsync clears them for
            // its active IDs.
            await Shell.PowerShellAsync("Add-MpPreference -ThreatIDDefaultAction_Ids " + string.Join(",", ids) + " -ThreatIDDefaultAction_Actions " + string.Join(",", ids.Select(_ => action)));
        }
        progress?.Report("Dealing with active threats…");
        await Shell.PowerShellAsync("Remove-MpThreat -ErrorAction SilentlyContinue", TimeSpan.FromMinutes(5));
        foreach (var f in files.Where(File.Exists))
        {
            progress?.Report($"Re-scanning {Path.GetFileName(f)}…");
            await Shell.RunAsync(MpCmdRun, "-Scan -ScanType 3 -File \"" + f + "\"", TimeSpan.FromMinutes(5));
        }
        await Shell.PowerShellAsync("Remove-MpThreat -ErrorAction SilentlyContinue", TimeSpan.FromMinutes(5));
        if (remove) await Shell.PowerShellAsync("Set-MpPreference -QuarantinePurgeItemsAfterDelay 1"); // otherwise removed items linger in quarantine for days
        var stillPresent = files.Where(File.Exists).ToList();
        var removed = files.Except(stillPresent, StringComparer.OrdinalIgnoreCase).ToList();
        History.Add("Scan", $"{(remove ? "Removed" : "Quarantined")} {chosen.Count} threat(s); {stillPresent.Count} file(s) still present");
        CountThreats(chosen, stillPresent);
        return new RemovalResult(removed, stillPresent, chosen.Count);
    }

    /// <summary>Counts a threat as removed only when none of its files is still present; the EICAR and AMSI test samples never count.</summary>
    private static void CountThreats(List<ThreatDetection> threats, List<string> remaining)
    {
        var left = new HashSet<string>(remaining, StringComparer.OrdinalIgnoreCase);
        // A threat counts only when none of its files remain: with files A and B and B left, it is
        // not counted. A threat with no listed files always counts unless its name matches EICAR
        // or AmsiTest.
        var removed = threats.Count(t => !t.Files.Any(left.Contains) && !Regex.IsMatch(t.ThreatName ?? "", @"EICAR|AmsiTest", RegexOptions.IgnoreCase));
        if (removed > 0) PcStats.AddTotals(t => t.ThreatsRemoved += removed);
    }

    /// <summary>Quarantine the given files into a Dranoto folder and record where each came from, so a bad file can be put back.</summary>
    public static List<string> QuarantineFiles(IEnumerable<string> files)
    {
        // One folder per call, named to the second. Two calls in the same second share a folder,
        // and the index is appended, so the second call adds to the first call's entries.
        var dir = Directory.CreateDirectory(Path.Combine(Paths.Data, "quarantine", DateTime.Now.ToString("yyyyMMdd-HHmmss"))).FullName;
        var done = new List<string>(); var index = new List<string>();
        foreach (var f in files.Where(File.Exists))
        {
            try
            {
                // Two files with the same name in one call map to the same target. File.Move then
                // throws, the catch logs it, and the second file stays where it was.
                var safe = Path.Combine(dir, Path.GetFileName(f) + ".quarantined");
                File.Move(f, safe);
                index.Add(safe + "\t" + f);
                done.Add(f);
            }
            catch (Exception ex) { Log.Warn("Quarantine move failed for " + f + ": " + ex.Message); }
        }
        // Written even when nothing moved, leaving an empty index. Each line is the quarantined
        // path, a tab, then the original path.
        File.AppendAllLines(Path.Combine(dir, "restore-index.txt"), index);
        if (done.Count > 0)
        {
            // Counts each moved file, unlike CountThreats, which counts threats and skips test
            // samples.
            PcStats.AddTotals(t => t.ThreatsRemoved += done.Count); // taking a file out of action is how a threat is dealt with
            History.Add("Quarantine", $"Moved {done.Count} file(s) to Dranoto quarantine: " + string.Join(", ", done.Select(Path.GetFileName)));
        }
        return done;
    }

    public async Task<ShellResult> RemoveAllActiveThreatsAsync()
    {
        var r = await Shell.PowerShellAsync("Remove-MpThreat", TimeSpan.FromMinutes(5));
        // Recorded whatever Remove-MpThreat returns.
        History.Add("Scan", "Removed active threats");
        return r;
    }

    /// <summary>
    /// bool.ToString gives "True"/"False"; lowered and prefixed with $ it becomes a PowerShell
    /// boolean. So on=true sends "-DisableRealtimeMonitoring $false".
    /// </summary>
    public Task<ShellResult> SetRealTimeAsync(bool on) => Pref("-DisableRealtimeMonitoring $" + (!on).ToString().ToLower(), "Real-time protection", on);
    public Task<ShellResult> SetPuaAsync(bool on) => Pref($"-PUAProtection {(on ? 1 : 0)}", "Potentially unwanted app blocking", on);
    public Task<ShellResult> SetNetworkProtectionAsync(bool on) => Pref($"-EnableNetworkProtection {(on ? 1 : 0)}", "Web & network shield", on);
    public Task<ShellResult> SetRansomwareShieldAsync(bool on) => Pref($"-EnableControlledFolderAccess {(on ? 1 : 0)}", "Ransomware shield", on);
    /// <summary>
    /// On sends MAPSReporting 2 with DisableBlockAtFirstSeen $false; off sends 0 with $true.
    /// </summary>
    public Task<ShellResult> SetCloudProtectionAsync(bool on) => Pref($"-MAPSReporting {(on ? 2 : 0)} -DisableBlockAtFirstSeen ${(!on).ToString().ToLower()}", "Cloud protection", on);
    /// <summary>
    /// add=true uses Add-MpPreference, which appends to the list instead of replacing it as
    /// Set-MpPreference would.
    /// </summary>
    public Task<ShellResult> AddExclusionAsync(string path) => Pref("-ExclusionPath " + Shell.PsQuote(path), "Exclusion " + path, true, true);
    /// <summary>
    /// Goes straight to the shell: no history entry and no status invalidation, unlike Pref.
    /// </summary>
    public Task<ShellResult> RemoveExclusionAsync(string path) => Shell.PowerShellAsync("Remove-MpPreference -ExclusionPath " + Shell.PsQuote(path));
    public Task<ShellResult> AddProtectedFolderAsync(string path) => Pref("-ControlledFolderAccessProtectedFolders " + Shell.PsQuote(path), "Protected folder " + path, true, true);
    public Task<ShellResult> AllowAppThroughRansomwareShieldAsync(string exe) => Pref("-ControlledFolderAccessAllowedApplications " + Shell.PsQuote(exe), "Allowed app " + exe, true, true);

    /// <summary>Also keeps the shared status current - the cache is only worth having if a change actually lands there.</summary>
    private async Task<ShellResult> Pref(string args, string label, bool on, bool add = false)
    {
        InvalidateStatus(); // anything past this point wants to know whether the setting really changed - force a real read instead of answering from a pre-change one
        var r = await Shell.PowerShellAsync((add ? "Add" : "Set") + "-MpPreference " + args);
        // For list additions the label always says "added"; on is ignored.
        History.Add("Shield", label + " " + (add ? "added" : on ? "enabled" : "disabled") + (r.Ok ? "" : " (failed - Tamper Protection may block this; change it in Windows Security)"));
        return r;
    }

    public sealed record QuarantineItem(string ThreatName, string File, string When);
}
