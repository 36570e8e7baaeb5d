/*
 * Searches a PDF for text with PDFium's text-search exports. For each match it returns the 0-based
 * page and the rectangles the match covers, as fractions of the page. Each call resolves the
 * exports afresh, loads its own document from the file bytes and closes everything before
 * returning. It therefore leaves the document cached by PdfRender untouched, but it holds
 * PreviewService.pdfiumLock for the whole search.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace NiceExplorer.Services;

/// <summary>Risultato di ricerca in un PDF: pagina + rettangoli normalizzati (0..1, origine in alto a sinistra).</summary>
public sealed class PdfHit
{
    /// <summary>
    /// 0-based page index, the same numbering PdfRender.Page takes.
    /// </summary>
    public int Page;
    /// <summary>
    /// A single match can contribute several rectangles; each is a fraction of the page size with
    /// the origin at top left.
    /// </summary>
    public List<Rect> Rects = new();
}

public static class PdfSearch
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint LoadMemD(nint data, int size, [MarshalAs(UnmanagedType.LPStr)] string? pw);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int CountD(nint h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint LoadPageD(nint doc, int i);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate double SizeD(nint page);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint PtrD(nint h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void CloseD(nint h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint FindStartD(nint tp, [MarshalAs(UnmanagedType.LPWStr)] string what, uint flags, int start);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int GetRectD(nint tp, int index, out double l, out double t, out double r, out double b);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int RectsD(nint tp, int start, int count);

    private static string? FindPdfium()
    {
        // Returns the full path of the loaded pdfium.dll, or null when the process has not loaded
        // it.
        foreach (System.Diagnostics.ProcessModule m in System.Diagnostics.Process.GetCurrentProcess().Modules)
            if (m.ModuleName.Equals("pdfium.dll", StringComparison.OrdinalIgnoreCase)) return m.FileName;
        return null;
    }

    /// <summary>Cerca 'query' in tutte le pagine; ritorna le pagine con le posizioni dei match.</summary>
    public static List<PdfHit> Find(string path, string query, int maxHits = 2000)
    {
        var hits = new List<PdfHit>();
        // A null or empty query returns an empty list without reading the file.
        if (string.IsNullOrEmpty(query)) return hits;
        byte[] bytes = PreviewService.ReadPdfBytes(path);

        lock (PreviewService.pdfiumLock)
        {
            // Called only to make PDFtoImage load pdfium.dll, which FindPdfium then looks for
            // among the process modules.
            PDFtoImage.Conversion.GetPageCount(bytes); // forza il caricamento della libreria
            string dll = FindPdfium() ?? throw new InvalidOperationException("Libreria PDF non trovata.");
            nint lib = NativeLibrary.Load(dll);
            T D<T>(string n) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, n));
            var loadMem = D<LoadMemD>("FPDF_LoadMemDocument");
            var pageCount = D<CountD>("FPDF_GetPageCount");
            var loadPage = D<LoadPageD>("FPDF_LoadPage");
            var pW = D<SizeD>("FPDF_GetPageWidth");
            var pH = D<SizeD>("FPDF_GetPageHeight");
            var textPage = D<PtrD>("FPDFText_LoadPage");
            var closeText = D<CloseD>("FPDFText_ClosePage");
            var closePage = D<CloseD>("FPDF_ClosePage");
            var closeDoc = D<CloseD>("FPDF_CloseDocument");
            var findStart = D<FindStartD>("FPDFText_FindStart");
            var findNext = D<CountD>("FPDFText_FindNext");
            var findClose = D<CloseD>("FPDFText_FindClose");
            var resultIndex = D<CountD>("FPDFText_GetSchResultIndex");
            var resultCount = D<CountD>("FPDFText_GetSchCount");
            var countRects = D<RectsD>("FPDFText_CountRects");
            var getRect = D<GetRectD>("FPDFText_GetRect");

            // Pinned for the whole search because PDFium reads the document from this memory until
            // it is closed.
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            nint doc = 0;
            try
            {
                doc = loadMem(pin.AddrOfPinnedObject(), bytes.Length, null);
                if (doc == 0) throw new InvalidOperationException("PDF non leggibile (forse protetto da password).");

                int pages = pageCount(doc);
                // maxHits limits the total across all pages and is checked again in the match
                // loop, so the list stops growing at that count.
                for (int p = 0; p < pages && hits.Count < maxHits; p++)
                {
                    nint page = loadPage(doc, p);
                    if (page == 0) continue;
                    try
                    {
                        nint tp = textPage(page);
                        // A continue inside these try blocks still runs the enclosing finally
                        // clauses. The page and text page are closed even when a later step cannot
                        // open.
                        if (tp == 0) continue;
                        try
                        {
                            double pw = pW(page), ph = pH(page);
                            if (pw <= 0 || ph <= 0) continue;
                            // Flags 0 search without matching case or whole words, starting from
                            // character 0.
                            nint find = findStart(tp, query, 0, 0);
                            if (find == 0) continue;
                            try
                            {
                                while (findNext(find) != 0 && hits.Count < maxHits)
                                {
                                    // These give the character index and length of the current
                                    // match. countRects turns them into n rectangles, which
                                    // getRect then reads by index 0 to n - 1.
                                    int ri = resultIndex(find), cnt = resultCount(find);
                                    var hit = new PdfHit { Page = p };
                                    int n = countRects(tp, ri, cnt);
                                    // getRect gives left, top, right and bottom in page points,
                                    // with y growing upward, so y is flipped as 1 - T / ph. On a
                                    // 600 x 800 page, L 60, T 700, R 180, B 680 gives x 0.1, y
                                    // 0.125, width 0.2, height 0.025.
                                    for (int i = 0; i < n; i++)
                                        if (getRect(tp, i, out double L, out double T, out double R, out double B) != 0)
                                        {
                                            // coordinate PDF (origine bottom-left) -> normalizzate top-left
                                            hit.Rects.Add(new Rect(L / pw, 1 - T / ph, Math.Max(0, (R - L) / pw), Math.Max(0, (T - B) / ph)));
                                        }
                                    // Matches that yield no rectangle are dropped.
                                    if (hit.Rects.Count > 0) hits.Add(hit);
                                }
                            }
                            finally { findClose(find); }
                        }
                        finally { closeText(tp); }
                    }
                    finally { closePage(page); }
                }
            }
            finally
            {
                // doc stays 0 when loading failed, so only a loaded document is closed. The pin is
                // released after it.
                if (doc != 0) closeDoc(doc);
                pin.Free();
            }
        }
        return hits;
    }
}
