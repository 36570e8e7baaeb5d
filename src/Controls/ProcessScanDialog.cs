/*
 * A WPF dialog that runs ProcessScanner.ScanAsync, keeps the returned list in the result field and
 * draws one card per entry into a scrollable panel. A scan starts when the window loads and again
 * each time the button is pressed. Starting a new scan cancels the previous one through the shared
 * CancellationTokenSource, and closing the window cancels it too. Render redraws the list from
 * result, filtered by the "show normal" checkbox, so toggling it never rescans. Each card offers
 * web search, VirusTotal, reveal in the owner window, a question to Nicy and, for flagged entries,
 * termination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

// Diagnosi dei processi in esecuzione: mostra quelli sospetti o da controllare e permette di cercarli,
// aprirli su VirusTotal, mostrarne il file, chiedere a Nicy o terminarli.
internal sealed class ProcessScanDialog : Window
{
    /// <summary>
    /// The list is rebuilt from scratch by both ScanAsync and Render, so it never keeps rows from
    /// an earlier draw.
    /// </summary>
    private readonly StackPanel list = new();
    private readonly TextBlock status, summary;
    private readonly Button scan;
    private readonly CheckBox showAll;
    /// <summary>
    /// The result is replaced only when a scan finishes without error, so a failed or cancelled
    /// scan leaves the previous list in place for Render.
    /// </summary>
    private List<ProcInfo> result = new();
    /// <summary>
    /// This holds the token source of the scan in progress. It is cancelled by the next ScanAsync
    /// call or when the window closes.
    /// </summary>
    private CancellationTokenSource? cts;

    public ProcessScanDialog(Window owner)
    {
        var frame = FileToolUi.Frame(owner, "Diagnosi dei processi (sospetti e virus)", 900, 700);
        Title = frame.Title; Width = frame.Width; Height = frame.Height;
        MinWidth = 640; MinHeight = 420; ShowInTaskbar = false; Owner = owner;
        WindowStartupLocation = frame.WindowStartupLocation;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        var root = new DockPanel { Margin = new Thickness(14) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(bar, Dock.Top);
        scan = FileToolUi.Primary(FileToolUi.Btn("Analizza i processi", 160));
        showAll = new CheckBox { Content = "mostra anche i processi normali", Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
        summary = new TextBlock { Foreground = DlgUi.Text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(scan); bar.Children.Add(showAll); bar.Children.Add(summary);
        root.Children.Add(bar);

        var note = new TextBlock
        {
            Text = "Controlla firma digitale, posizione del file, nomi che imitano quelli di Windows e comandi tipici dei malware, poi cerca i dubbi su internet. Non e' un antivirus: un processo segnalato non e' per forza un virus.",
            Foreground = DlgUi.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        status = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        root.Children.Add(new ScrollViewer
        {
            Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1)
        });

        Content = root;
        // The button and the Loaded event share one scan path. The button stays disabled while a
        // scan runs.
        scan.Click += async (_, _) => await ScanAsync();
        showAll.Checked += (_, _) => Render();
        showAll.Unchecked += (_, _) => Render();
        // Cancelling on close lets a running scan stop, as long as the scanner observes the token.
        Closing += (_, _) => cts?.Cancel();
        Loaded += async (_, _) => await ScanAsync();
    }

    /// <summary>
    /// The sizes use binary units. For example, 1572864 bytes is shown as "1.5 MB". Anything under
    /// 1 MB, including zero, is shown in KB, so 512 bytes becomes "0.5 KB".
    /// </summary>
    private static string Fmt(long b) =>
        b >= 1073741824L ? $"{b / 1073741824.0:0.##} GB"
        : b >= 1048576L ? $"{b / 1048576.0:0.#} MB"
        : $"{b / 1024.0:0.#} KB";

    private async Task ScanAsync()
    {
        // The old source is cancelled before it is replaced, so an earlier scan still running
        // stops instead of overwriting the result later.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var token = cts.Token;
        scan.IsEnabled = false;
        list.Children.Clear();
        summary.Text = "";
        list.Children.Add(new TextBlock { Text = "Analisi in corso: ci vuole qualche decina di secondi...", Foreground = DlgUi.Dim, Margin = new Thickness(12) });
        try
        {
            // Each progress message is posted to the UI thread through the dispatcher, so the
            // scanner may report from any thread.
            result = await ProcessScanner.ScanAsync(s => Dispatcher.BeginInvoke(() => status.Text = s), token);
            Render();
            var sus = result.Count(p => p.Verdict == "Sospetto");
            var che = result.Count(p => p.Verdict == "Da controllare");
            // The total adds up Count instead of using result.Count, because one entry can stand
            // for several instances, as the row's "(xN)" shows.
            summary.Text = $"{result.Sum(p => p.Count)} processi: {sus} sospetti, {che} da controllare";
            status.Text = sus + che == 0
                ? "Non ho trovato niente di anomalo."
                : "Guarda i processi segnalati: usa \"Cerca su internet\" e \"Chiedi a Nicy\" per capire cosa sono prima di chiuderli.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { status.Text = "Analisi non riuscita: " + ex.Message; }
        // This line runs after success, cancellation or error alike, so the button always comes
        // back.
        scan.IsEnabled = true;
    }

    private void Render()
    {
        list.Children.Clear();
        // IsChecked is a nullable bool. Comparing it with true treats the indeterminate state as
        // unchecked.
        foreach (var p in result.Where(p => showAll.IsChecked == true || p.Verdict != "Normale"))
            list.Children.Add(Row(p));
        // The placeholder also appears when the scan returned no entries at all.
        if (list.Children.Count == 0)
            list.Children.Add(new TextBlock { Text = "Nessun processo anomalo. Spunta \"mostra anche i processi normali\" per vederli tutti.", Foreground = DlgUi.Dim, Margin = new Thickness(12) });
    }

    /// <summary>
    /// Shell execution opens URLs in the default browser. Any failure to launch is swallowed.
    /// </summary>
    private static void Open(string what, string? args = null) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(what) { UseShellExecute = true, Arguments = args ?? "" }); } catch { } }

    private UIElement Row(ProcInfo p)
    {
        // Any verdict other than the two flagged strings gets the green colour.
        var color = p.Verdict == "Sospetto" ? Color.FromRgb(229, 57, 53)
                  : p.Verdict == "Da controllare" ? Color.FromRgb(255, 167, 38)
                  : Color.FromRgb(76, 175, 80);
        var body = new StackPanel { Margin = new Thickness(10, 6, 8, 6) };

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        var badge = new Border { Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(3), Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(0, 0, 8, 0) };
        badge.Child = new TextBlock { Text = p.Verdict, Foreground = Brushes.Black, FontSize = 11, FontWeight = FontWeights.SemiBold };
        head.Children.Add(badge);
        head.Children.Add(new TextBlock { Text = p.Name + (p.Count > 1 ? $"  (x{p.Count})" : ""), FontWeight = FontWeights.SemiBold, FontSize = 14 });
        // The signer is shown only for trusted entries. "non firmato" appears only when SigStatus
        // is exactly "NotSigned", and any other status adds nothing.
        head.Children.Add(new TextBlock { Text = "   " + Fmt(p.Memory) + (p.Trusted ? "   firmato: " + p.Signer : p.SigStatus == "NotSigned" ? "   non firmato" : ""), Foreground = DlgUi.Dim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(head);

        if (p.Path.Length > 0)
            body.Children.Add(new TextBlock { Text = p.Path, Foreground = DlgUi.Dim, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = p.Path, Margin = new Thickness(0, 2, 0, 0) });

        // At most six reasons are listed here, while "Chiedi a Nicy" sends all of them.
        foreach (var r in p.Reasons.Take(6))
            body.Children.Add(new TextBlock { Text = "• " + r, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) });
        if (p.Online.Length > 0)
            body.Children.Add(new TextBlock { Text = "Database online: " + p.Online, Foreground = DlgUi.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        if (p.Web.Length > 0)
            body.Children.Add(new TextBlock { Text = "Dal web:\n" + p.Web, Foreground = DlgUi.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });

        var btns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // This local helper builds each action button. It applies the application's FlatToolButton
        // style when that resource exists.
        void Btn(string text, Action act, string? tip = null)
        {
            var b = new Button { Content = text, Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
            if (Application.Current?.TryFindResource("FlatToolButton") is Style st) b.Style = st;
            b.Click += (_, _) => act();
            btns.Children.Add(b);
        }
        Btn("Cerca su internet", () => Open("https://www.google.com/search?q=" + Uri.EscapeDataString(p.Name + " process is it safe or a virus")));
        // The VirusTotal link is offered only when a hash was computed, because it is built
        // straight from that hash.
        if (p.Sha256.Length > 0) Btn("VirusTotal", () => Open("https://www.virustotal.com/gui/file/" + p.Sha256), "Apre l'analisi di decine di antivirus su questo file (SHA-256 " + p.Sha256 + ")");
        // The file's existence is checked once, when the card is built, not when the button is
        // clicked.
        if (p.Path.Length > 0 && File.Exists(p.Path)) Btn("Mostra il file", () =>
        {
            // Revealing the file needs a MainWindow owner. With any other owner the click does
            // nothing.
            if (Owner is MainWindow mw) { mw.RevealInActivePane(p.Path); mw.Activate(); }
        }, "Lo mostra in Nice Explorer");
        Btn("Chiedi a Nicy", () =>
        {
            // Without a MainWindow owner there is no Nicy panel to show, so the click is ignored.
            if (Owner is not MainWindow mw) return;
            mw.ShowNicy();
            NicyShared.Panel.AskWeb($"Cerca su internet: il processo {p.Name} ({p.Path}) e' sicuro o potrebbe essere un virus? Motivi del sospetto: {string.Join("; ", p.Reasons)}.",
                                    $"{p.Name} process what is it legitimate or malware");
            mw.Activate();
        }, "Nicy cerca su internet cos'e' questo processo");
        // Termination is offered only for flagged entries, never for "Normale" ones.
        if (p.Verdict != "Normale") Btn("Termina il processo", () =>
        {
            if (LocMessageBox.Show(this, "Chiudere " + p.Name + (p.Count > 1 ? " (tutte le " + p.Count + " istanze)" : "") + "?\n\nSe e' un programma che usi, potresti perdere lavoro non salvato.",
                                "Termina il processo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            int killed = 0;
            // GetProcessesByName expects the name without its extension, so "foo.exe" is looked up
            // as "foo".
            foreach (var pr in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(p.Name)))
            {
                // When the path is known, only processes whose main module matches it are killed,
                // which spares unrelated processes with the same name. With an empty path, every
                // same-name process is killed. A protected process can throw on MainModule or
                // Kill; it is then skipped.
                try { if (p.Path.Length == 0 || string.Equals(pr.MainModule?.FileName, p.Path, StringComparison.OrdinalIgnoreCase)) { pr.Kill(); killed++; } }
                catch { }
            }
            // The success message appears if at least one instance was killed, even when others
            // failed.
            status.Text = killed > 0 ? p.Name + " chiuso." : "Non riesco a chiuderlo (servono i permessi di amministratore?).";
        });
        body.Children.Add(btns);

        // The inner border draws a 4-pixel stripe in the verdict colour on the left. The outer
        // border adds a separator line under each card.
        var card = new Border { BorderBrush = new SolidColorBrush(color), BorderThickness = new Thickness(4, 0, 0, 0), Child = body };
        return new Border { BorderBrush = DlgUi.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = card };
    }
}
