using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dranoto.Core.Maintenance;
using Dranoto.Core.Performance;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

//
// Shared UI helpers: async button guard, dialogs, colours.
//
namespace Dranoto.App;

/// <summary>Static access to the main window and small UI utilities.</summary>
public static class Ui
{
    /// <summary>
    /// Throws if no MainWindow exists yet, so it is only usable after the main window has been
    /// created.
    /// </summary>
    public static MainWindow Main => Application.Current.Windows.OfType<MainWindow>().First();

    /// <summary>Runs <paramref name="work"/> with the sender button disabled, reporting into the status card.</summary>
    public static async Task RunAsync(object sender, Func<Task> work, string? busyText = null)
    {
        var btn = sender as Button;
        var old = btn?.Content;
        if (btn != null) { btn.IsEnabled = false; if (busyText != null) btn.Content = busyText; }
        // Disposed at the end of the method, after the finally block, so the status card's section
        // stays busy for the whole of the work.
        using var busy = Activity.Begin(Activity.SectionOf(sender));
        // A cancelled operation ends quietly; every other failure is logged and shown. Neither is
        // passed on to the caller.
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Error("Action failed", e);
            Dialog.Show("That didn't work", e.Message, DialogKind.Warning);
        }
        finally { if (btn != null) { btn.IsEnabled = true; if (busyText != null) btn.Content = old; } }
    }

    /// <summary>Splits "Title. message…" or "Question? details…" into a title and body.</summary>
    static (string Title, string Body) Split(string text, string fallback)
    {
        text = text.Trim();
        // The first "?" or newline marks the end of the title.
        var cut = text.IndexOfAny(['?', '\n']);
        var dot = text.IndexOf(". ", StringComparison.Ordinal);
        // A ". " that comes earlier wins. For "Delete files. This is permanent?" the title is
        // "Delete files" and the body is "This is permanent?".
        if (cut < 0 || (dot > 0 && dot < cut)) cut = dot;      // prefer a sentence end over a mid-sentence parenthesis
        // Titles of 90 characters or more, or an empty title, fall back to the generic heading
        // with the whole text as the body.
        if (cut > 0 && cut < 90)
            return (text[..(text[cut] == '?' ? cut + 1 : cut)].Trim().TrimEnd('.'), text[(cut + 1)..].Trim());
        return (fallback, text);
    }

    /// <summary>Themed confirmation — use for destructive or wide-ranging choices.</summary>
    public static bool Confirm(string text, string title = "Dranoto")
    {
        var (head, body) = Split(text, title);
        // The severity and button verb come from phrases in the text, so rewording a message can
        // change how dangerous the dialog looks.
        var danger = text.Contains("permanent", StringComparison.OrdinalIgnoreCase)
            || text.Contains("cannot be undone", StringComparison.OrdinalIgnoreCase)
            || text.Contains("lowers your protection", StringComparison.OrdinalIgnoreCase)
            || text.Contains("exposes", StringComparison.OrdinalIgnoreCase);
        var warn = danger || text.Contains("Restart", StringComparison.OrdinalIgnoreCase) || text.Contains("Save your work", StringComparison.OrdinalIgnoreCase);
        var verb = head.StartsWith("Restart", StringComparison.OrdinalIgnoreCase) ? "Restart"
            : head.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) ? "Delete"
            : head.StartsWith("Block", StringComparison.OrdinalIgnoreCase) ? "Block"
            : head.StartsWith("Restore", StringComparison.OrdinalIgnoreCase) ? "Restore" : "Continue";
        return Dialog.Show(head, body, danger ? DialogKind.Danger : warn ? DialogKind.Warning : DialogKind.Question, primary: verb, secondary: "Cancel");
    }

    /// <summary>Themed information popup — for results, too.</summary>
    public static void Info(string text)
    {
        var (head, body) = Split(text, "Dranoto");
        // Success wins over failure when both kinds of wording appear.
        var good = text.StartsWith("✔") || text.StartsWith("Done") || text.StartsWith("Restored") || text.StartsWith("Imported") || text.Contains("successfully");
        var bad = text.Contains("failed", StringComparison.OrdinalIgnoreCase) || text.Contains("didn't", StringComparison.OrdinalIgnoreCase)
            || text.Contains("couldn't", StringComparison.OrdinalIgnoreCase) || text.Contains("wouldn't", StringComparison.OrdinalIgnoreCase);
        Dialog.Show(head.TrimStart('✔', ' '), body, good ? DialogKind.Success : bad ? DialogKind.Warning : DialogKind.Info);
    }

    /// <summary>A themed input prompt (text, or a password box) — returns null when cancelled.</summary>
    public static string? Prompt(string message, string title, string initial = "", bool password = false)
    {
        Control input = password ? new PasswordBox() : new TextBox { Text = initial };
        if (!Dialog.Show(title, message, DialogKind.Question, "OK", "Cancel", input)) return null;
        // Returns an empty string, not null, when OK is clicked with an empty box.
        return input is PasswordBox p ? p.Password : ((TextBox)input).Text;
    }

    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    public static Brush For(Severity s) => s switch
    {
        Severity.Ok => Brush("Good"),
        Severity.Info => Brush("Info"),
        Severity.Warning => Brush("Warn"),
        _ => Brush("Bad"),
    };

    /// <summary>Create a restore point before a destructive change, when the setting allows it.</summary>
    public static async Task SafetyPointAsync(string what)
    {
        if (AppSettings.Load().CreateRestorePointBeforeChanges)
            await RestorePoint.CreateAsync("Dranoto - before " + what);
    }

    /// <summary>Subtle border pulse on a status card while something runs / something needs attention.</summary>
    public static void Pulse(Border card, string? state)
    {
        if (state == null) { card.ClearValue(Border.BorderBrushProperty); card.ClearValue(Border.BorderThicknessProperty); return; }
        var colour = state == "Running" ? System.Windows.Media.Color.FromRgb(59, 91, 219) : System.Windows.Media.Color.FromRgb(242, 183, 5);
        // A running animation leaves the brush unfrozen, so a matching unfrozen brush means this
        // state is already pulsing and restarting it would jitter.
        if (card.BorderBrush is System.Windows.Media.SolidColorBrush b && b.Color == colour && !b.IsFrozen) return; // already pulsing
        var pulse = new System.Windows.Media.SolidColorBrush(colour);
        card.BorderBrush = pulse;
        card.BorderThickness = new Thickness(2);
        pulse.BeginAnimation(System.Windows.Media.Brush.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.20, TimeSpan.FromSeconds(state == "Running" ? 0.7 : 1.1))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    /// <summary>Streams a log box: returns an IProgress sink.</summary>
    public static IProgress<string> LogTo(TextBox box) => new System.Progress<string>(line =>
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        box.AppendText(line.TrimEnd() + Environment.NewLine);
        box.ScrollToEnd();
    });

    /// <summary>Shared performance sampler (created once, on first use).</summary>
    public static readonly Lazy<Task<SystemMonitor>> Monitor = new(() => Task.Run(() => new SystemMonitor()));
}
