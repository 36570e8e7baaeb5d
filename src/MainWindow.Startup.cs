/*
 * Wires the window's two file panes, full-screen preview overlay, transfer list, file-operation
 * service and transcription dialog to shared handlers. It then restores saved window geometry,
 * folder-size setting, usage data, favorites, tabs, dual-pane mode and drive nodes from
 * AppSettingsStore. Events that may arrive off the UI thread are mostly marshalled with
 * Dispatcher.BeginInvoke before they touch controls. Folder checks stay deferred (SafeIo.Deferred)
 * until ContentRendered has warmed every known path, and the favorites are rebuilt after that.
 * SetupResumeNavigation remembers the last folder only if it still exists, and the resume button
 * clicks navigate the active pane there.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NiceExplorer;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<FavoriteVM> favorites = new();
    /// <summary>
    /// Path keys are compared ignoring case, so "C:\Data" and "c:\data" share one usage record.
    /// </summary>
    private readonly Dictionary<string, FolderUsage> usage = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> dismissed = new(StringComparer.OrdinalIgnoreCase);
    string lastSuggested = "";
    List<FavoriteEntry> allEntries = new();
    private readonly ObservableCollection<FavoriteVM> ftpList = new();
    bool firstMagnetCheck = true;
    /// <summary>
    /// Unlike the path sets above, this set uses the default comparer and is case-sensitive.
    /// </summary>
    private readonly HashSet<string> runningTorrents = new();
    readonly List<(Button btn, string fullLabel, string letter)> driveFull = new();
    readonly ObservableCollection<TabVM> tabsLeft = new(), tabsRight = new();
    readonly ObservableCollection<TabVM> shownLeft = new(), shownRight = new();
    readonly Queue<string> termLines = new();
    readonly object termLock = new();
    /// <summary>
    /// A ConditionalWeakTable does not keep a session alive; the mapping to its favorite entry
    /// disappears once the session is collected.
    /// </summary>
    readonly ConditionalWeakTable<IRemoteSession, FavoriteEntry> sessionEntries = new();

    bool csvTableMode = true;

    public MainWindow()
    {
        // This must run first, because every later line uses named elements from the XAML.
        InitializeComponent();
        // Size and position are applied here, before the window is shown.
        LoadWindowState();
        activePane = PaneLeft;
        // Items.Refresh re-evaluates the bindings so that localized text updates. Only local panes
        // are re-listed; FTP panes are left as they are.
        LanguageManager.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            FavoritesList.Items.Refresh();
            TabStripLeft.Items.Refresh();
            TabStripRight.Items.Refresh();
            foreach (var p in new[] { PaneLeft, PaneRight })
                if (!p.IsFtpMode) _ = p.RefreshAsync();
        });
        // ApplicationIdle priority lets the clipboard check run only after pending input and
        // render work.
        Activated += (_, _) => Dispatcher.BeginInvoke(CheckClipboardMagnet, DispatcherPriority.ApplicationIdle);
        PaneLeft.Activated += p => { activePane = p; UpdateFileMenuButton(); };
        PaneRight.Activated += p => { activePane = p; UpdateFileMenuButton(); };
        PaneLeft.BatchRenameRequested += p => { activePane = p; OpenBatchRename(); };
        PaneRight.BatchRenameRequested += p => { activePane = p; OpenBatchRename(); };
        // Each pane's SelectionForPreview has two handlers: this one updates the file menu button,
        // and OnSelectionForPreview below drives the preview.
        PaneLeft.SelectionForPreview += (s, e) => UpdateFileMenuButton();
        PaneRight.SelectionForPreview += (s, e) => UpdateFileMenuButton();
        PaneLeft.SelectionForPreview += OnSelectionForPreview;
        PaneRight.SelectionForPreview += OnSelectionForPreview;
        PaneLeft.ImageActivated += OnImageActivated;
        PaneRight.ImageActivated += OnImageActivated;
        PaneLeft.RemoteFileActivated += OnRemoteFileActivated;
        PaneRight.RemoteFileActivated += OnRemoteFileActivated;
        PaneLeft.SearchRequested += OnPaneSearch;
        PaneRight.SearchRequested += OnPaneSearch;
        PaneLeft.ZipRequested += OnZipRequested;
        PaneRight.ZipRequested += OnZipRequested;
        PaneLeft.GifResizeRequested += (p, files, f) => ResizeGifs(p, files, f);
        PaneRight.GifResizeRequested += (p, files, f) => ResizeGifs(p, files, f);
        PaneLeft.FilesReleasing += ReleasePreviewOf;
        PaneRight.FilesReleasing += ReleasePreviewOf;
        PaneLeft.PdfImagesRequested += (p, files, all) => SavePdfImages(p, files, all);
        PaneRight.PdfImagesRequested += (p, files, all) => SavePdfImages(p, files, all);
        PaneLeft.VideoFrameRequested += (p, files, last) => SaveVideoFrames(p, files, last);
        PaneRight.VideoFrameRequested += (p, files, last) => SaveVideoFrames(p, files, last);
        PaneLeft.VideoGifRequested += (p, f) => OpenVideoGif(f);
        PaneRight.VideoGifRequested += (p, f) => OpenVideoGif(f);
        PaneLeft.VideoMergeRequested += (p, files) => OpenVideoMerge(files);
        PaneRight.VideoMergeRequested += (p, files) => OpenVideoMerge(files);
        InitXferArrows();
        PaneLeft.AddFavoriteRequested += en => AddFavorite(en, PaneLeft);
        PaneRight.AddFavoriteRequested += en => AddFavorite(en, PaneRight);
        PaneLeft.StatusMessage += SetStatus;
        PaneRight.StatusMessage += SetStatus;
        PaneLeft.PathOrTitleChanged += p => SyncTreeToPane(p);
        PaneRight.PathOrTitleChanged += p => SyncTreeToPane(p);
        // As soon as either pane changes path, the resume button is hidden (the right pane does
        // the same further down).
        PaneLeft.PathOrTitleChanged += _ => BtnResumeNavigation.Visibility = Visibility.Collapsed;
        PaneLeft.PathOrTitleChanged += TrySyncRemoteToLocal;
        PaneRight.PathOrTitleChanged += TrySyncLocalToRemote;
        TransfersList.ItemsSource = TransferManager.Items;
        TransferManager.Items.CollectionChanged += (_, _) => UpdateClearButtons();
        TransferManager.StateChanged += () => Dispatcher.BeginInvoke(UpdateClearButtons);
        TransferManager.ItemDone += _ => Dispatcher.BeginInvoke(ShowTransfersToast);
        Dispatcher.BeginInvoke(ResumeTorrents, DispatcherPriority.ApplicationIdle);
        TransferManager.Items.CollectionChanged += (_, _) => UpdateTerminalVisibility();
        StartTerminalTimer();
        Dispatcher.BeginInvoke(UpdateTerminalVisibility, DispatcherPriority.Loaded);
        // The panes reference each other as peers, so each one can reach the opposite side.
        PaneLeft.Peer = PaneRight;
        PaneRight.Peer = PaneLeft;
        PaneLeft.SortChanged += MirrorSort;
        PaneRight.SortChanged += MirrorSort;
        PaneRight.PathOrTitleChanged += _ => BtnResumeNavigation.Visibility = Visibility.Collapsed;
        PaneLeft.PathOrTitleChanged += _ => { UpdateFavoriteConnectionHighlight(); CheckLastFolderEntered(); };
        PaneRight.PathOrTitleChanged += _ => { UpdateFavoriteConnectionHighlight(); CheckLastFolderEntered(); };
        PaneLeft.FolderListed += (path, dirs) => { SyncTreeFolder(path, dirs); UpdateTreeCurrent(); };
        PaneRight.FolderListed += (path, dirs) => { SyncTreeFolder(path, dirs); UpdateTreeCurrent(); };
        FullPreview.FullscreenToggleRequested += ToggleWindowFullscreen;
        InitAudio();
        // Conflict prompts are shown as a modal dialog owned by this window.
        FileOps.AskConflict = (name, isDir, folder) =>
        {
            return ConflictDialog.Ask(this, name, isDir, folder);
        };
        FileOps.Status += msg => Dispatcher.BeginInvoke(() => SetStatus(msg));
        FileOps.Changed += folders => Dispatcher.BeginInvoke(() =>
        {
            // Refresh any local pane showing one of the touched folders in the background.
            var touched = new HashSet<string>(folders.Where(f => !string.IsNullOrEmpty(f)).Select(f => f.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
            foreach (var p in new[] { PaneLeft, PaneRight })
            {
                // Remote panes and panes with no current path are skipped, since neither can show
                // a touched local folder.
                if (p.IsFtpMode || p.CurrentPath.Length == 0) continue;
                if (!touched.Contains(p.CurrentPath.TrimEnd('\\'))) continue;
                p.RefreshBackgroundAsync();
            }
            // Update the tree for each touched folder.
            foreach (var f in touched) SyncTreeFolder(f, null);
        });
        ComicReader.CleanCache();
        InitNicySync();
        // The final true registers the handler even for events already marked handled.
        FavoritesList.AddHandler(
            FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler(FavBringIntoView), true);
        FtpList.AddHandler(
            FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler(FavBringIntoView), true);
        TranscribeDialog.Finished += msg => Dispatcher.BeginInvoke(() => SetStatus(msg));
        TranscribeDialog.FilesCreated += dir => Dispatcher.BeginInvoke(() =>
        {
            foreach (var p in new[] { PaneLeft, PaneRight })
                if (!p.IsFtpMode && string.Equals(p.CurrentPath.TrimEnd(Path.DirectorySeparatorChar), dir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) _ = p.RefreshAsync();
        });
        // Nothing happens unless the overlay was opened from a pane. The single path is wrapped in
        // a list to reuse the multi-file handler.
        FullPreview.VideoFrameRequested += (p, last) => { if (fullPreviewSourcePane != null) SaveVideoFrames(fullPreviewSourcePane, new() { p }, last); };
        FullPreview.VideoGifRequested += p => OpenVideoGif(p);
        FullPreview.PdfImagesRequested += (p, all) => { if (fullPreviewSourcePane != null) SavePdfImages(fullPreviewSourcePane, new() { p }, all); };
        FullPreview.FileSaved += savedPath =>
        {
            // Refresh the source pane's listing after a save.
            fullPreviewSourcePane?.RefreshAsync();
        };
        // The overlay's 📖 button shows the file in the active pane, after closing the overlay.
        FullPreview.OpenFolderRequested += path => { FullPreview.RequestClose(); ShowFolder(Path.GetDirectoryName(path)!, path); };
        FullPreview.CloseRequested += () =>
        {
            // If ConfirmDiscard returns false, the close is cancelled and the overlay stays open.
            if (!FullPreview.ConfirmDiscard()) return;
            // Window fullscreen is left before the overlay hides.
            if (windowFullscreen) ToggleWindowFullscreen();
            FullPreview.Visibility = Visibility.Collapsed;
            var path = FullPreview.CurrentImagePath;
            // The image last shown in the overlay is selected again in the pane it came from.
            if (path != null && fullPreviewSourcePane != null)
                fullPreviewSourcePane.SelectByPath(path);
        };
        // PreviewKeyDown tunnels, so the overlay gets keys before the focused control does, but
        // only while it is visible.
        PreviewKeyDown += (_, e) => { if (FullPreview.Visibility == Visibility.Visible) FullPreview.HandleKey(e); };
        // Folder checks are deferred until the known folders have been warmed up after the first render.
        SafeIo.Deferred = true;
        ContentRendered += async (_, _) =>
        {
            var set = AppSettingsStore.Load();
            var probe = new List<string>();
            if (set.LastPath is { } lp) probe.Add(lp);
            if (set.Usage is not null) probe.AddRange(set.Usage.Keys);
            // allEntries is read as it stands when the window first renders, after LoadFavorites
            // has run later in this constructor.
            probe.AddRange(allEntries.Where(x => !x.IsFtp).Select(x => x.Path));
            probe.AddRange(allEntries.Where(x => !string.IsNullOrEmpty(x.LocalPath)).Select(x => x.LocalPath!));
            // Warm-up failures are swallowed, so the flag below is always cleared even when a
            // probe throws.
            try { await SafeIo.WarmAsync(probe); } catch { }
            SafeIo.Deferred = false;
            RebuildFavoriteViews();
        };
        folderSizesWanted = AppSettingsStore.Load().CalcFolderSizes;
        ChkFolderSizes.IsChecked = folderSizesWanted;
        ApplyFolderSizesState();
        LoadUsage();
        FavoritesList.ItemsSource = favorites;
        FtpList.ItemsSource = ftpList;
        LoadFavorites();
        InitTabs();
        if (AppSettingsStore.Load().DualPane) SetDualPane(true);
        PopulateDriveNodes();
        SetupResumeNavigation();
        Closing += (_, _) => SaveWindowState();
        // While the overlay is visible the caption height is 0, so its top area takes mouse input;
        // otherwise it is 46. If the window has no WindowChrome, normalChrome is used.
        FullPreview.IsVisibleChanged += (_, _) => { var ch = System.Windows.Shell.WindowChrome.GetWindowChrome(this) ?? normalChrome; if (ch != null) ch.CaptionHeight = FullPreview.Visibility == Visibility.Visible ? 0 : 46; };
        PreviewMouseLeftButtonDown += TopBar_MouseLeftButtonDown;
        var nicyMarginTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        nicyMarginTimer.Tick += (_, _) =>
        {
            // Every 300 ms the tab's right margin follows the visible pane's scroll bar: 12 when a
            // vertical bar is shown, else 0. The right pane is checked when visible, else the left
            // pane.
            var sb = (PaneRight.Visibility == Visibility.Visible ? PaneRight : PaneLeft).HasVerticalScrollBar ? 12 : 0;
            // Assigning only on a change avoids a new Thickness and a layout pass on every tick.
            if (NicyTab.Margin.Right != sb)
                NicyTab.Margin = new Thickness(0, NicyTab.Margin.Top, sb, 0);
        };
        nicyMarginTimer.Start();
        FullPreview.TopRightInset = 138;
        SourceInitialized += Window_SourceInitialized;
        // Listener removal is best effort; an exception during teardown is ignored.
        Closed += (_, _) => { try { RemoveClipboardFormatListener(new WindowInteropHelper(this).Handle); } catch { } };
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = "Nice Explorer  v" + (v?.ToString(3) ?? "1.0.0");
    }

    void SetupResumeNavigation()
    {
        var set = AppSettingsStore.Load();
        // The saved last folder is offered only if it still exists when checked with the 1200
        // limit given to DirExists.
        if (!string.IsNullOrEmpty(set.LastPath) &&
            SafeIo.DirExists(set.LastPath, 1200))
        {
            resumePath = set.LastPath;
            resumeSettings = set;
            RebuildFavoriteViews();
        }
    }

    void BtnResumeNavigation_Click(object? sender, RoutedEventArgs e)
    {
        // Existence is checked again at click time, since the folder may have vanished since
        // startup.
        if (resumePath != null && SafeIo.DirExists(resumePath, 1200))
            activePane.NavigateLocal(resumePath);
    }

    void LoadWindowState()
    {
        var set = AppSettingsStore.Load();
        // For nullable doubles, a comparison with null is false, so missing values leave the XAML
        // defaults in place. Both sides must exceed 100.
        if (set.WindowWidth > 100 && set.WindowHeight > 100)
        {
            Width = set.WindowWidth.Value;
            Height = set.WindowHeight.Value;
        }
        if (set.WindowLeft is not null && set.WindowTop is not null &&
            IsOnScreen(set.WindowLeft.Value, set.WindowTop.Value))
        {
            // Manual startup location is needed, or WPF would override Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = set.WindowLeft.Value;
            Top = set.WindowTop.Value;
        }
        // Maximizing after the bounds are set keeps those bounds as the restore size.
        if (set.WindowMaximized) WindowState = WindowState.Maximized;
        if (set.SidebarWidth > 80) SidebarCol.Width = new System.Windows.GridLength(set.SidebarWidth.Value);
        // Zero is accepted here, so a collapsed preview row stays collapsed; a sidebar width must
        // exceed 80.
        if (set.PreviewHeight >= 0) PreviewRow.Height = new System.Windows.GridLength(set.PreviewHeight.Value);
    }

    /// <summary>
    /// Only the top-left corner is tested, against the bounding rectangle of all monitors with a
    /// 50-pixel tolerance. On a single 1920×1080 screen at the origin, left must lie in (-50, 1870)
    /// and top in (-50, 1030).
    /// </summary>
    static bool IsOnScreen(double left, double top)
        => left > SystemParameters.VirtualScreenLeft - 50
        && top > SystemParameters.VirtualScreenTop - 50
        && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
        && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50;
}
