using System.ComponentModel;
using System.Text.Json;
using Dranoto.Core.Maintenance;

namespace Dranoto.Core.Util;

/// <summary>One scheduled job: what it does, how often, and its live state for the pages.</summary>
public sealed class AutoJob : INotifyPropertyChanged
{
    public required string Name { get; init; }
    public string What { get; init; } = "";
    public TimeSpan Every { get; init; }
    /// <summary>How long after its first registration the job first becomes due.</summary>
    public TimeSpan FirstRunDelay { get; init; }
    /// <summary>Waits until the PC is quiet (<see cref="QuietScheduler.IsQuiet"/>).</summary>
    public bool NeedsQuiet { get; init; }
    /// <summary>Runs beside the other jobs instead of in line with them.</summary>
    public bool Background { get; init; }
    /// <summary>None: always on.</summary>
    public Func<bool>? Enabled { get; init; }
    public required Func<Task> Run { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool Running { get; internal set; }
    public DateTime LastRun { get; internal set; }
    /// <summary>When the job was first registered on this PC.</summary>
    internal DateTime FirstSeen { get; set; }
    public string State { get; private set; } = "";
    public string LastText => LastRun == default ? "never" : LastRun.Date == DateTime.Today ? LastRun.ToString("HH:mm") : LastRun.ToString("dd MMM HH:mm");

    internal bool IsOn => Enabled?.Invoke() ?? true;
    internal DateTime NextDue => LastRun == default ? FirstSeen + FirstRunDelay : LastRun + Every;
    internal bool Due => DateTime.Now >= NextDue;

    /// <summary>Works out State again and tells the listeners.</summary>
    public void Refresh()
    {
        State = Running ? "Running" : !IsOn ? "Off" : Due ? "Queued"
              : "Next: " + (NextDue.Date == DateTime.Today ? NextDue.ToString("HH:mm") : NextDue.ToString("dd MMM HH:mm"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Running)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastText)));
    }

    public override string ToString() => $"{Name} · {State} · last run {LastText}\n    {What}";
}

/// <summary>
/// Runs Dranoto's background jobs when they are due; heavy ones wait until the PC is quiet. Last-run
/// times are kept on disk, so a cadence of days survives a restart.
/// </summary>
public static class QuietScheduler
{
    static readonly object Gate = new();
    static readonly List<AutoJob> _jobs = [];
    static string FilePath => Path.Combine(Paths.UserData, "scheduler.json");

    public static IEnumerable<AutoJob> Jobs { get { lock (Gate) return _jobs.ToList(); } }

    /// <summary>A job started or ended, or was marked as run.</summary>
    public static event Action? Changed;

    /// <summary>Adds the job, or replaces one of the same name, with its last run from disk.</summary>
    public static void Register(AutoJob job)
    {
        lock (Gate)
        {
            var times = Load();
            job.LastRun = times.GetValueOrDefault(job.Name);
            // A job never run is due once FirstRunDelay has passed from its first registration.
            if (!times.TryGetValue(job.Name + "#first", out var first))
            {
                times[job.Name + "#first"] = first = DateTime.Now;
                Save(times);
            }
            job.FirstSeen = first;
            _jobs.RemoveAll(j => j.Name == job.Name);
            _jobs.Add(job);
        }
        job.Refresh();
    }

    /// <summary>Runs each enabled job that is due; background jobs are started, the others awaited in turn.</summary>
    public static async Task TickAsync()
    {
        foreach (var job in Jobs)
        {
            if (job.Running) continue;
            job.Refresh();
            if (!job.IsOn || !job.Due) continue;
            if (job.NeedsQuiet && !IsQuiet(out _)) continue;
            var run = RunAsync(job);
            if (!job.Background) await run;
        }
    }

    static async Task RunAsync(AutoJob job)
    {
        job.Running = true;
        job.Refresh();
        Changed?.Invoke();
        try { await job.Run(); }
        catch (Exception ex) { Log.Warn($"Job {job.Name}: {ex.Message}"); }
        finally
        {
            job.Running = false;
            MarkRan(job.Name);
        }
    }

    /// <summary>The job's work was done now (by the job or from elsewhere).</summary>
    public static void MarkRan(string name)
    {
        AutoJob? job;
        lock (Gate)
        {
            job = _jobs.FirstOrDefault(j => j.Name == name);
            var times = Load();
            times[name] = DateTime.Now;
            Save(times);
            if (job != null) job.LastRun = times[name];
        }
        job?.Refresh();
        Changed?.Invoke();
    }

    /// <summary>No Do Not Disturb or full-screen app, and no input for AutoCareIdleMinutes.</summary>
    public static bool IsQuiet(out string why)
    {
        why = "";
        if (DoNotDisturb.Active) { why = "Do Not Disturb or a full-screen app"; return false; }
        var need = TimeSpan.FromMinutes(AppSettings.Load().AutoCareIdleMinutes);
        if (AutoCare.IdleTime() < need) { why = $"you're using the PC (quiet after {need.TotalMinutes:0} idle minutes)"; return false; }
        return true;
    }

    static Dictionary<string, DateTime> Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(FilePath)) ?? [] : []; }
        catch { return []; }
    }

    static void Save(Dictionary<string, DateTime> times)
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(times)); }
        catch (Exception ex) { Log.Warn("Scheduler: " + ex.Message); }
    }
}
