using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer;

public partial class MainWindow : Window
{
    // -------------------- ALBERO CARTELLE (pannello sinistro) --------------------

    /// <summary>Etichetta dell'unità nella forma "Nome (E:)": toglie i sottotitoli che contengono un percorso
    /// e, se non resta altro, mostra solo la lettera.</summary>
    private static string DriveLabel(string name, string root)
    {
        // For the root "E:\" this gives "E:".
        var letter = root.TrimEnd(Path.DirectorySeparatorChar);             // "E:"
        // toglie "(…\…)" = etichetta/serial/dispositivo che non sono la lettera
        var cleaned = System.Text.RegularExpressions.Regex
            .Replace(name, @"\s*\([^()]*\\[^()]*\)", "").Trim();
        // Once "(…\…)" groups are removed, a name that is empty or only "E:" becomes just the
        // letter.
        if (cleaned.Length == 0 || string.Equals(cleaned, letter, StringComparison.OrdinalIgnoreCase))
            return letter;                                                  // Windows dà "E:"
        // "Data" on "E:\" becomes "Data (E:)". A name already ending in "(E:)" is left as it is.
        if (!cleaned.EndsWith("(" + letter + ")", StringComparison.OrdinalIgnoreCase))
            cleaned += " (" + letter + ")";                                 // assicura "(E:)"
        return cleaned;
    }

    /// <summary>Se le etichette complete delle unità non ci stanno nella larghezza del pannello,
    /// restano solo le lettere.</summary>
    private void PanelFolders_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) UpdateDriveLabels();
    }

    private void UpdateDriveLabels()
    {
        if (driveFull.Count == 0) return;
        // Puts the full labels back before measuring. Otherwise a bar already cut down to letters
        // would measure narrow and never widen again.
        foreach (var (btn, full, _) in driveFull) btn.Content = full;
        // Measuring with infinite space gives the natural width of the labels, not the width the
        // panel allows.
        DriveBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var avail = PanelFolders.ActualWidth - DriveBar.Margin.Left - DriveBar.Margin.Right;
        // Before the first layout ActualWidth is 0, so the full labels stay.
        if (avail <= 0) return;
        if (DriveBar.DesiredSize.Width <= avail) return;
        // All buttons switch to letters together, never just some of them.
        foreach (var (btn, _, letter) in driveFull) btn.Content = letter;
    }

    private async void PopulateDriveNodes()
    {
        List<FileEntry> drives;
        try { drives = await Task.Run(() => Services.LocalFileSystem.ListDrives()); }
        catch { return; }
        // The tree, the drive bar and driveFull are cleared together after the await, so the three
        // stay in step. If ListDrives fails, all three keep their old content.
        FolderTree.Items.Clear();
        DriveBar.Children.Clear();
        driveFull.Clear();
        foreach (var d in drives)
        {
            var node = MakeFolderItem(d.Name, d.FullPath);
            FolderTree.Items.Add(node);
            var root = d.FullPath;
            var drive = new Button
            {
                Content = DriveLabel(d.Name, root),
                Tag = root.TrimEnd(Path.DirectorySeparatorChar),
                Style = (Style)FindResource("FlatToolButton"),
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(9, 0, 9, 0),
                MinWidth = 38,
                ToolTip = d.Name
            };
            drive.Click += (_, _) =>
            {
                PreferLocalPane();
                activePane.NavigateLocal(root, true);
                ScrollTreeTo(node);          // scorre l'albero senza selezionare unità né cartella
            };
            DriveBar.Children.Add(drive);
            // The tuple is (button, full label, bare letter), which is what UpdateDriveLabels
            // reads.
            driveFull.Add((drive, DriveLabel(d.Name, root), root.TrimEnd(Path.DirectorySeparatorChar)));
        }
        UpdateDriveLabels();
        SyncTreeToPane(activePane);
    }

    /// <summary>Porta la cartella in cima alla vista (absolute), senza attivare il nodo.</summary>
    private void ScrollTreeTo(TreeViewItem node)
    {
        // Forces layout so that nodes just added or expanded have a position before the transform.
        FolderTree.UpdateLayout();
        var sv = FindVisualChild<ScrollViewer>(FolderTree);
        if (sv == null) { node.BringIntoView(); return; }
        try
        {
            // `p.Y` is the node's offset from the tree's visible top. Adding it to the current
            // offset brings the node to the top.
            var p = node.TransformToAncestor(FolderTree).Transform(new System.Windows.Point(0, 0));
            sv.ScrollToVerticalOffset(sv.VerticalOffset + p.Y);
        }
        catch { node.BringIntoView(); }
    }

    /// <summary>
    /// Depth-first search. It returns the first match in child order at any depth, or null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject d) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is T t) return t;
            var r = FindVisualChild<T>(c);
            if (r != null) return r;
        }
        return default;
    }

    /// <summary>Cartella di destinazione per operazioni rapide: la cartella corrente del pannello se è
    /// locale e scrivibile, altrimenti i Download dell'utente.</summary>
    private static string ToolDestination(FilePane pane)
    {
        var cur = pane.CurrentPath;
        if (!pane.IsFtpMode && cur.Length > 0 && SafeIo.DirExists(cur, 1200))
        {
            try
            {
                // A unique file name means no existing file is overwritten or deleted by the
                // probe.
                var probe = Path.Combine(cur, ".nice_write_" + Guid.NewGuid().ToString("N"));
                // The handle is closed before the delete. An open handle would make File.Delete
                // fail.
                using (File.Create(probe)) { }
                File.Delete(probe);
                return cur;
            }
            catch { /* non scrivibile: vai su Download */ }
        }

        return DownloadsFolder();
    }

    internal static string DownloadsFolder()
    {
        try
        {
            // A return value of 0 means success. Only then does `p` point to a string from the
            // shell.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var p) == 0)
            {
                var path = Marshal.PtrToStringUni(p);
                // The string is copied first, then the shell buffer is freed with the task
                // allocator that produced it.
                Marshal.FreeCoTaskMem(p);
                if (!string.IsNullOrEmpty(path)) return path;
            }
        }
        catch { }
        // Used when the lookup fails or returns an empty path.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private TreeViewItem MakeFolderItem(string header, string fullPath)
    {
        var item = new TreeViewItem { Header = header, Tag = fullPath };
        // The null item makes the expander arrow show. Both the expand handler and
        // FindLoadedTreeNode treat "exactly one null item" as not yet loaded.
        item.Items.Add(null);                 // segnaposto: carica i figli al primo espand
        item.Expanded += FolderItem_Expanded;
        item.Selected += (_, e) => e.Handled = false;
        return item;
    }

    /// <summary>Al primo espandersi di un nodo sostituisce il segnaposto con le sottocartelle reali.</summary>
    private void FolderItem_Expanded(object sender, RoutedEventArgs e)
    {
        var item = (TreeViewItem)sender;
        // Loads only while the single null placeholder is present. Later expansions keep the
        // children already built.
        if (item.Items.Count != 1 || item.Items[0] != null) return;             // già caricato
        item.Items.Clear();
        var path = (string)item.Tag!;
        try
        {
            // Ordinal, case-insensitive order. SyncTreeFolder's insertion depends on it.
            foreach (var d in Directory.EnumerateDirectories(path).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(d);
                item.Items.Add(MakeFolderItem(name, d));
            }
        }
        catch { /* senza permessi: resta senza sottonodi */ }
        // fra i nuovi figli può esserci la cartella corrente: riallinea l'evidenza
        Dispatcher.BeginInvoke(new Action(UpdateTreeCurrent), DispatcherPriority.Background);
    }

    /// <summary>Tasto destro sopra a una cartella: menu del pannello attivo con quella cartella come
    /// bersaglio, senza andarci. Se il pannello attivo è su FTP, usa l'altro pannello se è locale.</summary>
    private void FolderTree_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = AncestorOf<TreeViewItem>(e.OriginalSource);
        var path = item?.Tag as string;
        if (path == null || path.Length == 0) return;
        // Order of choice: the active pane if it is local, then the left pane, then the right
        // pane.
        var pane = !activePane.IsFtpMode ? activePane
            : !PaneLeft.IsFtpMode ? PaneLeft
            : !PaneRight.IsFtpMode ? PaneRight : null;
        if (pane == null) return;                    // due pannelli remoti: nessuna destinazione locale
        // Marked handled only when a local pane exists. With two remote panes the default handling
        // goes on.
        e.Handled = true;
        var menu = pane.BuildFolderMenu(path, changed => SyncTreeFolder(changed, null));
        if (menu != null && menu.Items.Count > 0)
            PopupMenu.Show(menu, FolderTree, PlacementMode.MousePoint);
    }

    /// <summary>Segna come corrente il nodo dell'albero che corrisponde alla cartella del pannello attivo,
    /// se è già caricato, e toglie il segno dal nodo precedente.</summary>
    private void UpdateTreeCurrent()
    {
        try
        {
            TreeViewItem? sel = null;
            if (!activePane.IsFtpMode && activePane.CurrentPath.Length > 0)
                sel = FindLoadedTreeNode(activePane.CurrentPath);
            // No change when the mark is already on the same node. A remote or empty path gives
            // null, which clears the mark.
            if (ReferenceEquals(sel, treeCurrent)) return;
            if (treeCurrent != null) TreeRow.SetIsCurrent(treeCurrent, false);
            treeCurrent = sel;
            if (sel != null) TreeRow.SetIsCurrent(sel, true);
        }
        catch { }
    }

    private TreeViewItem? FindLoadedTreeNode(string path)
    {
        var target = path.TrimEnd('\\');
        var items = FolderTree.Items;
        for (;;)
        {
            TreeViewItem? ancestor = null;
            foreach (var node in items.OfType<TreeViewItem>())
            {
                if (node.Tag is not string nodePath) continue;
                var tp = nodePath.TrimEnd('\\');
                if (string.Equals(tp, target, StringComparison.OrdinalIgnoreCase)) return node;
                // Appends "\" so that "C:\Data" is not taken as the ancestor of "C:\Database".
                if (target.StartsWith(tp + "\\", StringComparison.OrdinalIgnoreCase)) { ancestor = node; break; }
            }
            // Stops at a node that still holds only the null placeholder. This lookup never loads
            // children, so an unexpanded branch gives null.
            if (ancestor == null || (ancestor.Items.Count == 1 && ancestor.Items[0] == null)) return null;
            items = ancestor.Items;
        }
    }

    /// <summary>Reconcilia i sottonodi di una cartella caricata con il contenuto reale, senza ricaricare
    /// l'albero. Aggiunte e rimozioni in modo ordinato; la selezione non si tocca.</summary>
    private void SyncTreeFolder(string path, IEnumerable<string>? dirs)
    {
        try
        {
            var node = FindLoadedTreeNode(path);
            if (node == null) return;
            // A folder never expanded will read the disk when it opens, so there is nothing to
            // reconcile.
            if (node.Items.Count == 1 && node.Items[0] == null) return;        // mai espansa: al caricam. basta
            // With no `dirs` the disk is read. Any failure ends quietly in the catch.
            var wanted = dirs?.ToList() ?? Directory.EnumerateDirectories(path).ToList();
            var current = node.Items.OfType<TreeViewItem>().ToList();
            var have = new HashSet<string>(current.Select(i => ((string)i.Tag!).TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
            foreach (var d in wanted.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var clean = d.TrimEnd('\\');
                // Add returns false for folders that are already shown and for duplicates in
                // `wanted`. Both are skipped.
                if (!have.Add(clean)) continue;
                var name = Path.GetFileName(clean);
                int ins = node.Items.Count;
                // Inserts before the first sibling whose name sorts higher. This keeps the
                // ordinal, case-insensitive order that FolderItem_Expanded sets up.
                for (int i = 0; i < node.Items.Count; i++)
                    if (node.Items[i] is TreeViewItem n
                        && string.Compare(Path.GetFileName(((string)n.Tag!).TrimEnd('\\')), name, StringComparison.OrdinalIgnoreCase) > 0)
                    { ins = i; break; }
                node.Items.Insert(ins, MakeFolderItem(name, d));   // il segnaposto lo ricarica ancora
            }
            var keep = new HashSet<string>(wanted.Select(x => x.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
            // A node is removed only if it is missing from `wanted` and also no longer exists on
            // disk. An incomplete `dirs` list therefore removes nothing that still exists.
            foreach (var n in current)
                if (!keep.Contains(((string)n.Tag!).TrimEnd('\\')) && !Directory.Exists((string)n.Tag!))
                    node.Items.Remove(n);
        }
        catch { }
    }

    /// <summary>Spegne la pulsazione lenta e rimuove l'adorner dallo strato dell'albero.</summary>
    private void ClearTreeStripe()
    {
        if (treeStripe == null) return;
        treeStripe.Stop();
        // Failures while detaching are ignored. The fields are cleared anyway, so a second call
        // returns early.
        if (treeStripeLayer != null) { try { treeStripeLayer.Remove(treeStripe); } catch { } }
        treeStripe = null;
        treeStripeLayer = null;
    }

    /// <summary>Riquadro dell'intestazione della riga, per dimensionare lo stripe
    /// sul pulsante di testo e non su tutta la larghezza della riga.</summary>
    private static FrameworkElement TreeHeaderBox(TreeViewItem item)
    {
        var content = item.Template?.FindName("PART_Header", item) as FrameworkElement;
        if (content == null)
        {
            var stack = new Stack<DependencyObject>();
            stack.Push(item);
            while (stack.Count > 0 && content == null)
            {
                var cur = stack.Pop();
                // Children are pushed in reverse so they come off the stack in visual order:
                // depth-first, left to right.
                for (int i = VisualTreeHelper.GetChildrenCount(cur) - 1; i >= 0; i--)
                {
                    var c = VisualTreeHelper.GetChild(cur, i);
                    // Child items are not searched, which keeps the search on this row's own
                    // header.
                    if (c is ItemsPresenter) continue;
                    if (c is ContentPresenter cp && cp.Content == item.Header) { content = cp; break; }
                    stack.Push(c);
                }
            }
        }
        if (content == null) return item;
        // The nearest Border between the header presenter and the item is taken as the header box.
        // With none, the presenter itself is used.
        for (var p = VisualTreeHelper.GetParent(content); p != null && p != item; p = VisualTreeHelper.GetParent(p))
            if (p is Border b) return b;
        return content;
    }

    /// <summary>
    /// A folder picked in the tree opens in the active pane (a local one, see PreferLocalPane);
    /// its row carries the moving stripe while the folder loads. Selections made by
    /// SyncTreeToPath while following the pane (syncingTree) navigate nothing.
    /// </summary>
    private async void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (syncingTree || e.NewValue is not TreeViewItem item || item.Tag is not string path || path.Length == 0) return;
        ClearTreeStripe();
        try
        {
            var box = TreeHeaderBox(item);
            treeStripeLayer = AdornerLayer.GetAdornerLayer(box);
            if (treeStripeLayer != null) { treeStripe = new StripeAdorner(box); treeStripeLayer.Add(treeStripe); }
        }
        catch { /* solo decorativo */ }
        var mine = treeStripe;
        // Yielding at Background priority lets the stripe render before the folder is listed.
        await Dispatcher.Yield(DispatcherPriority.Background);
        try
        {
            PreferLocalPane();
            activePane.NavigateLocal(path, true);
        }
        finally { if (mine != null && ReferenceEquals(treeStripe, mine)) ClearTreeStripe(); }
    }

    /// <summary>Porta l'albero a mostrare il percorso del pannello attivo (solo se è su unità locale),
    /// espandendo i nodi lungo il percorso.</summary>
    private void SyncTreeToPane(FilePane pane, bool toTop = false)
    {
        if (pane != activePane) return;
        if (pane.IsFtpMode || pane.CurrentPath.Length == 0) return;
        SyncTreeToPath(pane.CurrentPath, toTop);
    }

    /// <summary>Sposta la selezione dell'albero su `path` (cartella attuale della scheda attiva).
    /// Silenzioso: `syncingTree` evita che SelectedItemChanged richiami FilePane.Navigate.</summary>
    private void SyncTreeToPath(string path, bool toTop = false)
    {
        // GetFullPath resolves ".." and "/" before the path is split on "\".
        var full = System.IO.Path.GetFullPath(path).TrimEnd('\\');
        var segments = full.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return;

        // Il primo segmento è l'unità (es. "C:"): cercala fra le radici.
        var root = FolderTree.Items.OfType<TreeViewItem>()
            .FirstOrDefault(i => 
                string.Equals(((string)i.Tag!).TrimEnd('\\'), segments[0] + "\\", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(((string)i.Tag!).TrimEnd('\\'), segments[0], StringComparison.OrdinalIgnoreCase));
        if (root == null) return;

        // The finally always resets the flag, even when expansion or selection throws.
        syncingTree = true;
        try
        {
            // Builds the path one segment at a time. For "C:\Data\X" it goes "C:", then "C:\Data",
            // then "C:\Data\X", matching the trimmed tags.
            string acc = ((string)root.Tag!).TrimEnd('\\');
            for (int s = 1; s < segments.Length; s++)
            {
                // Setting IsExpanded runs FolderItem_Expanded at once, so the children exist
                // before the lookup below.
                if (!root.IsExpanded) root.IsExpanded = true;
                acc += "\\" + segments[s];
                var child = root.Items.OfType<TreeViewItem>()
                    .FirstOrDefault(c => string.Equals(((string)c.Tag!).TrimEnd('\\'), acc, StringComparison.OrdinalIgnoreCase));
                // A segment that is not in the tree (no permission, not listed) stops the walk.
                // Nothing gets selected then.
                if (child == null) { root = null; break; }
                root = child;
            }
            if (root != null)
            {
                root.IsExpanded = true;
                root.IsSelected = true;
                root.BringIntoView();
                if (toTop) ScrollTreeTo(root);
                UpdateTreeCurrent();     // accordion subito, senza aspettare il SelectedItemChanged
            }
        }
        finally { syncingTree = false; }
    }

    private void BtnDualPane_Click(object sender, RoutedEventArgs e) => SetDualPane(!dualPane);
    private void SetDualPane(bool on)
    {
        dualPane = on;
        // With a single pane only the left pane is visible, so it must be the active one.
        if (!on) activePane = PaneLeft;
        SplitCol.Width = new GridLength(dualPane ? 5 : 0);
        RightPaneCol.Width = new GridLength(dualPane ? 1 : 0, dualPane ? GridUnitType.Star : GridUnitType.Pixel);
        PaneSplitter.Visibility = dualPane ? Visibility.Visible : Visibility.Collapsed;
        PaneRight.Visibility = dualPane ? Visibility.Visible : Visibility.Collapsed;
        TabsRightHost.Visibility = dualPane ? Visibility.Visible : Visibility.Collapsed;
        BtnDualPane.ToolTip = dualPane ? "Pannello singolo" : "Doppio pannello";
        if (dualPane)
        {
            BtnDualPane.SetResourceReference(Control.BackgroundProperty, "AccentDarkBrush");
            BtnDualPane.SetResourceReference(Control.ForegroundProperty, "AccentTextBrush");
        }
        else
        {
            BtnDualPane.ClearValue(Control.BackgroundProperty);
            BtnDualPane.ClearValue(Control.ForegroundProperty);
        }
        RefreshSyncTint();
        RefreshTabTitle();
        RefreshPaneFocus();
        RefreshAddFavoriteButtons();
        // Called after dualPane is updated, because the size calculation depends on it.
        ApplyFolderSizesState();
    }

    private void ChkFolderSizes_Changed(object sender, RoutedEventArgs e)
    {
        // Can fire while the window is still being built, before BtnRecalcSizes is assigned.
        if (BtnRecalcSizes == null) return;
        folderSizesWanted = ChkFolderSizes.IsChecked == true;
        ApplyFolderSizesState();
    }

    /// <summary>Calcolo dimensioni cartelle: attivo solo a pannello singolo e solo se scelto dall'utente.</summary>
    private void ApplyFolderSizesState()
    {
        if (BtnRecalcSizes == null || ChkFolderSizes == null) return;
        bool want = folderSizesWanted && !dualPane;
        bool changed = FolderSizes.Enabled != want;
        FolderSizes.Enabled = want;
        // doppio pannello: la spunta si nasconde; il pulsante di ricalcolo appare solo se il calcolo è attivo
        ChkFolderSizes.Visibility = dualPane ? Visibility.Collapsed : Visibility.Visible;
        BtnRecalcSizes.Visibility = want ? Visibility.Visible : Visibility.Collapsed;
        // Both panes restart only when Enabled actually changes.
        if (changed)
        {
            PaneLeft.StartFolderSizes(false);
            PaneRight.StartFolderSizes(false);
        }
    }

    private void BtnRecalcSizes_Click(object sender, RoutedEventArgs e)
    {
        PaneLeft.StartFolderSizes(true);
        if (dualPane) PaneRight.StartFolderSizes(true);
    }

    // -------------------- FTP --------------------

    private async void BtnNewFtp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FtpConnectDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // importazione da FileZilla: salva le connessioni senza collegarsi
        if (dlg.ImportedFromFileZilla.Count > 0)
        {
            foreach (var fmi in dlg.ImportedFromFileZilla)
            {
                fmi.Pinned = false;
                fmi.IsConnection = true;
                allEntries.Add(fmi);
            }
            SaveFavorites();
            RebuildFavoriteViews();
            SetStatus($"Importate {dlg.ImportedFromFileZilla.Count} connessioni da FileZilla.");
            // Imported connections are only saved. No connection is opened.
            return;
        }

        if (dlg.Result == null) return;

        allEntries.Add(dlg.Result);
        // The connection is saved before connecting, so it stays even if the connection fails.
        SaveFavorites();
        RebuildFavoriteViews();
        await ConnectFtpAsync(dlg.Result);
    }

    /// <summary>Doppio clic su un file di una cartella FTP/SMB: lo scarica nella cartella dell'altro pannello
    /// (se locale), altrimenti nella cartella locale della sincronizzazione di quella sessione, altrimenti
    /// in Downloads.</summary>
    private async void OnRemoteFileActivated(FilePane pane, FileEntry fe)
    {
        var session = pane.Ftp;
        if (session == null) return;

        // Cartella dell'altro pannello; fallback cartella sincronizzata o scarichi utente.
        var other = ReferenceEquals(pane, PaneLeft) ? PaneRight : PaneLeft;
        string? target = dualPane && !other.IsFtpMode && other.CurrentPath.Length > 0
            && SafeIo.DirExists(other.CurrentPath, 1200) ? other.CurrentPath
            : syncLocalBase != null && ReferenceEquals(syncSession, session) && SafeIo.DirExists(syncLocalBase, 1200) ? syncLocalBase
            : default;
        if (target == null)
            target = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Also creates Downloads if it does not exist. It does nothing if the folder is already
        // there.
        try { Directory.CreateDirectory(target); }
        catch (Exception ex) { SetStatus("Cartella di destinazione non valida: " + ex.Message); return; }

        // Ends the base with exactly one separator, so the prefix test cannot match a sibling:
        // "C:\Dl" must not accept "C:\Dl2\f".
        var baseDir = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(target))
            + System.IO.Path.DirectorySeparatorChar;
        var local = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, fe.Name));
        // Rejects names that resolve outside the target folder, or to the folder itself, such as
        // "..\x", an absolute path, "." or an empty name. The prefix test alone would accept
        // those.
        if (!local.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || local.Length == baseDir.Length)
        {
            SetStatus("Nome file non valido: " + fe.Name);
            return;
        }
        var remote = fe.FullPath;
        // in coda ai trasferimenti, con avanzamento
        SetStatus("In coda: " + fe.Name);
        // Waits for the transfer to finish, not only for it to be queued, so `item.State` is
        // final.
        var item = await TransferManager.EnqueueAsync(fe.Name, false, p => session.DownloadAsync(remote, local, System.Threading.CancellationToken.None, p), local, target);
        SetStatus(item.State == TransferState.Done
            ? "Scaricato in " + target + ": " + fe.Name
            : "Download di " + fe.Name + " non riuscito: " + item.Error);
        // se l'altro pannello mostra proprio la cartella di scarico, il suo contenuto è cambiato
        if (item.State == TransferState.Done && !other.IsFtpMode
            && string.Equals(other.CurrentPath, target, StringComparison.OrdinalIgnoreCase))
            await other.RefreshAsync();
    }

    // -------------------- schede --------------------

    private ObservableCollection<TabVM> TabsOf(FilePane p) => p == PaneLeft ? tabsLeft : tabsRight;

    private TabVM? ActiveOf(FilePane p) => p == PaneLeft ? activeLeft : activeRight;

    /// <summary>Rende attiva la scheda e la porta in testa alla lista del suo pannello.</summary>
    private void SetActive(FilePane p, TabVM t)
    {
        var tabs = TabsOf(p);
        int idx = tabs.IndexOf(t);
        // The active tab moves to the front, so the list stays in most-recently-used order. A tab
        // not in the list is still made active.
        if (idx > 0) tabs.Move(idx, 0);
        if (p == PaneLeft) activeLeft = t;
        else activeRight = t;
        RefreshTabStrips();
    }

    private void RefreshTabStrips()
    {
        FillShown(shownLeft, tabsLeft, activeLeft, TabListLeft, TabStripLeft);
        FillShown(shownRight, tabsRight, activeRight, TabListRight, TabStripRight);
    }

    /// <summary>Schede visibili: l'attiva per prima, poi le altre nell'ordine della lista. Il pulsante
    /// con l'elenco completo appare solo oltre tre schede.</summary>
    private void FillShown(ObservableCollection<TabVM> shown, ObservableCollection<TabVM> all, TabVM? active,
        Button? listButton, ItemsControl strip)
    {
        IEnumerable<TabVM> order = active == null
            ? all
            : new[] { active }.Concat(all.Where(t => !ReferenceEquals(t, active)));
        var want = order.ToList();
        // Rebuilds and animates only when the visible order really changes.
        if (!shown.SequenceEqual(want))
        {
            ReorderWithAnimation(strip, () =>
            {
                shown.Clear();
                foreach (var t in want) shown.Add(t);
            });
        }
        // The full-list button appears from the fourth tab on.
        if (listButton != null)
            listButton.Visibility = all.Count > MaxShownTabs ? Visibility.Visible : Visibility.Collapsed;
    }
}
