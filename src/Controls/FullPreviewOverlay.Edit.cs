using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

// Editing half of the full preview: the entry points of the tools menu, the Nicy tools and the
// keys, the mouse on the image routed to the tool that is active (PDF edit, crop, remove object,
// balloons) and, with none active, pan and zoom of the picture.
public partial class FullPreviewOverlay
{
    // ---------- entry points of the tools menu and of the keys ----------

    private void EnterCrop() => Crop_Click(this, new RoutedEventArgs());
    private void EnterInpaint() => Erase_Click(this, new RoutedEventArgs());
    private void EnterBalloon() => Balloon_Click(this, new RoutedEventArgs());
    private void EnterDenoise() => Denoise_Click(this, new RoutedEventArgs());
    private void RunBackgroundCut() => BgRemove_Click(this, new RoutedEventArgs());
    private void OpenResize() => Resize_Click(this, new RoutedEventArgs());
    private void OpenLevels() => Levels_Click(this, new RoutedEventArgs());
    private void ToggleTranslate() => TranslateImage_Click(this, new RoutedEventArgs());
    private void ShrinkGif(double factor) => _ = ResizeCurrentGifAsync(factor);
    private void ShowRename() => RenameCurrent();
    private void StartRenameCurrent() => RenameCurrent();

    /// <summary>The levels dialog shows its preview in the picture without making it the working image.</summary>
    private void ShowFull(BitmapSource bmp)
    {
        // A playing GIF would paint its next frame over the preview.
        gifCtl?.Stop();
        gifCtl = null;
        Img.Source = bmp;
    }

    /// <summary>The preview pixels with the dialog's tables applied; the pixels given stay as they are.</summary>
    private static BitmapSource LevelsPreview(byte[] px, int w, int h, LevelsModel m)
    {
        var copy = (byte[])px.Clone();
        m.Luts(out var lr, out var lg, out var lb);
        ImageEdit.ApplyLuts(copy, lr, lg, lb);
        return ImageEdit.FromPixels(copy, w, h);
    }

    /// <summary>A Nicy edit on the working image (balloons baked in), kept as an unsaved change.</summary>
    private async void ApplyNicyTransform(Func<BitmapSource, BitmapSource> edit)
    {
        if (cropMode) EndCrop();
        EndErase();
        var work = await GetWorkAsync();
        if (work == null) return;
        try { SetWork(edit(work)); }
        catch (Exception ex) { PeError(ex); }
    }

    /// <summary>Asks for a new name of the file shown (<paramref name="suggested"/> first, keeping
    /// the extension when it has none), renames it and shows it again under the new name.</summary>
    private void RenameCurrent(string? suggested = null)
    {
        string? path = CurrentImagePath;
        if (path == null || !File.Exists(path)) return;
        string name = Path.GetFileName(path), s = (suggested ?? "").Trim();
        string initial = s.Length == 0 ? name : Path.GetExtension(s).Length > 0 ? s : s + Path.GetExtension(name);
        string? input = DlgUi.Prompt(OwnerWindow, "Rinomina", "Nuovo nome del file:", initial, selectNameOnly: true);
        if (input == null || input == name) return;
        string target = Path.Combine(Path.GetDirectoryName(path)!, input);
        string? problem = input.Length == 0 || input.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? "Il nome contiene caratteri non validi."
            // A change of case only is the same file, so it does not count as taken.
            : !string.Equals(target, path, StringComparison.OrdinalIgnoreCase) && (File.Exists(target) || Directory.Exists(target))
            ? "Esiste gia' un elemento con questo nome." : null;
        if (problem != null)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile rinominare: " + problem, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Edits still open belong to the old path: they are saved or dropped first.
        if (!ConfirmDiscard()) return;
        try
        {
            ReleaseCurrentFile();
            FileLock.Retry(path, () => File.Move(path, target), 8, 400);
            navPaths[index] = target;
            FileSaved?.Invoke(target);
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile rinominare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Shown again from the file on disk, under its new name (or the old one if the rename failed).
        LoadCurrent();
    }

    /// <summary>After a confirmation deletes the file shown and moves on to the next one (the
    /// previous one at the end of the list); with none left the preview closes.</summary>
    private async void DeleteCurrent()
    {
        string? path = CurrentImagePath;
        if (path == null || !File.Exists(path)) return;
        if (LocMessageBox.Show(OwnerWindow, "Eliminare " + Path.GetFileName(path) + "?", "Nice Explorer",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        ReleaseCurrentFile();
        try { await Task.Run(() => FileLock.Retry(path, () => File.Delete(path), 8, 400)); }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Impossibile eliminare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            LoadCurrent();
            return;
        }
        // The source pane reloads its listing on this event.
        FileSaved?.Invoke(path);
        int at = navPaths.IndexOf(path);
        if (at >= 0) navPaths.RemoveAt(at);
        // The edits of the deleted file must not be offered for saving.
        ResetPdfEdit();
        ResetImageEdit(false);
        tableDirty = false;
        editorEditable = false;
        if (navPaths.Count == 0) { ClearContent(); CloseRequested?.Invoke(); return; }
        index = Math.Clamp(at < 0 ? index : at, 0, navPaths.Count - 1);
        LoadCurrent();
    }

    /// <summary>A video keeps its file open: it is stopped and let go before a rename or delete.</summary>
    private void ReleaseCurrentFile()
    {
        if (!videoShown) return;
        StopVideo();
        Vid.Source = null;
    }

    /// <summary>The file's properties, with the EXIF fields that can be written.</summary>
    private void ShowProperties(string path)
        => new ExifDialog(path, OwnerWindow, saved => FileSaved?.Invoke(saved)).ShowDialog();

    // ---------- keys of the editing tools ----------

    /// <summary>
    /// Keys of the tool in use, and the tool shortcuts the menus show: Enter applies the crop or
    /// the object removal, Esc leaves crop, remove-object, balloon and PDF-edit modes, Del removes
    /// the selected balloon; on an image X crops and L opens the levels, and on an image, a PDF or
    /// a video R renames and Del deletes the file. True when the key was used.
    /// </summary>
    private bool HandleEditKey(KeyEventArgs e)
    {
        if (pdfEditMode) return HandlePdfEditKey(e);
        bool typing = Keyboard.FocusedElement is TextBoxBase or ComboBox or PasswordBox;
        bool plain = Keyboard.Modifiers == ModifierKeys.None;
        if (cropMode)
        {
            if (e.Key == Key.Enter) { ApplyCrop(); e.Handled = true; return true; }
            if (e.Key == Key.Escape) { EndCrop(); e.Handled = true; return true; }
        }
        if (eraseMode)
        {
            if (e.Key == Key.Enter && !typing) { EraseApply_Click(this, new RoutedEventArgs()); e.Handled = true; return true; }
            if (e.Key == Key.Escape) { if (!eraseBusy) EndErase(); e.Handled = true; return true; }
        }
        if (balloonMode)
        {
            if (e.Key == Key.Escape) { EndBalloons(); e.Handled = true; return true; }
            if (e.Key == Key.Delete && !typing) { DeleteSelectedBalloon(); e.Handled = true; return true; }
        }
        if (typing || !plain || e.IsRepeat) return false;
        bool image = imageToolsAvailable && ImgHost.IsVisible;
        if (image && !balloonMode && !eraseMode)
        {
            if (e.Key == Key.X) { EnterCrop(); e.Handled = true; return true; }
            if (e.Key == Key.L && !cropMode) { OpenLevels(); e.Handled = true; return true; }
        }
        if ((ImgHost.IsVisible || videoShown) && CurrentImagePath != null && !cropMode && !eraseMode && !balloonMode)
        {
            if (e.Key == Key.R) { RenameCurrent(); e.Handled = true; return true; }
            if (e.Key == Key.Delete) { DeleteCurrent(); e.Handled = true; return true; }
        }
        return false;
    }

    // ---------- mouse on the image ----------

    private Point panStart, panLast;
    private DateTime panTime;
    private bool panLocked;
    private DispatcherTimer? panGlide;

    private void ImgHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (pdfEditMode) { PeMouseDown(e); return; }
        if (cropMode) { CropMouseDown(e); return; }
        if (eraseMode) { EraseMouseDown(e); return; }
        if (balloonMode) { BalloonMouseDown(e); return; }
        // Otherwise the press grabs the picture. The pointer stays where it was pressed and the
        // picture follows the mouse, so it can be dragged as far as needed.
        panGlide?.Stop();
        panning = true;
        viewPan = false;
        panVx = panVy = 0;
        panStart = panLast = e.GetPosition(ImgHost);
        panTime = DateTime.UtcNow;
        panLocked = GetCursorPos(out panLock);
        ImgHost.CaptureMouse();
        e.Handled = true;
    }

    private void ImgHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (pdfEditMode) { PeMouseMove(e); return; }
        if (cropMode)
        {
            if (cropDragging) CropMouseMove(e); else UpdateCropCursor(e.GetPosition(ImgHost));
            return;
        }
        if (eraseMode) { if (eraseDragging) EraseMouseMove(e); return; }
        if (balloonMode) { BalloonMouseMove(e); return; }
        if (!panning) return;
        // The capture can be lost without a button-up (another window, a dialog): the pan ends.
        if (e.LeftButton != MouseButtonState.Pressed) { EndPan(); return; }
        var p = e.GetPosition(ImgHost);
        // Under 4 pixels from the press it is still a click.
        if (!viewPan && (p - panStart).Length < 4) return;
        if (!viewPan) { viewPan = true; ImgHost.Cursor = Cursors.None; }
        var d = p - panLast;
        if (d.X == 0 && d.Y == 0) return;
        PanBy(d.X, d.Y);
        // Speed in pixels per millisecond, smoothed over the last moves, for the glide on release.
        var now = DateTime.UtcNow;
        double ms = Math.Max(1, (now - panTime).TotalMilliseconds);
        panVx = panVx * 0.4 + d.X / ms * 0.6;
        panVy = panVy * 0.4 + d.Y / ms * 0.6;
        panTime = now;
        // Back to the press point: the next move is measured from there again. If the pointer
        // cannot be moved, it is measured from where it is now.
        panLast = panLocked && SetCursorPos(panLock.X, panLock.Y) ? panStart : p;
    }

    private void ImgHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (pdfEditMode) { PeMouseUp(); return; }
        if (cropMode) { if (cropDragging) { CropMouseUp(); UpdateCropCursor(e.GetPosition(ImgHost)); } return; }
        if (eraseMode) { if (eraseDragging) EraseMouseUp(); return; }
        if (balloonMode) { BalloonMouseUp(); return; }
        if (!panning) return;
        EndPan();
        e.Handled = true;
        if (viewPan)
        {
            // A drag let go while still moving glides on and slows down.
            if ((DateTime.UtcNow - panTime).TotalMilliseconds < 80 && Math.Abs(panVx) + Math.Abs(panVy) > 0.3) StartGlide();
            return;
        }
        // A click: pause or resume an animated GIF, otherwise the magnifier zooms.
        if (gifCtl != null && gifCtl.Active) { gifCtl.Toggle(); return; }
        ClickZoom(e.GetPosition(ImgHost));
    }

    private void ImgHost_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (ImgHost.IsMouseCaptured || curPixelW <= 0) return;
        // One notch zooms by 1.15, towards the pointer.
        ZoomView(Math.Pow(1.15, e.Delta / 120.0), e.GetPosition(ImgHost));
        e.Handled = true;
    }

    private void EndPan()
    {
        panning = false;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
        ImgHost.Cursor = MagnifierCursor;
    }

    private void PanBy(double dx, double dy)
    {
        var m = ImgMatrix.Matrix;
        m.Translate(dx, dy);
        ImgMatrix.Matrix = m;
        needsFit = false;
    }

    private void StartGlide()
    {
        panGlide ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        panGlide.Tick -= PanGlide_Tick;
        panGlide.Tick += PanGlide_Tick;
        panGlide.Start();
    }

    private void PanGlide_Tick(object? sender, EventArgs e)
    {
        // Each 16 ms step moves at the current speed, which then drops by a tenth.
        PanBy(panVx * 16, panVy * 16);
        panVx *= 0.9; panVy *= 0.9;
        if (Math.Abs(panVx) + Math.Abs(panVy) < 0.02 || panning) panGlide?.Stop();
    }

    /// <summary>
    /// The magnifier: from the fitted view a click shows the picture at its natural size around
    /// the point clicked (twice the fit when the picture already fits at natural size); once
    /// zoomed or moved, a click fits it to the window again.
    /// </summary>
    private void ClickZoom(Point at)
    {
        if (!needsFit) { FitToWindow(); SyncBalloonView(); return; }
        double s = ImgMatrix.Matrix.M11;
        if (s <= 0) return;
        ZoomView((s < 1 ? 1 : s * 2) / s, at);
    }

    /// <summary>
    /// Zooms the view by <paramref name="factor"/> around a point of the image host. The crop box
    /// and the object selection are kept in host coordinates, so they are carried along by the
    /// same change of view.
    /// </summary>
    private void ZoomView(double factor, Point at)
    {
        var before = ImgMatrix.Matrix;
        PeZoomAt(factor, at);
        if (pdfEditMode) return;
        CarryOverlays(before);
        SyncBalloonView();
    }

    /// <summary>
    /// Carries the crop box and the object selection, kept in host coordinates, from the view
    /// <paramref name="before"/> to the current one (a zoom, or a new fit of a resized view).
    /// </summary>
    private void CarryOverlays(Matrix before)
    {
        var d = before;
        if (!d.HasInverse) return;
        d.Invert();
        d.Append(ImgMatrix.Matrix);
        if (d.IsIdentity) return;
        if (cropMode)
        {
            cropHost = Rect.Transform(cropHost, d);
            cropOrig = Rect.Transform(cropOrig, d);
            cropGrab = d.Transform(cropGrab);
            UpdateCropVisual();
        }
        if (eraseMode)
        {
            eraseRectHost = Rect.Transform(eraseRectHost, d);
            eraseStart = d.Transform(eraseStart);
            for (int i = 0; i < erasePts.Count; i++) erasePts[i] = d.Transform(erasePts[i]);
            UpdateEraseVisual();
        }
    }
}
