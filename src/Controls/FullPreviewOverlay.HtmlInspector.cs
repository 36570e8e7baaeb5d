/*
 * Drives the web preview's inspector panel and part of the image editor. JSON "ctx" packets from
 * the page fill the inspector sections and a breadcrumb bar whose buttons call page scripts, and
 * find and replace run scripts through ExecuteScriptAsync. HtmlPlain maps the visible text of the
 * HTML source back to source offsets. HtmlGotoFromEditor and SelectInEditor use that map with
 * Occurrences to match a selection between editor and preview, identifying a spot by an anchor
 * string plus the count of earlier copies of it. The image part shares the working bitmap imgWork
 * and the imgDirty flag across loading, editing and the crop tools, and crop mode is entered
 * through Crop_Click.
 */
#nullable disable
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using NiceExplorer.Services;
using SharpCompress.Archives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay : System.Windows.Controls.UserControl
{
    // ------------ pannello web: inspector + trova/sostituisci ------------

    private void HtmlCtx(string json)
    {
        // Nothing is filled until the inspector sections exist; hSecImg is the field used for that
        // check.
        if (hSecImg == null) return;
        try
        {
            // Any parse or property error falls to the catch below, so a malformed packet changes
            // nothing further.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only packets whose "t" is "ctx" are handled; every other message is dropped here.
            if (!root.TryGetProperty("t", out var t) || t.GetString() != "ctx") return;

            // hFilling stays true for the whole fill and is cleared in finally, even when the
            // packet fails halfway.
            hFilling = true;
            // Set by any section that is present; if it stays false, the hint is shown instead.
            bool any = false;

            // Shows a section only when its key holds a JSON object, then builds the title and
            // fills each hFields entry whose Target matches. For example,
            // {"img":{"tag":"img","info":"800x600"}} gives the title "Immagine (img)" followed by
            // a new line and "Dimensione originale: 800x600".
            void Sect(StackPanel sec, TextBlock title, string key, string name, string target)
            {
                if (root.TryGetProperty(key, out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    any = true;
                    sec.Visibility = Visibility.Visible;
                    string tag = o.TryGetProperty("tag", out var tv) ? " (" + tv.GetString() + ")" : "";
                    string orig = o.TryGetProperty("info", out var iv) && iv.ValueKind == System.Text.Json.JsonValueKind.String ? "\nDimensione originale: " + iv.GetString() : "";
                    title.Text = name + tag + orig;
                    foreach (var f in hFields.Where(x => x.Target == target))
                    {
                        // A missing or non-string property becomes "", so the field is cleared
                        // rather than left stale.
                        string val = o.TryGetProperty(f.Prop, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
                        // A text box that has keyboard focus is skipped so the user's typing is
                        // not overwritten; otherwise its Changed flag is reset with the new text.
                        if (f.Combo != null)
                        {
                            // The imgalign combo always goes back to its first entry; other combos
                            // drop their selection and show the raw value as text.
                            if (f.Prop == "imgalign") f.Combo.SelectedIndex = 0;
                            else { f.Combo.SelectedIndex = -1; f.Combo.Text = val; }
                        }
                        else if (f.Box != null && !f.Box.IsKeyboardFocused) { f.Box.Text = val; f.Changed = false; }
                    }
                }
                else
                {
                    // A key that is absent, or not an object, hides its section.
                    sec.Visibility = Visibility.Collapsed;
                }
            }

            // The class chips below are filled from the "class" of "cur", or from "" when it is
            // missing.
            Sect(hSecCur, hTitleCur, "cur", "Elemento", "cur");

            // classi in chip cliccabili (sotto il campo, stile pannello immagine)
            FillClassChips(root.TryGetProperty("cur", out var curEl) && curEl.ValueKind == System.Text.Json.JsonValueKind.Object && curEl.TryGetProperty("class", out var cv) ? cv.GetString() ?? "" : "");
            Sect(hSecLnk, hTitleLnk, "lnk", "Link", "lnk");
            Sect(hSecImg, hTitleImg, "img", "Immagine", "img");
            Sect(hSecText, hTitleText, "blk", "Testo", "blk");
            Sect(hSecBox, hTitleBox, "box", "Contenitore", "box");
            hHint.Visibility = any ? Visibility.Collapsed : Visibility.Visible;

            // barra breadcrumb del tag corrente (cliccabili: selezione nell'anteprima)
            var tips = new System.Collections.Generic.List<string>();
            // Each pathInfo entry becomes one tooltip, in order, so tips[i] belongs to path[i] in
            // HtmlCrumbs; a missing id, cls or style counts as "".
            if (root.TryGetProperty("pathInfo", out var pinf) && pinf.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var x in pinf.EnumerateArray())
                {
                    string nm = x.TryGetProperty("id", out var i1) ? i1.GetString() ?? "" : "";
                    string cs = x.TryGetProperty("cls", out var c1) ? c1.GetString() ?? "" : "";
                    string st = x.TryGetProperty("style", out var s1) ? s1.GetString() ?? "" : "";
                    tips.Add(TagTip(nm, cs, st));
                }
            // Without a "path" array, null is passed and the bar shows "nessun tag".
            HtmlCrumbs(root.TryGetProperty("path", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Array
                ? p.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                : null, tips);
        }
        catch { /* ignora pacchetti non validi */ }
        finally { hFilling = false; }
    }

    /// <summary>
    /// For example, id "main" with no classes and no style gives "id: main", "Nessuna classe" and
    /// "Nessuno stile in linea" on three lines; the id line is left out when the id is empty.
    /// </summary>
    private static string TagTip(string id, string cls, string style)
        => (id.Length > 0 ? "id: " + id + "\n" : "")
         + (cls.Length > 0 ? "Classi: " + cls : "Nessuna classe")
         + "\n" + (style.Length > 0 ? "Stile in linea: " + style : "Nessuno stile in linea");

    private void HtmlCrumbs(System.Collections.Generic.List<string> path, System.Collections.Generic.List<string> tips = null)
    {
        // The bar is rebuilt from scratch on every call.
        TagCrumbs.Children.Clear();
        if (path == null || path.Count == 0)
        {
            TagCrumbs.Children.Add(new TextBlock { Text = "nessun tag", Foreground = (Brush)FindResource("DimBrush"),
                VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
            return;
        }
        for (int i = 0; i < path.Count; i++)
        {
            // A ">" separator goes before every crumb except the first.
            if (i > 0)
                TagCrumbs.Children.Add(new TextBlock { Text = ">", Foreground = (Brush)FindResource("DimBrush"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) });
            // Each handler needs its own copy of the index; capturing the shared loop variable i
            // would make every button use path.Count.
            int idx = i;
            var b = new Button {
                Content = path[i],
                Style = (Style)FindResource("FlatToolButton"),
                Height = 22,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(0, 3, 0, 3),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Focusable = false,
                // 1 clic = seleziona il tag; 2 clic = modalità modifica solo contenuto
                ToolTip = (tips != null && i < tips.Count ? tips[i] + "\n\n" : "") + "Clic: seleziona l'elemento. Secondo clic: solo il contenuto"
            };
            // Only the last crumb is bold.
            if (i == path.Count - 1) b.FontWeight = FontWeights.Bold;
            // The crumb index is sent to the page's nxPick; hovering sends nxHover with the index
            // and leaving sends -1, each only while CoreWebView2 exists.
            b.Click += (s, e) => HtmlRun($"nxPick({idx})");
            b.MouseEnter += (s, e) => { if (htmlView?.CoreWebView2 != null) htmlView.ExecuteScriptAsync($"nxHover({idx})"); };
            b.MouseLeave += (s, e) => { if (htmlView?.CoreWebView2 != null) htmlView.ExecuteScriptAsync("nxHover(-1)"); };
            TagCrumbs.Children.Add(b);
        }
    }

    /// <summary>
    /// async void: failures of the script call are swallowed by the catch below.
    /// </summary>
    private async void FindInHtml(bool forward, bool fromStart)
    {
        if (htmlView?.CoreWebView2 == null) return;
        string q = SearchBox.Text;
        // An empty query only clears the match count.
        if (q.Length == 0) { SearchInfo.Text = ""; return; }

        // window.find con "fw" parte dalla selezione corrente: le ripetizioni avanzano da sole!
        string js = "(function(q,fw,fs){var s=getSelection();"
            + "if(fs&&s.rangeCount&&!s.isCollapsed)s.collapseToStart();"  // ricerca nuova
            + "var ok=window.find(q,false,!fw,true,false,false,false);"
            + "var t=(document.body.textContent||'').toLowerCase(),qq=q.toLowerCase(),c=0,p=0;"
            + "while(qq&&(p=t.indexOf(qq,p))>=0){c++;p+=qq.length;}"
            + "if(ok&&s.rangeCount){var r=s.getRangeAt(0);var e=r.startContainer.nodeType==1?r.startContainer:r.startContainer.parentElement;"
            + "if(e&&e.scrollIntoView)e.scrollIntoView({block:'center'});}"
            + "return ok?c:0;})(" + Js(q) + "," + (forward ? "true" : "false") + "," + (fromStart ? "true" : "false") + ")";

        // The script collapses an existing selection to its start on a new search, then calls
        // window.find case-insensitively, backwards when not forward, with wrap-around. It counts
        // case-insensitive, non-overlapping copies of the query in the body text ("aaaa" with "aa"
        // gives 2), centres the matched element and returns the count, or 0 when nothing is found.
        try
        {
            var r = await htmlView.ExecuteScriptAsync(js);
            // The result comes back as JSON text; trimming quotes leaves the bare count for
            // display.
            SearchInfo.Text = r.Trim('"');
        }
        catch { }
    }

    private async void HtmlReplace(bool all)
    {
        if (htmlView?.CoreWebView2 == null) return;
        string q = SearchBox.Text;
        string rp = ReplaceBox.Text;
        // Nothing happens with an empty query; an empty replacement is allowed and deletes the
        // matches.
        if (q.Length == 0) return;

        // "Sostituisci": se la selezione corrente È la parola, la sostituisce (execCommand, annullabile)
        // e poi prosegue
        string script = all
            ? "(function(q,r){var re=new RegExp(q.replace(/[.*+?^${}()|\\[\\]\\\\]/g,'\\\\$&'),'gi'),w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT),l=[],n=0;"
              + "while(w.nextNode())l.push(w.currentNode);"
              + "l.forEach(function(x){var p=x.parentNode;if(!p||p.closest('.nxchip,script,style'))return;var m=x.data.match(re);if(m){n+=m.length;x.data=x.data.replace(re,function(){return r;});}});"
              + "if(n)window.nxDirty();return n;})(" + Js(q) + "," + Js(rp) + ")"
            : "(function(q,r){var s=getSelection();if(s.rangeCount&&s.toString().toLowerCase()==q.toLowerCase()){document.execCommand('insertText',false,r);return 1;}return 0;})(" + Js(q) + "," + Js(rp) + ")";

        // The "all" script escapes regex metacharacters, walks every text node outside .nxchip,
        // script and style, and replaces matches case-insensitively. A function is used as the
        // replacer, so a "$" in the replacement is inserted literally. It calls nxDirty when n > 0
        // and returns n. The single script replaces only when the selection equals the query
        // ignoring case, and returns 1 or 0.
        try
        {
            // Focus moves to the view only for the single replacement, which acts on the page
            // selection.
            if (!all) htmlView.Focus();
            string r = (await htmlView.ExecuteScriptAsync(script)).Trim('"');
            // "Replace all" shows the count and does not search again.
            if (all) { SearchInfo.Text = r + " sost."; return; }
            // After a single replace, whether it happened or not, the search continues forward
            // from the current selection, so repeated clicks step through the matches.
            FindInHtml(true, false);
        }
        catch { }
    }

    // ------------ HTML: testo semplice e indici ------------

    /// <summary>Testo "visibile" (senza tag, entità decodificate) con, per ogni carattere, l'inizio e la fine del pezzo di sorgente da cui proviene. I tag di blocco diventano uno spazio.</summary>
    private static (string Plain, List<int> OsToSrc, List<int> SrcToOs) HtmlPlain(string s)
    {
        // os receives the start source offset and se the exclusive end offset of each output
        // character, so both lists always have the same length as the text.
        var sb = new StringBuilder();
        var os = new List<int>();
        var se = new List<int>();
        void Out(char x, int a, int b) { sb.Append(x); os.Add(a); se.Add(b); }
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (c == '<')
            {
                // When PlainSkip matches, its full length is skipped. A tag gives no text, except
                // that a PlainBlockTag match gives one space mapped to the whole tag span.
                var m = PlainSkip.Match(s, i);
                if (m.Success && m.Length > 0)
                {
                    if (PlainBlockTag.IsMatch(m.Value)) Out(' ', i, i + m.Length); // blocco ⇒ spazio
                    i += m.Length;
                    continue;
                }
            }
            // An entity is used only if decoding changes it, and every decoded character maps to
            // the whole entity. For example, "&amp;" at 10 gives '&' with start 10 and end 15; an
            // unknown entity stays as literal characters.
            if (c == '&')
            {
                var m = PlainEntity.Match(s, i);
                if (m.Success)
                {
                    string d = WebUtility.HtmlDecode(m.Value);
                    if (d != m.Value)
                    {
                        foreach (char d2 in d) Out(d2, i, i + m.Length);
                        i += m.Length;
                        continue;
                    }
                }
            }
            // An ordinary character maps to the span [i, i+1).
            Out(c, i, i + 1);
            i++;
        }
        return (sb.ToString(), os, se);
    }

    /// <summary>
    /// Counts non-overlapping ordinal copies of find that lie entirely within the first upTo
    /// characters; a negative upTo counts as 0 and an empty find gives 0. Example: "abcabc" with
    /// find "bc" and upTo 4 looks at "abca" and returns 1.
    /// </summary>
    private static int Occurrences(string text, string find, int upTo)
    {
        int c = 0, i = 0;
        string head = upTo < text.Length ? text.Substring(0, Math.Max(0, upTo)) : text;
        while (find.Length > 0 && (i = head.IndexOf(find, i, StringComparison.Ordinal)) >= 0) { c++; i += find.Length; }
        return c;
    }

    private void HtmlGotoFromEditor(string src)
    {
        try
        {
            var (plain, osToSrc, srcToOs) = HtmlPlain(src);
            // There is no visible text to locate.
            if (plain.Length == 0) return;
            int selStart = Editor.SelectionStart;
            int selLen = Editor.SelectionLength;
            // primo carattere visibile dalla selezione in poi (nessun "prima di")
            int f = 0;
            while (f < srcToOs.Count && srcToOs[f] <= selStart) f++;
            // f is the first visible character whose source span ends after the selection start,
            // clamped to the last character.
            if (f >= plain.Length) f = plain.Length - 1;

            // With a selection, last grows while the next character starts before the selection
            // end; with only a caret, up to 61 characters are taken.
            int last = f;
            if (selLen > 0)
                while (last + 1 < osToSrc.Count && osToSrc[last + 1] < selStart + selLen) last++; // ultimo visibile toccato
            else
                last = Math.Min(plain.Length - 1, f + 60);

            string seg = plain.Substring(f, last - f + 1);
            string task = seg.Trim();
            if (task.Length == 0) return;
            // Leading whitespace is measured so the trimmed text's true offset is f + leadTrim.
            int leadTrim = seg.Length - seg.TrimStart().Length;
            // The anchor is at most the first 70 characters. The end anchor, the last 70, exists
            // only for a selection longer than the anchor.
            string anchor = task.Length > 70 ? task.Substring(0, 70) : task;
            string anchorEnd = selLen > 0 && task.Length > anchor.Length ? task.Substring(task.Length - Math.Min(70, task.Length)) : "";

            // aStart is the number of copies of the anchor that end before its own position, which
            // identifies which copy is meant. In "x y x" with the anchor at 4, "x y " holds one
            // copy, so aStart = 1.
            int aStart = Occurrences(plain, anchor, f + leadTrim);
            int eEnd = 0;
            // The limit stops one character before the end anchor finishes, so only earlier copies
            // inside the selected stretch are counted. For example, with a 100-character task and
            // a 70-character end anchor, the limit is 99.
            if (anchorEnd.Length > 0)
            {
                int aBegin = f + leadTrim;
                int aEnd = aBegin + task.Length - anchorEnd.Length;
                eEnd = Occurrences(plain.Substring(aBegin), anchorEnd, aEnd - aBegin + anchorEnd.Length - 1);
            }
            // The page gets the anchor, its copy index, whether a range is wanted, and the end
            // anchor with its index; strings go through Js.
            HtmlRun($"nxGoto({Js(anchor)},{aStart},{(selLen > 0 ? "true" : "false")},{Js(anchorEnd)},{eEnd})");
        }
        catch { }
    }

    /// <summary>Selezione corrente nell'anteprima (testo selezionato e testo che la precede), attesa senza bloccare i messaggi della finestra.</summary>
    private (string Selected, string Before)? HtmlSelectionBlocking()
    {
        // Returns null when there is no live web view.
        if (htmlView?.CoreWebView2 == null) return null;
        // The script returns a JSON string holding the selected text (t) and the text from the
        // body start to the selection start (b), or null without a range.
        var pending = htmlView.ExecuteScriptAsync("(function(){var s=getSelection();if(!s.rangeCount)return null;var r=s.getRangeAt(0);var p=document.createRange();p.setStart(document.body,0);p.setEnd(r.startContainer,r.startOffset);return JSON.stringify({t:s.toString(),b:p.toString()});})()");
        // A nested DispatcherFrame keeps the window's messages flowing until the continuation,
        // queued on the UI context, ends the frame, so the wait does not block the thread the
        // result is delivered on.
        if (!pending.IsCompleted)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            pending.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        try
        {
            // The script's value is a string, so it arrives JSON-encoded twice; this unwraps it to
            // the inner JSON, and a script null becomes null. A faulted task or a bad packet also
            // returns null.
            string json = System.Text.Json.JsonSerializer.Deserialize<string>(pending.Result);
            if (json == null) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            string selected = doc.RootElement.GetProperty("t").GetString() ?? "";
            return (selected, doc.RootElement.GetProperty("b").GetString() ?? "");
        }
        catch { return null; }
    }

    private void SelectInEditor((string Selected, string Before)? sel)
    {
        if (sel == null) return;
        try
        {
            // Collapses whitespace runs to one space in both the selected and the preceding text.
            static string CollapseSpaces(string x) => System.Text.RegularExpressions.Regex.Replace(x, @"\s+", " ");
            string task = CollapseSpaces(sel.Value.Selected).Trim();
            string before = CollapseSpaces(sel.Value.Before);
            // With only a caret, the anchor is the last 40 characters before it; with a selection,
            // the anchor is the selection cut to 400 characters.
            bool caret = task.Length == 0;                  // niente selezione: coda del testo prima del cursore
            string anchor = caret ? before.TrimEnd() : task;
            if (caret)
            {
                if (anchor.Length > 40) anchor = anchor.Substring(anchor.Length - 40, 40);
                anchor = anchor.TrimStart();
            }
            else if (anchor.Length > 400) anchor = anchor.Substring(0, 400);
            if (anchor.Length == 0) return;

            var (plain, osToSrc, srcToOs) = HtmlPlain(Editor.Text);
            // before_n is how many copies of the anchor come before the chosen one. In caret mode,
            // the limit stops short of the tail that is the anchor itself, so that copy is not
            // counted.
            int before_n = caret ? Occurrences(before.TrimEnd(), anchor, Math.Max(0, before.TrimEnd().Length - anchor.Length)) : Occurrences(before, anchor, before.Length);
            int j = -1, ff = 0;
            // Finds copy number before_n + 1 in the source's visible text; if there are too few,
            // the first copy is used, and none ends the call.
            for (int k = 0; k <= before_n; k++) { j = plain.IndexOf(anchor, ff, StringComparison.Ordinal); if (j < 0) break; ff = j + anchor.Length; }
            if (j < 0) j = plain.IndexOf(anchor, StringComparison.Ordinal);
            if (j < 0) return;
            // Source start of the first matched character, and exclusive source end of the last;
            // the caret case puts the caret at that end.
            int selStart = osToSrc[j];
            int selEnd = srcToOs[j + anchor.Length - 1];
            // The selection is applied later at Loaded priority, and its errors are swallowed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (caret) Editor.Select(selEnd, 0);
                    else Editor.Select(selStart, selEnd - selStart);
                    // The scroll target is the selection start, clamped to the document length.
                    var loc = Editor.Document.GetLocation(Math.Min(selStart, Editor.Document.TextLength));
                    Editor.ScrollTo(loc.Line, loc.Column);
                    Editor.Focus();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch { }
    }

    // ------------ Pannello immagini: modifica, rinomina / elimina ------------

    private BitmapSource imgWork;            // modifica corrente (ritaglio/rotazione)
    /// <summary>
    /// imgWork stays null until loaded. imgDirty is changed together with the save, save-as and
    /// restore buttons through SetImgDirty.
    /// </summary>
    private bool imgDirty;

    /// <summary>
    /// Drops the working bitmap and ends balloon, crop and erase states; imageShown decides whether
    /// the image tools are offered.
    /// </summary>
    private void ResetImageEdit(bool imageShown)
    {
        imgWork = null; imgDirty = false;
        ClearBalloons();
        cropMode = cropDragging = false;
        CropBar.Visibility = CropRect.Visibility = Visibility.Collapsed;

        EndErase();

        BtnImgSave.Visibility = BtnImgSaveAs.Visibility = BtnImgRestore.Visibility = Visibility.Collapsed;

        imageToolsAvailable = imageShown;
        ApplyToolsVisibility();
        ImgHost.Cursor = MagnifierCursor;
    }

    /// <summary>Opacità comune dei controlli sovrapposti (frecce, didascalia e barre strumenti).</summary>
    private void SetOverlayControlsOpacity(double o)
    {
        // In PDF edit mode the page counter and the caption stay hidden whatever o is.
        PrevButton.Opacity = NextButton.Opacity = PageRow.Opacity = CaptionPanel.Opacity = o;
        if (pdfEditMode) { PageRow.Opacity = 0; CaptionPanel.Opacity = 0; }   // la pillola "N/M" occupava il centro

        ImgTools.Opacity = BtnToolsToggle.Opacity = CloseButton.Opacity = FolderButton.Opacity = TopTools.Opacity = PdfTools.Opacity = CropBar.Opacity = EraseBar.Opacity = o;
    }

    /// <summary>Cambia la modifica immagine e accende/spegne insieme il pulsante salva.</summary>
    private void SetImgDirty(bool value)
    {
        // The save, save-as and restore buttons are shown only while there are unsaved changes.
        imgDirty = value;
        BtnImgSave.Visibility = BtnImgSaveAs.Visibility = BtnImgRestore.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // One trailing "*" is stripped before it is added back, so repeated calls never stack
        // marks: "a.png *" becomes "a.png" and then "a.png *".
        string cap = CaptionText.Text.TrimEnd();                          // asterisco segnaletico in modifica
        if (cap.EndsWith("*")) cap = cap[..^1].TrimEnd();
        CaptionText.Text = value ? cap + " *" : cap;
    }

    /// <summary>Immagine in modifica compresi i fumetti.</summary>
    private async Task<BitmapSource> GetWorkAsync()
    {
        // Balloons are baked into the result; imgWork is read again after BakeBalloons.
        var w = await LoadWorkAsync();
        if (w == null) return null;
        if (HasBalloons) { BakeBalloons(); w = imgWork; }
        return w;
    }

    /// <summary>Immagine di lavoro: già in memoria, altrimenti caricata tramite la cache delle immagini.</summary>
    private async Task<BitmapSource> LoadWorkAsync()
    {
        // A bitmap already in memory is returned without reloading.
        if (imgWork != null) return imgWork;
        string path = CurrentImagePath;
        if (path == null) return null;
        var b = await ImageCache.GetOrLoadFullAsync(path, CancellationToken.None);
        // If another image became current during the load, the result is discarded and null
        // returned.
        if (b == null || CurrentImagePath != path) return null;
        imgWork = b;
        return b;
    }

    private void SetWork(BitmapSource bmp)
    {
        // An animated GIF, a translation and a QR overlay are all dropped before the edited bitmap
        // replaces the view.
        gifCtl?.Stop();
        gifCtl = null; ClearTranslation(); ClearQr();
        imgWork = bmp;
        Img.Source = bmp;
        (curPixelW, curPixelH) = NaturalSize(bmp);
        FitToWindow();
        SetImgDirty(true);
        // The caption is rewritten with position and new size, for example "foo.jpg   (3/10)
        // 800x600 *", replacing the mark set by SetImgDirty.
        if (CurrentImagePath is { } p)
            CaptionText.Text = $"{Path.GetFileName(p)}   ({index + 1}/{navPaths.Count})   {bmp.PixelWidth}x{bmp.PixelHeight} *";
    }

    private Window OwnerWindow => Window.GetWindow(this);

    private void ImgRename_Click(object s, RoutedEventArgs e) => RenameCurrent();
    private void ImgDelete_Click(object s, RoutedEventArgs e) => DeleteCurrent();
    /// <summary>Riquadro dell'immagine dentro l'ImgHost (offset e dimensione dalla matrice di trasformazione).</summary>
    private Rect ImageBounds()
    {
        // Width and height are both scaled by M11, so the matrix's scale is taken as uniform.
        var m = ImgMatrix.Matrix;
        return new Rect(m.OffsetX, m.OffsetY, curPixelW * m.M11, curPixelH * m.M11);
    }

    // ------------ Ritaglio ------------

    private async void Crop_Click(object sender, RoutedEventArgs e)
    {
        // Clicking again while cropping ends crop mode.
        if (cropMode) { EndCrop(); return; }
        // Erase mode is ended first, so the two modes are never on together.
        EndErase();
        // Without a working image, crop mode does not start.
        if (await GetWorkAsync() == null) return;
        cropMode = true; hasCrop = false;
        // The eight handles are created once and reused. They are not hit-testable, so pointer
        // events reach ImgHost.
        if (cropHandles.Count == 0)
            for (int i = 0; i < 8; i++)
            {
                var h = new System.Windows.Shapes.Rectangle { Width = HandleSize, Height = HandleSize, Fill = System.Windows.Media.Brushes.White, Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 1, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                cropHandles.Add(h); ImgHost.Children.Add(h);
            }
        UpdateCropVisual();
        CropBar.Visibility = Visibility.Visible;
        ImgHost.Cursor = Cursors.Cross;
        Focus();
    }

    private void EndCrop()
    {
        // Resets every crop state, hides the bar, rectangle and handles, and releases any mouse
        // capture left by a drag.
        cropMode = cropDragging = hasCrop = false;
        cropDrag = CropDrag.None;
        CropBar.Visibility = CropRect.Visibility = Visibility.Collapsed;
        foreach (var h in cropHandles) h.Visibility = Visibility.Collapsed;
        ImgHost.Cursor = MagnifierCursor;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
    }

    private void CropCancel_Click(object sender, RoutedEventArgs e) => EndCrop();
    private void CropApply_Click(object sender, RoutedEventArgs e) => ApplyCrop();

    private System.Windows.Point ClampToImage(System.Windows.Point p)
    {
        var b = ImageBounds();
        // Keeps a point inside the image's on-screen bounds.
        return new System.Windows.Point(Math.Clamp(p.X, b.Left, b.Right), Math.Clamp(p.Y, b.Top, b.Bottom));
    }

    private CropDrag HitCrop(System.Windows.Point p)
    {
        // With no crop yet, any press starts a new rectangle.
        if (!hasCrop) return CropDrag.New;
        var r = cropHost;
        bool l = Math.Abs(p.X - r.Left) <= HandleHit, rr = Math.Abs(p.X - r.Right) <= HandleHit;
        bool t = Math.Abs(p.Y - r.Top) <= HandleHit, b = Math.Abs(p.Y - r.Bottom) <= HandleHit;
        bool inX = p.X >= r.Left - HandleHit && p.X <= r.Right + HandleHit, inY = p.Y >= r.Top - HandleHit && p.Y <= r.Bottom + HandleHit;
        // Corners win over edges, edges need the point within the widened band, the interior means
        // Move, and anything else starts a new rectangle. A point within HandleHit of both the
        // left and top edges gives NW.
        if (l && t) return CropDrag.NW; if (rr && t) return CropDrag.NE; if (l && b) return CropDrag.SW; if (rr && b) return CropDrag.SE;
        if (t && inX) return CropDrag.N; if (b && inX) return CropDrag.S; if (l && inY) return CropDrag.W; if (rr && inY) return CropDrag.E;
        if (r.Contains(p)) return CropDrag.Move;
        return CropDrag.New;
    }

    /// <summary>
    /// The cursor mirrors what a press at this point would do.
    /// </summary>
    private void UpdateCropCursor(System.Windows.Point p) { ImgHost.Cursor = HitCrop(p) switch { 
        CropDrag.N or CropDrag.S           => Cursors.SizeNS, 
        CropDrag.E or CropDrag.W             => Cursors.SizeWE,
        CropDrag.NW or CropDrag.SE            => Cursors.SizeNWSE,
        CropDrag.NE or CropDrag.SW            => Cursors.SizeNESW,
        CropDrag.Move            => Cursors.SizeAll,
        _                        => Cursors.Cross};
    }

    private void CropMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // The drag kind, the rectangle before the drag and the grab point are saved here for the
        // drag that follows.
        var p = e.GetPosition(ImgHost);
        cropDrag = HitCrop(p);
        cropOrig = cropHost;
        cropGrab = p;
        // A new rectangle starts from a point clamped into the image and drops the existing crop.
        if (cropDrag == CropDrag.New) { cropGrab = ClampToImage(p); hasCrop = false; }
        cropDragging = true;
        // Capturing the mouse keeps move and up events coming when the pointer leaves ImgHost.
        ImgHost.CaptureMouse();
        e.Handled = true;
    }
}
