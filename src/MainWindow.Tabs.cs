/*
 * Manages the tabs of a two-pane file window: creating, switching, moving and closing tabs, saving
 * and restoring each pane's state, and pairing FTP tabs with local folders through a sync session
 * so that navigation in one pane is mirrored in the other. Tabs live in tabsLeft and tabsRight,
 * and each pane has one active tab. A tab's State is refreshed only by CaptureActive, so every
 * switch captures the outgoing state before it restores the incoming one. syncSession,
 * syncLocalBase and syncRemoteBase hold the live link and are copied between tabs and these fields
 * on each switch. syncingNav stops mirrored navigation from firing while a restore or a
 * programmatic navigation is running. FTP log lines are also buffered here and shown in a terminal
 * panel that a timer refreshes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.Json;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Windows.Media.Media3D;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer;

public partial class MainWindow
{
    /// <summary>
    /// Records the x offset of each loaded container before running change, then lays out again and
    /// gives each container that moved a TranslateTransform. The transform starts at old minus new
    /// offset and animates to zero over 280 ms, so the item slides from its old place; for example,
    /// an item moving from x 120 to 40 gets dx 80 and glides left.
    /// </summary>
    private static void ReorderWithAnimation(ItemsControl strip, Action change)
    {
        var before = new Dictionary<object, double>();
        foreach (var item in strip.Items)
        {
            if (strip.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement c && c.IsLoaded)
            {
                // TranslatePoint can throw when the container is not connected to the strip's
                // visual tree, and such items are simply not animated.
                try { before[item] = c.TranslatePoint(new Point(0, 0), strip).X; } catch { }
            }
        }
        change();
        // When nothing was measured there is nothing to animate, so the extra layout pass is
        // skipped.
        if (before.Count == 0) return;
        // Forces a synchronous layout so the new positions can be read straight after the change.
        strip.UpdateLayout();
        foreach (var item in strip.Items)
        {
            if (!before.TryGetValue(item, out double oldX)) continue;
            if (strip.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement c) continue;
            double newX;
            try { newX = c.TranslatePoint(new Point(0, 0), strip).X; }
            catch { continue; }
            double dx = oldX - newX;
            // Movements under one pixel are left alone.
            if (Math.Abs(dx) < 1) continue;
            var tt = new TranslateTransform(dx, 0);
            // Replaces any render transform the container already had.
            c.RenderTransform = tt;
            tt.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(dx, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    /// <summary>
    /// Tag "R" selects the right pane and anything else the left. The dot marks the active tab, and
    /// picking another tab switches to it and then brings up its linked partner in the other pane.
    /// </summary>
    private void TabList_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        var pane = (btn.Tag as string) == "R" ? PaneRight : PaneLeft;
        var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The list is copied when the menu opens, so tabs added or removed while the menu is open
        // are not reflected in it.
        foreach (var tab in TabsOf(pane).ToList())
        {
            var mi = new MenuItem { Header = (tab == ActiveOf(pane) ? "●  " : "     ") + tab.Title };
            mi.Click += async (_, _) =>
            {
                if (tab == ActiveOf(pane)) return;
                await SwitchToTabAsync(pane, tab);
                await SwitchToLinkedTabAsync(pane, tab);
            };
            menu.Items.Add(mi);
        }
        PopupMenu.Show(menu);
    }

    /// <summary>
    /// Any tab that is not in the left list is treated as belonging to the right pane.
    /// </summary>
    private FilePane PaneOfTab(TabVM t) => tabsLeft.Contains(t) ? PaneLeft : PaneRight;

    /// <summary>
    /// Each pane starts with one active, empty tab, and the strips bind to shownLeft and shownRight
    /// rather than to the tab lists themselves.
    /// </summary>
    private void InitTabs()
    {
        activeLeft = new TabVM { IsActive = true };
        activeRight = new TabVM { IsActive = true };
        tabsLeft.Add(activeLeft);
        tabsRight.Add(activeRight);
        TabStripLeft.ItemsSource = shownLeft;
        TabStripRight.ItemsSource = shownRight;
        UpdateTabChrome();
        RefreshTabTitle();
    }

    /// <summary>
    /// For an active tab the pane's live mode decides, because its stored State can be stale until
    /// CaptureActive runs; inactive tabs use their saved State.
    /// </summary>
    private bool TabIsFtp(TabVM t)
    {
        if (t == activeLeft) return PaneLeft.IsFtpMode;
        if (t == activeRight) return PaneRight.IsFtpMode;
        return t.State.IsFtp && t.State.Ftp != null;
    }

    private void UpdateTabChrome()
    {
        RefreshTabStrips();
        RefreshPaneFocus();
        // A lone local tab on the left gets no close button, while a lone FTP tab does, so that
        // its connection can still be closed; right-pane tabs can always be closed.
        foreach (var t in tabsLeft) t.CloseVisible = tabsLeft.Count > 1 || TabIsFtp(t);
        foreach (var t in tabsRight) t.CloseVisible = true;
    }

    private bool AnyFtpOpen() => tabsLeft.Concat(tabsRight).Any(TabIsFtp);

    private void CollapseIfNoFtp()
    {
        // The right pane is hidden once no FTP tab remains in either pane.
        if (dualPane && !AnyFtpOpen()) SetDualPane(false);
    }

    /// <summary>
    /// Copies the live sync link onto both active tabs so that it comes back when those tabs are
    /// switched to again.
    /// </summary>
    private void SaveSyncToActiveTabs()
    {
        foreach (var t in new[] { activeLeft, activeRight })
            if (t != null) { t.SyncSession = syncSession; t.SyncLocalBase = syncLocalBase; t.SyncRemoteBase = syncRemoteBase; }
    }

    /// <summary>
    /// For an FTP pane the label uses the favorite's name. If the opened entry is not a connection
    /// entry, the name of a connection entry with the same AccountKey is used instead, and the host
    /// is the final fallback. For a local pane an empty path means the computer root; otherwise the
    /// last folder name is used, except at a drive root: "C:\" trims to "C:", whose file name is
    /// empty, so "C:\" itself is shown.
    /// </summary>
    private string PaneLabel(FilePane p)
    {
        if (p.IsFtpMode && p.Ftp != null)
        {
            var opened = EntryOf(p.Ftp);
            var entry = opened is { IsConnection: false }
                ? allEntries.FirstOrDefault(e => e.IsFtp && e.IsConnection && AccountKey(e) == AccountKey(opened)) ?? opened
                : opened;
            return "🌐 " + (entry?.Name ?? p.Ftp.Host);
        }
        if (p.CurrentPath.Length == 0) return "Risorse del computer";
        var name = Path.GetFileName(p.CurrentPath.TrimEnd('\\'));
        return string.IsNullOrEmpty(name) ? p.CurrentPath : name;
    }

    private void RefreshTabTitle()
    {
        if (activeLeft != null) activeLeft.Title = PaneLabel(PaneLeft);
        if (activeRight != null) activeRight.Title = PaneLabel(PaneRight);
    }

    /// <summary>
    /// Must run before the pane shows anything else, or the active tab loses its location.
    /// </summary>
    private void CaptureActive(FilePane p)
    {
        var t = ActiveOf(p);
        if (t != null) t.State = p.CaptureState();
    }

    private void TabAdd_Click(object sender, RoutedEventArgs e)
        => NewTabFor((sender as FrameworkElement)?.Tag as string == "R" ? PaneRight : PaneLeft);

    /// <summary>
    /// The new tab starts as a copy of the pane's current state. With keepSync it inherits the live
    /// link; without it the global link is cleared, so the new tab is unlinked.
    /// </summary>
    private void NewTabFor(FilePane pane, bool keepSync = true)
    {
        CaptureActive(pane);
        ActiveOf(pane).IsActive = false;
        var tab = new TabVM { State = pane.CaptureState(), IsActive = true };
        if (keepSync)
        {
            tab.SyncSession = syncSession; tab.SyncLocalBase = syncLocalBase; tab.SyncRemoteBase = syncRemoteBase;
        }
        else
        {
            syncSession = null; syncLocalBase = syncRemoteBase = null;
        }
        TabsOf(pane).Add(tab);
        SetActive(pane, tab);
        UpdateTabChrome();
        RefreshTabTitle();
    }

    /// <summary>
    /// A click always focuses the tab's pane, even when the tab is already active, and only
    /// switches when it is not.
    /// </summary>
    private async void Tab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TabVM tab) return;
        var pane = PaneOfTab(tab);
        activePane = pane;
        if (tab == ActiveOf(pane)) return;
        await SwitchToTabAsync(pane, tab);
        await SwitchToLinkedTabAsync(pane, tab);
    }

    /// <summary>
    /// A local tab follows its link only while the pane is at or below SyncLocalBase: with base
    /// D:\Site, the path D:\Site\img qualifies but D:\Other does not. The partner is the tab in the
    /// other pane that has the same session and the opposite FTP mode, and the right pane is shown
    /// first if it is hidden.
    /// </summary>
    private async Task SwitchToLinkedTabAsync(FilePane pane, TabVM tab)
    {
        if (tab.SyncSession == null) return;
        bool ftp = TabIsFtp(tab);
        if (!ftp)
        {
            var local = pane.CurrentPath.TrimEnd('\\');
            var lb = (tab.SyncLocalBase ?? "").TrimEnd('\\');
            if (lb.Length == 0 || (!string.Equals(local, lb, StringComparison.OrdinalIgnoreCase)
                && !local.StartsWith(lb + "\\", StringComparison.OrdinalIgnoreCase))) return;
        }
        var other = pane == PaneRight ? PaneLeft : PaneRight;
        var partner = TabsOf(other).FirstOrDefault(x => x.SyncSession == tab.SyncSession && TabIsFtp(x) != ftp);
        if (partner != null && partner != ActiveOf(other))
        {
            if (other == PaneRight && !dualPane) SetDualPane(true);
            await SwitchToTabAsync(other, partner);
        }
    }

    private void Tab_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a middle click closes the tab here.
        if (e.ChangedButton != MouseButton.Middle) return;
        if ((sender as FrameworkElement)?.DataContext is TabVM tab) _ = CloseTabAsync(tab);
    }

    private void Tab_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TabVM tab) return;
        var pane = PaneOfTab(tab);
        // The event is marked handled even when no menu follows, and FTP or linked tabs get no
        // move option.
        e.Handled = true;
        if (TabIsFtp(tab) || tab.SyncSession != null) return;
        var menu = new ContextMenu();
        if (pane == PaneLeft)
        {
            // The last left tab cannot be moved away.
            if (tabsLeft.Count < 2) return;
            var mi = new MenuItem { Header = "Sposta sul pannello destro" };
            mi.Click += (_, _) => _ = MoveTabAsync(tab, PaneRight);
            menu.Items.Add(mi);
        }
        else
        {
            var mi = new MenuItem { Header = "Sposta sul pannello sinistro" };
            mi.Click += (_, _) => _ = MoveTabAsync(tab, PaneLeft);
            menu.Items.Add(mi);
        }
        PopupMenu.Show(menu);
    }

    /// <summary>
    /// If the moved tab is active, the source pane switches to its first other tab. If it was the
    /// only tab, a fresh tab holding the current state takes its place, so the pane is never left
    /// without a tab.
    /// </summary>
    private async Task MoveTabAsync(TabVM tab, FilePane dest)
    {
        var src = PaneOfTab(tab);
        if (src == dest) return;
        CaptureActive(src);
        bool srcWasEmptied = false;
        if (tab == ActiveOf(src))
        {
            var rest = TabsOf(src).Where(x => x != tab).ToList();
            if (rest.Count > 0)
                await SwitchToTabAsync(src, rest[0]);
            else
            {
                srcWasEmptied = true;
                var fresh = new TabVM { State = src.CaptureState(), IsActive = true };
                TabsOf(src).Add(fresh);
                tab.IsActive = false;
                SetActive(src, fresh);
            }
        }
        TabsOf(src).Remove(tab);
        // Leftover tabs in the hidden right pane are dropped before it is shown.
        if (dest == PaneRight && !dualPane) { TabsOf(PaneRight).Clear(); SetDualPane(true); }
        TabsOf(dest).Add(tab);
        await SwitchToTabAsync(dest, tab);
        UpdateTabChrome();
        RefreshTabTitle();
        // A right pane that only held the moved tab is hidden again.
        if (srcWasEmptied && src == PaneRight) SetDualPane(false);
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is TabVM tab) _ = CloseTabAsync(tab);
    }

    /// <summary>
    /// Runs in a fixed order: capture the outgoing state, swap the active flags, load the tab's
    /// link into the sync fields, then restore. syncingNav is set during the restore so its
    /// navigation does not trigger mirroring, and the previous value is put back rather than
    /// cleared so that outer suppression survives.
    /// </summary>
    private async Task SwitchToTabAsync(FilePane pane, TabVM tab)
    {
        CaptureActive(pane);
        ActiveOf(pane).IsActive = false;
        tab.IsActive = true;
        SetActive(pane, tab);
        syncSession = tab.SyncSession; syncLocalBase = tab.SyncLocalBase; syncRemoteBase = tab.SyncRemoteBase;
        bool prev = syncingNav; syncingNav = true;
        try { await pane.RestoreStateAsync(tab.State); } finally { syncingNav = prev; }
        activePane = pane;
        UpdateFavoriteConnectionHighlight();
    }

    /// <summary>
    /// Returns LocalPath only if the folder exists. The check runs on a worker thread with a 3 s
    /// cap, so an unreachable network path cannot stall the UI; after a timeout the check keeps
    /// running and its result is ignored.
    /// </summary>
    private static async Task<string?> LinkedLocalFolderAsync(FavoriteEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.LocalPath)) return null;
        var path = entry.LocalPath;
        var check = Task.Run(() => { try { return Directory.Exists(path); } catch { return false; } });
        return await Task.WhenAny(check, Task.Delay(3000)) == check && check.Result ? path : null;
    }

    /// <summary>
    /// Looks through both panes for a tab already open on this favorite. Connection entries match
    /// on ConnectionKey, which includes the remote path, and other entries match on AccountKey. The
    /// first match is shown along with its partner, navigated to the entry's RemotePath for
    /// non-connection entries, and, for connection entries with an existing local folder, given a
    /// local link in the other pane if it has none. Returns true on a match and false when there is
    /// none.
    /// </summary>
    private async Task<bool> TryActivateOpenConnectionAsync(FavoriteEntry entry)
    {
        foreach (var pane in new[] { PaneLeft, PaneRight })
        {
            foreach (var t in TabsOf(pane).ToList())
            {
                // The active tab is read from the live pane and inactive tabs from their stored
                // state.
                bool tIsFtp = t == ActiveOf(pane) ? pane.IsFtpMode : t.State.IsFtp;
                var sess = t == ActiveOf(pane) ? pane.Ftp : t.State.Ftp;
                var tEntry = EntryOf(sess);
                if (!tIsFtp || sess == null || tEntry == null) continue;
                bool match = entry.IsConnection ? ConnectionKey(tEntry) == ConnectionKey(entry)
                                               : AccountKey(tEntry) == AccountKey(entry);
                if (!match) continue;
                if (pane == PaneRight && !dualPane) SetDualPane(true);
                if (t != ActiveOf(pane)) await SwitchToTabAsync(pane, t);
                if (!entry.IsConnection && !string.IsNullOrWhiteSpace(entry.RemotePath) && pane.Ftp != null
                    && pane.CurrentPath != entry.RemotePath)
                    await pane.NavigateFtpAsync(pane.Ftp, entry.RemotePath, true);
                if (t.SyncSession != null)
                {
                    var other = pane == PaneRight ? PaneLeft : PaneRight;
                    var partner = TabsOf(other).FirstOrDefault(x => x.SyncSession == t.SyncSession);
                    if (partner != null && partner != ActiveOf(other))
                        await SwitchToTabAsync(other, partner);
                }
                var syncDir = entry.IsConnection && sess != null
                    ? await LinkedLocalFolderAsync(entry) : null;
                if (syncDir != null && sess != null)
                {
                    var other = pane == PaneRight ? PaneLeft : PaneRight;
                    var otherTabs = TabsOf(other);
                    if (!otherTabs.Any(x => x.SyncSession == sess && !TabIsFtp(x)))
                    {
                        var remote = string.IsNullOrWhiteSpace(entry.RemotePath) ? "/" : entry.RemotePath;
                        if (other == PaneRight && !dualPane) SetDualPane(true);
                        syncSession = sess; syncLocalBase = syncDir; syncRemoteBase = remote;
                        // A new tab is opened only when the other pane's current tab is FTP or
                        // already linked; otherwise that local tab is simply navigated to the
                        // folder.
                        if (other.IsFtpMode || ActiveOf(other)?.SyncSession != null)
                            NewTabFor(other);
                        bool prev = syncingNav; syncingNav = true;
                        try { other.NavigateLocal(syncDir); } finally { syncingNav = prev; }
                        t.SyncSession = sess; t.SyncLocalBase = syncDir; t.SyncRemoteBase = remote;
                        SaveSyncToActiveTabs();
                        RefreshSyncTint();
                        UpdateTabChrome();
                    }
                }
                SetStatus("Gia' connesso a " + entry.Host);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Closes the local tab linked to this session in the opposite pane, but never the last tab
    /// there.
    /// </summary>
    private async Task CloseLinkedLocalAsync(FilePane ftpPane, IRemoteSession linkSession)
    {
        var other = ftpPane == PaneRight ? PaneLeft : PaneRight;
        var tabs = TabsOf(other);
        if (tabs.Count < 2) return;
        var partner = tabs.FirstOrDefault(x => x.SyncSession == linkSession && !TabIsFtp(x));
        if (partner != null) await CloseTabAsync(partner);
    }

    /// <summary>
    /// Shows the drives first, so capturing both panes leaves this tab no longer pointing at the
    /// session. The session is then disposed only if no saved tab state still references it, and
    /// the global link is cleared if it was this session.
    /// </summary>
    private async Task DisconnectPaneAsync(FilePane pane)
    {
        var sess = pane.Ftp;
        var linkSess = ActiveOf(pane)?.SyncSession;
        bool prev = syncingNav; syncingNav = true;
        try { pane.ShowDrives(); } finally { syncingNav = prev; }
        if (sess != null)
        {
            if (syncSession == sess) { syncSession = null; syncLocalBase = syncRemoteBase = null; }
            CaptureActive(PaneLeft); CaptureActive(PaneRight);
            bool stillUsed = tabsLeft.Concat(tabsRight).Any(t => t.State.Ftp == sess);
            if (!stillUsed) { try { sess.Dispose(); } catch { } }
            SetStatus("Disconnesso da " + sess.Host);
        }
        if (linkSess != null) await CloseLinkedLocalAsync(pane, linkSess);
        UpdateTabChrome();
        CollapseIfNoFtp();
        UpdateFavoriteConnectionHighlight();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Closing the last tab of a pane only disconnects it, if it was FTP, and hides the right pane.
    /// Otherwise an active tab hands over to its left neighbour, or to its right one at index 0, so
    /// closing A in [A,B,C] activates B. The session is disposed unless it is still the live link
    /// or is used by a remaining tab.
    /// </summary>
    private async Task CloseTabAsync(TabVM tab)
    {
        var pane = PaneOfTab(tab);
        var list = TabsOf(pane);
        bool wasFtp = TabIsFtp(tab);
        var linkSession = tab.SyncSession;
        if (list.Count <= 1)
        {
            if (wasFtp) await DisconnectPaneAsync(pane);
            if (pane == PaneRight && dualPane) SetDualPane(false);
            return;
        }
        if (tab == ActiveOf(pane))
        {
            int idx = list.IndexOf(tab);
            await SwitchToTabAsync(pane, list[idx > 0 ? idx - 1 : idx + 1]);
        }
        CaptureActive(PaneLeft); CaptureActive(PaneRight);
        list.Remove(tab);
        var sess = tab.State.Ftp;
        if (sess is { } && !(syncSession == sess || tabsLeft.Concat(tabsRight).Any(t => t.State.Ftp == sess)))
        { try { sess.Dispose(); } catch { } }
        if (wasFtp && linkSession != null) await CloseLinkedLocalAsync(pane, linkSession);
        UpdateTabChrome();
        if (wasFtp) CollapseIfNoFtp();
        UpdateFavoriteConnectionHighlight();
    }

    /// <summary>
    /// While the left local pane moves within syncLocalBase, the right FTP pane goes to the
    /// matching remote folder if that folder exists. The relative path is case-insensitive on the
    /// local side and uses '/' remotely. Errors are swallowed, because this is async void.
    /// </summary>
    private async void TrySyncRemoteToLocal(FilePane pane)
    {
        if (syncingNav) return;
        if (syncSession == null || syncLocalBase == null || syncRemoteBase == null) return;
        if (pane != PaneLeft || pane.IsFtpMode || pane.CurrentPath.Length == 0) return;
        if (!PaneRight.IsFtpMode || PaneRight.Ftp != syncSession) return;
        string full, baseFull;
        try
        {
            full = Path.GetFullPath(pane.CurrentPath).TrimEnd('\\');
            baseFull = Path.GetFullPath(syncLocalBase).TrimEnd('\\');
        }
        catch { return; }
        string rel;
        if (string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase)) rel = "";
        else if (full.StartsWith(baseFull + "\\", StringComparison.OrdinalIgnoreCase)) rel = full[(baseFull.Length + 1)..].Replace('\\', '/');
        else return;
        // Example: base C:\Site with remote /www and path C:\Site\img\a give rel "img/a" and
        // target "/www/img/a"; remote "/" with an empty rel gives "", which becomes "/".
        var targetRemote = (syncRemoteBase.TrimEnd('/') + "/" + rel).TrimEnd('/');
        if (targetRemote.Length == 0) targetRemote = "/";
        if (string.Equals(targetRemote, PaneRight.CurrentPath, StringComparison.Ordinal)) return;
        // Set so that the FTP navigation below does not bounce back through TrySyncLocalToRemote.
        syncingNav = true;
        try
        {
            if (await syncSession.DirectoryExistsAsync(targetRemote))
                await PaneRight.NavigateFtpAsync(syncSession, targetRemote, true);
        }
        catch { }
        finally { syncingNav = false; }
    }

    /// <summary>
    /// Sort settings are mirrored only while the right pane shows the linked FTP session.
    /// </summary>
    private void MirrorSort(FilePane source)
    {
        if (syncSession == null || !PaneRight.IsFtpMode || PaneRight.Ftp != syncSession) return;
        var other = source == PaneLeft ? PaneRight : PaneLeft;
        other.SetSort(source.CurrentSortKey, source.SortIsReversed);
    }

    /// <summary>
    /// The reverse of remote mirroring: while the right FTP pane moves within syncRemoteBase, the
    /// left pane goes to the matching local folder. Remote paths compare case-sensitively, so
    /// /www/img maps to C:\Site\img but /WWW/img does not match.
    /// </summary>
    private void TrySyncLocalToRemote(FilePane pane)
    {
        if (syncingNav) return;
        if (syncSession == null || syncLocalBase == null || syncRemoteBase == null) return;
        if (pane != PaneRight || !pane.IsFtpMode || pane.Ftp != syncSession) return;
        var baseR = syncRemoteBase.TrimEnd('/');
        var cur = pane.CurrentPath.TrimEnd('/');
        string rel;
        if (string.Equals(cur, baseR, StringComparison.Ordinal)) rel = "";
        else if (cur.StartsWith(baseR + "/", StringComparison.Ordinal)) rel = cur[(baseR.Length + 1)..];
        else return;
        string target;
        try { target = rel.Length == 0 ? syncLocalBase : Path.Combine(syncLocalBase, rel.Replace('/', '\\')); }
        catch { return; }
        // Nothing happens if the local folder is missing or the check does not finish in time.
        if (!SafeIo.DirExists(target, 1200)) return;
        try
        {
            // Skips the navigation when the left pane is already at the target.
            if (string.Equals(Path.GetFullPath(target).TrimEnd('\\'), Path.GetFullPath(PaneLeft.CurrentPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        }
        catch { return; }
        syncingNav = true;
        try { PaneLeft.NavigateLocal(target); }
        finally { syncingNav = false; }
    }

    /// <summary>
    /// Lines are cut to 300 characters and only the last 60 are kept. The lock is shared with the
    /// timer tick, which reads the queue and clears termDirty.
    /// </summary>
    private void AppendTerminal(string line)
    {
        if (line.Length > 300) line = line[..300];
        lock (termLock)
        {
            termLines.Enqueue(line);
            while (termLines.Count > 60) termLines.Dequeue();
            termDirty = true;
        }
    }

    private void StartTerminalTimer()
    {
        // Every 300 ms on the UI thread, the text is rebuilt only if new lines have arrived, so
        // bursts of log output cost one redraw. Visibility is recomputed on every tick regardless.
        termTimer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
        { Interval = TimeSpan.FromMilliseconds(300) };
        termTimer.Tick += (_, _) =>
        {
            string? snapshot = null;
            lock (termLock)
            {
                if (termDirty) { snapshot = string.Join("\n", termLines); termDirty = false; }
            }
            if (snapshot != null)
            {
                FtpTerminal.Text = snapshot;
                FtpTerminal.UpdateLayout();
                FtpTerminal.ScrollToEnd();
            }
            UpdateTerminalVisibility();
        };
        termTimer.Start();
    }

    /// <summary>
    /// The terminal shows only when a pane is in FTP mode, the preview area is empty and there are
    /// log lines. The transfers panel shows when the preview is empty and transfers exist. When
    /// both show, each gets half of PreviewHost (at least 40), and the terminal's bottom margin
    /// leaves room for the transfers panel.
    /// </summary>
    private void UpdateTerminalVisibility()
    {
        bool paneIsFtp = PaneLeft.IsFtpMode || PaneRight.IsFtpMode;
        bool noContent = PreviewImage.Visibility != Visibility.Visible && PreviewText.Visibility != Visibility.Visible
            && PreviewGrid.Visibility != Visibility.Visible && ArchiveList.Visibility != Visibility.Visible
            && !pvActive && string.IsNullOrEmpty(PreviewMessage.Text);
        bool known;
        lock (termLock) { known = termLines.Count > 0; }
        bool show = paneIsFtp && noContent && known;
        FtpTerminal.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        bool hasTransfers = noContent && TransferManager.Items.Count > 0;
        TransfersPanel.Visibility = hasTransfers ? Visibility.Visible : Visibility.Collapsed;
        double half = Math.Max(40, PreviewHost.ActualHeight / 2);
        TransfersPanel.Height = show ? half : Math.Max(40, PreviewHost.ActualHeight);
        FtpTerminal.Margin = new Thickness(0, 0, 0, hasTransfers ? half : 0);
        // Game's flags follow the same conditions: it sits over the terminal only when transfers
        // are hidden.
        Game.OverContent = show && !hasTransfers;
        Game.Armed = noContent && !hasTransfers;
    }

    /// <summary>
    /// Returns null for a null session or one with no registered favorite.
    /// </summary>
    private FavoriteEntry? EntryOf(IRemoteSession? s) => s != null && sessionEntries.TryGetValue(s, out var e) ? e : null;

    /// <summary>
    /// Host and user are trimmed and lower-cased, and SFTP takes precedence over FTPS; " Srv ",
    /// port 22, "Usr" over SFTP gives "srv|22|usr|sftp".
    /// </summary>
    private static string AccountKey(FavoriteEntry e)
        => $"{e.Host.Trim().ToLowerInvariant()}|{e.Port}|{e.User.Trim().ToLowerInvariant()}|{(e.UseSftp ? "sftp" : e.UseFtps ? "ftps" : "ftp")}";

    /// <summary>
    /// Adds the remote path without its trailing slash, with a blank path counting as "/": "/www/"
    /// adds "|/www".
    /// </summary>
    private static string ConnectionKey(FavoriteEntry e)
        => AccountKey(e) + "|" + (string.IsNullOrWhiteSpace(e.RemotePath) ? "/" : e.RemotePath.TrimEnd('/'));
}
