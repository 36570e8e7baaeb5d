/*
 * Handles several features of the preview overlay: it draws translated text over an image, saves
 * or discards image edits, docks the shared Nicy panel in a resizable left column, and runs the
 * text and image tools that Nicy picks. It also enters and leaves the one-page PDF edit mode.
 * Edits live in imgWork together with the imgDirty flag until SaveImage, SaveImageAs or
 * ConfirmDiscardImage settles them. The Nicy panel is bound to this overlay through three
 * delegates while it is docked, and they are cleared when it leaves. PDF edit state (pe, peLayer,
 * peSel, peMulti, pdfEditMode) is built in PdfEdit_Click and torn down only in ResetPdfEdit.
 */
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

#pragma warning disable CA1416

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay : UserControl
{
    // Disegna la traduzione sull'immagine (solo a schermo): un riquadro
    // bianco per riga con il suo testo. I box sono coordinate dell'immagine pulita.
    private void ShowTranslation(BitmapSource work, ImageTranslate.TranslationResult res)
    {
        TransLayer.Children.Clear();
        // Converts pixels to device-independent units: a 144-DPI bitmap gives sx = 96/144 ≈ 0.667,
        // and a DPI of zero or less falls back to 1.
        double sx = work.DpiX > 0 ? 96.0 / work.DpiX : 1, sy = work.DpiY > 0 ? 96.0 / work.DpiY : 1;
        // Image size in DIPs, used below to keep every box inside the picture.
        double W = work.PixelWidth * sx, H = work.PixelHeight * sy;
        // Lines and Texts are read at the same index, so Texts must have at least as many entries
        // as Lines.
        for (int i = 0; i < res.Lines.Count; i++)
        {
            string text = res.Texts[i];
            // A blank translation gets no box, so the original text stays visible there.
            if (string.IsNullOrWhiteSpace(text)) continue;
            Rect b = res.Lines[i].Box;
            double sidePad = 4, lx = b.X * sx, ty = b.Y * sy, bw = b.Width * sx, bh = b.Height * sy;
            // Height of one original line. For a box 60 high spanning 3 lines, lineH is 20; Max(1,
            // ...) keeps a zero line count from dividing by zero.
            double lineH = bh / Math.Max(1, res.Lines[i].Lines);   // altezza delle righe originali
            var tb = new TextBlock { Text = text, Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Top };
            // The starting font size is 85% of the line height, clamped to 9..40. With lineH 20
            // this gives 17.
            double size = Math.Max(9, Math.Min(lineH * 0.85, 40));
            // larghezza del riquadro: almeno quella della riga originale, e comunque
            // abbastanza per qualche parola
            double wMax = Math.Max(bw, size * 6) + 2 * sidePad;
            // riduco il carattere finche' il testo a capo sta nell'altezza del
            // rettangolo originale (minimo 8)
            while (true)
            {
                tb.FontSize = size;
                tb.LineHeight = size * 1.15;
                tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                // Measures at the width inside the padding with unbounded height, so DesiredSize
                // reports the full wrapped height.
                tb.Measure(new Size(wMax - 2 * sidePad, double.PositiveInfinity));
                // Stops once the text fits the original height plus padding, or once the size
                // reaches 8. Sizes start at 9 or more and drop by 0.5, so the loop always ends,
                // and the text may still overflow at size 8.
                if (tb.DesiredSize.Height <= bh + 2 * sidePad || size <= 8) break;
                size -= 0.5;
            }
            // The box is never shorter than the original area plus padding, and it grows only when
            // the text still overflows at the smallest size.
            double boxH = Math.Max(bh + 2 * sidePad, tb.DesiredSize.Height + 2 * sidePad);
            var box = new Border { Width = wMax, Height = boxH, CornerRadius = new CornerRadius(3),
                Padding = new Thickness(sidePad),
                Background = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)),
                Child = tb };
            // Lines the text up with the original left edge but clamps the box into [0, W - wMax].
            // A box wider than the image is pinned at 0.
            double left = Math.Min(Math.Max(0, lx - sidePad), Math.Max(0, W - wMax));
            // Centres a taller box on the original line. With bh 20, sidePad 4 and boxH 40, the
            // extra height is 12, so top = ty - 4 - 6, and the result is then clamped inside the
            // image height.
            double top = Math.Min(Math.Max(0, ty - sidePad - (boxH - bh - 2 * sidePad) / 2), Math.Max(0, H - boxH));
            Canvas.SetLeft(box, left);
            Canvas.SetTop(box, top);
            TransLayer.Children.Add(box);
        }
        TransLayer.Visibility = Visibility.Visible;
        // Marks the translation as showing, so UpdateTranslateButton can reflect the new state.
        transOn = true;
        UpdateTranslateButton();
    }

    // ----- salvataggio -------------------------------
    private void ImgSave_Click(object sender, RoutedEventArgs e) => SaveImage();

    /// <summary>
    /// The returned success flag is not needed by the click handler.
    /// </summary>
    private void ImgSaveAs_Click(object sender, RoutedEventArgs e) => SaveImageAs();

    private bool SaveImageAs()
    {
        // Runs before the dirty check, the same as in SaveImage.
        BakeBalloons();
        string? src = CurrentImagePath;
        // Nothing to save counts as success, so callers can go ahead.
        if (!imgDirty || imgWork is null || src is null) return true;
        string ext = Path.GetExtension(src).ToLowerInvariant();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Salva come",
            InitialDirectory = Path.GetDirectoryName(src),
            FileName = Path.GetFileNameWithoutExtension(src) + " (modificata)" + (ImageEdit.CanSave(src) ? ext : ".png"),
            Filter = "JPEG (*.jpg)|*.jpg|PNG (*.png)|*.png|WEBP (*.webp)|*.webp|TIFF (*.tif)|*.tif|BMP (*.bmp)|*.bmp|GIF (*.gif)|*.gif",
            AddExtension = true,
            OverwritePrompt = true
        };
        // FilterIndex is 1-based and follows the Filter order. Any extension not listed, including
        // .jpeg, selects JPEG.
        dlg.FilterIndex = ext switch { ".png" => 2, ".webp" => 3, ".tif" or ".tiff" => 4, ".bmp" => 5, ".gif" => 6, _ => 1 };
        // Cancelling the dialog returns false, so a caller knows nothing was written.
        if (dlg.ShowDialog(OwnerWindow) != true) return false;
        try
        {
            // If Save throws, the dirty flag and the working bitmap stay as they were and the
            // error is shown instead.
            ImageEdit.Save(dlg.FileName, imgWork);
            ImageCache.Remove(dlg.FileName);
            SetImgDirty(false);
            // Listeners receive the new file's path; CurrentImagePath is not changed here.
            FileSaved?.Invoke(dlg.FileName);
            return true;
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile salvare il file: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void ImgRestore_Click(object sender, RoutedEventArgs e)
    {
        // The restore button does nothing when there are no edits.
        if (!imgDirty) return;
        if (LocMessageBox.Show(OwnerWindow, "Annullare le modifiche non salvate e tornare all'immagine originale?",
                "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Crop and erase modes are ended before the working bitmap is dropped.
        if (cropMode) EndCrop();
        EndErase();
        SetImgDirty(false);
        // The working bitmap is cleared before LoadCurrent(true) reloads the current file.
        imgWork = null;
        LoadCurrent(true);
    }

    /// <summary>Salva l'immagine modificata sul file corrente.</summary>
    private bool SaveImage()
    {
        BakeBalloons();
        string? path = CurrentImagePath;
        // No edits, no bitmap or no path means there is nothing to write, and this is treated as
        // success.
        if (!imgDirty || imgWork is null || path is null) return true;
        // Formats that ImageEdit.CanSave rejects are refused here with a warning; SaveImageAs can
        // still write them to another format.
        if (!ImageEdit.CanSave(path))
        {
            LocMessageBox.Show(OwnerWindow,
                "Il formato " + Path.GetExtension(path) + " non si puo' salvare con le modifiche.",
                "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        try
        {
            // Overwrites the current file in place. The state below changes only after the write
            // succeeds.
            ImageEdit.Save(path, imgWork);
            ImageCache.Remove(path);
            SetImgDirty(false);
            FileSaved?.Invoke(path);
            return true;
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile salvare il file: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Se ci sono modifiche non salvate chiede. True = si puo' uscire.</summary>
    private bool ConfirmDiscardImage()
    {
        // A clean image never prompts.
        if (!imgDirty) return true;
        var res = LocMessageBox.Show(OwnerWindow,
            "Salvare le modifiche a " + Path.GetFileName(CurrentImagePath) + "?",
            "Nice Explorer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (res == MessageBoxResult.Cancel) return false;
        // "Yes" returns SaveImage's result, so a refused or failed save returns false and the
        // caller does not leave.
        if (res == MessageBoxResult.Yes) return SaveImage();
        // "No": le modifiche si scartano
        SetImgDirty(false);
        // Edits are dropped without reloading the image.
        imgWork = null;
        return true;
    }
    // =====================================================================
    // Nicy nella tua app: panel condiviso (NicyShared.Panel) innestato in una
    // colonna sinistra a larghezza regolabile.
    // =====================================================================
    private void NicyDock_Click(object sender, RoutedEventArgs e)
        => NicyShared.Open = !NicyShared.Open;

    /// <summary>
    /// Wires the dock and the toolbar updates to visibility and lifetime events. Call it once,
    /// since each call adds another set of handlers.
    /// </summary>
    private void InitNicyDock()
    {
        // bottone testo/IA: segue la visibilita' dell'editor
        Editor.IsVisibleChanged += (_, _) => UpdateTextToolbar();
        // stile dei bottoni: sopra il video si usa quello scuro
        VideoHost.IsVisibleChanged += (_, _) => ApplyVideoChrome();
        // OpenChanged is subscribed on Loaded and removed on Unloaded, so the overlay listens to
        // the shared state only while it is loaded.
        Loaded += (_, _) =>
        {
            NicyShared.OpenChanged += SyncNicyDock;
            SyncNicyDock();
        };
        Unloaded += (_, _) => NicyShared.OpenChanged -= SyncNicyDock;
        // Hiding the overlay also resyncs, which detaches the panel and collapses the column.
        IsVisibleChanged += (_, _) => SyncNicyDock();
    }

    /// <summary>Sopra il video i bottoni usano lo stile scuro e l'icona cartella
    /// diventa bianca; altrimenti tornano gli stili normali.</summary>
    private void ApplyVideoChrome()
    {
        bool video = VideoHost.IsVisible;
        // FindResource throws if a key is missing, so these styles must be available in the
        // resource scope.
        var chromeStyle = (Style)FindResource("VideoChromeButton");
        BtnNicyDock.Style = video ? chromeStyle : (Style)FindResource("FlatToolButton");
        // Swapping the style can reset the button's look, so the background and icon are set again
        // afterwards.
        UpdateNicyDockButton();
        CloseButton.Style = video ? chromeStyle : (Style)FindResource("IconButton");
        if (video) CloseButton.Padding = new Thickness(0);
        // The folder icon is a UniformGrid of rectangles, and each one is recoloured for the dark
        // video style.
        if (FolderButton.Content is System.Windows.Controls.Primitives.UniformGrid ug)
            foreach (var r in ug.Children.OfType<System.Windows.Shapes.Rectangle>())
                r.Fill = video ? Brushes.White : (Brush)FindResource("TextBrush");
    }

    private void UpdateNicyDockButton()
    {
        // An open panel wins over the video state. Over video, the closed button uses black at
        // 153/255, about 60% opacity.
        bool video = VideoHost.IsVisible, panel = NicyShared.Open;
        if (panel)
            BtnNicyDock.SetResourceReference(Control.BackgroundProperty, "AccentDarkBrush");
        else if (video)
            BtnNicyDock.Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0));
        else
            BtnNicyDock.SetResourceReference(Control.BackgroundProperty, "Bg2");
        // come il player: piu' leggero a schermo intero
        NicyDockIcon.Width = NicyDockIcon.Height = video ? 14 : 17;
        // pannello aperto o sopra i comandi video (nero): faccina colorata sempre
        if (video || panel)
            NicyDockIcon.Source = new BitmapImage(new Uri("pack://application:,,,/nicy-icon.png", UriKind.Absolute));
        else NicyDockIcon.SetResourceReference(Image.SourceProperty, "NicyIconSource");
    }

    // Nicy aperto e anteprima visibile: il pannello condiviso entra nella colonna
    // sinistra; altrimenti si stacca e la colonna va a larghezza 0
    private void SyncNicyDock()
    {
        UpdateNicyDockButton();
        // The panel docks only when Nicy is open and this overlay is visible.
        if (NicyShared.Open && IsVisible)
        {
            var panel = NicyShared.Panel;
            // Only one panel instance is shared, and a WPF element can have just one parent, so it
            // is detached from its current host before being placed here.
            if (NicyDockHost.Child != panel)
            {
                NicyShared.Detach(panel);
                NicyDockHost.Child = panel;
            }
            // The delegates are bound again on every sync, so they always point at this overlay's
            // current file and tools.
            panel.FileProvider = () => CurrentImagePath;
            panel.FileDescription = () => DescribeCurrentFile();
            panel.ToolRunner = RunNicyTool;
            NicyDockHost.Visibility = NicyDockSplitter.Visibility = Visibility.Visible;
            NicyDockSplitCol.Width = new GridLength(5);
            // A column narrower than 200 is treated as closed. It opens at the larger of 340 and
            // 28% of the overlay width, so 1600 wide gives 448.
            if (NicyDockCol.Width.Value < 200)
            {
                NicyDockCol.MinWidth = 280;
                NicyDockCol.Width = new GridLength(Math.Max(340, ActualWidth * 0.28));
            }
            panel.RefreshFile();
            return;
        }
        // Callbacks are cleared only if this host holds the panel. If another host has taken it,
        // its bindings are left alone.
        if (NicyDockHost.Child is NicyPanel p)
        {
            NicyDockHost.Child = null;
            p.FileProvider = null; p.FileDescription = null; p.ToolRunner = null;
        }
        NicyDockHost.Visibility = NicyDockSplitter.Visibility = Visibility.Collapsed;
        NicyDockSplitCol.Width = new GridLength(0);
        NicyDockCol.MinWidth = 0;
        // Width 0 together with MinWidth 0 collapses the column; both must be zero, or MinWidth
        // would keep it open.
        NicyDockCol.Width = new GridLength(0);
    }


    // Qualsiasi cambio di file (in particolare tornare all'originale col bottone
    // Ripristina) aggiorna i bottoni e, se aperto, il pannello Nicy.
    private void NotifyNicyFileChanged()
    {
        UpdateTextToolbar();
        // The panel refreshes only when it is docked in this overlay.
        if (NicyDockHost.Child is NicyPanel p) p.RefreshFile();
    }

    // ---------- testo: strumenti IA (correzione/riformula/espandi/accorcia) ---------
    private void TextAi_Click(object sender, RoutedEventArgs e)
    {
        // Builds a new menu on each click. The local Item helper adds a translated entry that runs
        // the matching assist kind.
        var cm = new ContextMenu();
        void Item(string l, TextAssistKind k)
        {
            var i = new MenuItem { Header = LanguageManager.T(l) };
            i.Click += (_, _) => RunTextAssist(k);
            cm.Items.Add(i);
        }
        Item("Correggi", TextAssistKind.Fix);
        cm.Items.Add(new Separator());
        Item("Riformula: piu' semplice", TextAssistKind.Simpler);
        Item("Riformula: piu' formale", TextAssistKind.Formal);
        Item("Riformula: piu' simpatico", TextAssistKind.Friendly);
        Item("Accorcia", TextAssistKind.Shorter);
        cm.Items.Add(new Separator());
        Item("Amplia", TextAssistKind.Expand);
        PopupMenu.Show(cm, BtnTextAi, PlacementMode.Bottom);
    }

    private void RunTextAssist(TextAssistKind kind)
    {
        // Text tools act only while the text editor is shown.
        if (Editor.Visibility != Visibility.Visible) return;
        bool hasSel = Editor.SelectionLength > 0;
        string input = hasSel ? Editor.SelectedText : Editor.Text;
        if (string.IsNullOrWhiteSpace(input))
        {
            LocMessageBox.Show(OwnerWindow, LanguageManager.T("Non c'e' testo da elaborare."),
                "Nicy", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selection is captured now, so the replacement targets the range as it was when the
        // command started.
        int off = Editor.SelectionStart, len = Editor.SelectionLength;
        // When the editor is read-only, the dialog gets no substitution callback.
        Action<string>? sub = editorEditable
            ? nt => { if (hasSel) Editor.Document.Replace(off, len, nt); else Editor.Document.Replace(0, Editor.Document.TextLength, nt); }
            : null;
        new TextAssistDialog(OwnerWindow, kind, input, sub).ShowDialog();
    }

    // Descrizione del file corrente per il menu Strumenti di Nicy: formato e, per le
    // immagini, le dimensioni reali del bitmap, cosi' le proposte sono coerenti.
    private string DescribeCurrentFile()
    {
        var work = imgWork;
        string? p = CurrentImagePath;
        // "scan.jpeg" gives "JPEG"; a null path gives an empty format.
        string ext = p is null ? "" : Path.GetExtension(p).TrimStart('.').ToUpperInvariant();
        // Without a working bitmap, only the format is reported.
        return work is null
            ? "formato " + ext
            : $"formato {ext}, {work.PixelWidth} x {work.PixelHeight} pixel";
    }

    // Nicy ha scelto uno strumento: lo eseguo sul file in anteprima.
    // Restituisce la frase da dire all'utente.
    private string RunNicyTool(string tool, Dictionary<string, string> args)
    {
        // Text tools are handled first, before the image check, so they do not require an image
        // file.
        switch (tool)
        {
            case "fix_text": RunTextAssist(TextAssistKind.Fix);
                return "Ok! Preparo la proposta: la vedi in una finestra con le modifiche evidenziate, e sei tu a decidere se sostituirla.";
            case "expand_text": RunTextAssist(TextAssistKind.Expand);
                return "Ok! Preparo la proposta: la vedi in una finestra con le modifiche evidenziate, e sei tu a decidere se sostituirla.";
            case "rewrite_text":
            {
                // Matches Italian style words by prefix, checked in order: "form..." gives Formal;
                // "bre", "cor" or "acc" gives Shorter; "sim" containing "pat", "amic" or "colloq"
                // gives Friendly; anything else, such as "semplice", gives Simpler.
                string st = args.Get("style").ToLowerInvariant();
                var kind = st.StartsWith("form") ? TextAssistKind.Formal
                         : (st.StartsWith("bre") || st.StartsWith("cor") || st.StartsWith("acc")) ? TextAssistKind.Shorter
                         : (st.StartsWith("sim") && st.Contains("pat")) || st.StartsWith("amic") || st.StartsWith("colloq")
                           ? TextAssistKind.Friendly : TextAssistKind.Simpler;
                RunTextAssist(kind);
                return "Ok! Preparo la proposta: la vedi in una finestra con le modifiche evidenziate, e sei tu a decidere se sostituirla.";
            }
        }
        // gli strumenti qui sotto lavorano su un'immagine
        string? p = CurrentImagePath;
        // The tools below run only when the current path is previewed as an image.
        if (p is null || PreviewService.KindFor(p) != PreviewKind.Image)
            return "Questo strumento funziona sulle immagini.";
        switch (tool)
        {
            case "rotate":
            {
                // "-90", "270" or "sinistra" rotate left, which is 270 degrees clockwise. "180"
                // turns the image over, and any other value rotates right by 90.
                string kind = args.Get("degrees") switch
                {
                    "-90" or "270" or "sinistra" => "L90",
                    "180" => "180",
                    _ => "R90"
                };
                ApplyNicyTransform(b => new TransformedBitmap(b, new RotateTransform(kind switch { "L90" => 270, "180" => 180, _ => 90 })));
                return "Fatto: ho ruotato l'immagine. Se ti piace premi Salva, altrimenti Ripristina.";
            }
            case "flip":
            {
                // A direction starting with "v" flips top to bottom with a y scale of -1; anything
                // else mirrors left to right.
                string kind = args.Get("dir").StartsWith("v", StringComparison.OrdinalIgnoreCase) ? "FV" : "FH";
                ApplyNicyTransform(b => new TransformedBitmap(b, kind == "FV" ? new ScaleTransform(1, -1) : new ScaleTransform(-1, 1)));
                return "Fatto: ho riflesso l'immagine. Se ti piace premi Salva, altrimenti Ripristina.";
            }
            case "resize":
            {
                // Accepts values such as "50%" or "12.5" with an invariant decimal point. Values
                // outside 1..800 are rejected, and 50 becomes a scale of 0.5.
                if (!double.TryParse(args.Get("percent").TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pc) || pc < 1 || pc > 800)
                    return "Non ho capito di quanto ridimensionarla: dimmi una percentuale, per esempio 50.";
                ApplyNicyTransform(b => new TransformedBitmap(b, new ScaleTransform(pc / 100.0, pc / 100.0)));
                // The format "0.#" prints 12.5 as "12.5" and 50 as "50".
                return $"Fatto: l'ho ridimensionata al {pc:0.#}%. Se ti piace premi Salva, altrimenti Ripristina.";
            }
            case "upscale":
            {
                // Only the exact value "4" gives 4; any other value gives 2.
                int factor = args.Get("factor") == "4" ? 4 : 2;
                // The upscale is queued to the UI thread after this method has returned its reply,
                // and it runs only if GetWorkAsync yields a bitmap.
                _ = Task.Run(() => { }).ContinueWith(_ => Dispatcher.InvokeAsync(async () =>
                {
                    if (await GetWorkAsync() != null) await RunUpscaleAsync(factor);
                }), TaskScheduler.Default);
                return $"Ok, ingrandisco l'immagine {factor} volte con l'intelligenza artificiale (se e' la prima volta ti chiedo di scaricare il modello).";
            }
            case "remove_background":
                // The existing click handlers are reused, with a new RoutedEventArgs in place of a
                // real click.
                BgRemove_Click(this, new RoutedEventArgs());
                return "Ok, tolgo lo sfondo: il risultato lo salvo come nuovo PNG accanto all'originale.";
            case "denoise":
                Denoise_Click(this, new RoutedEventArgs());
                return "Ok, riduco il rumore con l'intelligenza artificiale (ci vuole un po').";
            case "ocr":
                // Not awaited, so the reply comes back at once while the OCR continues.
                RunOcrAsync();
                return "Ok, leggo il testo dell'immagine e lo salvo in un file di testo accanto all'originale.";
            case "translate_text":
                // A mode starting with "r" passes true.
                RunTranslateAsync(args.Get("mode").StartsWith("r", StringComparison.OrdinalIgnoreCase));
                return "Ok, traduco il testo che c'e' nell'immagine nella lingua del programma.";
            case "rename_file":
                // An empty name gets a request for the name instead of a rename.
                if (args.Get("name").Length == 0) return "Dimmi il nuovo nome del file.";
                RenameCurrent(args.Get("name"));
                return "Ho aperto la finestra per rinominare il file con il nome che mi hai detto: conferma con Rinomina.";
            case "convert_file":
            {
                // Quality defaults to 85 and max_size to 0 when the values do not parse as
                // integers.
                int q = int.TryParse(args.Get("quality"), out int qq) ? qq : 85;
                int mx = int.TryParse(args.Get("max_size"), out int ms) ? ms : 0;
                string to = args.Get("to");
                // The conversion runs on the thread pool; the UI work is sent back through the
                // Dispatcher.
                _ = Task.Run(() => BatchConvertDialog.ConvertFile(p, to, q, mx)).ContinueWith(t => Dispatcher.InvokeAsync(() =>
                {
                    // Reads the result inside the continuation. A faulted ConvertFile
                    // throws here, on the dispatcher.
                    string? outPath = t.Result;
                    // A null or empty output path is treated as a failed conversion.
                    if (string.IsNullOrEmpty(outPath))
                    {
                        LocMessageBox.Show(OwnerWindow, "Non sono riuscito a convertire l'immagine.",
                            "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    FileSaved?.Invoke(outPath);
                    LocMessageBox.Show(OwnerWindow, "Fatto: " + Path.GetFileName(outPath),
                        "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
                }));
                return "Ok, converto l'immagine: il nuovo file compare accanto all'originale, che resta com'e'.";
            }
            default:
                // Unknown tool names return an empty reply.
                return "";
        }
    }
    // =====================================================================
    // EDITING PDF: si modifica UNA pagina alla volta, con gli oggetti in un
    // layer sopra l'immagine della pagina. Backend: PdfEditSession.
    // =====================================================================
    /// <summary>Oggetti selezionati: la selezione multipla se c'e', altrimenti il
    /// singolo (lista vuota se non c'e' selezione).</summary>
    private List<PdfObj> PeSelection => peMulti.Count > 1 ? peMulti
        : (peSel is not null ? new List<PdfObj> { peSel } : new List<PdfObj>());

    private void PdfEdit_Click(object sender, RoutedEventArgs e)
    {
        // While editing, the same button restores the page instead of opening it.
        if (pdfEditMode) { PeRestore(); return; }
        // doppia pagina: il bottone modifica sceglie quale pagina toccare
        if (spreadShown && SpreadOn && !spreadEditPending) { ShowEditSideMenu(); return; }
        string? path = CurrentImagePath;
        // Needs the file on disk and a rendered page bitmap already shown.
        if (path is null || !File.Exists(path) || Img.Source is not BitmapSource) return;
        try
        {
            ClosePdfSearch();
            // Reads the whole file into memory and opens a session for the page currently shown.
            byte[] bytes = File.ReadAllBytes(path);
            pe = PdfEditSession.Open(bytes, pdfPage);
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile aprire la pagina per la modifica: " + ex.Message,
                "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure the session stays null, so PeDirty and ResetPdfEdit see no open edit.
            pe = null;
            return;
        }
        peFile = path;
        peSel = null;
        peMulti.Clear();
        pdfEditMode = true;
        peDrag = PeDragKind.None;
        BuildPeControls();
        // The layer shares ImgMatrix, so it pans and zooms with the page. Hit testing is off, so
        // the mouse still reaches ImgHost.
        peLayer = new PdfEditLayer
        {
            Session = pe!,
            RenderTransform = ImgMatrix,                    // stessa trasformazione pan/zoom dell'immagine
            RenderTransformOrigin = new Point(0, 0),        // come l'Image
            IsHitTestVisible = false
        };
        // il layer parte con lo stato del toggle mostra-tutto della barra
        peLayer.ShowAll = PeShowAll.IsChecked == true;
        ImgHost.Children.Add(peLayer);
        PeAddOtherPage();
        PdfEditBar.Visibility = Visibility.Visible;
        // durante la modifica spariscono pagina, nome e frecce di navigazione
        CaptionPanel.Opacity = PageRow.Opacity = 0;
        PrevButton.Opacity = NextButton.Opacity = 0;
        PrevButton.IsHitTestVisible = NextButton.IsHitTestVisible = false;
        peRenderPx = 0;
        BtnPdfSpread.Visibility = Visibility.Collapsed;
        PeSetTopButtons();
        SyncPeLayer();
        PeSyncPanel();
        PeUpdateButtons();
        // la barra appena aperta non ha ancora una misura: la pagina si sposta sotto e
        // si centra dopo il layout (e poi dal SizeChanged della barra)
        Dispatcher.BeginInvoke(PeFitBelowBar, DispatcherPriority.Loaded);
    }

    /// <summary>Allinea il layer alla vista: stessa dimensione dello Stretch=Fill,
    /// stessa scala della ImgMatrix.</summary>
    private void SyncPeLayer()
    {
        if (peLayer is null || pe is null) return;
        // Matches the layer to the image's pixel size, with a floor of 1.
        peLayer.Width = Math.Max(1, curPixelW);
        peLayer.Height = Math.Max(1, curPixelH);
        // Image pixels per PDF point: a 1240-pixel render of a 595-point page gives about 2.08.
        peLayer.Scale = curPixelW / pe.PageW;               // pixel-immagine per punto
        peLayer.ViewScale = ImgMatrix.Matrix.M11;           // zoom della vista
        peLayer.Selected = peSel;
        // The layer gets a copy, so later changes to peMulti do not alter what it draws until the
        // next sync.
        peLayer.Multi = peMulti.Count > 1 ? new List<PdfObj>(peMulti) : new List<PdfObj>();
        // Forces a redraw with the values just set.
        peLayer.InvalidateVisual();
    }

    private void PdfEditBar_SizeChanged(object sender, SizeChangedEventArgs e) => PeFitBelowBar();

    /// <summary>La tela dell'immagine sta sotto la barra (niente sovrapposizione) e la
    /// pagina si riadatta DOPO il reflow: il margine si aggiunge al layout prima di
    /// FitToWindow, cosi' nessun "salto" dopo.</summary>
    private void PeFitBelowBar()
    {
        if (!pdfEditMode) return;
        // Reserves the bar's height, its bottom margin and a 6-pixel gap below the page.
        double h = PdfEditBar.Margin.Bottom + PdfEditBar.ActualHeight + 6;
        // Skips reassigning a margin that already matches within half a pixel, so repeated
        // SizeChanged calls do not trigger another layout pass.
        if (Math.Abs(ImgHost.Margin.Bottom - h) > 0.5 || ImgHost.Margin.Top != 0)
            ImgHost.Margin = new Thickness(0, 0, 0, h);
        // The page is refitted after the margin is set, so it fits the reduced area.
        FitToWindow();
        SyncPeLayer();
    }

    /// <summary>Uscita dalla modalita' PDF (cambio file, navigazione): reset silenzioso.
    /// Se la doppia pagina era sospesa per la modifica, si ricarica la vista.</summary>
    private void ExitPdfEdit(bool reload)
    {
        if (!pdfEditMode) return;
        ResetPdfEdit();
        // The suspension flag is read and cleared here, since ResetPdfEdit does not touch it.
        bool reopen = spreadSuspended;
        spreadSuspended = false;
        if (reload || reopen) LoadCurrent(true);
    }

    private void ResetPdfEdit()
    {
        // Runs if either the mode flag or a session remains, so a leftover session is still
        // disposed.
        if (!pdfEditMode && pe is null) return;
        pdfEditMode = false;
        peTextTimer?.Stop();
        PeEndDropper();
        // Exceptions from Dispose are swallowed, so the reset always runs to the end.
        try { pe?.Dispose(); } catch { }
        pe = null;
        peSel = null;
        peMulti.Clear();
        peMarq = false;
        peFile = null;
        peDrag = PeDragKind.None;
        if (peLayer is not null) { ImgHost.Children.Remove(peLayer); peLayer = null; }
        PeRemoveOtherPage();
        PdfEditBar.Visibility = Visibility.Collapsed;
        // pagina, nome e frecce di navigazione tornano come fuori modifica
        CaptionPanel.Opacity = PageRow.Opacity = 1;
        PrevButton.Opacity = NextButton.Opacity = 1;
        PrevButton.IsHitTestVisible = NextButton.IsHitTestVisible = true;
        peQualityTimer?.Stop();
        peRenderPx = 0;
        BtnPeSave.Visibility = Visibility.Collapsed;
        BtnPdfSpread.Visibility = Visibility.Visible;
        PeSetTopButtons();
        ImgHost.Margin = new Thickness(0);              // torna nel rettangolo della tela
        ImgHost.Cursor = Cursors.Arrow;
        // Releases a capture left by a drag that was in progress.
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
        string cap = CaptionText.Text.TrimEnd();        // via l'asterisco del titolo
        // Removes a trailing asterisk: "pagina 3 *" becomes "pagina 3".
        if (cap.EndsWith("*")) CaptionText.Text = cap[..^1].TrimEnd();
        FitToWindow();
    }

    /// <summary>C'e' qualcosa di non salvato in modifica, e non annullato (niente
    /// salvataggio fantasma dopo undo totale).</summary>
    private bool PeDirty => pdfEditMode && pe is not null && pe.Dirty;

    /// <summary>Prima di uscire dalla modifica chiede se salvare. True = si puo'
    /// procedere.</summary>
    private bool PdfEditGuard()
    {
        // Without unsaved page edits, the caller can go ahead at once.
        if (!PeDirty) return true;
        // pdfPage is 0-based, so page 0 is shown as "1".
        var r = LocMessageBox.Show(OwnerWindow, "Salvare le modifiche alla pagina" + " " + (pdfPage + 1) + " di "
            + Path.GetFileName(peFile) + "?", "Nice Explorer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) return false;
        // "No" continues without saving, and "Yes" continues only if SavePdfEdit(false) succeeds.
        return r != MessageBoxResult.Yes || SavePdfEdit(false);
    }
}
