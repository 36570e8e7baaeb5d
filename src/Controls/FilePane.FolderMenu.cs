using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NiceExplorer.Models;
using NiceExplorer.Services;
using WpfUser = System.Windows.Controls.UserControl;
using WpfMessageBox = System.Windows.MessageBox;
using WpfButton = System.Windows.Controls.Button;
using WpfPoint = System.Windows.Point;

namespace NiceExplorer.Controls;

/// <summary>Pannello file singolo (per il dual-pane): cartella corrente + lista.</summary>
public partial class FilePane : WpfUser
{
    /// <summary>Context menu per una cartella del pannello; null in modalità FTP o con percorso vuoto.</summary>
    public ContextMenu? BuildFolderMenu(string folder, Action<string> changed)
    {
        if (IsFtpMode || folder.Length == 0) return null;
        // Drive roots end in a backslash ("C:\"); trimming it lets the root comparison below and
        // GetFileName work on "C:" rather than returning an empty name.
        var trimmed = folder.TrimEnd('\\');
        // For a drive root GetFileName yields an empty string, so the untrimmed path becomes the
        // display name.
        var fe = new FileEntry { Name = Path.GetFileName(trimmed).Length > 0 ? Path.GetFileName(trimmed) : folder, FullPath = folder, IsDirectory = true };
        // True for a drive root ("C:\" trimmed to "C:" equals its root) or a network server root;
        // these get no rename, cut, compress, delete or favourites.
        var isServerRoot = string.Equals((Path.GetPathRoot(folder) ?? "").TrimEnd('\\'), trimmed, StringComparison.OrdinalIgnoreCase)
                           || NetworkBrowser.IsServerRoot(folder);
        // Empty when there is no parent, as for a root.
        var parent = LocalFileSystem.GetParent(folder) ?? "";
        var cm = new ContextMenu();
        MenuItem(cm, "Apri", () => NavigateLocal(fe.FullPath));
        cm.Items.Add(new Separator());
        if (!isServerRoot) MenuItem(cm, "Rinomina", () => StartRename(fe));
        MenuItem(cm, "Copia", () => ClipboardOps.CopyFiles(new() { fe.FullPath }));
        if (!isServerRoot) MenuItem(cm, "Taglia", () => ClipboardOps.CutFiles(new() { fe.FullPath }));
        MenuItem(cm, "Copia come percorso", () => ClipboardOps.CopyAsPath(new() { fe.FullPath }));
        if (!isServerRoot) MenuItem(cm, "Comprimi in ZIP...", () => ZipRequested?.Invoke(this, new() { fe.FullPath }));
        // Paste is offered only while the clipboard holds files; FileOps.Changed then refreshes
        // the panes and the tree showing the folder.
        if (ClipboardOps.HasFiles()) MenuItem(cm, "Incolla", () => _ = ClipboardOps.PasteIntoAsync(fe.FullPath));
        MenuItem(cm, "Nuova cartella", async () => { await CreateNewAsync(true, fe.FullPath); changed(fe.FullPath); });
        if (!isServerRoot)
        {
            cm.Items.Add(new Separator());
            MenuItem(cm, "Elimina", async () => { await DeleteSelectedAsync(new() { fe }, recycle: true); changed(parent); });
            MenuItem(cm, "Aggiungi ai preferiti", () => RequestFavorite(fe));
        }
        return cm;
    }

    private static void MenuItem(ContextMenu cm, string header, Action click)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header };
        item.Click += (_, _) => click();
        cm.Items.Add(item);
    }

    /// <summary>Rinomina una cartella che puo' non essere nell'elenco (menu dell'albero).</summary>
    private void StartRename(FileEntry fe) =>
        _ = RenameEntryAsync(fe, DlgUi.Prompt(Window.GetWindow(this), "Rinomina", "Nuovo nome della cartella:", fe.Name));

    /// <summary>Chiede alla finestra di aggiungere la cartella ai preferiti (locale o FTP).</summary>
    private void RequestFavorite(FileEntry fe) => AddFavoriteRequested?.Invoke(IsFtpMode
        ? new FavoriteEntry { Name = fe.Name, IsFtp = true, Host = Ftp?.Host ?? "", RemotePath = fe.FullPath }
        : new FavoriteEntry { Name = fe.Name, IsFtp = false, Path = fe.FullPath });
}
