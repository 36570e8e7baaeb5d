using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinOcr = global::Windows.Media.Ocr;
using WinImaging = global::Windows.Graphics.Imaging;

namespace NiceExplorer.Services;

/// <summary>
/// Text in pictures: reading it (tesseract for a chosen language, the Windows recognizer for
/// "auto") and translating it through a plain HTTP translation service (MyMemory's API:
/// GET address?q=TEXT&amp;langpair=FROM|TO, a JSON answer with responseData.translatedText).
/// </summary>
public static class ImageTranslate
{
    /// <summary>The text blocks found (Lines tells how many text lines each joins) and their translations.</summary>
    public sealed record TranslationResult(List<OcrLine> Lines, List<string> Texts);

    /// <summary>The service's address; the NICE_TRANSLATE_URL environment variable replaces it.</summary>
    private static string Address =>
        Environment.GetEnvironmentVariable("NICE_TRANSLATE_URL") is { Length: > 0 } url ? url : "https://api.mymemory.translated.net/get";

    /// <summary>The service refuses a query longer than this (in UTF-8 bytes).</summary>
    internal const int MaxQueryBytes = 500;

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The text of the picture, one recognised line per line; empty when there is none.</summary>
    public static async Task<string> ExtractTextAsync(BitmapSource img, string? tessLang, IProgress<string> progress)
        => string.Join(Environment.NewLine, (await RecognizeAsync(img, tessLang, progress)).Select(l => l.Text));

    /// <summary>
    /// Reads the picture, joins its lines into blocks and translates each block into lang (the
    /// program's language). A null result comes with the message to show.
    /// </summary>
    public static async Task<(TranslationResult? res, string error)> TranslateAsync(BitmapSource img, string lang,
        string? tessLang, IProgress<string> progress)
    {
        var lines = await RecognizeAsync(img, tessLang, progress);
        if (lines.Count == 0) return (null, "Nessun testo trovato nell'immagine.");
        var blocks = Blocks(lines);
        string from = tessLang == null ? "Autodetect" : SourceCode(tessLang);
        if (from == lang) return (null, "Il testo dell'immagine e' gia' nella lingua del programma.");
        progress.Report("Traduco...");
        var texts = await TranslateTextsAsync(blocks.Select(b => b.Text), from, lang);
        return (new TranslationResult(blocks, texts), "");
    }

    // Tesseract's three-letter codes to the service's: "deu" is "de", the two Chinese are by script.
    private static string SourceCode(string tessLang) => tessLang switch
    {
        "chi_sim" => "zh-CN",
        "chi_tra" => "zh-TW",
        _ => CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                 .FirstOrDefault(c => c.ThreeLetterISOLanguageName == tessLang)?.TwoLetterISOLanguageName ?? "Autodetect",
    };

    private static async Task<List<OcrLine>> RecognizeAsync(BitmapSource img, string? tessLang, IProgress<string> progress)
    {
        if (tessLang != null && !TesseractOcr.IsReady(tessLang))
            await TesseractOcr.EnsureAsync(tessLang, progress, CancellationToken.None);
        progress.Report("Leggo il testo...");
        return tessLang != null ? await TesseractOcr.RecognizeAsync(img, tessLang) : await WindowsOcrAsync(img);
    }

    /// <summary>The recognizer of Windows, in the languages of the user's profile.</summary>
    private static async Task<List<OcrLine>> WindowsOcrAsync(BitmapSource img)
    {
        var engine = WinOcr.OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("Il riconoscimento del testo di Windows non e' disponibile.");
        var src = ImageEdit.ToBgra(img);
        // The recognizer refuses larger sides: the picture is reduced and the boxes scaled back.
        double k = Math.Min(1, (double)WinOcr.OcrEngine.MaxImageDimension / Math.Max(src.PixelWidth, src.PixelHeight));
        if (k < 1) src = ImageEdit.Resize(src, Math.Max(1, (int)(src.PixelWidth * k)), Math.Max(1, (int)(src.PixelHeight * k)));
        using var sb = WinImaging.SoftwareBitmap.CreateCopyFromBuffer(ImageEdit.Pixels(src).AsBuffer(),
            WinImaging.BitmapPixelFormat.Bgra8, src.PixelWidth, src.PixelHeight, WinImaging.BitmapAlphaMode.Premultiplied);
        var res = await engine.RecognizeAsync(sb);
        return res.Lines.Where(l => l.Words.Count > 0).Select(l =>
        {
            var box = Rect.Empty;
            foreach (var wd in l.Words) box.Union(new Rect(wd.BoundingRect.X / k, wd.BoundingRect.Y / k, wd.BoundingRect.Width / k, wd.BoundingRect.Height / k));
            return new OcrLine(TesseractOcr.Join(l.Words.Select(wd => wd.Text)), box, 1);
        }).ToList();
    }

    /// <summary>
    /// Joins lines (top to bottom) into blocks: a line goes with the block above it when it
    /// overlaps it sideways, starts within 0.8 line heights of its bottom and is of a like height.
    /// </summary>
    private static List<OcrLine> Blocks(List<OcrLine> lines)
    {
        var blocks = new List<(List<string> texts, Rect box, double lineH)>();
        foreach (var l in lines.OrderBy(l => l.Box.Top))
        {
            int i = blocks.FindIndex(b => l.Box.Left < b.box.Right && l.Box.Right > b.box.Left
                && l.Box.Top - b.box.Bottom < b.lineH * 0.8 && l.Box.Top > b.box.Bottom - b.lineH * 0.5
                && l.Box.Height < b.lineH * 1.5 && l.Box.Height > b.lineH / 1.5);
            if (i < 0) { blocks.Add(([l.Text], l.Box, l.Box.Height)); continue; }
            var (texts, box, lineH) = blocks[i];
            texts.Add(l.Text);
            box.Union(l.Box);
            blocks[i] = (texts, box, (lineH * (texts.Count - 1) + l.Box.Height) / texts.Count);
        }
        return blocks.Select(b => new OcrLine(TesseractOcr.Join(b.texts), b.box, b.texts.Count)).ToList();
    }

    /// <summary>
    /// Translates each text from one language to another, keeping the order; from may be
    /// "Autodetect". Texts longer than one query are sent in pieces cut at sentence ends.
    /// </summary>
    public static async Task<List<string>> TranslateTextsAsync(IEnumerable<string> texts, string from, string to,
        CancellationToken ct = default)
    {
        var list = texts.ToList();
        var result = new string[list.Count];
        await Parallel.ForEachAsync(Enumerable.Range(0, list.Count),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (i, c) =>
            {
                var parts = new List<string>();
                foreach (var piece in Chunks(list[i])) parts.Add(await QueryAsync(piece, from, to, c));
                result[i] = TesseractOcr.Join(parts);
            });
        return result.ToList();
    }

    /// <summary>Pieces of at most MaxQueryBytes, whole sentences where they fit, else whole words.</summary>
    internal static List<string> Chunks(string text)
    {
        static int Bytes(string s) => Encoding.UTF8.GetByteCount(s);
        static IEnumerable<string> Fit(string s) => Bytes(s) <= MaxQueryBytes ? [s]
            : Regex.Matches(s, @"\S+\s*").SelectMany(m => Bytes(m.Value) <= MaxQueryBytes ? [m.Value]
                : m.Value.Chunk(MaxQueryBytes / 4).Select(c => new string(c)));
        var res = new List<string>();
        var cur = new StringBuilder();
        foreach (Match m in Regex.Matches(text.Trim(), @".+?([.!?。！？]+\s*|$)", RegexOptions.Singleline))
            foreach (var piece in Fit(m.Value))
            {
                if (cur.Length > 0 && Bytes(cur + piece) > MaxQueryBytes) { res.Add(cur.ToString().Trim()); cur.Clear(); }
                cur.Append(piece);
            }
        if (cur.Length > 0) res.Add(cur.ToString().Trim());
        return res;
    }

    private static async Task<string> QueryAsync(string q, string from, string to, CancellationToken ct)
    {
        string url = Address + "?q=" + Uri.EscapeDataString(q) + "&langpair=" + Uri.EscapeDataString(from + "|" + to);
        using var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // The status comes as a number or as a string, depending on the answer.
        var st = root.GetProperty("responseStatus");
        if ((st.ValueKind == JsonValueKind.Number ? st.GetInt32().ToString() : st.GetString()) != "200")
            throw new InvalidOperationException("Il servizio di traduzione ha risposto: " + root.GetProperty("responseDetails"));
        return WebUtility.HtmlDecode(root.GetProperty("responseData").GetProperty("translatedText").GetString() ?? "");
    }

    /// <summary>
    /// The picture with each block's translation written in place of the original text, over the
    /// colour around the block, in black or white as that colour asks.
    /// </summary>
    public static BitmapSource Replace(BitmapSource img, TranslationResult res)
    {
        var src = ImageEdit.ToBgra(img);
        int w = src.PixelWidth, h = src.PixelHeight;
        var px = ImageEdit.Pixels(src);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(src, new Rect(0, 0, w, h));
            for (int i = 0; i < res.Lines.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(res.Texts[i])) continue;
                var box = res.Lines[i].Box;
                var (b, g, r) = EdgeColour(px, w, h, (int)box.Left, (int)box.Top, (int)Math.Ceiling(box.Right), (int)Math.Ceiling(box.Bottom));
                var back = Color.FromRgb(r, g, b);
                dc.DrawRectangle(new SolidColorBrush(back), null, Rect.Inflate(box, 2, 2));
                var ink = 299 * r + 587 * g + 114 * b > 128_000 ? Brushes.Black : Brushes.White;
                // The type starts at 85% of one original line and shrinks until the wrapped text
                // fits the block's height.
                double size = Math.Clamp(box.Height / Math.Max(1, res.Lines[i].Lines) * 0.85, 6, 200);
                FormattedText ft;
                do
                {
                    ft = new FormattedText(res.Texts[i], CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), size, ink, 1.0) { MaxTextWidth = Math.Max(1, box.Width), Trimming = TextTrimming.None };
                    size -= 0.5;
                } while (ft.Height > box.Height && size >= 6);
                dc.DrawText(ft, new Point(box.Left, box.Top + Math.Max(0, (box.Height - ft.Height) / 2)));
            }
        }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// The median colour of the pixels just outside the box (x1, y1 exclusive), clipped to the
    /// picture, as B, G, R.
    /// </summary>
    internal static (byte b, byte g, byte r) EdgeColour(byte[] px, int w, int h, int x0, int y0, int x1, int y1)
    {
        var c = new List<byte>[3] { [], [], [] };
        void Take(int x, int y)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            for (int k = 0; k < 3; k++) c[k].Add(px[(y * w + x) * 4 + k]);
        }
        for (int x = x0 - 1; x <= x1; x++) { Take(x, y0 - 1); Take(x, y1); }
        for (int y = y0; y < y1; y++) { Take(x0 - 1, y); Take(x1, y); }
        if (c[0].Count == 0) return (255, 255, 255);
        byte Median(List<byte> v) { v.Sort(); return v[v.Count / 2]; }
        return (Median(c[0]), Median(c[1]), Median(c[2]));
    }
}
