/*
 * Implements part of a file-list pane: Explorer-style slow-click inline rename, the pane's state
 * fields and events, list replacement, background folder sizes with size bars, and the drive-tile
 * view shown when no path is set. Inline rename is armed on mouse-down over the name text of the
 * single selected item and confirmed on mouse-up over that same text. It opens after renameTimer
 * elapses, but only if that item is still the sole selection, and any selection change cancels it.
 * Folder sizes are first filled from the FolderSizes cache, then computed in the background at
 * most three at a time, each result passed back to the dispatcher and dropped if a newer
 * StartFolderSizes call has cancelled the run. ReplaceItems is the common path that sorts, puts
 * the parent entry first, rebinds the list and switches between the list and the drive view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    public partial class FilePane : UserControl
    {
        // ---- inline rinomina alla Explorer: click su un item gia' selezionato ----
        private FileEntry? renameCandidate;
        /// <summary>
        /// The exact TextBlock pressed at mouse-down; mouse-up must land on this same element, so a
        /// drag or scroll that ends elsewhere cancels the pending rename.
        /// </summary>
        private TextBlock? renameCandidateText;
        /// <summary>
        /// Non-null while an inline rename box is on screen; BeginInlineRename refuses to open a
        /// second one, and EndInlineRename clears it.
        /// </summary>
        private TextBox? inlineBox;
        private FileEntry? inlineEntry;
        /// <summary>
        /// Set before the box is removed, so the LostKeyboardFocus caused by removal and
        /// List.Focus() finds the rename already finished and does not commit a second time.
        /// </summary>
        private bool inlineDone;

        private void InitInlineRename()
        {
            // When the slow-click delay expires, the candidate is consumed and renaming starts
            // only if it is still the one and only selected item; a selection change in between
            // leaves nothing to do.
            renameTimer.Tick += (_, _) =>
            {
                renameTimer.Stop();
                var c = renameCandidate;
                renameCandidate = null;
                if (c != null && List.SelectedItems.Count == 1
                    && ReferenceEquals(List.SelectedItem, c))
                    BeginInlineRename(c);
            };
            // Any selection change drops a pending rename, so the timer cannot open an editor on
            // an item the user has moved away from.
            List.SelectionChanged += (_, _) => CancelInlineRename();
        }

        /// <summary>
        /// Stops only the pending slow-click rename; an inline box that is already open is closed
        /// by EndInlineRename, not here.
        /// </summary>
        internal void CancelInlineRename()
        {
            renameTimer.Stop();
            renameCandidate = null;
        }

        /// <summary>Arma il rename inline se il mouse-down e' cominciato sul nome di un
        /// item gia' selezionato con solo il focus sulla lista (clic lento). La
        /// conferma avviene al mouse-up, in modo che uno scroll o il drag non scattino.</summary>
        private void InlineRenameMouseDown(MouseButtonEventArgs e)
        {
            // Every press first clears an earlier candidate, so only the latest mouse-down can arm
            // a rename.
            CancelInlineRename();
            // Only a plain single click in Details view, with the list already holding keyboard
            // focus, qualifies; for example, a Ctrl+click or the second press of a double-click
            // (ClickCount 2) returns here.
            if (viewMode != PaneViewMode.Details || e.ClickCount != 1
                || Keyboard.Modifiers != ModifierKeys.None || !List.IsKeyboardFocusWithin)
                return;
            // The press must land on a TextBlock directly inside a StackPanel, the same shape
            // FindNameText searches for, so clicks on other parts of the row do not arm.
            if (e.OriginalSource is not (TextBlock tb and { Parent: StackPanel }))
                return;
            if (ItemsControl.ContainerFromElement(List, tb) is not ListViewItem item)
                return;
            // The item must already be selected before this press and be the only selection.
            if (!item.IsSelected || List.SelectedItems.Count != 1)
                return;
            // The parent entry is never renamable, and the text must equal the entry name, so a
            // TextBlock that is not the name cell is ignored.
            if (item.DataContext is not FileEntry fe || fe.IsParent || tb.Text != fe.Name)
                return;
            renameCandidate = fe;
            renameCandidateText = tb;
        }

        /// <summary>
        /// Confirms the armed candidate: releasing over a different element cancels it; otherwise
        /// the delay timer restarts from this moment.
        /// </summary>
        private void InlineRenameMouseUp(MouseButtonEventArgs e)
        {
            if (renameCandidate == null)
                return;
            if (!ReferenceEquals(e.OriginalSource, renameCandidateText))
            {
                CancelInlineRename();
                return;
            }
            // Stop followed by Start restarts the interval, so the 550 ms wait counts from the
            // mouse-up rather than from any earlier start.
            renameTimer.Stop();
            renameTimer.Start();
        }

        /// <summary>True se d e' la casella inline o si trova al suo interno.</summary>
        private bool IsInsideInlineBox(DependencyObject? d)
        {
            // Walks up from d toward the root, testing each ancestor against the inline box.
            while (d != null)
            {
                if (ReferenceEquals(d, inlineBox))
                    return true;
                // Visual parents are followed for visual elements and logical parents otherwise,
                // because VisualTreeHelper.GetParent accepts only Visual and Visual3D, while
                // content elements have only a logical parent.
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Overlays an editing TextBox on the item's name cell; if the row container or its name
        /// text cannot be found, it falls back to RenameSelectedAsync(null).
        /// </summary>
        private void BeginInlineRename(FileEntry fe)
        {
            if (inlineBox != null)
                return;
            if (List.ItemContainerGenerator.ContainerFromItem(fe) is not ListViewItem li)
            { RenameSelectedAsync(null); return; }
            var tb = FindNameText(li, fe.Name);
            if (tb == null)
            { RenameSelectedAsync(null); return; }
            // Position of the name text relative to ListHost, which holds the box as an overlay
            // child; the -3 and -2 margins shift the box so its border surrounds the text.
            var pos = tb.TransformToAncestor(ListHost).Transform(new Point(0, 0));
            // Width is the text width plus 40, at least 140, capped at the room right of the text
            // minus 20 but never below 140; for example, text 200 wide at X 500 in a host 900 wide
            // gives min(240, 380) = 240.
            var box = new TextBox
            {
                Text = fe.Name,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(pos.X - 3, pos.Y - 2, 0, 0),
                MinWidth = 140,
                Width = Math.Min(Math.Max(tb.ActualWidth + 40, 140),
                                 Math.Max(140, ListHost.ActualWidth - pos.X - 20)),
                Padding = new Thickness(2, 1, 2, 1),
                BorderBrush = (Brush)FindResource("AccentBrush"),
                BorderThickness = new Thickness(1),
                Background = (Brush)FindResource("Bg1"),
                Foreground = (Brush)FindResource("TextBrush"),
                CaretBrush = (Brush)FindResource("TextBrush"),
                FontSize = tb.FontSize,
                FontFamily = tb.FontFamily
            };
            // State is recorded before the handlers are attached, so EndInlineRename sees this
            // entry and a cleared done flag.
            inlineBox = box;
            inlineEntry = fe;
            inlineDone = false;
            // PreviewKeyDown catches Escape and Enter before the TextBox itself handles them, and
            // marking them handled stops further routing.
            box.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; EndInlineRename(false); }
                else if (e.Key == Key.Enter) { e.Handled = true; EndInlineRename(true); }
            };
            // Clicking elsewhere or moving focus away commits the typed name, like Enter.
            box.LostKeyboardFocus += (_, _) => EndInlineRename(true);
            ListHost.Children.Add(box);
            // Focus and selection wait for Loaded, because the box cannot take keyboard focus
            // before it is in the visual tree.
            box.Loaded += (_, _) =>
            {
                box.Focus();
                Keyboard.Focus(box);
                // For files, only the part before the extension is selected: for "report.txt" dot
                // is 6, so "report" is selected; folders, names without a dot and names like
                // ".gitignore" (dot 0) get the whole name selected.
                int dot = fe.IsDirectory ? -1 : fe.Name.LastIndexOf('.');
                box.Select(0, dot > 0 ? dot : fe.Name.Length);
            };
        }

        /// <summary>
        /// Depth-first search of the visual tree under root; it returns the first TextBlock inside
        /// a StackPanel whose text equals name, or null.
        /// </summary>
        private static TextBlock? FindNameText(DependencyObject root, string name)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                // il TextBlock del nome e' quello dentro uno StackPanel col testo uguale
                if (c is TextBlock tb && tb.Parent is StackPanel && tb.Text == name)
                    return tb;
                var found = FindNameText(c, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void EndInlineRename(bool commit)
        {
            // A null box or a set done flag means the rename was already closed, so repeated calls
            // do nothing.
            var box = inlineBox;
            if (box == null || inlineDone)
                return;
            inlineDone = true;
            inlineBox = null;
            // The name is trimmed; an empty result, or closing with Escape, just removes the box
            // without renaming.
            string newName = box.Text.Trim();
            var fe = inlineEntry;
            // Removing the box and refocusing the list make the box lose keyboard focus, which
            // re-enters this method; the flags set above make that call return at once.
            ListHost.Children.Remove(box);
            List.Focus();               // la tastiera non deve restare nella casella
            if (commit && fe != null && newName.Length > 0)
                RenameEntryAsync(fe, newName);
        }

        // ---- modalita' FTP ----
        public bool IsFtpMode { get; private set; }
        public IRemoteSession? Ftp { get; private set; }
        public FilePane? Peer { get; set; }     // altro pannello, per il copia/incolla
        /// <summary>
        /// In FTP mode the title is the host followed by the remote path; locally an empty path
        /// shows the computer-root label, otherwise the path itself.
        /// </summary>
        public string PaneTitle => IsFtpMode ? $"FTP: {Ftp?.Host}{CurrentPath}"
            : (CurrentPath.Length == 0) ? "Risorse del computer" : CurrentPath;

        /// <summary>
        /// An empty string means the computer root (drive tiles) rather than a folder; several
        /// checks below test CurrentPath.Length == 0 for that.
        /// </summary>
        public string CurrentPath { get; private set; } = "";
        public ObservableCollection<FileEntry> Items { get; } = new();

        // eventi verso la finestra principale
        public event Action<FilePane, FileEntry?>? SelectionForPreview;
        public event Action<FilePane, FileEntry>? ImageActivated;
        public event Action<FilePane, FileEntry>? AudioActivated;
        public event Action<List<string>>? AudioEnqueueRequested;
        public event Action<FilePane>? PathOrTitleChanged;
        public event Action<string, List<string>>? FolderListed;
        public event Action<FavoriteEntry>? AddFavoriteRequested;
        public event Action<string>? StatusMessage;
        public event Action<FilePane>? Activated;
        public event Action<FilePane>? BatchRenameRequested;

        private readonly List<string> backStack = new();
        private readonly List<string> forwardStack = new();
        /// <summary>
        /// Time of the last size-triggered resort, used to throttle resorts to once per second
        /// while folder sizes arrive.
        /// </summary>
        private DateTime lastSizeResort = DateTime.MinValue;
        private readonly Dictionary<string, long> selFolderSizes =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> selFolderPending = new(StringComparer.OrdinalIgnoreCase);
        private string? lastCountStatus;

        // ---- scroll ricordato per cartella + scroll-spy sidebar ----
        private readonly Dictionary<string, (double off, bool cs)> scrollMemory =
            new(StringComparer.OrdinalIgnoreCase);
        private bool pendingScrollRestore;
        private string? cameFrom;
        private DispatcherTimer? scrollTimer;
        private bool scrollHooked;
        private string? revealFile;
        private string watchPath = "";          // cartella sotto l'occhio del drive watcher
        private DispatcherTimer? watchTimer;
        private ulong? watchSig;
        private bool watchBusy;
        private bool watchStale;
        private int watchSkip;
        private const int WatchBigFolder = 3000;
        private bool searchSub = true;

        // ---- barra di ricerca (Cerca con Nome file / Cerca con testo contenuto) ----
        private Popup? searchPopup;
        private bool searchContent;
        private bool syncedLocal;               // navigato in coda a uno scroll esterno

        // ---- vista dettaglio ----
        private PaneViewMode viewMode = PaneViewMode.Details;
        private int iconScale = 1;   // livello zoom grandi icone: 1=64, 2=128, 3=256
        private Border? selectedTile;
        /// <summary>
        /// Slow-click rename delay: the editor opens 550 ms after the mouse-up unless a selection
        /// change cancels it in that window.
        /// </summary>
        private readonly DispatcherTimer renameTimer = new() { Interval = TimeSpan.FromMilliseconds(550) };

        // ordinamento click cliccando sulle intestazioni di colonna; il criterio
        // e il verso sono della scheda e ricordati tra una cartella e l'altra
        private static SortKey? savedKey;
        private static bool savedRev;
        private static bool savedLoaded;
        /// <summary>
        /// Each new pane starts from the criterion and direction exposed by SavedSortKey and
        /// SavedSortReversed, which are backed by static fields shared by all panes.
        /// </summary>
        private SortKey sortKey = SavedSortKey;
        private bool sortReversed = SavedSortReversed;
        /// <summary>
        /// Maps each clickable column header to the criterion it sorts by.
        /// </summary>
        private readonly Dictionary<GridViewColumn, SortKey> sortColumns = new();

        /// <summary>
        /// Shell comparison that orders runs of digits by numeric value, for example "file2" before
        /// "file10".
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHOpenWithDialog(nint hwndParent, ref OpenAsInfo oi);

        private string typeBuffer = "";
        private DateTime typeLast = DateTime.MinValue;
        /// <summary>
        /// Each kind of background job has its own token source; starting a new job cancels the
        /// previous one of that kind, as StartFolderSizes does with sizeCts.
        /// </summary>
        private CancellationTokenSource? navCts;
        private CancellationTokenSource? thumbCts;
        private CancellationTokenSource? sizeCts;
        /// <summary>
        /// Total bytes of the drive holding CurrentPath, the denominator for the size bars; 0 turns
        /// the bars off.
        /// </summary>
        private long sizeDriveTotal;
        private CancellationTokenSource? progCts;

        // ---- tasto sinistro: rettangolo di selezione e click di deseleziona ----
        private bool marqueeActive, marqueeShown;
        private Point marqueeStart;
        private ListViewItem? pendingSingleSelect;          // giu' da una selezione multipla
        private HashSet<object> marqueeBase = new();        // selezione di partenza
        // ---- drag and drop della stessa lista come sorgente ----
        private Point dragStart;
        private bool dragFromItem;
        private ListViewItem? dropHi;
        public const string DragFormat = "NiceExplorer.FilePaneDrag";
        /// <summary>
        /// Static, so a pane receiving a drop can read what another pane in the same process is
        /// dragging.
        /// </summary>
        public static FilePaneDragPayload? CurrentDrag;     // solo in-process

        /// <summary>
        /// InitializeComponent must run first, because it creates the named elements that the init
        /// methods and handlers below use; ItemsSource is bound before ShowDrives fills Items.
        /// </summary>
        public FilePane()
        {
            InitializeComponent();
            InitFolderWatch();
            InitInlineRename();
            List.ItemsSource = Items;
            // These are static events, so their sources keep a reference to this pane for as long
            // as the subscriptions last.
            ClipboardOps.CutChanged += OnCutChanged;
            BusyPaths.Changed += OnBusyChanged;
            BusyPaths.ProgressChanged += OnBusyProgress;
            // intestazioni: click/restringi/gestisci colonne
            List.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Header_Click));
            List.PreviewTextInput += List_PreviewTextInput;
            ApplyViewMode();
            ShowDrives();
            // Either keyboard focus in the list or any mouse press makes this pane the active one.
            List.GotFocus += (_, _) => Activated?.Invoke(this);
            PreviewMouseDown += (_, _) => Activated?.Invoke(this);
        }

        public void ClearSelection() => List.UnselectAll();

        /// <summary>
        /// Any parent entries in the input are dropped, the rest are sorted with CompareEntries
        /// unless sort is false, and a fresh parent entry goes first, so the parent row stays on
        /// top whatever the order.
        /// </summary>
        private void ReplaceItems(IEnumerable<FileEntry> entries, bool sort = true)
        {
            var list = entries.Where(e => !e.IsParent).ToList();
            if (sort)
                list.Sort(CompareEntries);
            var parent = MakeParentEntry();
            if (parent != null)
                list.Insert(0, parent);
            // niente Items.Clear() + Add: con ItemsSource attiva lancerebbe migliaia
            // di eventi Reset/Add e la WPF rivuole centinaia di MB. Stacca l'origine,
            // svuota in bianco, ricollega, e una Reset sola.
            List.ItemsSource = null;
            Items.Clear();
            foreach (var e in list)
                Items.Add(e);
            List.ItemsSource = Items;
            // The Up button is enabled and fully opaque only when a parent entry exists; otherwise
            // it is dimmed to 0.3.
            bool canUp = parent != null;
            BtnUp.IsEnabled = canUp;
            BtnUp.Opacity = canUp ? 1.0 : 0.3;

            // Only local folder listings are reported, with the full paths of their subfolders;
            // FTP mode and the computer root send nothing.
            if (!IsFtpMode && CurrentPath.Length > 0 && FolderListed != null)
                FolderListed(CurrentPath,
                    list.Where(e => e.IsDirectory && !e.IsParent && !e.IsFtp)
                        .Select(e => e.FullPath).ToList());
            // Called last, so the list or the drive tiles are shown according to the path these
            // items belong to.
            UpdateDrivesView();
        }

        /// <summary>Barra % di una riga rispetto al disco + fascia di colore</summary>
        private void ApplySizeBar(FileEntry d)
        {
            // With no known drive size there is nothing to measure against, so the bar is removed.
            if (sizeDriveTotal <= 0)
            {
                d.SizeBarBrush = null;
                return;
            }
            // A 50 GB folder on a 500 GB drive is 10%: blue bar, tooltip "10%"; a 100 MB file
            // there is 0.02%, drawn at the 2% minimum so it stays visible, green, with tooltip
            // "0,0%" in Italian number format.
            double pct = d.Size / (double)sizeDriveTotal * 100.0;
            d.SizePercent = d.Size > 0 ? Math.Max(pct, 2) : 0;
            d.SizeBarBrush = pct <= 5 ? BarGreen : pct <= 20 ? BarBlue : BarRed;
            d.SizeTooltip = pct.ToString(pct < 10 ? "0.0" : "0",
                System.Globalization.CultureInfo.GetCultureInfo("it-IT")) + "% della capacita' del disco";
        }

        /// <summary>Calcola/aggiorna la dimensione delle cartelle del riquadro corrente
        /// in background. Con force=true ricalcola anche quelle nella cache.</summary>
        public void StartFolderSizes(bool force)
        {
            // Cancels any earlier run first, so its results are discarded when they reach the
            // dispatcher.
            sizeCts?.Cancel();
            var dirs = Items.Where(i => i.IsDirectory && !i.IsParent && !i.IsFtp).ToList();
            // With sizes disabled, in FTP mode or at the computer root, all size state and bars
            // are cleared instead, and a resort happens only if some folder actually lost a size.
            if (!FolderSizes.Enabled || IsFtpMode || CurrentPath.Length == 0)
            {
                bool any = false;
                foreach (var d in dirs)
                    if (d.FolderSizeState != FolderSizeStates.None)
                    { d.FolderSizeState = FolderSizeStates.None; d.Size = 0; d.SizeBarBrush = null; any = true; }
                foreach (var i in Items)      // e la barra dei file
                    if (!i.IsDirectory && i.SizeBarBrush != null)
                    { i.SizeBarBrush = null; i.SizePercent = 0; }
                if (any) ResortIfSizeSorted();  // e via la dimensione stantia
                return;
            }
            var cts = new CancellationTokenSource();
            sizeCts = cts;
            // GetPathRoot gives the drive root of CurrentPath; if DriveInfo throws, for example
            // for an unavailable drive, the total becomes 0 and ApplySizeBar shows no bars.
            try { sizeDriveTotal = new DriveInfo(Path.GetPathRoot(CurrentPath)!).TotalSize; }
            catch { sizeDriveTotal = 0; }
            foreach (var i in Items)      // barre dei file
            {
                if (i.IsDirectory || i.IsParent || i.IsFtp) continue;
                ApplySizeBar(i);
            }
            // Collects folders needing computation: every non-busy folder when force is true,
            // otherwise those with no cache entry plus stale cached ones.
            var todo = new List<FileEntry>();
            foreach (var d in dirs)
            {
                if (BusyPaths.IsBusy(d.FullPath))       // a meta' di un copia/sposta:
                {                                       // le dimensioni sono buggate
                    d.FolderSizeState = FolderSizeStates.None; d.Size = 0; d.SizeBarBrush = null;
                    d.SizePercent = 0;
                    continue;
                }
                // A cached but stale value is shown straight away with state Ready and is recomputed
                // in the background, so the column is never blank while it refreshes.
                if (!force && FolderSizes.TryGet(d.FullPath, out long cached, out bool fresh))
                {
                    d.Size = cached;                    // subito il valore noto
                    d.FolderSizeState = FolderSizeStates.Ready;
                    ApplySizeBar(d);
                    if (!fresh) todo.Add(d);            // calcolo in background
                }
                else
                {
                    d.FolderSizeState = FolderSizeStates.Computing;              // "Calcolo in corso..."
                    d.SizePercent = 0; d.SizeBarBrush = null;
                    d.SizeTooltip = "Calcolo in corso...";
                    todo.Add(d);
                }
            }
            // Resorts now, so cached sizes take their place at once, before any background result
            // arrives.
            ResortIfSizeSorted();
            // Started without awaiting; each result reports back through the dispatcher, and
            // failures for single folders are swallowed inside the task.
            if (todo.Count > 0)
                _ = RunFolderSizesAsync(todo, cts);
        }

        private async Task RunFolderSizesAsync(List<FileEntry> todo, CancellationTokenSource cts)
        {
            var ct = cts.Token;
            // At most three folders are measured at once, each holding a slot from the wait
            // through its dispatcher update.
            var limit = new SemaphoreSlim(3);
            try
            {
                await Task.WhenAll(todo.Select(async d =>
                {
                    try
                    {
                        // Cancellation during this wait throws before a slot is taken, so the
                        // inner finally is not reached and no extra Release happens.
                        await limit.WaitAsync(ct);
                        long size;
                        try
                        {
                            // Compute runs on the thread pool; once it returns, the value is
                            // cached even if this pane's run has been cancelled meanwhile, since
                            // the cancellation check comes later.
                            size = await Task.Run(() => FolderSizes.Compute(d.FullPath, ct), ct);
                            FolderSizes.Set(d.FullPath, size);
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // A newer run may have started while this one was in flight; this
                                // run's token is then cancelled, so the stale value is not written
                                // to the entry.
                                if (ct.IsCancellationRequested) return;
                                d.Size = size;
                                d.FolderSizeState = FolderSizeStates.Ready;
                                ApplySizeBar(d);
                                // Limits resorting to once per second; for example, results
                                // arriving 0.2 s, 0.7 s and 1.3 s after a resort trigger only one
                                // more resort, at 1.3 s.
                                if ((DateTime.UtcNow - lastSizeResort).TotalMilliseconds > 1000)
                                    ResortIfSizeSorted();   // al massimo un riordino al secondo
                                RefreshCountStatus();
                            });
                        }
                        finally { limit.Release(); }
                    }
                    catch (OperationCanceledException) { }
                    catch { }
                }).ToList());
                // A final resort after every folder finishes places the ones that arrived inside
                // the throttle window.
                if (!ct.IsCancellationRequested)
                    ResortIfSizeSorted();
            }
            finally { limit.Dispose(); }
        }

        /// <summary>Riordina dopo che sono arrivate nuove dimensioni cartella, se il
        /// riquadro e' ordinato per dimensione (Esplora le rimette al posto giusto
        /// man mano che i conti finiscono).</summary>
        private void ResortIfSizeSorted()
        {
            // Only a local folder sorted by size needs this; ReplaceItems re-sorts a copy of the
            // current items.
            if (sortKey != SortKey.Size || IsFtpMode || CurrentPath.Length == 0)
                return;
            lastSizeResort = DateTime.UtcNow;
            ReplaceItems(Items.ToList());
        }

        // ---- navigazione ----
        // Senza percorso (Risorse del computer): mostra le icone dei supporti nella
        // zona dei contenuti al posto della lista (come Esplora).
        // Con un percorso la lista torna visibile e le icone si nascondono.
        private void UpdateDrivesView()
        {
            bool onPC = !IsFtpMode && CurrentPath.Length == 0;
            DrivesHost.Visibility = onPC ? Visibility.Visible : Visibility.Collapsed;
            List.Visibility = onPC ? Visibility.Collapsed : Visibility.Visible;
            if (onPC)
                LoadDriveTilesAsync();   // WNetEnumResource in background, niente blocchi
        }

        private async Task LoadDriveTilesAsync()
        {
            // The await resumes on the UI thread's context, where the checks and BuildDriveTiles
            // below can touch the controls.
            var tiles = await Task.Run(LocalFileSystem.ListDriveTiles);
            // se nel frattempo l'utente e' entrato in una cartella, l'icona dei
            // supporti non serve piu' (Items era gia' stato sostituito)
            if (IsFtpMode || CurrentPath.Length != 0)
                return;
            BuildDriveTiles(tiles);
        }

        private void BuildDriveTiles(List<LocalFileSystem.DriveTile> tiles)
        {
            // Rebuilt from scratch on every load; the selected tile is forgotten because its
            // Border is discarded.
            DrivesPanel.Children.Clear();
            selectedTile = null;
            // Local devices and network locations go into two separate sections, in that order.
            AddDriveSection("Dispositivi e unità", tiles.Where(t => !t.IsNetwork).ToList());
            AddDriveSection("Percorsi di rete", tiles.Where(t => t.IsNetwork).ToList());
        }

        private void AddDriveSection(string title, List<LocalFileSystem.DriveTile> tiles)
        {
            // An empty section gets neither a header nor a panel.
            if (tiles.Count == 0)
                return;
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                          Margin = new Thickness(0, 6, 0, 8) };
            header.Children.Add(new TextBlock {
                Text = title,
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 14, FontWeight = FontWeights.SemiBold });
            DrivesPanel.Children.Add(header);
            var wrap = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       Margin = new Thickness(0, 0, 0, 10) };
            foreach (var t in tiles)
                wrap.Children.Add(MakeDriveTile(t));
            DrivesPanel.Children.Add(wrap);
        }
    }
}
