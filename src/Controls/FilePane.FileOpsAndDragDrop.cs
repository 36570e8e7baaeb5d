/*
 * Handles file operations and drag-and-drop for the pane, both in a local folder and in FTP mode
 * (when IsFtpMode is set and Ftp is present). Create, rename and delete prompt or confirm first,
 * act on the disk or the FTP server, then await RefreshAsync. Create and rename then find the new
 * row again by comparing full paths without their trailing separators, ignoring case. Keyboard
 * shortcuts route to the same operations and to the clipboard helpers. Cut and busy notifications
 * are posted to the dispatcher before they touch Items. Dragging shares state across handlers:
 * dragStart, dragFromItem and pendingSingleSelect between mouse events, CurrentDrag only for the
 * span of DoDragDrop, and dropHi for the single highlighted row.
 */
using System.IO;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using NiceExplorer.Models;
using NiceExplorer.Services;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace NiceExplorer.Controls;

public partial class FilePane
{
    /// <summary>Apre il file con il dialogo di sistema "Scegli un'app" (il default di .exe e' la console).</summary>
    private static void OpenWithDialog(string path)
    {
        // Every exception is swallowed, so if both the dialog and the fallback fail, the user sees
        // no message at all.
        try
        {
            var info = new OpenAsInfo { pcszFile = path, pcszClass = null, oaifInFlags = 0x00000004 | 0x00000008 };
            // When no owner window is found, the dialog is given a zero handle and so opens
            // without an owner.
            var owner = Window.GetWindow(Application.Current.MainWindow);
            int hr = SHOpenWithDialog(owner is not null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero, ref info);
            // Zero means the dialog succeeded. The fallback runs only for a non-zero result other
            // than the single excluded code.
            if (hr != 0 && hr != unchecked((int)0x800704c7))   // non cancellato
            {
                // Fallback sicuro: verbo "openas" sul file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path, Verb = "openas", UseShellExecute = true,
                });
            }
        }
        catch { }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        // SelectedEntries is read here, at click time, and handed to the delete as a fixed list.
        var sel = SelectedEntries; // cliccare il pulsante non cambia la selezione: elimina cio' che e' selezionato
        if (sel.Count == 0) { StatusMessage?.Invoke("Seleziona prima i file da eliminare."); return; }
        // The task is discarded. DeleteSelectedAsync shows its own confirmation and error
        // messages.
        _ = DeleteSelectedAsync(sel);
    }

    /// <summary>Pulsante Nuovo: menu per Cartella o Testo vuoto nella cartella corrente.</summary>
    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        // Only local mode needs an open folder here; in FTP mode an empty CurrentPath still gets
        // the menu.
        if (!IsFtpMode && CurrentPath.Length == 0) { StatusMessage?.Invoke("Apri prima una cartella."); return; }
        var menu = new ContextMenu { PlacementTarget = BtnNew, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var mFolder = new MenuItem { Header = "Nuova cartella" };
        // The menu items start CreateNewAsync without awaiting it and leave folder null, so the
        // item is created in the current folder.
        mFolder.Click += (s, e2) => _ = CreateNewAsync(true);
        var mFile = new MenuItem { Header = "Nuovo file di testo" };
        mFile.Click += (s, e2) => _ = CreateNewAsync(false);
        menu.Items.Add(mFolder);
        menu.Items.Add(mFile);
        PopupMenu.Show(menu);
    }

    /// <summary>
    /// Asks for a name, rejects invalid or duplicate names, creates the item on FTP or on disk,
    /// refreshes, then selects and focuses the new row. The folder argument is used only in local
    /// mode; FTP always uses CurrentPath.
    /// </summary>
    private async Task CreateNewAsync(bool isFolder, string? folder = null)
    {
        // Per un file nuovo si puo' dare direttamente un'estensione (es. pagina.php): il prompt
        // evita che l'estensione proposta venga selezionata di default.
        string? name = DlgUi.Prompt(Window.GetWindow(this),
            isFolder ? "Nuova cartella" : "Nuovo file di testo",
            isFolder ? "Nome della nuova cartella:" : "Nome del nuovo file (qualsiasi estensione, es. pagina.php):",
            isFolder ? "Nuova cartella" : "Nuovo file.txt",
            selectNameOnly: !isFolder);
        // A null name means the prompt was cancelled; nothing is created and no message is shown.
        if (name is null) return;
        try
        {
            // Il nome per l'FTP e' "invalido" anche con '/' o '\', che andrebbero a crearle sottocartelle.
            if (name.IndexOfAny(IsFtpMode ? new[] { '/', '\\' } : Path.GetInvalidFileNameChars()) >= 0)
                throw new IOException("Il nome contiene caratteri non validi.");
            string target;
            if (IsFtpMode && Ftp is not null)
            {
                // Example: CurrentPath "/www/" and name "a.php" give "/www/a.php"; a CurrentPath
                // of "/" gives "/a.php".
                target = CurrentPath.TrimEnd('/') + "/" + name; // l'FTP usa '/' come separatore
                // On FTP, duplicates are checked against the Items already loaded, ignoring case,
                // so the check is only as current as the last refresh.
                if (Items.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Esiste gia' un elemento con questo nome.");
                if (isFolder)
                    await Ftp.EnsureDirectoryAsync(target);   // EnsureDirectory e' idempotente (come le cartelle locali)
                else
                {
                    // An FTP file is created by uploading an empty local temp file. The GUID in
                    // "N" format makes the temp name unique, and the finally block removes it even
                    // if the upload throws.
                    var tmp = Path.Combine(Path.GetTempPath(), "nice-new-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(tmp, "");
                    try { await Ftp.UploadAsync(tmp, target, CancellationToken.None); }
                    finally { try { File.Delete(tmp); } catch { } }
                }
            }
            else
            {
                // In local mode an explicit folder takes precedence over CurrentPath.
                target = Path.Combine(folder ?? CurrentPath, name);
                // Files and folders share one namespace, so both kinds are checked before
                // creating.
                if (File.Exists(target) || Directory.Exists(target))
                    throw new IOException("Esiste gia' un elemento con questo nome.");
                // Writing an empty byte array creates a zero-length file.
                if (isFolder) Directory.CreateDirectory(target);
                else File.WriteAllBytes(target, Array.Empty<byte>());
            }
            await RefreshAsync();
            // Trailing separators are trimmed on both sides, so "C:\x\" matches "C:\x".
            var created = Items.FirstOrDefault(x =>
                string.Equals(x.FullPath.TrimEnd('\\', '/'), target.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            if (created is not null)
            {
                List.SelectedItem = created;
                // ScrollIntoView is needed because the refresh resets the scroll position.
                List.ScrollIntoView(created); // RefreshAsync azzera lo scroll
                FocusItem(created);
            }
        }
        catch (Exception ex)
        {
            // Errors from validation, the FTP calls or the disk all end up here. They are shown in
            // both the status bar and a modal box.
            StatusMessage?.Invoke("Impossibile creare: " + ex.Message);
            LocMessageBox.Show(Window.GetWindow(this), "Impossibile creare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The Ctrl shortcuts apply only when Ctrl is held without Alt or Shift. Every other key is
    /// handled only when no modifier is held.
    /// </summary>
    private void List_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C/X/V
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Shift)) == 0)
        {
            if (e.Key == Key.C || e.Key == Key.X)
            {
                // The parent row and FTP entries are excluded, because only local paths can be put
                // on the clipboard.
                var paths = SelectedEntries.Where(x => !x.IsParent && !x.IsFtp).Select(x => x.FullPath).ToList();
                // In FTP mode, or with nothing copyable, the key is left unhandled. The method
                // still returns, so Ctrl+C and Ctrl+X never reach the other branches.
                if (!IsFtpMode && paths.Count > 0)
                {
                    e.Handled = true;
                    if (e.Key == Key.X) ClipboardOps.CutFiles(paths);
                    else ClipboardOps.CopyFiles(paths);
                    StatusMessage?.Invoke(string.Format(
                        LanguageManager.T(e.Key == Key.X ? "Tagliati {0} elementi: vai nella cartella di destinazione e premi Ctrl+V." : "Copiati {0} elementi."), paths.Count));
                }
                return;
            }
            if (e.Key == Key.V)
            {
                // Ctrl+V is always marked handled. PasteHereAsync itself decides whether there is
                // anything to paste.
                e.Handled = true;
                _ = PasteHereAsync();
                return;
            }
        }
        // Modified keys other than Ctrl+C, X and V are not handled by this method.
        if (Keyboard.Modifiers != ModifierKeys.None) return;

        if (e.Key == Key.Enter)
        {
            // Enter apre la cartella o il file come fa il doppio clic
            if (List.SelectedItem is FileEntry fe)
            {
                e.Handled = true;
                // Enter with no FileEntry selected falls through and is not handled.
                OpenEntry(fe);
                return;
            }
        }
        // Escape is handled only while a cut is pending; otherwise it passes on to other handlers.
        if (e.Key == Key.Escape && ClipboardOps.HasCut)
        {
            ClipboardOps.ClearCut();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete)
        {
            var sel = SelectedEntries;
            // Delete with an empty selection is left unhandled.
            if (sel.Count > 0) { e.Handled = true; _ = DeleteSelectedAsync(sel); return; }
        }
        else if (e.Key == Key.F2)
        {
            e.Handled = true; _ = RenameSelectedAsync(); return;
        }
        else if (e.Key == Key.F5)
        {
            // The button handlers are reused with synthetic arguments, so keys and buttons behave
            // the same.
            e.Handled = true; BtnRefresh_Click(this, new RoutedEventArgs()); return;
        }
        else if (e.Key == Key.Back && e.OriginalSource is not TextBox)
        {
            // Backspace coming from a TextBox is skipped, so the key still deletes text while
            // editing instead of navigating back.
            e.Handled = true; BtnBack_Click(this, new RoutedEventArgs()); return;
        }
    }

    /// <summary>Evidenzia in grigio gli item presenti negli appunti "taglia".</summary>
    private void OnCutChanged(IReadOnlyCollection<string> paths)
    {
        // The set is built once, before dispatching. Trailing backslashes are trimmed on both
        // sides and the match ignores case.
        var set = new HashSet<string>(paths.Select(p => p.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // The loop over Items runs on the pane's dispatcher thread, whatever thread raised the
        // notification.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var fe in Items)
            {
                // Only rows whose paths are in the new set are notified.
                if (!fe.IsParent && set.Contains(fe.FullPath.TrimEnd('\\')))
                    fe.NotifyCut();
            }
        }));
    }

    /// <summary>Avanzamento di una copia/spostamento di file grande: avvisa solo la riga di quel file.</summary>
    private void OnBusyProgress(string path)
    {
        // Background priority queues progress ticks behind input and rendering.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            foreach (var fe in Items)
            {
                // Only the row's path is trimmed; the incoming path is compared as passed. The
                // loop stops at the first match.
                if (!fe.IsParent && fe.FullPath.TrimEnd('\\').Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    fe.NotifyProgress();
                    break;
                }
            }
        }));
    }

    /// <summary>Avvisa gli item interessati del cambio di stato "occupato" (copia/spostamento in corso, anche come cartella), cosi ridisegnano il ponte grigio.</summary>
    private void OnBusyChanged(IReadOnlyCollection<string> paths)
    {
        var list = paths.Select(p => p.TrimEnd('\\')).ToList();
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            foreach (var fe in Items)
            {
                if (fe.IsParent) continue;
                var fp = fe.FullPath.TrimEnd('\\');
                foreach (var p in list)
                {
                    // A row matches if it is the busy path itself or lies inside it. For example,
                    // "C:\a" matches "C:\a\b" but not "C:\ab", thanks to the appended backslash.
                    if (fp.Equals(p, StringComparison.OrdinalIgnoreCase) || fp.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        fe.NotifyBusy();
                        break;
                    }
                }
            }
            // Trasferimento DENTRO questa cartella: le dimensioni delle sottocartelle coinvolte (destinazione o sorgente spostata) non sono piu' valide: ricontrolla tutto.
            if (FolderSizes.Enabled && !IsFtpMode && CurrentPath.Length > 0)
            {
                bool any = false;
                foreach (var fe in Items)
                {
                    if (fe.IsDirectory && !fe.IsParent)
                    {
                        var fp = fe.FullPath.TrimEnd('\\');
                        if (list.Any(p => fp.Equals(p, StringComparison.OrdinalIgnoreCase) || fp.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)))
                        {
                            any = true;
                            // Se il trasferimento e' arrivato a destinazione mentre la figlia era occupata, il calcolo puo' essere partito troppo presto: ricalcola davvero.
                            if (!BusyPaths.IsBusy(fe.FullPath)) FolderSizes.Forget(fe.FullPath);
                        }
                    }
                }
                // The size pass is restarted once after the loop, not once per matching folder.
                if (any) StartFolderSizes(false);
            }
        }));
    }

    /// <summary>Incolla qui gli appunti: copia o spostamento (taglia) a seconda di come sono stati messi.</summary>
    public async Task PasteHereAsync()
    {
        if (IsFtpMode) // dagli appunti verso la cartella FTP corrente
        {
            // In FTP mode the clipboard paths are uploaded into the current FTP folder; null is
            // passed as the target.
            var paste = ClipboardOps.Read();
            if (paste.HasValue) await UploadPathsAsync(paste.Value.paths, null);
            return;
        }
        // In local mode, pasting needs an open folder and files on the clipboard; otherwise it
        // silently does nothing.
        if (CurrentPath.Length == 0 || !ClipboardOps.HasFiles()) return;
        StatusMessage?.Invoke(LanguageManager.T("Incollo in background: l'avanzamento e' nel popup dei trasferimenti."));
        await ClipboardOps.PasteIntoAsync(CurrentPath);
        // This message appears only once the awaited paste has returned.
        StatusMessage?.Invoke(LanguageManager.T("Incolla completato."));
    }

    // suggested: pre-compila il prompt; se manca l'estensione si riprende quella del file
    private static string SuggestedName(FileEntry fe, string? suggested)
    {
        // Examples: null or blank gives fe.Name. For a file "photo.jpg", "holiday" becomes
        // "holiday.jpg", while "holiday.png" is kept as typed. Folders keep the suggestion
        // unchanged.
        var s = (suggested ?? "").Trim();
        if (s.Length == 0) return fe.Name;
        if (fe.IsDirectory || Path.GetExtension(s).Length > 0) return s;
        return s + Path.GetExtension(fe.Name);
    }

    public async Task RenameSelectedAsync(string? suggested = null)
    {
        var sel = SelectedEntries;
        // Renaming needs exactly one selected item.
        if (sel.Count != 1) { StatusMessage?.Invoke("Per rinominare seleziona un solo elemento."); return; }
        var fe = sel[0];
        var input = DlgUi.Prompt(Window.GetWindow(this), "Rinomina", fe.IsDirectory ? "Nuovo nome della cartella:" : "Nuovo nome del file:", SuggestedName(fe, suggested), selectNameOnly: !fe.IsDirectory);
        // A cancelled prompt yields null, and RenameEntryAsync then returns without doing
        // anything.
        await RenameEntryAsync(fe, input);
    }

    private async Task RenameEntryAsync(FileEntry fe, string? input)
    {
        // The comparison is ordinal and case-sensitive, so a change of case alone still goes
        // ahead.
        if (input is null || input == fe.Name) return;
        try
        {
            if (input.IndexOfAny(IsFtpMode ? new[] { '/', '\\' } : Path.GetInvalidFileNameChars()) >= 0)
                throw new IOException("Il nome contiene caratteri non validi.");
            string target;
            if (IsFtpMode && Ftp is not null)
            {
                var dir = fe.FullPath.TrimEnd('/');
                // Example: "/www/sub/" is trimmed to "/www/sub", the last '/' is at index 4, and
                // the target becomes "/www/" plus the input.
                target = dir[..(dir.LastIndexOf('/') + 1)] + input;
                await Ftp.RenameAsync(fe.FullPath, target);
            }
            else
            {
                // The trailing backslash is trimmed first so that a folder's parent is its real
                // parent folder.
                var parent = Path.GetDirectoryName(fe.FullPath.TrimEnd('\\'))!;
                target = Path.Combine(parent, input);
                // When the target equals the source ignoring case, the existence check is skipped,
                // because File.Exists would find the item itself and block a case-only rename.
                if (!string.Equals(target, fe.FullPath, StringComparison.OrdinalIgnoreCase)
                    && (File.Exists(target) || Directory.Exists(target)))
                    throw new IOException("Esiste gia' un elemento con questo nome.");
                if (fe.IsDirectory) Directory.Move(fe.FullPath, target);
                else File.Move(fe.FullPath, target);
            }
            // The row's position is captured before the refresh resets the scroll. It is null when
            // no position is known.
            var rowY = ItemCenterY(fe);   // RefreshAsync azzera lo scroll: si torna sulla riga
            await RefreshAsync();
            var renamed = Items.FirstOrDefault(x =>
                string.Equals(x.FullPath.TrimEnd('\\', '/'), target.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            if (renamed is not null)
            {
                List.SelectedItem = renamed;
                // Any running scroll animation is stopped so it cannot move the list after the row
                // is placed.
                scrollTimer?.Stop();   // altre animazioni in corso si sovrappongono
                if (rowY is { } y) PlaceItem(renamed, y);
                else List.ScrollIntoView(renamed);
            }
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke("Impossibile rinominare: " + ex.Message);
            LocMessageBox.Show(Window.GetWindow(this), "Impossibile rinominare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Raised before a local delete with the paths of the files only, not folders, so subscribers
    /// can release them.
    /// </summary>
    public event Action<List<string>>? FilesReleasing;

    private async Task DeleteSelectedAsync(List<FileEntry> sel, bool recycle = false)
    {
        // Any answer other than Yes cancels the whole delete.
        if (LocMessageBox.Show($"Eliminare {sel.Count} elemento/i?", "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // I player aperti tengono in uso i file: senza sbloccarli l'eliminazione resta a meta' (impossibile svuotare la cartella).
        if (!IsFtpMode)
        {
            FilesReleasing?.Invoke(sel.Where(x => !x.IsDirectory).Select(x => x.FullPath).ToList());
            // The 150 ms pause gives subscribers time to release the files before deletion starts.
            await Task.Delay(150);
        }
        // Each failure is recorded and the loop goes on with the remaining entries.
        var errors = new List<string>();
        foreach (var fe in sel)
        {
            try
            {
                // On FTP each item is deleted remotely. Locally, the recycle flag affects only
                // folders; files go through File.Delete, retried by FileLock.Retry with the
                // arguments 8 and 400.
                if (IsFtpMode && Ftp is not null)
                {
                    StatusMessage?.Invoke("Elimino " + fe.Name + "...");
                    if (fe.IsDirectory) await Ftp.DeleteDirectoryAsync(fe.FullPath);
                    else await Ftp.DeleteFileAsync(fe.FullPath);
                }
                else if (fe.IsDirectory && recycle)
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(fe.FullPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else if (fe.IsDirectory) Directory.Delete(fe.FullPath, true);
                else { var p = fe.FullPath; await Task.Run(() => FileLock.Retry(p, () => File.Delete(p), 8, 400)); }
            }
            catch (Exception ex) { errors.Add(fe.Name + ": " + ex.Message); StatusMessage?.Invoke("Errore eliminando " + fe.Name + ": " + ex.Message); }
        }
        // The refresh runs even after errors. The message box lists at most the first 8 failures.
        await RefreshAsync();
        if (errors.Count > 0)
            LocMessageBox.Show(Window.GetWindow(this), "Non sono riuscito a eliminare:\n\n" + string.Join("\n", errors.Take(8)), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // Clic su un elemento gia' selezionato in una selezione multipla -> la selezione resta per poterla tirare in blocco;
    // la selezione singola si stabilisce solo al rilascio (se nel frattempo non è iniziato il
    // drag), così da poter trascinare più elementi prima di mollare.
    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A drag can start only if the press landed on a row; a press on empty space never starts
        // one.
        dragStart = e.GetPosition(null);
        dragFromItem = e.OriginalSource is DependencyObject d &&
                       ItemsControl.ContainerFromElement(List, d) is ListViewItem;

        pendingSingleSelect = null;
        InlineRenameMouseDown(e);
        // With Ctrl or Shift held, or fewer than two items selected, the ListView's own selection
        // handling applies.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0 || List.SelectedItems.Count < 2)
            return;
        // Clicking a single time on an already selected item in a multi-selection defers the
        // selection change. Marking the event handled stops the ListView from collapsing the
        // selection, so the whole group can be dragged.
        if (e.OriginalSource is DependencyObject obj && ItemsControl.ContainerFromElement(List, obj) is ListViewItem item
            && item.IsSelected && e.ClickCount == 1)
        {
            pendingSingleSelect = item;
            List.Focus();
            Activated?.Invoke(this);
            e.Handled = true;
        }
    }

    private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        InlineRenameMouseUp(e);
        // The pending item is cleared before use, so only one release can act on it.
        var item = pendingSingleSelect;
        pendingSingleSelect = null;
        if (item is null) return;
        // Senza trascinamento: resta selezionato solo l'elemento cliccato
        List.SelectedItems.Clear();
        item.IsSelected = true;
    }

    private void List_MouseMove(object sender, MouseEventArgs e)
    {
        // Dragging requires the left button held and a press that began on a row.
        if (e.LeftButton != MouseButtonState.Pressed || !dragFromItem) return;
        var p = e.GetPosition(null);
        // Movement below the system minimum on both axes is not treated as a drag yet.
        if (Math.Abs(p.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        pendingSingleSelect = null;
        var entries = SelectedEntries;
        if (entries.Count == 0) return;
        // CurrentDrag lets the drop side identify the source pane and the entries without decoding
        // the data object.
        CurrentDrag = new FilePaneDragPayload { Source = this, Entries = entries };

        // The private format marks a drag from a pane. FileDrop paths are added only in local
        // mode, so external applications receive real paths.
        var data = new DataObject(DragFormat, "nice-explorer");
        if (!IsFtpMode)
        {
            var paths = entries.Select(s => s.FullPath).ToArray();
            data.SetData(DataFormats.FileDrop, paths);
        }
        // DoDragDrop blocks until the drop ends, and the finally block clears CurrentDrag even if
        // the drop throws.
        try { DragDrop.DoDragDrop(List, data, DragDropEffects.Move | DragDropEffects.Copy); }
        finally { CurrentDrag = null; }
        SetDropHighlight(null);
    }

    /// <summary>
    /// Returns the folder row under the pointer. The parent row, files and empty space all give
    /// null, which means the current folder.
    /// </summary>
    private FileEntry? DropFolderAt(DragEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        if (d is not null && ItemsControl.ContainerFromElement(List, d) is ListViewItem item
            && item.DataContext is FileEntry fe && fe.IsDirectory && !fe.IsParent)
            return fe;
        return null;
    }

    /// <summary>
    /// Ctrl gives Copy and wins over Shift, which gives Move. With no key held, dragging a pane's
    /// own items onto a folder in the same local pane gives Move; every other case gives Copy.
    /// </summary>
    private DragDropEffects DropEffect(DragEventArgs e)
    {
        bool isFiles = e.Data.GetDataPresent(DataFormats.FileDrop);
        bool isItem = e.Data.GetDataPresent(DragFormat);
        if (!isFiles && !isItem) return DragDropEffects.None;
        bool ctrl = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
        bool shift = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
        if (ctrl) return DragDropEffects.Copy;
        if (shift) return DragDropEffects.Move;
        if (isItem)
        {
            // Affidabile: il marchio CurrentDrag non dipende da Effect/EffectsAllow nell'evento.
            var cd = CurrentDrag;
            if (cd is not null && ReferenceEquals(cd.Source, this) && !IsFtpMode && DropFolderAt(e) is not null)
                return DragDropEffects.Move; // dentro la stessa cartella: niente copia su se' stessa
        }
        return DragDropEffects.Copy;
    }

    /// <summary>
    /// A frozen brush is read-only and can be shared across threads.
    /// </summary>
    private static Brush Freeze(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// Keeps at most one highlighted row. ClearValue restores the background from the style rather
    /// than setting a fixed color.
    /// </summary>
    private void SetDropHighlight(ListViewItem? item)
    {
        if (ReferenceEquals(item, dropHi)) return;
        dropHi?.ClearValue(Control.BackgroundProperty);
        dropHi = item;
        if (item is not null) item.Background = DropHiBrush;
    }

    private void UpdateDropHighlight(DragEventArgs e)
    {
        ListViewItem? over = null;
        // Solo le cartelle bersaglio del drop, non quelle trascinate
        if (e.Effects != DragDropEffects.None && DropFolderAt(e) is { } entry
            && e.OriginalSource is DependencyObject d
            && ItemsControl.ContainerFromElement(List, d) is ListViewItem item
            && !(e.Data.GetDataPresent(DragFormat) && CurrentDrag is { } cd2 && cd2.Entries.Contains(entry)))
            over = item;
        SetDropHighlight(over);
    }

    private void List_DragEnter(object sender, DragEventArgs e)
    {
        e.Effects = DropEffect(e);
        UpdateDropHighlight(e);
        e.Handled = true;
    }

    private void List_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DropEffect(e);
        UpdateDropHighlight(e);
        e.Handled = true;
    }

    private void List_DragLeave(object sender, DragEventArgs e) => SetDropHighlight(null);

    /// <summary>
    /// Being async void, this method catches transfer errors itself and reports them to the status
    /// bar.
    /// </summary>
    private async void List_Drop(object sender, DragEventArgs e)
    {
        try
        {
            SetDropHighlight(null);
            // A null target means the drop goes into the current folder.
            var target = DropFolderAt(e);
            // Move or copy is decided again from the key state at the moment of the drop.
            bool move = DropEffect(e) == DragDropEffects.Move;

            if (e.Data.GetDataPresent(DragFormat) && CurrentDrag is { } cd)
            {
                // Dropping onto one of the dragged folders is treated as dropping into the current
                // folder.
                if (target is not null && cd.Entries.Contains(target))
                    target = null;
                if (ReferenceEquals(cd.Source, this))
                {
                    // Nella stessa lista serve una cartella bersaglio (e niente FTP)
                    if (target is null || IsFtpMode) return;
                }
                // Cross-pane drags also cover FTP panes on either side.
                await TransferAsync(cd.Source, this, cd.Entries, target, move);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // External drops carry only file-system paths.
                var dropped = (string[])e.Data.GetData(DataFormats.FileDrop)!;
                await TransferExternalAsync(dropped, target, move);
            }
        }
        catch (Exception ex) { StatusMessage?.Invoke("Errore durante il trasferimento: " + ex.Message); }
        // The early returns above skip this refresh.
        await RefreshAsync();
    }
}
