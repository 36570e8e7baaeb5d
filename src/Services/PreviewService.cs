/*
 * Picks a preview kind from a file's extension and builds a PreviewResult for it on a thread-pool
 * thread. The result can be a frozen bitmap, plain text, table rows or only a message.
 * GeneratePreviewAsync calls KindFor and dispatches to one From* method, and any exception becomes
 * a message-only result. The page viewer uses GeneratePdfPageAsync and PdfPageCount instead, and
 * e-books try GenerateEbookPreviewAsync first. PDF reads share a one-entry byte cache and a
 * page-count cache, and every PDFtoImage call shown here runs under pdfiumLock. Text readers share
 * DetectEncoding and the MaxText/MaxTable caps, and BuildDataView turns table rows into a grid
 * with unique headers.
 */
using System.IO;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PDFtoImage;
using SkiaSharp;

namespace NiceExplorer.Services;

public static class PreviewService
{
    /// <summary>
    /// All the sets compare with OrdinalIgnoreCase, so ".JPG" matches ".jpg". ".svg" is listed
    /// here, so SVG files get the Image kind and FromImageFile sends them on to SvgRender.
    /// </summary>
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico", ".heic", ".jfif", ".svg"
    };
    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".log", ".json", ".xml", ".ini", ".cfg", ".yaml", ".yml",
        ".cs", ".js", ".ts", ".html", ".css", ".py", ".php", ".bat", ".ps1", ".sh",
        ".htm", ".xhtml", ".phtml", ".cfm", ".cfml", ".cfc", ".inc", ".tpl",
        ".sql", ".scss", ".less", ".jsx", ".tsx", ".vue", ".conf", ".asp", ".htaccess",
        ".srt", ".vtt", ".lrc", ".ass", ".ssa"
    };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp", ".mts", ".m2ts", ".flv"
    };
    private static readonly HashSet<string> CsvExt = new(StringComparer.OrdinalIgnoreCase) { ".csv", ".tsv" };

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so an extension listed in two places
    /// takes the earlier kind. A name with no extension yields "", which matches nothing and gives
    /// Unsupported. Path.GetExtension(".htaccess") returns ".htaccess" itself, so that dotfile is
    /// matched by TextExt.
    /// </summary>
    public static PreviewKind KindFor(string path)
    {
        var ext = Path.GetExtension(path);
        if (ImageExt.Contains(ext)) return PreviewKind.Image;
        if (RawDecoder.IsRaw(ext)) return PreviewKind.Raw;
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return PreviewKind.Pdf;
        if (ext.Equals(".psd", StringComparison.OrdinalIgnoreCase) || ext.Equals(".psb", StringComparison.OrdinalIgnoreCase)) return PreviewKind.Psd;
        if (ext.Equals(".ai", StringComparison.OrdinalIgnoreCase) || ext.Equals(".eps", StringComparison.OrdinalIgnoreCase)) return PreviewKind.Ai;
        if (VideoExt.Contains(ext)) return PreviewKind.Video;
        if (CsvExt.Contains(ext)) return PreviewKind.Csv;
        if (TextExt.Contains(ext)) return PreviewKind.Text;
        if (EbookReader.IsEbook(ext)) return PreviewKind.Ebook;
        if (ComicReader.IsComic(ext)) return PreviewKind.Comic;
        // ".pptx" shares the Docx kind; FromDocx checks the extension again and hands
        // presentations to FromPptx.
        if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".pptx", StringComparison.OrdinalIgnoreCase)) return PreviewKind.Docx;
        if (ext.Equals(".doc", StringComparison.OrdinalIgnoreCase)) return PreviewKind.DocLegacy;
        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)) return PreviewKind.Xlsx;
        return PreviewKind.Unsupported;
    }

    public static bool HasPreview(string path) => KindFor(path) != PreviewKind.Unsupported;

    /// <summary>
    /// Loaded on first read from the saved settings, and a null list there becomes an empty set.
    /// Assigning null through the setter makes the next read load the settings again. A set
    /// assigned through the setter keeps whatever comparer the caller built it with.
    /// </summary>
    private static HashSet<string>? systemExt;
    public static HashSet<string> SystemOpenExtensions
    {
        get => systemExt ??= new HashSet<string>(AppSettingsStore.Load().SystemExtensions ?? new(), StringComparer.OrdinalIgnoreCase);
        set => systemExt = value;
    }

    /// <summary>
    /// The system-open list overrides everything else: an extension listed there never opens in the
    /// app, even when it has a preview, an audio player or an archive extractor.
    /// </summary>
    public static bool OpensInApp(string path) =>
        (HasPreview(path) || AudioPlayer.IsAudio(path) || ArchiveExtractor.IsArchive(path))
        && !SystemOpenExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// The chain is rebuilt on each enumeration. Distinct removes entries repeated across the sets,
    /// ignoring case, and keeps the first spelling it meets.
    /// </summary>
    public static IEnumerable<string> SupportedExtensions =>
        ImageExt.Concat(VideoExt).Concat(RawDecoder.Extensions).Concat(TextExt).Concat(CsvExt).Concat(EbookReader.Extensions).Concat(ComicReader.Extensions)
            .Concat(ArchiveExtractor.Extensions).Concat(AudioPlayer.Extensions)
            .Concat(new[] { ".pdf", ".psd", ".psb", ".ai", ".eps", ".docx", ".pptx", ".doc", ".xlsx", ".xlsm" })
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the Image kind gets a quick preview; every other kind returns null straight away.
    /// Decode failures also give null. If ct is already cancelled before the task starts, the await
    /// throws instead of returning null.
    /// </summary>
    public static async Task<BitmapSource?> GenerateQuickPreviewAsync(string path, int maxPixels, CancellationToken ct)
    {
        if (KindFor(path) != PreviewKind.Image) return null;
        return await Task.Run(() => { try { return FromImageFile(path, maxPixels).Image; } catch { return null; } }, ct);
    }

    /// <summary>
    /// The token is passed only to Task.Run, so it can stop the work from starting but cannot
    /// interrupt a From* call already running. None of these calls receives ct.
    /// </summary>
    public static async Task<PreviewResult> GeneratePreviewAsync(string path, int maxPixels, CancellationToken ct)
        => await Task.Run(() =>
        {
            try
            {
                var kind = KindFor(path);
                return kind switch
                {
                    PreviewKind.Image => FromImageFile(path, maxPixels),
                    PreviewKind.Pdf => FromPdf(path, maxPixels),
                    PreviewKind.Psd => FromPsd(path, maxPixels),
                    PreviewKind.Ai => FromAi(path, maxPixels),
                    PreviewKind.Text => FromText(path),
                    PreviewKind.Csv => FromCsv(path),
                    PreviewKind.Docx => FromDocx(path),
                    PreviewKind.DocLegacy => FromDocLegacy(path),
                    PreviewKind.Xlsx => FromXlsx(path),
                    PreviewKind.Ebook => FromEbook(path),
                    PreviewKind.Comic => FromComicPage(path, 0, maxPixels),
                    PreviewKind.Video => FromVideo(path, maxPixels),
                    PreviewKind.Raw => FromRaw(path, maxPixels),
                    _ => new PreviewResult { Message = "Anteprima non disponibile per questo tipo di file." }
                };
            }
            catch (Exception ex)
            {
                // Catches everything from the dispatch, so the caller gets a result with only
                // Message set rather than an exception.
                return new PreviewResult { Message = "Impossibile generare l'anteprima: " + ex.Message };
            }
        }, ct);

    /// <summary>
    /// The Info sizes describe the RAW file itself, so PixelWidth/PixelHeight can be larger than
    /// the rendered Image, which is limited by maxPixels. Failures get a RAW-specific message here
    /// and never reach the generic catch.
    /// </summary>
    private static PreviewResult FromRaw(string path, int maxPixels)
    {
        try
        {
            var session = RawDecoder.Session.Open(path, reportWhiteBalance: false);
            var img = session.Render(shift: 0, stops: 0.25, maxPixels: maxPixels);
            return new PreviewResult
            {
                Image = img,
                PixelWidth = session.Info.Width,
                PixelHeight = session.Info.Height,
                Message = session.Info.Summary
            };
        }
        catch (Exception ex) { return new PreviewResult { Message = "Impossibile leggere il file RAW: " + ex.Message }; }
    }

    // A video has no bitmap to preview up-front, so we show its frame via the
    // Windows shell thumbnail provider. If that is unavailable the user is invited
    // to click to play it.
    private static PreviewResult FromVideo(string path, int maxPixels)
    {
        // Only a null thumbnail is handled here; an exception from ShellThumb.Get goes up to
        // GeneratePreviewAsync's catch.
        var thumb = ShellThumb.Get(path, maxPixels, false);
        if (thumb == null)
            return new PreviewResult { Message = "Anteprima del video non disponibile: fai clic per provare a riprodurlo." };
        return new PreviewResult { Image = thumb };
    }

    private static PreviewResult FromImageFile(string path, int maxPixels)
    {
        // SVG skips the WPF decoder and the orientation step entirely; its reported size is that
        // of the rendered bitmap.
        if (SvgRender.IsSvg(path))
        {
            var svg = SvgRender.Render(path, maxPixels);
            return new PreviewResult { Image = svg, PixelWidth = svg.PixelWidth, PixelHeight = svg.PixelHeight };
        }
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, so no file handle stays open. Freeze then
        // lets a bitmap built on a pool thread be handed to the UI thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Only the width is fixed; WPF derives the height from the aspect ratio.
        bmp.DecodePixelWidth = maxPixels;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.EndInit();
        bmp.Freeze();
        // The orientation read from the file is applied after decoding. The reported size is
        // therefore the decoded, rotated bitmap: a portrait photo decoded to 1000x750 and rotated
        // reports 750x1000. This differs from the PSD, RAW and PDFtoImage paths, which report the
        // source size.
        BitmapSource oriented = ImageOrientation.Apply(bmp, ImageOrientation.ReadOrientation(path));
        return new PreviewResult { Image = oriented, PixelWidth = oriented.PixelWidth, PixelHeight = oriented.PixelHeight };
    }

    /// <summary>
    /// The single-file preview always shows the first page (index 0).
    /// </summary>
    private static PreviewResult FromPdf(string path, int maxPixels) => FromPdfPage(path, 0, maxPixels);

    // PDF bytes, cached so paging/rendering the same document doesn't hit disk every time.
    private static readonly object pdfLock = new();
    /// <summary>
    /// A single cache entry: opening another PDF replaces it.
    /// </summary>
    private static string? pdfCachePath;
    private static long pdfCacheStamp;
    private static byte[]? pdfCacheBytes;
    internal static readonly object pdfiumLock = new();   // PDFtoImage/PDFium isn't safe to drive from several threads at once

    /// <summary>
    /// The stamp combines length and last-write time, so changing either almost always forces a
    /// fresh read. For example, 1000 bytes at ticks T gives 1000 ^ T. The check and the store take
    /// the lock separately, so two threads that miss together both read the file and the later
    /// store wins. On a hit, callers receive the same shared array, and FromPdfPage's page-count
    /// cache depends on that identity.
    /// </summary>
    internal static byte[] ReadPdfBytes(string path)
    {
        var fi = new FileInfo(path);
        var stamp = fi.Length ^ fi.LastWriteTimeUtc.Ticks;
        lock (pdfLock) if (pdfCacheBytes != null && pdfCachePath == path && pdfCacheStamp == stamp) return pdfCacheBytes;
        var bytes = File.ReadAllBytes(path);
        lock (pdfLock) { pdfCachePath = path; pdfCacheStamp = stamp; pdfCacheBytes = bytes; }
        return bytes;
    }

    // A single page for the multi-page viewer. Runs off the UI thread.
    public static async Task<PreviewResult> GeneratePdfPageAsync(string path, int page, int maxPixels, CancellationToken ct)
        => await Task.Run(() =>
        {
            // Comics share the paged viewer, so they are routed to FromComicPage here.
            // Cancellation is rethrown so the awaiting caller sees it as cancellation rather than
            // as a message result; ct also reaches FromPdfPage.
            try { return KindFor(path) == PreviewKind.Comic ? FromComicPage(path, page, maxPixels) : FromPdfPage(path, page, maxPixels, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return new PreviewResult { Message = "Impossibile generare l'anteprima: " + ex.Message }; }
        }, ct);

    /// <summary>
    /// The page count is read again on every call. ComicReader.PageFile supplies a file path that
    /// goes through the normal image decoder, and a failure at any step becomes a comic-specific
    /// message.
    /// </summary>
    private static PreviewResult FromComicPage(string path, int page, int maxPixels)
    {
        try
        {
            int n = ComicReader.PageCount(path);
            var r = FromImageFile(ComicReader.PageFile(path, page), maxPixels);
            r.PageCount = n;
            return r;
        }
        catch (Exception ex) { return new PreviewResult { Message = "Impossibile leggere il fumetto: " + ex.Message }; }
    }

    /// <summary>
    /// Every failure path returns 1, so the viewer still has one page to show. For PDFs, PdfRender
    /// is tried first; PDFtoImage is the fallback and runs under pdfiumLock.
    /// </summary>
    public static int PdfPageCount(string path)
    {
        if (KindFor(path) == PreviewKind.Comic) { try { return ComicReader.PageCount(path); } catch { return 1; } }
        try
        {
            var bytes = ReadPdfBytes(path);
            try { return PdfRender.PageCount(bytes); }
            catch { lock (pdfiumLock) { return Conversion.GetPageCount(bytes); } }   // fallback for odd PDFs
        }
        catch { return 1; }
    }

    /// <summary>
    /// A page count remembered for one byte array, matched by reference and guarded by pdfiumLock.
    /// It works together with ReadPdfBytes, which returns the same array while the file is
    /// unchanged.
    /// </summary>
    private static int pageCountValue;
    private static byte[]? pageCountBytes;
    /// <summary>
    /// Caps shared by the readers: at most 2,000,000 characters of text, and tables limited to
    /// 20,000 rows by 60 columns.
    /// </summary>
    private const int MaxTextChars = 2000000;
    private const int MaxTableRows = 20000;
    private const int MaxTableCols = 60;

    private static PreviewResult FromPdfPage(string path, int page, int maxPixels, CancellationToken ct = default)
    {
        // The bytes come through the shared cache, so paging through a document reads the file
        // from disk only once.
        var bytes = ReadPdfBytes(path);
        try
        {
            // Fast path: PdfRender, which also reports the page count.
            var bmp = PdfRender.Page(bytes, page, maxPixels, out var count, ct);
            return new PreviewResult { Image = bmp, PixelWidth = bmp.PixelWidth, PixelHeight = bmp.PixelHeight, PageCount = count };
        }
        catch (OperationCanceledException) { throw; }
        catch { /* fall through to the PDFtoImage renderer */ }

        // FromPdfBytes turns its own failures into a message result and throws only on
        // cancellation, so a page count is still attached even when rendering failed.
        var r = FromPdfBytes(bytes, maxPixels, "PDF", page, ct);
        try
        {
            // PDFium isn't thread-safe — serialize access shared with the Ai/Eps path.
            lock (pdfiumLock)
            {
                // A changed file makes ReadPdfBytes return a new array, so the reference no longer
                // matches and the count is computed again.
                if (!ReferenceEquals(pageCountBytes, bytes))
                {
                    pageCountValue = Conversion.GetPageCount(bytes);
                    pageCountBytes = bytes;
                }
                r.PageCount = pageCountValue;
            }
        }
        catch { r.PageCount = r.Image != null ? 1 : 0; }
        return r;
    }

    private static PreviewResult FromAi(string path, int maxPixels)
    {
        // AI and EPS files are often PDF-compatible, so the PDF engine can render them directly.
        var bytes = File.ReadAllBytes(path);
        // Reads the file directly and bypasses the PDF byte cache. The "AI" label ends up in
        // FromPdfBytes' failure message, which is what a non-PDF-compatible file normally
        // produces.
        try { return FromPdfBytes(bytes, maxPixels, "AI"); }
        catch { return new PreviewResult { Message = "Anteprima non disponibile per questo file AI/EPS (non in formato compatibile PDF)." }; }
    }

    /// <summary>
    /// The page index is passed to PDFtoImage as a System.Index counted from the start.
    /// </summary>
    private static PreviewResult FromPdfBytes(byte[] bytes, int maxPixels, string label, int page = 0, CancellationToken ct = default)
    {
        try
        {
            lock (pdfiumLock)   // PDFtoImage/PDFium isn't safe to drive from several threads at once
            {
                // Checked after the lock is acquired, so a cancellation that arrives while waiting
                // for the lock is honoured. A render that has already begun runs to the end.
                ct.ThrowIfCancellationRequested();
                // The SKBitmap is disposed when this block ends; FromSkBitmap has already copied
                // its pixels into a frozen WPF bitmap by then.
                using var skBmp = Conversion.ToImage(bytes, (System.Index)page);
                return FromSkBitmap(skBmp, maxPixels);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new PreviewResult { Message = "Anteprima " + label + " non disponibile: " + ex.Message }; }
    }

    /// <summary>
    /// Tries a full composite decode first. A null composite, or any exception, falls back to the
    /// thumbnail embedded in the file.
    /// </summary>
    private static PreviewResult FromPsd(string path, int maxPixels)
    {
        try
        {
            var comp = PsdCompositeReader.Decode(path);
            if (comp != null)
            {
                // The raw buffer is wrapped at 96 DPI as Bgra32, with a stride of 4 bytes per
                // pixel times the width.
                var source = BitmapSource.Create(comp.Width, comp.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, comp.Bgra32, comp.Width * 4);
                BitmapSource scaled = source;
                // Scales only when the image is wider than maxPixels, using the same factor on
                // both axes. A 4000x3000 composite with maxPixels 1000 gets scale 0.25 and comes
                // out 1000x750, while PixelWidth/PixelHeight still report 4000x3000.
                if (comp.Width > maxPixels)
                {
                    double scale = (double)maxPixels / comp.Width;
                    scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
                }
                scaled.Freeze();
                return new PreviewResult { Image = scaled, PixelWidth = comp.Width, PixelHeight = comp.Height };
            }
        }
        catch { /* fall through to embedded thumbnail */ }

        // The fallback path: a null result means the file has no embedded preview.
        var jpeg = PsdThumbnail.ExtractJpeg(path);
        if (jpeg == null)
            return new PreviewResult { Message = "Questo PSD non contiene un'anteprima incorporata." };
        using var ms = new MemoryStream(jpeg);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the whole stream inside EndInit, so disposing ms when the method returns
        // does not affect the frozen bitmap.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.DecodePixelWidth = maxPixels;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return new PreviewResult { Image = bmp, PixelWidth = bmp.PixelWidth, PixelHeight = bmp.PixelHeight,
            Message = "Anteprima a bassa definizione (miniatura incorporata)." };
    }

    private static PreviewResult FromText(string path)
    {
        var (text, truncated) = ReadTextHead(path, MaxTextChars);
        return new PreviewResult { Text = text, Truncated = truncated };
    }

    /// <summary>
    /// Fills a buffer of exactly maxChars characters whatever the file size. Read may return fewer
    /// characters than asked, which is why it loops until the buffer is full or the reader returns
    /// 0.
    /// </summary>
    private static (string text, bool truncated) ReadTextHead(string path, int maxChars)
    {
        var (enc, _) = DetectEncoding(path);
        // A byte order mark found by the reader overrides the encoding chosen by DetectEncoding.
        using var sr = new StreamReader(path, enc, detectEncodingFromByteOrderMarks: true);
        var buffer = new char[maxChars];
        int total = 0, read;
        while (total < maxChars && (read = sr.Read(buffer, total, maxChars - total)) > 0)
            total += read;
        // Truncated only when characters remain after the buffer is full. A 10-character file
        // reads 10, then 0, and is not truncated; a file of exactly maxChars stops at the cap with
        // EndOfStream true and is not truncated either.
        bool truncated = !sr.EndOfStream;
        return (new string(buffer, 0, total), truncated);
    }

    /// <summary>The whole text of a file and the encoding to write it back with: a byte order mark
    /// is kept, UTF-8 without one stays without, other text is cp1252, which throws on a character
    /// it cannot write (the savers then switch to UTF-8 instead of writing "?").</summary>
    public static (string Text, System.Text.Encoding Enc) ReadTextFile(string path)
    {
        var (enc, bom) = DetectEncoding(path);
        using var sr = new StreamReader(path, enc, detectEncodingFromByteOrderMarks: true);
        // Reading first matters: the reader only reports its detected encoding after it has read.
        string text = sr.ReadToEnd();
        // With a mark the reader names its encoding, which writes the same mark back.
        if (bom) return (text, sr.CurrentEncoding);
        // Without a mark, UTF-8 is written back without one. Otherwise the code page chosen by
        // DetectEncoding is rebuilt so that writing throws on an unmappable character, while
        // reading replaces bad bytes.
        return (text, enc is System.Text.UTF8Encoding ? new System.Text.UTF8Encoding(false)
            : System.Text.Encoding.GetEncoding(enc.CodePage, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ReplacementFallback));
    }

    private static (System.Text.Encoding enc, bool hasBom) DetectEncoding(string path)
    {
        // Detect BOM-less UTF-8 before StreamReader (with detectEncoding:true) silently
        // falls back to Latin-1 on invalid bytes and garbles accented text.
        var enc = System.Text.Encoding.UTF8;
        // Any I/O failure is swallowed and leaves the defaults: UTF-8 with no mark.
        bool hasBom = false;
        try
        {
            using var fs = File.OpenRead(path);
            // Samples at most the first 256 KiB. An empty file gives n = 0, which decodes as valid
            // UTF-8.
            var head = new byte[(int)Math.Min(fs.Length, 256 * 1024)];
            int n = fs.Read(head, 0, head.Length);
            // The three two-byte marks checked are the UTF-8, UTF-16 little-endian and UTF-16
            // big-endian byte order marks.
            hasBom = (n >= 2 && head[0] == 0xEF && head[1] == 0xBB)
                       || (n >= 2 && head[0] == 0xFF && head[1] == 0xFE)
                       || (n >= 2 && head[0] == 0xFE && head[1] == 0xFF);
            if (!hasBom)
            {
                // The sample decode is strict: any invalid sequence switches to code page 1252.
                // When the sample is shorter than the file, its last 4 bytes (the longest UTF-8
                // sequence) are dropped, because a character may be cut at the edge. A 1 MB file
                // reads 262144 bytes and checks 262140 of them; a file of 256 KiB or less is
                // checked whole.
                int effective = n < fs.Length ? Math.Max(0, n - 4) : n;   // drop a possibly-split trailing sequence
                try { new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(head, 0, effective); }
                catch (System.Text.DecoderFallbackException) { enc = System.Text.Encoding.GetEncoding(1252); }
            }
        }
        catch { }
        return (enc, hasBom);
    }

    private static PreviewResult FromCsv(string path)
    {
        var (text, truncated) = ReadTextHead(path, MaxTextChars);
        // Turns CRLF and lone CR into LF before splitting. The final newline leaves an empty last
        // element, which is removed once below.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length > 0 && lines[^1].Length == 0)
            lines = lines[..^1];

        string first = lines.Length > 0 ? lines[0] : "";
        // The delimiter is chosen from the first line only, and every row is split with it.
        char detected = DetectDelimiter(first, Path.GetExtension(path));
        var rows = new List<string[]>();
        foreach (var line in lines.Take(MaxTableRows))
        {
            var fields = SplitCsvLine(line, detected);
            // Each row is cut to the column cap separately, so rows can still differ in length.
            if (fields.Length > MaxTableCols) fields = fields[..MaxTableCols];
            rows.Add(fields);
        }
        // When the text itself was cut, lines.Length counts only the lines read, so the row
        // message is skipped and Truncated comes from the text read. The full text is returned
        // alongside the rows for the text view.
        bool csvTruncated = !truncated && lines.Length > MaxTableRows;
        var msg = csvTruncated ? $"Mostrate le prime {MaxTableRows} righe su {lines.Length} (vedi 'Testo' per tutte)." : null;
        return new PreviewResult { Text = text, CsvRows = rows, Truncated = truncated || csvTruncated, Message = msg };
    }

    /// <summary>
    /// Counts only in the given line. Example: "a;b;c,d" has comma 1 and semicolon 2, giving ';'.
    /// "a\tb\tc" gives tab. A line with none of the three is a 0 = 0 tie and also gives ';'. A tab
    /// that only ties with comma or semicolon does not win.
    /// </summary>
    public static char DetectDelimiter(string headerLine, string ext)
    {
        if (ext.Equals(".tsv", StringComparison.OrdinalIgnoreCase)) return '\t';
        int comma = headerLine.Count(c => c == ','), semi = headerLine.Count(c => c == ';'), tab = headerLine.Count(c => c == '\t');
        // Tab wins when it's the most frequent one; comma only when it beats semicolon, otherwise semicolon.
        if (tab > comma && tab > semi) return '\t';
        return semi >= comma ? ';' : ',';
    }

    /// <summary>
    /// Quote characters are dropped and only switch quoted mode, so a delimiter inside quotes stays
    /// in the field. A doubled quote closes and reopens the mode: "a""b" yields ab. An empty line
    /// gives one empty field, and fields are not trimmed.
    /// </summary>
    private static string[] SplitCsvLine(string line, char delim)
    {
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool inQuotes = false;
        foreach (var c in line)
        {
            if (inQuotes)
            {
                if (c == '"') inQuotes = false;
                else cur.Append(c);
            }
            else if (c == '"') inQuotes = true;
            else if (c == delim) { fields.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        fields.Add(cur.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// Slides are read in SlideIdList order. Index is incremented even for ids that are skipped, so
    /// the printed number still matches the slide's position.
    /// </summary>
    private static PreviewResult FromPptx(string path)
    {
        try
        {
            using var doc = PresentationDocument.Open(path, false);
            var presentationPart = doc.PresentationPart;
            var slides = presentationPart?.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>().ToList();
            if (presentationPart == null || slides == null)
                return new PreviewResult { Message = "Impossibile leggere la presentazione." };

            var sb = new System.Text.StringBuilder();
            int index = 0;
            foreach (var slideId in slides)
            {
                index++;
                // A null relationship id makes GetPartById throw, and the catch below turns that
                // into the PowerPoint message.
                if (presentationPart.GetPartById(slideId.RelationshipId!) is not SlidePart slidePart) continue;

                sb.AppendLine("— Diapositiva " + index + " —");
                foreach (var p in slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                {
                    var t = p.InnerText;
                    if (t.Length > 0) sb.AppendLine(t);
                }

                // Optional speaker notes, skipping bare slide numbers.
                var notes = slidePart.NotesSlidePart?.NotesSlide?.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>()
                    .Select(p => p.InnerText).Where(t => t.Length > 0 && !int.TryParse(t, out _)).ToList();
                if (notes is { Count: > 0 })
                    sb.AppendLine("Note: " + string.Join(" ", notes));
                sb.AppendLine();

                // The check comes after the whole slide, so the builder can go past the cap and is
                // then cut to exactly MaxTextChars.
                if (sb.Length > MaxTextChars)
                    break;
            }
            bool truncated = sb.Length > MaxTextChars;
            return new PreviewResult { Text = truncated ? sb.ToString(0, MaxTextChars) : sb.ToString(), Truncated = truncated };
        }
        catch (Exception ex) { return new PreviewResult { Message = "Anteprima PowerPoint non disponibile: " + ex.Message }; }
    }

    private static PreviewResult FromDocx(string path)
    {
        if (path.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            return FromPptx(path);
        try
        {
            // Opened read-only. Only paragraphs that are direct children of the body are visited,
            // so text nested in tables or other containers is not included, and an empty paragraph
            // adds a blank line.
            using var doc = WordprocessingDocument.Open(path, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return new PreviewResult { Message = "Impossibile leggere il documento Word." };
            var sb = new System.Text.StringBuilder();
            foreach (var p in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                sb.AppendLine(p.InnerText);
                if (sb.Length > MaxTextChars) break;
            }
            bool truncated = sb.Length > MaxTextChars;
            var text = truncated ? sb.ToString(0, MaxTextChars) : sb.ToString();
            return new PreviewResult { Text = text, Truncated = truncated };
        }
        catch (Exception ex) { return new PreviewResult { Message = "Anteprima Word non disponibile (richiede formato .docx): " + ex.Message }; }
    }

    private static PreviewResult FromDocLegacy(string path)
    {
        // Availability is checked first, so no extraction is attempted without Word. A null result
        // becomes a message, while an exception from ExtractText goes up to GeneratePreviewAsync's
        // catch.
        if (!DocLegacyReader.WordAvailable)
            return new PreviewResult { Message = "L'anteprima dei vecchi file .doc richiede Microsoft Word installato sul PC." };
        var text = DocLegacyReader.ExtractText(path);
        if (text == null) return new PreviewResult { Message = "Impossibile leggere questo file .doc." };
        bool truncated = text.Length > MaxTextChars;
        if (truncated) text = text[..MaxTextChars];
        return new PreviewResult { Text = text, Truncated = truncated };
    }

    // E-book preview — use the book's cover (cached on disk) when there is one,
    // otherwise fall through to the normal renderer (PDF pages / book text).
    public static async Task<PreviewResult> GenerateEbookPreviewAsync(string path, int maxPixels, CancellationToken ct)
    {
        // The cache file name is the SHA-1 hex of the path, length and last-write ticks, plus the
        // cover's own extension. A moved or changed book therefore gets a new entry, and an
        // existing entry is never rewritten.
        var cover = await Task.Run(() =>
        {
            try
            {
                var c = EbookReader.Cover(path);
                if (c == null || c.Value.data.Length == 0) return null;
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NiceExplorer", "comics", "covers");
                Directory.CreateDirectory(dir);
                var fi = new FileInfo(path);
                var key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                    System.Text.Encoding.UTF8.GetBytes(path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks))) + c.Value.ext;
                var dest = Path.Combine(dir, key);
                if (!File.Exists(dest)) File.WriteAllBytes(dest, c.Value.data);
                // Goes through the normal image path, so the cover is scaled and oriented like any
                // image.
                return FromImageFile(dest, maxPixels);
            }
            catch { return null; }
        }, ct);
        // If no cover was found, or extracting or decoding failed, the regular dispatch runs and
        // an e-book falls back to its text.
        return cover != null && cover.Image != null ? cover : await GeneratePreviewAsync(path, maxPixels, ct);
    }

    private static PreviewResult FromEbook(string path)
    {
        try
        {
            var (text, truncated) = EbookReader.Read(path, MaxTextChars);
            return new PreviewResult { Text = text, Truncated = truncated };
        }
        catch (Exception ex) { return new PreviewResult { Message = "Impossibile leggere il libro: " + ex.Message }; }
    }

    /// <summary>
    /// Only the first sheet in workbook order is read, with cell values resolved through the shared
    /// string table when there is one.
    /// </summary>
    private static PreviewResult FromXlsx(string path)
    {
        try
        {
            using var doc = SpreadsheetDocument.Open(path, false);
            var workbookPart = doc.WorkbookPart;
            var sheet = workbookPart?.Workbook?.Descendants<Sheet>().FirstOrDefault();
            if (workbookPart == null || sheet?.Id?.Value == null)
                return new PreviewResult { Message = "Il foglio Excel non contiene dati leggibili." };

            // If the first sheet is not a worksheet part, for example a chartsheet, the cast
            // throws and the catch reports the Excel message.
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id.Value);
            var sst = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault()?.SharedStringTable;
            var rows = new List<string[]>();
            bool truncated = false;
            foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
            {
                // Rows come in document order. Missing row elements are not filled in, and a row
                // element with no cells gives an empty array.
                if (rows.Count >= MaxTableRows) { truncated = true; break; }
                var cells = new List<string>();
                foreach (var cell in row.Elements<Cell>())
                {
                    // Honour the cell's column reference (A, B, ...) so empty cells keep
                    // their position instead of collapsing and shifting the data.
                    int col = ColumnIndex(cell.CellReference?.Value, cells.Count);
                    // Hitting the column cap drops the rest of that row only; later rows are still
                    // read.
                    if (col >= MaxTableCols) { truncated = true; break; }
                    while (cells.Count < col) cells.Add("");
                    cells.Add(ReadCellText(cell, sst));
                }
                rows.Add(cells.ToArray());
            }
            if (rows.Count == 0)
                return new PreviewResult { Message = "Il foglio Excel e' vuoto." };
            return new PreviewResult { CsvRows = rows, Truncated = truncated };
        }
        catch (Exception ex) { return new PreviewResult { Message = "Anteprima Excel non disponibile: " + ex.Message }; }
    }

    // Converts an xlsx cell reference ("A1", "AB12") to a zero-based column index.
    private static int ColumnIndex(string? reference, int fallback)
    {
        if (string.IsNullOrEmpty(reference)) return fallback;
        // Letters are read as a base-26 number with A = 1 and then shifted to start at zero. For
        // "AB12": A gives 1, then 1*26 + 2 = 28, which returns 27. A reference with no leading
        // letters, such as "12", returns the fallback.
        int index = 0, i = 0;
        while (i < reference.Length && char.IsLetter(reference[i]))
        {
            index = index * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            i++;
        }
        return i == 0 ? fallback : index - 1;
    }

    // Unique header names (first row), since table column names must not repeat.
    public static string[] HeaderNames(List<string[]> rows, int cols)
    {
        var name = new string[cols];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < cols; i++)
        {
            // Names come from the first row, trimmed. Missing cells give an empty name, which
            // becomes "Col n" below.
            string n = rows.Count > 0 && i < rows[0].Length ? rows[0][i].Trim() : "";
            // The column cap is reused here as a character limit, so a header longer than 60
            // characters is shortened.
            if (n.Length > MaxTableCols) n = n[..MaxTableCols];
            if (n.Length == 0) n = $"Col {i + 1}";
            string candidate = n;
            int suffix = 2;
            while (!seen.Add(candidate)) candidate = $"{n} ({suffix++})";
            name[i] = candidate;
        }
        return name;
    }

    private static string ReadCellText(Cell cell, SharedStringTable? sst)
    {
        // Inline strings are stored in the cell itself rather than in the shared table.
        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? "";
        var value = cell.CellValue?.InnerText ?? "";
        // A shared-string index that does not parse, or is out of range, gives "" rather than an
        // error.
        if (cell.DataType?.Value == CellValues.SharedString && sst != null
            && int.TryParse(value, out int idx))
            return sst.ElementAtOrDefault(idx)?.InnerText ?? "";
        // Every other type returns the stored text unformatted, so a boolean reads 1 or 0 and a
        // date reads as its serial number.
        return value;
    }

    private static PreviewResult FromSkBitmap(SKBitmap skBmp, int maxPixels)
    {
        // The Skia bitmap is encoded to PNG and decoded again by WPF, which gives a frozen
        // BitmapImage that no longer depends on the SKBitmap.
        using var image = SKImage.FromBitmap(skBmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 90);
        using var ms = new MemoryStream(data.ToArray());
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // Capped at the source width, so a small page is never decoded wider than its own pixels.
        // PixelWidth/PixelHeight report the source size, not the decoded one.
        bmp.DecodePixelWidth = Math.Min(maxPixels, skBmp.Width);
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return new PreviewResult { Image = bmp, PixelWidth = skBmp.Width, PixelHeight = skBmp.Height };
    }

    public static System.Data.DataView BuildDataView(List<string[]> rows)
    {
        var table = new System.Data.DataTable();
        // rows must hold at least one row: Max throws on an empty list. The longest row sets the
        // column count, so shorter rows leave their remaining cells empty.
        int cols = rows.Max(r => r.Length);
        foreach (var name in HeaderNames(rows, cols))
            table.Columns.Add(name);
        // The first row becomes the headers and is not added as data, so a single row yields a
        // table with no rows.
        foreach (var row in rows.Skip(1))
        {
            var dr = table.NewRow();
            for (int i = 0; i < row.Length && i < cols; i++)
                dr[i] = row[i];
            table.Rows.Add(dr);
        }
        return table.DefaultView;
    }
}
