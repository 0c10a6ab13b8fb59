namespace Dranoto.Core.Util;

/// <summary>
/// One log file a day under <see cref="Paths.Logs"/>. Safe from any thread; never throws.
/// Every line also goes to <see cref="Written"/>.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Each line as written, "[LEVEL] text" after the time.</summary>
    public static event Action<string>? Written;

    public static void Info(string text) => Write("INFO", text);
    public static void Warn(string text) => Write("WARN", text);
    /// <summary>"[ERROR] {area}: {message}"; the file also gets the stack.</summary>
    public static void Error(string area, Exception ex) => Write("ERROR", $"{area}: {ex.Message}", ex.ToString());

    static void Write(string level, string text, string? detail = null)
    {
        var line = $"{DateTime.Now:HH:mm:ss} [{level}] {text}";
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(Paths.Logs, $"dranoto-{DateTime.Now:yyyyMMdd}.log"),
                    line + Environment.NewLine + (detail == null ? "" : detail + Environment.NewLine));
        }
        catch { }
        try { Written?.Invoke(line); } catch { }
    }
}
