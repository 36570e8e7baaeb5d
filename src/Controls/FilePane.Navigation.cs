/*
 * Handles navigation in a file pane. It builds the drive tiles, writes the count and size status
 * line, and moves between local folders, the drive list and remote listings while remembering
 * scroll positions. Each navigation cancels pending work through progCts, navCts and sizeCts and
 * saves the scroll position under a path key. It then updates backStack and forwardStack and calls
 * ReplaceItems. Finally it either reveals a file, re-centers on the folder it came from
 * (cameFrom), restores the saved scroll, or scrolls to the top. All positioning helpers share one
 * scrollTimer, so starting one stops the previous one, and a real wheel, click or key press stops
 * it too. Sizes of selected folders are computed in the background, cached in selFolderSizes and
 * de-duplicated through selFolderPending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

public partial class FilePane : UserControl
{
    /// <summary>
    /// Builds one clickable drive tile; the selectedTile field is shared by every tile, so only one
    /// shows the selected background at a time, and a double click opens the drive with
    /// NavigateLocal.
    /// </summary>
    private FrameworkElement MakeDriveTile(LocalFileSystem.DriveTile t)
    {
        var bgNormal   = Brushes.Transparent;
        var bgHover    = (Brush)FindResource("Bg2");
        var bgSelected = (Brush)FindResource("Bg3");

        var border = new Border
        {
            Width = 320,
            Margin = new Thickness(0, 0, 14, 12),
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(4),
            Background = bgNormal,
            Cursor = Cursors.Hand,
            ToolTip = t.Path,
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Falls back to the generic folder icon when the drive has no icon of its own.
        var img = new Image
        {
            Width = 40, Height = 40,
            VerticalAlignment = VerticalAlignment.Top,
            Source = IconCache.GetDriveIcon(t.Path) ?? IconCache.GetIcon("", directory: true),
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        grid.Children.Add(img);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = t.Name,
            Foreground = (Brush)FindResource("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var barHost = new Grid { Height = 14, Margin = new Thickness(0, 5, 0, 4) };
        // The usage bar is two star columns weighted used and free, e.g. f = 0.75 gives 0.75* and
        // 0.25*, so the fill covers three quarters; Math.Max keeps both weights positive for a
        // full or empty drive.
        double f = t.UsedFraction;
        barHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(f,    0.0001), GridUnitType.Star) });
        barHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - f, 0.0001), GridUnitType.Star) });

        var barBg = new Border
        {
            Background = (Brush)FindResource("Bg3"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
        };
        // The frame spans both columns, while barUsed stays in column 0 and so fills only the used
        // share.
        Grid.SetColumnSpan(barBg, 2);
        barHost.Children.Add(barBg);

        // The fill turns red when the drive is flagged IsLow, otherwise it uses the accent brush.
        var barUsed = new Border
        {
            Background = t.IsLow
                ? new SolidColorBrush(Color.FromRgb(0xD6, 0x3A, 0x3A))
                : (Brush)FindResource("AccentBrush"),
            Margin = new Thickness(1),
        };
        barHost.Children.Add(barUsed);

        text.Children.Add(barHost);

        text.Children.Add(new TextBlock { Text = t.SpaceText, Foreground = (Brush)FindResource("DimBrush"), FontSize = 11 });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        border.Child = grid;

        // Hover colours apply only to tiles that are not selected, so leaving the selected tile
        // keeps its selected background.
        border.MouseEnter += (_, _) =>
        { if (!ReferenceEquals(border, selectedTile)) border.Background = bgHover; };
        border.MouseLeave += (_, _) =>
        { if (!ReferenceEquals(border, selectedTile)) border.Background = bgNormal; };

        border.MouseLeftButtonDown += (_, e) =>
        {
            // Clears the previously selected tile before marking this one.
            if (selectedTile != null && !ReferenceEquals(selectedTile, border)) selectedTile.Background = bgNormal;
            selectedTile = border;
            border.Background = bgSelected;
            // Activated fires on every click, before a double click starts navigation.
            Activated?.Invoke(this);
            if (e.ClickCount == 2) NavigateLocal(t.Path);
        };
        return border;
    }
    /// <summary>
    /// Synthetic ".." entry, null on the drive list; for FTP "/pub/docs/" trims to "/pub/docs", the
    /// last slash at 4 gives "/pub", "/pub" gives "/", and "/" trims to empty and returns null; a
    /// null local parent becomes an empty path.
    /// </summary>
    private FileEntry? MakeParentEntry()
    {
        if (CurrentPath.Length == 0) return null;
        string parent;
        if (IsFtpMode)
        {
            var cur = CurrentPath.TrimEnd('/');
            if (cur.Length == 0) return null;
            int i = cur.LastIndexOf('/');
            parent = i <= 0 ? "/" : cur[..i];
        }
        else parent = LocalFileSystem.GetParent(CurrentPath) ?? "";
        return new FileEntry { Name = "..", FullPath = parent, IsDirectory = true, IsParent = true, IsFtp = IsFtpMode };
    }

    // elementi reali della lista (escluso il '..' sintetico in testa)
    private int RealCount => Items.Count > 0 && Items[0].IsParent ? Items.Count - 1 : Items.Count;

    /// <summary>
    /// Builds "n elementi - total", plus the selected count and size; a folder's size counts only
    /// once its FolderSizeState is Ready, since otherwise its Size is not a real size.
    /// </summary>
    private void ShowCountStatus()
    {
        int n = RealCount;
        string s = $"{n} elementi";
        if (n > 0)
        {
            long total = 0;
            foreach (var it in Items) if (!it.IsParent)
            {
                // cartella con size sconosciuta: NON sommo un -1 (falsava "Dimensione totale"), conto solo le note
                if (!it.IsDirectory || it.FolderSizeState == FolderSizeStates.Ready) total += it.Size;
            }
            s += " - " + FileEntry.FormatSize(total);

            // For selected folders whose size is not ready, a cached background result is used; if
            // none exists, a computation is started for a local folder and the line updates when
            // it completes.
            long sel = 0; int selN = 0;
            foreach (var it in List.SelectedItems.OfType<FileEntry>())
            {
                if (it.IsParent) continue;
                selN++;
                if (!it.IsDirectory || it.FolderSizeState == FolderSizeStates.Ready) { sel += it.Size; continue; }
                if (!it.IsFtp && selFolderSizes.TryGetValue(it.FullPath, out var fs)) sel += fs;
                else if (!it.IsFtp && !IsFtpMode) EnsureSelFolderSize(it.FullPath);
            }
            if (selN == 1) s += " - 1 elemento selezionato " + FileEntry.FormatSize(sel);
            else if (selN > 1) s += $" - {selN} elementi selezionati " + FileEntry.FormatSize(sel);
        }
        // Remembered so RefreshCountStatus can tell whether the status line still shows this count
        // or some other message.
        lastCountStatus = s;
        StatusText.Text = s;
    }
    private void RefreshCountStatus()
    {
        if (lastCountStatus == null) return;
        // Rebuilds only if the status still shows the last count, either raw or translated, so an
        // error or other message is not overwritten.
        if (StatusText.Text == lastCountStatus || StatusText.Text == LanguageManager.T(lastCountStatus)) ShowCountStatus();
    }
    /// <summary>
    /// Starts at most one computation per path because Add returns false while one is pending; a
    /// failure maps to -1, which is not cached, and the path leaves the pending set, so a later
    /// status build can retry.
    /// </summary>
    private void EnsureSelFolderSize(string path)
    {
        if (!selFolderPending.Add(path)) return;
        Task.Run(() => { try { return FolderSizes.Compute(path, CancellationToken.None); } catch { return -1L; } })
            .ContinueWith(t =>
            {
                // Results are applied on the dispatcher because the caches and StatusText belong
                // to the UI thread.
                Dispatcher.BeginInvoke(() =>
                {
                    selFolderPending.Remove(path);
                    if (t.Result >= 0) { selFolderSizes[path] = t.Result; RefreshCountStatus(); }
                });
            });
    }

    /// <summary>
    /// The first TextBlock is the size and the second the date; the layout is recomputed whenever
    /// the date's visibility flips.
    /// </summary>
    private void SizeCell_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Grid g) return;
        var tbs = g.Children.OfType<TextBlock>().ToList();
        if (tbs.Count >= 2) tbs[1].IsVisibleChanged += (_, _) => UpdateSizeCell(g);
        UpdateSizeCell(g);
    }
    private void SizeCell_SizeChanged(object sender, SizeChangedEventArgs e) { if (sender is Grid g) UpdateSizeCell(g); }

    /// <summary>
    /// Shows both texts only when their widths plus an 8 px gap fit in the width minus 12, e.g.
    /// width 150 gives 138 available and 50 + 70 + 8 = 128 fits; otherwise the size is hidden and
    /// the date is centered.
    /// </summary>
    private static void UpdateSizeCell(Grid g)
    {
        var tbs = g.Children.OfType<TextBlock>().ToList();
        if (tbs.Count < 2) return;
        var size = tbs[0];
        var date = tbs[1];
        // With no visible date the size alone is always shown.
        if (date.Visibility != Visibility.Visible) { size.Visibility = Visibility.Visible; return; }
        size.Visibility = Visibility.Visible;   // dentro una grid nascosta DesiredSize e' {0,0}: misuro il reale
        size.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        date.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double avail = g.ActualWidth - 12;
        bool both = size.DesiredSize.Width + date.DesiredSize.Width + 8 <= avail;
        size.Visibility = both ? Visibility.Visible : Visibility.Hidden;
        date.HorizontalAlignment = both ? HorizontalAlignment.Right : HorizontalAlignment.Center;
    }

    // mostra l'elenco dei dischi/unita
    public void ShowDrives()
    {
        // Cancels any listing, thumbnail and size work so that none of it writes into the drive
        // list; no history entry is pushed here.
        progCts?.Cancel();
        navCts?.Cancel();   // an FTP listing still on its way must not fill the pane afterwards
        sizeCts?.Cancel();
        pendingScrollRestore = false; // navigazione nuova
        var left = cameFrom; cameFrom = null;   // "Risorse del computer" dopo Indietro: mi riposiziono sulla cartella di provenienza
        IsFtpMode = false; Ftp = null; CurrentPath = "";
        ReplaceItems(LocalFileSystem.ListDrives(), false);
        // After going back from a drive root, this selects and centers the drive the user came
        // from.
        var came = FindCameFrom(left); if (came != null) CenterOnPath(came.FullPath);
        AddressBox.Text = LanguageManager.T("Risorse del computer");
        StatusText.Text = $"{RealCount} unita'";
        UpdateTint();
        PathOrTitleChanged?.Invoke(this);
        StartThumbnailLoading();
    }

    // voce della nuova lista corrispondente alla cartella di provenienza (navigazione indietro)
    private FileEntry? FindCameFrom(string? left)
    {
        // Paths are compared case-insensitively, ignoring trailing slashes on both sides, so "C:\"
        // matches "C:".
        if (string.IsNullOrEmpty(left)) return null;
        var t = left.TrimEnd('\\', '/');
        return Items.FirstOrDefault(x => !x.IsParent && string.Equals(x.FullPath.TrimEnd('\\', '/'), t, StringComparison.OrdinalIgnoreCase));
    }

    // ricerca in profondita' di un tipo visivo nell'albero (per trovare il ScrollViewer della ListView senza affidarsi al suo template)
    private static T? FindDown<T>(DependencyObject? d) where T : DependencyObject
    {
        // Pre-order depth-first: each child is tested, then its whole subtree, before the next
        // sibling.
        if (d == null) return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is T t) return t;
            var r = FindDown<T>(c);
            if (r != null) return r;
        }
        return null;
    }
    /// <summary>
    /// FTP keys carry the host, so the same path on two servers is stored separately; null, for the
    /// drive list or a missing session, means nothing is saved or restored.
    /// </summary>
    private string? ScrollKey(bool ftp, string path) =>
        ftp ? (Ftp == null ? null : "ftp://" + Ftp.Host + path) : (path.Length > 0 ? path : null);
    private void SaveScroll()
    {
        var key = ScrollKey(IsFtpMode, CurrentPath);
        var sv = FindDown<ScrollViewer>(List);
        // The CanContentScroll flag is stored with the offset because the offset counts items in
        // one mode and pixels in the other; RestoreScroll gives up if the mode has changed.
        if (key != null && sv != null) scrollMemory[key] = (sv.VerticalOffset, ScrollViewer.GetCanContentScroll(List));
    }
    // Interrompe l'auto-scroll solo con un gesto dell'utente
    private void HookScrollInput()
    {
        // The flag attaches the handlers only once; each handler stops whichever scrollTimer is
        // current, and Enter is the one key that does not stop it.
        if (scrollHooked) return; scrollHooked = true;
        List.PreviewMouseWheel += (_, _) => { scrollTimer?.Stop(); }; // rotellina reale
        List.PreviewMouseLeftButtonDown += (_, _) => { scrollTimer?.Stop(); }; // click diretto su una riga
        List.PreviewKeyDown += (_, e) => { if (e.Key != Key.Enter) scrollTimer?.Stop(); };
    }
    // scroll in alto con piu' passate a intervallo: la prima passata spesso arriva PRIMA che la
    // listview abbia applicato il primo blocco di elementi
    private void ScrollListToTop()
    {
        // Scrolls immediately and then re-checks every 70 ms for 14 ticks, about 980 ms in total.
        scrollTimer?.Stop(); HookScrollInput();
        int n = 0;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        scrollTimer = t;
        t.Tick += (_, _) =>
        {
            if (FindDown<ScrollViewer>(List) is ScrollViewer sv && sv.VerticalOffset > 0) sv.ScrollToTop();
            if (++n >= 14) t.Stop(); // ~1s in tutto
        };
        t.Start();
        FindDown<ScrollViewer>(List)?.ScrollToTop();
    }

    /// <summary>
    /// Retries every 80 ms, up to 25 times (about 2 s), until the offset is within 1 px; it stops
    /// early if the ScrollViewer is gone or the scroll mode differs from the saved one.
    /// </summary>
    private void RestoreScroll(string? key)
    {
        scrollTimer?.Stop(); HookScrollInput();
        if (key == null || !scrollMemory.TryGetValue(key, out var m)) return;
        int tries = 0;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        scrollTimer = t;
        t.Tick += (_, _) =>
        {
            var sv = FindDown<ScrollViewer>(List);
            if (++tries > 25 || sv == null || m.cs != ScrollViewer.GetCanContentScroll(List)) { t.Stop(); return; }
            // Forces layout so the list has enough extent to reach the saved offset.
            List.UpdateLayout();
            sv.ScrollToVerticalOffset(m.off);
            if (Math.Abs(sv.VerticalOffset - m.off) < 1) t.Stop(); // riprova finche' la posizione non e' raggiunta
        };
        t.Start();
    }

    // naviga nella cartella e centra la lista sul file indicato
    public void NavigateLocalReveal(string folder, string file, bool pushHistory = true)
    {
        // NavigateLocal reads revealFile while it runs; the finally clears it even if navigation
        // throws, so it cannot leak into a later navigation.
        revealFile = file;
        try { NavigateLocal(folder, pushHistory); }
        finally { revealFile = null; }
    }

    /// <summary>
    /// Polls every 60 ms, up to 15 times, until the row container exists and is visible, then
    /// focuses it; it stops at once if the selection has changed meanwhile.
    /// </summary>
    private void FocusItem(FileEntry fe)
    {
        int tries = 0;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        t.Tick += (_, _) =>
        {
            tries++;
            try
            {
                if (List.SelectedItem != fe) { t.Stop(); return; }
                if (List.ItemContainerGenerator.ContainerFromItem(fe) is FrameworkElement el && el.IsVisible) { el.Focus(); t.Stop(); return; }
            }
            catch { }
            if (tries >= 15) t.Stop();
        };
        t.Start();
    }

    /// <summary>
    /// Matches on the path without its trailing separator, case-insensitively; if nothing matches,
    /// the list scrolls to the top instead.
    /// </summary>
    private void CenterOnPath(string path)
    {
        var target = path.TrimEnd(Path.DirectorySeparatorChar);

        var fe = Items.FirstOrDefault(x => !x.IsParent && string.Equals(x.FullPath.TrimEnd(Path.DirectorySeparatorChar), target, StringComparison.OrdinalIgnoreCase));
        if (fe == null) { ScrollListToTop(); return; }

        List.SelectedItem = fe;
        FocusItem(fe);

        // PlaceItem is repeated every 70 ms for 14 ticks and once at Loaded priority, because the
        // row container may not exist yet when the items have just been replaced.
        scrollTimer?.Stop(); HookScrollInput();
        int ticks = 0;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        scrollTimer = t;
        t.Tick += (_, _) =>
        {
            if (++ticks >= 14) t.Stop();
            try { PlaceItem(fe); } catch { }
        };
        t.Start();

        Dispatcher.BeginInvoke(new Action(() => { try { PlaceItem(fe); } catch { } }), DispatcherPriority.Loaded);
    }

    // torna sulla cartella di provenienza: ripristina lo scroll memorizzato se c'e', altrimenti la centra
    private void ShowCameFrom(FileEntry came, bool restoreScroll, string? key)
    {
        // Selects the folder and restores the saved offset only if one was stored for this path;
        // otherwise it centers on the folder.
        if (restoreScroll && key != null && scrollMemory.ContainsKey(key))
        {
            List.SelectedItem = came;
            FocusItem(came);
            RestoreScroll(key);
        }
        else
        {
            CenterOnPath(came.FullPath);
        }
    }
    // ---------- navigazione locale ----------
    public void NavigateLocal(string path, bool pushHistory = true)
    {
        progCts?.Cancel();
        navCts?.Cancel();   // an FTP listing still on its way must not fill the pane afterwards
        SaveScroll();   // memorizza dove sono prima di cambiare cartella
        // A reload of the current local folder, compared case-insensitively, counts as a scroll
        // restore just like an explicit pending request.
        bool restoreScroll = pendingScrollRestore || (!IsFtpMode && string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase));
        pendingScrollRestore = false;   // consumato qui
        var left = cameFrom; cameFrom = null;   // da dove venivo: verra' cercata nella nuova lista per centrarci sopra
        // A local folder pushes its path; leaving the drive list or an FTP listing pushes an empty
        // string instead; every push clears forwardStack.
        if (pushHistory && !IsFtpMode && CurrentPath.Length > 0) { backStack.Add(CurrentPath); forwardStack.Clear(); }
        else if (pushHistory) { if (IsFtpMode || CurrentPath.Length == 0) { backStack.Add(""); forwardStack.Clear(); } }

        IsFtpMode = false; Ftp = null;
        CurrentPath = path;
        try
        {
            // CurrentPath is already set, so a listing failure leaves the pane on the new path
            // with an empty list and an error message, and the remaining steps still run.
            ReplaceItems(LocalFileSystem.ListDirectory(path), true);
            AddressBox.Text = path;
            ShowCountStatus();
            var came = FindCameFrom(left);           // la cartella da cui venivo (torna indietro)
            // Precedence: the file to reveal first, then the folder the user came from, then the
            // saved scroll, then the top.
            if (revealFile != null) CenterOnPath(revealFile);   // apertura con file da evidenziare
            else if (came != null) ShowCameFrom(came, restoreScroll, ScrollKey(false, path));
            else if (restoreScroll) RestoreScroll(ScrollKey(false, path));
            else ScrollListToTop();
        }
        catch (Exception ex)
        {
            ReplaceItems(Array.Empty<FileEntry>(), true); StatusText.Text = "Errore: " + ex.Message;
        }
        UpdateTint();
        PathOrTitleChanged?.Invoke(this);
        StartThumbnailLoading();
        StartFolderSizes(false);
        ResetFolderWatch();
    }

    /// <summary>
    /// The pane switches to FTP mode and tint before the listing arrives; replacing navCts cancels
    /// any earlier listing, and after 60 s the listing is abandoned and the pane falls back to the
    /// drive list.
    /// </summary>
    public async Task NavigateFtpAsync(IRemoteSession session, string path, bool pushHistory = true)
    {
        progCts?.Cancel();
        SaveScroll();
        bool restoreScroll = pendingScrollRestore || (IsFtpMode && string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase));
        pendingScrollRestore = false;
        var left = cameFrom; cameFrom = null;   // da dove venivo: verra' cercata nella nuova lista per centrarci sopra
        bool wasFtp = IsFtpMode; var oldFtp = Ftp;   // restored if the listing fails, since the items and path stay
        IsFtpMode = true; Ftp = session; UpdateTint();
        sizeCts?.Cancel(); navCts?.Cancel();
        navCts = new CancellationTokenSource(); var ct = navCts.Token;
        BusyOverlay.Visibility = Visibility.Visible; // barra indeterminata finche' la lista non arriva
        try
        {
            var listTask = Task.Run(() => session.ListDirectoryAsync(path, ct), ct);
            var giveUpTask = Task.Delay(TimeSpan.FromSeconds(60), ct);
            var finished = await Task.WhenAny(listTask, giveUpTask);
            // A newer navigation cancelled this token, so the pane is left to that navigation.
            if (ct.IsCancellationRequested) return; // l'utente si e' spostato da un'altra parte: niente piu'
            if (finished == giveUpTask)
            {
                // la lista e' abbandonata: quando finisce chiudo la sessione e ne osservo l'eccezione
                var h = session.Host;
                // The session is disposed once the abandoned listing ends, and reading t.Exception
                // marks any failure as observed.
                _ = listTask.ContinueWith(t => { try { session.Dispose(); } catch { } _ = t.Exception; }, TaskScheduler.Default);
                ShowDrives(); StatusMessage?.Invoke(h + " non ha risposto in tempo: la connessione e' stata chiusa, riconnettiti.");
                return;
            }
            var list = await listTask;
            // History is pushed only after a successful listing to a different path; from the
            // drive list, where CurrentPath is empty, nothing is pushed.
            if (pushHistory && CurrentPath.Length > 0 && CurrentPath != path) { backStack.Add(CurrentPath); forwardStack.Clear(); }
            CurrentPath = path;
            ReplaceItems(list, true);
            AddressBox.Text = "ftp://" + session.Host + path;
            ShowCountStatus();
            var came = FindCameFrom(left);           // la cartella da cui venivo (torna indietro)
            if (came != null) ShowCameFrom(came, restoreScroll, ScrollKey(true, path));
            else if (restoreScroll) RestoreScroll(ScrollKey(true, path));
            else ScrollListToTop();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { IsFtpMode = wasFtp; Ftp = oldFtp; StatusText.Text = "Errore FTP: " + ex.Message; StatusMessage?.Invoke("Errore FTP: " + ex.Message); }
        finally { BusyOverlay.Visibility = Visibility.Collapsed; }
        // These steps run after success or error, but not after cancellation or timeout, which
        // return early.
        UpdateTint();
        PathOrTitleChanged?.Invoke(this);
        StartThumbnailLoading();
    }

    // Aggiorna in silenzio la lista della cartella locale corrente: se i nomi non sono cambiati
    // aggiorna solo le dimensioni dei file, altrimenti ricarica mantenendo selezione e scroll.
    public async Task RefreshBackgroundAsync()
    {
        // Compares the fresh listing with the current one: if it has the same number of paths and
        // every fresh path is already present, only file sizes are updated in place; a rename,
        // addition or removal triggers a full replace.
        if (IsFtpMode || CurrentPath.Length == 0) return;
        var path = CurrentPath;
        List<FileEntry> fresh;
        try { fresh = await Task.Run(() => LocalFileSystem.ListDirectory(path)); }
        catch { return; }
        // The listing ran on the thread pool, so the result is dropped if the pane moved elsewhere
        // in the meantime.
        if (IsFtpMode || !string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase)) return; // nel frattempo si e' navigato altrove
        ResetFolderWatch(); // riparto dal nuovo stato della cartella
        var current = Items.Where(x => !x.IsParent).ToDictionary(x => x.FullPath, StringComparer.OrdinalIgnoreCase);
        if (current.Count == fresh.Count && fresh.All(x => current.ContainsKey(x.FullPath)))
        {
            foreach (var f in fresh)
            {
                var fe = current[f.FullPath];
                // Directory sizes are skipped here because they come from the folder-size
                // computation, not from the listing.
                if (!f.IsDirectory && fe.Size != f.Size) fe.Size = f.Size;
            }
            ShowCountStatus();
            return;
        }
        // The selection is captured by path before ReplaceItems, because the new entries are
        // different objects.
        var preserved = new HashSet<string>( SelectedEntries.Select(x => x.FullPath), StringComparer.OrdinalIgnoreCase);
        SaveScroll(); // memorizza la posizione prima del replace
        ReplaceItems(fresh, true);
        ShowCountStatus();
        // ripristina la selezione
        if (preserved.Count > 0)
        {
            foreach (var fe in Items)
                if (preserved.Contains(fe.FullPath))
                    List.SelectedItems.Add(fe);
        }
        RestoreScroll(ScrollKey(false, path));     // riporta alla memoria scroll
        StartThumbnailLoading();
    }

    private void InitFolderWatch()
    {
        // Every 5 s the tick runs WatchTickAsync for the current folder.
        watchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        watchTimer.Tick += async (_, _) => await WatchTickAsync();
        watchTimer.Start();
    }
    // solo cartelle locali: niente FTP, percorsi UNC o unita' di rete
    private bool WatchableLocal(string path)
    {
        // Needs at least a drive-letter path; UNC paths, FTP and drives that DriveInfo reports as
        // Network are excluded, and any DriveInfo exception also yields false.
        if (IsFtpMode || path.Length < 3) return false;
        if (path.StartsWith(@"\\")) return false;
        try { return new DriveInfo(path[..1]).DriveType != DriveType.Network; }
        catch { return false; }
    }
    private void ResetFolderWatch()
    {
        // Clears the previous signature, skip count and stale flag, then takes a new baseline only
        // for a local folder once the control is loaded.
        watchSig = null;
        watchPath = "";
        watchSkip = 0;
        SetStale(false);
        if (!IsFtpMode && CurrentPath.Length > 0 && IsLoaded) WatchBaselineAsync(CurrentPath);
    }
}
