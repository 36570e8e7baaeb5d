/*
 * Runs the actions proposed in the Nicy chat and the actions behind the "File" and "Tools" menus,
 * mostly by opening dialogs on the active pane's local folder or selection. ActiveLocalFolder is
 * the shared gate: it puts the reason on the status bar and returns null when the pane is on FTP
 * or has no existing folder, and callers then simply return. After a dialog or a background job
 * changes files, RefreshPanesShowing reloads whichever of the two panes shows that folder. A 250
 * ms timer and the panes' selection events keep the two transfer arrows in step with pane state,
 * while the arrows' click handlers work out the FTP/local pair again at click time. ZIP creation
 * goes through the transfer queue, and the outcome is reported once the awaited item ends.
 */
using NiceExplorer.Models;
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NiceExplorer.Controls;

namespace NiceExplorer;

/// <summary>
/// Strumenti della finestra principale: esegue le azioni che Nicy propone nella chat, apre i menu
/// "File" e "Strumenti", gestisce le freccette di copia tra i due pannelli, la ricerca nei file e
/// la creazione di archivi ZIP.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Esegue l'azione che Nicy ha proposto nella chat (tool = "rename_replace",
    /// "rename_number", "convert_file", "new_folder", "find_text", …): apre lo strumento adatto
    /// sulla cartella o sulla selezione del pannello attivo e restituisce il messaggio per
    /// l'utente; stringa vuota se l'azione non e' conosciuta.
    /// </summary>
    private string NicyRunTool(string tool, Dictionary<string, string> a)
    {
        // A missing key and a null value both become "", so every case can call Trim or build a
        // preset without null checks; for example, a dictionary with no "start" yields ["start"] =
        // "".
        string Arg(string key) => a.TryGetValue(key, out var v) && v != null ? v : "";

        switch (tool)
        {
            case "rename_replace":
                // The chat arguments are copied unvalidated into the preset keys, and "mode" picks
                // which rename scheme the dialog prepares.
                OpenBatchRename(new Dictionary<string, string> { ["mode"] = "replace", ["find"] = Arg("find"), ["with"] = Arg("with") });
                return "Ho aperto \"Rinomina in blocco\" con la sostituzione impostata: controlla l'anteprima e premi Rinomina.";
            case "rename_number":
                OpenBatchRename(new Dictionary<string, string> { ["mode"] = "number", ["text"] = Arg("text"), ["start"] = Arg("start"), ["digits"] = Arg("digits") });
                return "Ho aperto \"Rinomina in blocco\" con la numerazione impostata: controlla l'anteprima e premi Rinomina.";
            case "rename_case":
                OpenBatchRename(new Dictionary<string, string> { ["mode"] = "case", ["case"] = Arg("case") });
                return "Ho aperto \"Rinomina in blocco\" con le maiuscole/minuscole impostate: controlla l'anteprima e premi Rinomina.";
            case "convert_images":
                OpenBatchConvert(new Dictionary<string, string> { ["from"] = Arg("from"), ["to"] = Arg("to"), ["quality"] = Arg("quality"), ["max_size"] = Arg("max_size") });
                return "Ho aperto \"Converti immagini in blocco\" con le impostazioni scelte: controllale e premi il pulsante per convertire.";

            case "rename_file":
                {
                    // The ".." parent row is excluded so it can't count toward the one-entry
                    // requirement.
                    var sel = activePane!.SelectedEntries.Where(x => !x.IsParent).ToList();
                    if (sel.Count != 1) return "Per rinominare un file selezionane uno solo nell'elenco.";
                    string newName = Arg("name").Trim();
                    // The check uses the trimmed text, so a name made only of spaces is rejected
                    // here.
                    if (newName.Length == 0) return "Dimmi il nuovo nome del file.";
                    // The call is not awaited, so the reply is returned while the rename
                    // continues.
                    activePane!.RenameSelectedAsync(Arg("name"));
                    return "Ho aperto la finestra per rinominare con il nome che mi hai detto: conferma con OK.";
                }

            case "convert_file":
                {
                    // Only local files qualify: folders, FTP entries and the parent row are
                    // filtered out, because conversion reads a local path.
                    var sel = activePane!.SelectedEntries.Where(x => !x.IsDirectory && !x.IsFtp && !x.IsParent).ToList();
                    if (sel.Count != 1) return "Per convertire un'immagine selezionane una sola nell'elenco.";
                    string src = sel[0].FullPath;
                    // The folder is kept so that the panes showing it can be refreshed once the
                    // new file exists.
                    string folder = Path.GetDirectoryName(src)!;
                    if (PreviewService.KindFor(src) != PreviewKind.Image)
                        return "Il file selezionato non e' un'immagine che so convertire.";
                    // Missing or non-numeric values fall back to defaults: quality "abc" becomes
                    // 85, and an absent max_size becomes 0.
                    int q = int.TryParse(Arg("quality"), out var qq) ? qq : 85;
                    int mx = int.TryParse(Arg("max_size"), out var mm) ? mm : 0;
                    // Conversion runs on the thread pool. ContinueWith fires whether the task
                    // succeeded or faulted, and the refresh is sent through the Dispatcher because
                    // panes are UI objects.
                    Task.Run(() => BatchConvertDialog.ConvertFile(src, Arg("to"), q, mx))
                        .ContinueWith(_ => Dispatcher.BeginInvoke(() => RefreshPanesShowing(folder)));
                    return "Ok, converto l'immagine: il nuovo file compare accanto all'originale, che resta com'e'.";
                }

            case "new_folder":
                {
                    // When this is null, ActiveLocalFolder has already written the reason to the
                    // status bar.
                    string? folder = ActiveLocalFolder();
                    string? name = Arg("name").Trim();
                    if (folder == null) return "Questa cartella non e' locale: non posso crearci una cartella.";
                    // Names with characters from Path.GetInvalidFileNameChars are refused, for
                    // example "a/b" or "x?y", so Path.Combine can't reach a nested or malformed
                    // path.
                    if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "Il nome della cartella non e' valido.";
                    string target = Path.Combine(folder, name);
                    // Directory.CreateDirectory would succeed quietly on an existing folder, so
                    // that case is reported here first.
                    if (Directory.Exists(target)) return $"La cartella \"{name}\" esiste gia'.";
                    // Creation runs synchronously on the UI thread, and any IO exception
                    // propagates to the caller.
                    Directory.CreateDirectory(target);
                    RefreshPanesShowing(folder);
                    return $"Ho creato la cartella \"{name}\".";
                }

            case "find_text":
                {
                    string? txt = Arg("query").Trim();
                    // The trimmed text is both the one checked and the one searched.
                    if (txt.Length == 0) return "Dimmi cosa devo cercare nei file.";
                    OpenContentSearch(txt);
                    return $"Cerco \"{txt}\" dentro i file della cartella aperta: i risultati compaiono nella finestra.";
                }

            case "duplicates":
                OpenDuplicates();
                return "Ho aperto la ricerca dei doppioni: premi \"Cerca doppioni\" e scegli quali copie spostare nel Cestino.";

            case "organize":
                // "by" is passed as it arrives, which is "" when the chat gave none.
                OpenOrganize(Arg("by"));
                return "Ho aperto \"Metti in ordine\": guarda l'elenco di dove va ogni file e premi Sposta (poi puoi annullare).";
            case "transcribe":
                OpenTranscribeTool();
                return "Ho aperto la trascrizione audio / video.";
            case "youtube":
                OpenYoutubeTool();
                return "Ho aperto lo scaricamento da YouTube.";
            case "torrent":
                OpenTorrentTool();
                return "Ho aperto lo scaricamento torrent.";
            default:
                return "";
        }
    }

    /// <summary>Mostra il bottone "File" solo se nel pannello attivo c'e' qualcosa di
    /// selezionato.</summary>
    private void UpdateFileMenuButton()
    {
        // Collapsed, unlike Hidden, frees the button's layout space. An exception while reading
        // pane state is swallowed and leaves the visibility unchanged.
        try { BtnFileMenu.Visibility = activePane != null && activePane.SelectedEntries.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        catch { }
    }

    /// <summary>Bottone "File": apre il menu delle azioni sui file selezionati, cosi' chi non usa
    /// il tasto destro ha un punto dove trovare quelle azioni.</summary>
    private void BtnFileMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = activePane.BuildSelectionMenu(true);
        // An empty menu gives a status hint instead of an empty popup.
        if (menu.Items.Count == 0) { SetStatus("Seleziona prima dei file."); return; }
        // The placement is set on the menu as well as being passed to PopupMenu.Show.
        menu.PlacementTarget = BtnFileMenu;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        NiceExplorer.Controls.PopupMenu.Show(menu, BtnFileMenu, System.Windows.Controls.Primitives.PlacementMode.Bottom);
    }

    /// <summary>
    /// The "Tools" menu is rebuilt on every click, so enabled states reflect the active pane at
    /// that moment.
    /// </summary>
    private void BtnTools_Click(object sender, RoutedEventArgs e)
    {
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = BtnTools, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        var rn = new System.Windows.Controls.MenuItem { Header = "Rinomina in blocco..." };
        rn.Click += (s, e2) => OpenBatchRename();
        menu.Items.Add(rn);

        var cv = new System.Windows.Controls.MenuItem { Header = "Converti immagini in blocco..." };
        cv.Click += (s, e2) => OpenBatchConvert();
        menu.Items.Add(cv);

        var fs = new System.Windows.Controls.MenuItem { Header = "Cerca nei file (nel contenuto)..." };
        fs.Click += (s, e2) => OpenContentSearch();
        menu.Items.Add(fs);

        var dp = new System.Windows.Controls.MenuItem { Header = "Trova doppioni..." };
        dp.Click += (s, e2) => OpenDuplicates();
        menu.Items.Add(dp);

        var og = new System.Windows.Controls.MenuItem { Header = "Metti in ordine i file..." };
        og.Click += (s, e2) => OpenOrganize();
        menu.Items.Add(og);

        menu.Items.Add(new System.Windows.Controls.Separator());

        var space = new System.Windows.Controls.MenuItem { Header = "Mappa dello spazio occupato..." };
        space.Click += (s, e2) => OpenSpaceMap();
        menu.Items.Add(space);

        var cleanup = new System.Windows.Controls.MenuItem { Header = "Pulizia del disco (temporanei, browser, Cestino)..." };
        // Show opens the cleanup window modeless, so the explorer stays usable alongside it.
        cleanup.Click += (s, e2) => new NiceExplorer.Controls.CleanupDialog(this).Show();
        menu.Items.Add(cleanup);

        var pscan = new System.Windows.Controls.MenuItem { Header = "Diagnosi dei processi (cerca virus e programmi sospetti)..." };
        // BeginInvoke queues creation of the dialog until the click handler has returned.
        pscan.Click += (s, e2) => Dispatcher.BeginInvoke(() => new NiceExplorer.Controls.ProcessScanDialog(this).Show());
        menu.Items.Add(pscan);

        var sysinfo = new System.Windows.Controls.MenuItem { Header = "Info sistema (componenti, CPU, RAM, GPU, ventole)..." };
        sysinfo.Click += (s, e2) => Dispatcher.BeginInvoke(() => new NiceExplorer.Controls.SystemInfoDialog(this).Show());
        menu.Items.Add(sysinfo);

        // Gli strumenti sui file lavorano sulla cartella che il pannello attivo sta mostrando;
        // in un sito FTP (o senza cartella locale aperta) restano disattivati.
        bool localFolderOpen = !activePane.IsFtpMode && activePane.CurrentPath.Length > 0 && NiceExplorer.Services.SafeIo.DirExists(activePane.CurrentPath);
        dp.IsEnabled = og.IsEnabled = localFolderOpen;
        fs.IsEnabled = og.IsEnabled;
        cv.IsEnabled = rn.IsEnabled = og.IsEnabled;

        menu.Items.Add(new System.Windows.Controls.Separator());

        var yt = new System.Windows.Controls.MenuItem { Header = "Scarica da YouTube (video / MP3)..." };
        yt.Click += (s, e2) => OpenYoutubeTool();
        menu.Items.Add(yt);

        var tor = new System.Windows.Controls.MenuItem { Header = "Scarica torrent (link magnet)..." };
        tor.Click += (s, e2) => OpenTorrentTool();
        menu.Items.Add(tor);

        var ddl = new System.Windows.Controls.MenuItem { Header = "Download diretto (file o immagini di una pagina)..." };
        ddl.Click += (s, e2) => OpenDirectDownloadTool();
        menu.Items.Add(ddl);

        var merge = new System.Windows.Controls.MenuItem { Header = "Unisci video..." };
        merge.Click += (s, e2) =>
        {
            // In FTP mode the merge dialog opens with an empty list; otherwise it gets the full
            // paths of the selected local files, with folders excluded.
            var vids = activePane.IsFtpMode
                ? new List<string>()
                : activePane.SelectedEntries.Where(x => !x.IsParent && !x.IsDirectory && !x.IsFtp)
                    .Select(x => x.FullPath).ToList();
            OpenVideoMerge(vids);
        };
        menu.Items.Add(merge);

        var tr = new System.Windows.Controls.MenuItem { Header = "Trascrivi audio / video..." };
        tr.Click += (s, e2) => OpenTranscribeTool();
        menu.Items.Add(tr);

        menu.Items.Add(new System.Windows.Controls.Separator());

        var scanJ = new System.Windows.Controls.MenuItem { Header = "Scansiona documento (JPG)..." };
        scanJ.Click += (s, e2) => ScanDocument(false);
        menu.Items.Add(scanJ);
        var scanP = new System.Windows.Controls.MenuItem { Header = "Scansiona documento (PNG)..." };
        scanP.Click += (s, e2) => ScanDocument(true);
        menu.Items.Add(scanP);

        menu.Items.Add(new System.Windows.Controls.Separator());

        var play = new System.Windows.Controls.MenuItem { Header = "Play the game" };
        play.Click += (s, e2) =>
        {
            // Removing the handler before adding it keeps repeated clicks from stacking
            // subscriptions, so UpdateTerminalVisibility runs once per Stopped.
            Game.Stopped -= UpdateTerminalVisibility;
            Game.Stopped += UpdateTerminalVisibility;
            // Both panes lose their selection before the game starts, not just the active one.
            PaneLeft.ClearSelection();
            PaneRight.ClearSelection();
            Game.PlayNow();
        };
        menu.Items.Add(play);

        var pref = new System.Windows.Controls.MenuItem { Header = "Preferenze..." };
        pref.Click += (s, e2) =>
        {
            var win = new NiceExplorer.Controls.PreferencesDialog(this);
            // ShowDialog is modal: the main window is blocked until the preferences close.
            win.ShowDialog();
        };
        menu.Items.Add(pref);

        // Placement comes from PlacementTarget and Placement set when the menu was created.
        PopupMenu.Show(menu);
    }

    /// <summary>Cartella locale aperta nel pannello attivo, o null se non ce n'e' una
    /// (la barra di stato spiega il perché).</summary>
    private string? ActiveLocalFolder()
    {
        // These are the same three conditions used for localFolderOpen and OnPaneSearch: not FTP,
        // a non-empty path, and a directory that exists.
        var pane = activePane;
        if (pane.IsFtpMode || pane.CurrentPath.Length == 0 || !SafeIo.DirExists(pane.CurrentPath))
        {
            SetStatus("Apri prima una cartella del computer (non un sito FTP).");
            return null;
        }
        return pane.CurrentPath;
    }

    /// <summary>Ricarica ogni pannello locale che sta mostrando <paramref name="folder"/>
    /// (dopo una rinomina/conversione di massa).</summary>
    private void RefreshPanesShowing(string folder)
    {
        // Both panes are checked, so two panes showing the same folder both reload. Trailing
        // separators are trimmed and case is ignored, so "C:\Foto\" matches "c:\foto".
        // RefreshAsync is not awaited.
        foreach (var p in new[] { PaneLeft, PaneRight })
            if (!p.IsFtpMode && string.Equals(p.CurrentPath.TrimEnd(Path.DirectorySeparatorChar), folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                p.RefreshAsync();
    }

    private void OpenBatchRename(IDictionary<string, string>? preset = null)
    {
        string? folder = ActiveLocalFolder();
        if (folder == null) return;
        // A selection wins and may include folders. With nothing selected, every file in the
        // listing is used, but folders are left out.
        var selected = activePane.SelectedEntries.Where(x => !x.IsParent).ToList();
        var source = selected.Count > 0 ? selected : activePane.Items.Where(x => !x.IsParent && !x.IsDirectory).ToList();
        if (source.Count == 0) { SetStatus("Non ci sono file da rinominare in questa cartella."); return; }
        // Folders are given size 0, so only files carry a real size into the rename items.
        var items = source.Select(x => new RenameItem(x.FullPath, x.Name, x.IsDirectory, x.Modified, x.IsDirectory ? 0 : x.Size)).ToList();
        // The callback captures folder, so the dialog can reload the panes showing it after
        // renaming.
        var win = new BatchRenameDialog(items, folder, this, () => RefreshPanesShowing(folder));
        if (preset != null) win.Preset(preset);      // anteprima già pronta con lo schema scelto da Nicy
        win.ShowDialog();
    }

    private void OpenBatchConvert(IDictionary<string, string>? preset = null)
    {
        string? folder = ActiveLocalFolder();
        if (folder == null) return;
        // No item list is passed; the dialog receives only the folder.
        var win = new BatchConvertDialog(folder, this, () => RefreshPanesShowing(folder));
        if (preset != null) win.Preset(preset);
        win.ShowDialog();
    }

    // ---------------- Freccetta copia tra i pannelli ----------------

    private void InitXferArrows()
    {
        // Polling every 250 ms catches changes that raise no selection event, such as visibility,
        // layout or a pane switching to FTP. The selection events below update the arrows at once.
        xferTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        xferTimer.Tick += (s, e) => UpdateXferArrows();
        xferTimer.Start();
        PaneLeft.SelectionForPreview += (s, e) => UpdateXferArrows();
        PaneRight.SelectionForPreview += (s, e) => UpdateXferArrows();
    }

    /// <summary>Mostra e posiziona le due freccette tra i pannelli: servono solo con due pannelli
    /// affiancati, uno su un sito FTP e l'altro su una cartella locale. ⬆ carica sull'FTP la
    /// selezione del pannello locale; ⬇ scarica nella cartella locale la selezione del pannello
    /// FTP.</summary>
    private void UpdateXferArrows()
    {
        // Arrows appear only in dual view, with both panes and the splitter visible and exactly
        // one pane in FTP mode.
        bool sideBySide = dualPane
            && PaneLeft.IsVisible && PaneRight.IsVisible
            && PaneLeft.IsFtpMode != PaneRight.IsFtpMode
            && PaneSplitter.IsVisible;
        // Pannello FTP e pannello locale.
        var ftp = PaneLeft.IsFtpMode ? PaneLeft : PaneRight;
        // If neither pane is FTP, ftp ends up as PaneRight and locPane as PaneLeft, but sideBySide
        // is then false, so nothing is shown.
        var locPane = ftp == PaneLeft ? PaneRight : PaneLeft;
        bool show = sideBySide && ftp.Ftp != null && locPane.CurrentPath.Length > 0;
        // Only the active pane's arrow gets a list and the other gets null. For example, with the
        // local pane active and two files selected, up holds 2 entries and down is null.
        var up = show && activePane == locPane ? locPane.SelectedEntries.Where(x => !x.IsParent && x.FullPath.Length > 0).ToList() : null;
        // The listing's "." and ".." names are dropped along with the parent row.
        var down = show && activePane == ftp ? ftp.SelectedEntries.Where(x => !x.IsParent && x.Name != "." && x.Name != "..").ToList() : null;

        // Al centro orizzontale del divisore tra i pannelli.
        double mid = show ? PaneSplitter.TranslatePoint(new Point(PaneSplitter.ActualWidth / 2.0, 0), XferLayer).X : 0;

        // The two arrows always receive opposite side flags, up with ftpOnRight and down with its
        // negation.
        bool ftpOnRight = ftp == PaneRight;
        PlaceXferArrow(XferUpBtn, up, locPane, ftpOnRight, mid);
        PlaceXferArrow(XferDownBtn, down, ftp, !ftpOnRight, mid);
    }

    /// <summary>Bottone ⬆: carica i file/cartelle selezionati nel pannello locale nella cartella
    /// corrente del pannello FTP.</summary>
    private void XferUp_Click(object sender, RoutedEventArgs e)
    {
        // The pair is worked out again at click time, not taken from what UpdateXferArrows last
        // saw.
        var ftp = PaneLeft.IsFtpMode ? PaneLeft : PaneRight;
        var files = (ftp == PaneLeft ? PaneRight : PaneLeft).SelectedEntries
            .Where(x => !x.IsParent && x.FullPath.Length > 0)
            .Select(x => x.FullPath).ToList();
        // IsFtpMode is checked again because, with no FTP pane, ftp falls back to PaneRight. The
        // upload is not awaited.
        if (files.Count > 0 && ftp.IsFtpMode) ftp.UploadPathsAsync(files);
    }

    /// <summary>Bottone ⬇: scarica i file/cartelle selezionati nel pannello FTP nella cartella
    /// aperta nel pannello locale, se quella cartella esiste.</summary>
    private void XferDown_Click(object sender, RoutedEventArgs e)
    {
        var ftp = PaneLeft.IsFtpMode ? PaneLeft : PaneRight;
        var locPane = ftp == PaneLeft ? PaneRight : PaneLeft;
        var entries = ftp.SelectedEntries
            .Where(x => !x.IsParent && x.Name != "." && x.Name != "..").ToList();
        // The target folder is checked for existence at click time; if it is gone, the click does
        // nothing.
        if (entries.Count > 0 && locPane.CurrentPath.Length > 0 && Directory.Exists(locPane.CurrentPath))
            ftp.DownloadEntriesAsync(entries, locPane.CurrentPath);
    }

    /// <summary>L'utente ha avviato una ricerca dalla barra del pannello: apre la finestra di
    /// ricerca sulla cartella del pannello (per nome o nel contenuto, con o senza sottocartelle e
    /// col filtro scelto). Su un sito FTP o senza cartella locale mostra un avviso e si
    /// ferma.</summary>
    private void OnPaneSearch(FilePane pane, string query, bool content, bool subfolders, SearchFilter filter)
    {
        // This is the same gate as ActiveLocalFolder, but it applies to the pane that raised the
        // search, which may not be the active one.
        if (pane.IsFtpMode || pane.CurrentPath.Length == 0 || !SafeIo.DirExists(pane.CurrentPath))
        {
            SetStatus("Apri prima una cartella del computer (non un sito FTP).");
            return;
        }
        // The reveal callback captures pane, so a chosen result is shown in the pane that
        // searched.
        var win = new ContentSearchDialog(pane.CurrentPath, this, path => RevealFile(pane, path), query, content, subfolders, filter);
        win.Show();
    }
    /// <summary>Crea un archivio ZIP dei percorsi indicati, nella loro cartella: prima chiede dove
    /// salvarlo e se proteggerlo con password (finestrella apposita); l'avanzamento compare tra i
    /// download.</summary>
    private async void OnZipRequested(FilePane pane, List<string> paths)
    {
        // This is an async void event handler. An empty list or an FTP pane exits with no message.
        if (paths.Count == 0 || pane.IsFtpMode) return;
        // Trailing separators are trimmed first, so "C:\Docs\Foto\" yields "C:\Docs" rather than
        // "C:\Docs\Foto". The first path's folder is used for every path.
        string folder = Path.GetDirectoryName(paths[0].TrimEnd('\\', '/'))!;
        // A null or empty folder, or one that no longer exists, stops here with a status message.
        if (string.IsNullOrEmpty(folder) || !SafeIo.DirExists(folder))
        {
            SetStatus("Non posso creare lo ZIP in questa cartella.");
            return;
        }
        // One path gives its name without extension, so "C:\Docs\report.pdf" becomes "report".
        // Several paths give the containing folder's name, so "C:\Docs" becomes "Docs".
        string selName = paths.Count == 1
            ? Path.GetFileNameWithoutExtension(paths[0].TrimEnd('\\', '/'))
            : Path.GetFileName(folder.TrimEnd('\\', '/'));
        // If no name can be taken, for example several items at a drive root, "Archivio" is used.
        string baseName = string.IsNullOrEmpty(selName) ? "Archivio" : selName;
        var dlg = new ZipDialog(this, folder, baseName, paths.Count);
        // Cancelling, or a dialog with no destination, ends the method here.
        if (dlg.ShowDialog() != true || dlg.DestPath == null) return;
        string dest = dlg.DestPath, pw = dlg.Password;
        SetStatus("Creo " + Path.GetFileName(dest) + ": l'avanzamento e' nel popup dei download.");
        // The await finishes when the queued job ends. ZipCreator runs on the thread pool with the
        // queue's cancellation token and reports its percentage through p. Execution then resumes
        // on the UI thread.
        var item = await TransferManager.EnqueueLocalAsync("ZIP: " + Path.GetFileName(dest), "ZIP",
            (p, ct) => Task.Run(() => ZipCreator.Create(paths, dest, pw, pct => p.Report(pct), ct), ct), dest, folder);
        // The folder is refreshed whatever the outcome, so a partial or finished archive appears.
        RefreshPanesShowing(folder);
        // Any state other than Done is reported as a failure, and a null Error falls back to
        // "errore".
        SetStatus(item.State == TransferState.Done
            ? "Creato " + Path.GetFileName(dest)
            : "Impossibile creare lo ZIP: " + (item.Error ?? "errore"));
    }
}
