/*
 * Scans a folder tree on a background task for its largest files or for groups of byte-identical
 * files, and only returns results, deleting nothing. Both scans skip inaccessible entries and
 * reparse points and check the cancellation token per file. Duplicates are matched by size first,
 * then by SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dranoto.Core.Util;

namespace Dranoto.Core.Maintenance;

/// <summary>Space analysis: largest files and exact duplicates. Finds, never deletes.</summary>
public static class DiskAnalyzer
{
    public sealed record FileItem(string Path, long Size, DateTime Modified)
    {
        public string SizeText => Fmt.Bytes(Size);
    }

    /// <summary>The largest files under a folder.</summary>
    public static Task<List<FileItem>> LargestFilesAsync(string root, int top = 100, System.Threading.CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // This is a min-heap keyed by size: once the count passes top, the smallest item is
            // dequeued. With top 3 and sizes 5, 1, 9 and 4, the 1 is dropped and 4, 5 and 9
            // remain.
            var queue = new PriorityQueue<FileItem, long>(); // keep the `top` largest
            foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var fi = new FileInfo(path);
                    queue.Enqueue(new FileItem(path, fi.Length, fi.LastWriteTime), fi.Length);
                    if (queue.Count > top) queue.Dequeue();
                }
                catch { }
            }
            var list = new List<FileItem>();
            while (queue.Count > 0) list.Add(queue.Dequeue());
            // The heap dequeues smallest first, so reversing the list gives the largest first.
            list.Reverse();
            return list;
        }, ct);
    }

    /// <summary>Groups of byte-identical files (size narrows the field, then SHA-256 confirms).</summary>
    public static Task<List<List<FileItem>>> DuplicatesAsync(string root, long minSize = 1L << 20, System.Threading.CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // 1. group by size
            var bySize = new Dictionary<long, List<FileItem>>();
            foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var fi = new FileInfo(path);
                    // The default minSize is 1 << 20 = 1,048,576 bytes; smaller files are never
                    // considered.
                    if (fi.Length < minSize) continue;
                    if (!bySize.TryGetValue(fi.Length, out var g)) bySize[fi.Length] = g = new();
                    g.Add(new FileItem(path, fi.Length, fi.LastWriteTime));
                }
                catch { }
            }
            // 2. within equal sizes, group by hash
            var result = new List<List<FileItem>>();
            foreach (var bucket in bySize.Values.Where(v => v.Count > 1))
            {
                ct.ThrowIfCancellationRequested();
                // Each file in a size bucket holding more than one file is hashed once. Unreadable
                // files get a null key and are dropped, as are hashes that occur only once.
                foreach (var g in bucket.GroupBy(f => Hash(f.Path)).Where(g => g.Key is not null && g.Count() > 1))
                    result.Add(g.ToList());
            }
            // Groups are ranked by reclaimable space, which is size times the extra copies, so
            // three 10 MB copies rank as 20 MB.
            return result.OrderByDescending(g => g[0].Size * (g.Count - 1)).ToList();
        }, ct);
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file contents, or null on any open or read failure.
    /// </summary>
    static string? Hash(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch { return null; }
    }
}
