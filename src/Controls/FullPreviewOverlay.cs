/*
 * Adds four features to the preview overlay: an AI help mode for the text editor, animated SVG
 * display through WebView2, background removal for images, and a speech-balloon layer that is
 * created only when first needed. When AI help starts, it records the edited file's write time and
 * size and writes a JSON context file into a fixed Documents folder. It also copies a guide to the
 * clipboard and starts two DispatcherTimers. The 300 ms timer rewrites the JSON only after editor
 * events have set a pending flag. The 2 s timer polls the file and reloads it by replacing only
 * the differing span, so undo returns to the earlier text. Background removal runs on a worker
 * thread behind a cancellable progress window and saves a PNG next to the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
  public partial class FullPreviewOverlay
  {
    /// <summary>
    /// Recomputed on every access, under the user's Documents folder, so every member that uses it
    /// resolves the same path.
    /// </summary>
    public static string AiFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NiceExplorer-AI");
    /// <summary>
    /// This is the file an external tool reads; WriteAiContext writes a .tmp sibling first and then
    /// moves it over this name.
    /// </summary>
    public static string AiContextFile => Path.Combine(AiFolder, "contesto.json");

    // ---------- AIUTO AI ----------
    // Serve per far modificare il file visualizzato da AI (Claude, ChatGPT...) che non
    // possono collegarsi a un programma per sapere la posizione del cursore o la selezione:
    // Nice Explorer salva queste informazioni, insieme alla guida, in una cartella fissa
    // e controlla ogni 2 secondi se il file e' stato modificato per mostrarlo aggiornato subito.
    private void InitAiHelp()
    {
      // These handlers stay attached for the overlay's lifetime. They only raise a pending flag
      // through AiTouch, which returns at once while aiPath is null. The actual JSON write is
      // batched by the aiJson timer.
      Editor.TextArea.SelectionChanged += (_, _) => AiTouch();
      Editor.TextArea.Caret.PositionChanged += (_, _) => AiTouch();
      Editor.TextChanged += (_, _) => AiTouch();

      var menu = new ContextMenu();
      var copyAgain = new MenuItem { Header = LanguageManager.T("Copia di nuovo la guida negli appunti") };
      copyAgain.Click += (_, _) =>
      {
        // Does anything only while AI help is active. A failed JSON write sets the pending flag so
        // the 300 ms timer retries it, and the guide is copied either way.
        if (aiPath != null) { try { WriteAiContext(); } catch { aiJsonPending = true; } CopyAiGuide(); AiFlashText("Guida copiata"); }
      };
      var info = new MenuItem { Header = LanguageManager.T("Come funziona...") };
      info.Click += (_, _) => ShowAiIntro(false);
      var folder = new MenuItem { Header = LanguageManager.T("Apri la cartella del contesto") };
      folder.Click += (_, _) =>
      {
        // The folder is created first so the shell has something to open even before the mode was
        // ever started; any failure is ignored.
        try { Directory.CreateDirectory(AiFolder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AiFolder) { UseShellExecute = true }); } catch { }
      };
      menu.Items.Add(copyAgain);
      menu.Items.Add(info);
      menu.Items.Add(folder);
      BtnAiHelp.ContextMenu = menu;

      // On application exit a final context with attivo=false is written, so a reader of the JSON
      // can tell the mode is off.
      Application.Current.Exit += (_, _) => { try { if (aiPath != null) WriteAiContext(false); } catch { } };
    }

    private void AiHelp_Click(object sender, RoutedEventArgs e)
    {
      // The button toggles: a second click while active stops the mode.
      if (aiPath != null) { StopAiHelp(); return; }
      // Starting needs a visible, editable editor that has a file path.
      if (!editorEditable || editorPath == null || !Editor.IsVisible) return;
      // The intro must be accepted on first use, otherwise nothing starts.
      if (!AppSettingsStore.Load().AiHelpIntroSeen && !ShowAiIntro(firstTime: true)) return;
      // Unsaved edits are saved first so the file on disk, which the external tool edits, matches
      // the editor. If the save fails, the mode does not start.
      if (dirty && !SaveEditor()) return;
      StartAiHelp();
    }

    /// <summary>Spiega come funziona. Al primo uso (firstTime=true) chiede conferma e
    /// restituisce false se l utente non vuole attivare (il messaggio ricompare finche' non accetta).</summary>
    private bool ShowAiIntro(bool firstTime)
    {
      string info = LanguageManager.T("AIUTO AI ti fa modificare questo file con Claude o ChatGPT.\n\nCosa fa il programma:\n" +
        "1. Salva il file (se hai modifiche) e scrive in una cartella fissa un file 'contesto.json' con le opzioni del file e la parte di testo che hai selezionato. Si aggiorna da solo ogni volta che selezioni qualcosa.\n" +
        "2. Mette negli appunti una guida con i percorsi del tuo file e del contesto.\n" +
        "3. Controlla ogni 2 secondi se il file e' stato modificato: appena l'AI lo cambia lo vedi aggiornato qui, subito. Ctrl+Z torna alla versione precedente.\n\n" +
        "Cosa devi fare tu:\n" +
        "1. Apri Claude (meglio Claude Code o Claude Desktop con accesso ai file) oppure ChatGPT con un agente che puo' leggere i file del computer.\n" +
        "2. Incolla (Ctrl+V) la guida nella chat e scrivi cosa vuoi cambiare.\n" +
        "3. Seleziona qui il pezzo che ti interessa: l'AI lo legge dal contesto.\n\n" +
        "Se l'AI non puo' accedere ai file del tuo computer, non vede il file: in quel caso incolla tu il testo nella chat e ricopia la risposta.\n\n" +
        "Per spegnere la funzione premi di nuovo il pulsante (tasto destro: copia di nuovo la guida).");
      // Only an OK on the first-use dialog persists AiHelpIntroSeen. Cancel leaves it unset, so
      // the intro appears again on the next click and the method returns false.
      if (firstTime)
      {
        var r = LocMessageBox.Show(OwnerWindow, info + "\n\n" + LanguageManager.T("Attivare AIUTO AI adesso?"), "AIUTO AI", MessageBoxButton.OKCancel, MessageBoxImage.Information);
        if (r != MessageBoxResult.OK) return false;
        var s0 = AppSettingsStore.Load(); s0.AiHelpIntroSeen = true; AppSettingsStore.Save(s0);
      }
      else LocMessageBox.Show(OwnerWindow, info, "AIUTO AI", MessageBoxButton.OK, MessageBoxImage.Information);
      return true;
    }

    private void StartAiHelp()
    {
      // Without the folder, neither the context file nor its temporary copy can be written, so the
      // mode aborts here with a warning.
      try { Directory.CreateDirectory(AiFolder); }
      catch (Exception ex) { LocMessageBox.Show(OwnerWindow, LanguageManager.T("Non riesco a creare la cartella ") + AiFolder + ": " + ex.Message, "AIUTO AI", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

      // aiPath must be set before AiRemember, which dereferences it, and before WriteAiContext and
      // CopyAiGuide, which prefer it over editorPath.
      aiPath = editorPath;
      AiRemember();
      try { WriteAiContext(); } catch { aiJsonPending = true; }
      CopyAiGuide();
      // The timers are created once and reused across start/stop cycles. Removing the handler
      // before adding it keeps a restart from subscribing it twice.
      aiWatch ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
      aiWatch.Tick -= AiWatch_Tick; aiWatch.Tick += AiWatch_Tick; aiWatch.Start();
      aiJson ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
      aiJson.Tick -= AiJson_Tick; aiJson.Tick += AiJson_Tick; aiJson.Start();
      SetAiButton(true);
      AiFlashText("Guida copiata: incollala nella chat");
    }

    private void StopAiHelp()
    {
      // Makes repeated stops harmless, since this is reached from the button, from the watcher and
      // from the menu paths.
      if (aiPath == null) return;
      aiWatch?.Stop(); aiJson?.Stop(); aiFlash?.Stop();
      // The final JSON with active=false is written while aiPath still holds the watched file, so
      // its percorso stays correct; aiPath is cleared only afterwards.
      try { WriteAiContext(active: false); } catch { }
      aiPath = null;
      SetAiButton(false);
    }

    private void SetAiButton(bool on)
    {
      // The untranslated label is kept so AiFlash_Tick can restore it after a temporary message;
      // the dot marks the active state.
      aiBtnText = on ? "AIUTO AI ●" : "AIUTO AI";
      BtnAiHelp.Content = LanguageManager.T(aiBtnText);
      if (on)
      {
        BtnAiHelp.Background = new SolidColorBrush(Color.FromRgb(124, 77, 255));
        BtnAiHelp.Foreground = System.Windows.Media.Brushes.White;
      }
      else
      {
        // Clearing the local values, rather than assigning colours, lets the button fall back to
        // its style or theme brushes.
        BtnAiHelp.ClearValue(BackgroundProperty);
        BtnAiHelp.ClearValue(ForegroundProperty);
      }
    }

    private void AiFlashText(string text)
    {
      // Shows a temporary label for 3 seconds. Stopping and restarting the timer gives a new flash
      // the full 3 seconds even if an earlier one was still running.
      BtnAiHelp.Content = LanguageManager.T(text);
      aiFlash ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
      aiFlash.Stop();
      aiFlash.Tick -= AiFlash_Tick; aiFlash.Tick += AiFlash_Tick; aiFlash.Start();
    }
    private void AiFlash_Tick(object? s, EventArgs e) { aiFlash?.Stop(); BtnAiHelp.Content = LanguageManager.T(aiBtnText); }

    private void AiRemember()
    {
      // Sets the baseline that AiWatch_Tick compares against. If reading fails, the previous
      // values stay.
      try { var fi = new FileInfo(aiPath!); aiStamp = fi.LastWriteTimeUtc; aiSize = fi.Length; } catch { }
    }

    private void AiTouch()
    {
      if (aiPath == null) return;
      // Only marks the context as stale; AiJson_Tick does the writing.
      aiJsonPending = true;
    }

    private void AiJson_Tick(object? s, EventArgs e)
    {
      // Coalesces bursts of selection and caret events into at most one write per 300 ms tick.
      if (!aiJsonPending || aiPath == null) return;
      // The flag is cleared before writing, so a failed write is dropped until the next editor
      // event raises it again.
      aiJsonPending = false;
      try { WriteAiContext(); } catch { }
    }

    /// <summary>Scrive il JSON col file e la selezione attuali. Durante l'uso viene richiamato
    /// al massimo ogni 300 ms: scegliendo una selezione col mouse cambia in rapida
    /// successione e non serve riscrivere a ogni tacca.</summary>
    private void WriteAiContext(bool active = true)
    {
      // Falls back to editorPath when the mode is off, which is the case for the copy-again and
      // exit calls made outside an active session.
      string path = aiPath ?? editorPath ?? "";
      TextDocument doc = Editor.Document;
      int selLen = Editor.SelectionLength, selStart = Editor.SelectionStart;
      var caret = Editor.TextArea.Caret;
      object selection;
      // Columns are 1-based offsets within the line. Example: a selection starting at offset 10 on
      // a line that begins at offset 6 gives colonnaInizio 5. The text is capped at 30000
      // characters with testoTroncato set. prima and dopo hold up to 400 characters on each side,
      // clamped to the document. With selStart 100, prima covers offsets 0 to 99.
      if (selLen > 0)
      {
        // selEnd is exclusive, so l2 is the line that holds the character just after the
        // selection.
        int selEnd = selStart + selLen;
        var l1 = doc.GetLineByOffset(selStart);
        var l2 = doc.GetLineByOffset(selEnd);
        string text = Editor.SelectedText;
        bool trunc = text.Length > 30000;
        if (trunc) text = text.Substring(0, 30000);
        int beforeFrom = Math.Max(0, selStart - 400);
        int afterTo = Math.Min(Editor.Text.Length, selEnd + 400);
        selection = new
        {
          presente = true,
          rigaInizio = l1.LineNumber, colonnaInizio = selStart - l1.Offset + 1,
          rigaFine = l2.LineNumber, colonnaFine = selEnd - l2.Offset + 1,
          offset = selStart, lunghezza = selLen,
          testo = text, testoTroncato = trunc,
          prima = Editor.Text.Substring(beforeFrom, selStart - beforeFrom),
          dopo = Editor.Text.Substring(selEnd, afterTo - selEnd),
        };
      }
      else selection = new { presente = false, testo = "Nessun testo selezionato: l'utente si riferisce al cursore o a tutto il file." };
      // Any CRLF in the text reports CRLF even if bare LFs also occur. Otherwise any LF reports
      // LF, and a single-line text reports "nessuno".
      string eol = Editor.Text.Contains("\r\n") ? "CRLF" : Editor.Text.Contains('\n') ? "LF" : "nessuno";

      // Local write time of the file. If the lookup throws, DateTime.MinValue is what gets
      // serialized.
      DateTime stamp = DateTime.MinValue;
      try { stamp = File.GetLastWriteTime(path); } catch { }

      string json = System.Text.Json.JsonSerializer.Serialize(new
      {
        app = "Nice Explorer - AIUTO AI",
        attivo = active,
        aggiornato = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        file = new
        {
          percorso = path,
          nome = Path.GetFileName(path),
          estensione = Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
          linguaggio = Editor.SyntaxHighlighting?.Name ?? "testo",
          codifica = editorEncoding!.WebName,
          fineRiga = eol,
          righe = doc.LineCount,
          caratteri = doc.TextLength,
          preview = htmlLike,
          nonSalvato = dirty,
          ultimaModifica = stamp.ToString("yyyy-MM-dd HH:mm:ss"),
        },
        cursore = new { riga = caret.Line, colonna = caret.Column, offset = caret.Offset },
        selezione = selection,
        ultimaModificaAI = aiLastChange,
        comeLeggerlo = "Modifica direttamente il file indicato in file.percorso e salvalo: Nice Explorer lo ricarica da solo entro 2 secondi. Rileggi questo contesto prima di ogni modifica, la selezione cambia. Se file.nonSalvato e' true, chiedi all'utente di premere Salva in Nice Explorer prima di modificare.",
      }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
      // Created again in case the folder was deleted after the mode started.
      Directory.CreateDirectory(AiFolder);
      // The JSON goes to a .tmp file that is then moved over the context file, instead of the
      // context file being rewritten in place while something may be reading it.
      string tmp = AiContextFile + ".tmp";
      File.WriteAllText(tmp, json, new UTF8Encoding(false));
      File.Move(tmp, AiContextFile, overwrite: true);
    }

    private string BuildAiGuide()
    {
      string path = aiPath ?? editorPath ?? "";
      var sb = new StringBuilder();
      sb.AppendLine("Ciao! Ti chiedo aiuto per modificare un file sul mio computer. Uso Nice Explorer con la funzione AIUTO AI.");
      sb.AppendLine();
      sb.AppendLine("FILE DA MODIFICARE:");
      sb.AppendLine(path);
      sb.AppendLine(new Uri(path).AbsoluteUri);
      sb.AppendLine();
      sb.AppendLine("FILE CON LE OPZIONI E LA MIA SELEZIONE (JSON, si aggiorna da solo quando seleziono del testo):");
      sb.AppendLine(AiContextFile);
      sb.AppendLine(new Uri(AiContextFile).AbsoluteUri);
      sb.AppendLine();
      sb.AppendLine("COME LAVORARE:");
      sb.AppendLine("1. Leggi il file JSON: contiene le informazioni sul file (nome, linguaggio, codifica, fine riga, numero di righe), la posizione del cursore e la parte che ho selezionato (testo, righe e colonne di inizio e fine, un po' di testo prima e dopo). Rileggilo prima di ogni modifica perche' la selezione cambia mentre lavoro.");
      sb.AppendLine("2. Se ho selezionato del testo, la mia richiesta riguarda quel pezzo; se non ho selezionato nulla, riguarda il cursore o tutto il file.");
      sb.AppendLine("3. Leggi il file da modificare e cambia SOLO quello che serve alla mia richiesta: tieni gli stessi rientri, la stessa codifica e lo stesso tipo di fine riga indicati nel JSON.");
      sb.AppendLine("4. Salva le modifiche direttamente nel file indicato (non creare copie). Nice Explorer controlla il file ogni 2 secondi e mi mostra subito la versione modificata.");
      sb.AppendLine("5. Se nel JSON file.nonSalvato e' true, dimmi di premere Salva in Nice Explorer prima di modificare, per non perdere le mie modifiche.");
      sb.AppendLine("6. Se non riesci ad accedere ai file del mio computer, dimmelo: ti incollo io il testo e tu mi rispondi con il codice da sostituire.");
      sb.AppendLine("7. Alla fine spiegami in breve cosa hai cambiato.");
      sb.AppendLine();
      sb.AppendLine("Cosa vuoi che modifichi? La mia richiesta: ");
      return sb.ToString();
    }

    private void CopyAiGuide()
    {
      string text = BuildAiGuide();
      // il clipboard puo' essere occupato da un altro programma: si riprova qualche volta
      for (int i = 0; i < 5; i++)
      {
        try { Clipboard.SetText(text); break; }
        catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(60); }
      }
    }

    private void AiWatch_Tick(object? s, EventArgs e)
    {
      if (aiPath == null) return;
      // The session ends on its own when the overlay is hidden or a different file is opened in
      // the editor.
      if (!IsVisible || editorPath != aiPath) { StopAiHelp(); return; }  // finestra chiusa o file cambiato
      // aiAsking skips ticks while the modal question below is open, because the DispatcherTimer
      // keeps ticking during the dialog.
      if (aiAsking || htmlMode || !editorEditable || !Editor.IsVisible) return;  // HTML mostra il render: niente "selezione" da modificare
      FileInfo fi;
      try { fi = new FileInfo(aiPath); if (!fi.Exists) return; } catch { return; }
      // Change detection uses only the write time and length; an unchanged pair means there is
      // nothing to reload.
      if (fi.LastWriteTimeUtc == aiStamp && fi.Length == aiSize) return;
      string newText; Encoding newEnc;
      // The baseline is not updated on these errors, so the same change is tried again on the next
      // tick.
      try { (newText, newEnc) = ReadTextFile(aiPath); }
      catch (IOException) { return; }  // scrittura non ancora finita: ci riproviamo al prossimo giro
      catch (UnauthorizedAccessException) { return; }
      // The baseline moves before the answer to the question below. If the user declines the AI
      // version, it is not offered again until the file changes once more.
      aiStamp = fi.LastWriteTimeUtc; aiSize = fi.Length;
      // Identical content, such as the editor's own save, only adopts the encoding that was read.
      if (newText == Editor.Text) { editorEncoding = newEnc; return; }  // identico: il nostro salvataggio
      // With unsaved edits, the user chooses; anything but Yes keeps the editor text.
      if (dirty)
      {
        aiAsking = true;
        try
        {
          var pick = LocMessageBox.Show(OwnerWindow, LanguageManager.T("Il file e' stato modificato dall'AI, ma hai anche modifiche non salvate. Caricare la versione dell'AI? (con Ctrl+Z puoi tornare alle tue modifiche)"), "AIUTO AI", MessageBoxButton.YesNo, MessageBoxImage.Question);
          if (pick != MessageBoxResult.Yes) return;
        }
        finally { aiAsking = false; }
      }
      ApplyAiChange(newText, newEnc);
    }

    /// <summary>Ricarica il file modificato senza sostituire tutto: cambia solo la parte diversa,
    /// cosi con Ctrl+Z si torna esattamente alla versione precedente.</summary>
    private void ApplyAiChange(string newText, Encoding enc)
    {
      TextDocument doc = Editor.Document;
      string old = doc.Text;
      // The common prefix and suffix bound the one span that differs, and the suffix is limited to
      // max - prefix so the two never overlap. Example: old "abcXYdef" and new "abcZdef" give
      // prefix 3, maxSuf 4 and suffix 3. That replaces 2 characters ("XY") at offset 3 with 1
      // character ("Z").
      int prefix = 0, max = Math.Min(old.Length, newText.Length);
      while (prefix < max && old[prefix] == newText[prefix]) prefix++;
      int suffix = 0, maxSuf = max - prefix;
      while (suffix < maxSuf && old[old.Length - 1 - suffix] == newText[newText.Length - 1 - suffix]) suffix++;

      // loadingEditor stays true for the replace only and is reset in finally even if Replace
      // throws.
      loadingEditor = true;
      try
      {
        doc.Replace(prefix, old.Length - prefix - suffix, newText.Substring(prefix, newText.Length - prefix - suffix));
        // Marks the reloaded text as the saved state, matching SetDirty(false) below, while the
        // replace itself stays on the undo stack.
        doc.UndoStack.MarkAsOriginalFile();  // cio' che c'era prima resta annullabile con Ctrl+Z
      }
      finally { loadingEditor = false; }
      editorEncoding = enc;
      SetDirty(false);

      // This is the length of the inserted text. At zero (a pure deletion), only the caret is
      // placed at the change.
      int replacedLen = newText.Length - prefix - suffix;
      try
      {
        if (replacedLen > 0) Editor.Select(prefix, replacedLen);
        else Editor.Select(Math.Min(prefix, doc.TextLength), 0);
      }
      catch { }
      // The editor scrolls only when the first changed line is outside the visual lines currently
      // laid out. If that check throws, visible stays false and the editor scrolls.
      int firstLine = doc.GetLineByOffset(Math.Min(prefix, doc.TextLength)).LineNumber;
      bool visible = false;
      try
      {
        var vl = Editor.TextArea.TextView.VisualLines;
        visible = vl.Count > 0 && firstLine >= vl.First().FirstDocumentLine.LineNumber && firstLine <= vl.Last().LastDocumentLine.LineNumber;
      }
      catch { }
      if (!visible) Editor.ScrollToLine(firstLine);
      // Example: a replacement of 12 characters starting at offset 40 reports the line containing
      // offset 52 as the last changed line.
      int lastChanged = doc.GetLineByOffset(Math.Min(prefix + Math.Max(0, replacedLen), doc.TextLength)).LineNumber;
      // Stored for the next JSON as ultimaModificaAI; the AiTouch below makes the 300 ms timer
      // write it.
      aiLastChange = new { riga = firstLine, righaFine = lastChanged, quando = DateTime.Now.ToString("HH:mm:ss") };
      AiFlashText(string.Format(LanguageManager.T("Aggiornato dall'AI (riga {0})"), firstLine));
      AiTouch();  // la riscrittura del JSON segue il cursore
    }

    // ---------- SVG ANIMATI ----------
    private void HideAnimatedSvg()
    {
      // The WebView is kept for reuse; navigating to a blank page stops the animation from running
      // while hidden.
      if (animView == null) return;
      AnimSvgHost.Visibility = Visibility.Collapsed;
      try { animView.CoreWebView2?.Navigate("about:blank"); } catch { }
    }

    private async Task<bool> TryShowAnimatedSvgAsync(string path, CancellationTokenSource cts)
    {
      // A false result means the file is not animated or the WebView path failed, so the caller
      // can fall back to its other rendering.
      if (!SvgRender.IsAnimated(path)) return false;
      try
      {
        // One environment, with its user-data folder under LocalApplicationData, is shared by
        // every later call.
        animEnv ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NiceExplorer", "webview2"), null);
        bool light = ThemeManager.IsLight;
        string bg = light ? "#F3F4F7" : "#16181D";
        if (animView == null)
        {
          // The default background matches the page's bg colour, so no different colour shows
          // before the page paints.
          animView = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = light ? System.Drawing.Color.FromArgb(243, 244, 247) : System.Drawing.Color.FromArgb(22, 24, 29) };
          AnimSvgHost.Children.Add(animView);
        }
        ImgHost.Visibility = Visibility.Collapsed;
        AnimSvgHost.Visibility = Visibility.Visible;
        await animView.EnsureCoreWebView2Async(animEnv);
        // If the preview was cancelled while the WebView initialized, true is still returned but
        // nothing is loaded.
        if (cts.IsCancellationRequested) return true;
        CoreWebView2 core = animView.CoreWebView2;
        core.Settings.IsScriptEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsBuiltInErrorPageEnabled = false;
        // The previous mapping is removed first, because each SVG may live in a different folder
        // and the host name stays the same.
        core.ClearVirtualHostNameToFolderMapping("svg.local");
        core.SetVirtualHostNameToFolderMapping("svg.local", Path.GetDirectoryName(path), CoreWebView2HostResourceAccessKind.Allow);
        // The file name is escaped so spaces and other reserved characters survive in the URL.
        string src = "https://svg.local/" + Uri.EscapeDataString(Path.GetFileName(path));
        // The SVG is shown through an img element in a generated page, scaled to fit the view with
        // object-fit: contain.
        core.NavigateToString("<!doctype html><meta charset=utf-8><body style=\"margin:0;background:" + bg + ";display:flex;align-items:center;justify-content:center;height:100vh;overflow:hidden\"><img src=\"" + src + "\" style=\"width:100%;height:100%;object-fit:contain\"></body>");
        return true;
      }
      catch
      {
        AnimSvgHost.Visibility = Visibility.Collapsed;
        return false;
      }
    }

    // ---------- SFONDO AI ----------
    private async void BgRemove_Click(object sender, RoutedEventArgs e)
    {
      // bgBusy and upscaleBusy stop a second run from starting while one is in progress. Crop and
      // erase modes are ended before the working bitmap is taken.
      if (bgBusy || upscaleBusy) return;
      if (cropMode) EndCrop();
      EndErase();
      BitmapSource? work = await GetWorkAsync();
      string? path = CurrentImagePath;
      if (work == null || path == null) return;
      int w = work.PixelWidth, h = work.PixelHeight;

      if (!AiComponents.BackgroundReady)
      {
        // Shown in MB with a floor of 1. Example: 176,000,000 bytes divided by 1048576 is about
        // 167.8, shown as "168". The onnxruntime note appears only above 200,000,000 bytes.
        double mb = AiComponents.BackgroundDownloadBytes / 1048576.0;
        var ask = LocMessageBox.Show(OwnerWindow,
          string.Format(LanguageManager.T("Per togliere lo sfondo servono circa {0:0} MB di componenti (il modello di intelligenza artificiale ISNet{1}).\n\nSi scaricano una volta sola, adesso, e restano in:\n{2}\n\nScaricarli ora?"),
            Math.Max(1.0, mb), AiComponents.BackgroundDownloadBytes > 200000000L ? " e onnxruntime" : "", AiComponents.Dir),
          LanguageManager.T("Sfondo AI"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes) return;
      }

      // The progress window is borderless and owned by the main window. It is shown modelessly, so
      // the awaited work below keeps the UI responsive.
      bgBusy = true;
      var cts = new CancellationTokenSource();
      var text = new TextBlock { Text = LanguageManager.T("Avvio..."), Foreground = (Brush)FindResource("TextBrush"), FontSize = 14, FontWeight = FontWeights.SemiBold };
      var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 12, 0, 14) };
      var cancel = new Button { Content = LanguageManager.T("Annulla"), Style = (Style)FindResource("FlatToolButton"), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
      var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 16), Width = 340 };
      panel.Children.Add(text);
      panel.Children.Add(bar);
      panel.Children.Add(cancel);
      var win = new Window
      {
        Owner = OwnerWindow, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
        SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        Background = (Brush)FindResource("Bg2"),
        Content = new Border { BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1), Child = panel },
      };
      // The token is passed to both the download and the removal, so Cancel interrupts whichever
      // is running.
      cancel.Click += (_, _) => cts.Cancel();
      win.Show();
      try
      {
        if (!AiComponents.BackgroundReady)
        {
          // The Progress callback runs on the UI thread that created it, so it can update the
          // controls directly. A fraction of 0.42 shows as "42%".
          await AiComponents.EnsureBackgroundAsync(new Progress<(string, double)>(p =>
          {
            text.Text = $"{LanguageManager.T(p.Item1)} {p.Item2 * 100:0}%";
            bar.Value = p.Item2;
          }), cts.Token);
        }
        text.Text = LanguageManager.T("Rimozione dello sfondo in corso...");
        bar.IsIndeterminate = true;
        byte[] px = ImageEdit.Pixels(ImageEdit.ToBgra(work));
        // BackgroundRemover receives BGRA bytes and must return w*h*4 bytes. The stride is w*4,
        // for example 3200 for an 800-pixel-wide image.
        byte[] result = await Task.Run(() => BackgroundRemover.Run(px, w, h, cts.Token), cts.Token);
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, result, w * 4);
        bmp.Freeze();
        // The output is saved next to the source under the source's name plus " (senza sfondo)".
        // UniquePng picks a free name, so an existing file is not overwritten.
        string outPath = UniquePng(Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " (senza sfondo).png"));
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using (var fs = File.Create(outPath)) png.Save(fs);
        FileSaved?.Invoke(outPath);
        win.Close();
        // The new PNG is shown only if the user is still on the same image and agrees to discard
        // pending edits. It is inserted right after the current entry in a copy of navPaths.
        // Example: index 3 in a list of 10 inserts at 4 and shows index 4.
        if (CurrentImagePath == path && ConfirmDiscardImage())
        {
          var list = new List<string>(navPaths);
          list.Insert(Math.Min(index + 1, list.Count), outPath);
          ShowFolderItem(list, Math.Min(index + 1, list.Count - 1));
        }
      }
      catch (OperationCanceledException) { }
      catch (Exception ex)
      {
        win.Close();
        LocMessageBox.Show(OwnerWindow, LanguageManager.T("Impossibile rimuovere lo sfondo: ") + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        win.Close();
        bgBusy = false;
      }
    }

    private static string UniquePng(string p)
    {
      // Example: if "photo (senza sfondo).png" exists, it tries "photo (senza sfondo) 2.png", then
      // 3, and so on until a name is free. The loop has no upper bound.
      if (!File.Exists(p)) return p;
      string dir = Path.GetDirectoryName(p)!;
      string name = Path.GetFileNameWithoutExtension(p);
      for (int n = 2; ; n++)
      {
        string candidate = Path.Combine(dir, $"{name} {n}.png");
        if (!File.Exists(candidate)) return candidate;
      }
    }

    // ---------- FUMETTI ----------
    private BalloonLayer BalloonView
    {
      get
      {
        // Created on first access and added to ImgHost once. It shares ImgMatrix as its transform,
        // so balloons pan and zoom together with the image.
        if (balloonLayer == null)
        {
          balloonLayer = new BalloonLayer { RenderTransform = ImgMatrix, RenderTransformOrigin = new Point(0, 0) };
          ImgHost.Children.Add(balloonLayer);
        }
        return balloonLayer;
      }
    }

    /// <summary>
    /// False both when the layer was never created and when it holds no items.
    /// </summary>
    private bool HasBalloons => balloonLayer?.Items is { Count: > 0 };
  }

}
