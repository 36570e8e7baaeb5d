using System.IO;
using System.Security.Cryptography;

namespace NiceExplorer.Services;

/// <summary>Files with the same content in a folder: first by size, then by SHA-256 of the content.</summary>
public static class DuplicateFinder
{
    /// <summary>
    /// Groups of identical files, the largest files first; in each group the oldest (by creation
    /// time) comes first, as it is the one to keep. Empty files and files that can't be read are
    /// left out. Status gets short progress texts; cancelling throws OperationCanceledException.
    /// </summary>
    public static Task<List<List<string>>> FindAsync(string folder, bool subfolders, Action<string> status, CancellationToken ct) =>
        Task.Run(async () =>
        {
            status("Elenco i file...");
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = subfolders, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
            };
            var bySize = new Dictionary<long, List<FileInfo>>();
            foreach (var fi in new DirectoryInfo(folder).EnumerateFiles("*", options))
            {
                ct.ThrowIfCancellationRequested();
                if (fi.Length == 0) continue;
                if (!bySize.TryGetValue(fi.Length, out var list)) bySize[fi.Length] = list = new();
                list.Add(fi);
            }

            var candidates = bySize.Where(p => p.Value.Count > 1).OrderByDescending(p => p.Key).ToList();
            int total = candidates.Sum(p => p.Value.Count), done = 0;
            var groups = new List<List<string>>();
            foreach (var (_, sameSize) in candidates)
            {
                var byHash = new Dictionary<string, List<FileInfo>>();
                foreach (var fi in sameSize)
                {
                    status($"Confronto i contenuti: {++done} di {total}");
                    string hash;
                    try
                    {
                        await using var s = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, true);
                        hash = Convert.ToHexString(await SHA256.HashDataAsync(s, ct));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                    if (!byHash.TryGetValue(hash, out var list)) byHash[hash] = list = new();
                    list.Add(fi);
                }
                groups.AddRange(byHash.Values.Where(g => g.Count > 1).Select(g => g
                    .OrderBy(f => f.CreationTimeUtc).ThenBy(f => f.LastWriteTimeUtc).ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                    .Select(f => f.FullName).ToList()));
            }
            return groups;
        }, ct);
}
