/*
 * Saves and restores window and session state, keeps the transfers popup, scores time spent in
 * folders, builds the favorites and FTP lists, tints the pane pair when it is synced, and hosts
 * the Nicy panel. A timer started in LoadUsage adds time to the usage scores, SuggestedPaths ranks
 * them, and RebuildFavoriteViews turns them into automatic entries next to the stored ones in
 * allEntries. RebuildFavoriteViews always ends with UpdateFavoriteConnectionHighlight, which
 * recomputes the sync tint and the connected marks. SaveWindowState writes the scores, the resume
 * folder and any live local/FTP sync back through AppSettingsStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using Microsoft.Win32;

namespace NiceExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reloads the stored settings and writes a new AppSettings object, so any setting not
        /// copied from prev in the initializer would be reset to its default.
        /// </summary>
        private void SaveWindowState()
        {
            // Live sync needs all of these: dual pane, the right pane showing the sync session,
            // and the left pane local, non-empty and tinted as synced.
            bool liveSync = dualPane && syncSession != null && PaneLeft.SyncedLocal && PaneRight.IsFtpMode
                && ReferenceEquals(PaneRight.Ftp, syncSession) && !PaneLeft.IsFtpMode && PaneLeft.CurrentPath.Length > 0;
            // If the session matches no stored entry, liveSync is turned off and no FTP resume
            // fields are written.
            FavoriteEntry? syncEntry = liveSync ? EntryOf(syncSession!) : null;
            if (syncEntry == null) liveSync = false;
            // During sync the left (local) path is saved; otherwise the active pane's path is
            // saved, or null when it is FTP or empty.
            string? path = liveSync ? PaneLeft.CurrentPath
                : (!activePane.IsFtpMode && activePane.CurrentPath.Length > 0 ? activePane.CurrentPath : null);
            bool max = WindowState == WindowState.Maximized;
            bool min = WindowState == WindowState.Minimized;
            // When maximised or minimised, Left/Top/Width/Height do not describe the normal frame,
            // so RestoreBounds is stored to bring back the normal size.
            Rect r = max || min ? RestoreBounds : new Rect(Left, Top, Width, Height);
            // prev supplies every field this window does not own, so those fields pass through
            // unchanged.
            DateTime dNow = DateTime.UtcNow; AppSettings prev = AppSettingsStore.Load();
            // Only usage entries whose decayed score is still at least 60 are kept. When
            // minimised, the previous maximised flag is kept, because a minimised window does not
            // show whether it was maximised before.
            AppSettingsStore.Save(new AppSettings
            {
                ThemeMode = prev.ThemeMode, LanguageMode = prev.LanguageMode, OcrLanguage = prev.OcrLanguage, SystemExtensions = prev.SystemExtensions, TtsEngine = prev.TtsEngine, TtsVoice = prev.TtsVoice, TtsRate = prev.TtsRate, BalloonFont = prev.BalloonFont, BalloonShape = prev.BalloonShape, BalloonSizeRel = prev.BalloonSizeRel, BalloonStyles = prev.BalloonStyles, BalloonStyleName = prev.BalloonStyleName, DownloadLimitKBps = prev.DownloadLimitKBps, MaxParallelDownloads = prev.MaxParallelDownloads, MaxParallelTorrents = prev.MaxParallelTorrents, TorrentHalfBandwidth = prev.TorrentHalfBandwidth, BandwidthChecked = prev.BandwidthChecked, PdfSpread = prev.PdfSpread, AiHelpIntroSeen = prev.AiHelpIntroSeen, SortKey = prev.SortKey, OrganizeRules = prev.OrganizeRules, OrganizeNameRules = prev.OrganizeNameRules, SortReversed = prev.SortReversed, SuitePaths = prev.SuitePaths, AskMagnetFromClipboard = prev.AskMagnetFromClipboard, AutoMagnet = prev.AutoMagnet, AutoMagnetFolder = prev.AutoMagnetFolder, GameHighScore = prev.GameHighScore, GameHighName = prev.GameHighName, ViewerLeft = prev.ViewerLeft, ViewerTop = prev.ViewerTop, ViewerWidth = prev.ViewerWidth, ViewerHeight = prev.ViewerHeight, ViewerMaximized = prev.ViewerMaximized, WebSearchUrl = prev.WebSearchUrl,
                Usage = usage.Where(kv => Decayed(kv.Value, dNow) >= 60).ToDictionary(kv => kv.Key, kv => kv.Value),
                DismissedSuggestions = dismissed.ToList(),
                LastPath = path,
                LastFtpKey = liveSync && syncEntry != null ? AccountKey(syncEntry) : null,
                LastFtpLocalBase = liveSync ? syncLocalBase : null,
                LastFtpRemoteBase = liveSync ? syncRemoteBase : null,
                LastFtpRemotePath = liveSync ? PaneRight.CurrentPath : null,
                WindowLeft = r.Left, WindowTop = r.Top, WindowWidth = r.Width, WindowHeight = r.Height,
                WindowMaximized = min ? prev.WindowMaximized : max,
                SidebarWidth = SidebarCol.ActualWidth,
                PreviewHeight = PreviewRow.ActualHeight,
                DualPane = dualPane,
                CalcFolderSizes = folderSizesWanted,
            });
        }
        private void SetStatus(string msg) => GlobalStatus.Text = msg;
        /// <summary>
        /// Clearing transfersAutoOpened first means a popup opened by hand is never closed by the
        /// toast timer.
        /// </summary>
        private void GlobalStatus_Click(object sender, MouseButtonEventArgs e)
        {
            transfersAutoOpened = false;
            EnsureTransfersPopup();
            TransfersPopup.IsOpen = !TransfersPopup.IsOpen;
        }

        // Avviso discreto (finestra in primo piano): apre da sola la lista download, che si chiude dopo ~2.5 s senza mouse.
        private void ShowTransfersToast()
        {
            // The toast only appears while the window is active and not minimised.
            if (!IsActive || WindowState == WindowState.Minimized) return;
            EnsureTransfersPopup();
            // A popup the user opened stays as it is. One opened by an earlier toast just gets its
            // countdown restarted.
            if (!TransfersPopup.IsOpen) { transfersAutoOpened = true; TransfersPopup.IsOpen = true; }
            else if (!transfersAutoOpened) return;
            // The timer is created once. Removing the handler before adding it keeps a single
            // subscription, and Stop/Start restarts the full 2.5 s wait.
            transfersToastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            transfersToastTimer.Stop();
            transfersToastTimer.Tick -= TransfersToastTick;
            transfersToastTimer.Tick += TransfersToastTick;
            transfersToastTimer.Start();
        }
        private void TransfersToastTick(object? s, EventArgs e)
        {
            // While the mouse is over the popup the timer keeps running, so the popup closes on
            // the first tick after the mouse leaves.
            if (TransfersPopup.IsMouseOver || (TransfersPopup.Child?.IsMouseOver ?? false)) return;
            transfersToastTimer?.Stop();
            // The popup closes only if it is still marked as auto-opened, so a manual open in the
            // meantime keeps it open.
            if (transfersAutoOpened) { TransfersPopup.IsOpen = false; transfersAutoOpened = false; }
        }

        private void EnsureTransfersPopup()
        {
            // A non-null ItemsSource marks the setup as done, so the CollectionChanged handler is
            // attached only once.
            if (TransfersPopupList.ItemsSource != null) return;
            TransfersPopupList.ItemsSource = TransferManager.Items;
            // The popup stays open on outside clicks while any transfer is running.
            // The "no transfers" line follows the list as well.
            TransferManager.Items.CollectionChanged += (_, _) => { TransfersPopup.StaysOpen = TransferManager.Items.Any(i => i.Running); RefreshTransfersEmpty(); };
            TransfersPopup.StaysOpen = TransferManager.Items.Any(i => i.Running);
            RefreshTransfersEmpty();
            // Aligns the popup's right edge with the target's right edge and puts it just above
            // the target. For example, a 300-wide popup over a 100-wide target gets x = -200 and y
            // = -popup height.
            static CustomPopupPlacement[] place(Size popupSize, Size targetSize, Point offset)
                => new[] { new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, -popupSize.Height), PopupPrimaryAxis.Horizontal) };
            TransfersPopup.CustomPopupPlacementCallback = place;
        }

        // Azione comune dei pulsanti 📖 (barra e sovraimpressione).
        public void ShowFolder(string folder, string? fileToSelect)
        {
            // A missing folder is ignored silently.
            if (!Services.SafeIo.DirExists(folder)) return;
            if (fileToSelect != null) activePane.NavigateLocalReveal(folder, fileToSelect);
            else activePane.NavigateLocal(folder);
            TabFolders.IsChecked = true; // torna alla gestione file
            // The tree sync is deferred to idle priority so it runs after the navigation has taken
            // effect.
            Dispatcher.BeginInvoke(new Action(() => SyncTreeToPane(activePane)), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Halves the score once per UsageHalfLifeDays of age, and a timestamp in the future counts
        /// as age 0. With a 7-day half-life, a score of 600 that is 14 days old gives 150.
        /// </summary>
        private static double Decayed(FolderUsage u, DateTime now) => u.Score * Math.Pow(0.5, Math.Max(0, (now - u.Updated).TotalDays) / UsageHalfLifeDays); // emivita 7 giorni

        // Carica punteggi e "no" persistenti; ogni tick di 10s aggiorna il punteggio della cartella attuale.
        private void LoadUsage()
        {
            // Stored scores and dismissals are merged into the existing collections rather than
            // replacing them.
            var set = AppSettingsStore.Load();
            if (set.Usage != null) foreach (var kv in set.Usage) usage[kv.Key] = kv.Value;
            if (set.DismissedSuggestions != null) foreach (var p in set.DismissedSuggestions) dismissed.Add(p);
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(UsageTickSeconds) };
            t.Tick += (_, _) =>
            {
                // Time is counted only while the window is active and the pane is local.
                if (!IsActive || activePane.IsFtpMode) return;
                // Trimming the backslash gives "C:\A\" and "C:\A" one key. Two characters or
                // fewer, such as a bare "C:", is not scored.
                string cur = activePane.CurrentPath.TrimEnd('\\');
                if (cur.Length <= 2) return;
                var now = DateTime.UtcNow;
                usage.TryGetValue(cur, out FolderUsage? u);
                // The old score is decayed to now before the tick is added, and Updated is reset
                // so the next decay counts from this moment.
                usage[cur] = new FolderUsage { Score = (u == null ? 0 : Decayed(u, now)) + UsageTickSeconds, Updated = now };
                // Every 30th tick the suggestion list is recomputed, and the views are rebuilt
                // only if its joined form differs from lastSuggested.
                if (++usageTicks % 30 == 0 && string.Join("|", SuggestedPaths()) != lastSuggested) RebuildFavoriteViews(); // ricalcola ogni ~5 min
            };
            t.Start();
        }

        /// <summary>
        /// A path here can be empty when the system folder does not resolve, so callers skip empty
        /// paths.
        /// </summary>
        private static (string, string)[] FixedFolders() => new[]
        {
            (Environment.UserName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Documenti", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Download", DownloadsFolder())
        };

        // Cartelle più usate (≥15 min effettivi nelle ultime settimane) che non sono ancora preferiti.
        private List<string> SuggestedPaths()
        {
            var now = DateTime.UtcNow;
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Fixed folders, local favorites and the resume folder are excluded case-insensitively
            // so they are not suggested twice.
            foreach (var (_, p) in FixedFolders()) if (!string.IsNullOrEmpty(p)) skip.Add(p.TrimEnd('\\'));
            foreach (var f in allEntries) if (!f.IsFtp && f.Path.Length > 0) skip.Add(f.Path.TrimEnd('\\'));
            if (resumePath != null) skip.Add(resumePath.TrimEnd('\\'));
            // Entries are filtered by SuggestMinScore and ranked by decayed score. Folder
            // existence is checked before Take(3), so missing folders do not use up the three
            // slots.
            return usage.Where(kv => !skip.Contains(kv.Key) && !dismissed.Contains(kv.Key) && Decayed(kv.Value, now) >= SuggestMinScore)
                .OrderByDescending(kv => Decayed(kv.Value, now)).Select(kv => kv.Key).Where(x => SafeIo.DirExists(x)).Take(3).ToList();
        }

        // Quando la cartella "ultima visitata" viene raggiunta esplorando, toglie il preferito "Ultima".
        private void CheckLastFolderEntered()
        {
            // Either pane reaching the resume folder clears it, and the rebuild that drops the
            // "Ultima" entry is queued at Background priority.
            if (resumePath == null) return;
            string r = resumePath.TrimEnd('\\');
            foreach (var p in new[] { PaneLeft, PaneRight })
                if (!p.IsFtpMode && string.Equals(p.CurrentPath.TrimEnd('\\'), r, StringComparison.OrdinalIgnoreCase))
                {
                    resumePath = null;
                    Dispatcher.BeginInvoke(new Action(RebuildFavoriteViews), DispatcherPriority.Background);
                    break;
                }
        }

        // ----- Preferiti -----
        private void LoadFavorites()
        {
            allEntries = FavoritesStore.Load();
            RebuildFavoriteViews();
        }

        private void SaveFavorites() => FavoritesStore.Save(allEntries);

        /// <summary>
        /// Rebuilds both lists from scratch in display order: the computer root (empty Path), the
        /// existing fixed folders, the stored entries, the resume entry, then suggestions.
        /// </summary>
        private void RebuildFavoriteViews()
        {
            favorites.Clear();
            ftpList.Clear();
            favorites.Add(new FavoriteVM { Entry = new FavoriteEntry { Name = "Risorse del computer", Path = "", Builtin = true } });
            foreach (var (name, path) in FixedFolders())
            {
                if (string.IsNullOrEmpty(path) || !SafeIo.DirExists(path)) continue;
                favorites.Add(new FavoriteVM { Entry = new FavoriteEntry { Name = name, Path = path, Builtin = true } });
            }
            // Falls back to the whole path when the file-name part is empty.
            string NameOf(string p) { string n = Path.GetFileName(p.TrimEnd('\\')); return (n != null && n.Length > 0) ? n : p; }
            foreach (var f in allEntries)
            {
                // Local entries and pinned FTP entries go to favorites, and FTP connections go to
                // ftpList. An entry that is both pinned and a connection appears in both lists.
                if (!f.IsFtp || f.Pinned) favorites.Add(new FavoriteVM { Entry = f });
                if (f.IsFtp && f.IsConnection) ftpList.Add(new FavoriteVM { Entry = f });
            }
            if (resumePath != null && SafeIo.DirExists(resumePath))
            {
                var rEntry = new FavoriteEntry { Name = "Ultima: " + NameOf(resumePath), Path = resumePath, Auto = true, IsLastFolder = true };
                var rs = resumeSettings;
                // The resume entry takes the sync data only if a stored connection has the same
                // AccountKey as the saved one. Otherwise it stays a plain local entry.
                var rSrv = rs?.LastFtpKey == null ? null : allEntries.FirstOrDefault(e => e.IsFtp && e.IsConnection && AccountKey(e) == rs.LastFtpKey);
                if (rs != null && rSrv != null)
                {
                    rEntry.Name = "Ultima: " + NameOf(resumePath) + " ⇄ " + rSrv.Name;
                    rEntry.SyncAccountKey = rs.LastFtpKey;
                    rEntry.SyncLocalBase = rs.LastFtpLocalBase;
                    rEntry.SyncRemoteBase = rs.LastFtpRemoteBase;
                    rEntry.SyncRemotePath = rs.LastFtpRemotePath;
                }
                favorites.Add(new FavoriteVM { Entry = rEntry });
            }
            var sugg = SuggestedPaths();
            // Stored so the usage timer can tell whether the suggestions have changed.
            lastSuggested = string.Join("|", sugg);
            foreach (var p in sugg)
                favorites.Add(new FavoriteVM { Entry = new FavoriteEntry { Name = NameOf(p), Path = p, Auto = true } });
            UpdateFavoriteConnectionHighlight();
        }

        private void RefreshSyncTint()
        {
            // The local pane is tinted only when the whole sync setup is live and both panes point
            // at matching places.
            PaneLeft.SyncedLocal = dualPane && syncSession != null && syncLocalBase != null && syncRemoteBase != null
                && PaneRight.IsFtpMode && ReferenceEquals(PaneRight.Ftp, syncSession)
                && !PaneLeft.IsFtpMode && PaneLeft.CurrentPath.Length > 0 && PathsCorrespond();
        }
        /// <summary>
        /// Maps the left path, taken relative to the local base, onto the remote base and compares
        /// the result with the right pane's path. For example, base C:\Site, left C:\Site\img and
        /// remote base /www give "/www/img". With remote base "/" and left equal to the base, both
        /// sides trim to "" and match.
        /// </summary>
        private bool PathsCorrespond()
        {
            string rel;
            try
            {
                string l = Path.GetFullPath(PaneLeft.CurrentPath).TrimEnd('\\');
                string b = Path.GetFullPath(syncLocalBase!).TrimEnd('\\');
                // The "\" suffix stops C:\Site2 from counting as inside C:\Site. Local paths
                // compare case-insensitively and remote paths compare exactly.
                if (string.Equals(l, b, StringComparison.OrdinalIgnoreCase)) rel = "";
                else if (l.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase)) rel = l[(b.Length + 1)..].Replace('\\', '/');
                else return false;
            }
            catch { return false; }
            string tgt = (syncRemoteBase!.TrimEnd('/') + "/" + rel).TrimEnd('/');
            string cur = PaneRight.CurrentPath.TrimEnd('/');
            return string.Equals(tgt, cur, StringComparison.Ordinal);
        }

        // Sottolinea i preferiti/ultimi FTP per i quali esiste già una connessione aperta (in qualunque tab).
        private void UpdateFavoriteConnectionHighlight()
        {
            RefreshSyncTint();
            var open = new HashSet<string>();
            foreach (var tab in tabsLeft.Concat(tabsRight))
            {
                if (!TabIsFtp(tab)) continue;
                // For the tab shown in each pane the session comes from the pane itself; for other
                // tabs it comes from the saved tab state.
                var s = tab == activeLeft ? PaneLeft.Ftp : tab == activeRight ? PaneRight.Ftp : tab.State.Ftp;
                var e = EntryOf(s);
                if (e != null) open.Add(AccountKey(e));
            }
            // Each FTP entry in either list is marked connected when some open tab has a session
            // with the same AccountKey.
            foreach (var f in favorites.Concat(ftpList))
                f.IsConnected = f.Entry.IsFtp && open.Contains(AccountKey(f.Entry));
            RefreshTabTitle();
                UpdateTabChrome();
            RefreshAddFavoriteButtons();
        }

        /// <summary>
        /// Adds an entry, saves the whole list and rebuilds the views.
        /// </summary>
        private void AddFavorite(FavoriteEntry entry, FilePane? from = null)
        {
            if (entry.IsFtp)
            {
                // Credentials come from the entry of the source pane's session, or else from the
                // first stored connection with the same host (case-insensitive).
                var src = EntryOf(from?.Ftp) ?? allEntries.FirstOrDefault(e => e.IsFtp && e.IsConnection && string.Equals(e.Host, entry.Host, StringComparison.OrdinalIgnoreCase));
                if (src != null)
                {
                    entry.Port = src.Port; entry.User = src.User; entry.PasswordEnc = src.PasswordEnc;
                    entry.UseFtps = src.UseFtps; entry.UseSftp = src.UseSftp;
                    entry.LocalPath = src.LocalPath;
                }
                // Marked pinned and not a connection, so it shows among the favorites but not in
                // the connection list.
                entry.Pinned = true; entry.IsConnection = false;
            }
            allEntries.Add(entry);
            SaveFavorites();
            RebuildFavoriteViews();
            SetStatus($"Aggiunto ai preferiti: {entry.Name}");
        }
        // ----- Nicy -----
        private void BtnNicy_Click(object sender, RoutedEventArgs e) => NicyShared.Open = !NicyShared.Open;

        /// <summary>
        /// Keeps the Nicy layout and the title bar's video mode in step with the panel state and
        /// the full preview.
        /// </summary>
        private void InitNicySync()
        {
            NicyShared.OpenChanged += SyncNicy;
            FullPreview.IsVisibleChanged += (_, _) => SyncNicy();
            FullPreview.IsVisibleChanged += (_, _) => WindowTitleBar.VideoMode = FullPreview.IsVisible && FullPreview.IsVideoShown;
            FullPreview.VideoModeChanged += () => WindowTitleBar.VideoMode = FullPreview.IsVisible && FullPreview.IsVideoShown;
        }

        // Collega Nicy ai servizi dell'app (contesto e strumenti) alla prima apertura
        private void EnsureNicyContext()
        {
            // The flag is set before wiring so the delegates are assigned only once.
            if (nicyReady) return;
            nicyReady = true;
            // Context gives the local folder (null in FTP mode) and up to 15 selected names,
            // leaving out the parent entry.
            NicyPanel.Context = () =>
            {
                string? dir = activePane.IsFtpMode ? null : activePane.CurrentPath;
                var names = activePane.SelectedEntries.Where(x => !x.IsParent).Select(x => x.Name).Take(15).ToList();
                return (dir, names);
            };
            NicyPanel.RunTool = NicyRunTool;
            // Gives the first selected local file, or null if none is selected.
            NicyPanel.SelectedFile = () => activePane.SelectedEntries.Where(x => !x.IsDirectory && !x.IsFtp)
                                                              .Select(x => x.FullPath).FirstOrDefault();
        }

        // Montaggio temporaneo di Nicy: nella vista cartelle, a destra in fondo; da nessun'altra parte.
        private void SyncNicy()
        {
            // stato visivo del pulsante nella barra
            if (NicyShared.Open)
            {
                // Open state: accent background and the fixed icon. Closed state: the themed
                // resources.
                BtnNicy.SetResourceReference(BackgroundProperty, "AccentDarkBrush");
                NicyBtnIcon.Source = new BitmapImage(new Uri("pack://application:,,,/nicy-icon.png", UriKind.Absolute));
            }
            else
            {
                BtnNicy.ClearValue(BackgroundProperty);
                NicyBtnIcon.SetResourceReference(Image.SourceProperty, "NicyIconSource");
            }
            // The template is applied first so FindName can find the tab's icon.
            NicyTab.ApplyTemplate();
            NicyTab.SetResourceReference(BackgroundProperty, NicyShared.Open ? "AccentDarkBrush" : "Bg2");
            if (NicyTab.Template.FindName("NicyTabIcon", NicyTab) is Image ni)
                if (NicyShared.Open) ni.Source = new BitmapImage(new Uri("pack://application:,,,/nicy-icon.png", UriKind.Absolute));
                else ni.SetResourceReference(Image.SourceProperty, "NicyIconSource");
            // The full preview covers the Nicy column, so the panel is mounted only when the
            // preview is hidden.
            bool imgOpen = FullPreview.Visibility == Visibility.Visible; // l'anteprima a tutto schermo copre la colonna
            // The tool strip's right margin is 14 while the panel is shown and 146 otherwise.
            TopRightTools.Margin = new Thickness(0, 0, NicyShared.Open && !imgOpen ? 14 : 146, 0);

            if (NicyShared.Open && !imgOpen)
            {
                EnsureNicyContext();
                var p = NicyShared.Panel;
                // The shared panel is detached from its previous host before it becomes
                // NicyHostBox's child, since a WPF element can have only one parent. Its file and
                // tool hooks are cleared here.
                NicyShared.Detach(p);
                p.FileProvider = null; p.FileDescription = null;
                p.ToolRunner = null;
                NicyHostBox.Child = p;
                NicyHostBox.Visibility = NicySplit.Visibility = Visibility.Visible;
                NicySplitCol.Width = new GridLength(5);
                // A width under 200 counts as collapsed and is restored to at least 340, or 28% of
                // the window (1600 gives 448).
                if (NicyCol.Width.Value < 200) NicyCol.MinWidth = 280;
                if (NicyCol.Width.Value < 200) NicyCol.Width = new GridLength(Math.Max(340, ActualWidth * 0.28));
                p.RefreshFile();
            }
            else
            {
                // Collapsing both columns to zero width hides the panel and its splitter
                // completely.
                NicyHostBox.Visibility = NicySplit.Visibility = Visibility.Collapsed;
                NicySplitCol.Width = new GridLength(0);
                NicyCol.MinWidth = 0;
                NicyCol.Width = new GridLength(0);
            }
        }

        // Da fuori: apre Nicy; "summarizePath" avvia subito il riassunto di un file cercato altrove.
        public void ShowNicy(string? summarizePath = null)
        {
            // Wiring happens before opening, and the explicit SyncNicy mounts the panel before
            // StartSummary runs on it.
            EnsureNicyContext();
            NicyShared.Open = true;
            SyncNicy();
            if (summarizePath != null) NicyShared.Panel.StartSummary(summarizePath);
        }
    }
}
