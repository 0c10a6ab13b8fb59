/*
 * Watches the program folders for new executables. The state file lists every path seen and every
 * path the user allowed. A run with no readable state only records what it finds as the baseline.
 * Later runs block any path that is new, not allowed and not trusted-signed, through the firewall
 * service. UnblockAsync removes this app's rules for a program and adds it to Allowed, and a
 * semaphore keeps the two from overwriting each other's state.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;

/// <summary>A program the smart firewall cut off, and why.</summary>
public sealed record SmartBlock(string Program, string Reason);

/// <summary>
/// Secures newly installed software: a new program that no trusted publisher signed is blocked
/// from the internet until the user allows it. Programs present on the first run are the baseline.
/// </summary>
public static class SmartFirewall
{
    /// <summary>
    /// Paths are matched case-insensitively when used but stored as enumerated.
    /// </summary>
    sealed class State
    {
        public List<string> Seen { get; set; } = [];
        public List<string> Allowed { get; set; } = [];
    }

    static readonly SemaphoreSlim Gate = new(1, 1);
    static string FilePath => Path.Combine(Paths.UserData, "smart-firewall.json");

    static IEnumerable<string> Roots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
    }

    public static async Task<IEnumerable<SmartBlock>> SecureAsync()
    {
        await Gate.WaitAsync();
        try
        {
            State? state = null;
            // A missing or unreadable file leaves state null, which makes this a baseline run.
            try { if (File.Exists(FilePath)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)); } catch { }
            var baseline = state == null;
            state ??= new State();
            var seen = new HashSet<string>(state.Seen, StringComparer.OrdinalIgnoreCase);
            var blocked = new List<SmartBlock>();
            var fw = new FirewallService();
            // Recursive, skipping inaccessible folders and reparse points so links can't lead the
            // scan elsewhere or around in circles.
            foreach (var exe in Roots().Where(Directory.Exists).SelectMany(r =>
                         Directory.EnumerateFiles(r, "*.exe", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })))
            {
                // seen.Add runs first, so baseline, allowed and signed paths are all recorded and
                // never checked again on later runs.
                if (!seen.Add(exe) || baseline || state.Allowed.Contains(exe, StringComparer.OrdinalIgnoreCase) || IsTrustedSigned(exe)) continue;
                if ((await fw.BlockProgramAsync(exe)).Ok)
                    blocked.Add(new SmartBlock(exe, "Newly installed and not signed by a trusted publisher, so it can't reach the internet"));
                else seen.Remove(exe);   // tried again on the next run
            }
            // Seen is saved even on a baseline run, which is what ends the baseline.
            state.Seen = seen.ToList();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
            return blocked;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// The rules are removed before the lock is taken; only rules in this app's group whose filter
    /// names this program are deleted.
    /// </summary>
    public static async Task UnblockAsync(string exe)
    {
        await Shell.PowerShellAsync(
            $"Get-NetFirewallApplicationFilter -Program {Shell.PsQuote(exe)} | Get-NetFirewallRule | Where-Object Group -eq '{FirewallService.RuleGroup}' | Remove-NetFirewallRule");
        await Gate.WaitAsync();
        try
        {
            // A missing or null-parsing file starts a fresh state, so this can create the file
            // before any scan.
            var state = File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new() : new();
            state.Allowed.Add(exe);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        finally { Gate.Release(); }
        History.Add("Firewall", "Allowed " + Path.GetFileName(exe) + " online");
    }

    // ---- Authenticode: WinVerifyTrust checks the signature, its chain and the file's hash ----
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileInfo { public int Size; public string Path; public IntPtr Handle, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size; public IntPtr Policy, SipData; public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File; public int StateAction; public IntPtr StateData, UrlReference; public int ProvFlags, UiContext; public IntPtr Signature;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    static Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>The file carries a valid signature from a publisher Windows trusts.</summary>
    public static bool IsTrustedSigned(string exePath)
    {
        // Size must be the marshalled size; StructureToPtr copies Path into unmanaged memory,
        // which DestroyStructure frees in finally.
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = exePath };
        var filePtr = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new TrustData
            {
                Size = Marshal.SizeOf<TrustData>(), UiChoice = 2 /* none */, RevocationChecks = 0,
                UnionChoice = 1 /* file */, File = filePtr, StateAction = 0, ProvFlags = 0x1000 /* cache only for revocation */,
            };
            // Zero means the signature, chain and hash verified; any other code, or an exception,
            // gives false.
            return WinVerifyTrust(new IntPtr(-1), ref GenericVerifyV2, ref data) == 0;
        }
        catch { return false; }
        finally { Marshal.DestroyStructure<FileInfo>(filePtr); Marshal.FreeHGlobal(filePtr); }
    }
}
