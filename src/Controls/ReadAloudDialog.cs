/*
 * Shows a small, modeless dialog for reading one file aloud: the user picks a speech engine ("hd"
 * or "windows"), a voice and a rate, and the dialog then hands the file's text to ReadAloud for
 * background reading. The constructor loads the saved settings, builds the whole UI in code and
 * wires the events. SetEngine refills the voice list whenever a radio button becomes checked.
 * TestAsync synthesizes and plays a short sample. GoAsync extracts the text through
 * PreviewService, saves the choices, starts reading and closes the dialog. Settings are written
 * only when reading actually starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Piccola finestra unica per ogni lettura con voce (ePub, testo, documenti):
/// scegli voci HD (neurali Microsoft Edge) o voci di Windows, la voce e la velocita',
/// poi "Leggi" - la lettura continua in basso, senza aprire mille finestre.</summary>
internal sealed class ReadAloudDialog : Window
{
    /// <summary>Formati che sappiamo far leggere a voce alta.</summary>
    public static bool CanRead(string path) => PreviewService.KindFor(path) switch
    {
        PreviewKind.Ebook or PreviewKind.Text or PreviewKind.Docx or PreviewKind.DocLegacy => true,
        _ => false,
    };

    /// <summary>
    /// Uses the non-blocking Window.Show, so this returns at once; the dialog closes itself after
    /// it starts reading or when the user presses "Chiudi".
    /// </summary>
    public static void Show(string path, Window owner) => new ReadAloudDialog(path, owner).Show();

    private readonly string path;
    private readonly RadioButton rbHd, rbWin;
    private readonly ComboBox voiceBox;
    private readonly Slider rate;
    private readonly TextBlock rateText, note;
    private readonly Button go, test;
    /// <summary>
    /// Holds "hd" or "windows". SetEngine updates it, and TestAsync, GoAsync and SaveChoice read
    /// it.
    /// </summary>
    private string engine;

    private ReadAloudDialog(string filePath, Window owner)
    {
        path = filePath;
        var cfg = AppSettingsStore.Load();
        // Any stored value other than "windows", null included, falls back to "hd".
        engine = cfg.TtsEngine == "windows" ? "windows" : "hd";
        Title = "Leggi con voce";
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Owner = owner;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = DlgUi.Bg1;
        Foreground = DlgUi.Text;

        var panel = new StackPanel { Margin = new Thickness(16) };

        panel.Children.Add(new TextBlock { Text = "File:", Foreground = DlgUi.Dim, FontSize = 12 });
        panel.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(path),
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = path,
            Margin = new Thickness(0, 2, 0, 10)
        });

        panel.Children.Add(new TextBlock { Text = "Tipo di voce:", Foreground = DlgUi.Dim, FontSize = 12 });
        rbHd = new RadioButton { Content = "Voci HD (neurali, migliori - servono internet)", GroupName = "eng", Foreground = DlgUi.Text, Margin = new Thickness(0, 4, 0, 2), IsChecked = engine == "hd" };
        rbWin = new RadioButton { Content = "Voci di Windows (senza internet)", GroupName = "eng", Foreground = DlgUi.Text, Margin = new Thickness(0, 2, 0, 8), IsChecked = engine == "windows" };
        panel.Children.Add(rbHd);
        panel.Children.Add(rbWin);

        panel.Children.Add(new TextBlock { Text = "Voce:", Foreground = DlgUi.Dim, FontSize = 12 });
        var voiceRow = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
        test = new Button { Content = "Prova", Width = 70, Height = 28, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(test, Dock.Right);
        voiceBox = new ComboBox { Height = 28 };
        voiceRow.Children.Add(test);
        voiceRow.Children.Add(voiceBox);
        panel.Children.Add(voiceRow);

        panel.Children.Add(new TextBlock { Text = "Velocita':", Foreground = DlgUi.Dim, FontSize = 12 });
        var rateRow = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        rateText = new TextBlock { Width = 50, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(rateText, Dock.Right);
        // A stored rate outside the slider range is clamped first, so 2.5 becomes 2.0; snapping
        // then keeps the value on 0.1 steps.
        rate = new Slider { Minimum = 0.6, Maximum = 2.0, Value = Math.Clamp(cfg.TtsRate, 0.6, 2.0), TickFrequency = 0.1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
        rateRow.Children.Add(rateText);
        rateRow.Children.Add(rate);
        panel.Children.Add(rateRow);

        note = new TextBlock { Foreground = DlgUi.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        panel.Children.Add(note);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        go = new Button { Content = "Leggi", Width = 100, Height = 30, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var close = new Button { Content = "Chiudi", Width = 90, Height = 30, IsCancel = true };
        var flat = Application.Current?.TryFindResource("FlatToolButton") as Style;
        if (flat != null) { go.Style = flat; close.Style = flat; test.Style = flat; }
        bar.Children.Add(go);
        bar.Children.Add(close);
        panel.Children.Add(bar);

        Content = panel;

        rate.ValueChanged += (_, _) => Refresh();
        // ValueChanged fires only on later changes, so this call fills the label with the starting
        // value.
        Refresh();

        // These handlers are attached after IsChecked was set in the initializers, so they do not
        // fire during construction. Only the explicit call below passes the saved voice; a later
        // engine switch passes null and lands on the first voice in the list.
        rbHd.Checked += (_, _) => SetEngine("hd", null);
        rbWin.Checked += (_, _) => SetEngine("windows", null);
        SetEngine(engine, cfg.TtsVoice);

        close.Click += (_, _) => Close();
        // The async lambdas are fire-and-forget, so GoAsync and TestAsync catch their own
        // exceptions and show them in a message box.
        go.Click += async (_, _) => await GoAsync();
        test.Click += async (_, _) => await TestAsync();
    }

    /// <summary>Ricarica le voci del motore scelto: quelle nella lingua dell'app per prime,
    /// preferendo <paramref name="preferredVoice"/> se c'e' (altrimenti la prima).</summary>
    private void SetEngine(string eng, string preferredVoice)
    {
        engine = eng;
        voiceBox.Items.Clear();
        var voices = ReadAloud.Voices(eng);
        var ui = LanguageManager.CurrentLanguage;
        // Voices whose Lang begins with the current app language get sort key 0 and all others get
        // 1, so matching voices come first; each group is then sorted by name.
        foreach (var v in voices.OrderBy(v => v.Lang.StartsWith(ui, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                                .ThenBy(v => v.Name))
            voiceBox.Items.Add(new ComboBoxItem { Content = v.Name, Tag = v.Id });
        // Looks up the saved voice by its Id stored in Tag; the index is -1 when no voice was
        // requested or the requested one is missing for this engine.
        var idx = preferredVoice == null ? -1 : voiceBox.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string)i.Tag == preferredVoice);
        // If the saved voice is not found, the first voice is selected; an empty list leaves no
        // selection (-1).
        voiceBox.SelectedIndex = idx >= 0 ? idx : (voices.Count > 0 ? 0 : -1);

        note.Text = LanguageManager.T(eng == "hd"
            ? "Le voci HD sono quelle del servizio di lettura di Microsoft Edge (le stesse di CheLeggi): il testo viene inviato a quel servizio per essere trasformato in audio. Se un giorno Microsoft lo cambia, usa le voci di Windows."
            : "Le voci di Windows funzionano senza internet; altre lingue si aggiungono da Impostazioni di Windows > Ora e lingua > Voce.");
        // With no voices, both "Leggi" and "Prova" are disabled, and SelectedVoice would be null
        // anyway.
        go.IsEnabled = test.IsEnabled = voiceBox.Items.Count > 0;
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selected item has no string Tag.
    /// </summary>
    private string SelectedVoice => (voiceBox.SelectedItem as ComboBoxItem)?.Tag as string;

    private void SaveChoice()
    {
        // Reloads the settings instead of reusing the constructor's copy and changes only the
        // three voice fields before saving.
        var cfg = AppSettingsStore.Load();
        cfg.TtsEngine = engine;
        cfg.TtsVoice = SelectedVoice;
        // Rounding removes slider drift such as 1.3000000000000003, which is stored as 1.3.
        cfg.TtsRate = Math.Round(rate.Value, 1);
        AppSettingsStore.Save(cfg);
    }

    private async System.Threading.Tasks.Task TestAsync()
    {
        var voice = SelectedVoice;
        if (voice == null) return;
        // Disabling the button prevents overlapping tests; the finally block re-enables it whether
        // synthesis succeeds or fails.
        test.IsEnabled = false;
        try
        {
            var sample = LanguageManager.T("Questa e' la voce scelta per leggere il tuo libro.");
            // The sample cannot be cancelled; the returned file is played immediately as a
            // one-item list.
            var file = await ReadAloud.SynthesizeAsync(engine, voice, rate.Value, sample, CancellationToken.None);
            AudioPlayer.Instance.PlayNow(new[] { file });
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(this, LanguageManager.T("Impossibile provare la voce: ") + ex.Message, "Nice Explorer");
        }
        finally { test.IsEnabled = true; }
    }

    private async System.Threading.Tasks.Task GoAsync()
    {
        var voice = SelectedVoice;
        if (voice == null) return;
        go.IsEnabled = false;
        try
        {
            // Text is extracted before anything is saved, so a file with no readable text leaves
            // the settings unchanged.
            var p = await PreviewService.GeneratePreviewAsync(path, 0, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(p.Text))
            {
                // Shows the preview's own message if it has one; otherwise shows a generic "no
                // text" message. The button is re-enabled so the user can try again.
                LocMessageBox.Show(this, p.Message ?? LanguageManager.T("Non c'e' testo da leggere."), "Nice Explorer");
                go.IsEnabled = true;
                return;
            }
            SaveChoice();
            var title = Path.GetFileNameWithoutExtension(path);
            var main = Application.Current.MainWindow as MainWindow;
            // The status callback can run off the UI thread, so BeginInvoke marshals it to the
            // dispatcher. If the main window is not a MainWindow, the messages are dropped.
            ReadAloud.Start(title, p.Text, engine, voice, rate.Value, msg =>
                Application.Current.Dispatcher.BeginInvoke(new Action(() => main?.ShowStatus(msg))));
            // Reading continues without the dialog, so it closes as soon as reading has started.
            Close();
        }
        catch (Exception ex)
        {
            // Re-enables the button because the dialog stays open after a failure.
            go.IsEnabled = true;
            LocMessageBox.Show(this, ex.Message, "Nice Explorer");
        }
    }

    /// <summary>
    /// Formats with one decimal in the current culture, so a rate of 1.2 shows as "1.2x" or "1,2x"
    /// depending on the culture.
    /// </summary>
    private void Refresh() => rateText.Text = rate.Value.ToString("0.0") + "x";
}
