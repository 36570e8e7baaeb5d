/*
 * Handles the text and code mode of the preview overlay, along with its video player and a few
 * toolbar setters. Editor text is written back to disk by SaveEditor, and ConfirmDiscard guards
 * every way out of a file. It sends PDF, image and table edits to their own checks before asking
 * about editor text. A tag breadcrumb follows the caret: a text change drops the parsed tag list,
 * RefreshTags reparses it lazily, and HighlightTag and BuildCrumbs draw the active lines and the
 * ancestor chain. Search and replace go first to the HTML, ebook or table handlers, and otherwise
 * fall back to a case-insensitive plain-text search in the editor. Video playback shares the
 * vidOpened, vidPlaying and updatingSeek flags between media events, timers and sliders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Modalità testo/codice: highlighting, ricerca, salvataggio, anteprima Markdown/HTML
/// e navigazione con breadcrumb dei tag + stili collegati.</summary>
public partial class FullPreviewOverlay
{
    /// <summary>Salva l'editor su disco con la stessa codifica del file aperto. True anche se non
    /// c'è nulla da salvare; false se la scrittura fallisce.</summary>
    private bool SaveEditor()
    {
        // With nothing editable or no path there is nothing to write, so the call reports success
        // and callers such as ConfirmDiscard may go on.
        if (!editorEditable || editorPath == null) return true;
        // Edits made in the HTML preview are copied into the editor first; otherwise the saved
        // text would miss them.
        SyncHtmlToEditor();   // preview→editor prima del salvataggio
        try
        {
            byte[] body;
            // The catch below can only fire when editorEncoding was built with an exception
            // fallback; a replacement fallback would quietly substitute characters instead.
            try { body = editorEncoding.GetBytes(Editor.Text); }
            // Editing di un testo già accentato: la codifica reale (cp1252 o altro) può non
            // coprire un carattere nuovo. Specchio del Notepad: si passa all'UTF-8, così il
            // carattere si salva e non diventa "?" silenziosamente.
            catch (System.Text.EncoderFallbackException)
            {
                // The switch is stored in editorEncoding, so later saves stay UTF-8, and because
                // this encoding emits no identifier, the preamble taken below is empty.
                editorEncoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                body = editorEncoding.GetBytes(Editor.Text);
            }
            // Si ri-emette anche il preambolo originale (BOM): senza BOM un file UTF-16 verrebbe
            // poi riaperto come ANSI e si vedrebbero gli spazi delle coppie di byte.
            var pre = editorEncoding.GetPreamble();
            // Preamble and body are joined into one buffer; for example, a 3-byte preamble plus 10
            // body bytes gives 13 bytes, with the body starting at index 3.
            var data = new byte[pre.Length + body.Length];
            Buffer.BlockCopy(pre, 0, data, 0, pre.Length);
            Buffer.BlockCopy(body, 0, data, pre.Length, body.Length);
            // The whole file is replaced in a single write, and only after both encodings have
            // succeeded.
            File.WriteAllBytes(editorPath, data);
            // This marks the current undo position as matching the disk, so AvalonEdit's
            // original-file state agrees with the cleared dirty flag.
            Editor.Document.UndoStack.MarkAsOriginalFile();
            SetDirty(false);
            // Listeners hear about the path only after the write succeeded; a failure skips
            // straight to the message box and returns false.
            FileSaved?.Invoke(editorPath);
            return true;
        }
        // Il salvataggio deve segnalare che le modifiche non sono finite sul disco.
        catch (Exception ex) { LocMessageBox.Show("Impossibile salvare il file: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
    }

    /// <summary>Le modifiche non salvate non devono essere perse in silenzio: prima di uscire da un
    /// file (cambio file, altro file affiancato) si chiede se salvare. False se l'utente annulla
    /// oppure il salvataggio fallisce (meglio non uscire che perdere le modifiche).</summary>
    public bool ConfirmDiscard()
    {
        // L'edit PDF non va mai perso: scartamento/cambio file/chiusura passano da qui.
        if (pdfEditMode && !PdfEditGuard()) return false;
        // Immagini modificate: la conferma la gestisce il ramo delle immagini.
        if (imgDirty) return ConfirmDiscardImage();
        // Tabelle: stesso avvertimento, solo se ci sono modifiche non salvate.
        if (tableDirty) return ConfirmDiscardTable();
        // A prompt is needed only for editable editor text with changes; the PDF, image and table
        // checks above run first, in that order.
        if (!dirty || !editorEditable) return true;
        var r = LocMessageBox.Show("Salvare le modifiche a " + Path.GetFileName(editorPath) + "?",
            "Nice Explorer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel keeps the user in the current file.
        if (r == MessageBoxResult.Cancel) return false;
        // Yes returns the result of the save, so a failed write also keeps the user where they
        // are.
        if (r == MessageBoxResult.Yes) return SaveEditor();
        // No only clears the dirty flag so the next caller does not ask again; the editor text
        // itself is left unchanged.
        SetDirty(false);
        return true;   // No: scarta le modifiche
    }
    /// <summary>
    /// Wires tag tracking into the editor; each call adds another renderer and another set of
    /// handlers, so it is meant to run once.
    /// </summary>
    private void InitTags()
    {
        tagRenderer = new TagLineRenderer();
        Editor.TextArea.TextView.BackgroundRenderers.Add(tagRenderer);
        // A text change drops the cached tree and current node. The refresh is queued at
        // ContextIdle, so it runs after pending input; later queued refreshes reuse the rebuilt
        // list unless the text changed again.
        Editor.TextChanged += (_, _) => { tagNodes = null; tagCurrent = null;
            Dispatcher.BeginInvoke(RefreshTags, System.Windows.Threading.DispatcherPriority.ContextIdle); };
        // Caret moves refresh at once, except while Crumb_Click is changing the selection and sets
        // the current node itself.
        Editor.TextArea.Caret.PositionChanged += (_, _) => { if (!crumbSelecting) RefreshTags(); };
        // A click that TryClassClick consumes is marked handled, so the press goes no further
        // through the editor's handlers.
        Editor.PreviewMouseLeftButtonDown += (s, e) => { if (TryClassClick(e)) e.Handled = true; };
        // The tag bar follows the editor's visibility; a refresh runs on showing because
        // RefreshTags does nothing while the editor is hidden.
        Editor.IsVisibleChanged += (_, _) => { TagBar.Visibility = Editor.IsVisible ? Visibility.Visible : Visibility.Collapsed; if (Editor.IsVisible) RefreshTags(); };
    }

    /// <summary>Evidenzia la riga del tag corrente e aggiorna la barra dei breadcrumb.</summary>
    private void RefreshTags()
    {
        // Nothing is drawn while the editor is hidden or before InitTags has created the renderer.
        if (!Editor.IsVisible || tagRenderer == null) return;
        if (tagNodes == null)
        {
            string txt = Editor.Text;
            // Texts longer than MaxTagParseChars get an empty list instead of a parse, so large
            // files end up with the "nessun tag" placeholder.
            tagNodes = txt.Length <= MaxTagParseChars ? TagParser.Parse(txt) : new List<TagNode>();
        }
        // The range is the selection, for example start 10 and length 5 giving 10 to 15; with no
        // selection, both ends collapse to the caret offset.
        int s = Editor.SelectionStart, e2 = Editor.SelectionStart + Editor.SelectionLength;
        if (Editor.SelectionLength == 0) { s = e2 = Editor.CaretOffset; }
        // TagParser.Innermost picks the node for that range from the cached list, and the result
        // becomes tagCurrent for the hover handlers.
        tagCurrent = TagParser.Innermost(tagNodes, s, e2);
        HighlightTag(tagCurrent);
        BuildCrumbs(tagCurrent);
    }

    /// <summary>
    /// Rebuilds the renderer's line set from scratch, so hovering a crumb and leaving it simply
    /// swaps which node is drawn.
    /// </summary>
    private void HighlightTag(TagNode n)
    {
        tagRenderer.Lines.Clear();
        var doc = Editor.Document;
        if (n != null)
        {
            // Each offset is added on its own inside a try, so an offset that AddTagLine rejects
            // does not stop the remaining lines.
            void add(int offset)
            {
                try { AddTagLine(offset, doc); }
                catch { }
            }
            add(n.OpenStart);                                 // <tag ...>
            foreach (int b in n.Branches) add(b);             // <else> / <elseIf ...>
            // A negative CloseStart means the node has no closing tag, so only the opening line
            // and branches are marked.
            if (n.CloseStart >= 0) add(n.CloseStart);         // </tag>
        }
        // The background layer is invalidated so the renderer redraws with the new line set.
        Editor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Background);
    }

    /// <summary>Dettagli del tag sotto il mouse, presi dai suoi attributi: ID, classi e stile in linea.</summary>
    private string TagInfoTip(TagNode node)
    {
        // Any failure yields an empty string, and the crumb tooltip then shows only the click
        // hint.
        try
        {
            // I dettagli stanno negli attributi, quindi bastano i primi caratteri del tag, non il
            // suo contenuto.
            int len = node.InnerStart > node.OpenStart ? node.InnerStart - node.OpenStart : 400;
            // The length is capped at 4000 and at what remains of the document; for a tag at 100
            // in a 250-character text with no inner start, min(400, min(4000, 150)) gives 150.
            len = Math.Min(len, Math.Min(4000, Editor.Document.TextLength - node.OpenStart));
            // Math.Max stops a negative length when OpenStart lies past the end; the text passes
            // through BlankServerCode before matching.
            string open = BlankServerCode(Editor.Document.GetText(node.OpenStart, Math.Max(0, len)));
            string Attr(string name)
            {
                // Matches name="..." or name='...' without regard to case; group 1 holds a
                // double-quoted value and group 2 a single-quoted one, so unquoted values count as
                // absent.
                var m = System.Text.RegularExpressions.Regex.Match(open,
                    @"\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)')", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim() : "";
            }
            string id = Attr("id"), classes = Attr("class"), style = Attr("style");
            // The id line appears only when present, while the class and style lines always
            // appear, with fallback text when empty.
            return (id.Length > 0 ? "id: " + id + "\n" : "")
                 + (classes.Length > 0 ? "Classi: " + classes : "Nessuna classe") + "\n"
                 + (style.Length > 0 ? "Stile in linea: " + style : "Nessuno stile in linea");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Rebuilds the breadcrumb bar from the given node: the ancestor chain, then the active node's
    /// class buttons, or a placeholder when there is no node.
    /// </summary>
    private void BuildCrumbs(TagNode n)
    {
        TagCrumbs.Children.Clear();
        var chain = new List<TagNode>();
        // Walking Parent links and inserting at the front orders the chain from root to node, for
        // example html > body > div.
        for (var cur = n; cur != null; cur = cur.Parent) chain.Insert(0, cur);
        for (int i = 0; i < chain.Count; i++)
        {
            if (i > 0) TagCrumbs.Children.Add(new TextBlock
            {
                Text = ">", Foreground = (Brush)FindResource("DimBrush"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0)
            });
            var node = chain[i];
            // Each crumb stores its node in Tag, which is how Crumb_Click knows which range to
            // select.
            var b = new Button
            {
                Content = node.Name, Style = (Style)FindResource("FlatToolButton"),
                Height = 22, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 3, 0, 3),
                FontFamily = new FontFamily("Consolas"), FontSize = 12, Tag = node,
                ToolTip = TagInfoTip(node) + "\n\nClic: seleziona il tag. Secondo clic: solo il contenuto"
            };
            // Only the last crumb, the active node, is drawn in bold.
            if (i == chain.Count - 1) b.FontWeight = FontWeights.Bold;
            b.Click += Crumb_Click;
            // Hovering a crumb previews its lines, and leaving restores tagCurrent's lines.
            b.MouseEnter += (_, _) => HighlightTag(node);
            b.MouseLeave += (_, _) => HighlightTag(tagCurrent);
            TagCrumbs.Children.Add(b);
        }

        // Classi del tag attivo: ognuna apre la definizione nel foglio di stile.
        if (chain.Count > 0)
        {
            // Class buttons come only from the active node. Splitting on an empty separator array
            // splits on whitespace, and Distinct drops repeats, so "a b a" gives a and b.
            var classes = ClassesOfTag(chain[^1]).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
            if (classes.Count > 0)
            {
                TagCrumbs.Children.Add(new TextBlock
                {
                    Text = "   Classi:", Foreground = (Brush)FindResource("DimBrush"),
                    VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
                    Margin = new Thickness(8, 0, 4, 0)
                });
                foreach (var cls in classes)
                {
                    string name = cls;
                    var cb = new Button
                    {
                        Content = "." + name, Style = (Style)FindResource("FlatToolButton"),
                        Height = 22, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 3, 4, 3),
                        FontFamily = new FontFamily("Consolas"), FontSize = 12, Focusable = false,
                        ToolTip = "Vai alla definizione di ." + name + " negli stili (o nel file CSS collegato)"
                    };
                    // Each class button passes its own name and itself to GoToClassDefinition.
                    cb.Click += (s2, e2) => GoToClassDefinition(name, cb);
                    TagCrumbs.Children.Add(cb);
                }
            }
        }
        // An empty chain, meaning no tag at the caret or a text too long to parse, shows the
        // placeholder.
        if (chain.Count == 0) TagCrumbs.Children.Add(new TextBlock
        {
            Text = "nessun tag", Foreground = (Brush)FindResource("DimBrush"),
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12
        });
    }

    /// <summary>Clic su un breadcrumb: 1° clic seleziona tutto il tag incluse le sue tag-figlie;
    /// 2° clic (tag già selezionato per intero) seleziona solo il contenuto tra apertura e chiusura.</summary>
    private void Crumb_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is not TagNode n) return;
        // The tag counts as wholly selected only when the selection runs exactly from OpenStart to
        // End.
        bool wasWhole = Editor.SelectionStart == n.OpenStart && Editor.SelectionLength == n.End - n.OpenStart;
        // While this flag is set, the caret handler skips RefreshTags, which would otherwise
        // replace the clicked node; finally resets it even if Select throws.
        crumbSelecting = true;
        try
        {
            // For a tag spanning 10 to 50 with content 15 to 44, the first click selects 10 with
            // length 40 and the second selects 15 with length 29. Without a valid inner range, the
            // whole tag is selected again.
            if (wasWhole && n.InnerEnd >= n.InnerStart) Editor.Select(n.InnerStart, n.InnerEnd - n.InnerStart);
            else Editor.Select(n.OpenStart, n.End - n.OpenStart);
            Editor.ScrollToLine(Editor.Document.GetLineByOffset(n.OpenStart).LineNumber);
        }
        finally { crumbSelecting = false; }
        // The current node is set directly and the crumbs are not rebuilt, so the chain stays
        // visible with the clicked crumb highlighted.
        tagCurrent = n;
        HighlightTag(n);
        Editor.Focus();
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        // The same button opens and closes the bar.
        if (SearchBar.Visibility == Visibility.Visible) CloseSearch(); else OpenSearch();
    }

    private void OpenSearch()
    {
        SearchBar.Visibility = Visibility.Visible;
        // In HTML mode the previous term is kept and simply selected for retyping.
        if (htmlMode) { SearchBox.Focus(); SearchBox.SelectAll(); return; }
        if (InEbookSearch)
        {
            // Una selezione breve su una sola riga diventa il termine cercato, altrimenti resta
            // il termine precedente.
            string sel = EbookView.Selection?.Text;
            if (!string.IsNullOrEmpty(sel) && sel.Length < 80 && sel.IndexOfAny(['\n', '\r']) < 0) SearchBox.Text = sel;
            SearchBox.Focus(); SearchBox.SelectAll(); return;
        }
        if (InTableSearch) { SearchBox.Focus(); SearchBox.SelectAll(); return; }
        // A selection with no line breaks becomes the term. Setting Text fires
        // SearchBox_TextChanged, which searches from the selection start, so the selected text
        // stays the current match.
        if (Editor.SelectionLength > 0 && Editor.SelectedText.IndexOfAny(['\n', '\r']) < 0)
            SearchBox.Text = Editor.SelectedText;
        SearchBox.Focus(); SearchBox.SelectAll();
    }

    private void CloseSearch()
    {
        SearchBar.Visibility = Visibility.Collapsed;
        // The counter is cleared, and focus then returns to whichever view was being searched.
        SearchInfo.Text = "";
        if (htmlMode) { htmlView?.Focus(); return; }
        // Ebook and table searches also remove their highlight; the editor keeps its selection.
        if (InEbookSearch) { ClearEbookHit(); EbookView.Focus(); return; }
        if (InTableSearch) { SetHighlight(null); TableContent.Focus(); return; }
        Editor.Focus();
    }

    /// <summary>
    /// Each edit searches from the selection start, so the current match is kept while it still
    /// fits the longer term.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    { FindText(forward: true, fromSelectionStart: true); }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Only Shift alone searches backward; any other modifier combination counts as
            // forward.
            FindText(forward: Keyboard.Modifiers != ModifierKeys.Shift);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseSearch();
            e.Handled = true;
        }
    }

    private void ReplaceBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the replace box replaces one match, the same as the button.
        if (e.Key == Key.Enter) { Replace_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape) { CloseSearch(); e.Handled = true; }
    }

    /// <summary>
    /// The selection counts as a match only if it equals the term, with the same length and case
    /// ignored under the current culture.
    /// </summary>
    private bool SelectionIsMatch()
        => SearchBox.Text.Length > 0 && Editor.SelectionLength == SearchBox.Text.Length &&
           string.Equals(Editor.SelectedText, SearchBox.Text, StringComparison.CurrentCultureIgnoreCase);

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        if (htmlMode) { HtmlReplace(all: false); return; }
        if (InTableSearch) { ReplaceInTable(); return; }
        if (!editorEditable) { SearchInfo.Text = "sola lettura"; return; }
        // When the selection is not a match, the first press only moves to the next one; the
        // replacement happens only if that search landed on a match.
        if (!SelectionIsMatch()) { FindText(true); if (!SelectionIsMatch()) return; }
        int at = Editor.SelectionStart;
        Editor.Document.Replace(at, Editor.SelectionLength, ReplaceBox.Text);
        // The caret goes after the inserted text so the next search cannot match inside it;
        // replacing "ab" at 5 with "xyz" puts it at 8.
        Editor.Select(at + ReplaceBox.Text.Length, 0);
        FindText(true);
    }

    private void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        if (htmlMode) { HtmlReplace(all: true); return; }
        if (InTableSearch) { ReplaceAllInTable(); return; }
        if (!editorEditable) { SearchInfo.Text = "sola lettura"; return; }
        string find = SearchBox.Text;
        if (find.Length == 0) return;
        string txt = Editor.Text;
        var hits = new List<int>();
        int from = 0;
        // Hits do not overlap because the scan resumes after each one, so "aa" in "aaaa" gives
        // hits at 0 and 2.
        while ((from = txt.IndexOf(find, from, StringComparison.CurrentCultureIgnoreCase)) >= 0)
        { hits.Add(from); from += find.Length; }
        if (hits.Count == 0) { SearchInfo.Text = "0"; return; }
        // RunUpdate groups all the replacements, so they undo as a single step.
        using (Editor.Document.RunUpdate())
        {
            // dall'ultimo al primo: le posizioni precedenti restano valide
            for (int i = hits.Count - 1; i >= 0; i--)
                Editor.Document.Replace(hits[i], find.Length, ReplaceBox.Text);
        }
        // The count reported is the number of hits found before replacing.
        SearchInfo.Text = hits.Count + " sost.";
    }

    private void SearchNext_Click(object sender, RoutedEventArgs e)
    { FindText(true); }

    private void SearchPrev_Click(object sender, RoutedEventArgs e)
    { FindText(false); }

    /// <summary>Cerca e seleziona la prossima/precedente occorrenza; mostra "m/tot".</summary>
    private void FindText(bool forward, bool fromSelectionStart = false)
    {
        if (htmlMode) { FindInHtml(forward, fromSelectionStart); return; }
        if (InEbookSearch) { FindInEbook(forward, fromSelectionStart); return; }
        if (InTableSearch) { FindInTable(forward, fromSelectionStart); return; }
        string find = SearchBox.Text;
        string txt = Editor.Text;
        if (find.Length == 0) { SearchInfo.Text = ""; return; }

        // The total counts non-overlapping matches, with the same comparison as the search itself.
        int total = 0, idx = 0;
        while ((idx = txt.IndexOf(find, idx, StringComparison.CurrentCultureIgnoreCase)) >= 0)
        { total++; idx += find.Length; }
        if (total == 0) { SearchInfo.Text = "0"; return; }

        // Aggiornando il testo si riparte dall'inizio della selezione: il risultato attuale resta
        // qualificante invece di saltare a una occorrenza ancora successiva.
        int start = fromSelectionStart ? Editor.SelectionStart : forward
            ? Editor.SelectionStart + Editor.SelectionLength
            : Editor.SelectionStart - 1;
        // Backward, LastIndexOf may use up to start+length-1, so a match beginning at start fits.
        // With the selection at 20 and a 3-character term, start is 19 and the limit is 21: a
        // match at 19 is found, one at 20 is not.
        int found = forward
            ? txt.IndexOf(find, Math.Min(Math.Max(start, 0), txt.Length), StringComparison.CurrentCultureIgnoreCase)
            : (start < 0 ? -1 : txt.LastIndexOf(find, Math.Min(start + find.Length - 1, txt.Length - 1), StringComparison.CurrentCultureIgnoreCase));
        if (found < 0)                              // ciclo all'inizio/alla fine
            found = forward ? txt.IndexOf(find, StringComparison.CurrentCultureIgnoreCase)
                            : txt.LastIndexOf(find, StringComparison.CurrentCultureIgnoreCase);
        if (found < 0) return;

        // The match is selected and scrolled into view before the counter is computed.
        Editor.Select(found, find.Length);
        Editor.ScrollToLine(Editor.Document.GetLineByOffset(found).LineNumber);

        // The ordinal counts matches from the top through the found one; with matches at 3, 10 and
        // 25 and found 10, the loop stops after two and shows "2/3".
        int ord = 0; idx = 0;
        while (idx <= found && (idx = txt.IndexOf(find, idx, StringComparison.CurrentCultureIgnoreCase)) >= 0)
        { ord++; idx += find.Length; }
        SearchInfo.Text = $"{ord}/{total}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An editable table takes precedence over the text editor.
        if (tableEditable) { SaveTable(); return; }
        SaveEditor();
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (tableEditable) { RestoreTable(); return; }
        if (editorPath == null) return;
        // The confirmation appears only when there are unsaved changes; answering anything but Yes
        // leaves the file untouched.
        if (dirty && LocMessageBox.Show("Annullare le modifiche non salvate e ricaricare il file dal disco?",
                "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        bool wasHtml = htmlMode;
        // The HTML view is closed before the reload and reopened after it, so it shows the text
        // read back from disk.
        if (wasHtml) CloseHtmlView(false, true);   // la vista HTML si riapre dopo il ricaricamento
        await OpenInEditorAsync(editorPath, new System.Threading.CancellationTokenSource());
        if (wasHtml) await EnterHtmlViewAsync();
    }

    /// <summary>Chiede la chiusura dell'anteprima.</summary>
    public void RequestClose() => CloseRequested?.Invoke();
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void EbookMode_Click(object sender, RoutedEventArgs e)
    {
        // Il Tag del pulsante sceglie la modalità: pagina singola, doppia o scorrimento continuo.
        this.EbookView.ViewingMode = ((string)((FrameworkElement)sender).Tag) switch
        {
            "TwoPage" => FlowDocumentReaderViewingMode.TwoPage,
            "Scroll" => FlowDocumentReaderViewingMode.Scroll,
            _ => FlowDocumentReaderViewingMode.Page,
        };
    }

    // ---- Strumenti Nicy : Riassumi / Leggi ad alta voce ----
    private void Summarize_Click(object sender, RoutedEventArgs e)
    {
        // Both Nicy tools act only when there is a current path; otherwise the click does nothing.
        if (CurrentImagePath is string p) NicyWindow.Summarize(p, OwnerWindow);
    }

    private void ReadAloud_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentImagePath is string p) ReadAloudDialog.Show(p, OwnerWindow);
    }

    public bool ShowFolderButton
    {
        set
        {
            // In viewer mode the folder button replaces the close button; otherwise the folder
            // button is hidden and its tooltip describes going back.
            viewerMode = value;
            if (value) FolderButton.Margin = new Thickness(0, 4, 8, 0);
            FolderButton.ToolTip = value ? "Mostra la cartella in Nice Explorer"
                                         : "Torna alla cartella (Invio)";
            FolderButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Mostra o nasconde il pulsante per agganciare il pannello Nicy.</summary>
    public bool NicyTabVisible
    {
        set => BtnNicyDock.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public event Action<string> OpenFolderRequested;
    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // Outside viewer mode the folder button acts as close. Inside it, the folder request is
        // raised only if ConfirmDiscard lets the user leave the file.
        if (!viewerMode) { CloseRequested?.Invoke(); return; }
        // Il file corrente può essere modificato in place: prima di lasciarlo si chiede il salvataggio.
        if (CurrentImagePath is string p && ConfirmDiscard()) OpenFolderRequested?.Invoke(p);
    }

    

    /// <summary>True quando l'anteprima mostra un video.</summary>
    public bool IsVideoShown => videoShown;
    public event Action VideoModeChanged;

    /// <summary>Spazio riservato in alto a destra all'intestazione del programma: sposta la barra
    /// degli strumenti e, quando lo spazio c'è, nasconde la X.</summary>
    public double TopRightInset
    {
        set
        {
            // The toolbar always gets the same top margin; the value itself only feeds
            // NicyShared.HeaderInset and decides whether the close button shows.
            TopTools.Margin = new Thickness(0, 66, 0, 0);
            NicyShared.HeaderInset = value;
            CloseButton.Visibility = value > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    /// <summary>La finestra è entrata/uscita dal tutto schermo: con un video a tutto schermo
    /// didascalia, numero di pagina e frecce si nascondono.</summary>
    public bool WindowFullscreen
    {
        get => windowFullscreen;
        // Each change reapplies the video chrome, which depends on both this flag and videoShown.
        set { windowFullscreen = value; UpdateVideoChrome(); }
    }

    private void UpdateVideoChrome()
    {
        // Chrome is hidden only when a video is shown and the window is fullscreen. Opacity 0
        // keeps the layout, so the arrows also turn off hit testing to stay unclickable.
        bool hideChrome = videoShown && windowFullscreen;
        double o = hideChrome ? 0 : 1;
        CaptionPanel.Opacity = PageRow.Opacity = NextButton.Opacity = PrevButton.Opacity = o;
        PrevButton.IsHitTestVisible = NextButton.IsHitTestVisible = !hideChrome;
        // Col video i pulsanti perdono l'ombra.
        var f = videoShown ? null : TryFindResource("BtnShadow") as System.Windows.Media.Effects.Effect;
        PrevButton.Effect = NextButton.Effect = CloseButton.Effect = f;
        VideoModeChanged?.Invoke();
    }

    /// <summary>Chiede di entrare o uscire dal tutto schermo.</summary>
    private void VideoFullscreen_Click(object sender, RoutedEventArgs e) => FullscreenToggleRequested?.Invoke();
    public event Action FullscreenToggleRequested;

    // ---- Lettore video ----
    private static string Clock(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>
    /// Timers stop first so no further ticks run against a player being closed.
    /// </summary>
    private void StopVideo()
    {
        vidTimer?.Stop();
        vidHideTimer?.Stop();
        // The player is released only when it may hold media; errors while closing are ignored.
        if (VideoHost.Visibility == Visibility.Visible || vidOpened || Vid.Source != null)
        {
            try { Vid.Stop(); Vid.Close(); Vid.Source = null; } catch { }
        }
        VideoHost.Visibility = Visibility.Collapsed;
        VideoError.Visibility = Visibility.Collapsed;
        VideoHost.Cursor = null;
        // The flags are reset so seeking and play toggling start clean for the next file.
        vidOpened = false;
        vidPlaying = false;
        ClearSubtitles();
    }

    private void LoadVideo(string path)
    {
        ClearSubtitles();
        ImgHost.Visibility = Visibility.Collapsed;
        TextHost.Visibility = Visibility.Collapsed;
        VideoHost.Visibility = Visibility.Visible;
        VideoError.Visibility = Visibility.Collapsed;
        VideoBar.Visibility = Visibility.Visible;
        // updatingSeek brackets the reset so Seek_ValueChanged does not move the player.
        updatingSeek = true; SeekSlider.Value = 0; updatingSeek = false;
        VidTimeText.Text = "0:00 / 0:00";
        // The position shown is one-based, so index 0 of 5 files reads (1/5).
        CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})";
        try
        {
            Vid.Volume = VolSlider.Value;
            Vid.Source = new Uri(path, UriKind.Absolute);
            Vid.Play();
            vidPlaying = true;
            PlayButton.Content = "❚❚";
            // The timer is created once and reused; removing the handler before adding it keeps
            // repeated loads from stacking ticks every 250 ms.
            if (vidTimer == null)
                vidTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            vidTimer.Tick -= VidTimer_Tick;
            vidTimer.Tick += VidTimer_Tick;
            vidTimer.Start();
            ShowVidBar();
        }
        catch (Exception ex) { ShowVideoError(ex.Message); }
    }

    /// <summary>
    /// The error panel replaces the control bar, and clearing vidPlaying plus the visible panel
    /// makes TogglePlay ignore clicks.
    /// </summary>
    private void ShowVideoError(string detail)
    {
        VideoErrorText.Text = "Impossibile riprodurre questo video: formato o codec non supportati da Windows."
            + (string.IsNullOrWhiteSpace(detail) ? "" : "\n" + detail);
        VideoError.Visibility = Visibility.Visible;
        VideoBar.Visibility = Visibility.Collapsed;
        vidPlaying = false;
    }

    /// <summary>
    /// vidOpened lets the seek slider move the player from this point on.
    /// </summary>
    private void Vid_MediaOpened(object sender, RoutedEventArgs e)
    {
        vidOpened = true;
        // The slider works in seconds with a maximum of at least 1, so a 0.4-second clip still
        // gets a range of 0 to 1.
        if (Vid.NaturalDuration.HasTimeSpan)
            SeekSlider.Maximum = Math.Max(1, Vid.NaturalDuration.TimeSpan.TotalSeconds);
        UpdateVidTime();
        RefreshSubtitleFiles();
    }

    private void Vid_MediaEnded(object sender, RoutedEventArgs e)
    {
        // At the end the video rewinds and pauses instead of stopping, so Play starts it again
        // from the beginning.
        Vid.Position = TimeSpan.Zero;
        Vid.Pause();
        vidPlaying = false;
        PlayButton.Content = "▶";
        UpdateVidTime();
        ShowVidBar();
    }

    /// <summary>
    /// A missing exception gives a null detail, and ShowVideoError then adds no second line.
    /// </summary>
    private void Vid_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        => ShowVideoError(e.ErrorException?.Message);

    private void VideoOpenExternal_Click(object sender, RoutedEventArgs e)
    {
        string p = CurrentImagePath;
        if (p == null) return;
        // Shell execute opens the file with its associated application; failures are ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true }); }
        catch { }
    }

    private void TogglePlay()
    {
        // Nothing toggles while the error panel is visible.
        if (VideoError.Visibility == Visibility.Visible) return;
        if (vidPlaying) { Vid.Pause(); vidPlaying = false; PlayButton.Content = "▶"; ShowVidBar(); }
        else { Vid.Play(); vidPlaying = true; PlayButton.Content = "❚❚"; }
    }

    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlay();

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        Vid.IsMuted = !Vid.IsMuted;
        MuteButton.Content = Vid.IsMuted ? "🔇" : "🔊";
    }

    /// <summary>
    /// The null check covers the slider firing before the player field is set.
    /// </summary>
    private void Vol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    { if (Vid != null) Vid.Volume = e.NewValue; }

    private void Seek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Programmatic slider updates and moves made before the media opened are ignored; the
        // value is read as seconds.
        if (updatingSeek || Vid == null || !vidOpened) return;
        Vid.Position = TimeSpan.FromSeconds(e.NewValue);
        UpdateVidTime();
    }
}
