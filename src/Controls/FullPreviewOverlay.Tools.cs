/*
 * Provides the preview's image tools: a crop rectangle drawn and reshaped with the mouse, resize,
 * rotate and flip, levels, OCR to a text file, and translation of the text in the image. Crop
 * state lives in host coordinates in cropHost, hasCrop and cropRatio. CropMouseMove rebuilds the
 * rectangle from cropOrig and cropGrab according to cropDrag. UpdateCropVisual then places the
 * rectangle and its handles, and CropPixels maps the rectangle into imgWork pixels through
 * ImgMatrix for ApplyCrop. Each tool first ends crop or erase mode and fetches the working image
 * with GetWorkAsync; OCR and translation read the language that the language menu saves just
 * before starting them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Strumenti di modifica immagine dell'anteprima: ritaglio, ridimensionamento, rotazione e OCR.</summary>
public partial class FullPreviewOverlay
{
    /// <summary>Rettangolo trascinato dall'ancora a <paramref name="p"/>. Se c'è un rapporto, adatta la forma a <paramref name="a"/> come fa il formato.</summary>
    private Rect RectFromAnchor(Point a, Point p)
    {
        var c = ImageBounds();
        // The signed offsets give the drag direction, and the absolute values give the size, so
        // the anchor stays the fixed corner whichever way the pointer moves.
        double w = p.X - a.X, h = p.Y - a.Y;
        double ww = Math.Abs(w), hh = Math.Abs(h);
        bool posX = w >= 0, posY = h >= 0;
        if (cropRatio > 0)
        {
            // With ratio 1.5, a drag of 30 wide by 40 high gives ww = max(30, 60) = 60 and hh =
            // 40, so the box grows to cover the pointer instead of shrinking.
            ww = Math.Max(ww, hh * cropRatio);              // la forma si allarga seguendo il trascinamento: area stabile, il bordo lontano resta fisso
            hh = ww / cropRatio;
            // If ww exceeds the room between the anchor and the image edge, both sides shrink
            // together to keep the ratio. For example, rx = 50 with ratio 1.5 gives ww = 50 and hh
            // ≈ 33.3. Without a ratio no clamping happens here, and callers pass an already
            // clamped point.
            var rx = posX ? c.Right - a.X : a.X - c.Left;   // spazio disponibile da quel lato fino al bordo dell'immagine
            var ry = posY ? c.Bottom - a.Y : a.Y - c.Top;
            if (ww > rx) { ww = rx; hh = ww / cropRatio; }
            if (hh > ry) { hh = ry; ww = hh * cropRatio; }
        }
        // For a negative direction the origin moves back by the size, so the anchor ends up on the
        // far corner. Math.Max keeps the sizes non-negative, because a WPF Rect rejects negative
        // width or height.
        return new Rect(posX ? a.X : a.X - ww, posY ? a.Y : a.Y - hh, Math.Max(0, ww), Math.Max(0, hh));
    }

    // ================= ritaglio =================

    private void CropMouseMove(MouseEventArgs e)
    {
        // The raw position is kept for moving, so the offset from the grab point is exact. The
        // clamped p is used for resizing, so edges never pass the image bounds.
        var pos = e.GetPosition(ImgHost);
        var c = ImageBounds();
        var p = ClampToImage(pos);
        // Every case starts from the rectangle as it was when the drag began, not from the
        // previous move, so rounding and clamping never accumulate.
        var o = cropOrig;
        double cx = o.X + o.Width / 2, cy = o.Y + o.Height / 2;
        // Starting from the current rectangle means a cropDrag value with no case here leaves the
        // selection unchanged.
        var r = cropHost;
        switch (cropDrag)
        {
            case CropDrag.New:
                r = RectFromAnchor(cropGrab, p);
                break;
            case CropDrag.Move:
                // The box moves by the pointer's travel since the grab and is kept fully inside
                // the image. With bounds 0–400, width 100, X 50, grab 60 and pointer 500, X =
                // clamp(490, 0, 300) = 300. Math.Clamp needs the box to be no wider or taller than
                // the image.
                r = new Rect(Math.Clamp(o.X + pos.X - cropGrab.X, c.Left, c.Right - o.Width),
                             Math.Clamp(o.Y + pos.Y - cropGrab.Y, c.Top, c.Bottom - o.Height), o.Width, o.Height);
                break;
            // Corner drags reuse the new-rectangle logic, with the corner opposite the dragged one
            // as the fixed anchor.
            case CropDrag.NW: r = RectFromAnchor(new Point(o.Right, o.Bottom), p); break;
            case CropDrag.NE: r = RectFromAnchor(new Point(o.Left, o.Bottom), p); break;
            case CropDrag.SW: r = RectFromAnchor(new Point(o.Right, o.Top), p); break;
            case CropDrag.SE: r = RectFromAnchor(new Point(o.Left, o.Top), p); break;
            case CropDrag.E:   // mediano a destra: cambia la larghezza, il bordo sinistro resta
            {
                // The width stays between MinCrop and the room to the right. The outer Math.Max
                // keeps the upper bound at least MinCrop, so Clamp never gets min > max.
                var w = Math.Clamp(p.X - o.Left, MinCrop, Math.Max(MinCrop, c.Right - o.Left));
                if (cropRatio > 0)
                {
                    var hh = w / cropRatio;
                    // With a ratio the height grows evenly around the original centre, so it is
                    // capped at twice the smaller gap to the top or bottom. With cy = 100, top 0
                    // and bottom 150, maxH = 100; a width of 300 at ratio 2 is cut to 200 by 100.
                    var maxH = 2 * Math.Min(cy - c.Top, c.Bottom - cy);
                    if (hh > maxH) { hh = maxH; w = hh * cropRatio; }
                    r = new Rect(o.Left, cy - hh / 2, w, hh);
                }
                else r = new Rect(o.Left, o.Top, w, o.Height);
                break;
            }
            case CropDrag.W:   // mediano a sinistra: cambiano larghezza e posizione
            {
                // This mirrors the east edge: the right edge is fixed, and the width is measured
                // back from it toward the pointer.
                var w = Math.Clamp(o.Right - p.X, MinCrop, Math.Max(MinCrop, o.Right - c.Left));
                if (cropRatio > 0)
                {
                    var hh = w / cropRatio;
                    var maxH = 2 * Math.Min(cy - c.Top, c.Bottom - cy);
                    if (hh > maxH) { hh = maxH; w = hh * cropRatio; }
                    r = new Rect(o.Right - w, cy - hh / 2, w, hh);
                }
                else r = new Rect(o.Right - w, o.Top, w, o.Height);
                break;
            }
            case CropDrag.S:   // mediano in basso: cambia l'altezza, il bordo superiore resta
            {
                // The vertical counterpart of the east case: the top edge is fixed, and with a
                // ratio the width grows evenly around the original horizontal centre.
                var hh = Math.Clamp(p.Y - o.Top, MinCrop, Math.Max(MinCrop, c.Bottom - o.Top));
                if (cropRatio > 0)
                {
                    var w = hh * cropRatio;
                    var maxW = 2 * Math.Min(cx - c.Left, c.Right - cx);
                    if (w > maxW) { w = maxW; hh = w / cropRatio; }
                    r = new Rect(cx - w / 2, o.Top, w, hh);
                }
                else r = new Rect(o.Left, o.Top, o.Width, hh);
                break;
            }
            case CropDrag.N:   // mediano in alto: cambiano altezza e posizione
            {
                // This mirrors the south edge: the bottom stays fixed, and the top follows the
                // pointer.
                var hh = Math.Clamp(o.Bottom - p.Y, MinCrop, Math.Max(MinCrop, o.Bottom - c.Top));
                if (cropRatio > 0)
                {
                    var w = hh * cropRatio;
                    var maxW = 2 * Math.Min(cx - c.Left, c.Right - cx);
                    if (w > maxW) { w = maxW; hh = w / cropRatio; }
                    r = new Rect(cx - w / 2, o.Bottom - hh, w, hh);
                }
                else r = new Rect(o.Left, o.Bottom - hh, o.Width, hh);
                break;
            }
        }
        cropHost = r;
        // During the drag any box of at least one unit counts as a selection. The MinCrop limit is
        // enforced only when the mouse is released.
        hasCrop = r.Width >= 1 && r.Height >= 1;
        UpdateCropVisual();
    }

    private void CropMouseUp()
    {
        cropDragging = false;
        cropDrag = CropDrag.None;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
        // On release, a box smaller than MinCrop on either side is discarded, for example after a
        // simple click without a drag.
        if (hasCrop && (cropHost.Width < MinCrop || cropHost.Height < MinCrop)) { hasCrop = false; UpdateCropVisual(); }
    }

    private void CropRatio_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the handler running before the named controls are assigned.
        if (CropInfo == null || CropRatioBox == null) return;
        if (CropRatioBox.SelectedItem is not ComboBoxItem sel) return;
        var tag = sel.Tag as string ?? "0";
        var parts = tag.Split(':');
        // The item Tag is read as "w:h", so "16:9" gives about 1.78. A missing tag, a malformed
        // tag or a zero denominator gives 0, which means a free shape.
        cropRatio = parts.Length == 2 && double.TryParse(parts[0], out var rw) && double.TryParse(parts[1], out var rh) && rh > 0 ? rw / rh : 0;
        // Outside crop mode, or with a free ratio, the existing box is left as it is and only
        // redrawn.
        if (!cropMode || cropRatio <= 0) { UpdateCropVisual(); return; }
        // adatta il riquadro esistente (o ne crea uno centrato) al nuovo rapporto
        var c = ImageBounds();
        // No usable image area yet, so there is nothing to fit the box into.
        if (c.Width <= 0) return;
        double w, hh;
        // An existing box keeps its centre and becomes the largest box of the new ratio that fits
        // inside it. For example, 200×200 at ratio 2 becomes 200×100, so it stays within the old
        // box.
        if (hasCrop) { w = Math.Min(cropHost.Width, cropHost.Height * cropRatio); double cx, cy; cx = cropHost.X + cropHost.Width / 2; cy = cropHost.Y + cropHost.Height / 2; hh = w / cropRatio; cropHost = new Rect(cx - w / 2, cy - hh / 2, w, hh); }
        else { w = Math.Min(c.Width * 0.8, c.Height * 0.8 * cropRatio); var cx = c.X + c.Width / 2; var cy = c.Y + c.Height / 2; hh = w / cropRatio; cropHost = new Rect(cx - w / 2, cy - hh / 2, w, hh); }
        hasCrop = true;
        UpdateCropVisual();
    }

    private void UpdateCropVisual()
    {
        if (!hasCrop)
        {
            CropRect.Visibility = Visibility.Collapsed;
            foreach (var h in cropHandles) h.Visibility = Visibility.Collapsed;
            CropInfo.Text = "Trascina sull'immagine per disegnare il riquadro";
            return;
        }
        var r = cropHost;
        System.Windows.Controls.Canvas.SetLeft(CropRect, r.X); System.Windows.Controls.Canvas.SetTop(CropRect, r.Y);
        CropRect.Width = r.Width; CropRect.Height = r.Height;
        CropRect.Visibility = Visibility.Visible;
        // The handles are ordered NW, N, NE, W, E, SW, S, SE, matching the corners and edge
        // midpoints in xs and ys.
        var xs = new[] { r.Left, r.Left + r.Width / 2, r.Right, r.Left, r.Right, r.Left, r.Left + r.Width / 2, r.Right };
        var ys = new[] { r.Top, r.Top, r.Top, r.Top + r.Height / 2, r.Top + r.Height / 2, r.Bottom, r.Bottom, r.Bottom };
        for (int i = 0; i < cropHandles.Count && i < 8; i++)
        {
            System.Windows.Controls.Canvas.SetLeft(cropHandles[i], xs[i] - 5); System.Windows.Controls.Canvas.SetTop(cropHandles[i], ys[i] - 5);
            cropHandles[i].Visibility = Visibility.Visible;
        }
        var px = CropPixels();
        // CropPixels returns an empty rectangle when the area is under 2 pixels, so the prompt is
        // shown again instead of a size.
        CropInfo.Text = px.Width > 0 ? $"Ritaglio: {px.Width} x {px.Height} px  (Invio per applicare)" : "Trascina sull'immagine per disegnare il riquadro";
    }

    /// <summary>Area scelta, in pixel dell'immagine corrente, già al riparo dai bordi.</summary>
    private Int32Rect CropPixels()
    {
        if (!hasCrop || imgWork == null || curPixelW <= 0 || curPixelH <= 0) return default;
        // ImgMatrix maps the displayed image into host space: M11 is its scale and the offsets are
        // its translation. A non-positive scale cannot be inverted.
        var m = ImgMatrix.Matrix;
        if (m.M11 <= 0) return default;
        // sx and sy convert the displayed image units into imgWork pixels, which covers a working
        // image whose resolution differs from the one displayed.
        double sx = imgWork.PixelWidth / curPixelW, sy = imgWork.PixelHeight / curPixelH;
        // This undoes the offset and the scale, then applies sx. With X = 150, OffsetX = 50, M11 =
        // 0.5 and sx = 2, x = 100 / 0.5 × 2 = 400.
        int x = (int)Math.Round((cropHost.X - m.OffsetX) / m.M11 * sx);
        int y = (int)Math.Round((cropHost.Y - m.OffsetY) / m.M11 * sy);
        int w = (int)Math.Round(cropHost.Width / m.M11 * sx);
        int h = (int)Math.Round(cropHost.Height / m.M11 * sy);
        // The origin is pulled inside the image, and the size is then trimmed so the area ends at
        // the image edge at most.
        x = Math.Clamp(x, 0, imgWork.PixelWidth - 1);
        y = Math.Clamp(y, 0, imgWork.PixelHeight - 1);
        w = Math.Min(w, imgWork.PixelWidth - x);
        h = Math.Min(h, imgWork.PixelHeight - y);
        // An area under 2 pixels on either side returns default, whose zero width callers treat as
        // no selection.
        return w < 2 || h < 2 ? default : new Int32Rect(x, y, w, h);
    }

    private void ApplyCrop()
    {
        // Computed before EndCrop, because CropPixels reads crop state such as hasCrop.
        var r = CropPixels();
        if (imgWork == null || r.Width <= 0) { CropInfo.Text = "Disegna prima il riquadro da ritagliare"; return; }
        var src = imgWork;
        EndCrop();
        try { SetWork(ImageEdit.Crop(src, r)); }
        catch (Exception ex) { LocMessageBox.Show(OwnerWindow, "Impossibile ritagliare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ================= ridimensionamento =================

    private async void Resize_Click(object sender, RoutedEventArgs e)
    {
        if (cropMode) EndCrop();
        EndErase();
        var wk = await GetWorkAsync();
        if (wk == null) return;
        var dlg = new ResizeDialog(wk.PixelWidth, wk.PixelHeight, OwnerWindow);
        if (dlg.ShowDialog() != true) return;
        // A chosen AI factor takes precedence, and the manually entered size is ignored.
        if (dlg.AiFactor > 0) { await RunUpscaleAsync(dlg.AiFactor); return; }
        // The same size as the current image does nothing, so no new working image is set.
        if (dlg.NewWidth == wk.PixelWidth && dlg.NewHeight == wk.PixelHeight) return;
        try { SetWork(ImageEdit.Resize(wk, dlg.NewWidth, dlg.NewHeight)); }
        catch (Exception ex) { LocMessageBox.Show(OwnerWindow, "Impossibile ridimensionare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Rotate_Click(object sender, RoutedEventArgs e)
    {
        if (cropMode) EndCrop();
        EndErase();
        // Checks only that an image can be obtained; each menu item fetches the working image
        // again when clicked.
        if (await GetWorkAsync() == null) return;
        var cm = new ContextMenu();
        FillRotateItems(cm);
        PopupMenu.Show(cm, BtnToolsToggle, PlacementMode.Bottom);
    }

    /// <summary>Voci del menu Ruota/Riflessione.</summary>
    private void FillRotateItems(ItemsControl host)
    {
        // Each item maps its tag to one transform in the click handler, so the menu text and the
        // operation are linked only by the tag.
        void Item(string h, string tag)
        {
            var it = new MenuItem();
            it.Header = LanguageManager.T(h);
            it.Tag = tag;
            it.Click += async (_, _) =>
            {
                // Takes the working image at click time, not when the menu is built, so it acts on
                // the image current at that moment (loaded first when nothing has edited it yet).
                var w = await GetWorkAsync();
                if (w == null) return;
                EndErase(); EndCrop();
                try
                {
                    // Any tag not listed falls through to a vertical flip; the items built below
                    // pass only the five known tags.
                    var res = tag switch
                    {
                        "R90" => ImageEdit.Rotate90(w, true),
                        "L90" => ImageEdit.Rotate90(w, false),
                        "180" => ImageEdit.Rotate180(w),
                        "FH" => ImageEdit.FlipH(w),
                        _ => ImageEdit.FlipV(w),
                    };
                    SetWork(res);
                }
                catch (Exception ex) { LocMessageBox.Show(OwnerWindow, "Impossibile applicare la rotazione: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
            host.Items.Add(it);
        }
        Item("Ruota di 90° a destra", "R90");
        Item("Ruota di 90° a sinistra", "L90");
        Item("Ruota di 180°", "180");
        host.Items.Add(new Separator());
        Item("Rifletti orizzontalmente", "FH");
        Item("Rifletti verticalmente", "FV");
    }

    // ================= regola i livelli =================

    private async void Levels_Click(object sender, RoutedEventArgs e)
    {
        if (cropMode) EndCrop();
        EndErase();
        var wk = await GetWorkAsync();
        if (wk == null) return;
        // istogramma e anteprima partono da una copia ridotta: bastano per giudicare e rende la finestra reattiva
        BitmapSource basePx = wk;
        int maxSide = Math.Max(wk.PixelWidth, wk.PixelHeight);
        // A 4000×3000 image gives s = 0.35 and a 1400×1050 copy used for the histogram and the
        // live preview.
        if (maxSide > 1400)
        {
            double s = 1400.0 / maxSide;
            basePx = ImageEdit.Resize(wk, Math.Max(1, (int)(wk.PixelWidth * s)), Math.Max(1, (int)(wk.PixelHeight * s)));
        }
        var bgraBase = ImageEdit.ToBgra(basePx);
        var px = ImageEdit.Pixels(bgraBase);
        int sw = bgraBase.PixelWidth, sh = bgraBase.PixelHeight;
        var hist = ImageEdit.Histograms(px);
        // l'anteprima mostra subito la copia ridotta
        ShowFull(ImageEdit.FromPixels(px, sw, sh));

        // Every change in the dialog redraws the preview from the reduced pixel buffer, so the
        // full image is not processed until confirmed.
        var dlg = new LevelsDialog(hist, m => ShowFull(LevelsPreview(px, sw, sh, m)), OwnerWindow);
        // Cancelling, or leaving the levels unchanged, puts the full image back on screen and
        // commits nothing.
        if (dlg.ShowDialog() != true || dlg.Model.IsIdentity) { ShowFull(wk); return; }
        // ricalcolo sull'immagine piena (l'anteprima è identica ma con le dimensioni ridotte)
        try
        {
            var full = ImageEdit.ToBgra(wk);
            var fpx = ImageEdit.Pixels(full);
            // The confirmed model's lookup tables are applied to the full-resolution pixels, so
            // the saved result matches the preview at full size.
            dlg.Model.Luts(out var lr, out var lg, out var lb);
            ImageEdit.ApplyLuts(fpx, lr, lg, lb);
            SetWork(ImageEdit.FromPixels(fpx, full.PixelWidth, full.PixelHeight));
        }
        catch (Exception ex) { ShowFull(wk); LocMessageBox.Show(OwnerWindow, "Impossibile applicare i livelli: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ================= sostituzione del testo nell'immagine =================

    private void ClearTranslation()
    {
        transOn = false;
        TransLayer.Children.Clear();
        TransLayer.Visibility = Visibility.Collapsed;
        UpdateTranslateButton();
    }

    private void UpdateTranslateButton()
    {
        // When an overlay is shown, the button gets the SelectBgBrush highlight. Otherwise the
        // local background is cleared, so the style's default applies.
        BtnTranslate.Content = LanguageManager.T(transOn ? "Traduci" : "Traduci ▾");
        if (transOn) BtnTranslate.SetResourceReference(BackgroundProperty, "SelectBgBrush");
        else BtnTranslate.ClearValue(BackgroundProperty);
    }

    private void TranslateImage_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a translation is shown removes it instead of translating again.
        if (transOn) { ClearTranslation(); return; }
        // transReplace is read when the language is chosen, so toggling the replace item in the
        // same menu first affects that run.
        ShowLangMenu(BtnToolsToggle, () => RunTranslateAsync(transReplace), withReplace: true);
    }

    /// <summary>Menu "Cambia lingua": attiva, altre lingue installate, l'opzione di sostituzione nell'immagine.</summary>
    private void ShowLangMenu(UIElement anchor, Func<Task> run, bool withReplace)
    {
        var cm = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        FillLangItems(cm, run, withReplace);
        PopupMenu.Show(cm, anchor, PlacementMode.Bottom);
    }

    /// <summary>Lingue attive, altre installate e l'opzione di sostituzione — inseribili in un menù contestuale o a comparsa.</summary>
    private void FillLangItems(ItemsControl cm, Func<Task> run, bool withReplace)
    {
        // First would throw for an unknown code, so callers pass only "auto" or a code validated
        // against Languages.
        string NameOf(string code) => code == "auto"
            ? LanguageManager.T("Automatica (lingue di Windows)")
            : TesseractOcr.Languages.First(q => q.Code == code).Name;

        string cur = AppSettingsStore.Load().OcrLanguage;
        // A saved language that is no longer in the list falls back to "auto".
        if (cur != "auto" && !TesseractOcr.Languages.Any(l => l.Code == cur)) cur = "auto";
        // The active language comes first and checked, and it is left out of the lists below so it
        // does not appear twice.
        Option(NameOf(cur), cur, true);
        cm.Items.Add(new Separator());
        // la lingua attiva sta già in cima: qui si scelgono le altre
        if (cur != "auto") Option(NameOf("auto"), "auto", false);
        foreach (var l in TesseractOcr.MainLanguages)
            if (l.Code != cur) Option(l.Name, l.Code, false);
        var more = new MenuItem { Header = LanguageManager.T("Altre lingue") };
        foreach (var l in TesseractOcr.MoreLanguages)
        {
            if (l.Code == cur) continue;
            var code = l.Code;
            var it = new MenuItem { Header = l.Name };
            it.Click += (_, _) => Choose(code);
            more.Items.Add(it);
        }
        // The submenu is added only when at least one other language remains in it.
        if (more.Items.Count > 0) cm.Items.Add(more);
        if (withReplace)
        {
            cm.Items.Add(new Separator());
            var rep = new MenuItem { Header = LanguageManager.T("Sostituisci il testo nell'immagine (modifica)"), IsCheckable = true, IsChecked = transReplace };
            // Only the field changes here; it takes effect when a language item then starts the
            // operation.
            rep.Click += (_, _) => { transReplace = rep.IsChecked; };
            cm.Items.Add(rep);
        }

        // voce della scelta lingua: la attiva è spuntata
        void Option(string head, string code, bool current)
        {
            var it = new MenuItem { Header = head, IsChecked = current };
            it.Click += (_, _) => Choose(code);
            cm.Items.Add(it);
        }

        // salva la lingua scelta e avvia l'operazione
        void Choose(string code)
        {
            var s = AppSettingsStore.Load();
            s.OcrLanguage = code;
            AppSettingsStore.Save(s);
            // The operation is started without awaiting, and the run methods report their failures
            // inside their own try blocks.
            _ = run();
        }
    }

    // ================= OCR: salva il testo in un .txt nella cartella dell'immagine =================

    /// <summary>Legge il testo dell'immagine e lo salva in un <c>.txt</c> con lo stesso nome nella stessa cartella.</summary>
    private void Ocr_Click(object sender, RoutedEventArgs e) =>
        ShowLangMenu(BtnToolsToggle, RunOcrAsync, withReplace: false);

    private async Task RunOcrAsync()
    {
        if (cropMode) EndCrop();
        EndErase();
        var wk = await GetWorkAsync();
        if (wk == null) return;
        var path = CurrentImagePath;
        // The path is kept to detect navigation while recognition runs; with no file path there is
        // nowhere to save the text.
        if (path == null) return;
        // Scegli automatica / Lingua: "auto" = riconoscimento di Windows; se è installato il Tesseract scaricabile serve quello
        var setting = AppSettingsStore.Load().OcrLanguage;
        // Only a code from the TesseractOcr language list is passed on; "auto" or anything else
        // becomes null.
        var installed = TesseractOcr.Languages.Any(l => l.Code == setting) ? setting : null;
        // When that language is not ready, the user is asked first, and refusing stops before any
        // work begins.
        if (installed != null && !TesseractOcr.IsReady(installed) &&
            LocMessageBox.Show(OwnerWindow, "Per leggere questa lingua serve scaricare il motore OCR (circa 8 MB, una volta sola). Scaricarlo ora?",
                "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var btn = BtnOcr;
        btn.IsEnabled = false; btn.Content = LanguageManager.T("Attendi...");
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Progress is created on the UI thread, so the messages reported during extraction
            // update the button on that thread.
            var prog = new Progress<string>(t => btn.Content = LanguageManager.T(t));
            var text = await ImageTranslate.ExtractTextAsync(wk, installed, prog);
            if (CurrentImagePath != path) return;   // nel frattempo l'utente è passato a un'altra immagine: il risultato non si riferisce più a quella aperta
            if (text.Length == 0)
            {
                LocMessageBox.Show(OwnerWindow, LanguageManager.T("Nessun testo trovato nell'immagine. Per cinese, giapponese, coreano e altre scritture serve installare in Windows la lingua con il riconoscimento del testo (Impostazioni > Ora e lingua > Lingua e area geografica > Aggiungi una lingua)."),
                    "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var folder = Path.GetDirectoryName(path)!;
            var baseName = Path.GetFileNameWithoutExtension(path);
            var target = Path.Combine(folder, baseName + ".txt");
            // photo.jpg produces photo.txt, or "photo (2).txt" and then "photo (3).txt" when
            // earlier files exist, so no existing file is overwritten.
            for (int n = 2; File.Exists(target); n++) target = Path.Combine(folder, $"{baseName} ({n}).txt");
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(target, text, new System.Text.UTF8Encoding(true));
            FileSaved?.Invoke(target);
            // ConfirmDiscardImage is asked only after the user accepts, because && stops at the
            // first false.
            if (LocMessageBox.Show(OwnerWindow, string.Format(LanguageManager.T("Creato il file di testo: {0}\n\nAprirlo ora?"), Path.GetFileName(target)),
                    "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
                && ConfirmDiscardImage())
            {
                // Mostra il .txt nella navigazione, accanto all'immagine: così dall'anteprima si può passare a immagine e testo
                var list = new List<string>(navPaths);
                // The navigation list is copied with the new file placed right after the current
                // image; Math.Min keeps the position within the list. With three items and index
                // 2, the file goes at 3 and is shown.
                list.Insert(Math.Min(index + 1, list.Count), target);
                ShowFolderItem(list, Math.Min(index + 1, list.Count - 1));
            }
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, string.Format(LanguageManager.T("OCR non riuscito: {0}"), TransferManager.Describe(ex)),
                "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit, including the early returns for a changed image or empty text,
            // so the cursor and button are always restored.
            Mouse.OverrideCursor = null;
            btn.Content = LanguageManager.T("OCR ▾"); btn.IsEnabled = true;
        }
    }

    /// <summary>Legge il testo nell'immagine e lo traduce; poi mostra la traduzione sopra l'immagine o la scrive nell'immagine.</summary>
    private async Task RunTranslateAsync(bool replace)
    {
        if (cropMode) EndCrop();
        EndErase();
        var work = await GetWorkAsync();
        if (work == null) return;
        var btn = BtnTranslate;
        // The path is captured before the await, so a result that arrives after moving to another
        // image is discarded below.
        var path = CurrentImagePath;
        // se la lingua scelta è quella del Tesseract scaricabile serve che sia installata
        var setting = AppSettingsStore.Load().OcrLanguage;
        var installed = TesseractOcr.Languages.Any(l => l.Code == setting) ? setting : null;
        if (installed != null && !TesseractOcr.IsReady(installed) &&
            LocMessageBox.Show(OwnerWindow, "Per leggere questa lingua serve scaricare il motore OCR (circa 8 MB, una volta sola). Scaricarlo ora?",
                "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        btn.IsEnabled = false; btn.Content = "Attendi...";
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var prog = new Progress<string>(t => btn.Content = LanguageManager.T(t));
            (ImageTranslate.TranslationResult? res, string error) = await ImageTranslate.TranslateAsync(work, LanguageManager.CurrentLanguage, installed, prog);
            if (CurrentImagePath != path) return;   // nel frattempo l'utente è passato a un'altra immagine: il risultato non si riferisce più a quella aperta
            if (res == null)
            {
                LocMessageBox.Show(OwnerWindow, error, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Replacing writes the translation into the working image through SetWork, while the
            // other branch only shows it over the image.
            if (replace)
                SetWork(ImageTranslate.Replace(work, res));
            else
                ShowTranslation(work, res);
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Traduzione non riuscita: " + TransferManager.Describe(ex), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            // The label is rebuilt from transOn rather than set to fixed text, so it reflects
            // whether a translation is now shown.
            UpdateTranslateButton();
            btn.IsEnabled = true;
        }
    }
}
