/*
 * Finds registry entries whose referenced file, folder or program no longer exists and turns each
 * into a RegistryIssue. Cleaning first exports every distinct affected key with reg.exe into a new
 * timestamped folder under BackupRoot, then deletes only the entries whose key export succeeded.
 * RestoreAsync imports those .reg files again, and LatestBackup finds the newest folder by name.
 * Every check goes through Missing, which reports a path as gone only when it can positively
 * confirm that.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>Registry cleaner — finds entries that point to removed programs or files, backs them up and removes them.</summary>
public static class RegistryCleaner
{
	/// <summary>
	/// The folder is created on every access if absent, so callers always get an existing
	/// directory's full path.
	/// </summary>
	public static string BackupRoot => Directory.CreateDirectory(Path.Combine(Paths.Data, "registry-backups")).FullName;

	/// <summary>Conservative scan: missing uninstall entries, dead App Paths, dead MUI-cache values.</summary>
	public static Task<List<RegistryIssue>> ScanAsync() => Task.Run(() =>
	{
		// Each local scan function below appends to this one list, so the result keeps the order
		// of the calls.
		var issues = new List<RegistryIssue>();

		// ── 1. Uninstall entries whose program is gone ────────────────────────
		static void OrphanUninstallEntries(List<RegistryIssue> list, RegistryKey hive, string path)
		{
			using var root = hive.OpenSubKey(path);
			if (root is null) return;
			foreach (var name in root.GetSubKeyNames())
			{
				using var key = root.OpenSubKey(name);
				// The pattern matches only a boxed int equal to 1, as a DWORD value reads; a
				// string "1" does not match.
				if (key?.GetValue("SystemComponent") is 1) continue;          // OEM/system-owned
				var display = key?.GetValue("DisplayName") as string;
				var uninstall = key?.GetValue("UninstallString") as string;
				var install = key?.GetValue("InstallLocation") as string;
				// Only entries with both a display name and an uninstall command qualify; either
				// one missing skips the entry.
				if (string.IsNullOrEmpty(display) || string.IsNullOrEmpty(uninstall)) continue;
				if (uninstall.Contains("MsiExec", StringComparison.OrdinalIgnoreCase)) continue;   // MSI is repairable
				var exe = StartupManager.ExtractPath(uninstall);
				if (!Missing(exe)) continue;                                  // uninstaller still there
				// An entry is reported only when the uninstaller is missing and the install
				// location is either unset or also missing.
				if (!string.IsNullOrEmpty(install) && !Missing(install)) continue;   // install dir still there
				list.Add(new RegistryIssue { Category = "Leftover program entry",
					Description = $"\"{display}\" - its uninstaller no longer exists",
					KeyPath = Full(hive, $"{path}\\{name}") });
			}
		}
		// Three locations are scanned: the machine list, its WOW6432Node view and the current
		// user's list.
		OrphanUninstallEntries(issues, Registry.LocalMachine,
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
		OrphanUninstallEntries(issues, Registry.LocalMachine,
			@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
		OrphanUninstallEntries(issues, Registry.CurrentUser,
			@"Software\Microsoft\Windows\CurrentVersion\Uninstall");

		// ── 2. App Paths that point to nothing ────────────────────────────────
		static void MissingAppPaths(List<RegistryIssue> list, RegistryKey hive, string path)
		{
			using var root = hive.OpenSubKey(path);
			if (root is null) return;
			foreach (var exe in root.GetSubKeyNames())
			{
				using var key = root.OpenSubKey(exe);
				// The target is the key's default (unnamed) value; a null or empty target makes
				// Missing false, so the entry is skipped.
				var target = key?.GetValue("") as string;
				if (!Missing(target)) continue;
				list.Add(new RegistryIssue { Category = "Broken program shortcut",
					Description = $"{exe} → {target}", KeyPath = Full(hive, $"{path}\\{exe}") });
			}
		}
		MissingAppPaths(issues, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
		MissingAppPaths(issues, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\App Paths");

		// ── 3. MUI-cache / shared-DLL references to vanished files ────────────
		static void MissingFileValues(List<RegistryIssue> list, RegistryKey hive, string path, string category, Func<string, string> fileFromName)
		{
			using var key = hive.OpenSubKey(path);
			if (key is null) return;
			foreach (var valueName in key.GetValueNames())
			{
				// Empty value names and names starting with '@' are never treated as file paths.
				if (string.IsNullOrEmpty(valueName) || valueName.StartsWith('@')) continue;
				var file = fileFromName(valueName);
				if (!Missing(file)) continue;
				list.Add(new RegistryIssue { Category = category, Description = file,
					KeyPath = Full(hive, path), ValueName = valueName });
			}
		}
		MissingFileValues(issues, Registry.CurrentUser,
			@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
			"App name cache",
			v => v.Split(".FriendlyAppName")[0].Split(".ApplicationCompany")[0]);
		MissingFileValues(issues, Registry.LocalMachine,
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs",
			"Shared file reference", v => v);
		MissingFileValues(issues, Registry.CurrentUser,
			@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store",
			"Compatibility record", v => v);

		return issues;
	});

	/// <summary>
	/// Produces paths like "HKEY_CURRENT_USER\Software\..."; Split later reverses this, so both
	/// must agree on the hive names.
	/// </summary>
	static string Full(RegistryKey hive, string path) => hive.Name + "\\" + path;

	/// <summary>True only when <paramref name="path"/> is an absolute, resolvable local path to a missing item.
	/// Conservative: anything relative, unc, or unresolvable is treated as still-present.</summary>
	private static bool Missing(string? path)
	{
		if (string.IsNullOrWhiteSpace(path)) return false;
		// Quotes are stripped and environment variables expanded before any test.
		path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
		// Icon-style suffixes are dropped, so "C:\App\app.dll,0" is checked as "C:\App\app.dll".
		if (path.Contains(',')) path = path.Split(',')[0];
		// Relative and UNC paths count as present, so they are never reported.
		if (!Path.IsPathRooted(path) || path.StartsWith(@"\\")) return false;
		try
		{
			var root = Path.GetPathRoot(path);
			if (root is null || !Directory.Exists(root)) return false;   // removable drive not attached
			// Missing only when neither a file nor a directory exists at the path; any exception
			// also counts as present.
			return !File.Exists(path) && !Directory.Exists(path);
		}
		catch { return false; }
	}

	/// <summary>Export each distinct affected key to a .reg file in a new timestamped folder, then delete the values.</summary>
	public static async Task<(int Fixed, string BackupFolder)> CleanAsync(IEnumerable<RegistryIssue> issues)
	{
		var chosen = issues.Where(i => i.Selected).ToList();
		// The name format sorts lexically in time order, which LatestBackup relies on.
		var folder = Directory.CreateDirectory(Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"))).FullName;

		var n = 0;
		var index = 0;
		var backedUp = new HashSet<string>();
		// Value issues sharing one key are exported once; files are numbered 0000.reg, 0001.reg
		// and so on.
		foreach (var key in chosen.Select(s => s.KeyPath).Distinct())
		{
			var file = Path.Combine(folder, $"{index++:D4}.reg");
			if ((await Shell.RunAsync("reg.exe", $"export {QuoteArg(key)} \"{file}\" /y", TimeSpan.FromSeconds(30))).Ok) backedUp.Add(key);
		}

		// A key whose export failed is left alone, so nothing is removed without its backup.
		foreach (var issue in chosen.Where(i => backedUp.Contains(i.KeyPath)))
		{
			try
			{
				// Split throws for hives other than HKLM and HKCU; the catch below logs it and
				// skips that issue.
				var (hive, sub) = Split(issue.KeyPath);
				// A null ValueName marks a whole-key issue from the uninstall and App Paths scans;
				// otherwise only the named value is deleted.
				if (issue.ValueName is null)
				{
					// For "A\B\Foo" the parent "A\B" is opened writable and the subtree "Foo"
					// removed from it.
					var parent = sub[..sub.LastIndexOf('\\')];
					using var k = hive.OpenSubKey(parent, writable: true);
					k?.DeleteSubKeyTree(sub[(sub.LastIndexOf('\\') + 1)..], throwOnMissingSubKey: false);
				}
				else
				{
					using var k = hive.OpenSubKey(sub, writable: true);
					k?.DeleteValue(issue.ValueName, throwOnMissingValue: false);
				}
				// The count rises even when the key could not be opened or the target was already
				// absent, since neither case throws.
				n++;
			}
			catch (Exception ex) { Log.Warn($"Registry clean skipped {issue.KeyPath}: {ex.Message}"); }
		}

		History.Add("Registry", $"Removed {n} obsolete registry entr{(n == 1 ? "y" : "ies")} (backup saved)");
		if (n > 0) PcStats.AddTotals(t => t.RegistryFixed += n);
		return (n, folder);
	}

	/// <summary>Quotes a value as a single command-line argument, escaping embedded quotes.</summary>
	private static string QuoteArg(string value)
	{
		// Backslashes are doubled only before a quote or at the end: a\"b becomes "a\\\"b" and
		// C:\dir\ becomes "C:\dir\\".
		var sb = new StringBuilder("\"");
		var slashes = 0;
		foreach (var c in value)
		{
			if (c == '\\') { slashes++; continue; }
			sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
			slashes = 0;
			sb.Append(c);
		}
		sb.Append('\\', slashes * 2).Append('"');
		return sb.ToString();
	}

	/// <summary>
	/// Returns null when no backup folder exists.
	/// </summary>
	public static string? LatestBackup() =>
		Directory.GetDirectories(BackupRoot).OrderByDescending(d => d).FirstOrDefault();

	public static async Task<int> RestoreAsync(string folder)
	{
		var n = 0;
		// Files are imported in name order, matching export order; only successful imports are
		// counted.
		foreach (var file in Directory.GetFiles(folder, "*.reg").OrderBy(f => f))
			if ((await Shell.RunAsync("reg.exe", $"import \"{file}\"", TimeSpan.FromSeconds(30))).Ok) n++;
		History.Add("Registry", $"Restored registry backup {Path.GetFileName(folder)}");
		return n;
	}

	private static (RegistryKey Hive, string Sub) Split(string full)
	{
		// A path without a backslash gives -1 here and the range below throws.
		var i = full.IndexOf('\\');
		var hive = full[..i] switch
		{
			"HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
			"HKEY_CURRENT_USER" => Registry.CurrentUser,
			var x => throw new InvalidOperationException($"Unsupported hive {x}")
		};
		return (hive, full[(i + 1)..]);
	}
}
