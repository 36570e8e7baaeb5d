/*
 * Extracts the plain text of a document for summarizing, or a message explaining why there is
 * none. GetAsync returns either text with an empty message or empty text with a message. PDFs go
 * through PdfText on a worker thread. Other kinds use PreviewService's preview text, and subtitle
 * and lyric files are reduced to their spoken lines. PdfText calls pdfium's text functions
 * directly, using the copy already loaded in the process, and holds PreviewService.pdfiumLock for
 * the whole extraction.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services
{
    /// <summary>
    /// Testo per il riassunto: si estrae il testo intero (fino a 400000 caratteri),
    /// PDF pagina per pagina compreso.
    /// </summary>
    public static class SummaryText
    {
        /// <summary>
        /// Accepts the PDF, plain text, DOCX, legacy DOC and e-book preview kinds.
        /// </summary>
        public static bool CanSummarize(string path)
        {
            switch (PreviewService.KindFor(path))
            {
                case PreviewKind.Pdf:
                case PreviewKind.Text:
                case PreviewKind.Docx:
                case PreviewKind.DocLegacy:
                case PreviewKind.Ebook:
                    return true;
                default:
                    return false;
            }
        }

        // Restituisce (testo, messaggio).
        public static async System.Threading.Tasks.Task<(string Text, string Msg)> GetAsync(
            string path, System.Threading.CancellationToken ct = default)
        {
            // Cancellation propagates to the caller. Any other exception becomes the returned
            // message, with empty text.
            try
            {
                if (PreviewService.KindFor(path) == PreviewKind.Pdf)
                {
                    string pdf = await System.Threading.Tasks.Task.Run(() => PdfText.Extract(path, 400000), ct);
                    // A PDF with 40 or fewer characters left after trimming is treated as having
                    // no selectable text.
                    return pdf.Trim().Length > 40
                        ? (pdf, "")
                        : ("", "Il PDF non contiene testo selezionabile (forse e' una scansione).");
                }
                var p = await PreviewService.GeneratePreviewAsync(path, 0, ct);
                string text = p.Text ?? "";
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // I sottotitoli sono tempi + battute: si tengono solo le battute.
                if (ext is ".srt" or ".vtt" or ".ass" or ".ssa" or ".lrc")
                    text = string.Join(" ", text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())
                        .Select(l =>
                        {
                            // ASS/SSA event lines keep only the text after the ninth comma, so
                            // commas inside the dialogue survive. For example, "Dialogue:
                            // 0,0:00:01.00,0:00:03.00,Default,,0,0,0,,Hi, you" gives "Hi, you". A
                            // line with fewer than nine commas is dropped.
                            if (l.StartsWith("Dialogue:", System.StringComparison.Ordinal))
                            {
                                int commas = 0, k = 0;
                                for (; k < l.Length && commas < 9; k++) if (l[k] == ',') commas++;
                                return commas == 9 ? l[k..] : "";
                            }
                            // Leading LRC timestamps such as "[01:23.45]" are removed before the checks below.
                            l = LrcTime.Replace(l, "").Trim();
                            // Drops blank lines, timing lines, numeric cue indexes, the WEBVTT
                            // header, NOTE lines, and lines still starting with "[". The remaining
                            // lines lose markup tags and ASS \N breaks and are joined with single
                            // spaces.
                            return (l.Length == 0 || l.Contains("-->") || int.TryParse(l, out _)
                                || l.StartsWith("WEBVTT", System.StringComparison.Ordinal)
                                || l.StartsWith("[") || l.StartsWith("NOTE", System.StringComparison.Ordinal))
                                ? "" : l;
                        })
                        .Select(l => Tags.Replace(l, "").Replace("\\N", " ").Trim())
                        .Where(l => l.Length > 0));
                // Text from non-PDF files is capped here. An all-whitespace result falls back to
                // the preview's own message.
                if (text.Length > 400000) text = text.Substring(0, 400000);
                return string.IsNullOrWhiteSpace(text) ? ("", p.Message ?? "Non c'e' testo da riassumere.") : (text, "");
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception ex) { return ("", ex.Message); }
        }

        private static readonly Regex Tags = new(@"<[^>]+>|\{\\[^}]*\}", RegexOptions.Compiled);
        /// <summary>
        /// The fraction part of a timestamp is optional and may follow a dot or a colon, so
        /// [01:23], [01:23.45] and repeated stamps are all removed.
        /// </summary>
        private static readonly Regex LrcTime = new(@"^(\[\d+:\d+(?:[.:]\d+)?\]\s*)+", RegexOptions.Compiled);
    }

    /// <summary>
    /// Testo dei PDF via FPDFText di pdfium (gia' caricato da PDFtoImage).
    /// </summary>
    internal static class PdfText
    {
        /// <summary>
        /// Scans the modules loaded in this process, so it only finds pdfium after something has
        /// loaded it; otherwise it returns null.
        /// </summary>
        private static string? FindPdfium()
        {
            foreach (System.Diagnostics.ProcessModule m in System.Diagnostics.Process.GetCurrentProcess().Modules)
                if (m.ModuleName.Equals("pdfium.dll", System.StringComparison.OrdinalIgnoreCase)) return m.FileName;
            return null;
        }

        public static string Extract(string path, int maxChars)
        {
            byte[] bytes = PreviewService.ReadPdfBytes(path);
            // Serializes this extraction with every other holder of PreviewService.pdfiumLock.
            lock (PreviewService.pdfiumLock)
            {
                PDFtoImage.Conversion.GetPageCount(bytes);   // assicura che pdfium sia caricato
                if (FindPdfium() is not { } dll) throw new System.InvalidOperationException("Libreria PDF non trovata.");
                nint lib = NativeLibrary.Load(dll);
                var load = Get<LoadMemD>("FPDF_LoadMemDocument", lib);
                var count = Get<CountD>("FPDF_GetPageCount", lib);
                var loadPage = Get<LoadPageD>("FPDF_LoadPage", lib);
                var loadText = Get<TextPageD>("FPDFText_LoadPage", lib);
                var charNum = Get<CountD>("FPDFText_CountChars", lib);
                var getText = Get<GetTextD>("FPDFText_GetText", lib);
                var closeText = Get<CloseD>("FPDFText_ClosePage", lib);
                var closePg = Get<CloseD>("FPDF_ClosePage", lib);
                var closeDoc = Get<CloseD>("FPDF_CloseDocument", lib);

                // The array is pinned because pdfium reads the document from this address while it
                // is open. The finally block closes the document before releasing the pin.
                var pin = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                nint doc = System.IntPtr.Zero;
                try
                {
                    // A zero handle means pdfium couldn't open the buffer. Since no password is
                    // supplied, it is reported as possibly password-protected.
                    doc = load(pin.AddrOfPinnedObject(), bytes.Length, null);
                    if (doc == System.IntPtr.Zero) throw new System.InvalidOperationException("PDF non leggibile (forse protetto da password).");
                    var sb = new StringBuilder();
                    int pages = count(doc);
                    // The limit is checked once per page, so the result can run past maxChars by
                    // up to one page. Pages that fail to load are skipped.
                    for (int i = 0; i < pages && sb.Length < maxChars; i++)
                    {
                        nint pg = loadPage(doc, i);
                        if (pg == System.IntPtr.Zero) continue;
                        nint tp = loadText(pg);
                        if (tp != System.IntPtr.Zero)
                        {
                            int n = charNum(tp);
                            if (n > 0)
                            {
                                // FPDFText_GetText writes the characters and a terminating NUL and
                                // returns a count that includes the NUL. This is why the buffer
                                // has n + 1 slots and w - 1 units are kept. Each page is followed
                                // by a blank line.
                                var buf = new ushort[n + 1];
                                int w = getText(tp, 0, n, buf);
                                if (w > 1) sb.Append(new string(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(buf, w - 1), u => (char)u).ToArray())).Append("\n\n");
                            }
                            closeText(tp);
                        }
                        closePg(pg);
                    }
                    // Turns CRLF into \n and removes spaces and tabs left at the ends of lines.
                    return Regex.Replace(sb.ToString().Replace("\r\n", "\n"), @"[ \t]+\n", "\n");
                }
                finally { if (doc != System.IntPtr.Zero) closeDoc(doc); pin.Free(); }
            }
        }

        /// <summary>
        /// NativeLibrary.GetExport throws when an export is missing, and that fails the whole
        /// extraction.
        /// </summary>
        private static T Get<T>(string n, nint lib) where T : System.Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, n));
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate nint LoadMemD(nint data, int size, [MarshalAs(UnmanagedType.LPStr)] string? pw);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint LoadPageD(nint doc, int i);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint TextPageD(nint page);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int CountD(nint h);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int GetTextD(nint tp, int start, int count, [Out] ushort[] buf);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void CloseD(nint h);
    }
}
