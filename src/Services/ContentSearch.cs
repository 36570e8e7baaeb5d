/*
 * Searches a folder in two passes. The first pass walks the tree once and reports each entry whose
 * name matches the query, or each file that passes the filter, as a hit with count 0. It also
 * collects file paths. The second pass runs only when content search is on and the query is not
 * empty. It reads the text of each collected file that has no name hit, taking it from
 * ContentIndex when cached, and counts occurrences through Find. Each run resets the shared
 * fromIndex counter first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NiceExplorer.Services;

/// <summary>Risultato: file, n. di occorrenze e un estratto attorno alla prima.</summary>
public sealed record ContentHit(string Path, int Count, string Snippet);

/// <summary>Ricerca per nome e nel contenuto dei file di una cartella.</summary>
public static class ContentSearch
{
    /// <summary>
    /// 8 MiB cap for plain-text files. Larger files read as an empty string, which gets cached and
    /// which Find treats as no hit.
    /// </summary>
    private const long MaxPlainBytes = 8 * 1024 * 1024; // oltre, il testo puro non viene letto
    /// <summary>
    /// Ignores case and diacritics in both the name and content comparisons.
    /// </summary>
    private const CompareOptions Opt = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    private static readonly CompareInfo Cmp = CultureInfo.InvariantCulture.CompareInfo;
    /// <summary>
    /// Counts files whose text came from ContentIndex during the current run, updated atomically
    /// and read back through FromIndex.
    /// </summary>
    private static int fromIndex;

    public static async Task RunAsync(string folder, string query, bool subfolders,
        Action<ContentHit> onHit, Action<string> onFile, CancellationToken ct, bool content = true, SearchFilter? filter = null)
    {
        ResetCounters();
        query = query.Trim();
        bool filtered = filter is not null && filter.Active;
        // When a filter is active but the query is empty, Name accepts every file, so each
        // filtered file becomes a hit and the content pass is skipped.
        if (query.Length == 0 && !filtered) return;

        var files = new List<string>();
        var opt = new EnumerationOptions { RecurseSubdirectories = subfolders, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.Offline };
        // Filtro sul nome: con * o ? diventa un'espressione regolare, altrimenti ricerca della sottostringa
        Regex? nameRx = query.IndexOfAny(new[] { '*', '?' }) >= 0
            ? new Regex("^" + Regex.Escape(query).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            : null;
        // With wildcards the whole name must match, so "*.txt" becomes ^.*\.txt$. Otherwise any
        // substring matches.
        bool Name(string n) => query.Length == 0 || (nameRx is not null ? nameRx.IsMatch(n) : Cmp.IndexOf(n, query, Opt) >= 0);
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int seen = 0;
            foreach (FileSystemInfo e in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", opt))
            {
                ct.ThrowIfCancellationRequested();
                // Every 200 entries, the current path is reported and the loop yields so the
                // caller stays responsive.
                if (++seen % 200 == 0) { onFile(e.FullName); await Task.Yield(); }
                bool d = (e.Attributes & FileAttributes.Directory) != 0;
                // An active filter drops all directories and any file that fails it, before the
                // name test.
                if (filtered && (d || !filter!.Matches((FileInfo)e))) continue; // scegli per tipo/dimensione/data, niente lettura contenuto
                if (Name(e.Name)) { named.Add(e.FullName); onHit(new ContentHit(e.FullName, 0, d ? "Cartella" : e is FileInfo inf ? FileSizeText(inf.Length) + " · " + inf.LastWriteTime.ToString("dd/MM/yyyy") : "Nome del file")); }
                if (!d) files.Add(e.FullName);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* cartella non leggibile: resta quanto visto */ }
        if (!content || query.Length == 0) return;

        foreach (string f in files)
        {
            ct.ThrowIfCancellationRequested();
            // Files already reported by name are skipped so no file appears twice.
            if (named.Contains(f) || !SummaryText.CanSummarize(f)) continue;
            onFile(f);

            string? text = ContentIndex.TryGet(f);
            if (text is null)
            {
                // A read error skips the file without caching anything, so a later search tries it
                // again.
                try { text = await ReadAsync(f, ct); } catch (OperationCanceledException) { throw; } catch { continue; }
                ContentIndex.Put(f, text);
            }
            else Interlocked.Increment(ref fromIndex);
            var hit = Find(f, text, query);
            if (hit is not null) onHit(hit);
        }
        ContentIndex.SaveIfChanged(); // salva l'indice se sono stati letti testi nuovi
    }

    private static string FileSizeText(long b)
    {
        // Picks the largest unit reached. For example, 1,572,864 bytes gives 1.5 MB.
        if (b >= 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024 * 1024):0.##} GB";
        if (b >= 1024L * 1024) return $"{b / (1024.0 * 1024):0.#} MB";
        if (b >= 1024) return $"{b / 1024.0:0.#} KB";
        return b + " B";
    }

    public static int FromIndex => Volatile.Read(ref fromIndex);
    public static void ResetCounters() => Volatile.Write(ref fromIndex, 0);

    private static async Task<string> ReadAsync(string f, CancellationToken ct)
    {
        if (PreviewService.KindFor(f) == PreviewKind.Text)
        {
            if (new FileInfo(f).Length > MaxPlainBytes) return ""; // troppo grande: non si legge
            return await File.ReadAllTextAsync(f, ct);
        }
        return (await SummaryText.GetAsync(f, ct)).Item1; // doc Office/PDF tramite l'estratto di SummaryText (condiviso)
    }

    public static ContentHit? Find(string path, string text, string query)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // IgnoreNonSpace: "perché" trova anche "PERCHÉ" e simili
        int pos = Cmp.IndexOf(text, query, Opt), count = 0, firstAt = pos;
        while (pos >= 0)
        {
            count++;
            // The next search starts after the current match, so matches never overlap: "aa" in
            // "aaaa" counts 2.
            pos = pos + query.Length >= text.Length ? -1 : Cmp.IndexOf(text, query, pos + query.Length, Opt);
        }
        if (count == 0) return null;
        // The window spans 50 characters before the first match and 70 after it. With firstAt 10
        // and a 5-character query, it covers 0 to 85 with no leading ellipsis.
        int from = Math.Max(0, firstAt - 50), to = Math.Min(text.Length, firstAt + query.Length + 70);
        // Line breaks and tabs become spaces, then double spaces collapse, so the snippet fits on
        // one line.
        string sn = text[from..to].Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        while (sn.Contains("  ")) sn = sn.Replace("  ", " ");
        return new ContentHit(path, count, (from > 0 ? "…" : "") + sn.Trim() + (to < text.Length ? "…" : ""));
    }
}
