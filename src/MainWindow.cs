/*
 * Launches the window's file tools and background jobs from the active pane, then brings their
 * results back into the panes. Most launchers take a local folder or selection from the active
 * pane and store that pane, so the dialog's callbacks reveal or refresh in that pane even after
 * focus moves. The media conversions work through their files one at a time, awaiting each, and
 * then call RefreshAndReveal once with the first file created. Clipboard magnet links follow
 * either an automatic path or a prompt path, and both use lastMagnetAsked so the same link is
 * handled only once. Downloads report through TransferManager items and release their bandwidth
 * slot and BusyPaths entry in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using Image  = SixLabors.ImageSharp.Image;
using Rgba32 = SixLabors.ImageSharp.PixelFormats.Rgba32;
using Size   = System.Windows.Size;
using Button = System.Windows.Controls.Button;
using MessageBox   = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage  = System.Windows.MessageBoxImage;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment   = System.Windows.VerticalAlignment;

#nullable enable
namespace NiceExplorer;

public partial class MainWindow
{
    /// <summary>
    /// Opens the treemap dialog. At the root of the local computer view there is no folder yet, so
    /// it starts from a selected existing folder or the first ready drive; otherwise it uses the
    /// active local folder or a selected subfolder.
    /// </summary>
    private void OpenSpaceMap()
    {
        // The pane is stored now so the reveal callback works in the pane where the map was
        // opened, even if the other pane is active when the user clicks.
        var pane = activePane;
        // Radice di "Questo PC" (nessun percorso): si parte da un'unità.
        if (!pane.IsFtpMode && pane.CurrentPath.Length == 0)
        {
            // Selezione: quella cartella; senza, la prima unità pronta.
            string? cur = pane.SelectedEntries
                .Select(x => x.FullPath)
                .FirstOrDefault(p => !string.IsNullOrEmpty(p)
                                     && SafeIo.DirExists(p));
            // If no selected entry is an existing folder, the first ready drive's root name is
            // used (for example "C:\"); with no ready drive this stays null.
            cur ??= DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name).FirstOrDefault();
            if (cur == null)
            {
                SetStatus("Nessuna unità disponibile.");
                return;
            }
            var tree = new TreemapDialog(cur, this, path =>
            {
                RevealFile(pane, path);
            });
            tree.Show();
            return;
        }
        string? folder = ActiveLocalFolder();
        if (folder == null)
            return;
        // Se è stata selezionata una cartella, racchiudi quella invece della corrente.
        string? start = pane.CurrentPath.Length == 0
                        ? null
                        : pane.SelectedEntries.FirstOrDefault(x => x.IsDirectory && !x.IsFtp)?.FullPath;
        // Here the pane is either in FTP mode or showing a real folder. A selected non-FTP
        // directory wins; otherwise start is null (always at an empty path) and the active local
        // folder is used.
        var dlg = new TreemapDialog(start ??folder, this, path =>
        {
            RevealFile(pane, path);
        });
        dlg.Show();
    }

    /// <summary>
    /// The optional query is passed to the dialog as is; the folder comes from the active pane, and
    /// results are revealed in the pane active at open time.
    /// </summary>
    private void OpenContentSearch(string? query = null)
    {
        string? folder = ActiveLocalFolder();
        if (folder == null)
            return;
        var pane = activePane;
        var dlg = new ContentSearchDialog(folder, this, path =>
        {
            RevealFile(pane, path);
        }, query);
        dlg.Show();
    }

    // Riduce le GIF scelte: ogni copia passa dalla coda dei download.
    private async void ResizeGifs(FilePane pane, List<string> gifs, double factor)
    {
        // Only the first successful output is kept, and the pane selects it at the end even when
        // several GIFs are reduced.
        string? firstCreated = null;
        foreach (string gif in gifs)
        {
            string folder = System.IO.Path.GetDirectoryName(gif)!;
            string? dest = null;
            SetStatus("Riduco " + System.IO.Path.GetFileName(gif) + ": l'avanzamento e' nel popup dei download.");
            // Each GIF is awaited before the next one is queued, so the reductions run one after
            // another. dest is set inside the job lambda only when ResizeAsync returns, so it
            // stays null if the job fails or is cancelled.
            var item = await TransferManager.EnqueueLocalAsync(
                "GIF ridotta: " + System.IO.Path.GetFileName(gif), "GIF",
                async (progress, ct) => dest = await GifResizer.ResizeAsync(gif, factor,
                    (p, _) => progress.Report(p), ct),
                seedFolder: folder,
                siteKey: folder);
            // Both checks are needed: a Done state with no dest, or a dest with another state,
            // counts as failure and shows item.Error or a generic word.
            if (item.State == TransferState.Done && dest != null)
            {
                firstCreated ??= dest;
                SetStatus("Creata " + System.IO.Path.GetFileName(dest));
            }
            else
                SetStatus(
                    "Non sono riuscito a ridurre " + System.IO.Path.GetFileName(gif) + ": " + (item.Error ?? "errore"));
        }
        // Each GIF's folder is passed, and duplicates are collapsed in RefreshAndReveal, so a
        // batch from one folder refreshes that folder once.
        RefreshAndReveal(pane, gifs.Select(g => System.IO.Path.GetDirectoryName(g)!),
                         firstCreated);
    }

    // Salva in JPG la copertina di ogni PDF, oppure tutte le pagine passando
    // dalla coda dei download.
    private async void SavePdfImages(FilePane pane, List<string> pdfs, bool allPages)
    {
        // The first cover or first page file created across all PDFs; it stays null if nothing was
        // saved.
        string? firstCreated = null;
        foreach (string pdf in pdfs)
        {
            string folder = System.IO.Path.GetDirectoryName(pdf)!;
            if (!allPages)
            {
                try
                {
                    // SaveCover runs on the thread pool to keep the UI free. Its exceptions are
                    // caught per PDF, so one bad file does not stop the rest of the batch.
                    string cover = await Task.Run(() => PdfImages.SaveCover(pdf));
                    firstCreated ??= cover;
                    SetStatus("Salvata la copertina: " + System.IO.Path.GetFileName(cover));
                }
                catch (Exception ex)
                {
                    SetStatus(
                        "Non riesco a salvare la copertina di " + System.IO.Path.GetFileName(pdf) + ": " + ex.Message);
                }
                continue;
            }
            SetStatus("Salvo le pagine di " + System.IO.Path.GetFileName(pdf) + ": l'avanzamento e' nel popup dei download.");
            // pages and first are written from inside the background job and read after the await.
            // first stays "" unless SaveAllPages returned.
            int pages = 0;
            string first = "";
            var item = await TransferManager.EnqueueLocalAsync(
                "PDF in JPG: " + System.IO.Path.GetFileName(pdf), "JPG",
                (progress, ct) => Task.Run(() =>
                {
                    (int n, string f) = PdfImages.SaveAllPages(pdf, p => progress.Report(p), ct);
                    pages = n;
                    first = f;
                }, ct),
                seedFolder: folder,
                siteKey: folder);
            // This is not tied to a Done state: any page file that was reported can still become
            // the file selected at the end.
            if (first.Length > 0)
                firstCreated ??= first;
            // The page count is shown only for a Done item; otherwise the item's error text, or
            // "errore" when there is none.
            SetStatus(item.State == TransferState.Done
                ? $"Salvate {pages} pagine di {System.IO.Path.GetFileName(pdf)} in JPG"
                : "Non sono riuscito a salvare le pagine: " + (item.Error ?? "errore"));
        }
        RefreshAndReveal(pane, pdfs.Select(v => System.IO.Path.GetDirectoryName(v)!),
                         firstCreated);
    }

    /// <summary>Stessa cartella, anche con barra di chiusura o maiuscole diverse.</summary>
    private static bool SameFolder(string a, string b)
        => string.Equals(a.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                         b.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                         StringComparison.OrdinalIgnoreCase);

    // Ricarico i pannelli che mostrano la cartella e seleziono il file appena
    // creato: "tasto destro → salva → eccolo" invece di uscire e rientrare.
    private void RefreshAndReveal(FilePane origin, IEnumerable<string> folders, string? file)
    {
        // Distinct only drops case-only duplicates. Trailing separators are handled later by
        // SameFolder, so "D:\Pics\" and "D:\Pics" survive here but match the same pane.
        var dirs = folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The new file's own folder, used to decide whether the origin pane can select it without
        // navigating.
        string? sel = file == null ? null : System.IO.Path.GetDirectoryName(file);
        // Each of the two panes is checked on its own, so both refresh when they show the same
        // folder.
        foreach (var p in new[] { PaneLeft, PaneRight })
        {
            // FTP panes and panes showing none of the affected folders are left untouched.
            if (p.IsFtpMode || !dirs.Any(f => SameFolder(p.CurrentPath, f)))
                continue;
            // Only the origin pane selects the new file, and only when the file is in the folder
            // it shows; any other matching pane just reloads. Example: both panes on D:\Pics and
            // origin left gives a left reveal and a right refresh.
            if (ReferenceEquals(p, origin) && file != null
                && sel != null && SameFolder(p.CurrentPath, sel))
                p.NavigateLocalReveal(p.CurrentPath, file);
            else
                p.RefreshAsync();
        }
    }

    // Un file per video, nella cartella del video.
    private async void SaveVideoFrames(FilePane pane, List<string> videos, bool last)
    {
        // ok counts the successes; err keeps only the most recent failure message; lastFile holds
        // the most recent saved file.
        int ok = 0;
        string? err = null;
        string? lastFile = null;
        SetStatus(last ? "Salvo l'ultimo fotogramma..." : "Salvo il primo fotogramma...");
        string? firstCreated = null;
        foreach (string v in videos)
        {
            try
            {
                // The assignment happens only on success, because an exception skips it. So with
                // ok == 1, lastFile is that single saved frame.
                lastFile = await VideoFrames.SaveAsync(v, last);
                firstCreated ??= lastFile;
                ok++;
            }
            catch (Exception ex) { err = $"{System.IO.Path.GetFileName(v)}: {ex.Message}"; }
        }
        // Panes are refreshed before the status is chosen, and this happens even if every video
        // failed.
        RefreshAndReveal(pane, videos.Select(v => System.IO.Path.GetDirectoryName(v)!),
                         firstCreated);
        // One success shows the file name, and errors from other videos are not mentioned. Several
        // successes show the count plus the last error, for example three videos with one failure
        // give "Salvati 2 fotogrammi (errore: x.mp4: ...)". Zero successes show the failure text.
        if (ok == 1 && lastFile != null)
            SetStatus("Salvato " + System.IO.Path.GetFileName(lastFile));
        else if (ok > 1)
            SetStatus($"Salvati {ok} fotogrammi" + (err != null ? $" (errore: {err})" : ""));
        else
            SetStatus("Non sono riuscito a salvare il fotogramma"
                      + (err != null ? ": " + err : "")
                      + " (Windows non legge questo video?)");
    }

    /// <summary>
    /// The first callback refreshes and selects a newly created file and reports it. The second
    /// only reveals the given file in the stored pane.
    /// </summary>
    private void OpenVideoGif(string videoPath)
    {
        string folder = System.IO.Path.GetDirectoryName(videoPath)!;
        var origin = activePane;   // il pannello dove nascono i file: a lui si torna
        VideoGifDialog.Show(this, videoPath,
            file =>
            {
                RefreshAndReveal(origin, new[] { System.IO.Path.GetDirectoryName(file)! }, file);
                SetStatus("Creato: " + System.IO.Path.GetFileName(file));
            },
            file => RevealFile(origin, file));
    }

    // Apre lo strumento per unire video: della selezione passano solo i video.
    private void OpenVideoMerge(IEnumerable<string> files)
    {
        var origin = activePane;
        // Non-video entries are dropped with VideoMergeDialog.IsVideoFile before the dialog sees
        // them, so a mixed selection is accepted as is.
        VideoMergeDialog.Show(this, files.Where(VideoMergeDialog.IsVideoFile),
            file =>
            {
                RefreshAndReveal(origin, new[] { System.IO.Path.GetDirectoryName(file)! }, file);
                SetStatus("Creato: " + System.IO.Path.GetFileName(file));
            },
            file => RevealFile(origin, file));
    }

    // Navigo alla cartella del file, aspetto che la lista lo contenga e lo seleziono.
    public void RevealInActivePane(string path) => RevealFile(activePane, path);

    /// <summary>
    /// Runs as async void: the caller continues at once while this method waits for the list to
    /// load.
    /// </summary>
    private async void RevealFile(FilePane pane, string path)
    {
        string? folder = System.IO.Path.GetDirectoryName(path);
        // GetDirectoryName gives null for a root path, so a drive root cannot be revealed this way
        // and the call ends.
        if (folder == null)
            return;
        // The same rule as SameFolder: trailing separators and letter case are ignored, so a pane
        // already on that folder selects at once, with no navigation.
        if (!string.Equals(pane.CurrentPath.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                           folder.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                           StringComparison.OrdinalIgnoreCase)) {
            pane.NavigateLocal(folder);
            // Polls the pane's items up to 20 times, 150 ms apart, so about 3 seconds at most.
            // After that it goes on to SelectByPath even if the file has not appeared.
            for (int wait = 0; wait < 20
                               && !pane.Items.Any(x => string.Equals(x.FullPath, path,
                                                    StringComparison.OrdinalIgnoreCase));
                 wait++)
                await Task.Delay(150);
        }
        pane.SelectByPath(path);
    }

    private void OpenDuplicates()
    {
        string? folder = ActiveLocalFolder();
        if (folder == null)
            return;
        // The callback refreshes the panes showing the scanned folder after the dialog changes
        // files.
        var dlg = new DuplicatesDialog(folder, this, () => RefreshPanesShowing(folder));
        dlg.Show();
    }

    private void OpenOrganize(string? mode = null)
    {
        string? folder = ActiveLocalFolder();
        if (folder == null)
            return;
        // Senza selezione: tutti i file della cartella corrente; le cartelle restano fuori.
        var sel = activePane.SelectedEntries.Where(x => !x.IsParent && !x.IsDirectory)
                            .ToList();
        // With a selection only the selected files are passed. Without one, every file in the
        // listing is passed. Folders and the parent entry are excluded in both cases.
        var limited = sel.Count > 0;
        var entries = limited ? sel : activePane.Items.Where(x => !x.IsParent && !x.IsDirectory).ToList();
        // An empty list, whether from a folder-only selection or an empty folder, ends with a
        // status message and no dialog.
        if (entries.Count == 0) {
            SetStatus("Non ci sono file da mettere in ordine in questa cartella.");
            return;
        }
        var files = entries.Select(x => x.FullPath).ToList();
        var dlg = new OrganizeDialog(folder, files, this,
            () => RefreshPanesShowing(folder), mode);
        dlg.Show();
    }

    // Le selezionate vanno in stampa così come sono; le cartelle restano fuori.
    private void PrintSelected()
    {
        // FTP entries are filtered out here, so in FTP mode the list is always empty and the hint
        // asks for a download first.
        var files = activePane.SelectedEntries
            .Where(x => !x.IsDirectory && !x.IsFtp)
            .Select(x => x.FullPath)
            .ToList();
        if (files.Count == 0) {
            SetStatus(activePane.IsFtpMode
                ? "Per stampare, scarica prima il file sul computer."
                : "Seleziona prima uno o piu' file da stampare.");
            return;
        }
        PrintScan.Print(files, this, SetStatus);
    }

    // La scansione va nella cartella di destinazione degli strumenti; si aggiornano
    // solo i pannelli che mostrano quella cartella.
    private void ScanDocument(bool png)
    {
        // Scans are saved to ToolDestination, which may differ from what either pane shows.
        string dest = ToolDestination(activePane);
        try {
            string? saved = PrintScan.Scan(dest, png);
            // A null result from Scan is treated as cancellation: no status, no refresh.
            if (saved == null)
                return;   // Annullato.
            SetStatus("Scansione salvata: " + saved);
            // Il file è sul disco: ricarico senza cambiare cartella né selezione.
            foreach (var pane in new[] { PaneLeft, PaneRight }) {
                // Panes are refreshed only when they show dest, ignoring case and trailing
                // separators, so their folder and selection stay the same.
                if (!pane.IsFtpMode && string.Equals(
                        pane.CurrentPath.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        dest.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                    pane.RefreshAsync();
            }
        }
        catch (Exception ex) {
            // Any exception from the scan or the refresh loop ends up in this warning box instead
            // of escaping the command.
            LocMessageBox.Show(this,
                "Scansione non riuscita: " + ex.Message, "Nice Explorer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenTranscribeTool()
    {
        // The first selected local file that WhisperTranscriber.IsMedia accepts; directories and
        // FTP entries are skipped.
        string? selected = activePane.SelectedEntries
            .Where(x => !x.IsDirectory && !x.IsFtp && WhisperTranscriber.IsMedia(x.FullPath))
            .Select(x => x.FullPath)
            .FirstOrDefault();
        if (selected == null) {
            // Nessun audio/video selezionato: si scelgono lì (così lo strumento
            // funziona anche senza aver selezionato il file prima).
            var pick = new OpenFileDialog {
                Title = LanguageManager.T("Trascrivi audio / video"),
                Filter = LanguageManager.T(
                    "Audio e video") + "|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.opus;*.wma;*.amr;*.mp4;*.m4v;*.mov;*.avi;*.wmv;*.mkv;*.webm;*.mpg;*.mpeg;*.3gp;*.mts;*.m2ts;*.flv|"
                         + LanguageManager.T("Tutti i file") + "|*.*"
            };
            // The picker opens in the current folder only when the pane is local and that folder
            // exists.
            if (!activePane.IsFtpMode && SafeIo.DirExists(activePane.CurrentPath))
                pick.InitialDirectory = activePane.CurrentPath;
            // ShowDialog returns bool?, so both false and null count as cancel.
            if (pick.ShowDialog(this) != true) return;
            selected = pick.FileName;
        }
        new TranscribeDialog(selected, this).Show();
    }

    // ---- 🧲 Magnet automatico dagli appunti ------------------------------

    private nint ClipboardHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Appunti che cambiano: controllo automatico sul thread della UI, fuori dall'handler.
        if (msg == WM_CLIPBOARDUPDATE)
            Dispatcher.BeginInvoke(
                new Action(() => { AutoMagnetFromClipboardAsync(); }),
                System.Windows.Threading.DispatcherPriority.Background);
        // handled is never set and 0 is returned for every message, including the clipboard one.
        // The check itself is posted at Background priority, so the clipboard is read after this
        // handler returns.
        return 0;
    }

    private async System.Threading.Tasks.Task AutoMagnetFromClipboardAsync()
    {
        try
        {
            var st = NiceExplorer.Services.AppSettingsStore.Load();
            // Runs only when AutoMagnet is exactly true and clipboard asking is not explicitly
            // false; a null ask setting counts as on.
            if (st.AutoMagnet != true || st.AskMagnetFromClipboard == false)
                return;
            // Gli appunti possono essere ancora occupati da chi copia: riprovo qualche volta.
            string? text = null;
            // Up to six reads, waiting 120 ms after each failed access. A clipboard with no text
            // gives "", which ends the loop at once, while six failures leave null.
            for (int i = 0; i < 6 && text == null; i++)
            {
                try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
                catch { await System.Threading.Tasks.Task.Delay(120); }
            }
            text = text?.Trim();
            // Empty text, text that is not a magnet, text over 4000 characters and the last link
            // handled all stop here.
            if (string.IsNullOrEmpty(text) || !NiceExplorer.Services.TorrentDownloader.IsMagnet(text)
                || text.Length > 4000 || string.Equals(text, lastMagnetAsked, StringComparison.Ordinal))
                return;
            // Set before the download starts, so later clipboard events with the same link are
            // ignored.
            lastMagnetAsked = text;
            string folder = string.IsNullOrWhiteSpace(st.AutoMagnetFolder)
                ? DownloadsFolder() : st.AutoMagnetFolder;
            // If the configured folder cannot be created, the Downloads folder is used instead.
            try { System.IO.Directory.CreateDirectory(folder); }
            catch { folder = DownloadsFolder(); }
            // Niente modali automatiche: scarica nella cartella predefinita e basta.
            RunTorrentAsync(text, folder);
            SetStatus(
                "Link torrent copiato: lo scarico in " + folder + ".");
            // The clipboard is cleared only if it still holds this exact link, so anything copied
            // in the meantime is kept. All exceptions here and in the outer block are swallowed.
            try { if (System.Windows.Clipboard.ContainsText()
                      && string.Equals(System.Windows.Clipboard.GetText().Trim(), text, StringComparison.Ordinal))
                  System.Windows.Clipboard.Clear(); }     // il magnet non resta negli appunti
            catch { }
        }
        catch { }
    }

    // ---- 🧲 Magnet dagli appunti -----------------------------------------

    /// <summary>Magnet negli appunti → modale "torrentizzo?" col folder precompilato.</summary>
    private void CheckClipboardMagnet()
    {
        // askingMagnet stops a second prompt while one is open. Calls made before the window is
        // loaded do nothing and leave firstMagnetCheck unchanged.
        if (askingMagnet || !IsLoaded)
            return;
        // The first check after startup is marked here and the flag is cleared right away, so only
        // that call uses the Downloads folder by default.
        bool startup = firstMagnetCheck;
        firstMagnetCheck = false;
        // Modalità automatica: niente domanda, si scarica e basta.
        try {
            var auto = NiceExplorer.Services.AppSettingsStore.Load();
            // Auto mode hands off to the automatic path without awaiting it. If loading settings
            // throws, the code falls through to the prompt path.
            if (auto.AutoMagnet == true && auto.AskMagnetFromClipboard != false) {
                AutoMagnetFromClipboardAsync();
                return;
            }
        } catch { }
        string? text;
        try {
            // false = disattivata esplicitamente; null (mai chiesta) si comporta
            // come attiva, così l'installazione nuova non resta senza risposta.
            if (NiceExplorer.Services.AppSettingsStore.Load().AskMagnetFromClipboard == false)
                return;
            text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        }
        catch { return; }
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || !NiceExplorer.Services.TorrentDownloader.IsMagnet(text)
            || text.Length > 4000
            || string.Equals(text, lastMagnetAsked, StringComparison.Ordinal))
            return;
        lastMagnetAsked = text;      // mai due volte per lo stesso magnet
        // At startup the default is Downloads. Later it is the active pane's folder when that
        // folder is local and exists, and otherwise Downloads.
        string folder = startup
            ? DownloadsFolder()
            : !activePane.IsFtpMode && activePane.CurrentPath.Length > 0 && System.IO.Directory.Exists(activePane.CurrentPath)
                ? activePane.CurrentPath : DownloadsFolder();
        // The flag is reset in finally, so an exception from the dialog cannot block every later
        // prompt.
        askingMagnet = true;
        try {
            var dlg = new MagnetPromptDialog(text, folder, this);
            // The download starts only on OK with a folder, using the folder chosen in the dialog
            // rather than the suggested one.
            if (dlg.ShowDialog() == true && dlg.Folder != null) {
                RunTorrentAsync(text, dlg.Folder);
                try { if (System.Windows.Clipboard.ContainsText()
                          && string.Equals(System.Windows.Clipboard.GetText().Trim(), text, StringComparison.Ordinal))
                          System.Windows.Clipboard.Clear(); }     // il magnet non resta negli appunti
                catch { }
            }
        }
        finally {
            askingMagnet = false;
        }
    }

    // Un solo strumento aperto per tipo: se c'è già lo riporto davanti.
    private void OpenTorrentTool()
    {
        // Only one torrent dialog exists at a time: the field is cleared on Closed, so the next
        // call creates a new dialog.
        if (torrentDialog != null)
        {
            torrentDialog.Activate();
            return;
        }
        // dest is fixed when the dialog opens; every link started from this dialog goes there even
        // if the panes move.
        string dest = ToolDestination(activePane);
        torrentDialog = new TorrentDialog(dest, this,
            url => RunTorrentAsync(url, dest));
        torrentDialog.Closed += (s, e) => torrentDialog = null;
        torrentDialog.Show();
    }

    private void OpenDirectDownloadTool()
    {
        if (directDialog != null)
        {
            directDialog.Activate();
            return;
        }
        string dest = ToolDestination(activePane);
        directDialog = new DirectDownloadDialog(dest, this,
            (uri, images) => RunDirectDownloadAsync(uri, images, dest));
        directDialog.Closed += (s, e) => directDialog = null;
        directDialog.Show();
    }

    private async System.Threading.Tasks.Task RunDirectDownloadAsync(Uri uri, bool images, string dest)
    {
        var cts = new System.Threading.CancellationTokenSource();
        // For a single file the title is the unescaped last path segment, for example
        // "/files/My%20Doc.pdf" gives "My Doc.pdf". An empty segment, as for "/", falls back to
        // the host name.
        string title = images
            ? "Immagini da " + uri.Host
            : (System.Uri.UnescapeDataString(System.IO.Path.GetFileName(uri.AbsolutePath)) is { Length: > 0 } f ? f : uri.Host);
        var item = TransferManager.Track(title, false, null, dest);
        // Cancelling from the transfer list cancels cts, which stops the wait for a slot as well
        // as the download itself.
        item.Cancel = () => cts.Cancel();
        string? busyRoot = null;      // cartella in cui si sta scrivendo
        SetStatus(
            "Download avviato in background: clicca qui per vedere l'avanzamento.");
        Exception? err = null;
        IDisposable? slot = null;
        try
        {
            // "In coda..." is shown while waiting for a Bandwidth.Downloads slot; it is cleared
            // once the slot is granted.
            item.Extra = "In coda...";
            slot = await Bandwidth.Downloads.AcquireAsync(cts.Token);
            item.Extra = null;
            if (images)
            {
                // The folder callback records the folder being written and adds it to BusyPaths;
                // only the last folder reported is kept for removal.
                var (folder, saved, failed) = await DirectDownloader.DownloadImagesAsync(
                    uri, dest,
                    folder => { busyRoot = folder; BusyPaths.Add(folder); },
                    p => item.Fraction = p, cts.Token);
                SetStatus("Scaricate " + saved + " immagini in \"" + System.IO.Path.GetFileName(folder) + "\"" + (failed > 0 ? " (" + failed + " non riuscite)." : "."));
            }
            else
            {
                string file = await DirectDownloader.DownloadFileAsync(
                    uri, dest, folder => { busyRoot = folder; BusyPaths.Add(folder); },
                    p => item.Fraction = p, cts.Token);
                SetStatus("Scaricato: " + System.IO.Path.GetFileName(file));
            }
            // Only panes showing dest itself are reloaded, ignoring case and trailing separators.
            foreach (var p in new[] { PaneLeft, PaneRight }) {
                if (!p.IsFtpMode && string.Equals(
                        p.CurrentPath.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        dest.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    p.RefreshAsync();
            }
        }
        catch (OperationCanceledException) { err = new Exception("annullato"); SetStatus("Download annullato."); }
        catch (Exception ex) { err = ex; SetStatus("Download non riuscito: " + TransferManager.Describe(ex)); }
        finally
        {
            // Runs on success, failure and cancel alike: the slot goes back to the limiter, the
            // busy folder is released and the item is closed.
            slot?.Dispose();
            if (busyRoot != null) BusyPaths.Remove(busyRoot);
            item.Extra = null;
            TransferManager.Finish(item, err);
        }
    }

    /// <summary>Riprende i torrent rimasti in sospeso dalla sessione precedente.
    /// Se la cartella non c'è più, il lavoro si toglie dall'elenco.</summary>
    private void ResumeTorrents()
    {
        // Jobs whose destination folder no longer exists are removed from the saved list; the
        // others restart with resumed set and are counted.
        var jobs = TorrentJobs.Load();
        int n = 0;
        foreach (var j in jobs)
            if (!System.IO.Directory.Exists(j.Dest))
                TorrentJobs.Remove(j.Url, j.Dest);
            else { RunTorrentAsync(j.Url, j.Dest, resumed: true); n++; }
        // Nothing is shown when no job was resumed; otherwise the singular or plural message is
        // picked from the count.
        if (n > 0) SetStatus(n == 1
            ? "Ripreso 1 torrent rimasto in sospeso."
            : $"Ripresi {n} torrent rimasti in sospeso.");
    }
}
