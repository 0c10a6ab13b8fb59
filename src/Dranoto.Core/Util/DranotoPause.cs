namespace Dranoto.Core.Util;

/// <summary>
/// Pauses Dranoto's own watching for a while. The end time is stored in
/// <see cref="Paths.UserData"/> so the tray icon, the GUI and the scheduled tasks all agree.
/// </summary>
public static class DranotoPause
{
    private static DateTime? _until;
    private static bool _loaded;

    /// <summary>Fires after <see cref="PauseFor"/> or <see cref="Resume"/>.</summary>
    public static event Action? Changed;

    private static string FilePath => Path.Combine(Paths.UserData, "paused-until.txt");

    /// <summary>When the pause ends, or null while running.</summary>
    public static DateTime? Until
    {
        get
        {
            if (!_loaded)
            {
                _loaded = true;
                try
                {
                    if (File.Exists(FilePath)
                        && DateTime.TryParse(File.ReadAllText(FilePath), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                        _until = d;
                }
                catch { }
            }
            if (_until is { } u && u <= DateTime.Now) { _until = null; TryDelete(); }
            return _until;
        }
    }

    /// <summary>True while paused.</summary>
    public static bool Active => Until != null;

    /// <summary>Pause for the given span; a null span means "until Dranoto is restarted".</summary>
    public static void PauseFor(TimeSpan? duration)
    {
        _loaded = true;
        _until = duration is { } span ? DateTime.Now + span : DateTime.Now.AddYears(1);
        try
        {
            if (duration is null) TryDelete(); // marker file only matters across restarts
            else File.WriteAllText(FilePath, _until.Value.ToString("o"));
        }
        catch { }
        Log.Info("Dranoto paused until " + (duration is null ? "restart" : _until.Value.ToString("HH:mm")));
        Util.History.Add("Settings", duration is null
            ? "Dranoto paused until restart"
            : $"Dranoto paused until {_until:HH:mm}");
        Changed?.Invoke();
    }

    /// <summary>Resume right away.</summary>
    public static void Resume()
    {
        _loaded = true;
        _until = null;
        TryDelete();
        Util.History.Add("Settings", "Dranoto resumed");
        Changed?.Invoke();
    }

    /// <summary>"until 14:30" / "until restart" / empty when running.</summary>
    public static string Describe()
        => Until is { } u ? (u > DateTime.Now.AddMonths(6) ? "until restart" : $"until {u:HH:mm}") : "";

    private static void TryDelete()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
