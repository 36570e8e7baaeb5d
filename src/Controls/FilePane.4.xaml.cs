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
        MenuItem(cm, "Apri", () => changed(fe.FullPath));
        cm.Items.Add(new Separator());
        if (!isServerRoot) MenuItem(cm, "Rinomina", () => StartRename(fe));
        MenuItem(cm, "Copia", () => OperationsMenu.Copy(new[] { fe }));
        if (!isServerRoot) MenuItem(cm, "Taglia", () => OperationsMenu.Cut(new[] { fe }));
        MenuItem(cm, "Copia come percorso", () => OperationsMenu.CopyPath(fe));
        if (!isServerRoot) MenuItem(cm, "Comprimi in ZIP...", () => NewInFolder(changed, parent, fe.Name));
        // Paste is offered only while the clipboard holds files.
        if (ClipboardOps.HasFiles()) MenuItem(cm, "Incolla", () => PasteInFolder(fe, changed, () => Refresh()));
        MenuItem(cm, "Nuova cartella", () => NewFolderIn(changed, fe));
        if (!isServerRoot)
        {
            cm.Items.Add(new Separator());
            MenuItem(cm, "Elimina", () => OperationsMenu.DeleteRecycleAsync(new[] { fe }, () => Refresh()));
            MenuItem(cm, "Aggiungi ai preferiti", () => FavoritesStore.Add(fe));
        }
        return cm;
    }
}
