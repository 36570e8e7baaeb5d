using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// The Nicy panel: the chat with the assistant (question box, answers, close), file summaries, the
/// questions other tools send, and the actions Nicy runs through the host of the panel (the main
/// window or the preview).
/// </summary>
public sealed class NicyPanel : UserControl
{
    /// <summary>Open folder and selected names of the main window.</summary>
    public static Func<(string? dir, List<string> names)>? Context { get; set; }
    /// <summary>Runs an action of the main window and returns the sentence for the user ("" when unknown).</summary>
    public static Func<string, Dictionary<string, string>, string>? RunTool { get; set; }
    /// <summary>The file selected in the main window.</summary>
    public static Func<string?>? SelectedFile { get; set; }

    /// <summary>The file shown by the host of the panel (the preview).</summary>
    public Func<string?>? FileProvider { get; set; }
    /// <summary>Format and size of the file shown.</summary>
    public Func<string>? FileDescription { get; set; }
    /// <summary>Runs an action on the file shown; when set it takes the place of <see cref="RunTool"/>.</summary>
    public Func<string, Dictionary<string, string>, string>? ToolRunner { get; set; }

    public event Action? CloseRequested;

    private readonly NicyChat chat = new();
    private readonly DockPanel header = new() { Margin = new Thickness(10, 8, 6, 6) };
    private readonly Border fileBar = new() { Padding = new Thickness(10, 5, 6, 5), Visibility = Visibility.Collapsed };
    private readonly TextBlock fileName = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly StackPanel messages = new() { Margin = new Thickness(0, 6, 0, 6) };
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox input = new() { TextWrapping = TextWrapping.Wrap, MaxHeight = 120, MinHeight = 30, Padding = new Thickness(6, 5, 6, 5), VerticalContentAlignment = VerticalAlignment.Center };
    private string? file;
    private CancellationTokenSource? cts;

    public NicyPanel()
    {
        SetResourceReference(BackgroundProperty, "Bg1");
        SetResourceReference(ForegroundProperty, "TextBrush");
        var root = new DockPanel();

        var icon = new Image { Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0) };
        icon.SetResourceReference(Image.SourceProperty, "NicyIconSource");
        var close = new Button { Content = "✕", ToolTip = "Chiudi Nicy", Width = 28, Height = 28 };
        close.SetResourceReference(StyleProperty, "IconButton");
        close.Click += (_, _) => CloseRequested?.Invoke();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(icon);
        header.Children.Add(new TextBlock { Text = "Nicy", FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The file at hand, with the summary one click away.
        var summarize = new Button { Content = "✦ Riassumi", Padding = new Thickness(10, 0, 10, 0), Height = 26, Margin = new Thickness(8, 0, 0, 0) };
        summarize.SetResourceReference(StyleProperty, "FlatToolButton");
        summarize.Click += (_, _) => { if (file != null) StartSummary(file); };
        var bar = new DockPanel();
        DockPanel.SetDock(summarize, Dock.Right);
        bar.Children.Add(summarize);
        fileName.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");
        bar.Children.Add(fileName);
        fileBar.Child = bar;
        fileBar.SetResourceReference(Border.BackgroundProperty, "Bg2");
        DockPanel.SetDock(fileBar, Dock.Top);
        root.Children.Add(fileBar);

        var send = new Button { Content = "Invia", Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0) };
        send.SetResourceReference(StyleProperty, "FlatToolButton");
        send.Click += (_, _) => Send();
        input.SetResourceReference(BackgroundProperty, "Bg2");
        input.SetResourceReference(ForegroundProperty, "TextBrush");
        input.SetResourceReference(BorderBrushProperty, "LineBrush");
        // Enter sends; Shift+Enter starts a new line.
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) { input.SelectedText = "\n"; input.CaretIndex = input.SelectionStart + 1; }
            else Send();
            e.Handled = true;
        };
        var ask = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(send, Dock.Right);
        ask.Children.Add(send);
        ask.Children.Add(input);
        DockPanel.SetDock(ask, Dock.Bottom);
        root.Children.Add(ask);

        scroll.Content = messages;
        root.Children.Add(scroll);
        Content = root;

        AddBubble("Ciao, sono Nicy! Chiedimi qualcosa, fammi riassumere un file o dimmi cosa fare: per esempio rinominare, convertire o ruotare.", false);
        // The selection of the main window changes without telling the panel: the file bar
        // catches up when the pointer comes in.
        MouseEnter += (_, _) => RefreshFile();
    }

    /// <summary>Room kept free right of the header (the window's caption buttons).</summary>
    public void SetHeaderInset(double inset) => header.Margin = new Thickness(10, 8, 6 + Math.Max(0, inset), 6);

    /// <summary>Reads the file at hand again and offers "Riassumi" when its text can be summarised.</summary>
    public void RefreshFile()
    {
        file = FileProvider != null ? FileProvider() : SelectedFile?.Invoke();
        bool show = file != null && File.Exists(file) && SummaryText.CanSummarize(file);
        fileName.Text = show ? Path.GetFileName(file) : "";
        fileBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void StartSummary(string path) =>
        Run("Riassumi " + Path.GetFileName(path), ct => chat.SummarizeAsync(path, ct));

    /// <summary>A question as if the user had typed it: Nicy may use the tools of the host.</summary>
    public void Ask(string msg) => Run(msg, ct => chat.AskAsync(msg, Situation(), "", ToolRunner, RunTool, ct));

    /// <summary>Shows <paramref name="shownText"/> and hands the model <paramref name="prompt"/>, which carries its own material.</summary>
    public void AskAbout(string shownText, string prompt) =>
        Run(shownText, ct => chat.AskAsync(prompt, Situation(), "", null, null, ct));

    /// <summary>Shows <paramref name="shownText"/>, searches the web for <paramref name="webQuery"/> and answers from the results.</summary>
    public void AskWeb(string shownText, string webQuery) =>
        Run(shownText, ct => chat.AskWebAsync(shownText, Situation(), webQuery, ct));

    private string Situation()
    {
        var f = FileProvider != null ? FileProvider() : SelectedFile?.Invoke();
        return NicyChat.Situation(ToolRunner == null ? Context?.Invoke() : null, f, FileDescription?.Invoke());
    }

    private void Send()
    {
        var q = input.Text.Trim();
        if (q.Length == 0) return;
        input.Clear();
        RefreshFile();
        Ask(q);
    }

    /// <summary>
    /// Shows the request and a placeholder answer that the result then fills. A new request cancels
    /// the one still running.
    /// </summary>
    private async void Run(string shown, Func<CancellationToken, Task<string>> work)
    {
        cts?.Cancel();
        var mine = cts = new CancellationTokenSource();
        AddBubble(shown, true);
        var answer = AddBubble("...", false);
        try { answer.Text = await work(mine.Token); }
        catch (OperationCanceledException) { answer.Text = "(domanda interrotta)"; }
        catch (Exception ex) { answer.Text = "Qualcosa e' andato storto: " + ex.Message; }
        scroll.ScrollToEnd();
    }

    private BubbleText AddBubble(string text, bool mine)
    {
        var t = new BubbleText { Text = text };
        t.SetResourceReference(TextBlock.ForegroundProperty, mine ? "AccentTextBrush" : "TextBrush");
        var b = new Border
        {
            Child = t, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6),
            Margin = mine ? new Thickness(40, 4, 10, 4) : new Thickness(10, 4, 40, 4),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        b.SetResourceReference(Border.BackgroundProperty, mine ? "AccentDarkBrush" : "Bg2");
        messages.Children.Add(b);
        scroll.ScrollToEnd();
        return t;
    }
}
