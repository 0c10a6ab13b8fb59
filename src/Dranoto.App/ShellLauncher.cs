using System.Diagnostics;
using Dranoto.Core.Util;

namespace Dranoto.App;

/// <summary>Opens links, mail, Windows settings pages and folders with their default handler, and starts programs.</summary>
public static class ShellLauncher
{
    /// <summary>A web or mailto: link, an ms-settings: or windowsdefender: page, or a folder.</summary>
    public static void Open(string target)
    {
        try
        {
            Process.Start(Directory.Exists(target)
                ? new ProcessStartInfo("explorer.exe") { ArgumentList = { target } }
                : new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn($"Couldn't open {target}: {ex.Message}"); }
    }

    /// <summary>Starts a program; a failure reaches the caller.</summary>
    public static void Run(string exe, string args) => Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
}
