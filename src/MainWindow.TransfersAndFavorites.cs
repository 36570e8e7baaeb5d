using System.IO;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer;

public partial class MainWindow : Window
{
    // Scarica un torrent in background (resumed: ripresa di un download gia' avviato).
    private async Task RunTorrentAsync(string url, string dest, bool resumed = false)
    {
        string key = url + "|" + dest;
        // The key is URL plus destination, so the same torrent going to another folder is a
        // separate job. HashSet.Add returns false when this pair is already running, which stops a
        // double start.
        if (!runningTorrents.Add(key)) return;            // gia' in corso: niente doppi
        TorrentJobs.Add(url, dest);
        var cts = new CancellationTokenSource();
        TransferItem item = TransferManager.Track(TorrentDownloader.MagnetName(url) ?? "Torrent", false, null, dest);
        var gate = new PauseGate();
        item.Cancel = () => cts.Cancel();
        item.PauseHandler = p => { if (p) gate.Pause(); else gate.Resume(); };
        string? busyRoot = null;                           // cartella in lavorazione, nota dal primo nome
        DateTime lastRefresh = DateTime.UtcNow;
        if (!resumed) SetStatus("Torrent avviato in background: clicca qui per vedere l'avanzamento.");
        Exception? err = null;
        IDisposable? slot = null;
        try
        {
            item.Extra = "In coda...";
            // This is the same queue that YouTube downloads use, so only the holders of a slot use
            // the network. A cancel while waiting throws OperationCanceledException, and the slot
            // stays null.
            slot = await Bandwidth.Torrents.AcquireAsync(cts.Token);   // si attende il proprio turno
            item.Extra = null;
            await Bandwidth.FirstTorrentCheckAsync(SetStatus);
            string save = await TorrentDownloader.DownloadAsync(url, dest,
                line => Dispatcher.BeginInvoke(() =>
                {
                    if (!line.StartsWith("Nome: ")) return;
                    // "Nome: " is 6 characters. The callback runs on the dispatcher, so busyRoot
                    // and item are only touched on the UI thread.
                    item.Name = line[6..];                                  // via metadati
                    // The busy folder is fixed from the first name received. A later name only
                    // changes the label.
                    if (busyRoot == null)                                   // compare appena li ha
                    {
                        busyRoot = Path.Combine(dest, item.Name);
                        BusyPaths.Add(busyRoot);
                    }
                    item.Target = busyRoot;                                  // clic → mostra dove
                }),
                p => Dispatcher.BeginInvoke(() =>
                {
                    item.Percent = p;
                    if (busyRoot != null) BusyPaths.SetProgress(busyRoot, p);
                    // Panes showing the destination are refreshed at most once every 6 seconds
                    // while progress arrives.
                    if (DateTime.UtcNow - lastRefresh > TimeSpan.FromSeconds(6))
                    {
                        lastRefresh = DateTime.UtcNow;
                        // Paths are compared ignoring case and a trailing separator, so "D:\Dl\"
                        // matches "D:\Dl". FTP panes are skipped.
                        foreach (FilePane fp in new[] { PaneLeft, PaneRight })
                            if (!fp.IsFtpMode && string.Equals(fp.CurrentPath.TrimEnd(Path.DirectorySeparatorChar),
                                    dest.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                                fp.RefreshBackgroundAsync();          // aggiornamento silenzioso
                    }
                }),
                s => Dispatcher.BeginInvoke(() => item.Extra = s),
                cts.Token, resumed, gate);
            SetStatus("Torrent scaricato: " + Path.GetFileName(save));
            foreach (FilePane fp in new[] { PaneLeft, PaneRight })
                if (!fp.IsFtpMode && string.Equals(fp.CurrentPath.TrimEnd(Path.DirectorySeparatorChar),
                        dest.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    _ = fp.RefreshAsync();
        }
        catch (OperationCanceledException) { err = new Exception("annullato"); SetStatus("Torrent annullato."); }
        catch (Exception ex) { err = ex; SetStatus("Torrent non riuscito: " + TransferManager.Describe(ex)); }
        finally
        {
            // Cleanup order: the slot is released first so the next queued download can start. The
            // key is freed last, so the same pair can only be started again after the busy mark
            // and the queue entry are gone.
            slot?.Dispose();
            if (busyRoot != null) BusyPaths.Remove(busyRoot);
            item.Extra = null;
            TransferManager.Finish(item, err);
            TorrentJobs.Remove(url, dest);
            runningTorrents.Remove(key);
        }
    }

    // Clic su una riga della coda: apre la cartella del trasferimento e
    // seleziona il file. Un clic sulla X o su ⏸ continua a
    // fare il proprio lavoro e non apre nulla.
    private void TransferRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The walk climbs the visual tree and falls back to the logical tree for elements that are
        // not visuals, such as text runs. A click under any button belongs to pause or cancel.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null;
             d = d is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is System.Windows.Controls.Primitives.ButtonBase) return;
        if (((FrameworkElement)sender).DataContext is not TransferItem t) return;

        string? target = t.Target;                                        // file o cartella di destinazione
        // A target that no longer exists on disk is dropped, and the row's Folder is used instead.
        if (string.IsNullOrEmpty(target) || !(File.Exists(target) || Directory.Exists(target)))
            target = null;
        // The trailing backslash is removed so a folder target gives its parent. For example,
        // "D:\Dl\Film\" gives "D:\Dl", not "D:\Dl\Film".
        string? dir = target != null ? Path.GetDirectoryName(target.TrimEnd('\\'))
                                     : t.Folder;                          // la cartella in cui il download stava lavorando
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            SetStatus("La cartella di questo trasferimento non c'e' piu'.");
            return;
        }
        TransfersPopup.IsOpen = false;
        RevealTransfer(activePane, dir, target);
        // The click is marked handled only when something was actually revealed.
        e.Handled = true;
    }

    // Mostra la cartella nel pannello attivo e seleziona il file; se il file
    // non compare ancora nell'elenco, aspetta un po' che arrivi.
    private async void RevealTransfer(FilePane pane, string dir, string? target)
    {
        bool alreadyHere = !pane.IsFtpMode
            && string.Equals(NormForCompare(pane.CurrentPath), NormForCompare(dir), StringComparison.OrdinalIgnoreCase);
        if (!alreadyHere)
        {
            if (target != null) pane.NavigateLocalReveal(dir, target, pushHistory: true);
            else pane.NavigateLocal(dir, pushHistory: true);
        }
        if (target == null) return;
        bool Listed() => pane.Items.Any(x => string.Equals(x.FullPath, target, StringComparison.OrdinalIgnoreCase));
        // After a fresh navigation that already lists the file, the selection is done.
        if (!alreadyHere && Listed()) return;       // NavigateLocalReveal ha gia' selezionato il file
        // The wait is at most 30 × 150 ms = 4.5 s. The selection is attempted even if the file
        // never shows up.
        for (int i = 0; i < 30 && !Listed(); i++)
            await Task.Delay(150);
        pane.SelectByPath(target, reveal: true);
    }

    private void TransferPause_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is TransferItem t) t.TogglePause();
    }

    private void TransfersClear_Click(object sender, RoutedEventArgs e) => TransferManager.ClearFinished();

    // I pulsanti per pulire la coda si vedono solo se c'e' qualcosa di finito.
    private void UpdateClearButtons()
    {
        Visibility v = TransferManager.HasFinished ? Visibility.Visible : Visibility.Collapsed;
        TransfersClearBtn.Visibility = v;
        TransfersPopupClearBtn.Visibility = v;
    }

    private void TransferCancel_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is TransferItem t) t.Cancel?.Invoke();
    }

    private void OpenYoutubeTool()
    {
        if (youtubeDialog != null) { youtubeDialog.Activate(); return; }
        // The destination is fixed when the dialog opens. Every download started from it goes
        // there, even if the active pane changes later.
        string dest = ToolDestination(activePane);
        youtubeDialog = new YoutubeDialog(dest, this, (url, audio) => _ = RunYoutubeAsync(url, audio, dest));
        // Clearing the field lets the next call open a new dialog instead of activating a closed
        // one.
        youtubeDialog.Closed += (_, __) => youtubeDialog = null;
        youtubeDialog.Show();
    }

    private async Task RunYoutubeAsync(string url, bool audio, string dest)
    {
        var cts = new CancellationTokenSource();
        TransferItem item = TransferManager.Track("YouTube", false, null, dest);
        item.Cancel = () => cts.Cancel();
        SetStatus("Download da YouTube avviato in background: clicca qui per vedere l'avanzamento.");
        Exception? err = null;
        IDisposable? slot = null;
        try
        {
            item.Extra = "In coda...";
            slot = await Bandwidth.Torrents.AcquireAsync(cts.Token);   // a turno col torrent: non si contendono la rete
            item.Extra = null;
            string save = await YoutubeDownloader.DownloadAsync(url, audio, dest,
                line => Dispatcher.BeginInvoke(() =>
                {
                    if (line.StartsWith("Titolo: ")) item.Name = "YouTube: " + line[8..];
                }),
                p => Dispatcher.BeginInvoke(() => item.Percent = Math.Clamp(p, 0, 100)),
                cts.Token);
            // The saved file name replaces the "YouTube: title" label, and it becomes the click
            // target.
            item.Name = Path.GetFileName(save);
            item.Target = save;
            SetStatus("Scaricato da YouTube: " + Path.GetFileName(save));
            foreach (FilePane fp in new[] { PaneLeft, PaneRight })
                if (!fp.IsFtpMode && string.Equals(fp.CurrentPath.TrimEnd(Path.DirectorySeparatorChar),
                        dest.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    _ = fp.RefreshAsync();
        }
        catch (OperationCanceledException) { err = new Exception("annullato"); SetStatus("Download da YouTube annullato."); }
        catch (Exception ex) { err = ex; SetStatus("Download da YouTube non riuscito: " + TransferManager.Describe(ex)); }
        finally
        {
            slot?.Dispose();
            item.Extra = null;
            TransferManager.Finish(item, err);
        }
    }

    private void BtnAddFavorite_Click(object sender, RoutedEventArgs e)
    {
        // A Tag of "R" selects the right pane. Anything else, including no tag, selects the left
        // pane.
        var pane = (((FrameworkElement)sender).Tag as string) == "R" ? PaneRight : PaneLeft;
        if (pane.IsFtpMode && pane.Ftp is { } f)
            AddFavorite(new FavoriteEntry
            {
                Name = PaneShortName(pane) + " " + pane.CurrentPath,
                IsFtp = true, Host = f.Host, RemotePath = pane.CurrentPath,
            }, pane);
        else if (!pane.IsFtpMode && pane.CurrentPath.Length > 0)
            AddFavorite(new FavoriteEntry
            {
                Name = Path.GetFileName(pane.CurrentPath.TrimEnd('\\')) is { Length: > 0 } n ? n : pane.CurrentPath,
                IsFtp = false, Path = pane.CurrentPath,
            }, null);
    }

    // Aggiunge ai preferiti la connessione FTP del riquadro; se e' gia'
    // salvata, la fissa tra i preferiti.
    private void BtnAddFtpFavorite_Click(object sender, RoutedEventArgs e)
    {
        FilePane p = ((FrameworkElement)sender).Tag as string == "R" ? PaneRight : PaneLeft;
        FavoriteEntry? conn = EntryOf(p.Ftp);
        if (conn == null) return;
        // Connections are matched by account key, so the same account is never saved twice. An
        // existing one is only pinned.
        FavoriteEntry? existing = allEntries.FirstOrDefault(x => x.IsFtp && x.IsConnection
            && AccountKey(x) == AccountKey(conn));
        if (existing == null) { existing = conn; existing.IsConnection = true; allEntries.Add(existing); }
        existing.Pinned = true;
        SaveFavorites();
        RebuildFavoriteViews();
        SetStatus("Aggiunto ai preferiti: " + existing.Name);
    }

    // L'FTP del pannello e' gia' tra i preferiti (connessione salvata)?
    // Senza una voce per la connessione non c'e' nulla da aggiungere.
    private bool IsFtpConnectionPinned(FilePane p)
    {
        FavoriteEntry? conn = EntryOf(p.Ftp);
        // Returning true when there is no entry keeps the add button hidden.
        if (conn == null) return true;      // niente da aggiungere
        return allEntries.Any(x => x.IsFtp && x.IsConnection && x.Pinned
            && AccountKey(x) == AccountKey(conn));
    }

    // Il nome della cartella corrente sul server FTP, non quello del computer.
    private string FtpFolderName(FilePane p)
    {
        // For example, "/pub/docs/" gives "docs". The root "/" gives an empty name, so the pane
        // label is used.
        string path = p.CurrentPath.TrimEnd('/');
        int i = path.LastIndexOf('/');
        string name = path[(i + 1)..];
        return name.Length > 0 ? name : PaneShortName(p);
    }

    // La cartella corrente del riquadro e' gia' tra i preferiti?
    private bool IsFavoriteHere(FilePane p)
    {
        if (p.IsFtpMode && p.Ftp != null)
        {
            string path = p.CurrentPath.TrimEnd('/');
            // Only host and path are matched, not port or user. The host ignores case, but the
            // remote path is compared exactly.
            return allEntries.Any(en => en.IsFtp && en.Pinned
                && string.Equals(en.Host, p.Ftp.Host, StringComparison.OrdinalIgnoreCase)
                && en.RemotePath.TrimEnd('/') == path);
        }
        if (p.CurrentPath.Length == 0) return true;     // mostra dischi: niente da aggiungere
        // Local favorites count here whether they are pinned or not.
        return allEntries.Any(en => !en.IsFtp && string.Equals(en.Path.TrimEnd('\\'),
            p.CurrentPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
    }

    private string PaneShortName(FilePane p)
    {
        string s = PaneLabel(p);
        // "🌐 " is 3 UTF-16 characters: the emoji is a surrogate pair, followed by a space.
        return s.StartsWith("🌐 ") ? s[3..] : s;
    }

    // Il testo del pulsante usa la cartella corrente: per l'FTP quella sul
    // server, non il nome della connessione.
    private string FavButtonText(FilePane pane, bool both)
    {
        string name = pane.IsFtpMode ? FtpFolderName(pane) : PaneShortName(pane);
        // The suffix appears only when both panes show a button, so the two can be told apart.
        string where = !both ? "" : pane.IsFtpMode ? " (FTP " + PaneShortName(pane) + ")" : " (sul computer)";
        return "Aggiungi cartella " + name + where + " ai preferiti";
    }

    // Pulsantini per ogni riquadro che mostra una cartella o un server FTP
    // non ancora tra i preferiti.
    private void RefreshAddFavoriteButtons()
    {
        // Named elements are null until the XAML is loaded.
        if (BtnAddFavLeft == null) return;
        bool l = !IsFavoriteHere(PaneLeft);
        BtnAddFavLeft.Visibility = l ? Visibility.Visible : Visibility.Collapsed;
        // The right pane counts only in dual view.
        bool r = dualPane && !IsFavoriteHere(PaneRight);
        if (l)
        {
            BtnAddFavLeftText.Text = FavButtonText(PaneLeft, l && r);
            BtnAddFavLeft.ToolTip = PaneLeft.CurrentPath;
        }
        bool lftp = PaneLeft.IsFtpMode && !IsFtpConnectionPinned(PaneLeft);
        BtnAddFtpLeft.Visibility = lftp ? Visibility.Visible : Visibility.Collapsed;
        if (lftp) BtnAddFtpLeftText.Text = "Aggiungi ftp " + PaneShortName(PaneLeft) + " ai preferiti";
        BtnAddFavRight.Visibility = r ? Visibility.Visible : Visibility.Collapsed;
        if (r)
        {
            BtnAddFavRightText.Text = FavButtonText(PaneRight, l && r);
            BtnAddFavRight.ToolTip = PaneRight.CurrentPath;
        }
        bool rftp = dualPane && PaneRight.IsFtpMode && !IsFtpConnectionPinned(PaneRight);
        BtnAddFtpRight.Visibility = rftp ? Visibility.Visible : Visibility.Collapsed;
        if (rftp) BtnAddFtpRightText.Text = "Aggiungi ftp " + PaneShortName(PaneRight) + " ai preferiti";
    }

    // La voce «ultima cartella» apre la connessione e riporta i due
    // riquadri nelle cartelle in cui si era.
    private async Task OpenLastSyncedAsync(FavoriteEntry conn, FavoriteEntry last)
    {
        // A new entry is built so that conn keeps its own paths. The sync bases win when present.
        // The local base must exist within 1.2 s, otherwise the last folder path is used.
        var opened = new FavoriteEntry
        {
            Name = conn.Name, IsFtp = true, Host = conn.Host, Port = conn.Port, User = conn.User,
            PasswordEnc = conn.PasswordEnc, UseFtps = conn.UseFtps, UseSftp = conn.UseSftp,
            Pinned = conn.Pinned, IsConnection = true,
            RemotePath = string.IsNullOrWhiteSpace(last.SyncRemoteBase) ? conn.RemotePath : last.SyncRemoteBase,
            LocalPath = !string.IsNullOrEmpty(last.SyncLocalBase) && SafeIo.DirExists(last.SyncLocalBase, ms: 1200) ? last.SyncLocalBase : last.Path,
        };
        await ConnectFtpAsync(opened);
        IRemoteSession? s = PaneRight.IsFtpMode ? PaneRight.Ftp : null;
        // Nothing is restored unless the server ended up in the right pane with both panes
        // visible.
        if (s == null || !dualPane) return;            // non si sincronizza l'unica visuale singola
        // syncingNav stays true while both panes move, and the finally block clears it even if a
        // navigation fails.
        syncingNav = true;
        try
        {
            // PRIMA il riquadro del computer nella cartella proposta (se e'
            // sparita resta dov'era), poi il server.
            if (SafeIo.DirExists(last.Path, ms: 1200) && !string.Equals(PaneLeft.CurrentPath.TrimEnd('\\'), last.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                PaneLeft.NavigateLocal(last.Path, true);
            // Remote paths are compared exactly, with case counting.
            if (!string.IsNullOrEmpty(last.SyncRemotePath) && !string.Equals(PaneRight.CurrentPath, last.SyncRemotePath, StringComparison.Ordinal))
                await PaneRight.NavigateFtpAsync(s, last.SyncRemotePath, true);
        }
        catch { }
        finally { syncingNav = false; }
        RefreshSyncTint();
        SaveSyncToActiveTabs();
    }

    // Una cartella locale non si apre dentro un riquadro FTP:
    // il clic la mette nel pannello computer, e se c'e' solo quello
    // il secondo si crea da solo.
    private void PreferLocalPane()
    {
        if (!activePane.IsFtpMode) return;
        FilePane other = activePane == PaneRight ? PaneLeft : PaneRight;
        if (other.IsFtpMode) return;
        // A hidden right pane is shown before it becomes the active pane.
        if (other == PaneRight && !dualPane) SetDualPane(true);
        activePane = other;
    }

    // The ⇥ button of a local favourite card: the folder opens in the right pane, shown first
    // when it is hidden.
    private void FavOpenRight_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FavoriteVM vm) return;
        if (!dualPane) SetDualPane(true);
        activePane = PaneRight;
        OpenFavorite(vm.Entry);
    }

    // Un clic su un preferito mostra il caricamento in tutti gli elenchi che
    // lo ospitano, finche' l'apertura non e' finita.
    private void OpenFavorite(FavoriteEntry en) => _ = OpenFavoriteWithLoadingAsync(en);
    private async Task OpenFavoriteWithLoadingAsync(FavoriteEntry en)
    {
        // The same entry can appear in both lists, and every row showing it gets the loading flag.
        var vms = favorites.Concat(ftpList).Where(v => v.Entry == en).ToList();
        foreach (FavoriteVM v in vms) v.IsLoading = true;
        // Yielding at Background priority lets the loading indicator render before the open work
        // begins.
        try { await Dispatcher.Yield(DispatcherPriority.Background); await OpenFavoriteAsync(en); }
        finally { foreach (FavoriteVM v in vms) v.IsLoading = false; }
    }
    private async Task OpenFavoriteAsync(FavoriteEntry en)
    {
        if (en.IsFtp) { await ConnectFtpAsync(en); return; }
        PreferLocalPane();
        // Voce «ultima cartella» legata a una connessione sincronizzata:
        // si riapre insieme alla connessione.
        if (en.IsLastFolder && en.SyncAccountKey != null
            && allEntries.FirstOrDefault(x => x.IsFtp && x.IsConnection && AccountKey(x) == en.SyncAccountKey) is { } conn)
        {
            await OpenLastSyncedAsync(conn, en);
            return;
        }
        // Voce predefinita senza percorso: mostra i dischi.
        if (en.Builtin && en.Path.Length == 0)
        {
            // A tab tied to a sync session is left in place, and the drive list opens in a new
            // tab.
            if (ActiveOf(activePane)?.SyncSession != null && (activePane.IsFtpMode || activePane.SyncedLocal)) NewTabFor(activePane, keepSync: false);
            activePane.ShowDrives();
            return;
        }
        // The 1.2 s limit keeps an unreachable path from blocking the click for long.
        if (!SafeIo.DirExists(en.Path, ms: 1200)) { SetStatus("Cartella non trovata: " + en.Path); return; }
        // Prima regola: mai due schede aperte sulla stessa cartella. Se e' gia'
        // aperta come scheda di un riquadro, si va su quella invece di aprirne
        // un'altra identica. Ogni riquadro ha le sue schede e la sua barra.
        foreach (FilePane pane in new[] { PaneLeft, PaneRight })
            foreach (TabVM t in TabsOf(pane).ToList())
            {
                // The active tab uses the pane's live state, and the other tabs use their saved
                // state.
                bool act = t == ActiveOf(pane);
                bool ftp = act ? pane.IsFtpMode : t.State.IsFtp;
                string hereP = act ? pane.CurrentPath : t.State.Path;
                if (!ftp && !string.IsNullOrEmpty(hereP) && string.Equals(NormForCompare(hereP), NormForCompare(en.Path), StringComparison.OrdinalIgnoreCase))
                {
                    if (pane == PaneRight && !dualPane) SetDualPane(true);
                    if (!act) await SwitchToTabAsync(pane, t);
                    activePane = pane;
                    SetStatus("Gia' aperta: " + en.Name);
                    return;
                }
            }
        if (ActiveOf(activePane)?.SyncSession != null && (activePane.IsFtpMode || activePane.SyncedLocal)) NewTabFor(activePane, keepSync: false);
        activePane.NavigateLocal(en.Path, true);
    }

    private static FavoriteVM? VmUnder(ListBox lb, object originalSource)
    {
        // A click on empty space has no container and returns null.
        if (originalSource is DependencyObject d && ItemsControl.ContainerFromElement(lb, d) is ListBoxItem item)
            return item.DataContext as FavoriteVM;
        return null;
    }
}
