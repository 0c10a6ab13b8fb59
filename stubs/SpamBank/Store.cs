// Local stand-in for the Dranoto backend: the in-memory state the endpoints work on, and the files
// it reads from its data folder (update build, breach records, password hashes, threat intel, self-test lists).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SpamBank;

public sealed record SpamReport(string Category, string Comment, string Source, string Country, string? Name, string Reporter, DateTime When);

public sealed class MyList
{
    public HashSet<string> Block { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Allow { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class Device
{
    public string Id = "", Name = "", Os = "", Version = "", LocalKey = "";
    public double LastSeen;
    public int? Health;
    public List<string> Issues = [];
    public Queue<(string Id, string Command)> Commands = new();
}

public sealed class Account
{
    public string Email = "", Name = "", PasswordHash = "", Salt = "", ListKey = "";
    public double Created;
    public string? MainDevice;
    public Dictionary<string, Device> Devices = [];
    public int SettingsVersion;
    public string? SettingsFrom;
    public JsonObject? Settings;
    public List<(string Id, double Created, string Where)> Resets = [];
}

public sealed record Session(string Email, string? DeviceId);

public sealed record Approval(string Email, string Action, DateTime Expires)
{
    public string Status { get; set; } = "pending";
}

public sealed record ErrorBatch(string Install, string Version, string Os, JsonArray Items);

public sealed class Store
{
    public readonly object Gate = new();
    public string DataFolder { get; }

    public Dictionary<string, List<SpamReport>> Reports { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, MyList> Lists { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, Session> Sessions { get; } = new();
    public ConcurrentDictionary<string, Approval> Approvals { get; } = new();
    public ConcurrentDictionary<string, string?> AppLogins { get; } = new();   // code -> token once approved
    public ConcurrentDictionary<string, string> InstallLinks { get; } = new(); // code -> email
    public ConcurrentDictionary<string, string> Serials { get; } = new();      // install id -> serial
    public ConcurrentDictionary<string, Dictionary<string, long>> Stats { get; } = new();
    public List<ErrorBatch> Errors { get; } = [];
    public Dictionary<string, (int Reports, HashSet<string> Installs, string Kind)> Attackers { get; } = [];
    public ConcurrentDictionary<string, int> FailedLogins { get; } = new();

    public Store(string dataFolder)
    {
        DataFolder = dataFolder;
        Directory.CreateDirectory(dataFolder);
    }

    public string DataFile(string name) => Path.Combine(DataFolder, name);

    /// <summary>A JSON file from the data folder, or null when it isn't there.</summary>
    public JsonNode? Json(string name) => File.Exists(DataFile(name)) ? JsonNode.Parse(File.ReadAllText(DataFile(name))) : null;

    public static double Unix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
