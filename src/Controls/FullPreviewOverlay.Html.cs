using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Editor «La miglior pagina HTML»: l'anteprima WebView2 di una pagina .html diventa
/// modificabile. I comandi (grassetto, titoli, elenchi, allineamento, inserisci
/// immagine/link, undo/redo) vengono eseguiti nella pagina tramite script JS.
/// Dal riquadro delle Proprietà (a destra della scheda) si regolano margini, padding,
/// colori, carattere, arrotondamenti e allineamenti del contenitore, del testo e delle immagini.
/// </summary>
public partial class FullPreviewOverlay
{
    // ---- comandi di «La miglior pagina HTML» (strumenti della finestra principale) -------

    /// <summary>Grassetto/corsivo/sottolineato, titoli, elenchi, allineamento e undo/redo (execCommand si applica alla selezione).</summary>
    private void HtmlCmd_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string cmd) return;
        switch (cmd)
        {
            case "bold": HtmlRun("document.execCommand('bold')"); break;
            case "italic": HtmlRun("document.execCommand('italic')"); break;
            case "underline": HtmlRun("document.execCommand('underline')"); break;
            case "h1": case "h2": case "h3": case "p":
                // cmd is placed in the script unescaped. Only the four fixed tags reach this case.
                HtmlRun($"document.execCommand('formatBlock',false,'{cmd}')"); break;
            case "ul": HtmlRun("document.execCommand('insertUnorderedList')"); break;
            case "ol": HtmlRun("document.execCommand('insertOrderedList')"); break;
            case "left": HtmlRun("document.execCommand('justifyLeft')"); break;
            case "center": HtmlRun("document.execCommand('justifyCenter')"); break;
            case "right": HtmlRun("document.execCommand('justifyRight')"); break;
            case "undo": HtmlRun("document.execCommand('undo')"); break;
            case "redo": HtmlRun("document.execCommand('redo')"); break;
            case "link":
                string href = DlgUi.Prompt(OwnerWindow, "Link",
                    "Indirizzo del link (URL):", "https://", false);
                // A blank or cancelled prompt inserts nothing.
                if (string.IsNullOrWhiteSpace(href)) return;
                // senza selezione inserisce il link come testo; con selezione lo avvolge
                HtmlRun("(function(u){var s=getSelection();" +
                        "if(s.isCollapsed)document.execCommand('insertHTML',false,'<a href=\"'+u.replace(/\"/g,'&quot;')+'\">'+u.replace(/</g,'&lt;')+'</a>');" +
                        "else document.execCommand('createLink',false,u);})(" + Js(href.Trim()) + ")");
                break;
        }
    }

    /// <summary>Inserisce un'immagine: da file del computer (copiata accanto alla pagina) oppure da un indirizzo web.</summary>
    private void HtmlImage_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built on every click and opened under the button that raised it.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var fromFile = new MenuItem { Header = "Da file del computer..." };
        fromFile.Click += (s, ev) => HtmlImageFromFile();
        var fromUrl = new MenuItem { Header = "Da indirizzo web (URL)..." };
        fromUrl.Click += (s, ev) => HtmlImageFromUrl();
        menu.Items.Add(fromFile);
        menu.Items.Add(fromUrl);
        menu.IsOpen = true;
    }

    /// <summary>Inserisce il tag &lt;img&gt; nella posizione del cursore.</summary>
    private void HtmlInsertImage(string src)
    {
        // The src is HTML-encoded because it sits inside a double-quoted attribute. The whole tag
        // is then encoded again by Js as a script string.
        string tag = $"<img src=\"{WebUtility.HtmlEncode(src)}\" alt=\"\" " +
                     "style=\"max-width:100%;height:auto\">";
        // Marks the page as modified only if the page defines nxDirty.
        HtmlRun("document.execCommand('insertHTML',false," + Js(tag) + ");window.nxDirty&&nxDirty();");
    }
    private void HtmlImageFromUrl()
    {
        string url = DlgUi.Prompt(OwnerWindow, "Immagine da web",
            "Indirizzo dell'immagine (URL):", "https://", false);
        if (string.IsNullOrWhiteSpace(url)) return;
        HtmlInsertImage(url.Trim());
    }
    private void HtmlImageFromFile() { var src = HtmlPickImageSrc(); if (src != null) HtmlInsertImage(src); }
    /// <summary>Sceglie un'immagine dal disco e restituisce l'indirizzo (URL) per usarla nella pagina: se è già nella cartella della pagina resta com'è, altrimenti viene copiata lì (così il riferimento non si spezza). Null se annullato o se la copia fallisce.</summary>
    private string HtmlPickImageSrc()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Scegli un'immagine",
            Filter = "Immagini|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.svg;*.bmp;*.avif|Tutti i file|*.*",
        };
        if (dlg.ShowDialog(OwnerWindow) != true) return null;
        try
        {
            string src = dlg.FileName, name;
            // Trimming first gives exactly one trailing separator, whether or not htmlDir already
            // ends with one.
            string dirPrefix = htmlDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // If htmlDir is empty, the prefix is a lone separator of length 1. The length check
            // then keeps every path from counting as "inside the page folder".
            if (dirPrefix.Length > 1 && src.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Files already under the page folder keep their relative path, subfolders
                // included, and are not copied.
                name = src.Substring(dirPrefix.Length);
            }
            else
            {
                string baseName = Path.GetFileName(src), dest = Path.Combine(htmlDir, baseName);
                int n = 2;
                // Picks a free name when a different file already has it. For example photo.png
                // becomes photo-2.png, then photo-3.png. A byte-identical file with the same name
                // stops the loop and is reused.
                while (File.Exists(dest) && !FilesSame(src, dest))
                {
                    dest = Path.Combine(htmlDir, Path.GetFileNameWithoutExtension(baseName) + "-" + n + Path.GetExtension(baseName));
                    n++;
                }
                // At loop exit dest is either absent or identical to src, so a copy is made only
                // in the first case and never overwrites.
                if (!File.Exists(dest)) File.Copy(src, dest);
                name = Path.GetFileName(dest);
                // Raised for the copied file and also for a reused identical one.
                FileSaved?.Invoke(dest);
            }
            // Each path segment is percent-escaped and joined with '/'. For example img\my pic.png
            // becomes img/my%20pic.png.
            return string.Join("/", name.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
        }
        catch (Exception ex) { LocMessageBox.Show(OwnerWindow, "Impossibile inserire l'immagine: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning); return null; }
    }
    /// <summary>
    /// Lengths are compared first so that differing files are not read whole. Any I/O error counts
    /// as "different", which pushes the loop on to the next name.
    /// </summary>
    private static bool FilesSame(string a, string b)
    { try { return new FileInfo(a).Length == new FileInfo(b).Length && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b)); } catch { return false; } }

    // ---- layout: centra vertical e orizzontale -------------------------------------------

    /// <summary>Menu che inserisce una struttura-pagina già centrata (verticale e orizzontale): il blocco nel
    /// mezzo, una o più colonne affiancate centrate, riquadri in griglia, riquadro centrato, o pagina intera
    /// con intestazione/contenuto/piè di pagina. Le parti possono poi essere scritte e selezionate.</summary>
    private void HtmlLayout_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Each layout has a {SEL} slot, and the sample is passed along with the HTML to
        // HtmlInsertLayout.
        void Add(string header, string html, string sample) { var mi = new MenuItem { Header = header }; mi.Click += (s, ev) => HtmlInsertLayout(html, sample); menu.Items.Add(mi); }

        // colonna base: accoda flex e min-width: il gap è fra le colonne (non ai bordi) e non restringe mai
        string colBase = "<div style=\"flex:1;min-width:240px\">";
        Add("Blocco centrato (orizzontale e verticale)",
            "<div style=\"display:flex;justify-content:center;align-items:center;min-height:100vh;box-sizing:border-box;padding:24px\"><div style=\"max-width:720px;text-align:center\">{SEL}</div></div>",
            "<h1>Titolo</h1><p>Testo del paragrafo.</p>");
        Add("Blocco centrato in orizzontale (largo al massimo)",
            "<div style=\"max-width:960px;margin:0 auto;padding:0 16px\">{SEL}</div>",
            "<p>Contenuto</p>");
        menu.Items.Add(new Separator());
        Add("Due colonne", "<div style=\"display:flex;gap:24px;flex-wrap:wrap\">" + colBase + "{SEL}</div>" + colBase + "<p>Seconda colonna</p></div></div>", "<p>Prima colonna</p>");
        Add("Tre colonne", "<div style=\"display:flex;gap:24px;flex-wrap:wrap\">" + colBase + "{SEL}</div>" + colBase + "<p>Seconda colonna</p></div>" + colBase + "<p>Terza colonna</p></div></div>", "<p>Prima colonna</p>");
        Add("Griglia di riquadri",
            "<div style=\"display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:20px\"><div style=\"padding:20px;border-radius:12px;background:#fff;box-shadow:0 2px 12px rgba(0,0,0,.12);box-sizing:border-box\">{SEL}</div><div style=\"padding:20px;border-radius:12px;background:#fff;box-shadow:0 2px 12px rgba(0,0,0,.12);box-sizing:border-box\"><h3>Titolo</h3><p>Testo.</p></div><div style=\"padding:20px;border-radius:12px;background:#fff;box-shadow:0 2px 12px rgba(0,0,0,.12);box-sizing:border-box\"><h3>Titolo</h3><p>Testo.</p></div></div>",
            "<h3>Titolo</h3><p>Testo.</p>");
        Add("Riquadro (card)", "<div style=\"padding:20px;border-radius:12px;background:#fff;box-shadow:0 2px 12px rgba(0,0,0,.12);box-sizing:border-box\">{SEL}</div>", "<h3>Titolo</h3><p>Testo.</p>");
        Add("Struttura: intestazione, contenuto, piè di pagina",
            "<header style=\"padding:24px;text-align:center;background:#f3f4f7\"><h1>Titolo del sito</h1></header><main style=\"max-width:960px;margin:0 auto;padding:24px 16px\">{SEL}</main><footer style=\"padding:16px;text-align:center;color:#667;background:#f3f4f7\"><p>Piè di pagina</p></footer>",
            "<h2>Titolo</h2><p>Testo del paragrafo.</p>");

        // Centra il contenuto che c'è già, senza buttare via nulla: blocco in alto, contenuto nel mezzo, pie' in basso.
        menu.Items.Add(new Separator());
        var mCur = new MenuItem { Header = "Centra il blocco in cui si trova il cursore (orizz. e vert.)" };
        // Works on the block at the cursor, so the existing content is kept.
        mCur.Click += (s, ev) => HtmlRun("nxApply('box','center-content','')");
        var mBlockCur = new MenuItem { Header = "Togli il blocco in cui si trova il cursore (il contenuto resta)" };
        mBlockCur.Click += (s, ev) => HtmlRun("nxApply('box','center-block','')");
        menu.Items.Add(mCur);
        menu.Items.Add(mBlockCur);
        menu.IsOpen = true;
    }

    // ---- pannello delle proprietà del riquadro HTML (a destra della scheda) ---------------

    /// <summary>Titolo di una sezione del pannello delle proprietà.</summary>
    private TextBlock PanelTitle(string t) => new TextBlock
    {
        Text = t, FontWeight = FontWeights.SemiBold, Foreground = DlgUi.Text, FontSize = 12,
        Margin = new Thickness(0, HandleSize, 0, 6),
    };

    private void BuildHtmlProps()
    {
        // Building happens once; any later call returns early.
        if (hSecImg != null) return;        // già costruito
        hHint = new TextBlock
        {
            Text = "Clicca su un'immagine o dentro un testo: qui compaiono le opzioni dell'elemento e del suo contenitore. Premi Invio per applicare.",
            TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, FontSize = 11,
        };
        HtmlProps.Children.Add(hHint);

        // Elemento selezionato: classi e stile in linea
        hSecCur = new StackPanel { Visibility = Visibility.Collapsed };
        hTitleCur = PanelTitle("Elemento");
        hSecCur.Children.Add(hTitleCur);
        // Every field is tied to a target ("cur", "lnk", "img", "blk", "box") and a property name.
        // HtmlApplyField sends that pair to the page.
        AddHtmlField(hSecCur, "Classi (separate da spazio)", "cur", "class", null, false);
        hClassChips = new WrapPanel { Margin = new Thickness(0, -2, 0, 6), Visibility = Visibility.Collapsed };
        hSecCur.Children.Add(hClassChips);
        AddHtmlField(hSecCur, "Stile in linea (attributo style)", "cur", "style", null, false);
        HtmlProps.Children.Add(hSecCur);

        // Link: indirizzo, tipo di apertura, titolo al passaggio
        hSecLnk = new StackPanel { Visibility = Visibility.Collapsed };
        hTitleLnk = PanelTitle("Link");
        hSecLnk.Children.Add(hTitleLnk);
        AddHtmlField(hSecLnk, "Indirizzo del link (href)", "lnk", "href", null, false);
        AddHtmlField(hSecLnk, "Si apre in (vuoto = stessa finestra, _blank = nuova)",
            "lnk", "target", new[] { "", "_blank", "_self" }, false);
        AddHtmlField(hSecLnk, "Titolo (si vede passando sopra)", "lnk", "title", null, false);
        HtmlProps.Children.Add(hSecLnk);

        // Immagine
        hSecImg = new StackPanel { Visibility = Visibility.Collapsed };
        hTitleImg = PanelTitle("Immagine");
        hSecImg.Children.Add(hTitleImg);
        AddHtmlField(hSecImg, "Indirizzo (link) dell'immagine", "img", "src", null, fileButton: true);
        AddHtmlField(hSecImg, "Testo alternativo", "img", "alt", null, false);
        AddHtmlField(hSecImg, "Link quando si clicca l'immagine", "img", "href", null, false);
        AddHtmlField(hSecImg, "Larghezza (es. 300, 50%, auto)", "img", "width", null, false);
        AddHtmlField(hSecImg, "Altezza (es. 200, auto)", "img", "height", null, false);
        // Labels must match the switch in HtmlApplyField exactly.
        AddHtmlField(hSecImg, "Allineamento", "img", "imgalign", new[] { "Nessuno", "Sinistra", "Centro", "Destra" }, false);
        AddHtmlField(hSecImg, "Arrotondamento angoli", "img", "border-radius", null, false);
        HtmlProps.Children.Add(hSecImg);

        // Testo: carattere, colore, allineamento, margini, padding
        hSecText = new StackPanel { Visibility = Visibility.Collapsed };
        hTitleText = PanelTitle("Testo");
        hSecText.Children.Add(hTitleText);
        AddHtmlField(hSecText, "Carattere (con testo selezionato: solo la selezione)", "blk", "font-family",
            HtmlFonts.Select(f => f.Label).ToArray(), false);
        AddHtmlField(hSecText, "Dimensione carattere (px)", "blk", "font-size",
            new[] { "12", "14", "16", "18", "20", "24", "28", "32", "40", "48" }, false);
        AddHtmlField(hSecText, "Colore testo (es. #333333)", "blk", "color", null, false);
        AddHtmlField(hSecText, "Interlinea (es. 1.5)", "blk", "line-height", new[] { "1", "1.2", "1.5", "1.8", "2" }, false);
        AddHtmlField(hSecText, "Margini del paragrafo", "blk", "margin", null, false);
        AddHtmlField(hSecText, "Padding del paragrafo", "blk", "padding", null, false);
        HtmlProps.Children.Add(hSecText);

        // Contenitore
        hSecBox = new StackPanel { Visibility = Visibility.Collapsed };
        hTitleBox = PanelTitle("Contenitore");
        hSecBox.Children.Add(hTitleBox);
        AddHtmlField(hSecBox, "Padding (spazio interno, es. 20 o 10 20)", "box", "padding", null, false);
        AddHtmlField(hSecBox, "Margini (spazio esterno)", "box", "margin", null, false);
        AddHtmlField(hSecBox, "Larghezza massima (es. 960)", "box", "max-width", null, false);
        AddHtmlField(hSecBox, "Colore di sfondo (es. #f3f4f7)", "box", "background-color", null, false);
        AddHtmlField(hSecBox, "Arrotondamento angoli", "box", "border-radius", null, false);
        // Comandi: centra il contenuto del contenitore o il blocco nella pagina.
        var mdCenter = new Button { Content = "Centra il contenuto (orizz. e vert.)", Height = 28, Margin = new Thickness(0, 0, 0, 4), Focusable = false, Style = (Style)FindResource("FlatToolButton") };
        // Same command as the layout menu's "center-content" entry.
        mdCenter.Click += (s, e) => HtmlRun("nxApply('box','center-content','')");
        var mdBlock = new Button { Content = "Centra il blocco nella pagina", Height = 28, Focusable = false, Style = (Style)FindResource("FlatToolButton") };
        mdBlock.Click += (s, e) => HtmlRun("nxApply('box','center-block','')");
        hSecBox.Children.Add(mdCenter);
        hSecBox.Children.Add(mdBlock);
        HtmlProps.Children.Add(hSecBox);
    }

    /// <summary>Una riga del pannello: casella (o menù) + bottone facoltativo; memorizza il
    /// collegamento bersaglio→proprietà per mandare il valore alla pagina.</summary>
    private void AddHtmlField(StackPanel sec, string label, string target, string prop,
                              string[] options = null, bool fileButton = false)
    {
        sec.Children.Add(new TextBlock
        {
            Text = label, Foreground = DlgUi.Dim, FontSize = 11,
            Margin = new Thickness(0, 0, 0, 2), TextWrapping = TextWrapping.Wrap,
        });
        // Kept in hFields so the panel can be filled from the selected element and read back
        // later.
        var f = new HField { Target = target, Prop = prop };
        FrameworkElement edit;
        if (options != null)
        {
            // scrivibile salvo per l'allineamento immagine (lì i valori sono un elenco chiuso)
            var cb = new ComboBox { Height = 24, IsEditable = prop != "imgalign" };
            foreach (var o in options) cb.Items.Add(o);
            // Fires only for a real pick. SelectedIndex is -1 while the user types free text, and
            // nothing is sent during filling.
            cb.SelectionChanged += (s, e) => { if (!hFilling && cb.SelectedIndex >= 0) HtmlApplyField(f, viaEnter: true); };
            // Registered with handledEventsToo, because an editable ComboBox handles Enter itself
            // and the handler would otherwise not run.
            cb.AddHandler(KeyDownEvent, new KeyEventHandler((s, e) =>
            { if (e.Key == Key.Enter && !hFilling) { HtmlApplyField(f, viaEnter: true); e.Handled = true; } }), true);
            f.Combo = cb;
            edit = cb;
        }
        else
        {
            var tb = new TextBox
            {
                MinHeight = 24,
                TextWrapping = prop == "class" || prop == "style" ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Padding = new Thickness(4, 2, 4, 2), Background = DlgUi.Bg3, Foreground = DlgUi.Text,
                CaretBrush = DlgUi.Text, BorderBrush = DlgUi.Line, VerticalContentAlignment = VerticalAlignment.Center,
            };
            // hFilling is set while the panel is filled from the page. Without this guard, filling
            // would mark every field as edited and send it back on focus loss.
            tb.TextChanged += (s, e) => { if (!hFilling) f.Changed = true; };
            tb.KeyDown += (s, e) => { if (e.Key == Key.Enter) { HtmlApplyField(f, viaEnter: true); e.Handled = true; } };
            // Focus loss applies only edited boxes, so tabbing through the panel leaves untouched
            // properties alone.
            tb.LostFocus += (s, e) => { if (f.Changed) HtmlApplyField(f, viaEnter: false); };
            f.Box = tb;
            edit = tb;
        }
        hFields.Add(f);

        if (fileButton)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var file = new Button
            {
                Content = "File...", Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(4, 0, 0, 0),
                Focusable = false, Style = (Style)FindResource("FlatToolButton"), ToolTip = "Scegli un'immagine dal computer",
            };
            file.Click += (s, e) =>
            {
                var src = HtmlPickImageSrc();
                // The chosen path is written into the box and applied at once, the same way Enter
                // applies it.
                if (src != null) { f.Box.Text = src; HtmlApplyField(f, viaEnter: true); }
            };
            Grid.SetColumn(file, 1);
            // The box fills the first column and the fixed-width file button sits in the Auto
            // column.
            grid.Children.Add(edit); grid.Children.Add(file);
            sec.Children.Add(grid);
        }
        else
        {
            edit.Margin = new Thickness(0, 0, 0, 8);
            sec.Children.Add(edit);
        }
    }

    /// <summary>Manda alla pagina il valore della casella (o del menù): nxText per carattere,
    /// dimensione e colore del testo, nxApply per tutto il resto.</summary>
    private void HtmlApplyField(HField f, bool viaEnter)
    {
        // Without a live CoreWebView2 the value is dropped, and Changed stays set.
        if (htmlView?.CoreWebView2 == null) return;
        string val;
        if (f.Combo != null)
            val = (f.Combo.SelectedItem as string) ?? f.Combo.Text ?? "";
        else
            val = f.Box?.Text ?? "";
        // Cleared before sending, so the LostFocus that follows an Enter doesn't send the same
        // value again.
        f.Changed = false;
        // allineamento immagine: menù in italiano, proprietà vera fuori
        if (f.Prop == "imgalign")
            val = val switch { "Sinistra" => "left", "Centro" => "center", "Destra" => "right", _ => "" };
        // carattere: anteprima negli scritti (famiglia reale) e in proprietà, non il nome del menù
        else if (f.Prop == "font-family")
        {
            // The menu lists the names; the name picked is sent as its CSS stack. A name not in
            // the list gives the default tuple with a null Css, and the typed text is then sent
            // unchanged as the font family.
            var fo = HtmlFonts.FirstOrDefault(x => x.Label == val);
            if (fo.Css != null) val = fo.Css;
        }
        // Only font family, size and colour on the "blk" target go to nxText, which also gets the
        // Enter flag. Every other field, including margin and padding on "blk", goes to nxApply.
        string js = f.Target == "blk" && (f.Prop == "font-family" || f.Prop == "font-size" || f.Prop == "color")
            ? $"nxText({Js(f.Prop)},{Js(val)},{(viaEnter ? "true" : "false")})"
            : $"nxApply({Js(f.Target)},{Js(f.Prop)},{Js(val)})";
        // Enter and menu picks go through HtmlRun, while a plain loss of focus sends the script
        // straight to ExecuteScriptAsync without awaiting it, so focus-out edits don't wait for
        // the page.
        if (viaEnter) HtmlRun(js);
        else htmlView.ExecuteScriptAsync(js);
    }
}
