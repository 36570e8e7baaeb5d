/*
 * Drives the main window's preview panel and the opening of remote bookmarks. ConnectFtpAsync
 * builds an SFTP or FTP session and connects it on a worker thread under a 20-second token, which
 * the waiting window can also cancel. It then opens the session alone, or beside a linked local
 * folder, and records the shared sync fields. OnSelectionForPreview runs for each selection: it
 * cancels the previous preview through the shared previewCts, resets every preview control, and
 * picks an archive list, GIF, cached or progressive PNG, quick-then-full image, table or text
 * view. The arrow buttons, CSV toggle and mouse handlers work from currentPreviewEntry and the
 * active pane.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using System.Collections.Generic;

namespace NiceExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Connessione a un server FTP o SFTP dai segnalibri: connette in background
        /// e apre il server nel pannello attivo (in una scheda nuova se un altro
        /// server è già aperto). Se il segnalibro ha una cartella locale collegata,
        /// apre quella a sinistra e il server a destra.
        /// </summary>
        async Task ConnectFtpAsync(FavoriteEntry entry)
        {
            // Riuso: se il server è già aperto in una scheda, ci si va e basta.
            if (await TryActivateOpenConnectionAsync(entry)) return;

            // C'è già un server aperto in un'altra scheda? Allora la nuova scheda
            // va aperta accanto alla sua (niente scacchiera di pannelli).
            bool another = AnyFtpOpen();

            // La sincronizzazione della scheda corrente non passa alla nuova connessione.
            syncSession = null; syncLocalBase = null; syncRemoteBase = null;

            // Connessione lunga: si mostra subito la finestrella di attesa e ci
            // si può uscire, e la connessione si interrompe se il server non risponde.
            using CancellationTokenSource connectTimeout = new(TimeSpan.FromSeconds(20));
            // The Annulla button and the timeout both cancel the same token and reach the same
            // OperationCanceledException handler, so this flag is the only way to tell them apart.
            bool userCancelled = false;
            // The callback sets the flag before cancelling, so the handler already sees the cause
            // when the awaited connect throws.
            Window progress = ShowConnecting(entry, () =>
            {
                userCancelled = true;
                connectTimeout.Cancel();
            });
            // Task.Yield hands control back to the dispatcher once, so the window just shown can
            // render before session setup starts.
            await Task.Yield();   // lascia disegnare la finestrella prima della connessione
            try
            {
                SetStatus("Connessione a " + entry.Host + "...");
                // The stored password is decrypted here and passed to the session constructor;
                // UseFtps is read only in the plain FTP branch.
                IRemoteSession session = entry.UseSftp
                    ? new SftpSession(entry.Host, entry.Port, entry.User, FavoritesStore.DecryptPassword(entry.PasswordEnc))
                    : new FtpSession(entry.Host, entry.Port, entry.User, FavoritesStore.DecryptPassword(entry.PasswordEnc), entry.UseFtps);
                // The session is mapped back to its bookmark before the connect attempt is made.
                sessionEntries.Add(session, entry);   // per riaprire la rubrica
                AppendTerminal($"--- Connessione a {entry.Name} ({entry.Host}) ---");
                // From here on the session's log lines reach the terminal, including those written
                // while connecting.
                session.LogLine += AppendTerminal;
                // The token goes to ConnectAsync and also to Task.Run, so an already cancelled
                // token keeps the task from starting; the timeout then surfaces as the
                // OperationCanceledException handled below.
                await Task.Run(() => session.ConnectAsync(connectTimeout.Token), connectTimeout.Token); // con tempo massimo: se il server non risponde niente più attesa infinita

                // Cartella del PC da collegare a questo server (se c'è, funzionante).
                string? linkedLocal = await LinkedLocalFolderAsync(entry);
                // There are three layouts. A reachable linked folder puts local on the left,
                // remote on the right, with sync. A linked folder that is set but unreachable puts
                // only the server on the right. No linked folder opens the server in the active
                // pane.
                if (linkedLocal != null)
                {
                    if (!dualPane) SetDualPane(true);
                    // When another server is already open, both panes get a fresh tab, so the tabs
                    // of the existing connection stay as they are.
                    if (another) { NewTabFor(PaneLeft); NewTabFor(PaneRight); }
                    // An empty or blank RemotePath falls back to the root "/"; the other two
                    // branches apply the same rule inline.
                    string remoteBase = string.IsNullOrWhiteSpace(entry.RemotePath) ? "/" : entry.RemotePath;
                    // Cartelle live, una accanto all'altra: mentre si aprono la
                    // navigazione sincronizzata resta sospesa.
                    syncingNav = true;
                    // syncingNav is raised before either pane navigates, so neither navigation
                    // mirrors into the other pane; the finally block clears it even if the remote
                    // listing throws.
                    try
                    {
                        PaneLeft.NavigateLocal(linkedLocal, true);
                        await PaneRight.NavigateFtpAsync(session, remoteBase, true);
                    }
                    finally { syncingNav = false; }
                    // The sync fields are assigned only after both panes have loaded; they were
                    // cleared at the start, so a failure leaves no sync behind.
                    syncSession = session; syncLocalBase = linkedLocal; syncRemoteBase = remoteBase;
                    SaveSyncToActiveTabs();
                    RefreshSyncTint();
                }
                else if (!string.IsNullOrWhiteSpace(entry.LocalPath))
                {
                    // C'era una cartella collegata ma non è raggiungibile ora:
                    // niente collegamento automatico, si apre solo l'FTP a destra.
                    if (!dualPane) SetDualPane(true);
                    // Only the right pane gets a new tab here, because the left pane keeps what it
                    // shows.
                    if (another) NewTabFor(PaneRight);
                    await PaneRight.NavigateFtpAsync(session, string.IsNullOrWhiteSpace(entry.RemotePath) ? "/" : entry.RemotePath, true);
                    // The right pane becomes active so later actions target the server.
                    activePane = PaneRight;
                    // Called here too, with the sync fields still null from the reset at the
                    // start.
                    SaveSyncToActiveTabs();
                    SetStatus($"La cartella collegata non e' raggiungibile: ho aperto solo l'FTP.");
                }
                else
                {
                    // The pane is captured before NewTabFor, so the new tab and the navigation
                    // apply to the same pane.
                    FilePane pane = activePane;
                    if (another) NewTabFor(pane);
                    await pane.NavigateFtpAsync(session, string.IsNullOrWhiteSpace(entry.RemotePath) ? "/" : entry.RemotePath, true);
                    SaveSyncToActiveTabs();
                }
                UpdateTabChrome();
                SetStatus("Connesso a " + entry.Host);
            }
            catch (OperationCanceledException)
            {
                // The waiting window is closed before any message box, so it does not stay up
                // behind the dialog.
                progress.Close();
                // True means the Annulla button was pressed; otherwise the 20-second limit of
                // connectTimeout fired.
                if (userCancelled)
                    SetStatus("Connessione annullata.");
                else
                {
                    // È scattato il tempo massimo: il server non ha risposto in tempo.
                    LocMessageBox.Show(entry.Host + " non risponde (tempo scaduto). Controlla l'indirizzo e la connessione di rete.",
                        "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
                    SetStatus("Connessione FTP fallita.");
                }
            }
            catch (Exception ex)
            {
                progress.Close();
                // Any other exception from building the session, connecting or navigating ends
                // here, and its message is shown as is.
                LocMessageBox.Show("Impossibile connettersi: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus("Connessione FTP fallita.");
            }
            finally
            {
                // The finally block also closes the window after a successful connection.
                progress.Close();
            }
        }

        /// <summary>
        /// Mostra la piccola finestra "Connessione in corso" per le connessioni lunghe.
        /// </summary>
        Window ShowConnecting(FavoriteEntry entry, Action onCancel)
        {
            // The window is built in code from theme resources; FindResource throws if a key such
            // as TextBrush is not defined.
            TextBlock msg = new()
            {
                Text = LanguageManager.T("Connessione in corso..."),
                FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextBrush")
            };
            // Shows the bookmark name, or the host when the name is blank.
            TextBlock host = new()
            {
                Text = string.IsNullOrWhiteSpace(entry.Name) ? entry.Host : entry.Name,
                Margin = new Thickness(0, 4, 0, 12),
                Foreground = (Brush)FindResource("DimBrush")
            };
            // The bar is indeterminate because the connection reports no progress.
            ProgressBar bar = new() { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 14) };
            Button cancel = new()
            {
                Content = LanguageManager.T("Annulla"),
                Style = (Style)FindResource("FlatToolButton"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(14, 5, 14, 5)
            };
            StackPanel panel = new()
            {
                Margin = new Thickness(26, 20, 26, 18),
                Width = 300
            };
            panel.Children.Add(msg);
            panel.Children.Add(host);
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            // Borderless, not resizable, owned by the main window, centered on it and kept out of
            // the taskbar.
            Window win = new()
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = (Brush)FindResource("Bg2"),
                Content = new Border
                {
                    BorderBrush = (Brush)FindResource("LineBrush"),
                    BorderThickness = new Thickness(1),
                    Child = panel
                }
            };
            // Cancel first runs onCancel, which in ConnectFtpAsync sets the flag and cancels the
            // token, then closes the window.
            cancel.Click += (s, e) => { onCancel(); win.Close(); };
            // Show rather than ShowDialog, so this returns at once and the caller goes on
            // connecting while the window is up.
            win.Show();
            return win;
        }

        /// <summary>
        /// Precarica le prossime due immagini della lista, così scorrendo
        /// l'anteprima è già pronta.
        /// </summary>
        static void PrefetchNextImages(FilePane pane, FileEntry fe)
        {
            ObservableCollection<FileEntry> items = pane.Items;
            int index = -1;
            // The entry is found by reference, not by path, so it must be the same object held in
            // pane.Items; if it is absent, nothing is prefetched.
            for (int i = 0; i < items.Count; i++)
            {
                if (ReferenceEquals(items[i], fe)) { index = i; break; }
            }
            if (index < 0) return;
            List<string> next = new();
            // Scans forward, skipping folders, remote entries and non-images, and stops after two
            // paths; for [a.jpg selected, folder, b.txt, c.png, d.jpg, e.jpg] it collects c.png
            // and d.jpg.
            for (int i = index + 1; i < items.Count && next.Count < 2; i++)
            {
                FileEntry f = items[i];
                if (!f.IsDirectory && !f.IsFtp && PreviewService.KindFor(f.FullPath) == PreviewKind.Image)
                    next.Add(f.FullPath);
            }
            if (next.Count > 0) ImageCache.Prefetch(next);
        }

        /// <summary>
        /// PNG grandi: decodifica progressiva, le righe compaiono man mano.
        /// Restituisce false se il file non fa al caso (si usa l'anteprima normale).
        /// </summary>
        async Task<bool> TryShowProgressivePngAsync(string path, CancellationTokenSource cts)
        {
            // Only .png files of at least 1,500,000 bytes take the progressive route; smaller ones
            // return false and use the normal preview.
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                // Any failure reading the file size, such as a missing file, also returns false.
                if (new FileInfo(path).Length < 1500000) return false;
            }
            catch { return false; }

            CancellationToken ct = cts.Token;
            // wb and outWidth are set by the size callback on the UI thread, and the row callbacks
            // are also queued to the UI thread, so they read the values after the size callback
            // set them.
            WriteableBitmap wb = null;
            int outWidth = 0;
            // Decoding runs on a worker thread. The size callback uses Invoke, so the bitmap
            // exists before any rows arrive; the row callbacks use BeginInvoke, so the decoder
            // never waits on the UI.
            PngProgressive.Result result = await Task.Run(() => PngProgressive.Decode(path, 900, ct,
                (w, h) => Dispatcher.Invoke(() =>
                {
                    // A cancelled decode must not replace the image of a newer selection.
                    if (ct.IsCancellationRequested) return;
                    wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                    outWidth = w;
                    PreviewImage.Source = wb;
                    PreviewImage.Visibility = Visibility.Visible;
                    PreviewMessage.Text = "";
                    UpdateTerminalVisibility();
                }),
                (buf, stride, y0, rows) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ct.IsCancellationRequested && wb != null)
                        wb.WritePixels(new Int32Rect(0, y0, outWidth, rows), buf, stride, 0, y0);
                }))), ct);
            // True on cancellation, so the caller does not fall back to another preview for a
            // selection that is no longer current.
            if (ct.IsCancellationRequested) return true;
            // A null result sends the caller on to the normal preview path.
            if (result == null) return false;

            InfoDetails.Text += $"\n{result.SrcWidth}x{result.SrcHeight} px";
            // The final buffer becomes a frozen bitmap stored in ThumbCache, so the next selection
            // of this file is served by ThumbCache.TryGet without decoding again.
            BitmapSource thumb = BitmapSource.Create(result.OutWidth, result.OutHeight, 96, 96,
                PixelFormats.Bgra32, null, result.Pixels, result.Stride);
            thumb.Freeze();
            ThumbCache.Save(path, thumb);
            return true;
        }

        /// <summary>
        /// Rilascia l'anteprima e le immagini in cache dei file indicati.
        /// </summary>
        void ReleasePreviewOf(List<string> paths)
        {
            // The running preview is cancelled, the GIF stopped and the image released before the
            // cached images are removed; a failure on one path is swallowed so the remaining paths
            // are still removed.
            previewCts?.Cancel();
            previewGif?.Stop();
            PreviewImage.Source = null;
            foreach (string p in paths)
            {
                try { ImageCache.Remove(p); }
                catch { }
            }
        }

        /// <summary>
        /// GIF: prima il primo fotogramma, poi l'animazione completa.
        /// </summary>
        async Task ShowGifPreviewAsync(string path, CancellationTokenSource cts)
        {
            // Two stages: the first frame appears quickly, then the full animation replaces it;
            // each await is followed by a cancellation check, so a stale GIF never overwrites a
            // newer selection.
            BitmapSource first = await GifPlayer.FirstFrameAsync(path, 900, cts.Token);
            if (cts.IsCancellationRequested) return;
            if (first != null)
            {
                PreviewImage.Source = first;
                PreviewImage.Visibility = Visibility.Visible;
                PreviewMessage.Text = "";
                InfoDetails.Text += $"\n{first.PixelWidth}x{first.PixelHeight} px";
                UpdateTerminalVisibility();
            }

            GifAnimation anim = await GifPlayer.LoadAsync(path, 900, cts.Token);
            if (cts.IsCancellationRequested) return;
            if (anim == null)
            {
                // If the animation fails after the first frame was shown, the static frame stays;
                // the error text appears only when both failed.
                if (first == null)
                    PreviewMessage.Text = LanguageManager.T("Impossibile generare l'anteprima.");
                return;
            }
            // One GifController is created on first use and reused for every later GIF.
            previewGif ??= new GifController(PreviewImage);
            previewGif.Play(anim);
            InfoDetails.Text += $"\nGIF animata, {anim.Frames.Length} fotogrammi  (clic: pausa / riprendi)";
        }

        /// <summary>
        /// Aggiorna il pannello di anteprima per il file selezionato.
        /// </summary>
        async void OnSelectionForPreview(FilePane pane, FileEntry fe)
        {
            // The held entry is cleared on every selection, so a retry only ever applies to the
            // latest selection.
            busyHeldEntry = null;
            busyHeldPane = null;
            // File occupato: niente anteprima finché non si libera, poi si riprova.
            if (fe != null && !fe.IsDirectory && !fe.IsFtp && BusyPaths.IsBusy(fe.FullPath))
            {
                busyHeldEntry = fe;
                busyHeldPane = pane;
                // The Changed handler is subscribed once, guarded by busyWatchHooked; it reads the
                // current held fields each time rather than capturing fe.
                if (!busyWatchHooked)
                {
                    busyWatchHooked = true;
                    // The handler is marshalled to the UI thread with BeginInvoke; once the held
                    // file is no longer busy, the preview runs again for it.
                    BusyPaths.Changed += _ => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FileEntry held = busyHeldEntry;
                        FilePane heldPane = busyHeldPane;
                        if (held != null && heldPane != null && !BusyPaths.IsBusy(held.FullPath))
                            OnSelectionForPreview(heldPane, held);
                    }));
                }
                // With fe null, the rest behaves as an empty selection: the panel is cleared and
                // the info is emptied.
                fe = null;
            }

            // Everything from the previous preview is stopped and hidden before anything new is
            // shown; cancelling previewCts makes the old preview's pending steps return early.
            previewCts?.Cancel();
            previewGif?.Stop();
            StopPreviewVideo();
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewImage.Source = null;
            PreviewText.Visibility = Visibility.Collapsed;
            PreviewGrid.Visibility = Visibility.Collapsed;
            ArchiveList.Visibility = Visibility.Collapsed;
            ArchiveList.ItemsSource = null;
            previewArchive = null;
            PreviewPlayBadge.Visibility = Visibility.Collapsed;
            BtnCsvToggle.Visibility = Visibility.Collapsed;
            lastCsvRows = null;
            lastCsvText = null;
            // ShowArchiveAsync compares against currentPreviewEntry, and the arrow buttons
            // navigate from it.
            currentPreviewEntry = fe;
            // The arrows are refreshed only while the mouse is over the preview, because only then
            // are they shown.
            if (PreviewHost.IsMouseOver) UpdatePvNav();

            if (fe == null)
            {
                InfoName.Text = "";
                InfoDetails.Text = "";
                PreviewMessage.Text = "";
                UpdateTerminalVisibility();
                return;
            }
            if (!fe.IsDirectory) Game.Quit();

            InfoName.Text = fe.Name;
            // Folders get no size or date line.
            InfoDetails.Text = fe.IsDirectory ? "" : fe.SizeDisplay + "\n" + fe.ModifiedDisplay;
            // Folders and remote entries get only the name and details, with no preview.
            if (fe.IsDirectory || fe.IsFtp)
            {
                PreviewMessage.Text = "";
                UpdateTerminalVisibility();
                return;
            }
            // Archives are checked before HasPreview and use their own archiveCts, not previewCts.
            if (ArchiveExtractor.IsArchive(fe.FullPath))
            {
                await ShowArchiveAsync(fe.FullPath);
                return;
            }
            if (!PreviewService.HasPreview(fe.FullPath))
            {
                PreviewMessage.Text = LanguageManager.T("Anteprima non disponibile per questo tipo di file.");
                return;
            }

            PreviewMessage.Text = LanguageManager.T("Generazione anteprima...");
            // Each selection gets a new token; storing it in previewCts lets the next selection
            // cancel it.
            CancellationTokenSource cts = new();
            previewCts = cts;
            string path = fe.FullPath;
            PreviewKind kind = PreviewService.KindFor(path);
            try
            {
                // GIFs count as images but take the animated path.
                if (kind == PreviewKind.Image && GifPlayer.IsGif(path))
                {
                    await ShowGifPreviewAsync(path, cts);
                    return;
                }

                if (kind == PreviewKind.Image)
                {
                    // Prefetching starts before the cache lookup, so neighbours are loaded even on
                    // a cache hit.
                    PrefetchNextImages(pane, fe);
                    // The ThumbCache lookup runs off the UI thread; a hit ends the preview here.
                    BitmapSource cached = await Task.Run(() => ThumbCache.TryGet(path), cts.Token);
                    if (cts.IsCancellationRequested) return;
                    if (cached != null)
                    {
                        PreviewImage.Source = cached;
                        PreviewImage.Visibility = Visibility.Visible;
                        PreviewMessage.Text = "";
                        UpdateTerminalVisibility();
                        return;
                    }

                    bool shown;
                    // Progressive decoding errors other than cancellation fall back to the normal
                    // path instead of ending the preview.
                    try { shown = await TryShowProgressivePngAsync(path, cts); }
                    catch (OperationCanceledException) { return; }
                    catch { shown = false; }
                    if (shown) return;

                    // Anteprima veloce a bassa qualità, mentre si prepara quella vera.
                    BitmapSource quick = await PreviewService.GenerateQuickPreviewAsync(path, 40, cts.Token);
                    if (cts.IsCancellationRequested) return;
                    if (quick != null)
                    {
                        PreviewImage.Source = quick;
                        PreviewImage.Visibility = Visibility.Visible;
                        PreviewMessage.Text = "";
                    }
                }

                // Ebooks have their own generator; every other kind, images included, goes through
                // GeneratePreviewAsync.
                PreviewResult result = kind == PreviewKind.Ebook
                    ? await PreviewService.GenerateEbookPreviewAsync(path, 900, cts.Token)
                    : await PreviewService.GeneratePreviewAsync(path, 900, cts.Token);
                if (cts.IsCancellationRequested) return;

                // Branches on what the result holds: an image first, then CSV rows, then text,
                // then only a message.
                if (result.Image != null)
                {
                    PreviewImage.Source = result.Image;
                    PreviewImage.Visibility = Visibility.Visible;
                    if (kind == PreviewKind.Video) PreviewPlayBadge.Visibility = Visibility.Visible;
                    PreviewMessage.Text = result.Message ?? "";
                    // Only images go into ThumbCache, so video or PDF previews are generated again
                    // each time.
                    if (kind == PreviewKind.Image) ThumbCache.Save(path, result.Image);
                    if (result.PixelWidth.HasValue)
                        InfoDetails.Text += $"\n{result.PixelWidth}x{result.PixelHeight} px";
                    // Page count for PDF and Comic: 1 gives "1 pagina", 12 gives "12 pagine".
                    if ((kind is PreviewKind.Pdf or PreviewKind.Comic) && result.PageCount > 0)
                        InfoDetails.Text += result.PageCount == 1 ? "\n1 pagina" : $"\n{result.PageCount} pagine";
                }
                else if (result.CsvRows != null)
                {
                    lastCsvRows = result.CsvRows;
                    lastCsvText = result.Text;
                    // The toggle appears only for Csv and Xlsx; every new result starts in table
                    // mode.
                    BtnCsvToggle.Visibility = kind is PreviewKind.Csv or PreviewKind.Xlsx ? Visibility.Visible : Visibility.Collapsed;
                    csvTableMode = true;
                    BtnCsvToggle.Content = LanguageManager.T("Testo");
                    ShowCsvTable();
                    PreviewMessage.Text = result.Message ?? (result.Truncated ? "(contenuto troncato)" : "");
                }
                else if (result.Text != null)
                {
                    // Highlighting by extension applies only to the Text kind; other text results
                    // are shown plain.
                    PreviewText.SyntaxHighlighting = kind == PreviewKind.Text ? EditorHighlighting.ForExtension(Path.GetExtension(path)) : null;
                    PreviewText.Text = result.Text;
                    PreviewText.Visibility = Visibility.Visible;
                    PreviewMessage.Text = result.Message ?? (result.Truncated ? "(contenuto troncato)" : "");
                }
                else
                {
                    PreviewMessage.Text = result.Message ?? "Anteprima non disponibile.";
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Archivi: mostra l'elenco dei file contenuti, con numero e dimensione totale.
        /// </summary>
        async Task ShowArchiveAsync(string path)
        {
            // Starting a new listing cancels any older one still running.
            archiveCts?.Cancel();
            CancellationTokenSource cts = archiveCts = new();
            PreviewMessage.Text = LanguageManager.T("Leggo l'archivio...");
            try
            {
                List<ArchiveItem> items = await Task.Run(() => ArchiveExtractor.List(path), cts.Token);
                // The path is also compared with currentPreviewEntry, because selecting a
                // non-archive does not cancel archiveCts; a late list for another selection is
                // dropped.
                if (cts.IsCancellationRequested || currentPreviewEntry?.FullPath != path) return;
                // previewArchive is set only once the list is shown; the double-click handler
                // depends on it.
                previewArchive = path;
                ArchiveList.ItemsSource = items;
                ArchiveList.Visibility = Visibility.Visible;
                // Folders are left out of count and size; a folder plus files of 1000 and 3000
                // bytes gives 2 files and a total of 4000.
                int files = items.Count(x => !x.IsDir);
                long total = items.Where(x => !x.IsDir).Sum(x => x.Size);
                PreviewMessage.Text = "";
                // A throwaway ArchiveItem carrying the total is built only to reuse its SizeText
                // formatting; the password line is added if any entry is encrypted.
                InfoDetails.Text += $"\n{files} file, {new ArchiveItem("", total, 0, null, false, false).SizeText} decompressi"
                    + (items.Any(x => x.Encrypted) ? "\nProtetto da password" : "");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors that arrive after cancellation are ignored.
                if (!cts.IsCancellationRequested)
                    PreviewMessage.Text = "Impossibile leggere l'archivio: " + ex.Message;
            }
        }

        /// <summary>
        /// Doppio clic su un file dell'archivio: lo estrae e lo mostra nel pannello.
        /// </summary>
        async void ArchiveList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only on a file entry, and only while an archive list is shown.
            if (ArchiveList.SelectedItem is not ArchiveItem it || it.IsDir || previewArchive == null) return;
            // The archive path is copied before awaiting, so a later selection that changes
            // previewArchive cannot affect this extraction.
            string arc = previewArchive;
            string dest = ArchiveExtractor.TargetFolder(arc);
            try
            {
                SetStatus("Estraggo " + it.Key + "...");
                string extracted = await Task.Run(() => ArchiveExtractor.ExtractEntry(arc, it.Key, dest));
                SetStatus("Estratto in " + extracted);
                // The extracted file is shown in the active pane.
                RevealFile(activePane, extracted);
            }
            catch (Exception ex)
            {
                // The password hint is added only when the entry is marked encrypted.
                SetStatus("Impossibile estrarre: " + ex.Message + (it.Encrypted ? " (file protetto da password)" : ""));
            }
        }

        /// <summary>
        /// CSV/XLSX: tabella o testo, secondo la modalità scelta.
        /// </summary>
        void ShowCsvTable()
        {
            // Both views are hidden first, so at most one is visible afterwards; with no rows,
            // nothing is shown.
            PreviewGrid.ItemsSource = null;
            PreviewText.Visibility = Visibility.Collapsed;
            PreviewGrid.Visibility = Visibility.Collapsed;
            if (lastCsvRows == null) return;
            if (csvTableMode)
            {
                PreviewGrid.ItemsSource = PreviewService.BuildDataView(lastCsvRows);
                PreviewGrid.Visibility = Visibility.Visible;
                return;
            }
            PreviewText.SyntaxHighlighting = null;
            // Text mode uses the original text; without it, cells are joined with " | " and rows
            // with "\n", so [[a,b],[c,d]] gives "a | b" then "c | d".
            PreviewText.Text = lastCsvText ?? string.Join("\n", lastCsvRows.Select(r => string.Join(" | ", r)));
            PreviewText.Visibility = Visibility.Visible;
        }

        void PreviewHost_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Right-click opens the brightness popup; Handled stops further routing of the event.
            BrightnessPopup.IsOpen = true;
            e.Handled = true;
        }

        void PreviewHost_MouseEnter(object sender, MouseEventArgs e)
        {
            // The info overlay stays hidden while pvActive is set.
            InfoOverlay.Visibility = pvActive ? Visibility.Collapsed : Visibility.Visible;
            UpdatePvNav();
        }

        void PreviewHost_MouseLeave(object sender, MouseEventArgs e)
        {
            InfoOverlay.Visibility = Visibility.Collapsed;
            // Both arrows hide when the mouse leaves, as the mouse enter handler brings them back.
            PvPrevBtn.Visibility = PvNextBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// File del pannello attivo che hanno un'anteprima (per le frecce avanti/indietro).
        /// </summary>
        List<FileEntry> PvNavList()
        {
            FilePane pane = activePane;
            // With no active pane the list is empty, so no arrow is shown.
            if (pane == null) return new List<FileEntry>();
            return pane.Items.Where(x => !x.IsDirectory && !x.IsParent && !x.IsFtp && PreviewService.HasPreview(x.FullPath)).ToList();
        }

        int PvNavIndex(List<FileEntry> list)
        {
            FileEntry cur = currentPreviewEntry;
            if (cur != null)
                return list.FindIndex(x => string.Equals(x.FullPath, cur.FullPath, StringComparison.OrdinalIgnoreCase));
            return -1;
        }

        void UpdatePvNav()
        {
            List<FileEntry> list = PvNavList();
            int index = PvNavIndex(list);
            // With five files, index 0 shows only Next, index 4 only Prev, and -1 neither.
            PvPrevBtn.Visibility = index > 0 ? Visibility.Visible : Visibility.Collapsed;
            PvNextBtn.Visibility = index >= 0 && index < list.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        void PvStep(int dir)
        {
            List<FileEntry> list = PvNavList();
            int index = PvNavIndex(list);
            int target = index + dir;
            // An unknown current file or a step past either end does nothing; there is no
            // wrap-around.
            if (index < 0 || target < 0 || target >= list.Count) return;
            // Steps by selecting the file in the active pane, not by calling the preview directly.
            activePane?.SelectByPath(list[target].FullPath, true);
            UpdatePvNav();
        }

        void PvPrev_Click(object sender, RoutedEventArgs e)
        {
            // Handled stops the click from bubbling on to the preview host.
            PvStep(-1);
            e.Handled = true;
        }

        void PvNext_Click(object sender, RoutedEventArgs e)
        {
            PvStep(1);
            e.Handled = true;
        }

        void BtnCsvToggle_Click(object sender, RoutedEventArgs e)
        {
            // Switches mode and redraws from the stored rows and text without generating the
            // preview again.
            csvTableMode = !csvTableMode;
            BtnCsvToggle.Content = csvTableMode ? "Testo" : "Tabella";
            ShowCsvTable();
        }
    }
}
