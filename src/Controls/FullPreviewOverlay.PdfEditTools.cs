/*
 * Lets the user edit the shown PDF page in place, with the session object pe doing the edits and
 * this code wiring it to buttons, the left panel and the clipboard. The selection lives in peSel
 * for a single object and in peMulti for two or more. Most actions call one method on pe and then
 * PeRefresh, which re-renders the page image and resyncs the edit layer, the title asterisk, the
 * buttons and the panel. While code fills the panel, peFilling is true so the control change
 * handlers do not write values back into the selected object. Copies are kept in peClips together
 * with the system clipboard sequence number, and paste uses them only while that number is
 * unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Win32Dlg = Microsoft.Win32;
using System.Collections.Generic;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

// Editor PDF integrato: la pagina mostrata si scompone nei suoi elementi (testi,
// immagini, forme) che si possono selezionare, spostare, ridimensionare,
// modificare (testo/colore), riordinare, copiare ed eliminare; si possono anche
// aggiungere immagini, riquadri e testi. Vedi PdfEditSession.cs per la logica.
public partial class FullPreviewOverlay
{
    // --- Barra in alto --------------------------------------------------------

    private bool SavePdfEdit(bool reload)
    {
        // With no open session this returns true, so callers treat having nothing to save as
        // success.
        if (pe == null || peFile == null) return true;
        try
        {
            pe.SaveTo(peFile);
            // The shared pdfCache is cleared under its own lock and pdfCachePath is reset, so
            // later lookups cannot reuse entries gathered before the file changed.
            lock (pdfCache) pdfCache.Clear();
            pdfCachePath = null;
            FileSaved?.Invoke(peFile);
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile salvare il PDF: " + ex.Message, "Nice Explorer",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning false tells the caller the save failed; the session and its dirty flag are
            // left as they were.
            return false;
        }
        // Runs only after a successful write, so the caption and the buttons follow whatever
        // pe.Dirty now reports.
        PeMarkDirty();
        if (reload) ExitPdfEdit(true);
        return true;
    }

    private void PeSave_Click(object sender, RoutedEventArgs e) => SavePdfEdit(true);

    /// <summary>
    /// The edit toggle becomes the close button while editing; Save and Save As are visible only in
    /// edit mode, and Save is enabled and accent coloured only when the session is dirty.
    /// </summary>
    private void PeSetTopButtons()
    {
        bool dirty = pdfEditMode && pe?.Dirty == true;
        BtnPeSave.Visibility = Visibility.Collapsed;
        BtnPdfEdit.Content = pdfEditMode ? "Chiudi" : EditIcon(spreadShown && SpreadOn);
        BtnPdfEdit.ToolTip = pdfEditMode
            ? "Esce dalla modifica (se ci sono modifiche chiede se salvarle)"
            : "Modifica la pagina: la pagina si scompone nei suoi elementi (testi, immagini, forme) " +
              "che puoi spostare, ridimensionare, eliminare; aggiungi immagini e riquadri di testo";
        // Clearing the local values lets the style brushes apply again after an earlier accent
        // colouring.
        BtnPdfEdit.ClearValue(Control.BackgroundProperty);
        BtnPdfEdit.ClearValue(Control.ForegroundProperty);
        BtnPdfSave.Visibility = BtnPdfSaveAs.Visibility = pdfEditMode ? Visibility.Visible : Visibility.Collapsed;
        BtnPdfSave.IsEnabled = dirty;
        if (dirty)
        {
            // A resource reference, unlike a fixed brush, follows later changes to the
            // AccentDarkBrush and AccentTextBrush resources.
            BtnPdfSave.SetResourceReference(Control.BackgroundProperty, "AccentDarkBrush");
            BtnPdfSave.SetResourceReference(Control.ForegroundProperty, "AccentTextBrush");
        }
        else { BtnPdfSave.ClearValue(Control.BackgroundProperty); BtnPdfSave.ClearValue(Control.ForegroundProperty); }
    }

    private void PeRestore()
    {
        // Does nothing outside edit mode, and stops if PdfEditGuard returns false.
        if (!pdfEditMode) return;
        if (!PdfEditGuard()) return;
        ExitPdfEdit(true);
    }

    private void PeSaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (pe == null || peFile == null) return;
        var dlg = new Win32Dlg.SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(peFile) + " (modificato).pdf",
            InitialDirectory = Path.GetDirectoryName(peFile),
            OverwritePrompt = true
        };
        // A cancelled dialog leaves everything as it was.
        if (dlg.ShowDialog(OwnerWindow) != true) return;
        // stesso file: e' un salvataggio normale
        if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(peFile), StringComparison.OrdinalIgnoreCase))
        {
            SavePdfEdit(true);
            return;
        }
        // Writing to a different path leaves peFile, pdfCache and the dirty state untouched, then
        // leaves edit mode and flashes the new file name.
        try
        {
            pe.SaveTo(dlg.FileName);
            FileSaved?.Invoke(dlg.FileName);
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile salvare il PDF: " + ex.Message, "Nice Explorer",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ExitPdfEdit(true);
        Flash("Salvato: " + Path.GetFileName(dlg.FileName));
    }

    private void PeExit_Click(object sender, RoutedEventArgs e)
    {
        if (!PdfEditGuard()) return;
        ExitPdfEdit(true);
    }

    /// <summary>Aggiorna i pulsanti e l'asterisco nel titolo secondo lo stato di modifica.</summary>
    private void PeMarkDirty()
    {
        // One trailing asterisk is stripped before it is added back, so repeated calls never stack
        // marks: "doc.pdf *" becomes "doc.pdf" and then "doc.pdf *" again while dirty.
        bool dirty = pe?.Dirty == true;
        PeSetTopButtons();
        var cap = CaptionText.Text.TrimEnd();
        if (cap.EndsWith("*")) cap = cap.Substring(0, cap.Length - 1).TrimEnd();
        CaptionText.Text = dirty ? cap + " *" : cap;
        PeUpdateButtons();
    }

    private void PeUpdateButtons()
    {
        // Delete, copy, cut, duplicate and order need at least one selected object; undo follows
        // pe.CanUndo.
        BtnPeDelete.IsEnabled = BtnPeCopy.IsEnabled = BtnPeCut.IsEnabled =
            BtnPeDup.IsEnabled = BtnPeOrder.IsEnabled = PeSelection.Count > 0;
        BtnPeUndo.IsEnabled = pe?.CanUndo == true;
    }

    private void PeRefresh()
    {
        if (pe == null) return;
        // The first argument is the current pixel width, at least 16; the second is the larger of
        // that width and peRenderPx, also at least 16. For example, curPixelW 800.7 and peRenderPx
        // 1200 give Render(800, 1200).
        Img.Source = pe.Render(Math.Max(16, (int)curPixelW), Math.Max(16, Math.Max((int)curPixelW, peRenderPx)));
        SyncPeLayer();
        PeMarkDirty();
        PeSyncPanel();
    }

    private void PeSelect(PdfObj? o)
    {
        // Passing null clears the selection; any multi-selection is always dropped.
        peSel = o;
        peMulti.Clear();
        SyncPeLayer();
        PeSyncPanel();
        PeUpdateButtons();
    }

    private void PeSetSelection(List<PdfObj> list)
    {
        // Zero or one item goes through the single-selection path, so peMulti is only filled with
        // two or more objects.
        if (list.Count <= 1) { PeSelect(list.FirstOrDefault()); return; }
        peSel = null;
        peMulti.Clear();
        peMulti.AddRange(list);
        SyncPeLayer();
        PeSyncPanel();
        PeUpdateButtons();
    }

    private void PeDelete_Click(object sender, RoutedEventArgs e) => PeDeleteSelected();

    private void PeDeleteSelected()
    {
        var sel = PeSelection; if (pe == null || sel.Count == 0) return;
        try
        {
            // One object uses Delete and several use DeleteMany; on an exception the error is
            // shown and the selection is kept.
            if (sel.Count == 1) pe.Delete(sel[0]);
            else pe.DeleteMany(sel);
        }
        catch (Exception ex) { PeError(ex); return; }
        // The selection is cleared before the refresh, so the layer and the panel never point at
        // removed objects.
        peSel = null;
        peMulti.Clear();
        PeRefresh();
    }

    private void PeUndo_Click(object sender, RoutedEventArgs e) => PeUndo();

    private void PeUndo()
    {
        if (pe == null) return;
        try
        {
            // A false result means nothing was undone, so no refresh happens.
            if (!pe.Undo()) return;
        }
        catch (Exception ex) { PeError(ex); return; }
        peSel = null;
        peMulti.Clear();
        if (peLayer != null)
        {
            // The layer is given the session again and loses its hover target, so no object from
            // before the undo stays highlighted.
            peLayer.Session = pe;
            peLayer.Hover = null;
        }
        PeRefresh();
    }

    private void PeShowAll_Changed(object sender, RoutedEventArgs e)
    {
        if (peLayer == null) return;
        // The checkbox only sets the layer flag; InvalidateVisual forces the layer to redraw with
        // it.
        peLayer.ShowAll = PeShowAll.IsChecked == true;
        peLayer.InvalidateVisual();
    }

    private void PeError(Exception ex)
    {
        LocMessageBox.Show(OwnerWindow, "Operazione non riuscita: " + ex.Message, "Nice Explorer",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // --- Immagini e incolla ----------------------------------------------------

    private void PeImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Win32Dlg.OpenFileDialog
        {
            Title = "Scegli un'immagine",
            Filter = "Immagini|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.webp|Tutti i file|*.*"
        };
        if (dlg.ShowDialog(OwnerWindow) != true) return;
        try
        {
            BitmapSource bmp;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit so it is not held open, and Freeze
                // makes the bitmap immutable before it is handed to the session.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(dlg.FileName);
                bi.EndInit();
                bi.Freeze();
                bmp = bi;
            }
            catch { throw new InvalidOperationException("Formato immagine non supportato."); }
            PeAddImage(bmp);
        }
        catch (Exception ex) { PeError(ex); }
    }

    private void PePaste_Click(object sender, RoutedEventArgs e) => PePaste();

    /// <summary>Incolla: prima gli appunti interni, poi un'immagine, un file immagine
    /// o la prima riga di testo dagli appunti di sistema.</summary>
    private bool PePaste()
    {
        // The order of checks is: internal clips, a bitmap, the first file in the drop list with
        // an image extension, and finally the first line of text.
        if (PePasteInternal()) return true;
        try
        {
            if (Clipboard.ContainsImage())
            {
                var img = Clipboard.GetImage();
                if (img != null) { PeAddImage(img); return true; }
            }
            if (Clipboard.ContainsFileDropList())
            {
                // Only the first file with a matching extension is added; the others are ignored.
                foreach (var file in Clipboard.GetFileDropList().Cast<string>())
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff")
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.UriSource = new Uri(file);
                        bi.EndInit();
                        bi.Freeze();
                        PeAddImage(bi);
                        return true;
                    }
                }
            }
            if (Clipboard.ContainsText())
            {
                var txt = Clipboard.GetText().Trim();
                if (txt.Length > 0)
                {
                    // Only the first line is kept, with its carriage return and spaces trimmed:
                    // "Hello\r\nWorld" becomes "Hello".
                    PeAddText(txt.Split('\n')[0].Trim('\r', ' '));
                    return true;
                }
            }
        }
        catch (Exception ex) { PeError(ex); }
        // False means nothing usable was found or an error was already reported.
        return false;
    }

    /// <summary>Aggiunge un'immagine al centro della pagina, ridotta se troppo grande.</summary>
    private void PeAddImage(BitmapSource bmp)
    {
        if (pe == null) return;
        // Width is 0.75 of the pixel width, at least 24 and at most 40% of the page width, and
        // height keeps the aspect ratio. If the height exceeds 60% of the page height, it is
        // capped there and the width is recomputed. On a 595×842 page a 400×1000 px image gives w
        // = 238 and h = 595; since 595 > 505.2, h becomes 505.2 and w becomes 202.08. Math.Max(1,
        // …) avoids dividing by zero.
        double w = Math.Min(pe.PageW * 0.4, Math.Max(24, bmp.PixelWidth * 0.75));
        double h = w * bmp.PixelHeight / Math.Max(1, bmp.PixelWidth);
        if (h > pe.PageH * 0.6)
        {
            h = pe.PageH * 0.6;
            w = h * bmp.PixelWidth / Math.Max(1, bmp.PixelHeight);
        }
        var o = pe.AddImage(bmp, (pe.PageW - w) / 2, (pe.PageH - h) / 2, w, h);
        // peSel is set before the refresh so the panel sync inside it already shows the new
        // object; PeSelect then clears any multi-selection.
        peSel = o;
        PeRefresh();
        PeSelect(o);
    }

    private void BuildPeControls()
    {
        // The font list is built once and cached in peFonts. Its first entry has no file, and for
        // each system family the regular, bold and italic faces are tried. Only local .ttf files
        // are kept, each file once, so a style that resolves to an already listed file is skipped.
        // Errors on a single face are swallowed.
        if (peFonts == null)
        {
            var list = new List<PeFontItem> { new("Helvetica (PDF standard)", null) };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // di OGNI famiglia: normale, grassetto e corsivo (solo file .ttf, ognuno una volta)
            foreach (var fam in Fonts.SystemFontFamilies.OrderBy(f => f.Source, StringComparer.CurrentCultureIgnoreCase))
                foreach (var (suffix, sty, wt) in new[]
                    { ("", FontStyles.Normal, FontWeights.Normal),
                      (" Grassetto", FontStyles.Normal, FontWeights.Bold),
                      (" Corsivo", FontStyles.Italic, FontWeights.Normal) })
                try
                {
                    if (!new Typeface(fam, sty, wt, FontStretches.Normal).TryGetGlyphTypeface(out var gly)) continue;
                    var u = gly.FontUri; if (!u.IsFile) continue;
                    var file = u.LocalPath;
                    if (!file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!seen.Add(file)) continue;
                    list.Add(new PeFontItem(fam.Source + suffix, file));
                }
                catch { }
            peFonts = list;
        }
        // Repopulating the combo box fires selection events; peFilling stops them from editing the
        // selected object.
        peFilling = true;
        PeFont.Items.Clear();
        foreach (var f in peFonts) PeFont.Items.Add(f);
        // Arial is preferred when present, otherwise the first entry.
        PeFont.SelectedItem = peFonts.FirstOrDefault(f => f.Name == "Arial") ?? peFonts[0];
        // Selettori di colore: creati una volta sola
        if (peTextColor == null)
        {
            // The three pickers are created on the first call only; later calls reuse them, and
            // the stroke width default is set only at creation.
            peTextColor = new PeColorPicker("Colore del testo", false, 0x000000);
            peTextColor.Picked += v => PeTextColorPicked(v);
            peTextColor.DropperRequested += () => PeStartDropper(peTextColor);
            PeTextColorHost.Child = peTextColor;

            peFillColor = new PeColorPicker("Colore di riempimento", true, 0xCFE8FF);
            peFillColor.Picked += v => PeApplyShape();
            peFillColor.DropperRequested += () => PeStartDropper(peFillColor);
            PeFillHost.Child = peFillColor;

            peStrokeColor = new PeColorPicker("Colore del bordo", true, 0x0033CC);
            peStrokeColor.Picked += v => PeApplyShape();
            peStrokeColor.DropperRequested += () => PeStartDropper(peStrokeColor);
            PeStrokeHost.Child = peStrokeColor;
            PeStrokeW.Text = "2";
        }
        // Size and text are reset on every call.
        PeSize.Text = "18";
        PeText.Text = "";
        peFilling = false;
    }

    /// <summary>L'oggetto di testo attualmente selezionato (null se non c'e').</summary>
    private PdfObj? SelectedTextObj => peSel?.Kind == 1 ? peSel : null;

    /// <summary>
    /// Null for the entry without a file or when nothing is selected.
    /// </summary>
    private string? PeFontFile => (PeFont.SelectedItem as PeFontItem)?.File;
    /// <summary>
    /// 0 until the text picker has been created.
    /// </summary>
    private uint PeRgb => peTextColor?.Value ?? 0;

    private double PeSizePt
    {
        get
        {
            // Commas are turned into dots and the text is parsed invariantly, so "12,5" and "12.5"
            // both give 12.5; unreadable text gives 18, and the result is clamped to 1–400, so
            // "1000" gives 400.
            if (!double.TryParse(PeSize.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double v)) v = 18;
            return Math.Clamp(v, 1, 400);
        }
    }

    private void PeAddText_Click(object sender, RoutedEventArgs e) => PeAddText("Testo");

    private void PeAddText(string text)
    {
        if (pe == null) return;
        try
        {
            // Placed 40 units left of the page centre at mid height, using the panel's font, size
            // and colour; the text box then gets focus with all text selected, so typing replaces
            // it.
            var o = pe.AddText(text, PeFontFile, PeSizePt, PeRgb, pe.PageW / 2 - 40, pe.PageH / 2);
            PeRefresh();
            PeSelect(o);
            PeText.Focus();
            PeText.SelectAll();
        }
        catch (Exception ex) { PeError(ex); }
    }

    /// <summary>Mostra nel pannello di sinistra le proprieta' dell'oggetto selezionato.</summary>
    private void PeSyncPanel()
    {
        var t = peSel?.Kind == 1;          // oggetto di testo
        peFilling = true;
        try
        {
            PeText.IsEnabled = t;
            if (t)
            {
                PeText.Text = peSel!.Text ?? "";
                // When the stored font size is 2 or less, it is estimated as height / 1.2; a
                // height of 24 gives 20. The shown value is rounded and at least 1.
                double px = peSel.FontSize > 2 ? peSel.FontSize : Math.Round(peSel.Height / 1.2);
                PeSize.Text = Math.Max(1, Math.Round(px)).ToString();
                peTextColor?.SetValue(peSel.Color, false);
            }
            // colori di riempimento/bordo: si mostrano solo per le forme
            bool shape = peSel?.Kind == 2;
            PeShapeGroup.Visibility = shape ? Visibility.Visible : Visibility.Collapsed;
            // The text group stays visible for anything that is not a shape, including an empty
            // selection, but the text box is enabled only for text objects.
            PeTextGroup.Visibility = shape ? Visibility.Collapsed : Visibility.Visible;
            if (shape)
            {
                peFillColor?.SetValue(peSel!.Fill, false);
                peStrokeColor?.SetValue(peSel!.Stroke, false);
                // A shape without a stroke shows "1" in the width field.
                PeStrokeW.Text = peSel!.Stroke != null ? Math.Round(peSel.StrokeWidth, 2).ToString() : "1";
            }
        }
        finally { peFilling = false; }
    }

    private void PeText_Changed(object sender, TextChangedEventArgs e)
    {
        if (peFilling || SelectedTextObj == null) return;
        // Debounce: the timer is created once, and removing the handler before adding it keeps it
        // attached exactly once. Stop then Start restarts the 300 ms countdown, so PeApplyText
        // runs 300 ms after the last keystroke.
        peTextTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        peTextTimer.Tick -= PeTextTick;
        peTextTimer.Tick += PeTextTick;
        peTextTimer.Stop();
        peTextTimer.Start();
    }

    /// <summary>
    /// Stopping first makes each burst of typing apply once.
    /// </summary>
    private void PeTextTick(object? s, EventArgs e) { peTextTimer?.Stop(); PeApplyText(); }

    private void PeStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Font changes apply at once, without the typing delay.
        if (!peFilling && SelectedTextObj != null) PeApplyText();
    }

    private void PeTextColorPicked(uint? v)
    {
        // Ignored without a session, without a colour or without a selected text object.
        if (pe == null || v == null || SelectedTextObj == null) return;
        try { pe.SetTextColor(SelectedTextObj, v.Value); } catch (Exception ex) { PeError(ex); return; }
        PeRefresh();
    }

    private void PeAddRect_Click(object sender, RoutedEventArgs e)
    {
        if (pe == null) return;
        try
        {
            // riquadro azzurro con bordo blu al centro della pagina (i colori si cambiano dopo)
            var o = pe.AddRect(pe.PageW / 2 - 80, pe.PageH / 2 - 45, 160, 90, 0xCFE8FF, 0x0033CC, 2);
            PeRefresh();
            PeSelect(o);
        }
        catch (Exception ex) { PeError(ex); }
    }

    /// <summary>La larghezza del tratto scritta nel campo (1 se non e' un numero valido).</summary>
    private double PeStrokeWidth
    {
        get
        {
            // Parsed like the size field; unreadable text gives 1, clamped to 0.1–100.
            if (!double.TryParse(PeStrokeW.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double v)) v = 1;
            return Math.Clamp(v, 0.1, 100);
        }
    }

    private void PeApplyShape()
    {
        // Applies only to a selected shape and never while the panel is being filled.
        if (peFilling || pe == null || peSel == null || peSel.Kind != 2) return;
        try { pe.SetPathStyle(peSel, peFillColor?.Value, peStrokeColor?.Value, PeStrokeWidth); }
        catch (Exception ex) { PeError(ex); return; }
        PeRefresh();
    }

    private void PeStrokeW_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the width and marks the key handled.
        if (e.Key == Key.Enter) { PeApplyShape(); e.Handled = true; }
    }

    private void PeStrokeW_LostFocus(object sender, RoutedEventArgs e)
    {
        // applica solo se il valore e' cambiato rispetto all'oggetto
        if (peSel is { Kind: 2 } s && Math.Abs(PeStrokeWidth - s.StrokeWidth) > 0.01 && s.Stroke != null)
            PeApplyShape();
    }

    // --- Contagocce ------------------------------------------------------------

    /// <summary>Attiva il contagocce per il selettore target (un click sulla pagina
    /// campiona il colore in quel punto e lo applica al selettore).</summary>
    private void PeStartDropper(PeColorPicker target)
    {
        // The target picker is stored, and the hint and the cross cursor show that the page is in
        // dropper mode; PeEndDropper reverses all three.
        peDropTarget = target;
        PeHint.Visibility = Visibility.Visible;
        ImgHost.Cursor = Cursors.Cross;
    }

    private void PeEndDropper()
    {
        peDropTarget = null;
        PeHint.Visibility = Visibility.Collapsed;
        ImgHost.Cursor = Cursors.Arrow;
    }

    /// <summary>The colour of the pixel under pt (in image units, like the edit layer); null
    /// outside the page or when the source has no pixels.</summary>
    private uint? PeSampleColor(Point pt)
    {
        if (Img.Source is not BitmapSource bs) return null;
        // A page rendered sharper than its layout size (after a zoom) has more pixels per unit.
        double k = curPixelW > 0 ? bs.PixelWidth / curPixelW : 1;
        // k maps layout units to bitmap pixels: with curPixelW 600 and a 1200 px wide bitmap, k =
        // 2 and the point (10.4, 20.7) becomes pixel (20, 41). Floor sends any negative coordinate
        // below 0, which the next check rejects.
        int px = (int)Math.Floor(pt.X * k), py = (int)Math.Floor(pt.Y * k);
        if (px < 0 || py < 0 || px >= bs.PixelWidth || py >= bs.PixelHeight) return null;
        try
        {
            // The single pixel is converted to Bgra32 so the byte order is known (blue, green,
            // red, alpha); alpha is dropped and the rest is packed as red<<16 | green<<8 | blue.
            var crop = new CroppedBitmap(bs, new Int32Rect(px, py, 1, 1));
            var fmt = new FormatConvertedBitmap(crop, PixelFormats.Bgra32, null, 0);
            var buf = new byte[4];
            fmt.CopyPixels(buf, 4, 0);
            return ((uint)buf[2] << 16) | ((uint)buf[1] << 8) | buf[0];
        }
        catch { return null; }
    }

    // --- Copia / taglia / duplica / ordine -----------------------------------

    private void PeCopy_Click(object sender, RoutedEventArgs e) => PeCopy(false);
    private void PeCut_Click(object sender, RoutedEventArgs e) => PeCopy(true);
    private void PeDuplicate_Click(object sender, RoutedEventArgs e) => PeDuplicate();

    private void PeOrder_Click(object sender, RoutedEventArgs e)
    {
        if (peSel == null) return;
        // The menu opens below the button; each item shows its label with an italic key hint and
        // calls PeReorder with 3 for front, 2 for forward, 1 for backward and 0 for back.
        var m = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void AddOrderItem(string h, int mode, string? k)
        {
            var t = new TextBlock { Text = h }; if (k != null) { t.Text += "   "; t.Inlines.Add(new Italic(new Run(k))); }
            var it = new MenuItem { Header = t }; it.Click += (a, b) => PeReorder(mode); m.Items.Add(it);
        }
        AddOrderItem("In primo piano", 3, "Home");
        AddOrderItem("Più avanti", 2, "Pag↑");
        AddOrderItem("Più indietro", 1, "Pag↓");
        AddOrderItem("In fondo", 0, "Fine");
        m.IsOpen = true;
    }

    private void PeReorder(int mode)
    {
        var sel = PeSelection; if (pe == null || sel.Count == 0) return;
        List<PdfObj>? l;
        // ReorderMany returns the moved objects, and they become the new selection after the
        // refresh.
        try { l = pe.ReorderMany(sel, mode); }
        catch (Exception ex) { PeError(ex); return; }
        PeRefresh();
        PeSetSelection(l);
    }

    /// <summary>Cattura gli oggetti selezionati per gli appunti interni; null se
    /// nessuno si puo' copiare.</summary>
    private List<PdfClip>? PeCapture()
    {
        var sel = PeSelection; if (pe == null || sel.Count == 0) return null;
        var parts = new List<PdfClip>();
        try
        {
            // Objects for which Capture returns null are skipped; if none remain, a message is
            // shown and null is returned.
            foreach (var o in sel)
            {
                var p = pe.Capture(o);
                if (p != null) parts.Add(p);
            }
        }
        catch (Exception ex) { PeError(ex); return null; }
        if (parts.Count == 0) { LocMessageBox.Show(OwnerWindow, "Questo elemento non si puo' copiare: puoi spostarlo, ridimensionarlo o eliminarlo.", "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information); return null; }
        return parts;
    }

    /// <summary>Copia (o taglia) gli oggetti selezionati; se e' uno solo, negli appunti
    /// di sistema va anche la sua immagine o il suo testo.</summary>
    private void PeCopy(bool cut)
    {
        var parts = PeCapture(); if (parts == null) return;
        peClips = parts;
        // peClipN is the next paste step: after a cut the first paste lands in place (offset 0);
        // after a copy it is shifted 14, then 28, 42 and so on.
        peClipN = cut ? 0 : 1;
        try
        {
            // Only a single item also goes to the system clipboard, as an image or as the text of
            // one text object; failures here are ignored because the internal copy is already
            // stored.
            if (parts.Count == 1 && parts[0].Image != null) Clipboard.SetImage(parts[0].Image!);
            else if (parts.Count == 1 && parts[0].Kind == 1 && !string.IsNullOrEmpty(parts[0].Text)) Clipboard.SetText(parts[0].Text!);
        }
        catch { }
        // The sequence number is read after this code's own clipboard write, so that write does
        // not block the internal paste.
        peClipSeq = GetClipboardSequenceNumber();
        if (cut) PeDeleteSelected();
    }

    private void PePasteClips(List<PdfClip> parts, double off)
    {
        if (pe == null) return;
        try
        {
            // Each clip is pasted shifted by (off, -off), using the font file chosen in the panel;
            // the added objects become the selection.
            var added = parts.Select(p => pe.Paste(p, off, -off, PeFontFile)).ToList();
            PeRefresh();
            PeSetSelection(added);
        }
        catch (Exception ex) { PeError(ex); }
    }

    private void PeDuplicate()
    {
        var parts = PeCapture(); if (parts == null) return;
        // Duplicating always shifts by 14 and leaves peClips and the clipboard untouched.
        PePasteClips(parts, 14);
    }

    /// <summary>Incolla dagli appunti interni, se gli appunti di sistema non sono
    /// cambiati dall'ultima copia; ogni incolla successivo si sposta un po' di piu'.</summary>
    private bool PePasteInternal()
    {
        // Internal clips are used only while the system clipboard sequence number matches the one
        // saved at copy time; otherwise PePaste moves on to the system clipboard.
        if (pe == null || peClips == null || GetClipboardSequenceNumber() != peClipSeq) return false;
        PePasteClips(peClips, 14 * peClipN++);
        return true;
    }

    private void PeSize_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the size field applies at once to a selected text object.
        if (e.Key == Key.Enter && SelectedTextObj != null) { PeApplyText(); e.Handled = true; }
    }
}
