using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dranoto.App;

/// <summary>Tiny P/Invoke helpers — dark title-bar and single-instance focus.</summary>
public static class NativeHelpers
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? cls, string title);

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    /// <summary>Bring an already-running Dranoto window forward (second launch).</summary>
    public static void BringExistingToFront(string title)
    {
        // Matches on the exact window title across all classes, and only the first match is used.
        var h = FindWindow(null, title);
        // Command 9 restores a minimised window before it is brought to the foreground.
        if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); }
    }

    /// <summary>Drape the title-bar in the dark theme — no white strip.</summary>
    public static void DarkTitleBar(Window w)
    {
        var h = new WindowInteropHelper(w).Handle;
        int on = 1;
        // 20 = DARK_MODE (Win11/recent builds), 19 = pre-20H1 Win10.
        if (DwmSetWindowAttribute(h, 20, ref on, 4) != 0) DwmSetWindowAttribute(h, 19, ref on, 4);
        // DWM reads the colour as COLORREF, with red in the low byte.
        int caption = 0x201C0B; // title bar colour to match the app chrome
        DwmSetWindowAttribute(h, 35, ref caption, 4); // DWMWA_CAPTION_COLOR
    }
}
