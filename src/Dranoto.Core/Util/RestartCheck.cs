using Microsoft.Win32;
using Dranoto.Core.Maintenance;

namespace Dranoto.Core.Util;

/// <summary>
/// Windows keeps track of whether anything still needs a restart: a reboot marker that
/// updates leave behind, or a system file replacement waiting for the next boot. Dranoto
/// reads those markers, and (when a care pass ran) the restart flag AutoCare saved, so
/// the Home strip can offer a restart reminder.
/// </summary>
public static class RestartCheck
{
    public static bool Pending()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real keys, not the redirected ones.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // These two keys count as a pending restart just by existing; their values are not
            // read.
            using (var k1 = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) if (k1 != null) return true;
            using (var k2 = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) if (k2 != null) return true;
            using (var k3 = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Updates"))
            {
                // Only a nonzero value counts.
                if (k3?.GetValue("UpdateExeVolatile") is int v && v != 0) return true;
            }
        }
        catch { }

        // A care pass that replaced things records that a restart is wanted; that counts
        // as long as the pass finished after the last boot.
        var last = AutoCare.LastReport;
        // TickCount64 is milliseconds since boot. At 10:00 with two hours of uptime, boot is
        // 08:00, so only a pass finished after 08:00 still counts.
        DateTime boot = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return last is { RestartNeeded: true } && last.Finished > boot;
    }
}
