/*
 * Keeps the pane's toolbar, navigation history, search popup, view mode and column sorting
 * working, and detects local folder changes without reloading by itself. A folder signature is
 * computed on a background thread and compared with a baseline taken when the folder is entered; a
 * difference only recolours the refresh button. Back and forward are two path lists, where an
 * empty path stands for the drives view. The sort key and direction live in instance fields that
 * CompareEntries reads; clicking a header also writes them to static fields and to the settings
 * store, so new panes start with that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    public partial class FilePane : UserControl
    {
        // ---- ricaricamento pigro (senza watcher) ----------------------------
        // Firma della cartella: somma degli hash de' nomi + dimensione +
        // data di modifica. Un controllo in background segnala se cambia:
        // niente si ricarica da solo. Solo cartelle locali.

        void SetStale(bool stale)
        {
            // The early return leaves the brush and tooltip alone when the state has not changed.
            if (watchStale == stale) return;
            watchStale = stale;
            if (stale)
            {
                BtnRefresh.Foreground = StaleBrush;
                BtnRefresh.ToolTip = "Aggiorna: la cartella e' cambiata";
            }
            else
            {
                // ClearValue, rather than assigning a brush, lets the button fall back to the
                // foreground from its style or theme.
                BtnRefresh.ClearValue(Control.ForegroundProperty);
                BtnRefresh.ToolTip = "Aggiorna";
            }
        }

        /// <summary>Firma della cartella: somma degli hash de' nomi, piu' -- per i
        /// file -- dimensione e data di modifica. La somma e' commutativa: l'ordine
        /// di enumerazione non conta.</summary>
        static ulong FolderSignature(string path)
        {
            ulong sig = 0;
            // Enumeration errors are not caught here; both callers swallow them.
            foreach (var fsi in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                // These are the 64-bit FNV-1a offset basis and prime; each character is XORed in
                // and then multiplied.
                ulong h = 1469598103934665603UL;            // FNV-1a
                foreach (var ch in fsi.Name) h = (h ^ ch) * 1099511628211UL;
                if (fsi is FileInfo fi)
                {
                    // Length and write time are folded in so an edit inside a file changes the
                    // signature even though its name does not.
                    h = (h ^ (ulong)fi.Length) * 1099511628211UL;
                    h = (h ^ (ulong)fi.LastWriteTimeUtc.Ticks) * 1099511628211UL;
                }
                else
                {
                    // A subfolder contributes only its name and this marker, so changes inside a
                    // subfolder do not alter the signature.
                    h = (h ^ 1UL) * 1099511628211UL;
                }
                // Addition is order-independent: entries with hashes hA and hB give hA+hB in
                // whichever order they are enumerated.
                sig += h;
            }
            return sig;
        }

        /// <summary>Baseline all'ingresso: senza, il primo controllo non avrebbe con cosa
        /// confrontare.</summary>
        async Task WatchBaselineAsync(string path)
        {
            // Folders that WatchableLocal rejects get no baseline, so they are never compared.
            if (!WatchableLocal(path)) return;
            try
            {
                // The signature is computed on the thread pool so a slow disk does not block the
                // UI.
                ulong sig = await Task.Run(() => FolderSignature(path));
                // The user may have navigated during the await; the result is kept only if the
                // pane still shows this path (compared case-insensitively) and no baseline was
                // stored in the meantime.
                if (string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase) && watchSig == null)
                {
                    watchSig = sig;
                    watchPath = path;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each call is one check: it either builds the baseline or compares a fresh signature with
        /// it, and it never reloads the listing.
        /// </summary>
        async Task WatchTickAsync()
        {
            // FTP folders and the drives view are not watched, so any stale marker is cleared.
            if (IsFtpMode || CurrentPath.Length == 0) { SetStale(false); return; }
            // watchBusy prevents a second signature computation from starting while one is still
            // pending.
            if (watchBusy || !IsVisible) return;         // i tab nascosti riprendono alla prossima occasione
            // While the main window is inactive, no disk work is done.
            if (Application.Current?.MainWindow is { IsActive: false }) return;
            // Cartella enorme: la firma si calcola solo un giro su quattro.
            if (Items.Count > WatchBigFolder && (++watchSkip % 4) != 0) return;
            string path = CurrentPath;
            if (!WatchableLocal(path)) { SetStale(false); return; }      // cambiato tab/cartella: niente banner fantasma
            // On this branch the call only attempts to build the baseline; comparison begins on a
            // later call.
            if (watchSig == null || watchPath != path)                   // ancora nessuna baseline (o tab riassegnato)
            {
                await WatchBaselineAsync(path); return;
            }
            // The flag is set before the await and cleared in finally, so an exception cannot
            // leave the watch permanently busy.
            watchBusy = true;
            try
            {
                ulong sig = await Task.Run(() => FolderSignature(path));
                // watchSig is not updated here, so later checks keep seeing the difference and the
                // marker stays on.
                if (string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase) && sig != watchSig)
                    SetStale(true);                      // mostra, non ricarica: l'utente decide
            }
            catch { }    // rete lenta, cartella di sistema senza permessi... nessun rumore
            finally { watchBusy = false; }
        }

        /// <summary>
        /// pushHistory is false so a refresh does not add the same folder to the back list; with no
        /// FTP session and no local path, it falls back to the drives view.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (IsFtpMode && Ftp != null) await NavigateFtpAsync(Ftp, CurrentPath, pushHistory: false);
            else if (!IsFtpMode && CurrentPath.Length > 0) NavigateLocal(CurrentPath, pushHistory: false);
            else ShowDrives();
        }

        /// <summary>
        /// The task is discarded so the method fits synchronous callers such as the Up button.
        /// </summary>
        void GoUp() { _ = GoUpAsync(); }

        Task GoUpAsync()
        {
            if (IsFtpMode)
            {
                if (CurrentPath == "/" || CurrentPath.Length == 0) return Task.CompletedTask;
                // Trace: "/a/b/" trims to "/a/b", the last slash is at 2, and the parent is "/a";
                // "/a" has its slash at 0, so the parent becomes "/".
                var parent = CurrentPath.TrimEnd('/');
                int i = parent.LastIndexOf('/');
                parent = i <= 0 ? "/" : parent[..i];
                // Both fields are set before navigation starts, so they are already in place while
                // the parent loads.
                pendingScrollRestore = true; cameFrom = CurrentPath;
                return NavigateFtpAsync(Ftp!, parent, pushHistory: true);
            }
            if (CurrentPath.Length == 0) return Task.CompletedTask;
            var p = LocalFileSystem.GetParent(CurrentPath);
            cameFrom = CurrentPath;                          // da dove si arriva, a cartella in caricamento
            // A null parent means the path is a drive root, so the drives view is shown; cameFrom
            // is set but no scroll restore is requested.
            if (p == null) { ShowDrives(); return Task.CompletedTask; }
            pendingScrollRestore = true;
            // La cartella appare man mano che arriva.
            return NavigateLocalProgressiveAsync(p, pushHistory: true);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // pendingScrollRestore is set only when there is an entry to go back to.
            if (backStack.Count == 0) return;
            pendingScrollRestore = true; cameFrom = CurrentPath;
            // The last element is the most recent; it is popped, and the current path moves to the
            // forward list.
            var target = backStack[^1]; backStack.RemoveAt(backStack.Count - 1);
            forwardStack.Add(CurrentPath);
            // pushHistory is false because the lists were already adjusted above.
            if (IsFtpMode && Ftp != null) { _ = NavigateFtpAsync(Ftp, target, pushHistory: false); return; }
            // An empty stored path stands for the drives view.
            if (target.Length == 0) { ShowDrives(); return; }
            NavigateLocal(target, pushHistory: false);
        }

        private void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of Back: pops from forward and pushes the current path onto back, but it does
            // not request a scroll restore.
            if (forwardStack.Count == 0) return;
            var target = forwardStack[^1]; forwardStack.RemoveAt(forwardStack.Count - 1);
            backStack.Add(CurrentPath);
            if (IsFtpMode && Ftp != null) { _ = NavigateFtpAsync(Ftp, target, pushHistory: false); return; }
            if (target.Length == 0) { ShowDrives(); return; }
            NavigateLocal(target, pushHistory: false);
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e) => GoUp();
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private void AddressBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Navigation happens only on Enter, only in local mode and only for an existing
            // folder; any other input is ignored without a message.
            if (e.Key != Key.Enter) return;
            var target = AddressBox.Text.Trim();
            if (!IsFtpMode && Directory.Exists(target)) NavigateLocal(target, pushHistory: true);
        }

        /// <summary>
        /// SearchRequested carries the pane, the trimmed text, the content-search flag, the
        /// subfolder flag and the filter, in that order.
        /// </summary>
        public event Action<FilePane, string, bool, bool, SearchFilter>? SearchRequested;
        public event Action<FilePane, List<string>>? ZipRequested;
        public event Action<FilePane, string>? VideoGifRequested;
        public event Action<FilePane, List<string>>? VideoMergeRequested;
        public event Action<FilePane, List<string>, bool>? VideoFrameRequested;
        public event Action<FilePane, List<string>, bool>? PdfImagesRequested;
        public event Action<FilePane, List<string>, double>? GifResizeRequested;

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // The popup is built once on the first click and then reused; later clicks only toggle
            // it.
            if (searchPopup == null)
            {
                var box = new TextBox { Width = 280, Margin = new Thickness(0, 0, 0, 8),
                                        Padding = new Thickness(4, 3, 4, 3),
                                        VerticalContentAlignment = VerticalAlignment.Center };
                // Appending this pane's hash code to GroupName keeps the radio buttons of
                // different panes from acting as a single group.
                var rbName = new RadioButton { Content = "Solo nomi di file e cartelle",
                                               GroupName = "srch" + GetHashCode(),
                                               IsChecked = !searchContent,
                                               Margin = new Thickness(0, 0, 0, 4) };
                var rbContent = new RadioButton { Content = "Anche il contenuto dei file",
                                                  GroupName = "srch" + GetHashCode(),
                                                  IsChecked = searchContent,
                                                  Margin = new Thickness(0, 0, 0, 6) };
                var cbSub = new CheckBox { Content = "Anche nelle sottocartelle",
                                           IsChecked = searchSub,
                                           Margin = new Thickness(0, 0, 0, 8) };
                // Il filtro e' incorporato nella finestra di ricerca.
                var flt = new SearchFilterUi(null, vertical: true);
                var btn = new Button { Content = "Cerca", Width = 90, Height = 26,
                                       HorizontalAlignment = HorizontalAlignment.Right };
                // The shared button style is applied only if the resource exists; otherwise the
                // default style remains.
                if (TryFindResource("FlatToolButton") is Style bs) btn.Style = bs;
                var panel = new StackPanel { Margin = new Thickness(10) };
                panel.Children.Add(new TextBlock { Text = "Cerca nella cartella aperta",
                                                   FontWeight = FontWeights.SemiBold,
                                                   Margin = new Thickness(0, 0, 0, 6) });
                panel.Children.Add(box);
                panel.Children.Add(rbName);
                panel.Children.Add(rbContent);
                panel.Children.Add(cbSub);
                panel.Children.Add(new TextBlock { Text = "Filtri (facoltativi)",
                                                   FontWeight = FontWeights.SemiBold,
                                                   Margin = new Thickness(0, 0, 0, 4) });
                flt.Element.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));
                panel.Children.Add(flt.Element);
                panel.Children.Add(btn);
                var border = new Border { Background = (Brush)FindResource("Bg2"),
                                          BorderBrush = (Brush)FindResource("LineBrush"),
                                          BorderThickness = new Thickness(1),
                                          CornerRadius = new CornerRadius(4),
                                          Child = panel,
                                          Margin = new Thickness(6) };
                border.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.35 };
                TextElement.SetForeground(border, (Brush)FindResource("TextBrush"));
                searchPopup = new Popup { PlacementTarget = BtnSearch,
                                          Placement = PlacementMode.Bottom,
                                          StaysOpen = false,
                                          AllowsTransparency = true,
                                          Child = border };
                // The popup is closed first, then the event is raised with the current control
                // values; empty text is passed through unchanged.
                void run()
                {
                    searchPopup.IsOpen = false;
                    SearchRequested?.Invoke(this, box.Text.Trim(),
                                             rbContent.IsChecked == true, cbSub.IsChecked == true,
                                             flt.Filter);
                }
                btn.Click += (_, __) => run();
                box.KeyDown += (_, ke) => { if (ke.Key == Key.Enter) run(); };
                // La finestra si riusa: prima di aprirla si rimette tutto com'era,
                // filtri compresi.
                searchPopup.Opened += (_, __) =>
                {
                    box.Text = "";
                    rbContent.IsChecked = searchContent;
                    cbSub.IsChecked = searchSub;
                    flt.Clear();
                    box.Focus();
                };
            }
            // StaysOpen is false, so a click outside also closes the popup.
            searchPopup.IsOpen = !searchPopup.IsOpen;
        }

        /// <summary>Mezzo punto tra la prima e l'ultima voce selezionata visibile, nelle coordinate
        /// di <paramref name="relativeTo"/>; senza voci visibili, il centro della lista;
        /// null se il pannello non si vede.</summary>
        public double? SelectionCenterY(UIElement relativeTo)
        {
            // A list shorter than 10 px is treated as not visible.
            if (!IsVisible || List.ActualHeight < 10) return null;
            double top = List.TranslatePoint(new Point(0, 0), relativeTo).Y;
            double bottom = top + List.ActualHeight;
            // Intervallo dell'evidenziazione, non solo dell'ultima riga; il risultato
            // resta dentro la lista.
            double? first = null, last = null;
            // Only rows that have a realized, visible container are counted, so selected entries
            // scrolled out of view are ignored.
            foreach (var fe in SelectedEntries)
                if (List.ItemContainerGenerator.ContainerFromItem(fe) is FrameworkElement row
                    && row.IsVisible && row.ActualHeight > 0)
                {
                    var p = row.TranslatePoint(new Point(0, 0), relativeTo);
                    first = Math.Min(first ?? p.Y, p.Y);
                    last = Math.Max(last ?? p.Y + row.ActualHeight, p.Y + row.ActualHeight);
                }
            // Trace: with top 100 and bottom 500, the result is clamped to 124..476, and with no
            // rows counted, the null midpoint gives 300; Math.Max keeps the lower bound from
            // exceeding the upper one when the list is under 48 px tall, which Math.Clamp would
            // reject.
            return Math.Clamp((first + last) / 2 ?? (top + bottom) / 2, top + 24, Math.Max(top + 24, bottom - 24));
        }

        private void BtnDetails_Click(object sender, RoutedEventArgs e)
        {
            viewMode = PaneViewMode.Details; ApplyViewMode();
        }

        private void BtnIcons_Click(object sender, RoutedEventArgs e)
        {
            // Trace: entering icon view gives scale 1; repeated clicks then give 2, then 4, then
            // back to 1.
            if (viewMode != PaneViewMode.Icons) iconScale = 1;              // si entra a scala 1
            else iconScale = iconScale == 1 ? 2 : iconScale == 2 ? 4 : 1;   // 1 -> 2 -> 4 -> 1 al ripetere
            viewMode = PaneViewMode.Icons; ApplyViewMode();
            // Thumbnails are cleared so they are recreated at the new scale.
            foreach (var fe in Items) if (fe.Thumbnail != null) fe.Thumbnail = null;          // scala diversa -> rifare le anteprime
            StartThumbnailLoading();
        }

        // Pennelli congelati: condivisi tra tutti i pannelli.
        static Brush Frozen(byte r, byte g, byte b)
        {
            // Freezing makes the brush immutable, so one static instance can be shared by every
            // pane.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public bool SyncedLocal
        {
            get => syncedLocal;
            // UpdateTint runs only when the value actually changes.
            set { if (syncedLocal == value) return; syncedLocal = value; UpdateTint(); }
        }

        // Sfondo del pannello: FTP, sincronizzazione locale o quello del tema.
        void UpdateTint()
        {
            // FTP takes precedence over the synced tint; Bg1 is looked up on each call, so the
            // current theme's brush is used.
            bool light = ThemeManager.IsLight;
            Brush tint = IsFtpMode ? (light ? FtpBackgroundLight : FtpBackground)
                       : syncedLocal ? (light ? SyncedBackgroundLight : SyncedBackground)
                       : (Brush)FindResource("Bg1");
            List.Background = tint;
            ListHost.Background = tint;
            DrivesHost.Background = tint;
        }

        /// <summary>
        /// The lists are copied, so later navigation does not change the captured state.
        /// </summary>
        public PaneState CaptureState() => new PaneState
        {
            IsFtp = IsFtpMode, Ftp = Ftp, Path = CurrentPath,
            Sort = sortKey, SortReversed = sortReversed,
            Back = new List<string>(backStack), Forward = new List<string>(forwardStack),
        };

        public async Task RestoreStateAsync(PaneState st)
        {
            // The sort is applied before navigating, so the restored listing uses the saved order.
            sortKey = st.Sort; sortReversed = st.SortReversed; UpdateSortHeaders();
            if (st.IsFtp && st.Ftp != null) await NavigateFtpAsync(st.Ftp, st.Path, pushHistory: false);
            else if (st.Path.Length == 0) ShowDrives(); else NavigateLocal(st.Path, pushHistory: false);
            // The lists are replaced after navigation, overriding anything the navigation itself
            // added.
            backStack.Clear(); backStack.AddRange(st.Back);
            forwardStack.Clear(); forwardStack.AddRange(st.Forward);
        }

        // ---- ordinamento -------------------------------------------------

        // Ordine di partenza salvato nelle impostazioni, letto una volta sola.
        public static SortKey SavedSortKey { get { LoadSavedSort(); return savedKey ?? SortKey.Name; } }
        /// <summary>
        /// Both properties call LoadSavedSort first; a missing or invalid saved key means Name.
        /// </summary>
        public static bool SavedSortReversed { get { LoadSavedSort(); return savedRev; } }

        static void LoadSavedSort()
        {
            if (savedLoaded) return;
            // The flag is set before the try, so a failing load is not retried; the defaults are
            // used instead.
            savedLoaded = true;
            try
            {
                var s = AppSettingsStore.Load();
                // A missing value, or one outside 0..(int)SortKey.Type, leaves savedKey null.
                if (s.SortKey is >= 0 and <= (int)SortKey.Type) savedKey = (SortKey)s.SortKey.Value;
                // A null value counts as not reversed.
                savedRev = s.SortReversed == true;
            }
            catch { }
        }

        /// <summary>Sollevato quando l'utente cambia ordine dall'intestazione.</summary>
        public event Action<FilePane>? SortChanged;

        public SortKey CurrentSortKey { get { return sortKey; } }
        public bool SortIsReversed { get { return sortReversed; } }

        public void SetSort(SortKey key, bool reversed)
        {
            // Unlike Header_Click, this neither saves the order nor raises SortChanged.
            if (key == sortKey && reversed == sortReversed) return;
            sortKey = key; sortReversed = reversed;
            UpdateSortHeaders();
            // Come Header_Click: l'elenco in memoria si riordina.
            if (!IsFtpMode && CurrentPath.Length == 0) return;
            // Items is copied with ToList because ReplaceItems rewrites it.
            ReplaceItems(Items.ToList(), sort: true);
        }

        /// <summary>
        /// Trace for Name, not reversed: NaturalAscending is true, so asc = (true == false) =
        /// false, and a folder gets -1 * 1 = -1, placing folders first. For Size, not reversed, asc
        /// is true, so folders get +1 and files come first.
        /// </summary>
        int CompareEntries(FileEntry a, FileEntry b)
        {
            // Genitore sempre primo, anche quando l'ordine e' invertito.
            if (a.IsParent != b.IsParent) return a.IsParent ? -1 : 1;
            // Direzione naturale della colonna, corretta dall'inversione.
            bool asc = NaturalAscending(sortKey) == sortReversed;
            // Cartelle e file in blocchi separati; quale in testa dipende dalla direzione.
            if (a.IsDirectory != b.IsDirectory)
                return (a.IsDirectory ? -1 : 1) * (asc ? -1 : 1);
            // Cartelle tra loro per Dimensione: lo stato del totale le divide
            // in due gruppi.
            if (sortKey == SortKey.Size && a.IsDirectory)
            {
                // Folders with a ready total come before those without one and are ordered by
                // name, whatever the direction; if neither is ready, the comparison falls through
                // to Size.
                bool aFixed = a.FolderSizeState == FolderSizeStates.Ready;
                bool bFixed = b.FolderSizeState == FolderSizeStates.Ready;
                if (aFixed != bFixed) return aFixed ? -1 : 1;
                if (aFixed && bFixed) return NameCompare(a.Name, b.Name);
            }
            // Size and Modified compare b with a, so larger and newer come first; Name and Type
            // compare a with b and sort ascending.
            int r = sortKey switch
            {
                SortKey.Size => b.Size.CompareTo(a.Size),
                SortKey.Modified => b.Modified.CompareTo(a.Modified),
                SortKey.Type => string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase),
                _ => NameCompare(a.Name, b.Name),
            };
            // Reversal negates only the key comparison; ties are broken by name, always in the
            // same direction.
            if (r != 0) return sortReversed ? -r : r;
            return NameCompare(a.Name, b.Name);               // stabile con tie-break di nome
        }

        void UpdateSortHeaders()
        {
            foreach (var kv in sortColumns)
            {
                var col = kv.Key; var k = kv.Value;
                // Trace: Name, not reversed, gives true ^ false = "▲ "; Size, not reversed, gives
                // false ^ false = "▼ ", so the arrow shows the actual direction.
                string arrow = k == sortKey ? (NaturalAscending(k) ^ sortReversed ? "▲ " : "▼ ") : "";
                col.Header = arrow + KeyLabel(k);
            }
        }

        // Direzione naturale: Nome e Tipo crescenti, le altre colonne decrescenti.
        static bool NaturalAscending(SortKey k) => k is SortKey.Name or SortKey.Type;

        static string KeyLabel(SortKey k) => k switch
        {
            SortKey.Name => "Nome", SortKey.Size => "Dimensione", SortKey.Modified => "Modificato", _ => "Tipo",
        };

        void Header_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that do not come from a header mapped in sortColumns are ignored.
            if (e.OriginalSource is not GridViewColumnHeader hdr || hdr.Column == null
                || !sortColumns.TryGetValue(hdr.Column, out var key)) return;
            // Clicking the same column flips the direction; a new column starts in its natural
            // direction.
            if (key == sortKey) sortReversed = !sortReversed;
            else { sortKey = key; sortReversed = false; }
            UpdateSortHeaders();
            // L'ordine scelto dall'intestazione vale da li' per i nuovi pannelli
            // e per gli avvii successivi.
            savedKey = sortKey; savedRev = sortReversed; savedLoaded = true;
            try
            {
                // Load, change and save; if this fails, the order still holds in memory for this
                // session.
                var s = AppSettingsStore.Load();
                s.SortKey = (int)sortKey; s.SortReversed = sortReversed;
                AppSettingsStore.Save(s);
            }
            catch { }
            // The drives view has no list to re-sort; the choice is still saved.
            if (!IsFtpMode && CurrentPath.Length == 0) return;
            // ReplaceItems ricrea gli elementi: la selezione si rimette dopo e si centra.
            var keep = List.SelectedItems.Cast<FileEntry>().Where(x => !x.IsParent).ToList();
            ReplaceItems(Items.ToList(), sort: true);
            // The event is raised after re-sorting and before the selection comes back.
            SortChanged?.Invoke(this);
            RestoreSelectionCentered(keep);
        }

        void RestoreSelectionCentered(List<FileEntry> keep)
        {
            // With nothing selected before, the scroll position is left as it is.
            if (keep.Count == 0) return;
            foreach (var fe in keep) List.SelectedItems.Add(fe);
            // The kept entry that comes first in the new order is the one brought into view.
            var first = keep.OrderBy(x => Items.IndexOf(x)).First();
            List.UpdateLayout();
            List.ScrollIntoView(first);
            // Si centra dopo che il layout si e' assestato.
            Dispatcher.BeginInvoke(new Action(() => CenterItem(first)), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Mette la riga al centro della vista.</summary>
        void CenterItem(FileEntry fe) => PlaceItem(fe, null);

        double? ItemCenterY(FileEntry fe)
        {
            var sv = FindScrollViewer(List);
            // This returns null if the template has no presenter with that name, or if the row has
            // no realized container.
            if (sv?.Template?.FindName("PART_ScrollContentPresenter", sv) is not FrameworkElement presenter) return null;
            if (List.ItemContainerGenerator.ContainerFromItem(fe) is not FrameworkElement row) return null;
            return row.TranslatePoint(new Point(0, row.ActualHeight / 2), presenter).Y;  // mezzeria della riga nel content non scrollato
        }

        /// <summary>Porta la mezzeria della riga a <paramref name="targetY"/> nel
        /// viewport; null = centro.</summary>
        void PlaceItem(FileEntry fe, double? targetY = null)
        {
            // Trace: with offset 200, the row centre at 350 and a viewport of 400, the target is
            // 200 and the new offset is 200 + 350 - 200 = 350; negative offsets are clamped to 0.
            List.UpdateLayout();
            var sv = FindScrollViewer(List);
            int idx = Items.IndexOf(fe);
            if (sv == null || idx < 0) return;

            // Due passaggi: il primo scorrimento puo' cambiare le altezze delle righe.
            for (int pass = 0; pass < 2; pass++)
            {
                List.ScrollIntoView(fe);
                List.UpdateLayout();
                if (ItemCenterY(fe) is not double before) return;       // niente contenitori, niente da fare
                sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + before - (targetY ?? sv.ViewportHeight / 2)));
                sv.UpdateLayout();
            }
            // Se la riga e' ancora fuori vista, almeno la si rende visibile.
            if (ItemCenterY(fe) is not double after || after < 0 || after > sv.ViewportHeight)
                List.ScrollIntoView(fe);
        }

        public bool HasVerticalScrollBar
        {
            get
            {
                // A hidden list reports no scroll bar.
                if (!List.IsVisible) return false;
                var sv = FindScrollViewer(List);
                return sv != null && sv.ComputedVerticalScrollBarVisibility == Visibility.Visible;
            }
        }

        /// <summary>
        /// The visual tree is searched depth-first, and the first ScrollViewer found is returned,
        /// including d itself.
        /// </summary>
        static ScrollViewer? FindScrollViewer(System.Windows.DependencyObject d)
        {
            if (d is ScrollViewer sv) return sv;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var f = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// StrCmpLogicalW compares digit runs as numbers, so "file2" sorts before "file10".
        /// </summary>
        static int NameCompare(string a, string b) => StrCmpLogicalW(a, b);
    }
}
