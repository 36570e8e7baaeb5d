using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    public partial class FilePane : UserControl
    {
        /// <summary>
        /// Builds the selection menu from the pane's current state; forMenuBar drops the new-item
        /// and refresh entries and regroups the result so plain entries come before submenu
        /// headers.
        /// </summary>
        public ContextMenu BuildSelectionMenu(bool forMenuBar)
        {
            var sel = SelectedEntries;
            var cm = new ContextMenu();
            // The parent-folder entry is excluded here, so rename and properties never target it,
            // while copy, delete and the media checks below still work on the full selection.
            var realSel = sel.Where(x => !x.IsParent).ToList();
            // Only local files can be handed to external programs, the print service or the audio
            // player, so directories and remote entries are filtered out.
            var openable = realSel.Where(x => !x.IsDirectory && !x.IsFtp).ToList();
            if (!IsFtpMode && openable.Count > 0)
            {
                var openExt = new MenuItem { Header = "Apri con programma esterno" };
                openExt.Click += OpenExternal_Click;
                cm.Items.Add(openExt);
                if (!IsFtpMode && openable.Count > 0)
                {
                    // Files are grouped by the suite application that handles them; files with no
                    // matching application are left out, so one item per application opens all its
                    // files.
                    var groups = openable
                        .GroupBy(f => NiceSuiteLauncher.AppFor(f.FullPath))
                        .Where(g => g.Key != null);
                    foreach (var g in groups)
                    {
                        // The paths are captured at build time, so the click acts on the selection
                        // as it was when the menu opened, not on a later one.
                        var files = g.Select(f => f.FullPath).ToList();
                        var openAppItem = new MenuItem
                        {
                            Header = $"Apri con {g.Key.Name}" + (files.Count > 1 ? $" ({files.Count})" : "")
                        };
                        openAppItem.Click += (s2, e2) =>
                        {
                            foreach (var fp in files) NiceSuiteLauncher.OpenWith(g.Key, fp);
                        };
                        cm.Items.Add(openAppItem);
                    }
                }
                if (openable.Count == 1)
                {
                    var openWithDlg = new MenuItem { Header = "Apri con..." };
                    openWithDlg.Click += (s2, e2) => Pick_Click(s2, e2);
                    cm.Items.Add(openWithDlg);
                }

                // Audio entries appear only when at least one openable file is audio; mixed
                // selections play just the audio part.
                var audios = openable.Where(x => AudioPlayer.IsAudio(x.FullPath)).Select(x => x.FullPath).ToList();
                if (audios.Count > 0)
                {
                    var playBg = new MenuItem { Header = "Riproduci in background" };
                    playBg.Click += (s2, e2) => App.Player?.PlayTracks(audios);
                    cm.Items.Add(playBg);
                    var queue = new MenuItem { Header = "Aggiungi alla coda di riproduzione" };
                    queue.Click += (s2, e2) => App.Player?.Enqueue(audios);
                    cm.Items.Add(queue);
                }

                if (openable.Count == 1 && ReadAloudDialog.CanRead(openable[0].FullPath))
                {
                    var readItem = new MenuItem { Header = "Leggi con voce..." };
                    readItem.Click += (s2, e2) => ReadFile_Click(s2, e2);
                    cm.Items.Add(readItem);
                }

                // With one file the header has no count; with three it reads "Stampa (3)".
                var print = new MenuItem { Header = openable.Count == 1 ? "Stampa" : $"Stampa ({openable.Count})" };
                print.Click += (s2, e2) =>
                {
                    var paths = openable.Select(f => f.FullPath).ToList();
                    foreach (var p in paths) PrinterService.PrintFile(p);
                };
                cm.Items.Add(print);
            }
            // A single selection, local or remote, gets plain rename; bulk rename needs two or
            // more entries and is offered only outside remote mode.
            if (realSel.Count == 1)
            {
                var rn3 = new MenuItem { Header = "Rinomina" };
                rn3.Click += (s2, e2) => Rename_Click(s2, e2);
                cm.Items.Add(rn3);
            }
            else if (realSel.Count > 1 && !IsFtpMode)
            {
                var rnB = new MenuItem { Header = $"Rinomina in blocco ({realSel.Count})..." };
                rnB.Click += (s2, e2) => BulkRename_Click(s2, e2);
                cm.Items.Add(rnB);
            }

            // The separator is added only when something precedes it, so a menu never opens with a
            // separator.
            if (cm.Items.Count > 0) cm.Items.Add(new Separator());

            BuildCustomActionsMenu(cm, sel, forMenuBar);

            if (sel.Count > 0)
            {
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
                    // These conversions need every selected entry to be a local file of the same
                    // kind; one folder or other file type in the selection hides them all.
                    if (sel.All(x => !x.IsDirectory && !x.IsFtp && GifPlayer.IsGif(x.FullPath)))
                    {
                        var gifs = sel.Select(x => x.FullPath).ToList();
                        var half = new MenuItem { Header = "Riduci GIF a metà" };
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
                        // Joining needs at least two videos, so a single video gets only the frame
                        // exports.
                        if (vids.Count >= 2)
                        {
                            var concatIt = new MenuItem { Header = $"Unisci i video ({vids.Count})..." };
                            concatIt.Click += (s2, e2) => ConcatVideos_Click(vids);
                            cm.Items.Add(concatIt);
                        }
                    }
                    // Unlike the checks above, this one does not test IsFtp, so it relies on the
                    // enclosing non-remote branch.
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
                    // Image conversion takes the image subset even from a mixed selection, unlike
                    // the GIF, PDF and video checks.
                    var imgSel = sel.Where(s => !s.IsDirectory && PreviewService.KindFor(s.FullPath) == PreviewKind.Image).ToList();
                    if (imgSel.Count > 0)
                    {
                        var convert = new MenuItem { Header = "Converti in..." };
                        foreach (var fmt in new[] { "PNG", "JPG", "WEBP" })
                        {
                            // The format is copied into a local per iteration so each item's
                            // handler keeps its own format.
                            var fm = fmt;
                            var i = new MenuItem { Header = fm };
                            i.Click += (s2, e2) => ConvertImages_Click(imgSel, fm);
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
                var del = new MenuItem { Header = "Elimina" };
                del.Click += (s2, e2) => Delete_Click(s2, e2);
                cm.Items.Add(del);
                if (sel.Count == 1 && sel[0].IsDirectory)
                {
                    var fav = new MenuItem { Header = "Aggiungi ai preferiti" };
                    fav.Click += (s2, e2) => App.Bookmark(sel[0].FullPath);
                    cm.Items.Add(fav);
                }
            }
            // Paste needs a current local folder and files on the clipboard; an empty CurrentPath
            // means there is no folder to paste into.
            if (!IsFtpMode && CurrentPath.Length > 0 && ClipboardOps.HasFiles())
            {
                var paste = new MenuItem { Header = "Incolla" };
                paste.Click += (s2, e2) => Paste_Click(s2, e2);
                cm.Items.Add(paste);
            }
            // New-item entries appear only on empty space in a browsable location and are left out
            // of the menu bar.
            if (!forMenuBar && sel.Count == 0 && (IsFtpMode || CurrentPath.Length > 0))
            {
                // A separator is added only when the last item is not one already, avoiding
                // doubled separators.
                if (cm.Items.Count > 0 && !(cm.Items[^1] is Separator)) cm.Items.Add(new Separator());
                var neww = new MenuItem { Header = "Nuova cartella" };
                neww.Click += (s2, e2) => NewFolder_Click(s2, e2);
                var nwtxt = new MenuItem { Header = "Nuovo file di testo" };
                nwtxt.Click += (s2, e2) => NewTextFile_Click(s2, e2);
                cm.Items.Add(neww);
                cm.Items.Add(nwtxt);
                cm.Items.Add(new Separator());
            }
            if (!forMenuBar)
            {
                var refr = new MenuItem { Header = "Aggiorna" };
                refr.Click += (s2, e2) => Refresh_Click(s2, e2);
                cm.Items.Add(refr);
            }
            while (cm.Items.Count > 0 && cm.Items[^1] is Separator) cm.Items.RemoveAt(cm.Items.Count - 1);
            // Properties is added after the trimming so it stays last; File.Exists hides it when
            // the entry was removed since the listing was read.
            if (!IsFtpMode && realSel.Count == 1 && !realSel[0].IsDirectory && !realSel[0].IsFtp && File.Exists(realSel[0].FullPath))
            {
                var pf = realSel[0].FullPath;
                var props = new MenuItem { Header = "Proprietà..." };
                props.Click += (_, _) => PropertiesDialog.Show(pf, Window.GetWindow(this));
                if (cm.Items.Count > 0) cm.Items.Add(new Separator());
                cm.Items.Add(props);
            }

            // le voci della barra dei menu vanno in piano sotto-menu a cascata
            if (forMenuBar)
            {
                // Separators are dropped here because only MenuItem entries are kept; a single
                // separator is put back between the two groups only when both are non-empty.
                var all = cm.Items.OfType<MenuItem>().ToList();
                cm.Items.Clear();
                // Entries are split by header text; an entry whose header is not a string is
                // checked with an empty header.
                var flat = all.Where(i => !IsSubMenuHeader(i.Header as string ?? "")).ToList();
                var subs = all.Where(i => IsSubMenuHeader(i.Header as string ?? "")).ToList();
                foreach (var it in flat) cm.Items.Add(it);
                if (flat.Count > 0 && subs.Count > 0) cm.Items.Add(new Separator());
                foreach (var it in subs) cm.Items.Add(it);
            }

            return cm;
        }
    }
}
