using System.Runtime.InteropServices;

namespace Dranoto.Core.Util;

/// <summary>
/// Tiny helpers for staying out of the user's way: detect full-screen
/// gaming (so big updates and reboots don't land mid-match) and wait
/// until the game is over before doing something disruptive.
/// </summary>
public static class DoNotDisturb
{
    /// <summary>
    /// True when the foreground app owns the whole screen — the standard
    /// tell for a game, slideshow, or someone watching a film.
    /// </summary>
    public static bool FullScreenActive
    {
        get
        {
            try
            {
                // A return of 0 means the call succeeded. States 2–4 (busy, Direct3D full screen,
                // presentation) count as full screen; any failure counts as not.
                return SHQueryUserNotificationState(out var s) == 0
                    ? (s == 2 /*QUNS_BUSY*/ || s == 3 /*QUNS_RUNNING_D3D_FULL_SCREEN*/ || s == 4 /*QUNS_PRESENTATION_MODE*/)
                    : false;
            }
            catch { return false; }
        }
    }

    /// <summary>A manual toggle, or auto while something runs full screen.</summary>
    public static bool Active
    {
        get
        {
            // Settings are loaded on every check, so a toggle takes effect on the next poll.
            var s = AppSettings.Load();
            return s.DoNotDisturb || (s.AutoDndFullScreen && FullScreenActive);
        }
    }

    /// <summary>Wait (up to a cap) until the user isn't in a game.</summary>
    public static async Task WaitUntilFreeAsync(TimeSpan maxWait)
    {
        // Polls every 2 minutes, so it can overrun maxWait by up to that much. It returns at once
        // if not active or if maxWait is zero or negative.
        var until = DateTime.Now + maxWait;
        while (Active && DateTime.Now < until)
            await Task.Delay(TimeSpan.FromMinutes(2));
    }

    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);
}
