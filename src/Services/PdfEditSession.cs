/*
 * Edits one page of an in-memory PDF through PDFium's native API. The page's objects are exposed
 * as PdfObj entries that can be moved, scaled, deleted, restyled, reordered, copied and pasted,
 * and the whole document can then be written back to a file. Init binds the native exports once
 * per process from the pdfium.dll already loaded by PDFtoImage. Open clones the caller's bytes,
 * pins them, loads the document and page, and Scan builds the object list. Each public mutating
 * operation takes PreviewService.pdfiumLock, snapshots the document with PushUndo, calls PDFium,
 * and then calls Touched to regenerate the page content and mark the session dirty.
 */
namespace NiceExplorer.Services;

using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

/// <summary>
/// Modifica diretta delle pagine PDF tramite PDFium: le pagine sono
/// "pagine con oggetti" del documento, quindi un testo o un'immagine
/// possono essere spostati/ridimensionati/cancellati e poi salvati nel PDF.
/// </summary>
public sealed class PdfEditSession : IDisposable
{
    // ===== binding nativi =====
    delegate nint LoadMemD(nint data, int size, [MarshalAs(UnmanagedType.LPStr)] string? pw);
    /// <summary>
    /// There is one delegate type per native signature, and an export shares a type whenever its
    /// signature matches. For example, CountD is bound to the page count, object count and path
    /// segment count exports.
    /// </summary>
    delegate int CountD(nint h);
    delegate nint LoadPageD(nint doc, int i);
    delegate double SizeD(nint page);
    delegate void CloseD(nint h);
    delegate nint BitmapExD(int w, int h, int format, nint scan0, int stride);
    delegate void FillD(nint bmp, int left, int top, int w, int h, uint color);
    delegate void RenderD(nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);
    delegate nint GetObjD(nint page, int i);
    delegate int TypeD(nint obj);
    /// <summary>
    /// Bounds come back as left, bottom, right and top in PDF points, with y growing upward from
    /// the bottom of the page.
    /// </summary>
    delegate int BoundsD(nint obj, out float l, out float b, out float r, out float t);
    delegate int RemoveD(nint page, nint obj);
    delegate void TransformD(nint obj, double a, double b, double c, double d, double e, double f);
    delegate int GenD(nint page);
    delegate nint NewImgD(nint doc);
    /// <summary>
    /// Takes a native array of page handles plus its length, followed by the image object and the
    /// source bitmap.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int SetBmpD(nint pages, int count, nint obj, nint bmp);
    delegate int SetMatD(nint obj, double a, double b, double c, double d, double e, double f);
    delegate void InsertD(nint page, nint obj);
    delegate nint StdFontD(nint doc, [MarshalAs(UnmanagedType.LPStr)] string font);
    delegate nint LoadFontD(nint doc, nint data, uint size, int type, int cid);
    delegate nint NewTextD(nint doc, nint font, float size);
    delegate int SetTextD(nint obj, nint text);
    delegate int SetColorD(nint obj, uint r, uint g, uint b, uint a);
    delegate int GetColorD(nint obj, out uint r, out uint g, out uint b, out uint a);
    delegate int FontSizeD(nint obj, out float size);
    delegate nint TextPageD(nint page);
    /// <summary>
    /// When called with a zero buffer and zero length, returns the number of bytes needed for the
    /// UTF-16 text, including its terminator.
    /// </summary>
    delegate uint ObjTextD(nint obj, nint textPage, nint buf, uint len);
    delegate int GetMatD(nint obj, out FsMatrix m);
    delegate nint NewRectD(float x, float y, float w, float h);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int SetDrawD(nint path, int fillMode, int stroke);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int GetDrawD(nint path, out int fillMode, out int stroke);
    delegate int SetWidthD(nint obj, float w);
    delegate int GetWidthD(nint obj, out float w);
    delegate int CountD2(nint path);
    delegate nint GetSegD(nint path, int i);
    delegate int SegTypeD(nint seg);
    delegate int SegPointD(nint seg, out float x, out float y);
    delegate int SegCloseD(nint seg);
    delegate nint NewPathD(float x, float y);
    delegate int MoveLineD(nint path, float x, float y);
    delegate int BezierD(nint path, float x1, float y1, float x2, float y2, float x3, float y3);
    delegate int PathCloseD(nint path);
    /// <summary>
    /// Write callback that PDFium invokes once per output block while saving; self is the address
    /// of the file-write struct passed to SaveAsCopy.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate int WriteBlockD(nint self, nint data, uint size);
    delegate nint RenderedBmpD(nint doc, nint page, nint imgObj);
    delegate nint BmpBufD(nint bmp);
    delegate int BmpIntD(nint bmp);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate int InsAtD(nint page, nint obj, nuint index);
    /// <summary>
    /// Mirrors PDFium's FS_MATRIX. A point maps as x' = a·x + c·y + e and y' = b·x + d·y + f, which
    /// is the formula Capture applies to path points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct FsMatrix { public float a, b, c, d, e, f; }
    delegate int SaveD(nint doc, nint fileWrite, uint flags);

    /// <summary>
    /// These static bindings are shared by every session and are filled once by Init.
    /// </summary>
    static LoadMemD loadMem; static CountD pageCount; static LoadPageD loadPage;
    static SizeD pageW, pageH; static CloseD closePage, closeDoc, destroyBmp, destroyObj, closeText, closeFont;
    static BitmapExD createBmp; static FillD fill; static RenderD render;
    static GetObjD getObj; static CountD countObjs; static TypeD objType;
    static BoundsD getBounds; static RemoveD removeObj; static TransformD transform;
    static GenD generate; static NewImgD newImg; static SetBmpD setBmp; static SetMatD setMat;
    static InsertD insertObj;
    static StdFontD stdFont; static LoadFontD loadFont; static NewTextD newText; static SetTextD setText;
    static SetColorD setColor; static GetColorD getColor; static FontSizeD fontSize;
    static TextPageD textPage; static ObjTextD objText; static SaveD saveCopy;
    static GetMatD getMat; static NewRectD newRect; static SetDrawD setDraw; static GetDrawD getDraw;
    static SetColorD setStroke; static GetColorD getStroke; static SetWidthD setWidth; static GetWidthD getWidth;
    static CountD segCount; static GetSegD getSeg; static SegTypeD segType; static SegPointD segPoint;
    static SegCloseD segClose; static NewPathD newPath; static MoveLineD moveTo, lineTo;
    static BezierD bezierTo; static PathCloseD pathClose;
    static RenderedBmpD renderedBmp; static BmpBufD bmpBuf; static BmpIntD bmpStride, bmpW, bmpH;
    static InsAtD insertAt;

    /// <summary>
    /// Runs only under pdfiumLock, from Open. It forces PDFtoImage to load pdfium.dll by asking it
    /// for a page count, then finds that module among the process's loaded modules. Exports are
    /// resolved from that same file path.
    /// </summary>
    static void Init(byte[] bytes)
    {
        // loadMem is bound last. A non-null value therefore means every other delegate is already
        // set, and if an export lookup throws partway through, the next call retries the whole
        // binding.
        if (loadMem != null) return;
        // assicura la libreria nativa pdfium.dll caricata
        PDFtoImage.Conversion.GetPageCount(bytes);
        string? path = null;
        foreach (System.Diagnostics.ProcessModule m in System.Diagnostics.Process.GetCurrentProcess().Modules)
            if (m.ModuleName.Equals("pdfium.dll", StringComparison.OrdinalIgnoreCase)) { path = m.FileName; break; }
        // Without the module there is nothing to bind against, so opening fails instead of falling
        // back.
        if (path == null) throw new InvalidOperationException("Libreria PDF non trovata.");
        nint lib = NativeLibrary.Load(path);
        // GetExport throws when a name is missing, so a missing export aborts Init before loadMem
        // is set.
        T Bind<T>(string n) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, n));
        pageCount = Bind<CountD>("FPDF_GetPageCount"); loadPage = Bind<LoadPageD>("FPDF_LoadPage");
        pageW = Bind<SizeD>("FPDF_GetPageWidth"); pageH = Bind<SizeD>("FPDF_GetPageHeight");
        closePage = Bind<CloseD>("FPDF_ClosePage"); closeDoc = Bind<CloseD>("FPDF_CloseDocument");
        destroyBmp = Bind<CloseD>("FPDFBitmap_Destroy"); createBmp = Bind<BitmapExD>("FPDFBitmap_CreateEx");
        fill = Bind<FillD>("FPDFBitmap_FillRect"); render = Bind<RenderD>("FPDF_RenderPageBitmap");
        getObj = Bind<GetObjD>("FPDFPage_GetObject"); countObjs = Bind<CountD>("FPDFPage_CountObjects");
        objType = Bind<TypeD>("FPDFPageObj_GetType"); getBounds = Bind<BoundsD>("FPDFPageObj_GetBounds");
        removeObj = Bind<RemoveD>("FPDFPage_RemoveObject"); destroyObj = Bind<CloseD>("FPDFPageObj_Destroy");
        transform = Bind<TransformD>("FPDFPageObj_Transform");
        generate = Bind<GenD>("FPDFPage_GenerateContent");
        newImg = Bind<NewImgD>("FPDFPageObj_NewImageObj"); setBmp = Bind<SetBmpD>("FPDFImageObj_SetBitmap");
        setMat = Bind<SetMatD>("FPDFImageObj_SetMatrix"); insertObj = Bind<InsertD>("FPDFPage_InsertObject");
        stdFont = Bind<StdFontD>("FPDFText_LoadStandardFont"); loadFont = Bind<LoadFontD>("FPDFText_LoadFont");
        newText = Bind<NewTextD>("FPDFPageObj_CreateTextObj"); setText = Bind<SetTextD>("FPDFText_SetText");
        setColor = Bind<SetColorD>("FPDFPageObj_SetFillColor"); getColor = Bind<GetColorD>("FPDFPageObj_GetFillColor");
        fontSize = Bind<FontSizeD>("FPDFTextObj_GetFontSize"); textPage = Bind<TextPageD>("FPDFText_LoadPage");
        closeText = Bind<CloseD>("FPDFText_ClosePage"); objText = Bind<ObjTextD>("FPDFTextObj_GetText");
        closeFont = Bind<CloseD>("FPDFFont_Close"); saveCopy = Bind<SaveD>("FPDF_SaveAsCopy");
        getMat = Bind<GetMatD>("FPDFPageObj_GetMatrix"); newRect = Bind<NewRectD>("FPDFPageObj_CreateNewRect");
        setDraw = Bind<SetDrawD>("FPDFPath_SetDrawMode"); getDraw = Bind<GetDrawD>("FPDFPath_GetDrawMode");
        setStroke = Bind<SetColorD>("FPDFPageObj_SetStrokeColor"); getStroke = Bind<GetColorD>("FPDFPageObj_GetStrokeColor");
        setWidth = Bind<SetWidthD>("FPDFPageObj_SetStrokeWidth"); getWidth = Bind<GetWidthD>("FPDFPageObj_GetStrokeWidth");
        segCount = Bind<CountD>("FPDFPath_CountSegments"); getSeg = Bind<GetSegD>("FPDFPath_GetPathSegment");
        segType = Bind<SegTypeD>("FPDFPathSegment_GetType"); segPoint = Bind<SegPointD>("FPDFPathSegment_GetPoint");
        segClose = Bind<SegCloseD>("FPDFPathSegment_GetClose");
        newPath = Bind<NewPathD>("FPDFPageObj_CreateNewPath"); moveTo = Bind<MoveLineD>("FPDFPath_MoveTo");
        lineTo = Bind<MoveLineD>("FPDFPath_LineTo"); bezierTo = Bind<BezierD>("FPDFPath_BezierTo");
        pathClose = Bind<PathCloseD>("FPDFPath_Close");
        renderedBmp = Bind<RenderedBmpD>("FPDFImageObj_GetRenderedBitmap");
        bmpBuf = Bind<BmpBufD>("FPDFBitmap_GetBuffer"); bmpStride = Bind<BmpIntD>("FPDFBitmap_GetStride");
        bmpW = Bind<BmpIntD>("FPDFBitmap_GetWidth"); bmpH = Bind<BmpIntD>("FPDFBitmap_GetHeight");
        insertAt = Bind<InsAtD>("FPDFPage_InsertObjectAtIndex");
        loadMem = Bind<LoadMemD>("FPDF_LoadMemDocument");
    }

    /// <summary>
    /// Page size in PDF points. Render uses it for the bitmap's aspect ratio, and CaptureFlattened
    /// uses it to flip y into bitmap rows.
    /// </summary>
    public double PageW { get; private set; }
    public double PageH { get; private set; }
    /// <summary>
    /// Set by Touched and Undo; cleared only after SaveTo has replaced the file.
    /// </summary>
    public bool Dirty { get; private set; }
    public bool CanUndo => undo.Count > 0;
    /// <summary>
    /// Font file buffers stay pinned here for as long as the document is open; CloseDoc frees them.
    /// </summary>
    readonly List<GCHandle> keep = [];
    /// <summary>
    /// Loaded font handles, keyed by font file path (case-insensitive) or by "Helvetica" when no
    /// file is given; CloseDoc closes them.
    /// </summary>
    readonly Dictionary<string, nint> fonts = new(StringComparer.OrdinalIgnoreCase);
    readonly List<byte[]> undo = []; // snapshot PDF precedenti alle modifiche

    /// <summary>
    /// Rebuilt by Scan. The individual operations keep it in step by adding, removing or replacing
    /// entries.
    /// </summary>
    public List<PdfObj> Objects { get; } = [];
    nint doc, page;
    byte[] data;          // bytes vivi (modificati dalle operazioni)
    GCHandle pin;         // pin del buffer corrente
    /// <summary>
    /// Fixed for the session; OpenDoc reuses it after Undo, and CaptureFlattened reuses it for its
    /// temporary session.
    /// </summary>
    readonly int pageIndex;

    PdfEditSession(byte[] bytes, int pageIndex)
    {
        data = (byte[])bytes.Clone(); // l'editor non tocca mai i bytes dell'anteprima
        this.pageIndex = pageIndex;
    }

    /// <summary>
    /// Init and document loading run under the shared PDFium lock, the same lock every other native
    /// call in this class takes.
    /// </summary>
    public static PdfEditSession Open(byte[] bytes, int pageIndex)
    {
        lock (PreviewService.pdfiumLock)
        {
            Init(bytes);
            var s = new PdfEditSession(bytes, pageIndex);
            s.OpenDoc();
            return s;
        }
    }

    void OpenDoc()
    {
        // The buffer stays pinned while the document is open, because PDFium reads a memory
        // document from the given buffer until it is closed.
        pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        doc = loadMem(pin.AddrOfPinnedObject(), data.Length, null);
        // A zero handle means loading failed; the pin is released before throwing so the buffer is
        // not left pinned.
        if (doc == 0) { pin.Free(); throw new InvalidOperationException("PDF non leggibile (forse protetto da password)."); }
        int n = pageCount(doc);
        // Example: with 3 pages, only indices 0, 1 and 2 pass this check.
        if (pageIndex < 0 || pageIndex >= n) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        page = loadPage(doc, pageIndex);
        if (page == 0) throw new InvalidOperationException("Pagina non leggibile.");
        PageW = pageW(page); PageH = pageH(page);
        Scan();
    }

    /// <summary>
    /// Closes fonts, then the page, then the document, and only after that unpins the document
    /// buffer and the font buffers. Each native close sits in its own try, so one failure does not
    /// skip the rest. Objects is cleared, which means earlier PdfObj handles no longer refer to
    /// anything live.
    /// </summary>
    void CloseDoc()
    {
        foreach (nint f in fonts.Values) { try { closeFont(f); } catch { } }
        fonts.Clear();
        if (page != 0) { try { closePage(page); } catch { } page = 0; }
        if (doc != 0) { try { closeDoc(doc); } catch { } doc = 0; }
        if (pin.IsAllocated) pin.Free();
        foreach (GCHandle g in keep) if (g.IsAllocated) g.Free();
        keep.Clear();
        Objects.Clear();
    }

    public void Dispose()
    {
        // Handles are zeroed and pins checked, so a second Dispose finds nothing left to release.
        lock (PreviewService.pdfiumLock) CloseDoc();
    }

    /// <summary>
    /// Rebuilds Objects in PDFium's page order, which is also paint order. Objects with no readable
    /// bounds are left out. The text page needed to read text is loaded only when the first kind-1
    /// object turns up, and it is closed in finally.
    /// </summary>
    void Scan()
    {
        Objects.Clear();
        int n = countObjs(page);
        nint tp = 0;
        try
        {
            for (int i = 0; i < n; i++)
            {
                nint h = getObj(page, i);
                if (h == 0) continue;
                var o = new PdfObj { Handle = h, Kind = objType(h) };
                if (getBounds(h, out float l, out float b, out float r, out float t) != 0)
                {
                    o.L = l; o.B = b; o.R = r; o.T = t;
                    // Kind 1 is read as text and kind 2 as a path; any other kind keeps only its
                    // bounds.
                    if (o.Kind == 1) { if (tp == 0) tp = textPage(page); FillTextInfo(o, tp); }
                    else if (o.Kind == 2) FillPathInfo(o);
                    Objects.Add(o);
                }
            }
        }
        finally { if (tp != 0) closeText(tp); }
    }

    /// <summary>
    /// Reads the draw mode first. The fill colour is read only when the fill mode is nonzero, and
    /// the stroke colour and width only when stroking is on. Colours are packed as 0xRRGGBB with
    /// alpha dropped; for example, r=255, g=128, b=0 gives 0xFF8000. Exceptions are swallowed, so
    /// Scan still adds the object with whatever was read.
    /// </summary>
    void FillPathInfo(PdfObj o)
    {
        try
        {
            if (getDraw(o.Handle, out int fill, out int str) == 0) return;
            if (fill != 0 && getColor(o.Handle, out uint fr, out uint fg, out uint fb, out uint fa) != 0)
                o.Fill = (fr << 16) | (fg << 8) | fb;
            if (str != 0)
            {
                if (getStroke(o.Handle, out uint sr, out uint sg, out uint sb, out uint sa) != 0)
                    o.Stroke = (sr << 16) | (sg << 8) | sb;
                if (getWidth(o.Handle, out float w) != 0) o.StrokeWidth = w;
            }
        }
        catch { }
    }

    /// <summary>
    /// Font size and fill colour are packed the same way as path colours. The text itself is
    /// fetched with a size-query call followed by a second call into an unmanaged buffer of that
    /// size.
    /// </summary>
    void FillTextInfo(PdfObj o, nint tp)
    {
        try
        {
            if (fontSize(o.Handle, out float sz) != 0) o.FontSize = sz;
            if (getColor(o.Handle, out uint r, out uint g, out uint b, out _) != 0)
                o.Color = (r << 16) | (g << 8) | b;
            if (tp != 0)
            {
                uint n = objText(o.Handle, tp, 0, 0);
                // The byte count includes the 2-byte UTF-16 terminator, so n > 2 means there is at
                // least one character. For example, "Hi" reports 6 bytes.
                if (n > 2)
                {
                    nint buf = Marshal.AllocHGlobal((int)n);
                    try { objText(o.Handle, tp, buf, n); o.Text = Marshal.PtrToStringUni(buf); }
                    finally { Marshal.FreeHGlobal(buf); }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// If PDFium cannot report bounds, the previously cached values are kept.
    /// </summary>
    void RefreshBounds(PdfObj o)
    {
        if (getBounds(o.Handle, out float l, out float b, out float r, out float t) != 0)
        { o.L = l; o.B = b; o.R = r; o.T = t; }
    }

    // ===== salvataggio / annulla operazioni nel documento vivo =====

    void Touched()
    {
        // Writes the page's in-memory object changes into its content stream, so a following
        // SaveBytes includes them.
        generate(page);
        Dirty = true;
    }

    /// <summary>Salva lo stato corrente in memoria per l'annullamento.</summary>
    void PushUndo()
    {
        // Saves the whole document as it was before the coming change. If saving fails or throws,
        // no snapshot is added and the edit still goes ahead.
        try
        {
            generate(page);
            byte[]? bytes = SaveBytes();
            // Keeps at most 15 snapshots. The oldest is dropped first, so the sixteenth push
            // discards the first.
            if (bytes != null) { undo.Add(bytes); if (undo.Count > 15) undo.RemoveAt(0); }
        }
        catch { }
    }

    /// <summary>Torna all'ultimo stato salvato in memoria (ricarica il documento).</summary>
    public bool Undo()
    {
        // Pops the newest snapshot, closes the live document and reopens from those bytes, which
        // become the new pinned buffer. Scan rebuilds Objects, so callers must drop PdfObj
        // references taken before the undo. Dirty stays true even when this returns to the last
        // saved state.
        lock (PreviewService.pdfiumLock)
        {
            if (undo.Count == 0) return false;
            byte[] bytes = undo[^1];
            undo.RemoveAt(undo.Count - 1);
            CloseDoc();
            data = bytes;
            OpenDoc();
            Dirty = true;
            return true;
        }
    }

    /// <summary>Pagina renderizzata per coincidere al pixel con le coordinate dei contorni (stessa metrica della preview).</summary>
    public BitmapSource Render(int widthPx) => Render(widthPx, widthPx);

    /// <summary>Rispetta il formato (orientamento/proporzioni) della pagina.</summary>
    public BitmapSource Render(int layoutPx, int renderPx)
    {
        lock (PreviewService.pdfiumLock)
        {
            // Width is at least 16 px, and height follows the page's aspect ratio. Example: a
            // 595×842 pt page at 800 px gives h = round(800·842/595) = 1132.
            int w = Math.Max(16, renderPx), h = (int)Math.Round(w * PageH / PageW);
            byte[] buf = new byte[w * h * 4];
            GCHandle g = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                // PDFium draws straight into the pinned managed array. Format 3 is paired with the
                // Bgr32 layout used when creating the BitmapSource below, at 4 bytes per pixel.
                nint bmp = createBmp(w, h, 3, g.AddrOfPinnedObject(), w * 4);
                if (bmp == 0) throw new InvalidOperationException("Memoria insufficiente per la pagina.");
                try
                {
                    // The bitmap is filled opaque white first, so areas the page does not paint
                    // come out white.
                    fill(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    render(bmp, page, 0, 0, w, h, 0, 1);
                }
                finally { destroyBmp(bmp); }
            }
            finally { g.Free(); }
            // risoluzione dichiarata: l'immagine copre l'intero foglio
            double dpiH = 96.0 * w / Math.Max(16, layoutPx);
            // Declared DPI makes WPF size the image to layoutPx. Example: layoutPx 800 and
            // renderPx 1600 give 96·1600/800 = 192 DPI, so 1600 pixels occupy 800
            // device-independent units.
            var src = BitmapSource.Create(w, h, dpiH, dpiH, System.Windows.Media.PixelFormats.Bgr32, null, buf, w * 4);
            // Frozen so the bitmap can be used from a thread other than the one that made it.
            src.Freeze();
            return src;
        }
    }

    // ===== operazioni =====

    public void Move(PdfObj o, double dx, double dy)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // PDFium composes this translation onto the object's existing matrix; dx and dy are in
            // PDF points, with positive dy moving upward.
            transform(o.Handle, 1, 0, 0, 1, dx, dy);
            RefreshBounds(o);
            Touched();
        }
    }

    /// <summary>Scala attorno a (ax,ay) in coordinate PDF.</summary>
    public void Scale(PdfObj o, double sx, double sy, double ax, double ay)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // Scales about the anchor: x' = sx·x + ax·(1−sx). Example: with sx = 2 and ax = 100, x
            // = 100 stays at 100 and x = 150 moves to 200.
            transform(o.Handle, sx, 0, 0, sy, ax * (1 - sx), ay * (1 - sy));
            RefreshBounds(o);
            // Keeps the cached font size in step with the vertical factor; Abs keeps it positive
            // when sy flips the object.
            if (o.Kind == 1) o.FontSize *= Math.Abs(sy);
            Touched();
        }
    }

    public void Delete(PdfObj o)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // The handle is destroyed only after the page has released it. The entry leaves
            // Objects either way.
            if (removeObj(page, o.Handle) != 0) destroyObj(o.Handle);
            Objects.Remove(o);
            Touched();
        }
    }

    public PdfObj AddImage(BitmapSource src, double x, double y, double w, double h)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // Converting to Bgra32 gives byte order that matches PDFium bitmap format 4, used
            // below.
            var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(src,
                System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int iw = conv.PixelWidth, ih = conv.PixelHeight, stride = iw * 4;
            byte[] px = new byte[stride * ih];
            conv.CopyPixels(px, stride, 0);
            GCHandle g = GCHandle.Alloc(px, GCHandleType.Pinned);
            nint bmp = 0, array = 0;
            try
            {
                // The native bitmap wraps the pinned pixel array and does not own it; the finally
                // block destroys it and then unpins the array.
                bmp = createBmp(iw, ih, 4, g.AddrOfPinnedObject(), stride);
                if (bmp == 0) throw new InvalidOperationException("Immagine non utilizzabile.");
                nint img = newImg(doc);
                if (img == 0) throw new InvalidOperationException("Impossibile creare l'immagine.");
                // SetBitmap takes an array of pages, so a one-element native array holding this
                // page is built for it.
                array = Marshal.AllocHGlobal(nint.Size);
                Marshal.WriteIntPtr(array, page);
                if (setBmp(array, 1, img, bmp) == 0)
                { destroyObj(img); throw new InvalidOperationException("Impossibile inserire l'immagine."); }
                // The matrix stretches the image's unit square to w×h and puts its bottom-left
                // corner at (x, y) in page points.
                setMat(img, w, 0, 0, h, x, y);
                insertObj(page, img);
                Touched();
                // Kind 3 matches the image kind that Capture and Paste handle.
                var o = new PdfObj { Handle = img, Kind = 3 };
                RefreshBounds(o);
                Objects.Add(o);
                return o;
            }
            finally
            {
                if (bmp != 0) destroyBmp(bmp);
                if (array != 0) Marshal.FreeHGlobal(array);
                g.Free();
            }
        }
    }

    /// <summary>
    /// Returns a cached handle when possible. A null fontFile maps to the key "Helvetica". A
    /// missing or unloadable file falls back to standard Helvetica, and that handle is cached under
    /// the file's key.
    /// </summary>
    nint FontFor(string? fontFile)
    {
        string key = fontFile ?? "Helvetica";
        if (fonts.TryGetValue(key, out nint f)) return f;
        nint font = 0;
        if (fontFile != null && File.Exists(fontFile))
        {
            byte[] fd = File.ReadAllBytes(fontFile);
            var gc = GCHandle.Alloc(fd, GCHandleType.Pinned);
            keep.Add(gc); // il documento tiene il font caricato finché il documento resta aperto
            font = loadFont(doc, gc.AddrOfPinnedObject(), (uint)fd.Length, 2 /* TrueType */, 1);
        }
        // Reached both when no file was given and when loading the file failed.
        if (font == 0) font = stdFont(doc, "Helvetica");
        if (font == 0) throw new InvalidOperationException("Carattere non utilizzabile.");
        fonts[key] = font;
        return font;
    }

    static string WideBuf(string s) => s + "\0"; // stringa UTF-16 terminata da nul

    /// <summary>
    /// Creates a text object that has not yet been placed on the page. The unmanaged UTF-16 copy of
    /// the text is freed as soon as it has been set.
    /// </summary>
    nint MakeText(string text, string? fontFile, double size, uint rgb)
    {
        nint font = FontFor(fontFile);
        nint t = newText(doc, font, (float)size);
        if (t == 0) throw new InvalidOperationException("Impossibile creare il testo.");
        nint tb = Marshal.StringToHGlobalUni(WideBuf(text));
        try { setText(t, tb); } finally { Marshal.FreeHGlobal(tb); }
        // >> binds tighter than &, so each channel is (rgb >> shift) & 255. Example: 0x336699
        // gives 0x33, 0x66 and 0x99.
        setColor(t, rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255, 255);
        return t;
    }

    /// <summary>Inserisce un testo: (x,topY) = angolo in alto a sinistra, in coordinate pagina.</summary>
    public PdfObj AddText(string text, string? fontFile, double size, uint rgb, double x, double topY)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // Empty text becomes a single space so the object still gets bounds. The PdfObj keeps
            // the empty string as its Text.
            nint t = MakeText(text.Length == 0 ? " " : text, fontFile, size, rgb);
            var o = new PdfObj { Handle = t, Kind = 1, Text = text, FontSize = size, Color = rgb, FontFile = fontFile };
            // Bounds are read while the object still sits at the origin. The translation then
            // moves its left edge to x and its top edge to topY. Example: L = 0, T = 9, x = 50 and
            // topY = 700 give a shift of (50, 691).
            RefreshBounds(o);
            transform(t, 1, 0, 0, 1, x - o.L, topY - o.T); // il bbox include la discesa sotto il topY
            insertObj(page, t);
            // Bounds are read again because they have changed after placement.
            RefreshBounds(o);
            Touched();
            Objects.Add(o);
            return o;
        }
    }

    /// <summary>Sostituisce il testo in atto (stessa posizione), rimuovendo il vecchio oggetto.</summary>
    public PdfObj ReplaceText(PdfObj old, string text, string? fontFile, double size, uint rgb)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // The old position is captured before any native change, so the new text lands with
            // the same left and top edges.
            double left = old.L, top = old.T;
            int idx = Objects.IndexOf(old);
            nint t = MakeText(text.Length == 0 ? " " : text, fontFile, size, rgb);
            var o = new PdfObj { Handle = t, Kind = 1, Text = text, FontSize = size, Color = rgb, FontFile = fontFile };
            RefreshBounds(o);
            transform(t, 1, 0, 0, 1, left - o.L, top - o.T);
            // The new object is inserted before the old one is removed. It is appended to the
            // page's object list, so it paints above the others even though it keeps the old
            // entry's slot in Objects.
            insertObj(page, t);
            if (removeObj(page, old.Handle) != 0) destroyObj(old.Handle);
            RefreshBounds(o);
            Touched();
            // Falls back to appending when the old entry was not in Objects.
            if (idx >= 0) Objects[idx] = o; else Objects.Add(o);
            return o;
        }
    }

    /// <summary>
    /// Linear search through the page's current order; returns -1 when the handle is no longer on
    /// the page.
    /// </summary>
    int IndexInPage(nint handle)
    {
        int n = countObjs(page);
        for (int i = 0; i < n; i++) if (getObj(page, i) == handle) return i;
        return -1;
    }

    // mode: 0 fondo, 1 back, 2 forward, 3 fronte
    bool ReorderCore(PdfObj o, int mode)
    {
        // Works out the target index and clamps it to the page. Example with n = 5 and cur = 2:
        // mode 1 gives 1, and mode 3 gives 4. At cur = 4, mode 2 gives 5, which clamps to 4 and
        // equals cur, so nothing changes.
        int n = countObjs(page), cur = IndexInPage(o.Handle);
        if (cur < 0) return false;
        int target = mode == 0 ? 0 : mode == 1 ? cur - 1 : mode == 2 ? cur + 1 : n - 1;
        target = Math.Clamp(target, 0, n - 1);
        if (target == cur) return false;
        // Removing first makes target an index into the list without this object. If inserting at
        // that index fails, the object is appended so it is not left off the page.
        if (removeObj(page, o.Handle) == 0) return false;
        if (insertAt(page, o.Handle, (nuint)target) == 0) insertObj(page, o.Handle);
        return true;
    }

    /// <summary>
    /// Single-object wrapper; returns null when the object is not found on the page.
    /// </summary>
    public PdfObj? Reorder(PdfObj o, int mode) => ReorderMany(new[] { o }, mode).FirstOrDefault();

    /// <summary>Porta in fronte/fondo un gruppo preservando il loro ordine relativo.</summary>
    public List<PdfObj> ReorderMany(IEnumerable<PdfObj> list, int mode)
    {
        lock (PreviewService.pdfiumLock)
        {
            // Objects no longer on the page are dropped.
            var ordered = list.Select(o => (o, idx: IndexInPage(o.Handle))).Where(x => x.idx >= 0).ToList();
            // The final order is ascending for modes 1 and 3 and descending for modes 0 and 2.
            // Example for mode 3 with indices 1 and 3 on 5 objects: 1 goes to the top first, then
            // 3, so 3 stays above 1. For mode 2 with 2 and 3, moving 3 first stops them swapping
            // with each other.
            ordered = mode >= 2
                ? ordered.OrderByDescending(x => x.idx).ToList()
                : ordered.OrderBy(x => x.idx).ToList();
            if (mode == 3) ordered = ordered.OrderBy(x => x.idx).ToList();
            else if (mode == 0) ordered = ordered.OrderByDescending(x => x.idx).ToList();

            // Takes one snapshot for the whole group, and only if at least one object will be
            // moved.
            bool snapshotTaken = false;
            foreach (var (o, _) in ordered)
            {
                if (!snapshotTaken) { PushUndo(); snapshotTaken = true; }
                ReorderCore(o, mode);
            }
            Touched();
            // Indices change after reordering, so the list is rescanned. Handles stay stable, so
            // the result holds the fresh PdfObj entries for the same objects.
            var handles = ordered.Select(x => x.o.Handle).ToHashSet();
            Scan();
            return Objects.Where(x => handles.Contains(x.Handle)).ToList();
        }
    }

    /// <summary>Sposta un gruppo di oggetti come uno solo (un solo annulla).</summary>
    public void MoveMany(IEnumerable<PdfObj> list, double dx, double dy)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // All objects share one undo snapshot and the same offset.
            foreach (var o in list) { transform(o.Handle, 1, 0, 0, 1, dx, dy); RefreshBounds(o); }
            Touched();
        }
    }

    /// <summary>Cancella un gruppo di oggetti in un'unica operazione annullabile.</summary>
    public void DeleteMany(IEnumerable<PdfObj> list)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // The list is copied first, so passing Objects itself works while entries are being
            // removed from it.
            foreach (var o in list.ToList())
            {
                if (removeObj(page, o.Handle) != 0) destroyObj(o.Handle);
                Objects.Remove(o);
            }
            Touched();
        }
    }

    public void SetTextColor(PdfObj o, uint rgb)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // Text is painted with the fill colour; alpha is always set fully opaque.
            setColor(o.Handle, rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255, 255);
            o.Color = rgb;
            Touched();
        }
    }

    public PdfObj AddRect(double x, double y, double w, double h, uint? fill, uint? stroke, double strokeWidth)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            // The rectangle's bottom-left corner is at (x, y) in page points; it is styled before
            // being inserted.
            nint obj = newRect((float)x, (float)y, (float)w, (float)h);
            if (obj == 0) throw new InvalidOperationException("Impossibile creare il rettangolo.");
            var o = new PdfObj { Handle = obj, Kind = 2 };
            ApplyPathStyle(o, fill, stroke, strokeWidth);
            insertObj(page, obj);
            RefreshBounds(o);
            Touched();
            Objects.Add(o);
            return o;
        }
    }

    void ApplyPathStyle(PdfObj o, uint? fill, uint? stroke, double width)
    {
        // Fill mode 2 is used when a fill is given and 0 otherwise, which is the nonzero check
        // FillPathInfo reads back. The stroke flag is 1 or 0.
        setDraw(o.Handle, fill != null ? 2 : 0, stroke != null ? 1 : 0);
        if (fill != null) { uint c = fill.Value; setColor(o.Handle, c >> 16 & 255, c >> 8 & 255, c & 255, 255); }
        // The native stroke width never goes below 0.1, while the cached StrokeWidth keeps the
        // value passed in.
        if (stroke != null) { uint c = stroke.Value; setStroke(o.Handle, c >> 16 & 255, c >> 8 & 255, c & 255, 255); setWidth(o.Handle, (float)Math.Max(0.1, width)); }
        o.Fill = fill; o.Stroke = stroke; o.StrokeWidth = stroke != null ? width : 0;
    }

    public void SetPathStyle(PdfObj o, uint? fill, uint? stroke, double width)
    {
        lock (PreviewService.pdfiumLock)
        {
            PushUndo();
            ApplyPathStyle(o, fill, stroke, width);
            Touched();
        }
    }

    // ===== copia / incolla =====

    /// <summary>Cattura un oggetto: vettoriale per testo e forme, immagine per il resto.</summary>
    public PdfClip? Capture(PdfObj o)
    {
        lock (PreviewService.pdfiumLock)
        {
            // The clip copies values out of the document, so it stays usable after undo or after
            // the session closes.
            var c = new PdfClip { Kind = o.Kind, L = o.L, B = o.B, W = o.Width, H = o.Height };
            if (o.Kind == 1)
            {
                c.Text = o.Text ?? "";
                c.FontFile = o.FontFile;
                // When the cached size is 2 or less, the size is estimated from height. Example: a
                // height of 14.4 gives 12.
                c.FontSize = o.FontSize > 2 ? o.FontSize : Math.Max(1, o.Height / 1.2);
                c.Color = o.Color;
                return c;
            }
            if (o.Kind == 3)
            {
                // PDFium hands back the image as it appears on the page. The pixels are copied out
                // before the native bitmap is destroyed.
                nint bm = renderedBmp(doc, page, o.Handle);
                if (bm == 0) return null;
                try
                {
                    // The stride reported by PDFium can be larger than width·4, so the copy and
                    // the BitmapSource both use it.
                    int w = bmpW(bm), h = bmpH(bm), stride = bmpStride(bm);
                    byte[] px = new byte[stride * h];
                    Marshal.Copy(bmpBuf(bm), px, 0, px.Length);
                    var bs = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, stride);
                    bs.Freeze();
                    c.Image = bs;
                    return c;
                }
                finally { destroyBmp(bm); }
            }
            if (o.Kind == 2)
            {
                // Segment points are in the path's own space, and the object matrix maps them to
                // page coordinates.
                if (getMat(o.Handle, out FsMatrix m) == 0) return null;
                int n = segCount(o.Handle);
                if (n <= 0) return null;
                var segs = new List<(int type, double x, double y, bool cl)>();
                for (int i = 0; i < n; i++)
                {
                    nint seg = getSeg(o.Handle, i);
                    // Segments without a readable point are skipped.
                    if (seg == 0 || segPoint(seg, out float lx, out float ly) == 0) continue;
                    // mappatura affine del tratto nella pagina con la stessa matrice del percorso
                    double x = m.a * lx + m.c * ly + m.e, y = m.b * lx + m.d * ly + m.f;
                    // Example: an identity matrix with e = 10 and f = 20 maps the point (5, 5) to
                    // (15, 25).
                    segs.Add((segType(seg), x, y, segClose(seg) != 0));
                }
                c.Segments = segs;
                c.Fill = o.Fill; c.Stroke = o.Stroke; c.StrokeWidth = o.StrokeWidth;
                return c;
            }
            // Kinds other than text, path and image are rendered into a bitmap.
            return CaptureFlattened(o);
        }
    }

    // trasparenze/gruppi/maschere: si renderizza solo quell'oggetto come immagine ambientandolo sul
    // resto (in una sessione temporanea, così da non alterare il documento principale)
    PdfClip? CaptureFlattened(PdfObj o)
    {
        // Called from Capture while the lock is already held; C# locks are re-entrant, so the
        // nested locks here and in Open do not block.
        byte[]? data;
        lock (PreviewService.pdfiumLock)
        {
            generate(page); // applica le modifiche in corso, così lo sfondo è fedele
            data = SaveBytes();
        }
        if (data == null) return null;
        // A second session on a saved copy, disposed at the end, so deleting objects there leaves
        // this document unchanged.
        using var s = Open(data, pageIndex);
        lock (PreviewService.pdfiumLock)
        {
            // Handles differ between documents, so the target is matched by kind and by the
            // smallest sum of bounds differences.
            PdfObj? tgt = s.Objects.Where(x => x.Kind == o.Kind)
                .OrderBy(x => Math.Abs(x.L - o.L) + Math.Abs(x.B - o.B) + Math.Abs(x.R - o.R) + Math.Abs(x.T - o.T))
                .FirstOrDefault();
            if (tgt == null) return null;
            // Every other object is removed, so only the target is drawn.
            foreach (var x in s.Objects.ToList())
                if (x != tgt && removeObj(s.page, x.Handle) != 0) destroyObj(x.Handle);
            generate(s.page);
            // 300/72 pixels per point, which is 300 DPI.
            const double res = 300.0 / 72.0;
            double scale = res, maxPx = Math.Max(o.Width, o.Height) * scale;
            // The longest side is capped at 4000 px. Example: a 1440 pt wide object would be 6000
            // px, so scale is multiplied by 4000/6000.
            if (maxPx > 4000) scale *= 4000 / maxPx; // misura massima per immagine
            // Adds one pixel of margin on each side.
            int bw = Math.Max(2, (int)Math.Ceiling(o.Width * scale) + 2), bh = Math.Max(2, (int)Math.Ceiling(o.Height * scale) + 2);
            // The whole page is rendered at pw×ph, shifted so the object's left edge and top edge
            // land at pixel 1. Bitmap rows run downward, hence PageH − T. Example: with L = 72,
            // left = 1 − 300 = −299.
            int left = 1 - (int)Math.Floor(o.L * scale), top = 1 - (int)Math.Floor((PageH - o.T) * scale);
            int pw = (int)Math.Ceiling(PageW * scale), ph = (int)Math.Ceiling(PageH * scale);
            byte[] px = new byte[bw * bh * 4];
            var gc = GCHandle.Alloc(px, GCHandleType.Pinned);
            try
            {
                nint bmp = createBmp(bw, bh, 4, gc.AddrOfPinnedObject(), bw * 4);
                if (bmp == 0) return null;
                // A zero-alpha fill keeps everything outside the object transparent in the BGRA
                // result.
                try { fill(bmp, 0, 0, bw, bh, 0x00FFFFFF); render(bmp, s.page, left, top, pw, ph, 0, 1); }
                finally { destroyBmp(bmp); }
            }
            finally { gc.Free(); }
            var img = BitmapSource.Create(bw, bh, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, bw * 4);
            img.Freeze();
            // Returned as an image clip at the original object's bounds.
            return new PdfClip { Kind = 3, L = o.L, B = o.B, W = o.Width, H = o.Height, Image = img };
        }
    }

    /// <summary>Incolla un clip spostato di (dx,dy) punti PDF dalla posizione originale.</summary>
    public PdfObj? Paste(PdfClip c, double dx, double dy, string? defaultFont)
    {
        // Text is placed by its top-left corner, with the top taken as B + H.
        if (c.Kind == 1)
            return AddText(c.Text ?? "", c.FontFile ?? defaultFont, c.FontSize, c.Color,
                c.L + dx, c.B + c.H + dy); // bbox superiore = baseline + altezza
        // The image keeps its original size, with its bottom-left corner offset by (dx, dy).
        if (c.Kind == 3 && c.Image != null)
            return AddImage(c.Image, c.L + dx, c.B + dy, c.W, c.H);
        if (c.Kind == 2 && c.Segments is { Count: > 0 } segs)
        {
            // percorso ricostruito dai suoi tratti (rettangolo, forma, ritaglio…)
            lock (PreviewService.pdfiumLock)
            {
                PushUndo();
                // The first usable segment opens the path; later segments extend it.
                nint path = 0;
                for (int i = 0; i < segs.Count; i++)
                {
                    var (type, x, y, cl) = segs[i];
                    float tx = (float)(x + dx), ty = (float)(y + dy);
                    if (path == 0)
                    {
                        path = newPath(tx, ty);
                        if (path == 0) throw new InvalidOperationException("Forma non copiabile.");
                        if (cl) pathClose(path);
                    }
                    else if (type == 1 && i + 2 < segs.Count) // curva di Bézier: 2 punti di controllo
                    {
                        var s1 = segs[i + 1]; var s2 = segs[i + 2];
                        bezierTo(path, tx, ty, (float)(s1.x + dx), (float)(s1.y + dy), (float)(s2.x + dx), (float)(s2.y + dy));
                        if (s2.cl) pathClose(path);
                        i += 2;
                    }
                    else
                    {
                        // Type 2 starts a new subpath; every other type, including a Bézier near
                        // the end of the list, becomes a straight line.
                        if (type == 2) moveTo(path, tx, ty); else lineTo(path, tx, ty);
                        if (cl) pathClose(path);
                    }
                }
                var o = new PdfObj { Handle = path, Kind = 2 };
                ApplyPathStyle(o, c.Fill, c.Stroke, c.StrokeWidth);
                insertObj(page, path);
                RefreshBounds(o);
                Touched();
                Objects.Add(o);
                return o;
            }
        }

        // Reached for clips that have no usable data, such as an image clip without an image or a
        // path with no segments.
        throw new InvalidOperationException("Questo elemento non si puo' copiare.");
    }

    /// <summary>
    /// Serializes the document into memory through FPDF_SaveAsCopy. The callback copies each block
    /// into the stream.
    /// </summary>
    byte[]? SaveBytes()
    {
        var ms = new MemoryStream();
        WriteBlockD cb = (nint self, nint p, uint size) =>
        {
            byte[] b = new byte[(int)size];
            Marshal.Copy(p, b, 0, b.Length);
            ms.Write(b, 0, b.Length);
            // Returning 1 tells PDFium the block was written.
            return 1;
        };
        // A 16-byte file-write struct, with version 1 at offset 0 and the callback pointer at
        // offset 8.
        nint fw = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.WriteInt32(fw, 0, 1);
            Marshal.WriteIntPtr(fw, 8, Marshal.GetFunctionPointerForDelegate(cb));
            int ok = saveCopy(doc, fw, 2); // NO_INCREMENTAL: salvataggio compatto
            // Keeps the delegate from being collected until the native save has returned.
            GC.KeepAlive(cb);
            // Returns null when PDFium reports failure.
            return ok != 0 ? ms.ToArray() : null;
        }
        finally { Marshal.FreeHGlobal(fw); }
    }

    public void SaveTo(string path)
    {
        byte[]? bytes;
        // Content generation and serialization run under the lock; the file work below runs
        // outside it.
        lock (PreviewService.pdfiumLock)
        {
            generate(page); // applica le modifiche in corso
            bytes = SaveBytes();
        }
        // Output under 100 bytes is treated as a failed save.
        if (bytes == null || bytes.Length < 100) throw new IOException("Il salvataggio del PDF non e' riuscito.");
        // scrittura atomica: temp + sostituzione
        string tmp = path + ".nice-tmp";
        // The bytes go to a temporary file beside the target, which then replaces the target. If
        // that fails, the temporary file is removed, the error is rethrown and Dirty stays
        // unchanged.
        File.WriteAllBytes(tmp, bytes);
        try { File.Move(tmp, path, true); }
        catch { try { File.Delete(tmp); } catch { } throw; }
        // Cleared only once the target file has been replaced.
        Dirty = false;
    }
}
