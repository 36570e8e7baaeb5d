/*
 * Opens a local folder progressively. A background task enumerates the folder into a concurrent
 * queue, and the UI loop moves the entries into Items in batches. When the listing is complete, it
 * rebuilds the list without parent entries, picks a scroll position and starts thumbnail,
 * folder-size and watch work. progCts, navCts and sizeCts are shared with other navigation code,
 * and a new call cancels the previous listing. NavigateWithStripes shows a row adorner while
 * another navigation runs, and PaneState and FilePaneDragPayload carry pane snapshots and drag
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

public partial class FilePane : UserControl
{
    public enum SortKey { Name, Size, Modified, Type }

    /// <summary>
    /// Sequential layout with Unicode strings for interop, so the field order must stay as
    /// declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string pcszFile;
        public string pcszClass;
        public uint oaifInFlags;
    }

    private async Task NavigateLocalProgressiveAsync(string path, bool pushHistory)
    {
        // Server roots skip the progressive path and use NavigateLocal.
        if (NetworkBrowser.IsServerRoot(path)) { NavigateLocal(path, pushHistory); return; }
        progCts?.Cancel();
        navCts?.Cancel();   // an FTP listing still on its way must not fill the pane afterwards
        // The local cts lets the finally block clear progCts only if no newer navigation has
        // replaced it.
        var cts = progCts = new CancellationTokenSource();
        var ct = cts.Token;
        SaveScroll();
        // Reopening the current folder, or a pending restore, means the old scroll position is
        // restored instead of jumping to the top.
        bool sameRoot = pendingScrollRestore
                        || (!IsFtpMode && string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase));
        pendingScrollRestore = false;
        var from = cameFrom; cameFrom = null;
        if (pushHistory && !IsFtpMode && CurrentPath.Length > 0)
        { backStack.Add(CurrentPath); forwardStack.Clear(); }
        // Da FTP (o senza cartella corrente) si aggiunge una sola voce locale
        // con path vuoto, abbastanza per tornare sulla root.
        else if (pushHistory && (IsFtpMode || CurrentPath.Length == 0))
        {
            backStack.Add("");
            forwardStack.Clear();
        }
        IsFtpMode = false; Ftp = null;
        CurrentPath = path; AddressBox.Text = path;
        // The list is emptied first so entries from the previous folder are not shown while the
        // new one loads.
        ReplaceItems([], true);
        StatusText.Text = LanguageManager.T("Caricamento...");
        UpdateTint();
        // Barra del titolo e pulsanti della barra applicazioni.
        PathOrTitleChanged?.Invoke(this);
        sizeCts?.Cancel();   // le taglie del folder appena lasciato non servono più
        SetStale(false);
        StripeAdorner? load = null; AdornerLayer? loadLayer = null;
        try { loadLayer = AdornerLayer.GetAdornerLayer(List); if (loadLayer != null) { load = new StripeAdorner(List); loadLayer.Add(load); } }
        catch { /* solo decorativo */ }
        // La consegna e' a gruppi: un passaggio per voce fra i thread su
        // cartelle con migliaia di voci non finirebbe mai.
        var q = new System.Collections.Concurrent.ConcurrentQueue<NiceExplorer.Models.FileEntry>();
        bool done = false;
        // Enumeration runs off the UI thread, and done is written with Volatile so the UI loop
        // sees it after the last enqueue.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var it in LocalFileSystem.EnumerateDirectory(path, ct)) q.Enqueue(it);
            Volatile.Write(ref done, true);
        });
        try
        {
            // Smistamento dei risultati consegnati finora: fino a 300 voci per giro.
            while (true)
            {
                // done is read before draining, so if it was already true every item was queued,
                // and an empty queue after the drain means the listing is complete.
                bool finished = Volatile.Read(ref done);
                if (ct.IsCancellationRequested) return;
                int taken = 0;
                while (taken < 300 && q.TryDequeue(out var item)) { Items.Add(item); taken++; }
                if (taken > 0) StatusText.Text = $"{RealCount} elementi...";
                if (finished && q.IsEmpty) break;
                // A full batch means more items are probably waiting, so the loop waits only 15
                // ms, otherwise 100 ms; for example, 1000 queued items drain as 300, 300, 300 and
                // 100 over four passes.
                await Task.Delay(taken >= 300 ? 15 : 100);
            }
            if (ct.IsCancellationRequested) return;
            // Rebuilds the list from Items without parent entries.
            ReplaceItems(Items.Where(x => !x.IsParent).ToList(), true);
            ShowCountStatus();
            var came = FindCameFrom(from);
            if (revealFile != null) CenterOnPath(revealFile);
            else if (came != null) ShowCameFrom(came, sameRoot, ScrollKey(false, path)); else if (sameRoot) RestoreScroll(ScrollKey(false, path)); else ScrollListToTop();
            UpdateTint();
            StartThumbnailLoading();
            StartFolderSizes(false);
            ResetFolderWatch();
            // Keeps the stripe visible for at most 160 × 250 ms, about 40 s, while loading is
            // pending, and stops early on cancellation.
            for (int i = 0; i < 160 && !ct.IsCancellationRequested && LoadingPending(); i++)
                await Task.Delay(250);
        }
        finally
        {
            if (load != null)
            {
                load.Stop();
                try { loadLayer?.Remove(load); } catch { }
            }
            if (progCts == cts) progCts = null;
        }
    }

    // Mostra la barra di caricamento sulla riga dell'elemento mentre `go` apre la cartella.
    private async Task NavigateWithStripes(FileEntry fe, Func<Task> go)
    {
        StripeAdorner? stripe = null; AdornerLayer? stripeLayer = null;
        try
        {
            // A virtualized row may have no container, in which case no stripe is shown but go
            // still runs.
            if (List.ItemContainerGenerator.ContainerFromItem(fe) is ListViewItem row)
            {
                stripeLayer = AdornerLayer.GetAdornerLayer(row);
                if (stripeLayer != null) { stripe = new StripeAdorner(row); stripeLayer.Add(stripe); }
            }
            // Yielding at Background priority lets the adorner render before go starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await go();
        }
        catch (Exception ex)
        {
            // Failures are reported through StatusMessage instead of propagating to the caller.
            StatusMessage?.Invoke("Impossibile aprire la cartella: " + ex.Message);
        }
        finally
        {
            if (stripe != null)
            {
                stripe.Stop();
                try { stripeLayer?.Remove(stripe); } catch { }
            }
        }
    }
}

/// <summary>
/// Snapshot of a pane's location, remote session, sort order and history; the sort defaults come
/// from FilePane's saved values.
/// </summary>
public class PaneState
{
    public bool IsFtp;
    public IRemoteSession? Ftp;
    public string Path = "";
    public FilePane.SortKey Sort = FilePane.SavedSortKey;
    public bool SortReversed = FilePane.SavedSortReversed;
    public List<string> Back = [];
    public List<string> Forward = [];
}

/// <summary>
/// Entries being dragged, together with the pane they came from.
/// </summary>
public class FilePaneDragPayload
{
    public FilePane? Source;
    public List<FileEntry> Entries = [];
}
