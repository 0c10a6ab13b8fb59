/*
 * Collects errors in a local JSON queue and later posts them to the spam bank server's error
 * endpoint. Errors come from log lines caught by Hook or from exceptions passed to Report, and
 * both go through Record. Record scrubs user paths, email addresses and IPv4 addresses, trims each
 * field, merges repeats into a count and writes the queue back. FlushAsync sends the first 25
 * queued items and, on success, drops the first 25 from the queue as it then stands. Gate
 * serializes every read and write of the queue file.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dranoto.Core;

namespace Dranoto.Core.Util;

public static class ErrorReporter
{
    static readonly object Gate = new();
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static string QueueFile => Path.Combine(Paths.Data, "error-queue.json");

    sealed class Item
    {
        public string area { get; set; } = "";
        public string kind { get; set; } = "";
        public string message { get; set; } = "";
        public string stack { get; set; } = "";
        public int count { get; set; } = 1;
    }

    // strip personal paths, emails, and IPs before anything leaves the PC
    static readonly (Regex re, string with)[] Scrub =
    {
        (new Regex(@"[A-Za-z]:\\Users\\[^\\/:*?""<>|\r\n]+", RegexOptions.IgnoreCase), @"%USERPROFILE%"),
        (new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+"), "<email>"),
        (new Regex(@"\b\d{1,3}(\.\d{1,3}){3}\b"), "<ip>"),
    };

    /// <summary>
    /// Replacements run before truncation, so the cap applies to the scrubbed text;
    /// "C:\Users\x\a.txt" becomes "%USERPROFILE%\a.txt". Null becomes an empty string.
    /// </summary>
    static string Clean(string? s, int max)
    {
        s ??= "";
        foreach (var (re, with) in Scrub) s = re.Replace(s, with);
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// Hook the log so every caught error lands in the queue. Error() lines
    /// are "[ERROR] {area}: {message}" — parse the area back out.
    /// </summary>
    public static void Hook()
    {
        Log.Written += line =>
        {
            if (!line.Contains("[ERROR]")) return;
            // 7 is the length of "[ERROR]": for "[ERROR] Cleaner: disk full", area is "Cleaner"
            // and the message is "disk full". With no colon, or one at the start, area falls back
            // to "App" and the whole rest is the message.
            var rest = line[(line.IndexOf("[ERROR]") + 7)..].Trim();
            var colon = rest.IndexOf(':');
            var area = colon > 0 ? rest[..colon] : "App";
            rest = colon > 0 ? rest[(colon + 1)..].Trim() : rest;
            Record(area, "Error", rest, null);
        };
    }

    /// <summary>Call sites that have the Exception object send the full stack.</summary>
    public static void Report(string area, Exception ex) =>
        Record(area, ex.GetType().Name, ex.Message, ex.ToString());

    static void Record(string area, string kind, string message, string? stack)
    {
        try
        {
            if (!AppSettings.Load().SendErrorReports) return;
            lock (Gate)
            {
                var items = Load();
                var it = new Item { area = Clean(area, 60), kind = Clean(kind, 80),
                                    message = Clean(message, 500), stack = Clean(stack, 3000) };
                // Repeats are matched on the scrubbed area, kind and message, so a repeat only
                // raises the count and the first stack is kept; no new distinct item is added once
                // 100 are queued.
                var same = items.FirstOrDefault(x => x.area == it.area && x.kind == it.kind && x.message == it.message);
                if (same != null) same.count++;
                else if (items.Count < 100) items.Add(it);
                File.WriteAllText(QueueFile, JsonSerializer.Serialize(items));
            }
        }
        catch { }
    }

    static List<Item> Load()
    {
        try
        {
            return File.Exists(QueueFile)
                ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(QueueFile)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>Send what's queued (from the daily heartbeat). Silent on failure.</summary>
    public static async Task FlushAsync()
    {
        List<Item> items;
        lock (Gate) items = Load();
        if (items.Count == 0) return;
        var s = AppSettings.Load();
        // With reporting switched off, the queue is deleted instead of sent.
        if (!s.SendErrorReports) { lock (Gate) File.Delete(QueueFile); return; }
        if (string.IsNullOrEmpty(s.InstallId))
        {
            // The install ID is created once and saved; NetworkStats reuses the same value.
            s.InstallId = Guid.NewGuid().ToString("N");
            s.Save();
        }
        var payload = new { install = s.InstallId, version = SelfUpdater.Current.ToString(3),
                            os = Environment.OSVersion.VersionString + " " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"),
                            items = items.Take(25) };
        try
        {
            var r = await Http.PostAsJsonAsync(s.SpamBankUrl.TrimEnd('/') + "/api/errors", payload);
            // On a failed status nothing is removed, so the same items go out on the next flush.
            if (r.IsSuccessStatusCode)
                lock (Gate)
                {
                    // remove exactly what was sent, keep anything queued since
                    var rest = Load().Skip(25).ToList();
                    if (rest.Count == 0) File.Delete(QueueFile);
                    else File.WriteAllText(QueueFile, JsonSerializer.Serialize(rest));
                }
        }
        catch { }
    }
}
