using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay
{
    #region Modifica testo PDF

    private void PeSize_LostFocus(object sender, RoutedEventArgs e)
    {
        // Se la dimensione cambia (e c'è un testo in modifica) si applica il ridimensionamento.
        if (!peFilling && SelectedTextObj != null && Math.Abs(PeSizePt - Math.Max(1, SelectedTextObj.FontSize > 2 ? SelectedTextObj.FontSize : SelectedTextObj.Height / 1.2)) > 0.5)
            PeApplyText();
    }

    private void PeApplyText()
    {
        if (pe is not { } s || SelectedTextObj is not { } o) return;
        try
        {
            var n = s.ReplaceText(o, PeText.Text, PeFontFile, PeSizePt, PeRgb);
            peSel = n;
            if (peLayer != null) peLayer.Hover = null;
            // The render width is at least curPixelW and also keeps any higher resolution already
            // reached through zoom. The minimum is 16 px.
            Img.Source = s.Render((int)Math.Max(16, curPixelW), (int)Math.Max(16, Math.Max(curPixelW, peRenderPx)));
            SyncPeLayer();
            PeMarkDirty();
        }
        catch (Exception ex) { PeError(ex); }
    }

    // --- posizionamento dell'overlay di selezione (host → immagine, zoom reso da MatrixTransform) ---
    private Point PeToImage(Point host) => HostToImage(host);

    private PdfObj? PeHit(Point imgPt)
    {
        if (pe == null || peLayer == null) return null;
        // The tolerance is about 3 screen pixels converted to image units through the current
        // zoom. The 0.0001 floor avoids dividing by zero.
        double tol = 3.0 / Math.Max(0.0001, ImgMatrix.Matrix.M11); // ~3 pixel schermo in coordinate immagine
        PdfObj? best = null; double bestArea = double.MaxValue;
        foreach (var o in pe.Objects)
        {
            var r = peLayer.RectOf(o); r.Inflate(tol, tol);
            // Ties use <=, so among rectangles of equal area the later one in Objects wins. That
            // is the one drawn on top.
            if (r.Contains(imgPt) && r.Width * r.Height <= bestArea) { best = o; bestArea = r.Width * r.Height; }
        }
        return best;
    }

    // Menu degli oggetti sotto il puntatore: la selezione mostra il candidato e torna quella
    // di prima se il menu si chiude senza una scelta.
    private void PeElementsMenu(MouseButtonEventArgs e)
    {
        if (pe == null || peLayer == null || ImgHost.IsMouseCaptured) return;
        e.Handled = true;
        Point pt = PeToImage(e.GetPosition(ImgHost));
        double tol = 3.0 / Math.Max(0.0001, ImgMatrix.Matrix.M11);
        var hits = new List<PdfObj>();
        foreach (var o in pe.Objects)
        {
            var r = peLayer.RectOf(o); r.Inflate(tol, tol);
            if (r.Contains(pt)) hits.Add(o);
        }
        // Objects are listed back to front, so the list is reversed to put the topmost first in
        // the menu and in cycling.
        hits.Reverse(); // sopra prima
        if (hits.Count == 0) return;

        var counts = new Dictionary<int, int>();
        var before = PeSelection;
        bool chosen = false;
        var menu = new ContextMenu();
        foreach (var o in hits)
        {
            // Numbering is per kind, so the header reads as "Testo 1", "Testo 2", and so on,
            // counting from the top.
            counts[o.Kind] = counts.GetValueOrDefault(o.Kind) + 1;
            int n = counts[o.Kind];
            string name = o.Kind == 1 ? "Testo" : o.Kind == 3 ? "Immagine" : o.Kind == 4 ? "Sfumatura" : o.Kind == 5 ? "Gruppo" : "Riquadro";
            string header = name + " " + n;
            if (o.Kind == 1 && !string.IsNullOrWhiteSpace(o.Text))
            {
                string t = o.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                header += " – “" + (t.Length > 28 ? t[..28] + "..." : t) + "”";
            }
            var item = new MenuItem { Header = header };
            var capture = o;
            // Hovering or keyboard focus previews the candidate by selecting it. Only a click sets
            // chosen, so closing the menu without a choice restores the previous selection.
            item.MouseEnter += (_, _) => PeSelect(capture);
            item.GotKeyboardFocus += (_, _) => PeSelect(capture);
            item.Click += (_, _) => { chosen = true; PeSelect(capture); };
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) => { if (!chosen) PeSetSelection(before); };
        PopupMenu.Show(menu, ImgHost, PlacementMode.MousePoint);
    }

    // Oggetto selezionato (non il più piccolo tra TUTTI): con una selezione multipla il click
    // individua quello toccato per il trascinamento del gruppo.
    private PdfObj? PeSelectedAt(Point imgPt)
    {
        if (pe == null || peLayer == null) return null;
        double tol = 3.0 / Math.Max(0.0001, ImgMatrix.Matrix.M11);
        PdfObj? best = null; double bestArea = double.MaxValue;
        foreach (var o in PeSelection)
        {
            var r = peLayer.RectOf(o); r.Inflate(tol, tol);
            if (r.Contains(imgPt) && r.Width * r.Height <= bestArea) { best = o; bestArea = r.Width * r.Height; }
        }
        return best;
    }

    private void PeZoomAt(double factor, Point host)
    {
        var m = ImgMatrix.Matrix;
        // The requested factor is reduced so that the resulting scale stays within 0.05-16.
        // Example: at scale 15, a 1.25 step becomes 16/15.
        factor = Math.Clamp(m.M11 * factor, 0.05, 16.0) / m.M11;
        if (Math.Abs(factor - 1) < 0.000001) return;
        m.ScaleAt(factor, factor, host.X, host.Y);
        ImgMatrix.Matrix = m;
        needsFit = false; // zoom manuale: niente re-fit al prossimo SizeChanged
        SyncPeLayer();
        PeQualityLater();
    }

    // Centro della vista: il punto di ancoraggio dei pulsanti di zoom.
    private Point PeHostCenter() => new(ImgHost.ActualWidth / 2, ImgHost.ActualHeight / 2);
    private void PeZoomIn_Click(object sender, RoutedEventArgs e) => PeZoomAt(1.25, PeHostCenter());
    private void PeZoomOut_Click(object sender, RoutedEventArgs e) => PeZoomAt(0.8, PeHostCenter());
    private void PeZoomFit_Click(object sender, RoutedEventArgs e) { FitToWindow(); SyncPeLayer(); PeQualityLater(); }

    private void PeQualityLater()
    {
        // Dopo 300 ms di quiete ri-renderizza a risoluzione adeguata allo zoom attuale;
        // mentre si zooma, scala sgranata istantanea.
        peQualityTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The handler is removed before it is added, so repeated calls never attach it twice. Stop
        // then Start restarts the 300 ms wait.
        peQualityTimer.Tick -= PeQualityTick;
        peQualityTimer.Tick += PeQualityTick;
        peQualityTimer.Stop();
        peQualityTimer.Start();
    }

    private void PeQualityTick(object? sender, EventArgs e)
    {
        peQualityTimer?.Stop();
        if (!pdfEditMode || pe == null || curPixelW <= 0) return;
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Target width = displayed pixels × zoom × DPI, rounded up to a multiple of 100 and kept
        // between curPixelW and 4200. Example: 800 px × 1.6 × 1.25 = 1600.
        int wanted = (int)Math.Clamp(Math.Ceiling(curPixelW * ImgMatrix.Matrix.M11 * dpi / 100.0) * 100, curPixelW, 4200); // step di 100
        int current = Math.Max((int)curPixelW, peRenderPx);
        // The page is re-rendered only if the target is more than 15% larger or less than half of
        // the current width. This avoids renders for small zoom changes.
        if (wanted > current * 1.15 || wanted < current / 2.0)
        {
            peRenderPx = wanted;
            Img.Source = pe.Render((int)curPixelW, wanted);
            SyncPeLayer();
        }
    }

    // Clic su un oggetto già selezionato: passa all'oggetto successivo dello stesso punto
    // (ciclico), così scegli anche quelli che stanno sotto.
    private void PeCycleAt(Point pt)
    {
        if (pe == null || peLayer == null || peSel == null) return;
        double tol = 3.0 / Math.Max(0.0001, ImgMatrix.Matrix.M11);
        var hits = new List<PdfObj>();
        foreach (var o in pe.Objects)
        {
            var r = peLayer.RectOf(o); r.Inflate(tol, tol);
            if (r.Contains(pt)) hits.Add(o);
        }
        hits.Reverse();
        int i = hits.IndexOf(peSel);
        // Nothing happens if there is only one object under the point, or if the current selection
        // is not among them.
        if (hits.Count < 2 || i < 0) return;
        PeSelect(hits[(i + 1) % hits.Count]);
    }

    // Maniglia sotto il puntatore. Indici in senso orario dall'angolo in alto a sinistra:
    // pari gli angoli, dispari i lati (1 alto, 3 destra, 5 basso, 7 sinistra).
    private int PeHandleAt(Point imgPt)
    {
        if (peSel == null || peLayer == null) return -1;
        double perScreenPx = 1.0 / Math.Max(0.0001, ImgMatrix.Matrix.M11);
        double tol = PdfEditLayer.HandlePx * perScreenPx * 0.9;
        var hs = PdfEditLayer.Handles(peLayer.RectOf(peSel));
        for (int i = 0; i < hs.Length; i++)
            if ((hs[i] - imgPt).Length <= tol) return i;
        return -1;
    }

    // Cursore di ridimensionamento per la maniglia (nomi cursore di Windows).
    private static Cursor PeHandleCursor(int h) => h switch
    {
        0 or 4 => Cursors.SizeNWSE, // angoli in alto a sinistra e in basso a destra
        2 or 6 => Cursors.SizeNESW, // angoli in alto a destra e in basso a sinistra
        1 or 5 => Cursors.SizeNS,   // lati in alto e in basso
        _ => Cursors.SizeWE,        // lati destro e sinistro
    };

    private Rect PeUnionRect(List<PdfObj> list)
    {
        var u = Rect.Empty;
        foreach (var o in list) u.Union(peLayer!.RectOf(o));
        return u;
    }
    private void PeMouseDown(MouseButtonEventArgs e)
    {
        if (pe == null || peLayer == null) return;
        // Un campo di testo con il fuoco lo cede al viewer; il testo in modifica si applica prima.
        if (Keyboard.FocusedElement is TextBox or ComboBox) { peTextTimer?.Stop(); if (SelectedTextObj != null && PeText.IsFocused) PeApplyText(); Focus(); }
        Point pt = PeToImage(e.GetPosition(ImgHost));
        peCycle = false;
        if (peDropTarget == null && Keyboard.IsKeyDown(Key.Space))
        {
            // Spazio + trascina: sposta la vista.
            peDrag = PeDragKind.Pan;
            peGrabHost = e.GetPosition(ImgHost);
            peViewStart = ImgMatrix.Matrix;
            needsFit = false;
            ImgHost.CaptureMouse();
            ImgHost.Cursor = Cursors.ScrollAll;
            e.Handled = true;
            return;
        }
        // While the eyedropper is active, every click goes to it. Space-pan is also disabled.
        if (peDropTarget != null)
        {
            // Contagocce: campiona il colore sotto il puntatore, niente selezione. Un campione
            // a vuoto lascia il contagocce attivo.
            uint? pick = PeSampleColor(pt);
            if (pick != null)
            {
                var dropper = peDropTarget;
                // The dropper is ended before the value is set, using a saved reference, because
                // PeEndDropper may clear peDropTarget.
                PeEndDropper(); dropper.SetValue(pick, true);
            }
            e.Handled = true; return;
        }

        bool add = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool pass = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Maniglia sotto il puntatore: ridimensiona (solo con al più un oggetto selezionato).
        int h = PeHandlesEnabled() ? PeHandleAt(pt) : -1;
        if (h >= 0 && peSel != null)
        {
            peDrag = PeDragKind.Resize; peHandle = h; peOrig = peLayer.RectOf(peSel);
            peGrab = pt; ImgHost.CaptureMouse(); e.Handled = true; return;
        }

        // Ctrl bypasses any hit, so the marquee starts even over objects. Shift skips the
        // selected-first lookup and picks the smallest object under the pointer. Otherwise an
        // object that is already selected wins, so a group drag starts from it.
        PdfObj? hit = pass ? null : (add ? null : PeSelectedAt(pt)) ?? PeHit(pt);
        if (hit == null)
        {
            peMarq = true; peMarqAdd = add; peMarqStart = pt; peGrab = pt;
            if (!add) PeSelect(null);
            ImgHost.CaptureMouse(); e.Handled = true; return;
        }

        if (add)
        {
            // Shift-click: aggiunge o toglie dalla selezione, niente dragging.
            var list = new List<PdfObj>(PeSelection);
            if (!list.Remove(hit)) list.Add(hit);
            PeSetSelection(list);
            e.Handled = true; return;
        }

        bool wasSelected = PeSelection.Contains(hit);
        if (!wasSelected) PeSelect(hit);
        // Cycling is armed only for a single click on the sole selected object. It fires on mouse
        // up only if no drag happened.
        peCycle = wasSelected && PeSelection.Count == 1 && e.ClickCount < 2;
        peCycleDown = pt;
        peDrag = PeDragKind.Move; peOrig = PeUnionRect(PeSelection); peGrab = pt;
        ImgHost.CaptureMouse();
        if (e.ClickCount == 2 && hit.Kind == 1 && PeSelection.Count == 1)
        {
            PeText.Focus(); PeText.SelectAll();
        }
        e.Handled = true;
    }

    // Maniglie attive solo con al più un oggetto selezionato.
    private bool PeHandlesEnabled() => peMulti.Count <= 1;

    private void PeMouseMove(MouseEventArgs e)
    {
        if (pe == null || peLayer == null) return;
        Point pt = PeToImage(e.GetPosition(ImgHost));
        if (peDropTarget != null) { ImgHost.Cursor = Cursors.Cross; return; }
        if (peMarq)
        {
            peLayer.Marquee = new Rect(peMarqStart, pt);
            peLayer.InvalidateVisual();
            return;
        }
        if (peDrag == PeDragKind.Pan)
        {
            var now = e.GetPosition(ImgHost);
            var m = peViewStart;
            m.OffsetX += now.X - peGrabHost.X;
            m.OffsetY += now.Y - peGrabHost.Y;
            ImgMatrix.Matrix = m;
            return;
        }
        if (peDrag == PeDragKind.None)
        {
            if (peDrag == PeDragKind.None && Keyboard.IsKeyDown(Key.Space))
            {
                // Spazio premuto: cursore di pan.
                ImgHost.Cursor = Cursors.ScrollAll;
                return;
            }
            // Una maniglia sotto il puntatore precede ogni altro oggetto.
            int h = PeHandlesEnabled() ? PeHandleAt(pt) : -1;
            var preview = h >= 0 ? peSel : PeHit(pt);
            if (!ReferenceEquals(preview, peLayer!.Hover)) { peLayer.Hover = preview; peLayer.InvalidateVisual(); }
            ImgHost.Cursor = h >= 0 ? PeHandleCursor(h) : preview != null ? Cursors.SizeAll : Cursors.Arrow; return;
        }
        if (PeSelection.Count == 0) return;
        if (peDrag == PeDragKind.Move)
        {
            var d = pt - peGrab;
            peLayer.Preview = new Rect(peOrig.X + d.X, peOrig.Y + d.Y, peOrig.Width, peOrig.Height);
        }
        else
        {
            peLayer.Preview = PeResizeRect(pt);
        }
        peLayer.InvalidateVisual();
    }

    // Rettangolo risultante dal ridimensionamento: gli angoli scalano in proporzione (Maiusc
    // libera le proporzioni, non per il testo); i lati tirano un solo bordo.
    private Rect PeResizeRect(Point p)
    {
        double x0 = peOrig.Left, y0 = peOrig.Top, x1 = peOrig.Right, y1 = peOrig.Bottom;
        int h = peHandle;
        // Maniglie 0, 6 e 7 tirano il bordo sinistro, 2, 3 e 4 quello destro.
        if (h == 0 || h == 6 || h == 7) x0 = Math.Min(p.X, x1 - 6);
        if (h == 2 || h == 3 || h == 4) x1 = Math.Max(p.X, x0 + 6);
        // Handles 0, 1 and 2 are the top row, so only they move the top edge. Every pulled edge
        // keeps at least 6 image units from the opposite edge, so the rectangle never inverts or
        // collapses.
        if (h <= 2) y0 = Math.Min(p.Y, y1 - 6);
        if (h == 4 || h == 5 || h == 6) y1 = Math.Max(p.Y, y0 + 6);

        // Corners keep the aspect ratio unless Shift is held. Text (Kind 1) always keeps it, Shift
        // or not.
        if ((h == 0 || h == 2 || h == 4 || h == 6) && (peSel!.Kind == 1 || (Keyboard.Modifiers & ModifierKeys.Shift) == 0))
        {
            // The larger of the two ratios wins, so the box follows the farther-dragged axis.
            // Example: an original 100x50 dragged to 150x60 gives s = 1.5, so the result is
            // 150x75. The opposite corner is then re-anchored to peOrig.
            double s = Math.Max((x1 - x0) / peOrig.Width, (y1 - y0) / peOrig.Height);
            double w = peOrig.Width * s, ht = peOrig.Height * s;
            switch (h)
            {
                case 0: (x0, y0, x1, y1) = (peOrig.Right - w, peOrig.Bottom - ht, peOrig.Right, peOrig.Bottom); break;
                case 2: (x0, x1, y0, y1) = (peOrig.Left, peOrig.Left + w, peOrig.Bottom - ht, peOrig.Bottom); break;
                case 4: (x0, x1, y0, y1) = (peOrig.Left, peOrig.Left + w, peOrig.Top, peOrig.Top + ht); break;
                case 6: (x0, x1, y0, y1) = (peOrig.Right - w, peOrig.Right, peOrig.Top, peOrig.Top + ht); break;
            }
        }
        return new Rect(new Point(x0, y0), new Point(x1, y1));
    }
    private void PeMouseUp()
    {
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
        if (peDrag == PeDragKind.Pan) { peDrag = PeDragKind.None; ImgHost.Cursor = Keyboard.IsKeyDown(Key.Space) ? Cursors.ScrollAll : Cursors.Arrow; return; }
        if (peMarq)
        {
            peMarq = false;
            var band = peLayer?.Marquee;
            if (peLayer != null) { peLayer.Marquee = null; peLayer.InvalidateVisual(); }
            if (pe != null && peLayer != null && band is { } mr && mr.Width > 4 && mr.Height > 4)
            {
                // Only objects fully contained in the band are selected. A band of 4 image units
                // or less on either side counts as a click and leaves the selection unchanged.
                var hitsSel = pe.Objects.Where(o => mr.Contains(peLayer.RectOf(o))).ToList();
                // With Shift, the previous selection is added without duplicates.
                if (peMarqAdd) foreach (var o in PeSelection) if (!hitsSel.Contains(o)) hitsSel.Add(o);
                PeSetSelection(hitsSel);
            }
            return;
        }
        if (peCycle && peDrag == PeDragKind.Move)
        {
            peCycle = false;
            // Sotto la soglia di ~3 pixel schermo il clic non è uno spostamento: cicla fra gli
            // oggetti sovrapposti.
            double slop = 3.0 / Math.Max(0.0001, ImgMatrix.Matrix.M11);
            // A click counts as a move only if the preview moved more than about 3 screen pixels
            // on some axis. A missing preview also counts as a plain click and cycles.
            if (!(peLayer?.Preview is Rect rr && (Math.Abs(rr.X - peOrig.X) > slop || Math.Abs(rr.Y - peOrig.Y) > slop)))
            {
                peDrag = PeDragKind.None;
                if (peLayer != null) { peLayer.Preview = null; peLayer.InvalidateVisual(); }
                PeCycleAt(peCycleDown);
                return;
            }
        }
        peCycle = false;
        var kind = peDrag; peDrag = PeDragKind.None;
        var list = PeSelection;
        if (pe == null || peLayer == null || list.Count == 0 || peLayer.Preview is not Rect r || kind == PeDragKind.None)
        {
            if (peLayer != null) { peLayer.Preview = null; peLayer.InvalidateVisual(); }
            return;
        }
        peLayer.Preview = null;
        double s = peLayer.Scale;
        try
        {
            if (kind == PeDragKind.Move)
            {
                // dy is negated because image Y grows downward and page Y grows upward. With Scale
                // 2, a drag of (20, 10) image units becomes a move of (10, -5) points.
                double dx = (r.X - peOrig.X) / s, dy = -(r.Y - peOrig.Y) / s;
                // Moves under 0.01 points in both axes are not applied. The caller still gets a
                // repaint, which clears the preview, but no edit and no refresh.
                if (Math.Abs(dx) > 0.01 || Math.Abs(dy) > 0.01)
                {
                    if (list.Count == 1) pe.Move(list[0], dx, dy);
                    else pe.MoveMany(list, dx, dy);
                }
                else { peLayer.InvalidateVisual(); return; }
            }
            else if (peSel != null)
            {
                // Resize: fattore per maniglia, l'angolo opposto resta fermo.
                double fx = r.Width / peOrig.Width, fy = r.Height / peOrig.Height;
                // Anchor for the resize, in image coordinates: the left edge is pulled by handles
                // 0, 6 and 7, so the right edge stays fixed. The top edge is pulled by handles
                // 0-2, so the bottom stays fixed. This matches the edges moved in PeResizeRect.
                double ax = (peHandle == 0 || peHandle == 6 || peHandle == 7) ? peOrig.Right : peOrig.Left;
                double ay = peHandle <= 2 ? peOrig.Bottom : peOrig.Top;
                if (peHandle == 1 || peHandle == 5) fx = 1; // lati alto/basso: solo in verticale
                if (peHandle == 3 || peHandle == 7) fy = 1; // lati destro/sinistro: solo in orizzontale
                // A resize that leaves both factors within 0.001 of 1 only repaints. Otherwise a
                // click on a handle would produce a no-op edit.
                if (Math.Abs(fx - 1) < 0.001 && Math.Abs(fy - 1) < 0.001) { peLayer.InvalidateVisual(); return; }
                // Image coordinates have Y growing downward and page points have Y growing upward.
                // So the anchor is divided by Scale and its Y is flipped as PageH - y. Example:
                // Scale 2, PageH 800, ay 300 gives a page Y of 650.
                pe.Scale(peSel, fx, fy, ax / s, pe.PageH - ay / s);
            }
        }
        catch (Exception ex) { PeError(ex); }
        PeRefresh();
    }

    // Scorciatoie modifica PDF: Esc ripristina, Canc elimina la selezione, frecce spostano.
    // Ctrl+S ed Esc valgono anche col fuoco in un campo di testo, le altre no.
    private bool HandlePdfEditKey(KeyEventArgs e)
    {
        var focus = Keyboard.FocusedElement;
        bool typing = focus is TextBox or ComboBox;
        var mods = Keyboard.Modifiers;
        int mc = PeSelection.Count;
        // Ctrl+S salva la modifica in corso, prima del controllo di focus.
        if (e.Key == Key.S && mods == ModifierKeys.Control) { if (PeDirty) SavePdfEdit(true); e.Handled = true; return true; }
        // Esc restores only when the eyedropper is off. Otherwise it falls through to close the
        // dropper, unless a text field has the focus.
        if (e.Key == Key.Escape && peDropTarget == null) { PeRestore(); e.Handled = true; return true; } // Esc = Ripristina; col contagocce attivo Esc lo chiude
        // Il resto solo quando il fuoco non è in un campo di testo.
        if (typing) return false;
        if (e.Key == Key.Space && mods == ModifierKeys.None) { ImgHost.Cursor = Cursors.ScrollAll; SpaceChrome(true); e.Handled = true; return true; }
        if (peDropTarget != null && e.Key == Key.Escape) { PeEndDropper(); e.Handled = true; return true; } // Esc = Chiudi contagocce
        if (e.Key == Key.Z && mods == ModifierKeys.Control) { PeUndo(); e.Handled = true; return true; }
        if (e.Key == Key.A && mods == ModifierKeys.Control && pe != null) { PeSetSelection(pe.Objects.ToList()); e.Handled = true; return true; }
        if (e.Key == Key.C && mods == ModifierKeys.Control && mc > 0) { PeCopy(false); e.Handled = true; return true; }
        if (e.Key == Key.X && mods == ModifierKeys.Control && mc > 0) { PeCopy(true); e.Handled = true; return true; }
        if (e.Key == Key.D && mods == ModifierKeys.Control && mc > 0) { PeDuplicate(); e.Handled = true; return true; }
        if (mc > 0 && (e.Key == Key.OemCloseBrackets || e.Key == Key.OemOpenBrackets))
            if ((mods & ModifierKeys.Control) != 0) { bool ext = (mods & ModifierKeys.Shift) != 0; PeReorder(e.Key == Key.OemCloseBrackets ? (ext ? 3 : 2) : (ext ? 0 : 1)); e.Handled = true; return true; }
        if (mc > 0 && mods == ModifierKeys.None)
        {
            // Home, PagSu, PagGiù, Fine: ordine di sovrapposizione della selezione.
            if (e.Key == Key.Home || e.Key == Key.End || e.Key == Key.PageUp || e.Key == Key.PageDown) { PeReorder(e.Key == Key.Home ? 3 : e.Key == Key.PageUp ? 2 : e.Key == Key.PageDown ? 1 : 0); e.Handled = true; return true; }
        }
        // Ctrl+V incolla dagli appunti; se PePaste non lo gestisce il tasto prosegue.
        if (e.Key == Key.V && mods == ModifierKeys.Control) { if (PePaste()) e.Handled = true; return e.Handled; }
        if (e.Key == Key.Delete && mc > 0) { PeDeleteSelected(); e.Handled = true; return true; }
        // "is Key.Left or Key.Right…" is a single pattern, so the whole test requires a selection.
        if (mc > 0 && pe != null && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            int step = (mods & ModifierKeys.Shift) != 0 ? 10 : 1;
            double ddx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
            // Up is a positive Y because the offset is in page coordinates, where Y grows upward.
            // Shift moves 10 points instead of 1.
            double ddy = e.Key == Key.Up ? step : e.Key == Key.Down ? -step : 0;
            try
            {
                var moving = PeSelection;
                if (moving.Count == 1) pe.Move(moving[0], ddx, ddy);
                else pe.MoveMany(moving, ddx, ddy);
                PeRefresh();
            }
            catch (Exception ex) { PeError(ex); }
            e.Handled = true; return true;
        }
        return false;
    }
    #endregion

    // Vista affiancata delle pagine PDF: impostazione letta una sola volta.
    private bool PdfSpread
    {
        get
        {
            if (!pdfSpreadLoaded)
            {
                // An unreadable setting counts as off. The flag is set afterwards anyway, so the
                // read is not retried.
                try { pdfSpreadOn = AppSettingsStore.Load().PdfSpread ?? false; }
                catch { }
                pdfSpreadLoaded = true;
            }
            return pdfSpreadOn;
        }
    }

    private bool SpreadOn => PdfSpread && curIsPdf && !spreadSuspended && !pdfEditMode;

    private bool PageVisible(int p) => p == pdfPage || (spreadShown && p == pdfPage + 1);
}
