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

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string pcszFile;
        public string pcszClass;
        public uint oaifInFlags;
    }

    private async Task NavigateLocalProgressiveAsync(string path, bool pushHistory)
    {
        if (NetworkBrowser.IsServerRoot(path)) { NavigateLocal(path, pushHistory); return; }
        progCts?.Cancel();
        var cts = progCts = new CancellationTokenSource();
        var ct = cts.Token;
        SaveScroll();
        // The scroll position is restored only when reloading the same local folder
        // (case-insensitive) or when a restore was explicitly requested; the flag is consumed
        // right away.
        bool sameRoot = pendingScrollRestore
                        || (!IsFtpMode && string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase));
        pendingScrollRestore = false;
        var from = cameFrom; cameFrom = null;
        // Back history only records local paths; FTP locations or an empty current path push a
        // single empty entry instead.
        if (pushHistory && !IsFtpMode && CurrentPath.Length > 0)
        { backStack.Add(CurrentPath); forwardStack.Clear(); }
        // Da FTP (o senza cartella corrente) si aggiunge una sola voce locale
        // con path vuoto, abbastanza per tornare sulla root.
        else if (pushHistory && (IsFtpMode || CurrentPath.Length == 0))
        {
            backStack.Add("");
            forwardStack.Clear();
        }
        // FTP mode is dropped before CurrentPath changes, so anything reading the pane from here
        // on sees a local folder.
        IsFtpMode = false; Ftp = null;
        CurrentPath = path; AddressBox.Text = path;
        ReplaceItems([], true);
        StatusText.Text = LanguageManager.T("Caricamento...");
        UpdateTint();
        // Barra del titolo e pulsanti della barra applicazioni.
        PathOrTitleChanged?.Invoke(this);
        sizeCts?.Cancel();   // le taglie del folder appena lasciato non servono più
        SetStale(false);
        StripeAdorner? load = null; AdornerLayer? loadLayer = null;
        // The stripe is purely visual; a missing adorner layer or a failure while adding it must
        // not stop the navigation.
        try { loadLayer = AdornerLayer.GetAdornerLayer(List); if (loadLayer != null) { load = new StripeAdorner(List); loadLayer.Add(load); } }
        catch { /* solo decorativo */ }
        // La consegna e' a gruppi: un passaggio per voce fra i thread su
        // cartelle con migliaia di voci non finirebbe mai.
        var q = new System.Collections.Concurrent.ConcurrentQueue<NiceExplorer.Models.FileEntry>();
        bool done = false;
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
                // done is read before draining, so items enqueued just before the scan ends are
                // still picked up: the loop only exits once done was already true and the queue is
                // empty.
                bool finished = Volatile.Read(ref done);
                // A newer navigation cancels this token; returning here leaves Items to the newer
                // call, and the finally block still removes this stripe.
                if (ct.IsCancellationRequested) return;
                int groups = 0;
                // The queue is drained at most 300 items per pass so the UI thread yields between
                // batches; a full batch waits 15 ms before the next pass, a partial one 100 ms.
                while (groups < 300 && q.TryDequeue(out var item)) { Items.Add(item); groups++; }
                if (groups > 0) StatusText.Text = $"{RealCount} elementi...";
                if (finished && q.IsEmpty) break;
                await Task.Delay(groups >= 300 ? 15 : 100);
            }
            if (ct.IsCancellationRequested) return;
            // The list is rebuilt once after streaming, without parent entries, before scroll
            // position, thumbnails and folder sizes are started against the final items.
            ReplaceItems(Items.Where(x => !x.IsParent).ToList(), true);
            ShowCountStatus();
            var came = FindCameFrom(from);
            if (revealFile != null) CenterOnPath(revealFile);
            else if (came != null) ShowCameFrom(came, sameRoot, ScrollKey(false, path)); else if (sameRoot) RestoreScroll(ScrollKey(false, path)); else ScrollListToTop();
            UpdateTint();
            StartThumbnailLoading();
            StartFolderSizes(false);
            ResetFolderWatch();
            // Waits up to 160 × 250 ms = 40 s while loading is pending, stopping early on
            // cancellation, so the stripe stays visible during that time.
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
            // Only clear progCts if no later navigation has replaced it, otherwise that navigation
            // would lose its cancellation handle.
            if (progCts == cts) progCts = null;
        }
    }

    // Mostra la barra di caricamento sulla riga dell'elemento mentre `go` apre la cartella.
    private async Task NavigateWithStripes(FileEntry fe, Func<Task> go)
    {
        StripeAdorner? stripe = null; AdornerLayer? stripeLayer = null;
        try
        {
            if (List.ItemContainerGenerator.ContainerFromItem(fe) is ListViewItem row)
            {
                stripeLayer = AdornerLayer.GetAdornerLayer(row);
                if (stripeLayer != null) { stripe = new StripeAdorner(row); stripeLayer.Add(stripe); }
            }
            // Yielding at Background priority lets the row stripe render before go() starts its
            // work.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await go();
        }
        catch (Exception ex)
        {
            // Any failure while opening is reported through StatusMessage and not rethrown.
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

public class FilePaneDragPayload
{
    public FilePane? Source;
    public List<FileEntry> Entries = [];
}

internal sealed class SearchFilterUi
{
    public System.Windows.UIElement Element { get; }

    private readonly ComboBox type, date;
    private readonly TextBox min, max;

    private static readonly (string Label, string? Value)[] Types =
    [
        ("Qualsiasi tipo", null),
        ("Immagini", "Immagini"), ("Video", "Video"), ("Audio", "Audio"), ("Documenti", "Documenti"),
        ("Archivi", "Archivi"), ("Testi e codice", "Testi e codice"), ("Programmi", "Programmi"),
    ];
    private static readonly (string Label, int Days)[] Dates =
    [
        ("Qualsiasi data", 0), ("Ultime 24 ore", 1), ("Ultimi 7 giorni", 7),
        ("Ultimi 30 giorni", 30), ("Ultimo anno", 365),
    ];

    public SearchFilterUi(NiceExplorer.Services.SearchFilter? init, bool vertical, System.Windows.Media.Brush? fg = null)
    {
        type = new ComboBox { MinWidth = 130 };
        date = new ComboBox { MinWidth = 130 };
        min = new TextBox { Width = 54, Padding = new Thickness(3, 2, 3, 2), ToolTip = "Dimensione minima in MB (vuoto = nessun limite)", VerticalContentAlignment = VerticalAlignment.Center };
        max = new TextBox { Width = 54, Padding = new Thickness(3, 2, 3, 2), ToolTip = "Dimensione massima in MB (vuoto = nessun limite)", VerticalContentAlignment = VerticalAlignment.Center };

        System.Windows.Controls.TextBlock Txt(string s, Thickness m) => new()
        {
            Text = s, Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center, Margin = m,
        };

        foreach (var (l, _) in Types) type.Items.Add(l);
        foreach (var (l, _) in Dates) date.Items.Add(l);
        // A type not in the list, or a null init, selects "Qualsiasi tipo".
        type.SelectedIndex = Math.Max(0, Array.FindIndex(Types, t => t.Value == init?.Type));
        date.SelectedIndex = 0;
        if (init?.Since != null)
        {
            var days = ((DateTime.Now - init.Since.Value).TotalDays);
            // Picks the smallest range that covers the saved age, with half a day of slack: a
            // Since 6.8 days old selects "Ultimi 7 giorni"; an age beyond 365.5 days falls back to
            // index 0.
            date.SelectedIndex = Math.Max(0, Array.FindIndex(Dates, d => d.Days > 0 && d.Days >= days - 0.5));
        }
        if (init != null && init.MinBytes > 0) min.Text = (init.MinBytes / 1048576.0).ToString("0.##");
        // long.MaxValue means no upper bound, so the max box stays empty in that case.
        if (init != null && init.MaxBytes < long.MaxValue) max.Text = (init.MaxBytes / 1048576.0).ToString("0.##");

        var sizeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sizeRow.Children.Add(Txt("Dimensione da", vertical
            ? new Thickness(0, 0, 4, 0) : new Thickness(8, 0, 4, 0)));
        sizeRow.Children.Add(min);
        sizeRow.Children.Add(Txt("a", new Thickness(4, 0, 4, 0)));
        sizeRow.Children.Add(max);
        sizeRow.Children.Add(Txt("MB", new Thickness(4, 0, 0, 0)));

        if (vertical)
        {
            type.Margin = new Thickness(0, 0, 0, 0);
            date.Margin = new Thickness(0, 4, 0, 0);
            sizeRow.Margin = new Thickness(0, 4, 0, 0);
            var v = new StackPanel();
            v.Children.Add(type);
            v.Children.Add(date);
            v.Children.Add(sizeRow);
            Element = v;
        }
        else
        {
            var h = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            type.Margin = new Thickness(0, 0, 0, 0);
            date.Margin = new Thickness(8, 0, 0, 0);
            h.Children.Add(type);
            h.Children.Add(date);
            h.Children.Add(sizeRow);
            Element = h;
        }
    }

    /// <summary>Back to no filter: any type, any date, no size limits.</summary>
    public void Clear()
    {
        type.SelectedIndex = 0;
        date.SelectedIndex = 0;
        min.Text = "";
        max.Text = "";
    }

    /// <summary>
    /// Accepts a comma as decimal separator and parses invariantly; empty, invalid, zero or
    /// negative input gives 0, meaning no limit. Example: "1,5" gives 1572864 bytes.
    /// </summary>
    private static long Mb(string s) => double.TryParse(s.Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0
        ? (long)(v * 1048576) : 0;

    public NiceExplorer.Services.SearchFilter? Filter
    {
        get
        {
            var lo = Mb(min.Text);
            var hi = Mb(max.Text);
            int days = Dates[Math.Max(0, date.SelectedIndex)].Days;
            string? tvalue = Types[Math.Max(0, type.SelectedIndex)].Value;

            var f = new NiceExplorer.Services.SearchFilter(
                tvalue,
                lo,
                hi > 0 ? hi : long.MaxValue,
                days > 0 ? DateTime.Now.AddDays(-days) : null);
            // A filter with nothing active is returned as null.
            return f.Active ? f : null;
        }
    }
}
