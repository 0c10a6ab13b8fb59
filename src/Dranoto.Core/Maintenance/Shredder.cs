using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>Secure deleter: multi-pass overwrite, then rename, then delete; plus cipher /w free-space wipe.</summary>
public static class Shredder
{
	public static async Task<(int Ok, int Failed)> ShredAsync(IEnumerable<string> paths, int passes,
		IProgress<string>? progress, CancellationToken ct)
	{
		var ok = 0; var bad = 0;
		foreach (var path in paths)
		{
			// Expand folders into files first (descending depth so files go before their dir)
			IEnumerable<string> targets = Directory.Exists(path)
				? Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToList()
				: new[] { path };

			foreach (var file in targets)
			{
				// Cancellation escapes uncaught, so no History entry is written for a cancelled
				// run.
				ct.ThrowIfCancellationRequested();
				progress?.Report($"Shredding {file}");
				try { await ShredFileAsync(file, passes, ct); ok++; }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{ bad++; progress?.Report($"  ✖ in use or protected: {ex.Message}"); }
			}

			if (Directory.Exists(path))
			{
				// Longest paths go first, so nested folders are removed before their parents.
				// Folders that are not empty because a file failed stay in place. Links are not
				// followed, so nothing outside the chosen tree is renamed or removed.
				foreach (var dir in Directory.GetDirectories(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).OrderByDescending(d => d.Length))
					try { Directory.Delete(ScrubName(dir)); } catch { }
				try { Directory.Delete(ScrubName(path)); } catch { }
			}
		}
		History.Add("Shredder", $"Shredded {ok} file(s) with {passes} pass(es){(bad > 0 ? $", {bad} could not be shredded" : "")}");
		return (ok, bad);
	}

	/// <summary>Overwrite content in place (write-through), random data on the last pass, then truncate, reset timestamps and delete.</summary>
	private static async Task ShredFileAsync(string path, int passes, CancellationToken ct)
	{
		// Clears read-only and similar attributes so the exclusive write open can succeed.
		File.SetAttributes(path, FileAttributes.Normal);
		var buf = new byte[1 << 20];
		using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
		{
			// Each pass rewrites exactly the original length. With passes = 0, the file is only
			// truncated and deleted.
			var len = fs.Length;
			for (var pass = 0; pass < passes; pass++)
			{
				fs.Position = 0;
				var left = len;
				while (left > 0)
				{
					ct.ThrowIfCancellationRequested();
					// Earlier passes alternate 0x00/0xFF; the final pass is random
					if (pass == passes - 1 || passes == 1)
						RandomNumberGenerator.Fill(buf);
					else
						Array.Fill(buf, pass % 2 == 0 ? (byte)0x00 : (byte)0xFF);
					var n = (int)Math.Min(buf.Length, left);
					await fs.WriteAsync(buf.AsMemory(0, n), ct);
					left -= n;
				}
				// Both flushes push each pass to disk before the next pass overwrites it.
				await fs.FlushAsync(ct);
				fs.Flush(flushToDisk: true);
			}
			fs.SetLength(0);    // truncate to zero length
		}
		File.SetCreationTime(path, new DateTime(2000, 1, 1));
		File.SetLastWriteTime(path, new DateTime(2000, 1, 1));
		File.Delete(ScrubName(path));
	}

	/// <summary>Rename repeatedly to scrub the directory-entry name before deleting.</summary>
	private static string ScrubName(string path)
	{
		var current = path;
		// Three renames to random 16-hex-character names. On failure, the last name that worked is
		// returned, so the caller deletes the right entry.
		for (var i = 0; i < 3; i++)
		{
			var dir = Path.GetDirectoryName(current)!;
			var next = Path.Combine(dir, Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
			try
			{
				if (Directory.Exists(current)) Directory.Move(current, next);
				else File.Move(current, next);
				current = next;
			}
			catch { break; }
		}
		return current;
	}

	/// <summary>Free-space wipe via cipher.exe /w (Microsoft's supported shredder).</summary>
	public static async Task<ShellResult> WipeFreeSpaceAsync(string driveRoot, IProgress<string>? progress, CancellationToken ct)
	{
		// Ensures exactly one trailing backslash, e.g. "D:" and "D:\" both become "/w:D:\".
		var r = await Shell.RunAsync("cipher.exe", "/w:" + driveRoot.TrimEnd('\\') + "\\",
			TimeSpan.FromHours(24), progress, ct);
		History.Add("Shredder", $"Free-space wipe of {driveRoot} {(r.Ok ? "completed" : "stopped")}");
		return r;
	}
}
