using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Dranoto.Core.Security;
using Dranoto.Core.Util;

namespace Dranoto.App;

/// <summary>
/// Watches the clipboard for ClickFix ("paste this into Win+R to fix an error") attacks.
///
/// These fake pages no longer even try to catch the click: they copy a hidden command to the clipboard and tell you to
/// paste it into the Run dialog or PowerShell, where it runs with your normal privileges - no elevation, no AV alert.
/// Dranoto resets the command the instant a browser puts it on the clipboard, so pasting gets nothing.
/// It only reacts to clipboard changes from browsers, so it never overwrites something you copied yourself elsewhere.
/// </summary>
public static class ClipboardGuard
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardOwner();
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    public static void Start(Window w)
    {
        // EnsureHandle creates the HWND even if the window hasn't been shown yet, such as when
        // starting in the tray.
        var hwnd = new WindowInteropHelper(w).EnsureHandle();
        HwndSource.FromHwnd(hwnd)?.AddHook(Hook);
        if (!AddClipboardFormatListener(hwnd))
            Log.Warn("ClickFix guard: clipboard listener failed " + Marshal.GetLastWin32Error());
    }

    private static IntPtr Hook(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
            Application.Current.Dispatcher.BeginInvoke(Check);
        return IntPtr.Zero;
    }

    private static readonly string[] Browsers = { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi",
        "arc", "iexplore", "msedgewebview2", "thorium", "librewolf", "waterfox", "yandex", "discord", "telegram", "whatsapp",
        "teams", "ms-teams", "outlook", "thunderbird" };

    private static string? ProcessOf(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        try { GetWindowThreadProcessId(hwnd, out var pid); using var p = Process.GetProcessById((int)pid); return p.ProcessName; }
        catch { return null; }
    }

    private static void Check()
    {
        // Our own SetText also raises WM_CLIPBOARDUPDATE; this flag swallows that one echo so the
        // replacement text isn't checked again.
        if (_ignoreNext) { _ignoreNext = false; return; }
        // Settings are reloaded on every clipboard change, so toggling the guard takes effect
        // without a restart.
        if (!AppSettings.Load().ClickFixGuard) return;
        string text;
        try
        {
            // Clipboard calls throw when another process holds the clipboard open; any failure
            // just skips this change.
            if (!Clipboard.ContainsText()) return;
            text = Clipboard.GetText();
        }
        catch { return; }

        if (!AiShield.IsClickFix(text, out var reason)) return;

        // The clipboard owner's window is preferred; the foreground window is the fallback when no
        // owner is set.
        var owner = ProcessOf(GetClipboardOwner()) ?? ProcessOf(GetForegroundWindow());
        // Names are compared whole, case-insensitively, with no ".exe"; an unknown owner counts as
        // not a browser.
        if (owner == null || !Browsers.Any(b => owner.Equals(b, StringComparison.OrdinalIgnoreCase)))
            return; // not from a browser - leave the clipboard alone

        _restore = text;
        try
        {
            _ignoreNext = true;
            // Remove the command entirely - in a break-in attempt the text is the command itself, so replacing it
            // with instructions that quote the payload would be self-defeating. The message says why it's gone.
            Clipboard.SetText("Dranoto blocked a dangerous command that a website copied here. "
                + "Don't paste website commands into Win+R, Run, PowerShell or Terminal - it's a scam called 'ClickFix'.");
        }
        catch { _ignoreNext = false; }

        PcStats.AddTotals(t => t.ClickFixBlocked++);
        History.Add("AI Shield", $"ClickFix guard blocked a command copied from {owner}: {reason}");
        // Only the first 160 characters are logged, so a long command can't flood the log.
        Log.Warn($"ClickFix blocked from {owner}: {text[..Math.Min(160, text.Length)]}");

        Ui.Main.Notify("Scam blocked: don't paste that",
            $"A web page copied a hidden command to your clipboard ({reason}). Fake 'I'm not a robot' and 'fix this error' pages use this to install malware. Close that page.",
            NotifyKind.Warning, "I meant to copy it", () =>
            {
                if (_restore != null && Ui.Confirm("Put the command back on the clipboard?\nOnly do this if you wrote it or got it from someone you trust - never from a pop-up, CAPTCHA or 'fix' page.", "Dranoto"))
                {
                    try { _ignoreNext = true; Clipboard.SetText(_restore); } catch { _ignoreNext = false; }
                    // Cleared after one restore so the same command can't be put back twice from
                    // an old notification.
                    _restore = null;
                }
            }, sticky: true);
    }

    private static string? _restore;
    private static bool _ignoreNext;
}
