/*
 * Draws single PDF pages into frozen WPF bitmaps by calling PDFium exports directly from the
 * pdfium.dll that PDFtoImage loads into the process. Init resolves the exports once into static
 * delegates. Open keeps one document loaded from the caller's byte array and reopens it only when
 * a different array is passed. Page renders into a pinned managed buffer that is wrapped as a
 * PDFium bitmap. All of this static state is used only under PreviewService.pdfiumLock, which
 * PageCount and Page take before calling Open.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

/// <summary>
/// Renderizza pagine PDF su immagine usando la libreria nativa PDFium caricata da
/// PDFtoImage, chiamata via P/Invoke. Tutto sotto il lock della libreria.
/// </summary>
internal static class PdfRender
{
    // delegati verso PDFium (convenzione nativa, per questi export è stdcall)
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint LoadMemD(nint data, int size, [MarshalAs(UnmanagedType.LPStr)] string? pw);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int CountD(nint h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint LoadPageD(nint doc, int i);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate double SizeD(nint page);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void CloseD(nint h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint BitmapExD(int w, int h, int format, nint scan0, int stride);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void FillD(nint bmp, int left, int top, int w, int h, uint color);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void RenderD(nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);

    private static LoadMemD? loadMem;
    private static CountD? pageCount;
    private static LoadPageD? loadPage;
    private static SizeD? pageW, pageH;
    private static CloseD? closePage, closeDoc, destroyBmp;
    private static BitmapExD? createBmp;
    private static FillD? fill;
    private static RenderD? render;

    private static void Init(byte[] bytes)
    {
        // loadMem is assigned last below, so a non-null value means every other delegate is
        // already set.
        if (loadMem != null) return;

        // inizializza la libreria tramite PDFtoImage (così sappiamo dove l'ha messa)
        PDFtoImage.Conversion.GetPageCount(bytes); // forza il caricamento della pdfium nativa

        string? loaded = null;
        // Uses the copy PDFtoImage loaded; NativeLibrary.Load on that path yields the handle
        // needed by GetExport.
        foreach (System.Diagnostics.ProcessModule m in System.Diagnostics.Process.GetCurrentProcess().Modules)
            if (m.ModuleName.Equals("pdfium.dll", StringComparison.OrdinalIgnoreCase)) { loaded = m.FileName; break; }
        if (loaded == null) throw new InvalidOperationException("Libreria PDF non trovata.");

        nint lib = NativeLibrary.Load(loaded);
        T D<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));

        pageCount  = D<CountD>("FPDF_GetPageCount");
        loadPage   = D<LoadPageD>("FPDF_LoadPage");
        pageW      = D<SizeD>("FPDF_GetPageWidth");
        pageH      = D<SizeD>("FPDF_GetPageHeight");
        closePage  = D<CloseD>("FPDF_ClosePage");
        closeDoc   = D<CloseD>("FPDF_CloseDocument");
        destroyBmp = D<CloseD>("FPDFBitmap_Destroy");
        createBmp  = D<BitmapExD>("FPDFBitmap_CreateEx");
        fill       = D<FillD>("FPDFBitmap_FillRect");
        render     = D<RenderD>("FPDF_RenderPageBitmap");
        loadMem    = D<LoadMemD>("FPDF_LoadMemDocument");
    }

    // documento aperto persistente: si apre una sola volta per documento
    private static nint openDoc;
    /// <summary>
    /// Keeps openBytes pinned while openDoc is open, because PDFium reads the document from that
    /// memory in place until the document is closed.
    /// </summary>
    private static System.Runtime.InteropServices.GCHandle openPin;
    /// <summary>
    /// Compared by reference, not by content: a new array holding the same bytes makes Open reload
    /// the document.
    /// </summary>
    private static byte[]? openBytes;
    private static int openPages;

    private static void CloseOpen()
    {
        // Errors from closing are ignored so that the pin is still released and the cached state
        // cleared.
        if (openDoc != 0) { try { closeDoc!(openDoc); } catch { } openDoc = 0; }
        if (openPin.IsAllocated) openPin.Free();
        openBytes = null;
        openPages = 0;
    }

    private static void Open(byte[] bytes)
    {
        Init(bytes); // sotto pdfiumLock (lo garantiscono i chiamanti pubblici)
        if (ReferenceEquals(openBytes, bytes) && openDoc != 0) return;
        CloseOpen();

        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        nint doc = loadMem!(pin.AddrOfPinnedObject(), bytes.Length, null);
        // On failure the new pin is freed and the cache stays empty, so the next call tries to
        // load again.
        if (doc == 0) { pin.Free(); throw new InvalidOperationException("PDF non leggibile (forse protetto da password)."); }
        openBytes = bytes; openDoc = doc; openPin = pin; openPages = pageCount!(doc);
    }

    public static int PageCount(byte[] bytes)
    {
        lock (PreviewService.pdfiumLock)
        {
            Open(bytes);
            return openPages;
        }
    }

    /// <summary>Renderizza una pagina (0-based) in BitmapSource alla larghezza indicata.</summary>
    public static BitmapSource Page(byte[] bytes, int page, int maxWidth, out int pages, CancellationToken ct = default)
    {
        lock (PreviewService.pdfiumLock)
        {
            ct.ThrowIfCancellationRequested();
            Open(bytes);
            pages = openPages;
            if (page < 0 || page >= openPages) throw new ArgumentOutOfRangeException(nameof(page));

            nint p = loadPage!(openDoc, page);
            if (p == 0) throw new InvalidOperationException("Pagina non leggibile.");
            try
            {
                double pw = pageW!(p), ph = pageH!(p);
                if (pw <= 0 || ph <= 0) throw new InvalidOperationException("Pagina vuota.");

                // The target width is the page at 300 dpi (PDF points are 1/72 inch), capped at
                // maxWidth and raised to at least 16. An A4 page of 595 x 842 points gives 2479;
                // at maxWidth 1700 this is capped to 1700, and the height becomes round(1700 * 842
                // / 595) = 2406.
                int bw = (int)Math.Max(16, Math.Min(maxWidth, Math.Round(pw * 300.0 / 72.0)));
                int bh = (int)Math.Round(bw * ph / pw);
                // Tall pages are limited to 5000 rows, with the width scaled to keep the aspect
                // ratio. For example, 595 x 3000 points at width 1700 would need 8571 rows, so the
                // result is 992 x 5000.
                if (bh > 5000) { bh = 5000; bw = (int)Math.Round(bh * pw / ph); }

                var buf = new byte[bw * bh * 4];
                var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
                try
                {
                    // FPDFBitmap_BGRx
                    nint bmp = createBmp!(bw, bh, 3, pin.AddrOfPinnedObject(), bw * 4);
                    if (bmp == 0) throw new InvalidOperationException("Memoria insufficiente per la pagina.");
                    try
                    {
                        // BGRx has no alpha, so this white fill gives the background. Without it,
                        // areas the page leaves unpainted would stay black from the zeroed buffer.
                        fill!(bmp, 0, 0, bw, bh, 0xFFFFFFFF);                 // bianco
                        render!(bmp, p, 0, 0, bw, bh, 0, 0x01 /*ANNOT*/);     // rotate 0
                    }
                    finally { destroyBmp!(bmp); }
                }
                finally { pin.Free(); }

                // The PDFium bitmap, which writes into buf, is destroyed before buf is unpinned.
                // Only then is the array wrapped as Bgr32, whose unused fourth byte matches BGRx
                // and the same bw * 4 stride.
                var img = BitmapSource.Create(bw, bh, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr32, null, buf, bw * 4);
                // Freezing lets the returned image be used from threads other than the one that
                // rendered it.
                img.Freeze();
                return img;
            }
            finally { closePage!(p); }
        }
    }
}
