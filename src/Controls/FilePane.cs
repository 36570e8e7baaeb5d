/*
 * Part of a file pane control. It switches the list between a details grid and an icon layout and
 * loads thumbnails in the background. It also opens entries by kind and handles marquee selection,
 * type-ahead search and the right-click menu. Each call to StartThumbnailLoading cancels the
 * previous token source, so results from an earlier folder or scale are dropped; per-extension
 * placeholders are cached in placeholderCache, and real thumbnail loads are gated by
 * ThumbSemaphore. Marquee selection runs from mouse down through moves to button up, sharing
 * marqueeStart, marqueeActive, marqueeShown and marqueeBase, and EndMarquee closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

public partial class FilePane
{
    /// <summary>
    /// Rebuilds List's presentation from viewMode and iconScale. Details mode builds a fresh
    /// GridView on every call, so sortColumns is cleared and refilled; otherwise it would keep keys
    /// for column objects that are no longer shown.
    /// </summary>
    private void ApplyViewMode()
    {
        if (viewMode == PaneViewMode.Details)
        {
            List.ItemContainerStyle = (Style)FindResource("DetailsItemStyle");
            var grid = new GridView();
            sortColumns.Clear();

            // Name cell is a horizontal panel with a 16x16 icon bound to IconSmall, then the name.
            // The whole panel's opacity follows IsCut through CutOpacityConverter.
            var nameCol = new GridViewColumn { Header = "Nome", Width = 300d };
            sortColumns[nameCol] = SortKey.Name;
            var nameTemplate = new DataTemplate();
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetBinding(Image.SourceProperty, new Binding("IconSmall"));
            icon.SetValue(FrameworkElement.WidthProperty, 16d);
            icon.SetValue(FrameworkElement.HeightProperty, 16d);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0d, 0d, 6d, 0d));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.SetBinding(UIElement.OpacityProperty, new Binding("IsCut") { Converter = new CutOpacityConverter() });
            panel.AppendChild(icon);
            panel.AppendChild(text);
            nameTemplate.VisualTree = panel;
            nameCol.CellTemplate = nameTemplate;
            grid.Columns.Add(nameCol);

            // Size uses a cell template resource, while Modified and Type show preformatted
            // display strings; each column gets its sort key.
            var sizeCol = new GridViewColumn { Header = "Dimensione", Width = 90d, CellTemplate = (DataTemplate)FindResource("SizeCellTemplate") };
            var modifiedCol = new GridViewColumn { Header = "Modificato", Width = 140d, DisplayMemberBinding = new Binding("ModifiedDisplay") };
            var typeCol = new GridViewColumn { Header = "Tipo", Width = 110d, DisplayMemberBinding = new Binding("TypeDisplay") };
            sortColumns[sizeCol] = SortKey.Size;
            sortColumns[modifiedCol] = SortKey.Modified;
            sortColumns[typeCol] = SortKey.Type;
            grid.Columns.Add(sizeCol);
            grid.Columns.Add(modifiedCol);
            grid.Columns.Add(typeCol);

            List.View = grid;
            // Runs after the new columns are registered in sortColumns, so the headers it updates
            // are the ones now shown.
            UpdateSortHeaders();
            // Drops the icon template left over from icon mode; the grid cells supply their own
            // templates.
            List.ItemTemplate = null;
            List.ItemsPanel = (ItemsPanelTemplate)FindResource("DetailsPanel");
            // CanContentScroll must be true for the panel to virtualize; containers are recycled
            // and scrolling moves by pixels rather than by whole rows.
            List.SetValue(ScrollViewer.CanContentScrollProperty, true);
            VirtualizingPanel.SetIsVirtualizing(List, true);
            VirtualizingPanel.SetVirtualizationMode(List, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(List, ScrollUnit.Pixel);
        }
        else
        {
            List.ItemContainerStyle = (Style)FindResource("IconsItemStyle");
            List.View = null;
            // With CanContentScroll false the icon layout scrolls smoothly but is not virtualized.
            List.SetValue(ScrollViewer.CanContentScrollProperty, false);
            // Scale 4 and 2 have their own templates; any other value uses the base template.
            List.ItemTemplate = (DataTemplate)FindResource(iconScale == 4 ? "IconItemTemplate4" : iconScale == 2 ? "IconItemTemplate2" : "IconItemTemplate");
            List.ItemsPanel = (ItemsPanelTemplate)FindResource("IconsPanel");
        }

        // The badge shows "×2" or "×4" only in icon mode with a scale above 1; otherwise it is
        // empty and collapsed.
        bool scaled = viewMode == PaneViewMode.Icons && iconScale > 1;
        IconScaleText.Text = scaled ? $"×{iconScale}" : "";
        IconScaleText.Visibility = scaled ? Visibility.Visible : Visibility.Collapsed;

        // The two conditions are complementary, so exactly one button is highlighted. Details
        // counts as active for any mode other than Icons.
        foreach (var (button, active) in new[] { (BtnDetails, viewMode != PaneViewMode.Icons), (BtnIcons, viewMode == PaneViewMode.Icons) })
        {
            if (active)
            {
                // A resource reference is used, so the highlight follows brush changes in the
                // resources.
                button.SetResourceReference(Control.BackgroundProperty, "AccentDarkBrush");
                button.SetResourceReference(Control.ForegroundProperty, "AccentTextBrush");
            }
            else
            {
                // Clearing the local values lets the button's style supply its normal colors
                // again.
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.ForegroundProperty);
            }
        }
    }

    private void StartThumbnailLoading()
    {
        // Cancels the previous run before the early return, so leaving icon mode or entering FTP
        // mode also stops pending loads.
        thumbCts?.Cancel();
        if (viewMode != PaneViewMode.Icons || IsFtpMode) return;
        var cts = new CancellationTokenSource();
        thumbCts = cts;
        // Thumbnail decode width in pixels: scale 4 gives 320, scale 2 gives 192, anything else
        // 128.
        int decode = iconScale == 4 ? 320 : iconScale == 2 ? 192 : 128;

        if (iconScale > 1)
        {
            // At larger scales a quick placeholder pass runs first for files that will get content
            // thumbnails, so an icon shows while the real image decodes. It is not awaited.
            _ = LoadPlaceholdersAsync(
                Items.Where(x => !x.IsFtp && !x.IsDirectory && !x.IsParent && x.Thumbnail == null && HasContentThumb(x.FullPath)).ToList(),
                decode, cts.Token);
        }

        // Iterates a copy of Items.
        foreach (var fe in Items.ToList())
        {
            if (fe.IsFtp) continue;
            // Entries with a real thumbnail are skipped; those holding only a placeholder are
            // reloaded.
            if (fe.Thumbnail != null && !fe.ThumbIsPlaceholder) continue;
            // The parent entry gets a thumbnail only when scaled and when it has a path.
            if (fe.IsParent && (iconScale == 1 || string.IsNullOrEmpty(fe.FullPath))) continue;

            // Document types drawn by DocIcon get a generated icon only when scaled; at scale 1
            // nothing is loaded for them.
            if (!fe.IsDirectory && !fe.IsParent && DocIcon.Applies(fe.Extension))
            {
                if (iconScale > 1)
                {
                    fe.ThumbIsPlaceholder = false;
                    fe.Thumbnail = DocIcon.Get(fe.Extension, decode);
                }
            }
            else if ((!fe.IsDirectory && HasContentThumb(fe.FullPath)) || iconScale != 1)
            {
                // Files with content thumbnails load at any scale; folders, the parent entry and
                // other files load only when the scale is not 1. For example, at scale 1 a folder
                // is skipped, but at scale 2 it gets a shell thumbnail.
                _ = LoadThumbnailAsync(fe, decode, cts.Token);
            }
        }
    }

    /// <summary>
    /// Fetches shell icons on a pool thread, one per extension and size. The key is, for example,
    /// "192|.jpg", so every JPEG at scale 2 shares one lookup. A null result is cached too, so that
    /// extension is not retried.
    /// </summary>
    private async Task LoadPlaceholdersAsync(List<FileEntry> targets, int size, CancellationToken ct)
    {
        try
        {
            await Task.Run(() =>
            {
                foreach (var fe in targets)
                {
                    if (ct.IsCancellationRequested) return;
                    string key = size + "|" + Path.GetExtension(fe.FullPath).ToLowerInvariant();
                    ImageSource? ph;
                    // Locked because overlapping runs, including one that was cancelled but is
                    // still in its loop, share the cache.
                    lock (placeholderCache)
                    {
                        if (!placeholderCache.TryGetValue(key, out ph))
                        {
                            ph = ShellThumb.Get(fe.FullPath, size, true);
                            placeholderCache[key] = ph;
                        }
                    }
                    if (ph != null)
                    {
                        // Applied on the UI thread at Background priority. The entry is left alone
                        // if the run was cancelled or a thumbnail has already arrived, so a
                        // placeholder never overwrites a real image.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (ct.IsCancellationRequested || fe.Thumbnail != null) return;
                            fe.ThumbIsPlaceholder = true;
                            fe.Thumbnail = ph;
                        }), DispatcherPriority.Background);
                    }
                }
            }, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// True for the preview kinds whose thumbnail is drawn from the file's content rather than from
    /// a shell icon.
    /// </summary>
    private static bool HasContentThumb(string path)
    {
        switch (PreviewService.KindFor(path))
        {
            case PreviewKind.Image:
            case PreviewKind.Raw:
            case PreviewKind.Video:
            case PreviewKind.Pdf:
            case PreviewKind.Psd:
            case PreviewKind.Heic:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Decodes one thumbnail under ThumbSemaphore. If the wait is cancelled it returns before the
    /// try/finally, so Release runs only after the semaphore was actually acquired.
    /// </summary>
    private static async Task LoadThumbnailAsync(FileEntry fe, int decode, CancellationToken ct)
    {
        try
        {
            await ThumbSemaphore.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            if (ct.IsCancellationRequested) return;
            var bmp = await Task.Run<BitmapSource?>(() =>
            {
                try
                {
                    // Order of sources: folders and non-content files use the shell with true; RAW
                    // tries RawDecoder, then the shell with false; other non-image kinds use the
                    // shell with false; SVG is rendered; other images are decoded directly.
                    if (fe.IsDirectory || !HasContentThumb(fe.FullPath))
                        return ShellThumb.Get(fe.FullPath, decode, true);
                    if (PreviewService.KindFor(fe.FullPath) == PreviewKind.Raw)
                        return RawDecoder.Thumbnail(fe.FullPath, decode) ?? ShellThumb.Get(fe.FullPath, decode, false);
                    if (PreviewService.KindFor(fe.FullPath) != PreviewKind.Image)
                        return ShellThumb.Get(fe.FullPath, decode, false);
                    if (SvgRender.IsSvg(fe.FullPath))
                        return SvgRender.Render(fe.FullPath, decode);
                    var img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap
                    // usable on the UI thread. DecodePixelWidth alone keeps the aspect ratio.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    img.DecodePixelWidth = decode;
                    img.UriSource = new Uri(fe.FullPath, UriKind.Absolute);
                    img.EndInit();
                    img.Freeze();
                    // Rotates the decoded image according to the orientation read from the file.
                    return ImageOrientation.Apply(img, ImageOrientation.ReadOrientation(fe.FullPath));
                }
                catch
                {
                    // Any decode failure yields null, which leaves the entry's current image
                    // untouched.
                    return null;
                }
            }, ct);
            // A result that finishes after cancellation is discarded.
            if (!ct.IsCancellationRequested && bmp != null)
            {
                fe.ThumbIsPlaceholder = false;
                fe.Thumbnail = bmp;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            ThumbSemaphore.Release();
        }
    }

    /// <summary>
    /// Excludes the ".." entry, so actions never receive the parent folder.
    /// </summary>
    public List<FileEntry> SelectedEntries =>
        List.SelectedItems.Cast<FileEntry>().Where(x => !x.IsParent).ToList();

    public void SelectByPath(string fullPath, bool reveal = false)
    {
        // With reveal false only files match, so a folder of the same name is not picked; trailing
        // separators and letter case are ignored in the comparison.
        var fe = Items.FirstOrDefault(x =>
            (reveal || !x.IsDirectory) && !x.IsParent &&
            string.Equals(x.FullPath.TrimEnd(Path.DirectorySeparatorChar), fullPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
        // With no match the selection stays unchanged.
        if (fe == null) return;
        List.SelectedItem = fe;
        List.ScrollIntoView(fe);
        // Centering is posted at Loaded priority, so it runs after ScrollIntoView has laid out the
        // item.
        if (reveal)
            Dispatcher.BeginInvoke(new Action(() => CenterItem(fe)), DispatcherPriority.Loaded);
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedEntries;
        // The preview gets an entry only when exactly one is selected; zero or several send null.
        SelectionForPreview?.Invoke(this, selected.Count == 1 ? selected[0] : null);
        RefreshCountStatus();
    }

    public event Action<FilePane, FileEntry>? RemoteFileActivated;

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Any pending inline rename is cancelled before the entry opens.
        CancelInlineRename();
        if (List.SelectedItem is FileEntry fe)
            OpenEntry(fe);
    }

    /// <summary>
    /// True while any entry's folder size is still being computed.
    /// </summary>
    private bool LoadingPending() => Items.Any(x => x.FolderSizeState == FolderSizeStates.Computing);

    /// <summary>
    /// The order of checks matters. Archives and audio are tested before the general in-app check,
    /// so they reach their own handlers instead of ImageActivated. Files that no branch claims go
    /// to the shell.
    /// </summary>
    private void OpenEntry(FileEntry fe)
    {
        if (fe.IsParent)
        {
            if (IsFtpMode)
            {
                _ = NavigateWithStripes(fe, GoUpAsync);
                return;
            }
            GoUp();
            return;
        }
        if (fe.IsDirectory)
        {
            if (IsFtpMode)
            {
                // The FTP client is copied into a local before the lambda, so navigation uses the
                // client current at the time of the click.
                var ftp = Ftp;
                _ = NavigateWithStripes(fe, () => NavigateFtpAsync(ftp, fe.FullPath, true));
                return;
            }
            _ = NavigateLocalProgressiveAsync(fe.FullPath, true);
            return;
        }
        if (fe.IsFtp)
        {
            RemoteFileActivated?.Invoke(this, fe);
            return;
        }
        if (ArchiveExtractor.IsArchive(fe.FullPath) && PreviewService.OpensInApp(fe.FullPath))
        {
            _ = OpenArchiveAsync(fe.FullPath);
            return;
        }
        if (AudioPlayer.IsAudio(fe.FullPath) && PreviewService.OpensInApp(fe.FullPath))
        {
            AudioActivated?.Invoke(this, fe);
            return;
        }
        if (PreviewService.OpensInApp(fe.FullPath))
        {
            ImageActivated?.Invoke(this, fe);
            return;
        }
        try
        {
            // UseShellExecute opens the file with its associated program; a failure only produces
            // a status message.
            Process.Start(new ProcessStartInfo(fe.FullPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke("Impossibile aprire il file: " + ex.Message);
        }
    }

    /// <summary>
    /// If the target folder already exists, the pane navigates into it without extracting again.
    /// Otherwise extraction is tracked as a transfer that can be cancelled, with progress
    /// marshalled to the UI thread.
    /// </summary>
    private async Task OpenArchiveAsync(string archive)
    {
        string dest = ArchiveExtractor.TargetFolder(archive);
        string parent = Path.GetDirectoryName(archive);
        if (Directory.Exists(dest))
        {
            NavigateLocal(dest, true);
            return;
        }
        var cts = new CancellationTokenSource();
        var item = TransferManager.Track(LanguageManager.T("Estrazione") + ": " + Path.GetFileName(archive), false, dest, parent);
        item.Cancel = () => cts.Cancel();
        StatusMessage?.Invoke(LanguageManager.T("Estrazione in corso: l'avanzamento e' nel popup dei download."));
        Exception? err = null;
        try
        {
            await ArchiveExtractor.ExtractAsync(archive, dest,
                p => Dispatcher.BeginInvoke(new Action(() => item.Percent = p)),
                cts.Token);
            // Navigates into the result only if the pane is still showing the archive's folder
            // locally; if the user moved elsewhere, only the status message appears.
            if (!IsFtpMode && string.Equals(CurrentPath.TrimEnd(Path.DirectorySeparatorChar), parent.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                NavigateLocal(dest, true);
            StatusMessage?.Invoke(string.Format(LanguageManager.T("Decompresso in {0}"), Path.GetFileName(dest)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as an error, so Finish marks the transfer as not completed.
            err = new Exception("annullato");
            StatusMessage?.Invoke(LanguageManager.T("Estrazione annullata."));
        }
        catch (Exception ex)
        {
            err = ex;
            StatusMessage?.Invoke(LanguageManager.T("Impossibile decomprimere: ") + TransferManager.Describe(ex));
        }
        finally
        {
            TransferManager.Finish(item, err);
        }
    }

    /// <summary>
    /// Walks up from the clicked element to ListHost, returning true at an item, header, scrollbar,
    /// thumb or menu. Visual parents are used for visuals, and logical parents for other elements
    /// such as text runs, which have no visual parent.
    /// </summary>
    private bool IsOnItemOrChrome(DependencyObject? d)
    {
        while (d != null && d != ListHost)
        {
            if (d is ListViewItem || d is GridViewColumnHeader || d is ScrollBar || d is Thumb || d is ContextMenu)
                return true;
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    private void ListHost_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (List.Visibility != Visibility.Visible) return;
        // A marquee starts only on empty space outside inline edit boxes, so clicks on items keep
        // normal ListView behavior.
        if (e.OriginalSource is not DependencyObject src || IsOnItemOrChrome(src) || IsInsideInlineBox(src)) return;

        marqueeStart = e.GetPosition(ListHost);
        marqueeActive = true;
        marqueeShown = false;
        bool additive = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // With Ctrl the current selection is kept as the base that the rectangle adds to;
        // otherwise the selection is cleared.
        marqueeBase = additive ? new HashSet<object>(List.SelectedItems.Cast<object>()) : new HashSet<object>();
        if (!additive)
            List.SelectedItems.Clear();
        // Mouse capture keeps move and button-up events arriving even when the pointer leaves the
        // pane.
        ListHost.CaptureMouse();
        List.Focus();
        Activated?.Invoke(this);
        e.Handled = true;
    }

    private void ListHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (!marqueeActive) return;
        // If the button was released where no button-up reached the pane, the marquee ends here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndMarquee();
            return;
        }
        var pos = e.GetPosition(ListHost);
        var rect = new System.Windows.Rect(marqueeStart, pos);
        // Until the drag exceeds 4 pixels in width or height nothing is drawn, so a plain click
        // stays a click. Once shown, the rectangle follows every move.
        if (!marqueeShown && rect.Width < 4 && rect.Height < 4) return;
        marqueeShown = true;
        ApplyMarqueeRect(rect);
    }

    /// <summary>Disegna il rettangolo di selezione (coordinate relative a ListHost) e seleziona
    /// i file che lo toccano, mantenendo quelli già selezionati all'inizio del trascinamento.</summary>
    internal void ApplyMarqueeRect(System.Windows.Rect rect)
    {
        // Clipped to ListHost's bounds. For example, a drag from (10,10) to (-50,30) becomes x 0
        // to 10; a rectangle entirely outside becomes empty and changes nothing.
        rect.Intersect(new System.Windows.Rect(0, 0, ListHost.ActualWidth, ListHost.ActualHeight));
        if (rect.IsEmpty) return;
        MarqueeRect.Visibility = System.Windows.Visibility.Visible;
        System.Windows.Controls.Canvas.SetLeft(MarqueeRect, rect.X);
        System.Windows.Controls.Canvas.SetTop(MarqueeRect, rect.Y);
        MarqueeRect.Width = rect.Width;
        MarqueeRect.Height = rect.Height;
        foreach (var c in FindRealizedItems(List))
        {
            // ".." sempre escluso dalla marquee — anche se in fondo all'area o compreso nel
            // rettangolo, non si seleziona mai come voce normale.
            if (c.DataContext is FileEntry fe && fe.IsParent)
            {
                c.IsSelected = false;
                continue;
            }
            // Container bounds are converted to ListHost coordinates so they can be compared with
            // the rectangle. Only realized containers are visited.
            var b = c.TransformToAncestor(ListHost).TransformBounds(new System.Windows.Rect(0, 0, c.ActualWidth, c.ActualHeight));
            bool hit = b.IntersectsWith(rect);
            // Items that leave the rectangle are deselected again unless they were in the starting
            // selection.
            c.IsSelected = hit || (c.DataContext != null && marqueeBase.Contains(c.DataContext));
        }
    }

    private void ListHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndMarquee();
    }

    private void EndMarquee()
    {
        // Safe to call twice; only the first call releases capture and hides the rectangle.
        if (!marqueeActive) return;
        marqueeActive = false;
        ListHost.ReleaseMouseCapture();
        MarqueeRect.Visibility = Visibility.Collapsed;
    }

    /// <summary>Solo gli item attualmente realizzati dalla virtualizzazione; la discesa nell'albero
    /// visuale si ferma a ogni ListViewItem.</summary>
    private static IEnumerable<System.Windows.Controls.ListViewItem> FindRealizedItems(System.Windows.DependencyObject root)
    {
        // Depth-first over the visual tree; the search returns each ListViewItem without looking
        // inside it.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ListViewItem lvi) yield return lvi;
            else foreach (var sub in FindRealizedItems(child)) yield return sub;
        }
    }

    private void List_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        var now = DateTime.Now;
        // Keys typed within 1000 ms extend the buffer; after a longer pause a new prefix starts.
        // For example, "a" then "p" quickly searches "ap".
        bool reset = (now - typeLast).TotalMilliseconds > 1000;
        typeBuffer = reset ? e.Text : typeBuffer + e.Text;
        typeLast = now;
        e.Handled = true;

        var entries = List.Items.OfType<FileEntry>().ToList();
        int count = entries.Count;
        if (count == 0) return;
        int current = List.SelectedItem is FileEntry cur ? entries.IndexOf(cur) : -1;
        // Se la digitazione prosegue (reset=false) la ricerca parte dalla voce corrente; con una
        // nuova sequenza (reset=true) dalla voce successiva. Senza selezione si parte dalla prima.
        int start = current < 0 ? 0 : reset ? current + 1 : current;
        FileEntry? match = null;
        // The search wraps around the list. Example: with alpha selected in [alpha, apple, beta],
        // a fresh "a" starts at apple and selects it; typing "p" soon after starts at apple again
        // and keeps it.
        for (int i = 0; i < count && match is null; i++)
        {
            var fe = entries[(start + i) % count];
            // ".." è escluso: con buffer "." si seleziona la cartella nascosta, non la genitore.
            if (!fe.IsParent && fe.Name.StartsWith(typeBuffer, StringComparison.OrdinalIgnoreCase))
                match = fe;
        }
        if (match is null) return;
        List.SelectedItem = match;
        List.ScrollIntoView(match);
    }

    private void List_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Right-clicking empty space clears the selection, so the menu is built for no selection.
        if (e.OriginalSource is DependencyObject src && !IsOnItemOrChrome(src))
            List.UnselectAll();
        var menu = BuildSelectionMenu(false);
        e.Handled = true;
        // List's own ContextMenu is cleared, so only the popup shown here appears; nothing opens
        // when the menu has no items.
        List.ContextMenu = null;
        if (menu.Items.Count > 0)
            PopupMenu.Show(menu, List, PlacementMode.MousePoint);
    }
}
