using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO.Compression;

namespace NiceExplorer.Services;

/// <summary>
/// OCR with tesseract (open source, free). The native engine and the language files
/// are downloaded once, into %LocalAppData%\NiceExplorer\ocr: no user action, nothing
/// to install. First use needs the internet; afterwards it works offline.
/// The engine comes from the tesseract NuGet package and is verified with the
/// fingerprint of the specific version fixed here: a file that does not correspond is
/// discarded and the job refused. The language files come from the tesseract-ocr
/// "tessdata_fast" repository. Recognition runs in this process through P/Invoke.
/// </summary>
public static class TesseractOcr
{
    // the engine package: tesseract 5.2.0 from NuGet, checked against this fingerprint
    private const string PkgUrl = "https://api.nuget.org/v3-flatcontainer/tesseract/5.2.0/tesseract.5.2.0.nupkg";
    private const string PkgSha = "202d82fc7c7d8384df7da57206d5e1f456ccdabd648c46e67cdfaa3a911d4795";

    // the native engine and its image library, taken from the package (x64 folder),
    // each checked against its exact fingerprint
    private const string TessDll = "tesseract50.dll";
    private const string TessSha = "de4d04ec75095374d98f5dd7a60d14d7e2e0f76589db693eccf7ae658be8cb2b";
    private const string LeptDll = "leptonica-1.82.0.dll";
    private const string LeptSha = "dfcb3e6ed0b16bc55bfdbcf53543cfe42a354b87c3e35bd3a95eebf005d73e76";

    // where to download the language files from: the official project of
    // tesseract, "tessdata_fast" branch
    private const string DataUrl = "https://github.com/tesseract-ocr/tessdata_fast/raw/main/";

    private const string Lib = "tesseract50"; // logical name for every DllImport below (resolved explicitly)

    private static bool resolverSet;

    // ---- P/Invoke entry points (tesseract50.dll, C API, cdecl) ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPICreate")]
    private static extern nint TessBaseAPICreate();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPIInit3")]
    private static extern int TessBaseAPIInit3(nint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string datapath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string language);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPISetPageSegMode")]
    private static extern void TessBaseAPISetPageSegMode(nint h, int mode);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPISetImage")]
    private static extern void TessBaseAPISetImage(nint h, nint data, int w, int ht, int bytesPerPixel, int bytesPerLine);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPIRecognize")]
    private static extern int TessBaseAPIRecognize(nint h, nint monitor);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPIGetTsvText")]
    private static extern nint TessBaseAPIGetTsvText(nint h, int page);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessDeleteText")]
    private static extern void TessDeleteText(nint text);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPIEnd")]
    private static extern void TessBaseAPIEnd(nint h);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "TessBaseAPIDelete")]
    private static extern void TessBaseAPIDelete(nint h);
    private static readonly object resolverLock = new();

    // minimum confidence of a word and of a line: below these limits the result is noise
    private const double MinWordConf = 45, MinLineConf = 60;
    private static readonly Regex CjkGap = new(@"(?<=\S) +(?=\S)", RegexOptions.Compiled);

    /// <summary>
    /// The directory with the engine and the language files: %LocalAppData%\NiceExplorer\ocr.
    /// </summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NiceExplorer", "ocr");

    /// <summary>The language files: the tessdata sub-directory of <see cref="Dir"/>.</summary>
    private static string DataDir => Path.Combine(Dir, "tessdata");

    private static string DataFile(string code) => Path.Combine(DataDir, code + ".traineddata");

    /// <summary>Is this language's data ready to launch recognition?</summary>
    public static bool IsReady(string code)
    {
        var f = DataFile(code);
        return File.Exists(Path.Combine(Dir, TessDll)) && File.Exists(Path.Combine(Dir, LeptDll)) &&
               File.Exists(f) && new FileInfo(f).Length > 100_000;
    }

    /// <summary>Prepares the engine (if missing or not matching) and the language. The progress message is given as a string.</summary>
    public static async Task EnsureAsync(string code, IProgress<string> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(DataDir);
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NiceExplorer/1.0");

        // The engine: a single verified nuget package
        var tess = Path.Combine(Dir, TessDll);
        var lept = Path.Combine(Dir, LeptDll);
        if (!File.Exists(tess) || !File.Exists(lept) || Sha(tess) != TessSha || Sha(lept) != LeptSha)
        {
            progress.Report("Scarico il motore OCR...");
            var pkg = Path.Combine(Dir, "tesseract.nupkg.part");
            await DownloadAsync(http, PkgUrl, pkg, ct);
            try
            {
                if (Sha(pkg) != PkgSha)
                    throw new InvalidDataException("Il pacchetto OCR scaricato non e' quello atteso.");
                using var za = ZipFile.OpenRead(pkg);
                // only the two native files, each verified and moved into place
                // only when complete, so a half-written file is never used
                foreach (var (name, target, sha) in new[]
                         {
                             ("x64/tesseract50.dll", tess, TessSha),
                             ("x64/leptonica-1.82.0.dll", lept, LeptSha)
                         })
                {
                    var e = za.GetEntry(name) ?? throw new InvalidDataException(name + " non trovato nel pacchetto scaricato.");
                    var tmp = target + ".part";
                    using (var s = e.Open()) using (var o = File.Create(tmp)) await s.CopyToAsync(o, ct);
                    if (Sha(tmp) != sha)
                    {
                        File.Delete(tmp);
                        throw new InvalidDataException(name + " scaricato non e' quello atteso.");
                    }
                    File.Move(tmp, target, overwrite: true);
                }
            }
            finally { try { File.Delete(pkg); } catch { } }
        }

        // the language: a single clean separate file
        var data = DataFile(code);
        if (!File.Exists(data) || new FileInfo(data).Length < 100_000)
        {
            progress.Report("Scarico i dati della lingua...");
            var tmp = data + ".part";
            await DownloadAsync(http, DataUrl + code + ".traineddata", tmp, ct);
            if (new FileInfo(tmp).Length < 100_000)
            {
                File.Delete(tmp);
                throw new InvalidDataException("I dati della lingua scaricati non sono validi.");
            }
            File.Move(tmp, data, overwrite: true);
        }
    }

    /// <summary>Downloads <paramref name="url"/> into <paramref name="target"/>; on failure the partial file is deleted.</summary>
    private static async Task DownloadAsync(HttpClient http, string url, string target, CancellationToken ct)
    {
        try
        {
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = File.Create(target);
            await src.CopyToAsync(dst, ct);
        }
        catch
        {
            try { File.Delete(target); } catch { }
            throw;
        }
    }

    private static string Sha(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Loads both native files by absolute path into this process, then installs a
    /// DllImportResolver that routes every "tesseract50" entry point to the loaded
    /// engine. Idempotent.
    /// </summary>
    private static void EnsureResolver()
    {
        lock (resolverLock)
        {
            if (resolverSet) return;
            _ = NativeLibrary.Load(Path.Combine(Dir, LeptDll));
            var tess = NativeLibrary.Load(Path.Combine(Dir, TessDll));
            NativeLibrary.SetDllImportResolver(typeof(TesseractOcr).Assembly, (name, _, _) => name == Lib ? tess : IntPtr.Zero);
            resolverSet = true;
        }
    }

    /// <summary>
    /// Recognizes the text of an image in this process. The image is turned into a
    /// grayscale buffer (one byte per pixel) and read twice, as it is and inverted;
    /// the lines of the inverted reading that do not overlap the first are added.
    /// The result is ordered top to bottom, then left to right.
    /// </summary>
    public static Task<List<OcrLine>> RecognizeAsync(System.Windows.Media.Imaging.BitmapSource src, string code, int psm = 11)
    {
        var bgra = ImageEdit.ToBgra(src);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var bgraPx = ImageEdit.Pixels(bgra);
        // luminance from the B, G, R bytes of each BGRA pixel
        var gray = new byte[w * h];
        for (int i = 0, j = 0; i + 3 < bgraPx.Length; i += 4, j++) gray[j] = (byte)((299 * bgraPx[i + 2] + 587 * bgraPx[i + 1] + 114 * bgraPx[i]) / 1000);
        return Task.Run(() => { var a = Best(gray, w, h, code, psm); var inv = new byte[gray.Length];
            for (int i = 0; i < gray.Length; i++) inv[i] = (byte)(255 - gray[i]);
            var b = Best(inv, w, h, code, psm); var lines = new List<OcrLine>(a); foreach (var x in b) if (!a.Any(l => OverlapRatio(l.Box, x.Box) > 0.3)) lines.Add(x);
            return lines.OrderBy(x => x.Box.Top).ThenBy(x => x.Box.Left).ToList(); });
    }
    private static double OverlapRatio(Rect a, Rect b) { var x = Rect.Intersect(a, b); if (x.IsEmpty) return 0; return x.Width * x.Height / Math.Max(1, Math.Min(a.Width * a.Height, b.Width * b.Height)); }

    /// <summary>Reads with the given page segmentation mode and with PSM 6; the PSM 6 reading is taken
    /// only when it yields more than 15% more characters.</summary>
    private static List<OcrLine> Best(byte[] gray, int w, int h, string code, int psm) { var a = Run(gray, w, h, code, psm); var b = Run(gray, w, h, code, 6);
        return b.Sum(l => l.Text.Length) > a.Sum(l => l.Text.Length) * 1.15 ? b : a; }
    private static List<OcrLine> Run(byte[] gray, int w, int h, string code, int psm)
    {
        EnsureResolver();
        var api = TessBaseAPICreate();
        var pin = GCHandle.Alloc(gray, GCHandleType.Pinned);
        try
        {
            if (TessBaseAPIInit3(api, DataDir, code) != 0)
                throw new InvalidOperationException("Il motore OCR non riesce a caricare la lingua " + code + ".");
            TessBaseAPISetPageSegMode(api, psm);
            TessBaseAPISetImage(api, pin.AddrOfPinnedObject(), w, h, 1, w);
            if (TessBaseAPIRecognize(api, IntPtr.Zero) != 0)
                throw new InvalidOperationException("Riconoscimento del testo non riuscito.");
            var pText = TessBaseAPIGetTsvText(api, 0);
            var tsv = Marshal.PtrToStringUTF8(pText) ?? "";
            TessDeleteText(pText);
            return ParseTsv(tsv);
        }
        finally
        {
            pin.Free(); TessBaseAPIEnd(api); TessBaseAPIDelete(api);
        }
    }

    public static readonly (string Code, string Name)[] MainLanguages =
    {
        ("ita", "Italiano"), ("eng", "English (inglese)"), ("fra", "Français (francese)"),
        ("deu", "Deutsch (tedesco)"), ("spa", "Español (spagnolo)"), ("por", "Português (portoghese)"),
    };
    public static readonly (string Code, string Name)[] MoreLanguages =
    {
        ("chi_sim", "中文 (cinese semplificato)"), ("chi_tra", "中文 (cinese tradizionale)"),
        ("jpn", "日本語 (giapponese)"), ("kor", "한국어 (coreano)"), ("rus", "Русский (russo)"),
        ("ara", "العربية (arabo)"), ("ell", "Ελληνικά (greco)"), ("heb", "עברית (ebraico)"),
        ("tha", "ไทย (thailandese)"), ("hin", "हिन्दी (hindi)"), ("nld", "Nederlands (olandese)"),
        ("pol", "Polski (polacco)"), ("tur", "Türkçe (turco)"), ("swe", "Svenska (svedese)"),
        ("ron", "Română (rumeno)"), ("ces", "Čeština (ceco)"),
    };
    public static readonly (string Code, string Name)[] Languages = MainLanguages.Concat(MoreLanguages).ToArray();

    /// <returns>Reading lines in document order, each with its bounding box.</returns>
    private static List<OcrLine> ParseTsv(string tsv)
    {
        var lines = new Dictionary<string, Ln>();
        var order = new List<string>();
        foreach (var row in tsv.Split('\n'))
        {
            var f = row.TrimEnd('\r').Split('\t');
            // 12 columns: level page_num block_num par_num line_num word_num left top
            // width height conf text — level 5 are the words (1 pages, 2 blocks,
            // 3 paragraphs, 4 lines)
            if (f.Length < 12 || f[0] != "5") continue;
            if (!double.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var conf) || conf < MinWordConf) continue;
            var wt = f[11].Trim(); if (wt.Length == 0) continue;
            var x = double.Parse(f[6], CultureInfo.InvariantCulture);
            var y = double.Parse(f[7], CultureInfo.InvariantCulture);
            var ww = double.Parse(f[8], CultureInfo.InvariantCulture);
            var wh = double.Parse(f[9], CultureInfo.InvariantCulture);
            var key = f[2] + "." + f[3] + "." + f[4]; // block.par.line
            if (!lines.TryGetValue(key, out var ln)) { ln = new Ln { Para = f[2] + "." + f[3] }; lines[key] = ln; order.Add(key); }
            ln.Words.Add(wt);
            ln.ConfSum += conf * wt.Length;
            ln.Chars += wt.Length;
            ln.X1 = Math.Min(ln.X1, x); ln.Y1 = Math.Min(ln.Y1, y);
            ln.X2 = Math.Max(ln.X2, x + ww); ln.Y2 = Math.Max(ln.Y2, y + wh);
        }
        var result = new List<Ln>();
        foreach (var key in order)
        {
            var ln = lines[key];
            var conf = ln.ConfSum / Math.Max(1, ln.Chars);
            if (conf < MinLineConf) continue;
            if (ln.Chars <= 1 && conf < 85) continue;
            var w = ln.X2 - ln.X1; var h = ln.Y2 - ln.Y1;
            if (h < 6 || w < 6) continue;
            result.Add(ln);
        }
        return result.Select(g => new OcrLine(Join(g.Words), new Rect(g.X1, g.Y1, g.X2 - g.X1, g.Y2 - g.Y1), 1)).ToList();
    }

    internal static string Join(IEnumerable<string> words)
    {
        // the words are joined with spaces, then a gap matched by CjkGap is removed when the
        // characters on both sides are CJK
        var s = string.Join(" ", words);
        return CjkGap.Replace(s, m => IsCjk(s[m.Index - 1]) && IsCjk(s[m.Index + m.Length]) ? "" : m.Value);
    }

    /// <summary>Chinese, Japanese, Korean and wide characters: scripts that put no space between words.</summary>
    internal static bool IsCjk(char ch) =>
        ch is >= '\u2E80' and <= '\u9FFF'          // CJK symbols, ideograms, hiragana, katakana
           or >= '\uAC00' and <= '\uD7AF'          // Hangul syllables
           or >= '\uF900' and <= '\uFAFF'          // compatibility ideograms
           or >= '\uFF00' and <= '\uFFEF';         // wide characters

    private sealed class Ln { public string Para = ""; public List<string> Words = new(); public double ConfSum, X1 = double.MaxValue, Y1 = double.MaxValue, X2, Y2; public int Chars; }

}
