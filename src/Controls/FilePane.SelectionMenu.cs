/*
 * Builds the pane's context menu for the current selection and holds the click handlers its
 * entries call. BuildSelectionMenu reads SelectedEntries once and derives subsets from it: entries
 * other than the parent link, local openable files, and files of one media kind. It adds the
 * entries section by section, and BuildCustomActionsMenu inserts its FTP transfer entries after
 * the open and rename section. The media, conversion and transfer entries capture path lists built
 * when the menu is made, while most other handlers read SelectedEntries again when clicked. Many
 * handlers only raise events for the host to act on, or start async work without awaiting it.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    public partial class FilePane : UserControl
    {
        /// <summary>
        /// forMenuBar leaves out the new-item and Refresh entries, and at the end regroups the
        /// entries into built-in commands followed by tools; false gives the pane's own right-click
        /// menu.
        /// </summary>
        public ContextMenu BuildSelectionMenu(bool forMenuBar)
        {
            var sel = SelectedEntries;
            var cm = new ContextMenu();
            // Excludes the parent-folder entry, so the counts below decide rename and properties
            // on real items only; for example, a selection of ".." plus one file gives a count of
            // 1 and offers Rinomina.
            var realSel = sel.Where(x => !x.IsParent).ToList();
            // Only local files, not folders or FTP entries, can be opened, played, read or
            // printed, and the whole block also requires the pane not to be in FTP mode.
            var openable = realSel.Where(x => !x.IsDirectory && !x.IsFtp).ToList();
            if (!IsFtpMode && openable.Count > 0)
            {
                var openExt = new MenuItem { Header = "Apri con programma esterno" };
                openExt.Click += OpenExternal_Click;
                cm.Items.Add(openExt);
                if (!IsFtpMode && openable.Count > 0)
                {
                    // Files are grouped by the app the launcher returns for each path, and files
                    // with no app (null key) get no entry; for example, two files mapped to one
                    // app plus one unmapped file give a single entry "Apri con <app> (2)".
                    var groups = openable
                        .GroupBy(f => NiceSuiteLauncher.AppFor(f.FullPath))
                        .Where(g => g.Key != null);
                    foreach (var g in groups)
                    {
                        var files = g.Select(f => f.FullPath).ToList();
                        var openAppItem = new MenuItem
                        {
                            Header = $"Apri con {g.Key.Name}" + (files.Count > 1 ? $" ({files.Count})" : "")
                        };
                        // The lambda captures this group's own app and path list, so each entry
                        // opens only the files of its group.
                        var app = g.Key!;
                        openAppItem.Click += (s2, e2) =>
                            NiceSuiteLauncher.Open(app, files, Window.GetWindow(this), m => StatusMessage?.Invoke(m));
                        cm.Items.Add(openAppItem);
                    }
                }
                // The chooser dialog handles a single file, and Pick_Click takes element 0 of the
                // live openable selection, so the entry is offered only when exactly one file is
                // openable.
                if (openable.Count == 1)
                {
                    var openWithDlg = new MenuItem { Header = "Apri con..." };
                    openWithDlg.Click += (s2, e2) => Pick_Click(s2, e2);
                    cm.Items.Add(openWithDlg);
                }

                // Only paths the audio player recognises are kept; both entries share this list,
                // one playing at once and the other handing it to the host's queue through an
                // event.
                var audios = openable.Where(x => AudioPlayer.IsAudio(x.FullPath)).Select(x => x.FullPath).ToList();
                if (audios.Count > 0)
                {
                    var playBg = new MenuItem { Header = "Riproduci in background" };
                    playBg.Click += (s2, e2) => AudioPlayer.Instance.PlayNow(audios);
                    cm.Items.Add(playBg);
                    var queue = new MenuItem { Header = "Aggiungi alla coda di riproduzione" };
                    queue.Click += (s2, e2) => AudioEnqueueRequested?.Invoke(audios);
                    cm.Items.Add(queue);
                }

                // Reading aloud works on one file, and only on files the dialog reports it can
                // read.
                if (openable.Count == 1 && ReadAloudDialog.CanRead(openable[0].FullPath))
                {
                    var readItem = new MenuItem { Header = "Leggi con voce..." };
                    readItem.Click += (s2, e2) => ReadFile_Click(s2, e2);
                    cm.Items.Add(readItem);
                }

                // The print entry covers every openable file, and the header shows a count only
                // above one, e.g. "Stampa (3)".
                var print = new MenuItem { Header = openable.Count == 1 ? "Stampa" : $"Stampa ({openable.Count})" };
                print.Click += (s2, e2) =>
                    PrintScan.Print(openable.Select(f => f.FullPath).ToList(), Window.GetWindow(this)!, m => StatusMessage?.Invoke(m));
                cm.Items.Add(print);
            }
            // One real item gives an inline rename, which also works over FTP; several give the
            // bulk rename, only on a local pane; an empty selection gives neither.
            if (realSel.Count == 1)
            {
                var renameItem = new MenuItem { Header = "Rinomina" };
                renameItem.Click += (s2, e2) => Rename_Click(s2, e2);
                cm.Items.Add(renameItem);
            }
            else if (realSel.Count > 1 && !IsFtpMode)
            {
                var bulkRenameItem = new MenuItem { Header = $"Rinomina in blocco ({realSel.Count})..." };
                bulkRenameItem.Click += (s2, e2) => BulkRename_Click(s2, e2);
                cm.Items.Add(bulkRenameItem);
            }

            // A separator is added only if something precedes it; any that end up last are trimmed
            // further down.
            if (cm.Items.Count > 0) cm.Items.Add(new Separator());

            // The FTP upload and download entries go here, and each block closes with its own
            // separator.
            BuildCustomActionsMenu(cm, sel);

            if (sel.Count > 0)
            {
                // A local pane gets the clipboard, ZIP and media tools; an FTP pane gets only
                // "copy as path" in the else branch.
                if (!IsFtpMode)
                {
                    var copyItem = new MenuItem { Header = "Copia" };
                    copyItem.Click += (s2, e2) => Copy_Click(s2, e2);
                    cm.Items.Add(copyItem);
                    var cutItem = new MenuItem { Header = "Taglia" };
                    cutItem.Click += (s2, e2) => Cut_Click(s2, e2);
                    cm.Items.Add(cutItem);
                    var cpPath = new MenuItem { Header = sel.Count == 1 ? "Copia come percorso" : $"Copia come percorso ({sel.Count})" };
                    cpPath.Click += (s2, e2) => CopyPath_Click(s2, e2);
                    cm.Items.Add(cpPath);
                    var zipIt = new MenuItem { Header = sel.Count == 1 ? "Comprimi in ZIP..." : $"Comprimi in ZIP ({sel.Count})..." };
                    zipIt.Click += (s2, e2) => Compress_Click(s2, e2);
                    cm.Items.Add(zipIt);
                    // The GIF, PDF and video blocks each need every selected entry to be a local
                    // file of that kind, so a single mismatch hides the block; for example, two
                    // GIFs and a PNG show no GIF entries.
                    if (sel.All(x => !x.IsDirectory && !x.IsFtp && GifPlayer.IsGif(x.FullPath)))
                    {
                        var gifs = sel.Select(x => x.FullPath).ToList();
                        var half = new MenuItem { Header = "Riduci GIF a metà" };
                        // The scale factor (0.5 here, 2/3 below) is passed straight through to the
                        // host's resize event.
                        half.Click += (s2, e2) => GifResize_Click(gifs, 0.5);
                        cm.Items.Add(half);
                        var twoT = new MenuItem { Header = "Riduci GIF a due terzi" };
                        twoT.Click += (s2, e2) => GifResize_Click(gifs, 2.0 / 3.0);
                        cm.Items.Add(twoT);
                    }
                    if (sel.All(x => !x.IsDirectory && !x.IsFtp && PreviewService.KindFor(x.FullPath) == PreviewKind.Pdf))
                    {
                        var pdfs = sel.Select(x => x.FullPath).ToList();
                        var cov = new MenuItem { Header = "Salva copertina" };
                        cov.Click += (s2, e2) => PdfExport_Click(pdfs);
                        cm.Items.Add(cov);
                        var all = new MenuItem { Header = "Salva tutte le pagine in JPG" };
                        all.Click += (s2, e2) => PdfAllPages_Click(pdfs);
                        cm.Items.Add(all);
                    }
                    if (sel.All(x => !x.IsDirectory && !x.IsFtp && PreviewService.KindFor(x.FullPath) == PreviewKind.Video))
                    {
                        var vids = sel.Select(x => x.FullPath).ToList();
                        var first = new MenuItem { Header = "Salva primo fotogramma" };
                        first.Click += (s2, e2) => VideoFrame_Click(vids, false);
                        cm.Items.Add(first);
                        var last = new MenuItem { Header = "Salva ultimo fotogramma" };
                        last.Click += (s2, e2) => VideoFrame_Click(vids, true);
                        cm.Items.Add(last);
                        // Merging needs at least two videos, so a single video gets only the frame
                        // entries.
                        if (vids.Count >= 2)
                        {
                            var concatIt = new MenuItem { Header = $"Unisci i video ({vids.Count})..." };
                            concatIt.Click += (s2, e2) => ConcatVideos_Click(vids);
                            cm.Items.Add(concatIt);
                        }
                    }
                    // The cut and transcribe handlers read SelectedEntries[0] at click time, which
                    // is why these entries need a single video.
                    if (sel.Count == 1 && !sel[0].IsDirectory && PreviewService.KindFor(sel[0].FullPath) == PreviewKind.Video)
                    {
                        var cutIt = new MenuItem { Header = "Taglia e converti video (GIF, MP4, JPG)..." };
                        cutIt.Click += (s2, e2) => VideoCut_Click(s2, e2);
                        cm.Items.Add(cutIt);
                        var transIt = new MenuItem { Header = "Trascrivi / sottotitoli..." };
                        transIt.Click += (s2, e2) => Transcribe_Click(s2, e2);
                        cm.Items.Add(transIt);
                    }
                    cm.Items.Add(new Separator());
                    // Unlike the all-or-nothing blocks above, conversion picks out whatever images
                    // a mixed selection holds; for example, two JPGs and a PDF offer "Converti
                    // in..." for the two JPGs.
                    var imgSel = sel.Where(s => !s.IsDirectory && PreviewService.KindFor(s.FullPath) == PreviewKind.Image).ToList();
                    if (imgSel.Count > 0)
                    {
                        var convert = new MenuItem { Header = "Converti in..." };
                        // Each submenu item captures its own fmt value, so PNG, JPG and WEBP
                        // convert to their own formats.
                        foreach (var fmt in new[] { "PNG", "JPG", "WEBP" })
                        {
                            var i = new MenuItem { Header = fmt };
                            i.Click += (s2, e2) => ConvertImages_Click(imgSel, fmt);
                            convert.Items.Add(i);
                        }
                        cm.Items.Add(convert);
                        if (imgSel.Count == 1)
                        {
                            var cropIt = new MenuItem { Header = "Ritaglia..." };
                            cropIt.Click += (s2, e2) => CropImage_Click(s2, e2);
                            cm.Items.Add(cropIt);
                        }
                        cm.Items.Add(new Separator());
                    }
                }
                else
                {
                    var cpPath = new MenuItem { Header = sel.Count == 1 ? "Copia come percorso" : $"Copia come percorso ({sel.Count})" };
                    cpPath.Click += (s2, e2) => CopyPath_Click(s2, e2);
                    cm.Items.Add(cpPath);
                    cm.Items.Add(new Separator());
                }
                // Delete is offered for any non-empty selection, in both local and FTP modes.
                var del = new MenuItem { Header = "Elimina" };
                del.Click += (s2, e2) => Delete_Click(s2, e2);
                cm.Items.Add(del);
                // Only a single folder can be added to favourites.
                if (sel.Count == 1 && sel[0].IsDirectory)
                {
                    var fav = new MenuItem { Header = "Aggiungi ai preferiti" };
                    fav.Click += (s2, e2) => RequestFavorite(sel[0]);
                    cm.Items.Add(fav);
                }
            }
            // Paste needs a local pane with a current folder and files on the clipboard; it
            // appears with or without a selection and in both menu kinds.
            if (!IsFtpMode && CurrentPath.Length > 0 && ClipboardOps.HasFiles())
            {
                var paste = new MenuItem { Header = "Incolla" };
                paste.Click += (s2, e2) => Paste_Click(s2, e2);
                cm.Items.Add(paste);
            }
            // New folder and new text file appear only in the pane menu with nothing selected; an
            // FTP pane qualifies even when CurrentPath is empty.
            if (!forMenuBar && sel.Count == 0 && (IsFtpMode || CurrentPath.Length > 0))
            {
                // Checks the last item so that two separators are never placed in a row.
                if (cm.Items.Count > 0 && !(cm.Items[^1] is Separator)) cm.Items.Add(new Separator());
                var newFolderItem = new MenuItem { Header = "Nuova cartella" };
                newFolderItem.Click += (s2, e2) => NewFolder_Click(s2, e2);
                var newTextFileItem = new MenuItem { Header = "Nuovo file di testo" };
                newTextFileItem.Click += (s2, e2) => NewTextFile_Click(s2, e2);
                cm.Items.Add(newFolderItem);
                cm.Items.Add(newTextFileItem);
                cm.Items.Add(new Separator());
            }
            if (!forMenuBar)
            {
                var refr = new MenuItem { Header = "Aggiorna" };
                refr.Click += (s2, e2) => Refresh_Click(s2, e2);
                cm.Items.Add(refr);
            }
            while (cm.Items.Count > 0 && cm.Items[^1] is Separator) cm.Items.RemoveAt(cm.Items.Count - 1);
            // Properties is added after the trailing separators are trimmed, so it always comes
            // last; it needs one local file that still exists on disk when the menu is built.
            if (!IsFtpMode && realSel.Count == 1 && !realSel[0].IsDirectory && !realSel[0].IsFtp && File.Exists(realSel[0].FullPath))
            {
                var pf = realSel[0].FullPath;
                var props = new MenuItem { Header = "Proprietà..." };
                // The dialog's callback argument is ignored; any callback just triggers a listing
                // refresh without awaiting it.
                props.Click += (_, _) => new ExifDialog(pf, Window.GetWindow(this), saved => _ = RefreshAsync()).ShowDialog();
                if (cm.Items.Count > 0) cm.Items.Add(new Separator());
                cm.Items.Add(props);
            }

            // le voci della barra dei menu vanno in piano sotto-menu a cascata
            if (forMenuBar)
            {
                // OfType drops the separators, so after regrouping only the one separator between
                // the two groups remains.
                var all = cm.Items.OfType<MenuItem>().ToList();
                cm.Items.Clear();
                // Entries are split by header text: the standard file commands first, then the
                // tools; an entry whose header is not a string is checked with an empty header.
                var flat = all.Where(i => IsBuiltInMenuHeader(i.Header as string ?? "")).ToList();
                var subs = all.Where(i => !IsBuiltInMenuHeader(i.Header as string ?? "")).ToList();
                foreach (var it in flat) cm.Items.Add(it);
                if (flat.Count > 0 && subs.Count > 0) cm.Items.Add(new Separator());
                foreach (var it in subs) cm.Items.Add(it);
            }

            return cm;
        }

        /// <summary>Voci FTP: upload qui o nella cartella selezionata e download della selezione;
        /// su un pannello locale, upload della selezione nel pannello FTP accanto.</summary>
        private void BuildCustomActionsMenu(ContextMenu cm, List<FileEntry> sel)
        {
            // Entries are appended to cm; the parent entry is stripped here because sel may
            // include it.
            var realSel = sel.Where(x => !x.IsParent).ToList();
            // Three cases: an FTP pane with a connection gets upload and download, a local pane
            // beside a connected FTP pane gets an upload to it, and any other pane gets nothing.
            if (IsFtpMode && Ftp != null)
            {
                // With exactly one folder selected the uploads go into it, otherwise into the
                // pane's current folder (null).
                string? targetDir = realSel.Count == 1 && realSel[0].IsDirectory ? realSel[0].FullPath : null;
                // Example: with the single folder "foto" selected the header reads "Upload file
                // nella cartella foto...", otherwise "Upload file qui...".
                string where = targetDir != null ? "nella cartella " + realSel[0].Name : "qui";
                var upFiles = new MenuItem { Header = "Upload file " + where + "..." };
                upFiles.Click += async (s2, e2) =>
                {
                    // Nothing is uploaded if the dialog is cancelled; all chosen files go in one
                    // call.
                    var d = new OpenFileDialog { Title = LanguageManager.T("Scegli i file da caricare"), Multiselect = true };
                    if (d.ShowDialog() == true) await UploadPathsAsync(d.FileNames, targetDir);
                };
                cm.Items.Add(upFiles);
                var upDirs = new MenuItem { Header = "Upload cartella " + where + "..." };
                upDirs.Click += async (s2, e2) =>
                {
                    var d = new OpenFolderDialog { Title = LanguageManager.T("Scegli le cartelle da caricare"), Multiselect = true };
                    if (d.ShowDialog() == true) await UploadPathsAsync(d.FolderNames, targetDir);
                };
                cm.Items.Add(upDirs);
                // Download uses the entries captured when the menu was built, and its header shows
                // a count above one.
                if (realSel.Count > 0)
                {
                    var down = new MenuItem { Header = realSel.Count == 1 ? "Download..." : $"Download ({realSel.Count})..." };
                    // A null destination means the user cancelled the folder chooser.
                    down.Click += async (s2, e2) =>
                    {
                        if (ChooseLocalDestination() is string destDir) await DownloadEntriesAsync(realSel, destDir);
                    };
                    cm.Items.Add(down);
                }
                cm.Items.Add(new Separator());
            }
            else if (!IsFtpMode && realSel.Count > 0 && Peer is { IsFtpMode: true, Ftp: not null } peer)
            {
                // Local items go to the current folder of the FTP pane beside this one.
                var up = new MenuItem { Header = $"Upload su FTP ({peer.CurrentPath})" };
                // The paths are taken from the selection as it was when the menu was built.
                up.Click += async (s2, e2) => await peer.UploadPathsAsync(realSel.Select(x => x.FullPath), null);
                cm.Items.Add(up);
                cm.Items.Add(new Separator());
            }
        }

        // ---- voci del menu: agiscono sulla selezione del momento, che il menu aperto non cambia ----
        private List<FileEntry> OpenableSelection() => SelectedEntries.Where(x => !x.IsDirectory && !x.IsFtp).ToList();
        private List<string> SelectedPaths() => SelectedEntries.Select(x => x.FullPath).ToList();

        /// <summary>
        /// Shell execute hands each path to the program the system associates with it.
        /// </summary>
        private void OpenExternal_Click(object sender, RoutedEventArgs e)
        {
            // Each file is opened on its own, so one failure is reported and the rest still open.
            foreach (var file in OpenableSelection())
            {
                try { Process.Start(new ProcessStartInfo(file.FullPath) { UseShellExecute = true }); }
                catch (Exception ex) { StatusMessage?.Invoke("Impossibile aprire il file: " + ex.Message); }
            }
        }

        /// <summary>
        /// Both index element 0, relying on the menu offering these entries only when exactly one
        /// file was openable.
        /// </summary>
        private void Pick_Click(object sender, RoutedEventArgs e) => OpenWithDialog(OpenableSelection()[0].FullPath);
        private void ReadFile_Click(object sender, RoutedEventArgs e) => ReadAloudDialog.Show(OpenableSelection()[0].FullPath, Window.GetWindow(this)!);
        /// <summary>
        /// The returned task is discarded, so exceptions from it are not observed by this handler.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e) => _ = RenameSelectedAsync();
        private void BulkRename_Click(object sender, RoutedEventArgs e) => BatchRenameRequested?.Invoke(this);
        private void Copy_Click(object sender, RoutedEventArgs e) => ClipboardOps.CopyFiles(SelectedPaths());
        private void Cut_Click(object sender, RoutedEventArgs e) => ClipboardOps.CutFiles(SelectedPaths());
        private void CopyPath_Click(object sender, RoutedEventArgs e) => ClipboardOps.CopyAsPath(SelectedPaths());
        /// <summary>
        /// These handlers only raise events for the host; with no subscriber the null-conditional
        /// call does nothing.
        /// </summary>
        private void Compress_Click(object sender, RoutedEventArgs e) => ZipRequested?.Invoke(this, SelectedPaths());
        private void GifResize_Click(List<string> gifs, double factor) => GifResizeRequested?.Invoke(this, gifs, factor);
        private void PdfExport_Click(List<string> pdfs) => PdfImagesRequested?.Invoke(this, pdfs, false);
        private void PdfAllPages_Click(List<string> pdfs) => PdfImagesRequested?.Invoke(this, pdfs, true);
        private void VideoFrame_Click(List<string> vids, bool last) => VideoFrameRequested?.Invoke(this, vids, last);
        private void ConcatVideos_Click(List<string> vids) => VideoMergeRequested?.Invoke(this, vids);
        private void VideoCut_Click(object sender, RoutedEventArgs e) => VideoGifRequested?.Invoke(this, SelectedEntries[0].FullPath);
        private void Transcribe_Click(object sender, RoutedEventArgs e) => new TranscribeDialog(SelectedEntries[0].FullPath, Window.GetWindow(this)).Show();
        private void Delete_Click(object sender, RoutedEventArgs e) => _ = DeleteSelectedAsync(SelectedEntries);
        private void Paste_Click(object sender, RoutedEventArgs e) => _ = PasteHereAsync();
        private void NewFolder_Click(object sender, RoutedEventArgs e) => _ = CreateNewAsync(true);
        private void NewTextFile_Click(object sender, RoutedEventArgs e) => _ = CreateNewAsync(false);
        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

        /// <summary>Converte le immagini una alla volta; le copie finiscono accanto agli originali.</summary>
        private async void ConvertImages_Click(List<FileEntry> imgs, string fmt)
        {
            int done = 0;
            string? error = null;
            foreach (var fe in imgs)
            {
                StatusMessage?.Invoke($"Converto in {fmt}: {fe.Name}");
                // Task.Run keeps each conversion off the UI thread, and awaiting it before the
                // next file keeps them sequential; done counts only files that finished without
                // throwing.
                try { await Task.Run(() => BatchConvertDialog.ConvertFile(fe.FullPath, fmt, 85, 0)); done++; }
                catch (Exception ex) { error ??= fe.Name + ": " + ex.Message; }
            }
            StatusMessage?.Invoke(error == null ? $"Convertite {done} immagini in {fmt}."
                : $"Convertite {done} immagini in {fmt}, {imgs.Count - done} non riuscite ({error}).");
            // Refreshes after the loop so that the new copies show up in the listing.
            await RefreshBackgroundAsync();
        }

        private void CropImage_Click(object sender, RoutedEventArgs e)
        {
            // Takes the first image in the live selection, matching the single-image condition
            // under which the crop entry was offered.
            var img = SelectedEntries.First(x => !x.IsDirectory && PreviewService.KindFor(x.FullPath) == PreviewKind.Image);
            // Only a saved crop changes a file, so only then is the folder listed again.
            if (new CropWindow(img.FullPath) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                _ = RefreshAsync();
        }
    }
}
