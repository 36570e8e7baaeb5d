using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------ context menu

    void FavList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var lb = (ListBox)sender;
        var vm = VmUnder(lb, e.OriginalSource);

        // Builtin entries are fixed: no menu on them at all.
        if (vm != null && vm.Entry.Builtin) { e.Handled = true; return; }

        // Automatic rows can be kept as a real favourite or put away (remembered in
        // the dismissed set, or the resume path cleared for the last folder).
        if (vm != null && vm.Entry.Auto)
        {
            lb.SelectedItem = vm;
            var menu = new ContextMenu();
            if (!vm.Entry.IsLastFolder)
            {
                var keep = new MenuItem { Header = "Aggiungi ai preferiti" };
                keep.Click += (s, e2) => AddFavorite(new FavoriteEntry
                { Name = vm.Entry.Name, IsFtp = false, Path = vm.Entry.Path }, null);
                menu.Items.Add(keep);
            }
            var clear = new MenuItem { Header = "Rimuovi" };
            clear.Click += (s, e2) =>
            {
                // The path is stored without a trailing backslash, so "C:\Foo\" and "C:\Foo" are
                // one entry.
                if (vm.Entry.IsLastFolder) { resumePath = null; } else { dismissed.Add(vm.Entry.Path.TrimEnd('\\')); }
                RebuildFavoriteViews();
            };
            menu.Items.Add(clear);
            PopupMenu.Show(menu);
            e.Handled = true;
            return;
        }

        // No row under the mouse: only the connections list offers something, the
        // export of all its connections.
        if (vm == null)
        {
            if (lb == FtpList && ftpList.Count > 0)
            {
                var menu = new ContextMenu();
                var exp = new MenuItem { Header = $"Esporta tutte le connessioni ({ftpList.Count})..." };
                exp.Click += (s, e2) =>
                    ExportConnections(ftpList.Select(v => v.Entry).ToList(), "connessioni-ftp");
                menu.Items.Add(exp);
                PopupMenu.Show(menu);
            }
            return;
        }

        // The row is selected so it is clear which entry the menu acts on.
        lb.SelectedItem = vm;
        bool fromFav = lb == FavoritesList;

        ContextMenu? cm = new ContextMenu();
        // The edit entry follows the entry and not the list it lives in.
        if (vm.Entry.IsFtp) // works from both lists now (FTP bookmarks and pinned connections)
        {
            var redit = new MenuItem { Header = "Modifica" };
            redit.Click += (s, e2) =>
            {
                var d = new FtpConnectDialog(vm.Entry) { Owner = this };
                if (d.ShowDialog() == true && d.Result != null)
                {
                    int i = allEntries.IndexOf(vm.Entry);
                    // If the entry is no longer in allEntries, the edited copy is not stored.
                    if (i >= 0) allEntries[i] = d.Result;
                    SaveFavorites();
                    RebuildFavoriteViews();
                }
            };
            cm.Items.Add(redit);
        }

        // Pin / un-pin works on any FTP connection row.
        if (vm.Entry.IsFtp && vm.Entry.IsConnection)
        {
            var pin = new MenuItem
            {
                Header = vm.Entry.Pinned ? "Togli dai preferiti" : "Aggiungi ai preferiti"
            };
            pin.Click += (s, e2) =>
            {
                vm.Entry.Pinned = !vm.Entry.Pinned;
                SaveFavorites();
                RebuildFavoriteViews();
            };
            cm.Items.Add(pin);
        }

        // Export the entry as a FileZilla XML file, so it loads into FileZilla too.
        if (vm.Entry.IsFtp)
        {
            var export = new MenuItem { Header = "Esporta..." };
            export.Click += (s, e2) =>
                ExportConnections(new List<FavoriteEntry> { vm.Entry }, vm.Entry.Name);
            cm.Items.Add(export);
        }

        var del = new MenuItem { Header = fromFav || !vm.Entry.IsFtp
            ? "Rimuovi dai preferiti"
            : "Elimina connessione" };
        // A pinned connection on the favourites list is taken off through the pin entry.
        if (fromFav && vm.Entry.IsFtp && vm.Entry.IsConnection) del.Visibility = Visibility.Collapsed;
        del.Click += (s, e2) =>
        {
            allEntries.Remove(vm.Entry);
            SaveFavorites();
            RebuildFavoriteViews();
        };
        cm.Items.Add(del);

        PopupMenu.Show(cm);
    }

    /// <summary>
    /// Saves the given connections as a FileZilla XML file, so the entries
    /// load there unchanged. Only FTP entries are exported.
    /// </summary>
    void ExportConnections(List<FavoriteEntry> entries, string suggestedName)
    {
        // Only FTP entries have a host to export.
        var ftp = entries.Where(x => x.IsFtp).ToList();
        // With no FTP entry, nothing is asked and no dialog opens.
        if (ftp.Count == 0) return;

        // No is the default button, so Enter exports without passwords.
        var pws = LocMessageBox.Show(this,
            "Includere le password nel file esportato?\n\n" +
            "Nel file XML resterebbero leggibili da chiunque lo apra.",
            "Esporta connessioni",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
        if (pws == MessageBoxResult.Cancel) return;

        // The suggested name can hold characters that are not valid in a file name.
        var invalid = Path.GetInvalidFileNameChars();
        // Example: "a/b:c" becomes "a_b_c".
        string stem = new string(suggestedName.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());

        var sfd = new SaveFileDialog
        {
            Title = LanguageManager.T(ftp.Count == 1 ? "Esporta la connessione FTP" : "Esporta le connessioni FTP"),
            Filter = LanguageManager.T("File XML di FileZilla (*.xml)|*.xml"),
            FileName = stem + ".xml",
            DefaultExt = ".xml"
        };
        if (sfd.ShowDialog(this) != true) return;

        try
        {
            FileZillaExport.Write(sfd.FileName, ftp, pws == MessageBoxResult.Yes);
            SetStatus(ftp.Count == 1
                ? "Esportata la connessione " + ftp[0].Name
                : $"Esportate {ftp.Count} connessioni in {Path.GetFileName(sfd.FileName)}");
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(this, "Impossibile esportare: " + ex.Message, "Nice Explorer",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void FavBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        if (favPressing) e.Handled = true;
    }

    // While a press on the favourites list is going on, an item must not scroll itself into view.
    void FavItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        if (favPressing) e.Handled = true;
    }

    void FavList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        favPressing = true;
        // Measured against the window, the same reference that MouseMove uses.
        favDragStart = e.GetPosition(null);
        // A press on an overlaid button is not an item click, leave the drag tracking alone.
        favDragItem = e.OriginalSource is DependencyObject dep && FindParent<Button>(dep) != null
            ? null : VmUnder((ListBox)sender, e.OriginalSource);
    }

    static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            // The visual parent where there is one, otherwise the parent of a content element.
            DependencyObject? parent = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : null;
            // A node that is neither a Visual nor a content element ends the walk with null.
            d = parent ?? (d as FrameworkContentElement)?.Parent!;
        }
        return null;
    }

    async void FavList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Released only AFTER the click has been handled, so the BringIntoView veto above
        // still covers this press.
        Dispatcher.BeginInvoke(() => favPressing = false, System.Windows.Threading.DispatcherPriority.Background);
        var clicked = VmUnder((ListBox)sender, e.OriginalSource);
        // A click counts only when the release lands on the row that was pressed. It may be the
        // same instance, or one with an equal FavKey, so a row whose view model was rebuilt
        // between press and release still counts.
        bool clean = clicked != null && favDragItem != null &&
                     (ReferenceEquals(clicked, favDragItem) || FavKey(clicked) == FavKey(favDragItem));
        // Cleared so that a later mouse move cannot start a drag from this finished press.
        favDragItem = null;
        if (!clean) return;

        var entry = clicked!.Entry;

        // Started before the tab switch, so opening and showing the tree go on together. Only the
        // FTP branch waits for it.
        var open = OpenFavoriteWithLoadingAsync(entry);

        // A last folder that belongs to a sync account is handled like an FTP favourite.
        bool aggregate = entry.IsLastFolder && entry.SyncAccountKey != null;

        // Local bookmarks on the favourites list show the folder tree and sync it to the pane.
        if (!entry.IsFtp && !aggregate && sender == FavoritesList)
        {
            TabFolders.IsChecked = true;
            Dispatcher.BeginInvoke(() => SyncTreeToPane(activePane, true), System.Windows.Threading.DispatcherPriority.Background);
        }
        else if (entry.IsFtp || aggregate)
        {
            // Once the connection is open, the folder tree follows the local pane
            // that is paired with it.
            try { await open; } catch { return; }

            // The left pane is preferred. A pane in FTP mode or with an empty path is not a local
            // pane.
            FilePane? localPane = !PaneLeft.IsFtpMode && PaneLeft.CurrentPath.Length > 0 ? PaneLeft
                : !PaneRight.IsFtpMode && PaneRight.CurrentPath.Length > 0 ? PaneRight : null;
            if (localPane != null && (localPane.SyncedLocal || !string.IsNullOrEmpty(entry.LocalPath)) &&
                (PaneLeft.IsFtpMode || PaneRight.IsFtpMode))
            {
                TabFolders.IsChecked = true;
                // Lets the folder panel lay out before the tree is synced.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                SyncTreeToPath(localPane.CurrentPath, true);
            }
        }
    }

    static string FavKey(FavoriteVM v) =>
        (v.Entry.IsFtp ? $"ftp:{v.Entry.Host}:{v.Entry.Port}:{v.Entry.RemotePath}" : $"dir:{v.Entry.Path}") +
        $"|{v.Entry.Name}|{v.Entry.Auto}|{v.Entry.Builtin}";

    void FavList_MouseMove(object sender, MouseEventArgs e)
    {
        // A left button released outside the window sends no up event to this list,
        // so the pressing mark is cleared here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            favPressing = false;
        }

        // Builtin and automatic rows never start a drag.
        if (e.LeftButton != MouseButtonState.Pressed || favDragItem == null || favDragItem.Entry.Builtin || favDragItem.Entry.Auto) return;
        Point p = e.GetPosition(null);
        if (Math.Abs(p.X - favDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - favDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var data = new DataObject(FavoriteDragFormat, favDragItem);
        // Cleared before DoDragDrop, which does not return until the drop ends, so a single press
        // starts at most one drag.
        favDragItem = null;
        DragDrop.DoDragDrop((ListBox)sender, data, DragDropEffects.Move);
    }

    /// <summary>
    /// The blue tint of a sidebar drop target, a solid blue so it reads against the
    /// glass rows.
    /// </summary>
    static Brush MakeSideDropBrush()
    {
        // Alpha 0x88 is 136 of 255, about 53% opacity. The brush is frozen because one instance is
        // shared by every highlighted row.
        var b = new SolidColorBrush(Color.FromArgb(0x88, 0x3A, 0x86, 0xFF));
        b.Freeze();
        return b;
    }

    /// <summary>Highlights <paramref name="c"/> as the one drop target and clears the other; null clears it.</summary>
    void SetSideHi(Control? c)
    {
        // Repeated DragOver calls over the same row cost nothing.
        if (ReferenceEquals(c, sideHi)) return;
        // ClearValue brings back the background from the style, where setting a value would
        // override it.
        sideHi?.ClearValue(Control.BackgroundProperty);
        sideHi = c;
        if (c != null) c.Background = SideDropBrush;
    }

    /// <summary>
    /// The items a drag carries: pane rows win, and the effect follows the same rule as
    /// the file panes (Ctrl copies, Shift moves, otherwise pane rows move and anything
    /// else copies). Returns false when the drag is no kind of file drag at all.
    /// </summary>
    static bool TryGetDragFiles(DragEventArgs e, out List<string> paths, out DragDropEffects effect)
    {
        paths = new List<string>();
        effect = DragDropEffects.None;
        bool fromPane = false;
        if (e.Data.GetDataPresent(FilePane.DragFormat) &&
            FilePane.CurrentDrag is { } d)
        {
            if (d.Source.IsFtpMode) return false;   // remote entries cannot be handed to the local file system
            // The parent row, FTP rows and rows without a path are left out. If nothing remains,
            // the drag is refused below.
            paths = d.Entries.Where(x => !x.IsParent && !x.IsFtp && x.FullPath.Length > 0)
                             .Select(x => x.FullPath).ToList();
            // fromPane only records that the rows came from a pane, which makes Move the default.
            fromPane = true;
        }
        else if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                 e.Data.GetData(DataFormats.FileDrop) is string[] files)
            paths = files.ToList();
        if (paths.Count == 0) return false;

        bool ctrl = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
        bool shift = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
        // Ctrl wins when both Ctrl and Shift are held. With no keys, a pane drag moves and an
        // Explorer file drop copies.
        effect = ctrl ? DragDropEffects.Copy
               : shift ? DragDropEffects.Move
               : fromPane ? DragDropEffects.Move : DragDropEffects.Copy;
        return true;
    }

    /// <summary>
    /// The nearest ancestor of type <typeparamref name="T"/>, walking the visual tree
    /// and, for content elements, the logical tree.
    /// </summary>
    static T? AncestorOf<T>(object? src) where T : DependencyObject
    {
        DependencyObject? d = src as DependencyObject;
        // Content elements such as a Run have no visual parent, so their logical parent is taken.
        while (d != null && d is not T)
            d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    // The sidebar row under a drag and the folder it points to: the favourites list
    // yields its folder path (FTP rows have none), the folder tree yields the node's path.
    // The row container is what gets tinted.
    (string path, Control box)? SideDropTarget(object sender, object? originalSource)
    {
        if (sender is TreeView)
        {
            // Not a plain FrameworkElement cast: a Run or Span inside the text is a
            // valid original source.
            var node = AncestorOf<TreeViewItem>(originalSource);
            string? p = node?.Tag as string;
            // A tree node with an empty or missing Tag is not a drop target.
            return p != null && p.Length > 0 ? (p, node!) : null;
        }
        if (sender is not ListBox lb) return null;
        var vm = VmUnder(lb, originalSource);
        // FTP rows and rows with no folder path are not drop targets.
        if (vm is not { Entry: { IsFtp: false, Path.Length: > 0 } entry }) return null;
        // The tint goes on the ListBoxItem that contains the source element. Without one, there is
        // no target.
        var box = ItemsControl.ContainerFromElement(lb, originalSource as DependencyObject) as ListBoxItem;
        return box is null ? null : (entry.Path, box);
    }

    // ---- drag drop into the two sidebars ----

    void FavList_DragOver(object sender, DragEventArgs e)
    {
        // A favourite being reordered always shows Move, whatever row it is over.
        if (e.Data.GetDataPresent(FavoriteDragFormat)) { e.Effects = DragDropEffects.Move; e.Handled = true; return; }
        SideDragOver(sender, e);
    }

    void SideDragOver(object sender, DragEventArgs e)
    {
        var at = SideDropTarget(sender, e.OriginalSource);
        if (at.HasValue && TryGetDragFiles(e, out _, out var eff) && eff != DragDropEffects.None)
        {
            e.Effects = eff;
            SetSideHi(at.Value.box);
        }
        else { e.Effects = DragDropEffects.None; SetSideHi(null); }
        e.Handled = true;
    }

    void Side_DragLeave(object sender, DragEventArgs e) => SetSideHi(null);

    void SideDropFiles(object sender, DragEventArgs e)
    {
        SetSideHi(null);
        var at = SideDropTarget(sender, e.OriginalSource);
        if (at is null || !TryGetDragFiles(e, out var paths, out var eff) || eff == DragDropEffects.None) return;
        // A stale bookmark points at a folder that is no longer there: the drop is
        // refused up front with a reason.
        if (!Directory.Exists(at.Value.path)) { SetStatus("La cartella non esiste: " + at.Value.path); return; }
        // Queued and not awaited, so the drop handler returns at once.
        FileOps.EnqueueAsync(paths, at.Value.path, eff == DragDropEffects.Move);
    }

    void FolderTree_DragOver(object sender, DragEventArgs e) => SideDragOver(sender, e);
    void FolderTree_Drop(object sender, DragEventArgs e) => SideDropFiles(sender, e);

    void FavList_Drop(object sender, DragEventArgs e)
    {
        var lb = (ListBox)sender;

        // No favourite being reordered: the drag is files, dropped on a folder.
        if (e.Data.GetData(FavoriteDragFormat) is not FavoriteVM drag)
        {
            SideDropFiles(sender, e);
            return;
        }

        // Reordering happens within the collection behind the list it was dropped on.
        var col = lb == FavoritesList ? favorites : ftpList;
        var target = VmUnder(lb, e.OriginalSource);

        // Builtin entries are not draggable and a drop never goes underneath them.
        if (drag.Entry.Builtin || drag.Entry.Auto) return;
        int builtins = col.Count(v => v.Entry.Builtin);

        int from = col.IndexOf(drag);
        // A drop on empty space below the rows goes to the last row.
        int to = target != null ? col.IndexOf(target) : col.Count - 1;
        // Builtin rows count as the top rows. Example: with 2 builtins, a drop on row 0 lands at
        // index 2.
        if (to < builtins) to = builtins;

        // The automatic rows sit at the bottom of the list: the insert point is
        // clamped to the last non-automatic row.
        int lastUserRow = col.Count(v => !v.Entry.Auto) - 1;
        if (to > lastUserRow) to = lastUserRow;

        // from is -1 when the dragged row belongs to the other list, and then nothing moves.
        if (from < 0 || to < 0 || from == to) return;
        col.Move(from, to);

        // Only the user's own entries are reordered, in the slots they already occupy.
        var userEntries = col.Select(v => v.Entry).Where(en => !en.Builtin && !en.Auto).ToList();
        var slots = new List<int>();
        for (int i = 0; i < allEntries.Count; i++) if (userEntries.Contains(allEntries[i])) slots.Add(i);
        for (int i = 0; i < slots.Count && i < userEntries.Count; i++) allEntries[slots[i]] = userEntries[i];
        SaveFavorites();
    }

    void SidebarTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires while the XAML is still loading, before PanelNet is assigned.
        if (PanelNet == null) return;
        PanelFav.Visibility = TabFav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelFtp.Visibility = TabFtp.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelFolders.Visibility = TabFolders.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (TabFolders.IsChecked == true)
        {
            // Queued behind the panel's own layout pass.
            Dispatcher.BeginInvoke(() => { UpdateDriveLabels(); }, System.Windows.Threading.DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(() => { UpdateTreeCurrent(); }, System.Windows.Threading.DispatcherPriority.Background);
        }
        PanelNet.Visibility = TabNet.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The network is scanned the first time its tab is shown; later scans come from
        // the refresh button.
        if (TabNet.IsChecked == true && !netScanned) RefreshNetworkAsync();
    }

    async Task RefreshNetworkAsync()
    {
        // Set before the await, so switching tabs during a scan does not start a second one.
        netScanned = true;
        NetStatus.Text = LanguageManager.T("Ricerca in corso...");
        var found = await NetworkBrowser.FindComputersAsync();
        NetworkList.ItemsSource = found;
        NetStatus.Text = found.Count == 0
            ? "Nessun computer trovato: scrivi il nome sotto."
            : $"{found.Count} computer";
    }

    void NetRefresh_Click(object sender, RoutedEventArgs e) => RefreshNetworkAsync();

void OpenComputer(string name)
    {
        // Example: "  \\pc1 " becomes "pc1" and then opens as \\pc1.
        name = name.Trim().TrimStart('\\');
        // Blank input does nothing.
        if (name.Length == 0) return;
        PreferLocalPane();
        activePane.NavigateLocal(@"\\" + name, true);
    }

    void NetworkList_Click(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d &&
            ItemsControl.ContainerFromElement(NetworkList, d) is ListBoxItem li &&
            li.DataContext is string name) OpenComputer(name);
    }

    void NetManualOpen_Click(object sender, RoutedEventArgs e) => OpenComputer(NetManualBox.Text);

    void NetManualBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OpenComputer(NetManualBox.Text);
    }
}
