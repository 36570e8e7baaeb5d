/*
 * Finds the .srt files that belong to a video, gives each one a display label, and parses a file
 * into cues sorted by time. FindFor and Label both compare subtitle names with the video's file
 * name without its extension. A subtitle matches when it has exactly that name, or that name
 * followed by a dot and a suffix. SamePath expands both paths to their full long form before
 * comparing them, so an 8.3 short alias matches the long name. Parse returns an empty list when
 * the file can't be read, and it skips blocks it can't parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services
{
    /// <summary>
    /// Sottotitoli del video: trova i .srt con lo stesso nome o col suffisso lingua (film.it.srt),
    /// ne da' un'etichetta leggibile e li legge cue per cue.
    /// </summary>
    public static class Subtitles
    {
        // Normalizza 8.3: senza questo, "RETOUR~1.TEL" e "Retour à Zéro.tel" (stesso file) non
        // risultavano mai uguali e i sottotitoli non si rimostravano al ritorno sul file.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferSize);
        /// <summary>
        /// GetLongPathName returns the copied length without the terminator, the size it needs when
        /// the buffer is too small, or 0 on failure. Only a result that fits under the capacity is
        /// used; otherwise the full path is kept. Any exception returns the input unchanged.
        /// </summary>
        private static string Normalize(string p)
        {
            try
            {
                string full = Path.GetFullPath(p);
                var sb = new StringBuilder(1024);
                uint n = GetLongPathName(full, sb, (uint)sb.Capacity);
                return n > 0 && n < sb.Capacity ? sb.ToString() : full;
            }
            catch { return p; }
        }
        public static bool SamePath(string a, string b)
            => a != null && b != null && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>Tutti gli .srt per questo video: stessa base o "base.qualcosa" (lingua/forzato).</summary>
        public static List<string> FindFor(string videoPath)
        {
            var result = new List<string>();
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(videoPath))!;
                string baseName = Path.GetFileNameWithoutExtension(videoPath);
                foreach (var f in Directory.EnumerateFiles(dir, "*.srt"))
                {
                    string fn = Path.GetFileNameWithoutExtension(f);
                    // Example: for movie.mkv, both movie.srt and movie.it.srt match, but
                    // movies.srt does not, because the suffix must start with a dot.
                    if (fn.Equals(baseName, StringComparison.OrdinalIgnoreCase)
                        || fn.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase))
                        result.Add(f);
                }
                result.Sort((a, b) =>
                {
                    // Originali (stesso nome) in testa.
                    bool ea = Path.GetFileNameWithoutExtension(a).Equals(baseName, StringComparison.OrdinalIgnoreCase);
                    bool eb = Path.GetFileNameWithoutExtension(b).Equals(baseName, StringComparison.OrdinalIgnoreCase);
                    // Exact-name files sort first, and names within each group compare by full
                    // path, ignoring case. A listing failure returns whatever was already
                    // collected.
                    if (ea != eb) return ea ? -1 : 1;
                    return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                });
            }
            catch { }
            return result;
        }

        /// <summary>Etichetta leggibile dal suffisso (film.it.srt → "Italiano").</summary>
        public static string Label(string videoPath, string srtPath)
        {
            string baseName = Path.GetFileNameWithoutExtension(videoPath);
            string fn = Path.GetFileNameWithoutExtension(srtPath);
            // For movie.mkv and movie.it.srt the code is "it", so the label is the capitalized
            // native name. A name with nothing after the dot gets the original label.
            if (fn.Length > baseName.Length + 1 && fn.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase))
            {
                string code = fn.Substring(baseName.Length + 1);
                try
                {
                    string native = CultureInfo.GetCultureInfo(code).NativeName;
                    if (native.Length > 0) return char.ToUpper(native[0]) + native[1..];
                }
                catch { }
                // When the culture lookup throws or gives an empty name, the raw suffix is shown
                // upper-cased.
                return code.ToUpperInvariant();
            }
            return LanguageManager.T("Sottotitoli originali");
        }

        /// <summary>
        /// Matches h:mm:ss, then a comma or dot, then one to three fraction digits. The hour field
        /// may have any number of digits.
        /// </summary>
        private static readonly Regex Time = new(@"(\d+):(\d{2}):(\d{2})[,.](\d{1,3})", RegexOptions.Compiled);
        private static readonly Regex Tags = new(@"<[^>]+>|\{\\[^}]*\}", RegexOptions.Compiled);

        public static List<SubtitleCue> Parse(string path)
        {
            var cues = new List<SubtitleCue>();
            string text;
            try { text = File.ReadAllText(path); } catch { return cues; }
            // Line endings become \n, and a leading BOM and the outer blank lines are trimmed.
            // This lets blocks split on blank or whitespace-only lines.
            foreach (string block in Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n').Trim('\ufeff', '\n', ' '), @"\n\s*\n"))
            {
                string[] lines = block.Split('\n');
                // The timing line is found by its arrow, not by its position, so the index line is
                // optional. Blocks without a parsable start and end are skipped.
                int ti = Array.FindIndex(lines, l => l.Contains("-->"));
                if (ti < 0) continue;
                var parts = lines[ti].Split(new[] { "-->" }, StringSplitOptions.None);
                if (parts.Length < 2 || !TryTime(parts[0], out var start) || !TryTime(parts[1], out var end)) continue;
                // The body is every line after the timing line with tags removed. Cues whose text
                // ends up empty are dropped.
                string body = Tags.Replace(string.Join("\n", lines[(ti + 1)..]), "").Trim();
                if (body.Length > 0) cues.Add(new SubtitleCue(start, end, body));
            }
            cues.Sort((a, b) => a.Start.CompareTo(b.Start));
            return cues;
        }

        private static bool TryTime(string s, out TimeSpan t)
        {
            t = default;
            var m = Time.Match(s);
            if (!m.Success) return false;
            // The fraction is right-padded to milliseconds: ",5" gives 500 ms and ",05" gives 50
            // ms.
            int ms = int.Parse(m.Groups[4].Value.PadRight(3, '0').Substring(0, 3), CultureInfo.InvariantCulture);
            t = new TimeSpan(0, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), ms);
            return true;
        }
    }
}
