/*
 * Lets the user jump from a CSS class name to the rule that defines it, and runs an editable
 * WebView2 view of the editor's HTML. A Ctrl+click in the editor (TryClassClick) or a click in the
 * HTML view (HtmlGoToClass) reaches GoToClassDefinition. That method gathers matches from the
 * page's style blocks and its linked sheets on disk through FindClassHits and LinkedCssFiles.
 * GoToClassHit then opens the match in a CSS popup or selects it in the editor. For the HTML view,
 * BuildHtmlPage swaps server code, scripts and refresh metas for numbered placeholders kept in
 * htmlTokens, and SerializeHtmlBlocking plus RestoreHtml later put them back. BuildHtmlPage must
 * therefore run for the same page before any restore, because htmlTokens, htmlFragment and
 * htmlDoctype are shared between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    // Partial: salto alla definizione di una classe CSS.
    // Si cerca nella pagina stessa (<style>) e nei fogli collegati con un
    // percorso sul disco (href). Se ce n'e' piu' d'una si sceglie da un
    // menu (in vista HTML si va alla prima).
    public partial class FullPreviewOverlay : UserControl
    {
        // File CSS collegati come <link href="..."> con un percorso sul
        // disco (i collegamenti a internet non si aprono).
        private IEnumerable<string> LinkedCssFiles(string src, string dir)
        {
            // Each link tag is examined on its own; a path is yielded only when rel mentions
            // stylesheet and the href resolves to an existing file.
            foreach (Match lm in Regex.Matches(src,
                @"<link\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string tag = lm.Value;
                // The rel test is loose: any text without quotes or > may come before the word, so
                // a value such as "alternate stylesheet" also passes.
                if (!Regex.IsMatch(tag, @"rel\s*=\s*[""']?[^""'>]*stylesheet",
                        RegexOptions.IgnoreCase))
                    continue;
                Match hm = Regex.Match(tag,
                    @"href\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
                    RegexOptions.IgnoreCase);
                if (!hm.Success) continue;
                // Group 1 holds a double-quoted value, group 2 a single-quoted one and group 3 an
                // unquoted value ending at whitespace or >.
                string href = (hm.Groups[1].Success ? hm.Groups[1].Value
                    : hm.Groups[2].Success ? hm.Groups[2].Value
                    : hm.Groups[3].Value).Trim();
                // Query string and fragment are cut off, so "css/site.css?v=3#top" becomes
                // "css/site.css".
                int q = href.IndexOfAny(new[] { '?', '#' });
                if (q >= 0) href = href.Substring(0, q);
                // Remote (http, https, protocol-relative) and data: hrefs, empty ones, and hrefs
                // holding PHP or ASP tags are not followed.
                if (href.Length == 0
                    || href.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)
                    || href.StartsWith("//")
                    || href.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase)
                    || href.Contains("<?") || href.Contains("<%")) continue;
                // Percent escapes are decoded, so "my%20style.css" names a file with a space, and
                // forward slashes become the platform separator.
                string rel = System.Uri.UnescapeDataString(href)
                    .Replace('/', Path.DirectorySeparatorChar);
                string? abs = null;
                // Path errors such as illegal characters end in the empty catch, so that link
                // simply yields nothing.
                try
                {
                    if (href.StartsWith("/"))
                    {
                        // percorso dalla radice del sito: si risale le
                        // cartelle finche' coincide (es. /assets/x.css
                        // dentro /public -> /public/assets/x.css)
                        var d = new DirectoryInfo(dir);
                        // Tries the page folder and up to seven parents, stopping at the first
                        // existing file or at the root. Example: page in C:\site\public\pages and
                        // href /assets/x.css tries pages\assets\x.css, then public\assets\x.css.
                        for (int up = 0; up < 8 && d != null && abs == null; up++)
                        {
                            // The leading separator is trimmed because Path.Combine would
                            // otherwise treat rel as rooted and drop the folder.
                            string cand = Path.Combine(d.FullName,
                                rel.TrimStart(Path.DirectorySeparatorChar));
                            if (File.Exists(cand)) abs = cand;
                            d = d.Parent;
                        }
                    }
                    else
                    {
                        // Relative hrefs resolve against the page folder; GetFullPath collapses
                        // any ".." parts.
                        string cand = Path.GetFullPath(Path.Combine(dir, rel));
                        if (File.Exists(cand)) abs = cand;
                    }
                }
                catch { }
                // The iterator is lazy and may yield the same file twice; FindClassHits removes
                // duplicates.
                if (abs != null) yield return abs;
            }
        }

        // Clic su una classe nella vista HTML: salta alla definizione
        private void HtmlGoToClass(string cls)
        {
            // No anchor is passed, so a menu, if one opens, appears at the mouse pointer.
            GoToClassDefinition(cls, null);
        }

        private static int LineOf(string text, int offset)
        {
            int line = 1;
            for (int i = 0; i < offset && i < text.Length; i++)
                if (text[i] == '\n') line++;
            return line;
        }
        private static string LineTextAt(string text, int offset)
        {
            // Line start is one past the last newline at or before offset-1, or 0 when none
            // exists; an offset just after a newline therefore stays on its own line.
            int s = text.LastIndexOf('\n', System.Math.Max(0, offset - 1)) + 1;
            // The line runs to the next newline or the text end, is trimmed (dropping a trailing
            // \r) and is cut to 80 characters plus "...".
            int e = text.IndexOf('\n', offset);
            if (e < 0) e = text.Length;
            string t = text.Substring(s, e - s).Trim();
            return t.Length > 80 ? t.Substring(0, 80) + "..." : t;
        }

        // Definizioni della classe: dentro i blocchi <style> di questa
        // pagina e nei fogli <link href> aperti dal disco.
        private List<ClassHit> FindClassHits(string cls, string src, string dir)
        {
            // The same ClassRx pattern is applied to every style body and every linked file.
            var rx = ClassRx(cls);
            var hits = new List<ClassHit>();
            // The lazy body group with Singleline matches each style element separately, even
            // across lines.
            foreach (Match sm in Regex.Matches(src,
                @"<style\b[^>]*>(.*?)</style\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var g = sm.Groups[1];
                // Matches are found in the block's substring, so g.Index is added to turn them
                // into offsets within the whole source that GoToClassHit can select in the editor.
                foreach (Match d in rx.Matches(src.Substring(g.Index, g.Length)))
                {
                    int off = g.Index + d.Index;
                    // A null file marks a hit inside the page itself.
                    hits.Add(new ClassHit(null, off, d.Length, LineOf(src, off), LineTextAt(src, off)));
                    // At most 60 hits are collected across page and files, which keeps the choice
                    // menu bounded.
                    if (hits.Count >= 60) return hits;
                }
            }
            // Sheets linked twice, even with different casing, are read only once.
            foreach (var file in LinkedCssFiles(src, dir).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Offsets in these hits are within the text ReadTextFile returns; a file that
                    // fails to read is skipped by the catch.
                    string text = ReadTextFile(file).Item1;
                    foreach (Match d in rx.Matches(text))
                    {
                        hits.Add(new ClassHit(file, d.Index, d.Length, LineOf(text, d.Index), LineTextAt(text, d.Index)));
                        if (hits.Count >= 60) return hits;
                    }
                }
                catch { }
            }
            return hits;
        }
        private void GoToClassHit(ClassHit hit, bool fromHtml)
        {
            // Hits in a linked sheet open in CssPopupWindow at the match, and saves made there are
            // passed on through FileSaved.
            if (hit.File != null)
            {
                CssPopupWindow.ShowAt(OwnerWindow, hit.File, hit.Offset, hit.Length,
                    p => FileSaved?.Invoke(p));
                return;
            }
            // The HTML view is closed only when the jump came from it; restoreSelection is false
            // so the selection made below is not overwritten.
            if (fromHtml) CloseHtmlView(false, restoreSelection: false); // si usciva a causa del clic: lascia il cursore
            // Deferred to Loaded priority so the editor, just made visible, is laid out before it
            // is selected, scrolled and focused; errors are ignored.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                try
                {
                    Editor.Select(hit.Offset, hit.Length);
                    var loc = Editor.Document.GetLocation(hit.Offset);
                    Editor.ScrollTo(loc.Line, loc.Column);
                    Editor.Focus();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        private void GoToClassDefinition(string cls, UIElement? anchor = null)
        {
            // In HTML view the page is first synced back into the editor, so the offsets found in
            // Editor.Text match what gets selected.
            bool inHtml = htmlMode;
            if (inHtml) SyncHtmlToEditor();
            string src = Editor.Text;
            // Linked sheets resolve against htmlDir in HTML view, otherwise against the edited
            // file's folder, or "" when there is no path.
            string dir = inHtml ? htmlDir
                : (System.IO.Path.GetDirectoryName(editorPath ?? "") ?? "");
            var hits = FindClassHits(cls, src, dir);
            if (hits.Count == 0)
            {
                LocMessageBox.Show(OwnerWindow, "Non trovo la classe ." + cls +
                    " negli stili della pagina ne' nei file CSS collegati (quelli su internet non si leggono).",
                    "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A single hit is opened directly, with no menu.
            if (hits.Count == 1)
            {
                GoToClassHit(hits[0], inHtml);
                return;
            }
            // in vista HTML si va alla prima senza aprire menu
            if (hits.Count != 1 && inHtml)
            {
                GoToClassHit(hits[0], true);
                return;
            }
            // Several hits outside HTML view: the menu sits above the anchor when one is given,
            // else at the mouse pointer.
            var menu = new ContextMenu();
            if (anchor != null)
            {
                menu.PlacementTarget = anchor;
                menu.Placement = PlacementMode.Top;
            }
            else menu.Placement = PlacementMode.MousePoint;
            foreach (var h in hits)
            {
                // The Click handler captures sh, so each item opens its own hit.
                var sh = h;
                string where = h.File == null ? "questa pagina" : System.IO.Path.GetFileName(h.File);
                // Underscores are doubled because WPF menu headers read a single underscore as an
                // access-key marker.
                var it = new MenuItem { Header = where + ", riga " + h.Line + ":  " + h.LineText.Replace("_", "__") };
                // fromHtml is false here because the menu is only reached outside HTML view.
                it.Click += (s, e) => GoToClassHit(sh, false);
                menu.Items.Add(it);
            }
            menu.IsOpen = true;
        }

        // sostituisce il codice server con spazi, lasciando gli a capo
        internal static string BlankServerCode(string s) =>
            ServerCode.Replace(s, m => new string(m.Value
                .Select(c => c == '\r' || c == '\n' ? c : ' ').ToArray()));
        // classi valide del tag (il codice server viene ignorato)
        private string ClassesOfTag(TagNode node)
        {
            try
            {
                // Reads the opening tag from OpenStart to InnerStart, or 400 characters when
                // InnerStart is not after OpenStart; the length is then capped at 4000 and at the
                // document end. Example: OpenStart 100 and InnerStart 130 read 30 characters.
                int len = node.InnerStart > node.OpenStart ? node.InnerStart - node.OpenStart : 400;
                len = System.Math.Min(len, System.Math.Min(4000, Editor.Document.TextLength - node.OpenStart));
                string tag = BlankServerCode(Editor.Document.GetText(node.OpenStart, System.Math.Max(0, len)));
                // Only the first quoted class attribute is read; unquoted values are not matched.
                var m = Regex.Match(tag, @"\bclass\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
                if (!m.Success) return "";
                // The value is split on any whitespace, tokens failing ValidClass are dropped and
                // the rest are joined by single spaces; a missing attribute or any exception gives
                // "".
                return string.Join(" ", (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                    .Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries)
                    .Where(t => ValidClass.IsMatch(t)));
            }
            catch { return ""; }
        }

        // Ctrl+clic su una parola dentro a class="...": salta alla definizione
        private bool TryClassClick(MouseButtonEventArgs e)
        {
            // Returns false, leaving the click to other handling, unless Ctrl is held and the
            // editor is visible.
            if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == 0
                || !Editor.IsVisible) return false;
            var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor));
            if (pos == null) return false;
            DocumentLine line = Editor.Document.GetLineByNumber(pos.Value.Line);
            // Server code on the clicked line is blanked, so words inside it are never picked
            // while columns stay aligned.
            string text = BlankServerCode(Editor.Document.GetText(line.Offset, line.Length));
            // The 1-based column becomes an index, clamped so a click past the line end gives
            // text.Length.
            int idx = System.Math.Clamp(pos.Value.Column - 1, 0, text.Length);
            static bool W(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_';
            // The word grows left and right over letters, digits, - and _. Example: in class="btn
            // btn-main", a click inside "main" selects "btn-main".
            int a = idx; while (a > 0 && W(text[a - 1])) a--;
            int b = idx; while (b < text.Length && W(text[b])) b++;
            if (b <= a || !ValidClass.IsMatch(text.Substring(a, b - a))) return false;
            // The word must sit inside an open class value: the text before it must end with
            // class=, a quote and no closing quote.
            if (!Regex.IsMatch(text.Substring(0, a), @"\bclass\s*=\s*[""'][^""']*$", RegexOptions.IgnoreCase))
                return false;
            GoToClassDefinition(text.Substring(a, b - a));
            return true;
        }

        private static bool LooksLikeHtml(string path, string text)
        {
            // Known HTML extensions decide at once; otherwise HtmlSniff is tested on at most the
            // first 30000 characters.
            if (HtmlExts.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant())) return true;
            return HtmlSniff.IsMatch(text.Length > 30000 ? text.Substring(0, 30000) : text);
        }

        // ===================================================================
        // anteprima HTML interna: la pagina si mostra in una vista web
        // modificabile e le modifiche tornano nell'editor
        // ===================================================================
        private async void BtnHtml_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the HTML view through the button copies its edits back into the editor.
            if (htmlMode) CloseHtmlView(sync: true);
            else await EnterHtmlViewAsync();
        }

        private async System.Threading.Tasks.Task EnterHtmlViewAsync()
        {
            // Only editable documents that have a path can enter, and a second entry while already
            // active is ignored.
            if (!editorEditable || editorPath == null || htmlMode) return;
            string src = Editor.Text;
            try
            {
                string page = BuildHtmlPage(src);
                // The size check runs before any view state changes, so an oversized page leaves
                // everything as it was.
                if (page.Length > 1800000) { LocMessageBox.Show(OwnerWindow, "Il file e' troppo grande per la vista HTML.", "Nice Explorer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
                htmlDir = System.IO.Path.GetDirectoryName(editorPath) ?? "";
                // One WebView2 environment is created and reused, with its user data under
                // LocalApplicationData\NiceExplorer\webview2.
                if (animEnv == null) animEnv = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "NiceExplorer", "webview2"), null);
                // The WebView2 control is created once and stays in HtmlWebHost between uses.
                if (htmlView == null)
                {
                    htmlView = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
                    HtmlWebHost.Children.Add(htmlView);
                }
                BuildHtmlProps();
                HtmlHost.Visibility = Visibility.Visible;
                await htmlView.EnsureCoreWebView2Async(animEnv);
                var cw = htmlView.CoreWebView2!;
                // htmlWired makes settings and handlers attach only once, however often the view
                // is entered.
                if (!htmlWired)
                {
                    htmlWired = true;
                    cw.Settings.AreDevToolsEnabled = false;
                    cw.Settings.IsStatusBarEnabled = false;
                    cw.Settings.IsZoomControlEnabled = false;
                    cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    // HtmlInitScript is registered to run in every document the view creates.
                    await cw.AddScriptToExecuteOnDocumentCreatedAsync(HtmlInitScript);
                    cw.WebMessageReceived += (s, ev) =>
                    {
                        string? m = null;
                        try { m = ev.TryGetWebMessageAsString(); } catch { }
                        if (m == "dirty" && htmlMode) { htmlTouched = true; if (!dirty) SetDirty(true); }
                        else if (m != null && m.StartsWith("{") && htmlMode) HtmlCtx(m);
                    };
                    // Navigation is allowed only while htmlAllowNav is set; it is set just before
                    // this code's own navigations and cleared on completion, so links followed
                    // inside the page are cancelled.
                    cw.NavigationStarting += (s, ev) => { if (!htmlAllowNav) ev.Cancel = true; };
                    cw.NewWindowRequested += (s, ev) => ev.Handled = true;
                    cw.NavigationCompleted += (s, ev) => { htmlAllowNav = false; htmlLoaded?.TrySetResult(true); };
                }
                // nx.local maps to the page folder so relative resources resolve through the base
                // href that BuildHtmlPage inserts; the old mapping is cleared first, and a new one
                // is set only if the folder exists.
                cw.ClearVirtualHostNameToFolderMapping("nx.local");
                if (System.IO.Directory.Exists(htmlDir))
                    cw.SetVirtualHostNameToFolderMapping("nx.local", htmlDir,
                        Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                // A fresh completion source per load; the wait ends on NavigationCompleted or
                // after 10 seconds, and the view is shown either way.
                htmlLoaded = new System.Threading.Tasks.TaskCompletionSource<bool>();
                htmlAllowNav = true;
                cw.NavigateToString(page);
                await System.Threading.Tasks.Task.WhenAny(htmlLoaded.Task, System.Threading.Tasks.Task.Delay(10000));
                htmlMode = true;
                // Loading the page is not an edit, so htmlTouched starts false.
                htmlTouched = false;
                Editor.Visibility = Visibility.Collapsed;
                SearchBar.Visibility = Visibility.Collapsed; SearchInfo.Text = "";
                TagBar.Visibility = Visibility.Visible; HtmlCrumbs(null, null);
                BtnHtml.Content = "Codice";
                UpdateTextToolbar();
                htmlView.Focus();
                HtmlGotoFromEditor(src);
            }
            catch (System.Exception ex)
            {
                // Any failure hides the host, leaves htmlMode false and reports the message.
                HtmlHost.Visibility = Visibility.Collapsed;
                htmlMode = false;
                LocMessageBox.Show(OwnerWindow, "Vista HTML non disponibile: " + ex.Message, "Nice Explorer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void CloseHtmlView(bool sync, bool restoreSelection = true)
        {
            if (!htmlMode) return;
            // The selection is captured before syncing, because the sync may replace the editor
            // text; it is restored only when both sync and restoreSelection are set.
            var rest = restoreSelection ? HtmlSelectionBlocking() : null;
            if (sync) SyncHtmlToEditor();
            htmlMode = false;
            SearchBar.Visibility = Visibility.Collapsed; SearchInfo.Text = "";
            HtmlHost.Visibility = Visibility.Collapsed;
            Editor.Visibility = Visibility.Visible;
            BtnSearch.Visibility = Visibility.Visible;
            BtnHtml.Content = "HTML";
            // Navigating to about:blank unloads the page; htmlAllowNav lets that navigation
            // through, and errors are ignored.
            try { htmlAllowNav = true; htmlView?.CoreWebView2?.Navigate("about:blank"); } catch { }
            UpdateTextToolbar();
            Editor.Focus();
            if (sync && restoreSelection) SelectInEditor(rest);
        }

        // documento nuovo caricato nell'editor: la vista HTML parte spenta
        private void ResetHtmlView()
        {
            htmlLike = false;
            // When the view is neither active nor shown, only the button is hidden. Otherwise the
            // view is turned off without syncing, so its edits are not copied back.
            if (!htmlMode && HtmlHost.Visibility != Visibility.Visible)
            { BtnHtml.Visibility = Visibility.Collapsed; return; }
            htmlMode = false;
            htmlTouched = false;
            if (!Editor.IsVisible) TagBar.Visibility = Visibility.Collapsed;
            HtmlHost.Visibility = Visibility.Collapsed;
            BtnHtml.Content = "HTML";
            BtnHtml.Visibility = Visibility.Collapsed;
            try { htmlAllowNav = true; htmlView?.CoreWebView2?.Navigate("about:blank"); } catch { }
        }

        // riporta le modifiche fatte nella vista HTML nell'editor
        private void SyncHtmlToEditor()
        {
            // Runs only after the page was edited since the last sync. A failed serialization
            // returns before htmlTouched is cleared, so a later call tries again.
            if (!htmlMode || !htmlTouched) return;
            string? html = SerializeHtmlBlocking();
            if (html == null) return;
            htmlTouched = false;
            // The whole document is replaced only when the text actually differs.
            if (html != Editor.Text)
                Editor.Document.Replace(0, Editor.Document.TextLength, html);
        }

        // ================= preparazione della pagina nella vista =================
        private string HtmlTok(string code, bool plain, List<string> labels)
        {
            // The code is stored at index Count-1, and that index becomes the marker number;
            // inside a tag or raw-text element the marker is bare, elsewhere it is wrapped in an
            // HTML comment.
            htmlTokens.Add(code);
            // fuori dai tag il segnaposto va in un commento HTML
            string tok = (plain ? "" : "<!--") + TokOpen + (htmlTokens.Count - 1) + TokClose + (plain ? "" : "-->");
            string lb = code.Trim();
            // The label list stays parallel to htmlTokens: PHP for <?, ASP for <%, CF comment,
            // script, meta refresh, or the code itself with whitespace collapsed.
            lb = lb.StartsWith("<?") ? "PHP" : lb.StartsWith("<%") ? "ASP"
               : lb.StartsWith("<!---") ? "commento CF"
               : lb.StartsWith("<script", System.StringComparison.OrdinalIgnoreCase) ? "script"
               : lb.StartsWith("<meta", System.StringComparison.OrdinalIgnoreCase) ? "meta refresh"
               : Regex.Replace(lb, @"\s+", " ");
            // Long labels become 27 characters plus "...".
            if (lb.Length > 28) lb = lb.Substring(0, 27) + "...";
            labels.Add(lb);
            return tok;
        }
        private static int FindEnd(string s, string close, int from)
        {
            int i = s.IndexOf(close, from, System.StringComparison.Ordinal);
            // Returns the index just past close, or the string length when close never appears.
            return i < 0 ? s.Length : i + close.Length;
        }
        private static bool StartsCI(string s, int i, string v)
            => string.Compare(s, i, v, 0, v.Length, System.StringComparison.OrdinalIgnoreCase) == 0;
        // fine (esclusa) di un <tag ...>, salta i valori tra apici
        private static int TagEnd(string s, int i)
        {
            // Quote characters are tracked so a > inside an attribute value does not end the tag;
            // example: <a title="x>y"> ends after its last >. An unclosed tag runs to the end.
            char q = '\0';
            for (int j = i; j < s.Length; j++)
            {
                char c = s[j];
                if (q != 0) { if (c == q) q = '\0'; }
                else if (c == '"' || c == '\'') q = c;
                else if (c == '>') return j + 1;
            }
            return s.Length;
        }

        private string BuildHtmlPage(string s)
        {
            // Marker numbers restart at 0 for each page; RestoreHtml reads the same list.
            htmlTokens.Clear();
            var labels = new List<string>();
            var sb = new System.Text.StringBuilder(s.Length + 512);
            // A single left-to-right scan tracks whether it is inside a tag (inTag, with quote q)
            // and inside a style, textarea or title body (raw), which is copied verbatim.
            int i = 0, n = s.Length;
            bool inTag = false; char q = '\0';
            string? raw = null, rawClose = null;
            while (i < n)
            {
                char c = s[i];
                // codice server, script e meta refresh diventano segnaposti
                if (c == '<' && i + 1 < n)
                {
                    // end stays -1 unless the text at i is <?...?>, <%...%>, <!---...--->, a whole
                    // cfscript element, or a <cf or </cf tag whose name starts with a letter.
                    int end = -1;
                    char a = s[i + 1];
                    if (a == '?') end = FindEnd(s, "?>", i + 2);
                    else if (a == '%') end = FindEnd(s, "%>", i + 2);
                    else if (StartsCI(s, i, "<!---")) end = FindEnd(s, "--->", i + 5);
                    else if (StartsCI(s, i, "<cfscript"))
                    {
                        // il corpo può contenere tag/stringhe: tutto in un chip solo
                        string low = s.ToLowerInvariant();
                        // The search runs in a lowercased copy so the closing tag matches in any
                        // case.
                        end = FindEnd(low, "</cfscript>", i);
                    }
                    else if ((StartsCI(s, i, "<cf") || StartsCI(s, i, "</cf")) && i + (a == '/' ? 4 : 3) < n
                        && char.IsLetter(s[i + (a == '/' ? 4 : 3)])) end = TagEnd(s, i);
                    // Script elements are replaced only outside tags and raw text, and only when
                    // the name is followed by whitespace, > or /. The whole element through the
                    // closing tag's > becomes one placeholder; an unclosed one runs to the end.
                    if (!inTag && raw == null && StartsCI(s, i, "<script") && i + 7 < n
                        && (char.IsWhiteSpace(s[i + 7]) || s[i + 7] == '>' || s[i + 7] == '/'))
                    { int se = s.IndexOf("</script", i, System.StringComparison.OrdinalIgnoreCase); end = se < 0 ? n : TagEnd(s, se); }
                    // A meta tag is replaced only when it has http-equiv refresh, so the page
                    // cannot redirect the view; other metas stay.
                    if (!inTag && raw == null && StartsCI(s, i, "<meta"))
                    {
                        int me = TagEnd(s, i);
                        if (Regex.IsMatch(s.AsSpan(i, me - i), @"http-equiv\s*=\s*[""']?\s*refresh",
                            RegexOptions.IgnoreCase)) end = me;
                    }
                    // Inside a tag or raw text the marker is bare, since a comment there would
                    // break the markup; the scan then resumes after the replaced code.
                    if (end > i) { sb.Append(HtmlTok(s.Substring(i, end - i), inTag || raw != null, labels)); i = end; continue; }
                }
                // Raw text is copied until "</name", which starts a tag so its closing > is
                // tracked.
                if (raw != null)
                { if (c == '<' && StartsCI(s, i, "</" + raw)) { raw = null; inTag = true; q = '\0'; } sb.Append(c); i++; continue; }
                // Tag characters are copied while quotes are tracked; at > the tag ends, and raw
                // mode starts when the opening tag was style, textarea or title.
                if (inTag)
                {
                    if (q != 0) { if (c == q) q = '\0'; }
                    else if (c == '"' || c == '\'') q = c;
                    else if (c == '>') { inTag = false; raw = rawClose; rawClose = null; }
                    sb.Append(c); i++; continue;
                }
                if (c == '<' && StartsCI(s, i, "<!--"))
                { int cend = FindEnd(s, "-->", i + 4); sb.Append(s, i, cend - i); i = cend; continue; } // commenti intatti
                // A tag starts at < followed by a letter, / or !. Closing tags begin with /, so
                // they never set rawClose.
                if (c == '<' && i + 1 < n && (char.IsLetter(s[i + 1]) || s[i + 1] == '/' || s[i + 1] == '!'))
                {
                    inTag = true; q = '\0'; rawClose = null;
                    foreach (var name in new[] { "style", "textarea", "title" })
                        if (StartsCI(s, i + 1, name) && i + 1 + name.Length < n
                            && (char.IsWhiteSpace(s[i + 1 + name.Length]) || s[i + 1 + name.Length] == '>'
                                || s[i + 1 + name.Length] == '/')) rawClose = name;
                }
                sb.Append(c); i++;
            }
            // attributi evento inline: rinominati perché non scattino nella vista
            string body = sb.ToString();
            // Attributes such as onclick= after whitespace become data-nx-onclick=, so inline
            // handlers do not run in the view; RestoreHtml undoes this.
            body = Regex.Replace(body, @"(?<=\s)on([a-z]{3,})(?=\s*=)", "data-nx-on-$1", RegexOptions.IgnoreCase);
            var dm = Regex.Match(body, @"^\s*<!DOCTYPE[^>]*>", RegexOptions.IgnoreCase);
            // A leading doctype is kept so RestoreHtml can prepend it again for full documents.
            htmlDoctype = dm.Success ? dm.Value.Trim() : "";
            bool full = Regex.IsMatch(body, @"<html[\s>]|<body[\s>]", RegexOptions.IgnoreCase);
            // Text without <html or <body is a fragment: it is wrapped in a full document, and
            // serialization later returns only the body's innerHTML.
            htmlFragment = !full;
            // Temporary elements carry data-nx-tmp and are removed by the serializer: a charset, a
            // base pointing at nx.local, and the labels as HTML-encoded JSON.
            string meta = "<meta charset=\"utf-8\" data-nx-tmp=\"1\"><base href=\"https://nx.local/\" data-nx-tmp=\"1\">"
                        + "<meta name=\"nx-labels\" data-nx-tmp=\"1\" content=\""
                        + System.Net.WebUtility.HtmlEncode(System.Text.Json.JsonSerializer.Serialize(labels)) + "\">";
            if (htmlFragment) return "<!DOCTYPE html><html><head>" + meta + "</head><body>" + body + "</body></html>";
            // Full documents get the meta right after <head>, else in a new head after <html>,
            // else after the doctype or at the very start.
            int afterDt = dm.Success ? dm.Index + dm.Length : 0;
            var hd = Regex.Match(body, @"<head(\s[^>]*)?>", RegexOptions.IgnoreCase);
            if (hd.Success) return body.Insert(hd.Index + hd.Length, meta);
            var ht = Regex.Match(body, @"<html(\s[^>]*)?>", RegexOptions.IgnoreCase);
            if (ht.Success) return body.Insert(ht.Index + ht.Length, "<head>" + meta + "</head>");
            return body.Insert(afterDt, "<head>" + meta + "</head>");
        }

        // rimette al posto dei segnaposti ⟦nx…⟧ il codice originale
        private string RestoreHtml(string html, string original)
        {
            string code = Regex.Replace(html, @"<!--⟦nx(\d+)⟧-->|⟦nx(\d+)⟧", m =>
            {
                // Markers with or without the comment wrapper are replaced by their stored code;
                // an index beyond the list becomes "".
                int i = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                return i < htmlTokens.Count ? htmlTokens[i] : "";
            });
            code = code.Replace("data-nx-on-", "on");
            // The doctype goes back on its own line, but only for full documents.
            if (!htmlFragment && htmlDoctype.Length > 0) code = htmlDoctype + "\n" + code;
            // If the original used CRLF, line ends become LF first and then CRLF, so existing \r\n
            // does not turn into \r\r\n.
            if (original.Contains("\r\n"))
                code = code.Replace("\r\n", "\n").Replace("\n", "\r\n");
            return code;
        }

        // serializza il documento della vista: chiamata bloccante (coda da
        // svuotare a messaggi mentre si aspetta)
        private string? SerializeHtmlBlocking()
        {
            if (htmlView?.CoreWebView2 == null) return null;
            // The script clones the page, removes the data-nx-tmp elements, strips classes
            // starting nxh or nxsel, and turns .nxchip elements back into ⟦nxN⟧ text. It returns
            // the body's innerHTML for fragments and the whole outerHTML otherwise.
            string ser =
                "(function(){var c=document.documentElement.cloneNode(true);"
                + "c.querySelectorAll('[data-nx-tmp]').forEach(function(e){e.remove();});"
                + "c.querySelectorAll('[class]').forEach(function(e){var k=e.getAttribute('class').split(/\\s+/)"
                + ".filter(function(x){return x&&!/^nx(h|sel)/.test(x);});"
                + "if(k.length)e.setAttribute('class',k.join(' '));else if(/nx(h|sel)/.test(e.getAttribute('class')))e.removeAttribute('class');});"
                + "c.querySelectorAll('.nxchip').forEach(function(s){s.replaceWith(document.createTextNode('\\u27E6nx'+s.getAttribute('data-nx')+'\\u27E7'));});"
                + (htmlFragment ? "return c.querySelector('body').innerHTML;" : "return c.outerHTML;") + "})()";
            // If the script has not finished, a nested DispatcherFrame keeps processing messages
            // until the continuation on the UI context stops it, so the call blocks without
            // freezing the UI thread.
            var task = htmlView.ExecuteScriptAsync(ser);
            if (!task.IsCompleted)
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                task.ContinueWith(_ => frame.Continue = false,
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            try
            {
                // The script result arrives JSON-encoded; decoding or restore errors give null.
                string? html = System.Text.Json.JsonSerializer.Deserialize<string>(task.Result);
                return html == null ? null : RestoreHtml(html, Editor.Text);
            }
            catch { return null; }
        }

        /// <summary>
        /// Focuses the view first and does not wait for the script to finish.
        /// </summary>
        private void HtmlRun(string js) { if (htmlView?.CoreWebView2 != null) { htmlView.Focus(); htmlView.ExecuteScriptAsync(js); } }
        /// <summary>
        /// JSON-encodes a string into a quoted JavaScript literal for embedding in scripts.
        /// </summary>
        private static string Js(string s) => System.Text.Json.JsonSerializer.Serialize(s);
    }
}
