/*
 * Builds and serves the context menu of a file pane: fag adds FTP upload and download items to cm,
 * and the other methods of xz are click handlers that act on the selection lists sel, realSel and
 * openable through the pane fab. Each small helper class holds the data captured for one group of
 * menu items (a path, a file list or a format) and a link back to xz, directly or through yd or
 * yf, so its handlers can reach fab. Status and progress callbacks are created lazily and stored
 * in the xz fields fac, fad and fae, so later clicks reuse the same delegate instead of building a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NiceExplorer.Services;
using NiceExplorer.Models;

namespace NiceExplorer.Controls;

public partial class FilePane : UserControl
{
    private sealed partial class xz
    {
        internal void fag()
        {
            // The FTP items need both FTP mode and a live Ftp connection; a local pane falls
            // through to the peer check below.
            if (fab.IsFtpMode && fab.Ftp != null)
            {
                FtpUploadHandlers handlers = new FtpUploadHandlers();
                handlers.owner = this;
                // A target folder is set only when exactly one selected entry is a directory; with
                // no selection, several entries or a single file it stays null, which is then
                // passed to UploadPathsAsync.
                handlers.targetDir = realSel.Count == 1 && realSel[0].IsDirectory ? realSel[0].FullPath : null;
                // The label follows the same choice, for example "Upload file nella cartella
                // Foto..." for one selected folder named Foto, otherwise "Upload file qui...".
                string target = handlers.targetDir != null ? "nella cartella " + realSel[0].Name : "qui";
                MenuItem menuItem = new MenuItem
                {
                    Header = "Upload file " + target + "..."
                };
                MenuItem menuItem2;
                menuItem.Click += handlers.UploadFilesClick;
                cm.Items.Add(menuItem);
                menuItem2 = new MenuItem
                {
                    Header = "Upload cartella " + target + "..."
                };
                menuItem2.Click += handlers.UploadFolderClick;
                cm.Items.Add(menuItem2);
                // Download is offered only with a selection; three entries give the header
                // "Download (3)...".
                if (realSel.Count > 0)
                {
                    menuItem2 = new MenuItem
                    {
                        Header = ((realSel.Count == 1) ? "Download..." : $"Download ({realSel.Count})...")
                    };
                    menuItem2.Click += fah;
                    cm.Items.Add(menuItem2);
                }

                cm.Items.Add(new Separator());
            }
            else if (!fab.IsFtpMode && realSel.Count > 0)
            {
                // In a local pane the selection can be sent to the peer pane, but only when that
                // peer is connected over FTP.
                FilePane peer = fab.Peer;
                if (peer != null && peer.IsFtpMode && peer.Ftp != null)
                {
                    MenuItem menuItem3;
                    menuItem3 = new MenuItem
                    {
                        Header = $"Upload su FTP ({peer.CurrentPath})"
                    };
                    menuItem3.Click += async delegate
                    {
                        // realSel is read when the item is clicked, not when the menu is built,
                        // and null is passed as the target folder.
                        await peer.UploadPathsAsync(realSel.Select((FileEntry x) => x.FullPath), null);
                    };
                    cm.Items.Add(menuItem3);
                    cm.Items.Add(new Separator());
                }
            }
        }

        internal async void fah(object s2, RoutedEventArgs e2)
        {
            // The download runs only if the chooser returns a string; any other result, such as
            // null, ends the handler without action.
            if (fab.ChooseLocalDestination() is string destDir)
            {
                await fab.DownloadEntriesAsync(realSel, destDir);
            }
        }

        internal void fai(object s2, RoutedEventArgs e2)
        {
            // A file that fails to open is reported on the status line, and the loop goes on with
            // the remaining files.
            foreach (FileEntry file in openable)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(file.FullPath)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    fab.StatusMessage?.Invoke("Impossibile aprire il file: " + ex.Message);
                }
            }
        }

        internal void fak(object s2, RoutedEventArgs e2)
        {
            // Only the first openable entry is used, so openable must not be empty here.
            OpenWithDialog(openable[0].FullPath);
        }

        internal void fal(object s2, RoutedEventArgs e2)
        {
            ReadAloudDialog.Show(openable[0].FullPath, Window.GetWindow(fab));
        }

        internal void fam(object s2, RoutedEventArgs e2)
        {
            // The status delegate is built on the first print and stored in fad, so later prints
            // reuse it.
            PrintScan.Print(openable.Select((FileEntry f) => f.FullPath).ToList(), Window.GetWindow(fab), fad ?? (fad = delegate(string msg)
            {
                fab.StatusMessage?.Invoke(msg);
            }));
        }

        internal void fan(string msg)
        {
            fab.StatusMessage?.Invoke(msg);
        }

        internal void fao(object s2, RoutedEventArgs e2)
        {
            // The returned task is not awaited, so this handler returns before the rename
            // finishes.
            fab.RenameSelectedAsync(null);
        }

        internal void fap(object s2, RoutedEventArgs e2)
        {
            fab.BatchRenameRequested?.Invoke(fab);
        }

        internal void faq(object s2, RoutedEventArgs e2)
        {
            // Copy, cut and copy-as-path all pass the full paths of every entry in sel.
            ClipboardOps.CopyFiles(sel.Select((FileEntry s2) => s2.FullPath).ToList());
        }

        internal void far(object s2, RoutedEventArgs e2)
        {
            ClipboardOps.CutFiles(sel.Select((FileEntry s2) => s2.FullPath).ToList());
        }

        internal void fas(object s2, RoutedEventArgs e2)
        {
            ClipboardOps.CopyAsPath(sel.Select((FileEntry s2) => s2.FullPath).ToList());
        }

        internal void fat(object s2, RoutedEventArgs e2)
        {
            // The zip is only requested; the work happens in whatever handles ZipRequested, and
            // nothing happens if no handler is attached.
            fab.ZipRequested?.Invoke(fab, sel.Select((FileEntry s2) => s2.FullPath).ToList());
        }

        internal void fau(object s2, RoutedEventArgs e2)
        {
            // Only the first selected entry is used, so sel must hold at least one entry.
            fab.VideoGifRequested?.Invoke(fab, sel[0].FullPath);
        }

        internal void fav(object s2, RoutedEventArgs e2)
        {
            new TranscribeDialog(sel[0].FullPath, Window.GetWindow(fab)).Show();
        }

        internal void fax(object s2, RoutedEventArgs e2)
        {
            // Does the same path copy as fas.
            ClipboardOps.CopyAsPath(sel.Select((FileEntry s2) => s2.FullPath).ToList());
        }

        internal async void fay(object s2, RoutedEventArgs e2)
        {
            await fab.DeleteSelectedAsync(sel);
        }

        internal void faz(object s2, RoutedEventArgs e2)
        {
            // With no subscriber the favorite is never built.
            Action<FavoriteEntry> addFavoriteRequested = fab.AddFavoriteRequested;
            if (addFavoriteRequested == null)
            {
                return;
            }
            FavoriteEntry favoriteEntry;
            if (!fab.IsFtpMode)
            {
                favoriteEntry = new FavoriteEntry
                {
                    Name = sel[0].Name,
                    IsFtp = false,
                    Path = sel[0].FullPath
                };
            }
            else
            {
                // An FTP favorite stores the host and the remote path instead of a local path, so
                // fab.Ftp must be set while the pane is in FTP mode.
                favoriteEntry = new FavoriteEntry
                {
                    Name = sel[0].Name,
                    IsFtp = true,
                    Host = fab.Ftp.Host,
                    RemotePath = sel[0].FullPath
                };
            }

            addFavoriteRequested(favoriteEntry);
        }

        internal void fba(object s2, RoutedEventArgs e2)
        {
            // Paste, new folder and new file are started without awaiting their tasks.
            fab.PasteHereAsync();
        }

        internal void fbb(object s2, RoutedEventArgs e2)
        {
            fab.CreateNewAsync(isFolder: true);
        }

        internal void fbc(object s2, RoutedEventArgs e2)
        {
            fab.CreateNewAsync(isFolder: false);
        }

        internal async void fbd(object s2, RoutedEventArgs e2)
        {
            await fab.RefreshAsync();
        }

        /// <summary>
        /// The saved value is ignored; the callback only reloads the listing, and it is the one
        /// handed to ExifDialog through faf.
        /// </summary>
        internal void fbe(string saved)
        {
            fab.RefreshAsync();
        }
    }

    /// <summary>
    /// Holds the target folder chosen when the FTP menu was built, so both upload items send to the
    /// same place.
    /// </summary>
    private sealed class FtpUploadHandlers
    {
        public string targetDir;

        public xz owner;

        internal async void UploadFilesClick(object s2, RoutedEventArgs e2)
        {
            OpenFileDialog d = new OpenFileDialog
            {
                Title = LanguageManager.T("Scegli i file da caricare"),
                Multiselect = true
            };
            // ShowDialog returns a nullable bool; only an explicit true starts the upload, so
            // cancelling or closing the dialog uploads nothing.
            if (d.ShowDialog() == true)
            {
                await owner.fab.UploadPathsAsync(d.FileNames, targetDir);
            }
        }

        internal async void UploadFolderClick(object s2, RoutedEventArgs e2)
        {
            OpenFolderDialog d = new OpenFolderDialog
            {
                Title = LanguageManager.T("Scegli le cartelle da caricare"),
                Multiselect = true
            };
            if (d.ShowDialog() == true)
            {
                // Every chosen folder is passed in one call, with the same target folder as the
                // file upload.
                await owner.fab.UploadPathsAsync(d.FolderNames, targetDir);
            }
        }
    }

    private sealed class yb
    {
        public string pf;

        public xz fbi;

        internal void fbj(object s2, RoutedEventArgs e2)
        {
            // The callback is created on the first use and stored in faf, so it is shared by later
            // EXIF dialogs.
            new ExifDialog(pf, Window.GetWindow(fbi.fab), fbi.faf ?? (fbi.faf = fbi.fbe)).ShowDialog();
        }
    }

    private sealed class yc
    {
        public FilePane ftpPeer;

        public xz fbk;

        internal async void fbl(object s2, RoutedEventArgs e2)
        {
            // Does the same as the inline upload to the FTP peer in fag, reading realSel when
            // clicked.
            await ftpPeer.UploadPathsAsync(fbk.realSel.Select((FileEntry x) => x.FullPath), null);
        }
    }

    private sealed class yd
    {
        public List<string> audios;

        public xz fbm;

        internal void fbn(object s2, RoutedEventArgs e2)
        {
            // PlayNow hands the list straight to the shared player, while fbo only raises an event
            // to queue the same list.
            AudioPlayer.Instance.PlayNow(audios);
        }

        internal void fbo(object s2, RoutedEventArgs e2)
        {
            fbm.fab.AudioEnqueueRequested?.Invoke(audios);
        }
    }

    private sealed class ye
    {
        public SuiteApp app;

        public List<string> files;

        public yd fbp;

        internal void fbq(object s2, RoutedEventArgs e2)
        {
            SuiteApp suiteApp = app;
            List<string> f = files;
            Window window = Window.GetWindow(fbp.fbm.fab);
            Action<string> status;
            // The status delegate is created once and stored in fac on the xz reached through yd.
            if ((status = fbp.fbm.fac) == null)
            {
                status = (fbp.fbm.fac = delegate(string msg)
                {
                    fbp.fbm.fab.StatusMessage?.Invoke(msg);
                });
            }

            NiceSuiteLauncher.Open(suiteApp, f, window, status);
        }
    }

    private sealed class yf
    {
        public List<FileEntry> imgSel;

        public xz fbr;

        internal void fbs(object s2, RoutedEventArgs e2)
        {
            CropWindow cropWindow = new CropWindow(imgSel[0].FullPath)
            {
                Owner = Window.GetWindow(fbr.fab)
            };
            // The listing is reloaded only when the crop dialog returns true.
            if (cropWindow.ShowDialog() == true)
            {
                fbr.fab.RefreshAsync();
            }
        }
    }

    private sealed class yg
    {
        public List<string> gifs;

        public yf fbt;

        internal void fbu(object s2, RoutedEventArgs e2)
        {
            // Both GIF items pass the same list and differ only in the third argument: 0.5 here
            // and 2/3 in fbv.
            fbt.fbr.fab.GifResizeRequested?.Invoke(fbt.fbr.fab, gifs, 0.5);
        }

        internal void fbv(object s2, RoutedEventArgs e2)
        {
            fbt.fbr.fab.GifResizeRequested?.Invoke(fbt.fbr.fab, gifs, 0.6666666666666666);
        }
    }

    private sealed class yh
    {
        public List<string> pdfs;

        public yf fbw;

        internal void fbx(object s2, RoutedEventArgs e2)
        {
            // The two PDF items differ only in the final flag, false here and true in fby.
            fbw.fbr.fab.PdfImagesRequested?.Invoke(fbw.fbr.fab, pdfs, false);
        }

        internal void fby(object s2, RoutedEventArgs e2)
        {
            fbw.fbr.fab.PdfImagesRequested?.Invoke(fbw.fbr.fab, pdfs, true);
        }
    }

    private sealed class yi
    {
        public List<string> vids;

        public yf fbz;

        internal void fca(object s2, RoutedEventArgs e2)
        {
            // The frame items differ only in the final flag; fcc instead requests a merge of the
            // whole list.
            fbz.fbr.fab.VideoFrameRequested?.Invoke(fbz.fbr.fab, vids, false);
        }

        internal void fcb(object s2, RoutedEventArgs e2)
        {
            fbz.fbr.fab.VideoFrameRequested?.Invoke(fbz.fbr.fab, vids, true);
        }

        internal void fcc(object s2, RoutedEventArgs e2)
        {
            fbz.fbr.fab.VideoMergeRequested?.Invoke(fbz.fbr.fab, vids);
        }
    }

    private sealed class yj
    {
        public string fmt;

        public yf fcd;

        internal async void fce(object s2, RoutedEventArgs e2)
        {
            // The image list and format are copied into locals before the progress delegate is
            // created or reused from fae.
            List<FileEntry> imgSel = fcd.imgSel;
            string format = fmt;
            Action<string> progress;
            if ((progress = fcd.fbr.fae) == null)
            {
                progress = (fcd.fbr.fae = delegate(string msg)
                {
                    fcd.fbr.fab.StatusMessage?.Invoke(msg);
                });
            }

            await ImageOps.ConvertAsync(imgSel, format, progress);
        }
    }
}
