/*
 * Routes copies and moves between two panes, or from Windows Explorer into one pane, by each
 * side's mode. Local to local goes to the FileOps queue. Local to FTP uploads and FTP to local
 * downloads, both through RemoteTransfers. FTP to FTP is refused with a message. After an upload
 * or download, the summary is reported through StatusMessage and the pane or peer showing the
 * result is refreshed. The file also holds a recursive local copy helper, the choice of a local
 * download folder, shared static brushes, a thumbnail semaphore and a test for built-in context
 * menu headers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NiceExplorer.Models;
using NiceExplorer.Services;
using LF = NiceExplorer.Services.LocalFileSystem;

namespace NiceExplorer.Controls;

public partial class FilePane : UserControl
{
    /// <summary>Copia o sposta elementi da un pannello all'altro, rispettando la modalita'
    /// (locale/FTP) di ciascun lato e un'eventuale cartella piu' precisa.</summary>
    private async Task TransferAsync(FilePane src, FilePane dst, List<FileEntry> entries, FileEntry? dropDir, bool move = false)
    {
        // Parent entries are dropped so they are never transferred; if nothing else is left, the
        // call does nothing.
        var items = entries.Where(x => !x.IsParent).ToList();
        if (items.Count == 0) return;
        if (!src.IsFtpMode && !dst.IsFtpMode)
        {
            // A folder under the drop point takes priority over the destination pane's current
            // folder.
            string target = dropDir?.FullPath ?? dst.CurrentPath;
            // The queued task is not awaited, so this returns as soon as the work is queued.
            FileOps.EnqueueAsync(items.Select(x => x.FullPath), target, move);
            return;
        }
        if (!src.IsFtpMode && dst.IsFtpMode && dst.Ftp is not null)
        {
            // A null drop folder makes UploadPathsAsync fall back to the destination pane's
            // current remote path.
            await dst.UploadPathsAsync(items.Select(x => x.FullPath), dropDir?.FullPath);
            return;
        }
        if (src.IsFtpMode && !dst.IsFtpMode && src.Ftp is not null)
        {
            string target = dropDir?.FullPath ?? dst.CurrentPath;
            // Downloads need an existing local folder, so an empty path or a missing folder stops
            // here with a message.
            if (target.Length == 0 || !Directory.Exists(target))
            {
                StatusMessage?.Invoke("Per scaricare apri prima una cartella locale come destinazione.");
                return;
            }
            await src.DownloadEntriesAsync(items, target);
            return;
        }
        StatusMessage?.Invoke("Trasferimento FTP -> FTP non supportato: scarica e poi ricarica.");
    }

    /// <summary>Trascina/incolla da Esplora risorse verso il pannello attivo.</summary>
    private async Task TransferExternalAsync(string[] paths, FileEntry? dropDir, bool move = false)
    {
        // In FTP mode Explorer paths are uploaded, and the move flag plays no part.
        if (IsFtpMode)
        {
            await UploadPathsAsync(paths, dropDir?.FullPath);
            return;
        }
        // locale: coda trasferimenti
        string target = dropDir?.FullPath ?? CurrentPath;
        FileOps.EnqueueAsync(paths, target, move);
    }

    // -------------------- Copia / Sposta in locale --------------------
    private static void CopyLocal(string from, string to)
    {
        // Trailing backslashes are trimmed so "C:\A\" and "C:\A" compare equal; copying a path
        // onto itself returns at once.
        string a = from.TrimEnd('\\'), b = to.TrimEnd('\\');
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return;
        if (Directory.Exists(from))
        {
            // Copying a folder into its own subtree is skipped, because it would recurse without
            // end. For example, from C:\A to C:\A\B matches "C:\A\" and returns, while the added
            // backslash keeps C:\AB from matching.
            if (b.StartsWith(a + "\\", StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(to);
            // Files are overwritten first, then each subfolder is copied by recursion, rebuilding
            // the whole tree under the target.
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, System.IO.Path.Combine(to, System.IO.Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from))
                CopyLocal(d, System.IO.Path.Combine(to, System.IO.Path.GetFileName(d)));
        }
        else File.Copy(from, to, true);
    }

    private void ReportSummary(string verb, RemoteTransfers.Summary r)
    {
        // Nothing is shown when no file succeeded or failed.
        if (r.Ok == 0 && r.Failed == 0) return;
        // With Ok=3 and Failed=0 this reads "Caricati: 3 file"; with Failed=1 it reads "Caricati:
        // 3 ok, 1 non riusciti (...)" with the error text.
        StatusMessage?.Invoke(r.Failed == 0 ? $"{verb}: {r.Ok} file"
            : $"{verb}: {r.Ok} ok, {r.Failed} non riusciti ({r.Error})");
    }

    /// <summary>Carica sul server file e cartelle del pc.</summary>
    public async Task UploadPathsAsync(IEnumerable<string> paths, string? remoteDir = null)
    {
        if (!IsFtpMode || Ftp is null) return;
        // Only paths that still exist as a file or folder are kept; the rest are dropped without
        // notice.
        var local = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (local.Count == 0) return;
        // A count of 1 gives "elemento", and any other count gives "elementi".
        StatusMessage?.Invoke($"Upload di {local.Count} element{(local.Count == 1 ? "o" : "i")} in coda...");
        try
        {
            var r = await RemoteTransfers.UploadAsync(Ftp, local, remoteDir ?? CurrentPath);
            ReportSummary("Caricati", r);
        }
        catch (Exception ex) { StatusMessage?.Invoke("Upload non riuscito: " + TransferManager.Describe(ex)); }
        // The refresh runs whether the upload succeeded or threw, since the catch handles the
        // exception.
        await RefreshAsync();
    }

    /// <summary>Scarica elementi dal server in una cartella locale.</summary>
    public async Task DownloadEntriesAsync(List<FileEntry> entries, string localDir)
    {
        if (!IsFtpMode || Ftp is null || entries.Count == 0) return;
        // Creating the folder also checks the path, and a failure stops the method before any
        // download starts.
        try { Directory.CreateDirectory(localDir); }
        catch (Exception ex) { StatusMessage?.Invoke("Cartella di destinazione non valida: " + ex.Message); return; }
        StatusMessage?.Invoke($"Download di {entries.Count} element{(entries.Count == 1 ? "o" : "i")} in coda...");
        try
        {
            var r = await RemoteTransfers.DownloadAsync(Ftp, entries, localDir);
            ReportSummary("Scaricati", r);
        }
        catch (Exception ex) { StatusMessage?.Invoke("Download non riuscito: " + TransferManager.Describe(ex)); }
        // refresh the peer pane if it is showing the destination folder
        var p = Peer;
        // Only the peer is refreshed, and only when it is local and showing localDir, compared
        // case-insensitively and without trailing backslashes.
        if (p is not null && !p.IsFtpMode && string.Equals(p.CurrentPath.TrimEnd('\\'),
            localDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            await p.RefreshAsync();
    }

    private string? ChooseLocalDestination()
    {
        var p = Peer;
        // The peer's folder is used when the peer is visible, local and points to an existing
        // folder; otherwise the user picks one, and cancelling returns null.
        if (p is not null && p.IsVisible && !p.IsFtpMode && p.CurrentPath.Length > 0 && Directory.Exists(p.CurrentPath))
            return p.CurrentPath;
        var dlg = new OpenFolderDialog { Title = LanguageManager.T("Scegli la cartella dove scaricare") };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>Sorgente condivisa delle miniature: al massimo 3 decodifiche alla volta.</summary>
    private static readonly SemaphoreSlim ThumbSemaphore = new(3);
    // Pennello frizzato per la barra dell'indicatore di spazio (verde/blu/rosso).
    private static readonly System.Windows.Media.Brush BarGreen = Frozen(0x3F, 0xB9, 0x50);
    private static readonly System.Windows.Media.Brush BarBlue = Frozen(0x3A, 0x86, 0xFF);
    private static readonly System.Windows.Media.Brush BarRed = Frozen(0xD6, 0x3A, 0x3A);
    // Pennello frizzato per il rosso del banner "pagina obsoleta".
    private static readonly System.Windows.Media.Brush StaleBrush = Frozen(0xE5, 0x48, 0x4D);
    // Pennello frizzato per la superficie del Mini Explorer FTP.
    private static readonly System.Windows.Media.Brush FtpBackground = Frozen(0x3B, 0x18, 0x1C);
    // Pennello frizzato per la superficie del Mini Explorer locale in sync.
    private static readonly System.Windows.Media.Brush SyncedBackground = Frozen(0x17, 0x26, 0x4A);
    // Sfondi chiari (tema bianco): niente rosso/blu scuri aloni sullo sfondo bianco.
    private static readonly System.Windows.Media.Brush FtpBackgroundLight = Frozen(0xFD, 0xEE, 0xF2);
    private static readonly System.Windows.Media.Brush SyncedBackgroundLight = Frozen(0xED, 0xF5, 0xFD);
    // Cache delle miniature segnaposto, per tipo.
    private static readonly Dictionary<string, ImageSource> placeholderCache = new();
    /// <summary>
    /// Alpha 0x88 makes this drop highlight partly transparent over the row beneath.
    /// </summary>
    private static readonly System.Windows.Media.Brush DropHiBrush =
        Freeze(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x88, 0x3A, 0x86, 0xFF)));

    // -------------------- Menu contestuale --------------------
    /// <summary>Vero per le intestazioni delle voci standard del menu contestuale.</summary>
    internal static bool IsBuiltInMenuHeader(string h) =>
        h == "Apri con programma esterno" || h.StartsWith("Apri con Nice") || h == "Apri con..."
        || h == "Stampa" || h.StartsWith("Stampa (") || h == "Rinomina" || h == "Copia" || h == "Taglia"
        || h == "Incolla" || h.StartsWith("Copia come percorso") || h.StartsWith("Propriet")
        || h == "Elimina" || h == "Aggiungi ai preferiti";
}
