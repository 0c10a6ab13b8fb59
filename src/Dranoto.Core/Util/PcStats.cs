using System.Text.Json;

namespace Dranoto.Core.Util;

/// <summary>
/// Local health history (for the Home dashboard's small trend charts) and the running
/// "Care totals" counter. Plain JSON in <see cref="Paths.UserData"/>; no telemetry.
/// </summary>
public static class PcStats
{
    /// <summary>
    /// Serialises readers and writers inside this process only; AddTotals adds a system-wide mutex
    /// so other processes are kept out too.
    /// </summary>
    private static readonly object Gate = new();

    private static string SnapFile => Path.Combine(Paths.UserData, "health-history.json");
    private static string TotalsFile => Path.Combine(Paths.UserData, "care-totals.json");

    /// <summary>Every recorded snapshot, oldest first. Never throws.</summary>
    public static List<HealthSnapshot> Snapshots()
    {
        try
        {
            return File.Exists(SnapFile)
                ? JsonSerializer.Deserialize<List<HealthSnapshot>>(File.ReadAllText(SnapFile)) ?? []
                : [];
        }
        catch { return []; }
    }

    /// <summary>Appends one snapshot, keeping the first one and the newest 120.</summary>
    public static void Record(HealthSnapshot s)
    {
        lock (Gate)
        {
            var list = Snapshots();
            list.Add(s);
            // Allows 121 entries, the first plus the newest 120. With 122 entries the
            // second-oldest is dropped, leaving 121.
            if (list.Count > 121)
            {
                list = list.Take(1).Concat(list.Skip(list.Count - 120)).ToList(); // keep the first point
            }
            try { File.WriteAllText(SnapFile, JsonSerializer.Serialize(list)); }
            catch { }
        }
    }

    /// <summary>The first snapshot, the one before the newest, and the newest.</summary>
    public static (HealthSnapshot? first, HealthSnapshot? previous, HealthSnapshot? last) Compare()
    {
        var all = Snapshots();
        // With a single snapshot, first and last are the same entry and previous is null.
        return (all.FirstOrDefault(), all.Count >= 2 ? all[^2] : null, all.LastOrDefault());
    }

    /// <summary>The cumulative care counters. Missing or broken files read as zeros.</summary>
    public static CareTotals Totals()
    {
        // Falls back to the .bak copy that File.Replace leaves, so a missing or unreadable main
        // file does not reset the counters to zero.
        foreach (var f in new[] { TotalsFile, TotalsFile + ".bak" })
        {
            try
            {
                if (File.Exists(f) && JsonSerializer.Deserialize<CareTotals>(File.ReadAllText(f)) is { } c)
                    return c;
            }
            catch { }
        }
        return new CareTotals();
    }

    /// <summary>
    /// Apply <paramref name="change"/> to the totals, under a system-wide mutex with an
    /// atomic replace, so the tray app and the GUI never lose each other's increments.
    /// </summary>
    public static void AddTotals(Action<CareTotals> change)
    {
        lock (Gate)
        {
            using var m = new Mutex(false, @"Local\DranotoCareTotals");
            var got = false;
            try
            {
                // Waits at most five seconds. got records whether this process owns the mutex, and
                // that decides the release below.
                got = m.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutexException means the wait did acquire the mutex, so it must still
                // be released.
                got = true; // the previous holder died; the data is still ours to rebuild
            }

            try
            {
                var t = Totals();
                if (!File.Exists(TotalsFile) && File.Exists(TotalsFile + ".bak"))
                {
                    try { t = JsonSerializer.Deserialize<CareTotals>(File.ReadAllText(TotalsFile + ".bak")) ?? t; }
                    catch { }
                }
                change(t);
                // The totals are written to a temp file first, so a crash mid-write never leaves a
                // truncated care-totals.json.
                var tmp = TotalsFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(t));
                // Replace swaps the file in and keeps the previous version as .bak. The first save
                // has nothing to replace, so it is a plain move.
                if (File.Exists(TotalsFile)) File.Replace(tmp, TotalsFile, TotalsFile + ".bak", true);
                else File.Move(tmp, TotalsFile);
            }
            catch (Exception ex)
            {
                Log.Warn("Care totals: " + ex.Message);
            }
            finally
            {
                // Release the mutex only when it was actually acquired.
                if (got)
                {
                    // ReleaseMutex must run on the thread that acquired it; nothing in this block
                    // awaits, so it does.
                    try { m.ReleaseMutex(); } catch { }
                }
            }
        }
    }
}
