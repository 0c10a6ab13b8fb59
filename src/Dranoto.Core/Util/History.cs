using System.Text.Json;

namespace Dranoto.Core.Util;

public sealed class HistoryEntry
{
    public DateTime When { get; set; }
    public string Area { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// The activity history: what Dranoto did, newest first, kept in Paths.UserData (the last 500).
/// </summary>
public static class History
{
    const int Max = 500;
    static readonly object Gate = new();
    static string FilePath => Path.Combine(Paths.UserData, "history.json");

    public static void Add(string area, string text)
    {
        try
        {
            lock (Gate)
            {
                var list = Read();
                list.Insert(0, new HistoryEntry { When = DateTime.Now, Area = area, Detail = text });
                if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
            }
        }
        catch (Exception ex) { Log.Warn("History: " + ex.Message); }
    }

    /// <summary>Newest first.</summary>
    public static IEnumerable<HistoryEntry> Load()
    {
        lock (Gate) return Read();
    }

    public static HistoryEntry? Last(string area) => Load().FirstOrDefault(e => e.Area == area);

    static List<HistoryEntry> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch { return []; }
    }
}
