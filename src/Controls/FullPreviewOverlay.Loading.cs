/*
 * Drives the full-screen preview: a list of folder paths plus a current index picks the file, and
 * LoadCurrent wraps LoadCurrentCore with the arrow feedback. LoadCurrentCore resets the shared
 * view state, then sends the file by preview kind to the editor, the CSV table, image, PDF/comic,
 * EPUB or generic preview paths. Each load gets a fresh CancellationTokenSource stored in loadCts,
 * which cancels the one before it, so a slow file abandoned by quick navigation stops touching the
 * view. PDF pages are kept by zero-based index in pdfCache, which is shared under a lock with a
 * background prefetch of the next pages.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Highlighting;
using NiceExplorer.Services;
using System.Collections.Generic;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay : UserControl
{
    private string aiBtnText = "AIUTO AI";
    // ── Indice capitoli del testo/codice ───────────────────────────
    private System.Collections.Generic.List<Chapter> chapters = new();
    private System.Collections.Generic.Dictionary<int, int> headingLevels = new();
    // ── Stato vista CSV ────────────────────────────────────────────────
    private string[] csvHeaders = Array.Empty<string>();
    /// <summary>
    /// Defaults for the CSV view state: semicolon delimiter, CRLF line ends, a trailing newline and
    /// UTF-8 without a byte-order mark, since UTF8Encoding(false) emits no BOM.
    /// </summary>
    private char csvDelim = ';';
    private string csvEol = "\r\n";
    private bool csvTrailingNewline = true;
    private Encoding csvEncoding = new UTF8Encoding(false);
    /// <summary>
    /// Both start at -1, outside any valid zero-based row or column.
    /// </summary>
    private int tableHitRow = -1, tableHitCol = -1;
    // ── Documenti HTML: riscrittura in stile EditPad ──
    private readonly HitVersion hitVersion = new HitVersion();
    private readonly System.Collections.Generic.List<Point> erasePts = new();
    private string htmlDoctype = "", htmlDir = "";
    private readonly System.Collections.Generic.List<string> htmlTokens = new();
    private readonly System.Collections.Generic.List<HField> hFields = new();
    private readonly System.Collections.Generic.List<System.Windows.Shapes.Rectangle> cropHandles = new();
    private readonly System.Collections.Generic.List<PdfObj> peMulti = new();
    private int spreadOtherPendingIdx = -1;
    /// <summary>
    /// pdfHitIdx starts at -1, before the first entry of pdfHits.
    /// </summary>
    private System.Collections.Generic.List<PdfHit> pdfHits = new();
    private int pdfHitIdx = -1;
    private System.Collections.Generic.List<string> subFiles = new();
    /// <summary>
    /// navPaths and index together identify the shown file; LoadCurrentCore reads navPaths[index]
    /// directly.
    /// </summary>
    private System.Collections.Generic.List<string> navPaths = new();   // elementi della cartella percorribili
    /// <summary>
    /// Keyed by zero-based page number. It is written both from the UI flow and from the Task.Run
    /// prefetch loop, so every access goes through lock (pdfCache).
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, PreviewResult> pdfCache = new();
    private bool tableMode = true;
    private Encoding editorEncoding = new UTF8Encoding(false);

    public FullPreviewOverlay()
    {
        InitializeComponent();
        InitNicyDock();
        InitChapters();
        // QrLayer, PdfFindLayer and TransLayer share the ImgMatrix transform with the image, so
        // their marks follow the same zoom and pan.
        QrLayer.RenderTransform = ImgMatrix;
        PdfFindLayer.RenderTransform = ImgMatrix;
        InitSubtitles();
        TransLayer.RenderTransform = ImgMatrix;
        ImgHost.Cursor = MagnifierCursor;
        InitTags();
        InitEbookPages();
        InitToolsLayout();
        // Text tools follow the text host's visibility, and the PDF tools are hidden whenever text
        // is shown, so the two toolbars never appear together.
        TextHost.IsVisibleChanged += (_, _) =>
        {
            TextTools.Visibility = TextHost.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (TextHost.IsVisible) PdfTools.Visibility = Visibility.Collapsed;
            UpdateTextToolbar();
        };
        Editor.Options.EnableHyperlinks = false;
        Editor.Options.EnableEmailHyperlinks = false;
        Editor.TextChanged += (s, e) => OnEditorTextChanged();
        InitAiHelp();
        // A fit requested while the host still has zero size waits here until layout gives it real
        // dimensions.
        ImgHost.SizeChanged += (s, e) =>
        {
            if (needsFit && ImgHost.ActualWidth > 0 && ImgHost.ActualHeight > 0) ApplyFit();
        };
        IsVisibleChanged += (s, e) =>
        {
            // Hiding the overlay stops playback, so a video does not keep playing behind the
            // explorer.
            if (!IsVisible) StopVideo();
            if (needsFit && IsVisible && ImgHost.ActualWidth > 0 && ImgHost.ActualHeight > 0) ApplyFit();
        };
    }

        /// <summary>
        /// Switches a CSV or generic preview between grid and raw text, after ConfirmDiscard;
        /// returning false leaves the mode unchanged.
        /// </summary>
        private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // Con modifiche non salvate, si chiede prima (Salva / No / Annulla).
        if (!ConfirmDiscard()) return;
        tableMode = !tableMode;
        if (tableMode)
        {
            editorPath = null;
            // An editable CSV is reloaded from disk into an editable table with its own token
            // source; otherwise the cached read-only table is shown again.
            if (csvPath != null && CsvEditable(csvPath)) { _ = LoadCsvTableAsync(csvPath, new()); return; }
            ShowTableMode();
        }
        else ShowTextMode();
    }

        /// <summary>
        /// The list is stored by reference, not copied. startIndex must be a valid position in
        /// paths whenever paths is non-empty.
        /// </summary>
        public void ShowFolderItem(System.Collections.Generic.List<string> paths, int startIndex)
    {
        navPaths = paths;
        index = startIndex;
        ClearContent();
        LoadCurrent();
        ShowAndFocus();
    }

        /// <summary>
        /// Empties every host before a new file loads. Video teardown is wrapped in try/catch so a
        /// failing player cannot block the rest of the reset.
        /// </summary>
        private void ClearContent()
    {
        try { StopVideo(); Vid.Source = null; } catch { }
        Img.Source = null;
        imgWork = null;
        ImgHost.Visibility = Visibility.Collapsed;
        TextHost.Visibility = Visibility.Collapsed;
        VideoHost.Visibility = Visibility.Collapsed;
        // loadingEditor is true only while Editor.Text is replaced from code, the same bracket
        // used in ShowReadOnlyText.
        loadingEditor = true;
        Editor.Text = "";
        loadingEditor = false;
        TableContent.ItemsSource = null;
        CaptionText.Text = "";
        PageRow.Visibility = Visibility.Collapsed;
    }

        private void ShowAndFocus()
    {
        Visibility = Visibility.Visible;
        Focus();
        // ContextIdle runs after layout has settled, so a pending fit sees the host's real size
        // once the overlay becomes visible.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (needsFit && ImgHost.ActualWidth > 0 && ImgHost.ActualHeight > 0) ApplyFit();
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Shows the cached table read-only, with no row add or delete; the toggle then offers "Testo".
    /// </summary>
    private void ShowTableMode()
    {
        Editor.Visibility = Visibility.Collapsed; EditorBar.Visibility = Visibility.Collapsed;
        TableContent.IsReadOnly = true; TableContent.CanUserAddRows = false; TableContent.CanUserDeleteRows = false;
    BtnSearch.Visibility = Visibility.Visible;
        TableContent.ItemsSource = table;
        TableContent.Visibility = Visibility.Visible;
        ToggleButton.Content = NiceExplorer.Services.LanguageManager.T("Testo");
    }

    /// <summary>
    /// Leaving table mode drops table editing state. For a CSV, an editor that already holds the
    /// same file editable is just revealed; otherwise the file is opened in the editor. Any other
    /// preview shows rawText read-only, or an empty text when it is null.
    /// </summary>
    private void ShowTextMode()
    {
    BtnSearch.Visibility = Visibility.Visible;
        tableEditable = false; csvTable = null; tableDirty = false;
        TableContent.Visibility = Visibility.Collapsed;
        ToggleButton.Content = NiceExplorer.Services.LanguageManager.T("Tabella");
        if (csvPath != null)
        {
            if (editorPath == csvPath && editorEditable) { Editor.Visibility = Visibility.Visible; EditorBar.Visibility = Visibility.Visible; return; }
            _ = OpenInEditorAsync(csvPath, new());
            return;
        }
        ShowReadOnlyText(rawText ?? "");
    }

    /// <summary>
    /// Clears editor ownership, highlighting and the edit bar, so a plain message or generic text
    /// cannot be saved over a file.
    /// </summary>
    private void ShowReadOnlyText(string text)
    {
        editorEditable = false; editorPath = null;
        EditorBar.Visibility = Visibility.Collapsed;
        loadingEditor = true;
        Editor.SyntaxHighlighting = null;
        Editor.IsReadOnly = true;
        Editor.Text = text;
        loadingEditor = false;
        Editor.Visibility = Visibility.Visible;
    }

    // ───────────────────── caricamento delle anteprime ────────────────────

    private async void LoadCurrent(bool keepPage = false)
    {
        NotifyNicyFileChanged();
        CurrentFileChanged?.Invoke();
        ClearTranslation();
        ClearQr();
        // seq records this load's number; the finally block compares it with loadSeq to tell
        // whether a newer load started meanwhile.
        int seq = ++loadSeq;
        // Se questo passaggio era causato da una freccia cliccata, la freccia
        // resta "pulsante" finché il nuovo file non è stato mostrato.
        Button? arrow = navDir == 0 ? null : (navByPage ? (navDir < 0 ? PagePrevButton : PageNextButton)
            : (navDir < 0 ? PrevButton : NextButton));
        navDir = 0;
        navByPage = false;
        busyArrow = null;   // nuovo file caricato: lo spinner precedente non vale più
        if (keepPage) UpdatePageButtons();   // "keepPage": cambia solo la visione a doppia pagina
        // The core task is started before the arrow animates, so loading is not delayed by the
        // visual effect.
        var task = LoadCurrentCore(keepPage);
        var started = DateTime.UtcNow;
        if (arrow != null) SetArrowBusy(arrow, true);
        try { await task; }
        finally
        {
            if (arrow != null)
            {
                // Almeno 300 ms di effetto visibile, anche se il file si è caricato subito.
                var left = 300 - (DateTime.UtcNow - started).TotalMilliseconds;
                if (left > 0) await Task.Delay((int)left);
                // The arrow is reset when this is still the latest load, or when another arrow has
                // become the busy one. A newer load that reuses the same arrow leaves it
                // highlighted for that load to clear.
                if (seq == loadSeq || busyArrow != arrow) SetArrowBusy(arrow, false);
            }
        }
    }

    /// <summary>
    /// Busy state uses the SelBrush colour and a 260 ms ease-out from scale 1.5 and a 20 px offset
    /// back to normal size and place; clearing restores the normal colour and releases busyArrow
    /// only if it still points to this button.
    /// </summary>
    private void SetArrowBusy(Button b, bool busy)
    {
        if (busy)
        {
            // Stile iniziale: più grande e appena spostato, per evidenziare che si sta cambiando file.
            busyArrow = b;
            b.Foreground = (SolidColorBrush)FindResource("SelBrush");
            var sc = new ScaleTransform(1.5, 1.5);
            bool before = b == PrevButton || b == PagePrevButton;
            // Previous arrows start 20 px to the right and next arrows 20 px to the left, then
            // slide back to their place.
            var tr = new TranslateTransform(before ? 20 : -20, 0);
            // RenderTransformOrigin al centro: sennò il gruppo di trasformazioni
            // sposterebbe l'origine in alto a sinistra e l'icona schizzerebbe via.
            b.RenderTransformOrigin = new Point(0.5, 0.5);
            b.RenderTransform = new TransformGroup { Children = { sc, tr } };
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1.5, 1.0,
                TimeSpan.FromMilliseconds(260)) { EasingFunction = ease };
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            tr.BeginAnimation(TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(before ? 20 : -20, 0,
                    TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        }
        else
        {
            if (busyArrow == b) busyArrow = null;
            b.Foreground = ArrowNormalBrush(b);
        }
    }

    // Frecce di pagina e frecce sul video: sempre bianche. Frecce di file:
    // bianche sul tema scuro, quasi nere sul tema chiaro.
    private Brush ArrowNormalBrush(Button b)
    {
        if (b == PagePrevButton || b == PageNextButton || videoShown) return Brushes.White;
        // Light theme gets a near-black RGB(16,16,16) brush; the dark theme keeps white.
        return ThemeManager.IsLight ? new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x10)) : Brushes.White;
    }

    /// <summary>
    /// Returns at once on an empty list. Otherwise it cancels the previous load and prefetch,
    /// resets the per-file state of every view, then chooses one loading branch by kind.
    /// </summary>
    private async System.Threading.Tasks.Task LoadCurrentCore(bool keepPage)
    {
        if (navPaths.Count == 0) return;
        // With keepPage the page count and cache stay valid; otherwise the count is zeroed and the
        // page buttons are refreshed before loading.
        if (!keepPage) { pdfPages = 0; UpdatePageButtons(); pdfPrefetchCts?.Cancel(); } // "keepPage": pdfPages e la cache valgono ancora
        // The flag is read and cleared at once, so the request to open at the last page applies
        // only to this load.
        bool wantLast = landOnLastPage;
        landOnLastPage = false;
        pdfPrefetchCts?.Cancel();
        loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        loadCts = cts;

        string path = navPaths[index];
        var kind = PreviewService.KindFor(path);
        StopVideo();
        CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})";
        PrevButton.Visibility = index > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Arrows are hidden at the ends of the list: index 0 has no Prev, and the last index has
        // no Next.
        NextButton.Visibility = index < navPaths.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
        ToggleButton.Visibility = Visibility.Collapsed;
        // reset dello stato
        csvPath = null;
        EbookView.Visibility = Visibility.Collapsed;
        EbookMarkLine.Visibility = Visibility.Collapsed;
        EbookView.Document = null;
    SetSearchReplaceVisible(true);   // e-book (le estensioni) e tabelle: mostrali di nuovo
        lastEbookPage = 0;
        BtnBookmark.Visibility = Visibility.Collapsed;
        ebookPath = null;
        restoreTimer?.Stop(); ebookRestoring = false;
        tableEditable = false; tableDirty = false; tablePath = null; csvTable = null;
        editorEditable = false;
        EditorBar.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Collapsed;
        ResetHtmlView();
        // A pending spread edit survives only a keepPage reload; a real file change drops it.
        if (!keepPage) { spreadEditPending = false; spreadOtherPendingIdx = -1; }
        if (spreadSuspended && !spreadEditPending) spreadSuspended = false;  // torna a doppia pagina cambiando file
        ResetPdfEdit();
        ResetImageEdit(kind == PreviewKind.Image);
        HideRawTools();   // mostrati da LoadRawAsync solo per i RAW
        gifCtl?.Stop(); gifCtl = null;
        UpdatePdfTools(kind == PreviewKind.Pdf, path);
        // Le didascalie in tema scuro restano sempre bianche (come in tema chiaro
        // dove sono sempre nere): il colore del tema le adattava, così un pannello
        // lasciato da una pagina colorata faceva sparire i pulsanti sullo sfondo.
        CaptionText.Foreground = Brushes.White;
        foreach (var nav in new[] { PrevButton, NextButton, PagePrevButton, PageNextButton })
            nav.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        CaptionPanel.Effect = null;
        HideAnimatedSvg();
        videoShown = kind == PreviewKind.Video;
        ApplyToolsVisibility();
        UpdateVideoChrome();
        if (kind == PreviewKind.Video)
        {
            CaptionText.Foreground = Brushes.White;
            foreach (var nav in new[] { PrevButton, NextButton, PagePrevButton, PageNextButton })
                nav.Foreground = Brushes.White;
            CaptionPanel.Effect = null;
            // Video returns right after LoadVideo, skipping every other branch.
            LoadVideo(path);
            return;
        }
        bool textFile = false;
        // Text files up to 15 MiB (15,728,640 bytes) open in the editor; larger ones, or a file
        // whose size cannot be read, fall to the generic preview.
        try { textFile = kind == PreviewKind.Text && new FileInfo(path).Length <= 15 * 1024 * 1024; } catch { }
        if (textFile)
        {
            ImgHost.Visibility = Visibility.Collapsed;
            TextHost.Visibility = Visibility.Visible;
            await OpenInEditorAsync(path, cts);
        }
        else if (kind == PreviewKind.Csv && CsvEditable(path))
        {
            ImgHost.Visibility = Visibility.Collapsed;
            TextHost.Visibility = Visibility.Visible;
            await LoadCsvTableAsync(path, cts);
        }
        else if (kind == PreviewKind.Raw)
            await LoadRawAsync(path, cts);
        else if (kind == PreviewKind.Image)
        {
            TextHost.Visibility = Visibility.Collapsed;
            // An SVG is first tried as animated and a GIF as a player; either returning true ends
            // the branch before the static image load.
            bool shown = SvgRender.IsSvg(path) ? await TryShowAnimatedSvgAsync(path, cts) : false;
            if (shown) return;
            ImgHost.Visibility = Visibility.Visible;
            shown = GifPlayer.IsGif(path) ? await TryShowGifAsync(path, cts) : false;
            if (shown) return;
            await LoadImageAsync(path, cts);
        }
        else if (kind == PreviewKind.Pdf || kind == PreviewKind.Comic)
            await LoadPdfAsync(path, wantLast ? -1 : (keepPage ? pdfPage : 0), cts);
        else
        {
            if (kind == PreviewKind.Ebook &&
                string.Equals(Path.GetExtension(path), ".epub", StringComparison.OrdinalIgnoreCase))
            {
                ImgHost.Visibility = Visibility.Collapsed;
                TextHost.Visibility = Visibility.Visible;
                Editor.Visibility = Visibility.Collapsed;
                try
                {
                    // Yielding lets the host panel be laid out before the synchronous
                    // EpubFlow.Build runs.
                    await Task.Yield();                                    // prima schiera il riquadro
                    var doc = EpubFlow.Build(path, (Brush)FindResource("TextBrush"),
                        (Brush)FindResource("Bg1"), (Brush)FindResource("DimBrush"));
                    // A load replaced during the build must not attach its document to the view.
                    if (cts.IsCancellationRequested) return;
                    EbookView.Document = doc;
                    EbookView.Visibility = Visibility.Visible;
                    ShowEbookTools();
                    BtnBookmark.Visibility = Visibility.Visible;
                    SyncEbookPages();
                    StartEbookRestore(path);
                    EbookView.Focus();
                    return;
                }
                catch (Exception) { }   // EPUB illeggibile: si passa all'anteprima generica
            }
            ImgHost.Visibility = Visibility.Collapsed;
            TextHost.Visibility = Visibility.Collapsed;
            try
            {
                // The generic preview is asked for images up to 1600. Results are checked in
                // order: image, CSV rows, text, then message.
                var result = await PreviewService.GeneratePreviewAsync(path, 1600, cts.Token);
                if (cts.IsCancellationRequested) return;
                if (result.Image != null)
                {
                    ImgHost.Visibility = Visibility.Visible;
                    Img.Source = result.Image;
                    var np = NaturalSize(result.Image);
                    curPixelW = np.W; curPixelH = np.H;
                    FitToWindow();
                    StartQrScan(result.Image);
                }
                else if (result.CsvRows != null)
                {
                    TextHost.Visibility = Visibility.Visible;
                    table = PreviewService.BuildDataView(result.CsvRows);
                    rawText = result.Text;
                    // csvPath is set only for the CSV kind, which is what lets Toggle_Click and
                    // ShowTextMode treat the file as an editable CSV.
                    csvPath = kind == PreviewKind.Csv ? path : null;
                    tableMode = true;
                    // The toggle is offered only when the preview also returned raw text to switch
                    // to.
                    ToggleButton.Visibility = result.Text != null ? Visibility.Visible : Visibility.Collapsed;
                    ShowTableMode();
                }
                else if (result.Text != null)
                {
                    TextHost.Visibility = Visibility.Visible;
                    rawText = result.Text;
                    ShowTextMode();
                }
                else
                {
                    TextHost.Visibility = Visibility.Visible;
                    rawText = result.Message ?? "Anteprima non disponibile.";
                    ShowTextMode();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                TextHost.Visibility = Visibility.Visible;
                rawText = "Impossibile aprire " + Path.GetFileName(path) + ": " + ex.Message;
                ShowTextMode();
            }
        }
    }

    /// <summary>
    /// want is a zero-based page, or negative for the last page. Results come from pdfCache when
    /// possible, and a second page is added in spread mode. Failures become a text message, except
    /// cancellation.
    /// </summary>
    private async System.Threading.Tasks.Task LoadPdfAsync(string path, int want, CancellationTokenSource cts)
    {
        try
        {
            // Riapertura al "vai all'ultima pagina": si legge prima quante pagine ha.
            if (want < 0)
            {
                int tot = await Task.Run(() => PreviewService.PdfPageCount(path), cts.Token);
                // An empty or unreadable count of 0 gives max(0, -1) = 0.
                want = Math.Max(0, tot - 1);
            }
            bool spread = SpreadOn;
            // In spread mode an even page from 2 on moves back one, so spreads pair pages (1,2),
            // (3,4) and so on while page 0 stays alone. Example: want 4 becomes 3, showing pages 3
            // and 4.
            if (spread && want >= 1 && want % 2 == 0) want--;
            // A different file invalidates the whole cache and any prefetch still running for the
            // old one.
            if (pdfCachePath != path) { pdfPrefetchCts?.Cancel(); lock (pdfCache) pdfCache.Clear(); pdfCachePath = path; }
            PreviewResult? result;
            lock (pdfCache) pdfCache.TryGetValue(want, out result);
            result ??= await PreviewService.GeneratePdfPageAsync(path, want, 1600, cts.Token);
            if (cts.IsCancellationRequested) return;
            // Only pages that actually rendered are cached, so a failed page is tried again next
            // time.
            if (result.Image != null) lock (pdfCache) pdfCache[want] = result;

            pdfPage = want;
            pdfPages = result.PageCount;
            var shown = result.Image;
            spreadShown = false;
            // The partner page must exist: with 10 pages and want 9, want+1 is 10, not below 10,
            // so page 9 shows alone.
            if (spread && shown != null && want >= 1 && want + 1 < pdfPages)
            {
                PreviewResult? r2;
                lock (pdfCache) pdfCache.TryGetValue(want + 1, out r2);
                r2 ??= await PreviewService.GeneratePdfPageAsync(path, want + 1, 1600, cts.Token);
                if (cts.IsCancellationRequested) return;
                if (r2.Image != null)
                {
                    lock (pdfCache) pdfCache[want + 1] = r2;
                    shown = ComposeSpread(shown, r2.Image);
                    spreadShown = true;
                }
            }
            if (shown != null)
            {
                TextHost.Visibility = Visibility.Collapsed;
                ImgHost.Visibility = Visibility.Visible;
                Img.Source = shown;
                var np = NaturalSize(shown);
                curPixelW = np.W; curPixelH = np.H;
                FitToWindow();
                StartQrScan(shown);
                ShowPdfHighlights();
            }
            else
            {
                ImgHost.Visibility = Visibility.Collapsed;
                TextHost.Visibility = Visibility.Visible;
                rawText = result.Message ?? "Anteprima non disponibile.";
                ShowTextMode();
            }
            CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})";
            UpdatePageButtons();
            // pre-renderizza le pagine successive in background (la doppia ne avanza due)
            if (result.Image != null)
                PrefetchPdfPages(path, want + (spreadShown ? 2 : 1), pdfPages);
            // Una pagina editata è stata solo mostrata nell'anteprima: l'editing
            // (finestra di errore compresa) si apre qui, sulla pagina mostrata in
            // doppia visione, non prima del tempo.
            if (spreadEditPending && !spreadShown) { spreadEditPending = false; PdfEdit_Click(this, new RoutedEventArgs()); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ImgHost.Visibility = Visibility.Collapsed;
            TextHost.Visibility = Visibility.Visible;
            rawText = "Impossibile aprire " + Path.GetFileName(path) + ": " + ex.Message;
            ShowTextMode();
        }
    }

    /// <summary>
    /// Keeps only cached pages within four of from, then renders in the background at most the two
    /// pages from..from+1 below total, skipping cached ones. Example: from 10 keeps keys 6 through
    /// 14. Any failure ends the loop.
    /// </summary>
    private void PrefetchPdfPages(string path, int from, int total)
    {
        pdfPrefetchCts?.Cancel();
        var pcts = new CancellationTokenSource();
        pdfPrefetchCts = pcts;
        // pulizia: tieni solo le pagine vicine
        lock (pdfCache)
            foreach (int k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pdfCache.Keys, k => k < from - 4 || k > from + 4)))
                pdfCache.Remove(k);
        _ = Task.Run(async () =>
        {
            for (int p = from; p < from + 2 && p < total; p++)
            {
                if (pcts.IsCancellationRequested) break;
                bool has; lock (pdfCache) has = pdfCache.ContainsKey(p);
                if (has) continue;
                try
                {
                    var r = await PreviewService.GeneratePdfPageAsync(path, p, 1600, pcts.Token);
                    if (pcts.IsCancellationRequested) break;
                    // The cache check and the write are separate locks, so a page rendered
                    // meanwhile by the UI flow is just overwritten with an equal result.
                    if (r.Image != null) lock (pdfCache) pdfCache[p] = r;   // solo se ha renderizzato davvero
                }
                catch { break; }
            }
        });
    }
}
