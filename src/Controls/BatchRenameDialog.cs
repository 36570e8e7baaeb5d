/*
 * A WPF dialog that previews and then carries out the renaming of a caller-supplied list of items
 * inside one folder. The constructor builds the whole interface in code and wires every option
 * control to Recompute. Recompute walks the items in the chosen order, asks NewNameFor for each
 * new name, and gives each Row a status, keeping the result in rows. Apply acts only on the rows
 * still marked Ok: it moves each to a random temporary name, then to its final name, calls onDone
 * and closes. Preset lets a caller fill in the mode and fields from a string dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Rinomina in blocco i file della cartella corrente. Quattro modi di
/// lavorare - descritti anche sul posto, nella finestra: maschera con
/// * e ?, testo piu' numero progressivo, cerca e sostituisci, e
/// maiuscole/minuscole. C'e' sempre un'anteprima: si vede il nuovo
/// nome prima di toccare i file.
/// </summary>
internal sealed class BatchRenameDialog : Window
{
    /// <summary>Confronto fra stringhe che tratta i numeri come numeri
    /// (1 viene prima di 10), come fa Esplora file.</summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    /// <summary>
    /// Items as given by the caller; Ordered returns a sorted sequence over them and does not
    /// reorder this list.
    /// </summary>
    private readonly List<RenameItem> items;
    private readonly string folder;
    /// <summary>
    /// Invoked once at the end of Apply, even when some moves failed, just before the dialog
    /// closes.
    /// </summary>
    private readonly Action onDone;
    /// <summary>
    /// Result of the last Recompute. Apply reads it instead of recomputing, so it acts on exactly
    /// what the preview shows.
    /// </summary>
    private List<Row> rows = new();

    private readonly ComboBox modeBox;
    private readonly ComboBox orderBox;
    private readonly CheckBox includeExt;
    private readonly ListView preview;
    private readonly TextBlock help;
    private readonly TextBlock summary;
    private readonly Button apply;

    // I quattro gruppi di opzioni: solo quello del modo scelto compare,
    // e la descrizione qui sopra dice cosa fa il modo attivo.
    private readonly StackPanel pMask;
    private readonly StackPanel pNum;
    private readonly StackPanel pReplace;
    private readonly StackPanel pCase;

    private readonly TextBox maskFrom, maskTo;
    private readonly TextBox numText, numStart, numStep, numDigits, numSep;
    private readonly ComboBox numWhere, numPos;
    private readonly CheckBox numUse;
    private readonly TextBox repFind, repWith;
    private readonly CheckBox repIgnoreCase, repRegex;
    private readonly ComboBox caseBox;
    private readonly CheckBox caseSpaces, caseTrim;

    public BatchRenameDialog(List<RenameItem> items, string folder,
                             Window? owner, Action onDone)
    {
        this.items = items;
        this.folder = folder;
        this.onDone = onDone;

        Title = "Rinomina in blocco";
        Width = 860; Height = 720;
        MinWidth = 700; MinHeight = 560;
        ShowInTaskbar = false;
        if (owner != null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Background = DlgUi.Bg1;
        Foreground = DlgUi.Text;

        var root = new Grid { Margin = new Thickness(16) };
        // Six rows: summary, mode bar, options, help, preview, buttons. Only row 4, the preview
        // list, is star-sized, so it takes all the leftover height.
        for (int i = 0; i < 6; i++)
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 4
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto
            });

        summary = new TextBlock
        {
            Foreground = DlgUi.Dim,
            Margin = new Thickness(0, 0, 0, 10),
            Text = $"Cartella: {folder}   -   {items.Count} elementi"
        };
        // No Grid.SetRow here, so the summary sits in row 0 by default.
        root.Children.Add(summary);

        // Scelta del modo di rinomina.
        var top = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        top.Children.Add(Lbl("Come rinominare:"));
        modeBox = new ComboBox { Width = 190, Margin = new Thickness(4, 0, 12, 0) };
        foreach (var m in new[] { "Maschera con * e ?",
                                  "Testo + numero progressivo",
                                  "Cerca e sostituisci",
                                  "Maiuscole / minuscole" })
            modeBox.Items.Add(m);
        // The handlers are attached only at the end of the constructor, so these initial
        // selections fire no Recompute; the explicit calls at the end do that work.
        modeBox.SelectedIndex = 0;
        top.Children.Add(modeBox);
        top.Children.Add(Lbl("Ordine dei file:"));
        orderBox = new ComboBox { Width = 150, Margin = new Thickness(4, 0, 12, 0) };
        foreach (var o in new[] { "Come nell'elenco", "Nome (1, 2, 10)",
                                  "Data di modifica", "Dimensione" })
            orderBox.Items.Add(o);
        orderBox.SelectedIndex = 0;
        top.Children.Add(orderBox);
        includeExt = new CheckBox
        {
            Content = "Cambia anche l'estensione",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = DlgUi.Text,
            ToolTip = "Se non e' spuntato, l'estensione (.jpg, .pdf...) resta com'e'"
        };
        top.Children.Add(includeExt);
        Grid.SetRow(top, 1);
        root.Children.Add(top);

        // Le quattro maniere di costruire il nuovo nome.
        pMask = new StackPanel();
        pNum = new StackPanel();
        pReplace = new StackPanel();
        pCase = new StackPanel();

        maskFrom = Box("*");
        maskTo = Box("*");
        pMask.Children.Add(Pair("Nomi da cambiare (maschera):", maskFrom));
        pMask.Children.Add(Pair("Nuovo nome:", maskTo));

        numText = Box("vacanza");
        numSep = Box("_", 50);
        numStart = Box("1", 60);
        numStep = Box("1", 60);
        numDigits = Box("3", 60);
        numWhere = new ComboBox { Width = 190 };
        foreach (var p in new[] { "Al posto del nome",
                                  "Prima del nome originale",
                                  "Dopo il nome originale" })
            numWhere.Items.Add(p);
        numWhere.SelectedIndex = 0;
        numPos = new ComboBox { Width = 160 };
        foreach (var p in new[] { "Numero dopo il testo",
                                  "Numero prima del testo" })
            numPos.Items.Add(p);
        numPos.SelectedIndex = 0;
        numUse = new CheckBox
        {
            Content = "Aggiungi un numero progressivo",
            IsChecked = true,
            Foreground = DlgUi.Text,
            Margin = new Thickness(0, 4, 0, 4)
        };
        pNum.Children.Add(Pair("Testo da inserire:", numText));
        pNum.Children.Add(Pair("Dove:", numWhere));
        pNum.Children.Add(numUse);
        var numRow = new StackPanel { Orientation = Orientation.Horizontal,
                                      Margin = new Thickness(0, 0, 0, 4) };
        numRow.Children.Add(Lbl("Parti da"));
        numRow.Children.Add(Wrap(numStart));
        numRow.Children.Add(Lbl("Passo"));
        numRow.Children.Add(Wrap(numStep));
        numRow.Children.Add(Lbl("Cifre"));
        numRow.Children.Add(Wrap(numDigits));
        numRow.Children.Add(Lbl("Separatore"));
        numRow.Children.Add(Wrap(numSep));
        numRow.Children.Add(Wrap(numPos));
        pNum.Children.Add(numRow);

        repFind = Box("");
        repWith = Box("");
        repIgnoreCase = new CheckBox
        {
            Content = "Ignora maiuscole e minuscole",
            IsChecked = true,
            Foreground = DlgUi.Text,
            Margin = new Thickness(0, 4, 16, 0)
        };
        repRegex = new CheckBox
        {
            Content = "Espressione regolare",
            Foreground = DlgUi.Text,
            Margin = new Thickness(0, 4, 0, 0)
        };
        pReplace.Children.Add(Pair("Cerca:", repFind));
        pReplace.Children.Add(Pair("Sostituisci con:", repWith));
        var repOpts = new StackPanel { Orientation = Orientation.Horizontal };
        repOpts.Children.Add(repIgnoreCase);
        repOpts.Children.Add(repRegex);
        pReplace.Children.Add(repOpts);

        caseBox = new ComboBox { Width = 240 };
        foreach (var c in new[] { "tutto minuscolo", "TUTTO MAIUSCOLO",
                                  "Prima Lettera Di Ogni Parola",
                                  "Solo la prima lettera maiuscola" })
            caseBox.Items.Add(c);
        caseBox.SelectedIndex = 0;
        caseSpaces = new CheckBox
        {
            Content = "Sostituisci gli spazi con _",
            Foreground = DlgUi.Text,
            Margin = new Thickness(0, 6, 0, 0)
        };
        caseTrim = new CheckBox
        {
            Content = "Togli gli spazi doppi e quelli ai bordi",
            IsChecked = true,
            Foreground = DlgUi.Text,
            Margin = new Thickness(0, 4, 0, 0)
        };
        pCase.Children.Add(Pair("Trasforma in:", caseBox));
        pCase.Children.Add(caseSpaces);
        pCase.Children.Add(caseTrim);

        // All four option panels share the single cell of this grid and overlap. ShowMode
        // collapses every panel except the one for the active mode.
        var opts = new Grid();
        opts.Children.Add(pMask);
        opts.Children.Add(pNum);
        opts.Children.Add(pReplace);
        opts.Children.Add(pCase);
        Grid.SetRow(opts, 2);
        root.Children.Add(opts);

        // Spiegazione del modo scelto, sempre visibile.
        help = new TextBlock
        {
            Foreground = DlgUi.Dim,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 10)
        };
        Grid.SetRow(help, 3);
        root.Children.Add(help);

        // Anteprima: prima/dopo per ogni elemento.
        preview = new ListView { Margin = new Thickness(0, 0, 0, 10),
                                 BorderBrush = DlgUi.Line };
        var gv = new GridView();
        gv.Columns.Add(new GridViewColumn
        {
            Header = "Nome attuale", Width = 280,
            DisplayMemberBinding = new System.Windows.Data.Binding("Old")
        });
        gv.Columns.Add(new GridViewColumn
        {
            Header = "Nuovo nome", Width = 280,
            DisplayMemberBinding = new System.Windows.Data.Binding("New")
        });
        gv.Columns.Add(new GridViewColumn
        {
            Header = "Esito", Width = 150,
            DisplayMemberBinding = new System.Windows.Data.Binding("Status")
        });
        preview.View = gv;
        Grid.SetRow(preview, 4);
        root.Children.Add(preview);

        // Azioni.
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        apply = new Button { Content = "Rinomina", Width = 110, Height = 32,
                             Margin = new Thickness(0, 0, 8, 0),
                             Background = FileToolUi.Accent,
                             Foreground = FileToolUi.AccentText };
        // IsCancel makes Esc press this button, and its Click handler also calls Close.
        var close = new Button { Content = "Chiudi", Width = 90, Height = 32,
                                 IsCancel = true };
        // The shared flat style is applied only if the application defines that resource;
        // otherwise the buttons keep the default look plus the colours set above.
        if (Application.Current?.TryFindResource("FlatToolButton") is Style fs)
        { apply.Style = fs; close.Style = fs; }
        bar.Children.Add(apply);
        bar.Children.Add(close);
        Grid.SetRow(bar, 5);
        root.Children.Add(bar);

        Content = root;

        // Tutto il resto si ricalcola quando qualcosa cambia.
        modeBox.SelectionChanged += (_, _) => { ShowMode(); Recompute(); };
        foreach (var c in new[] { orderBox, numWhere, numPos, caseBox })
            c.SelectionChanged += (_, _) => Recompute();
        foreach (var t in new[] { maskFrom, maskTo, numText, numSep, numStart,
                                  numStep, numDigits, repFind, repWith })
            t.TextChanged += (_, _) => Recompute();
        // Check boxes use Click, which fires on user toggles but not when IsChecked is assigned in
        // code. That is why Preset calls Recompute itself.
        foreach (var b in new[] { includeExt, numUse, repIgnoreCase, repRegex,
                                  caseSpaces, caseTrim })
            b.Click += (_, _) => Recompute();
        apply.Click += (_, _) => Apply();
        close.Click += (_, _) => Close();

        ShowMode();
        Recompute();
    }

    /// <summary>Imposta i campi da una "ricetta" (modo e parametri).</summary>
    public void Preset(IDictionary<string, string> recipe)
    {
        // Returns d when the key is missing or its value is null. An empty string in the recipe is
        // kept as empty.
        string G(string k, string d = "") =>
            recipe.TryGetValue(k, out var v) && v != null ? v : d;
        // An unknown or missing mode changes nothing. For "number", the step, separator, placement
        // and number position keep their current values. Assigning SelectedIndex and Text already
        // triggers Recompute through the handlers.
        switch (G("mode"))
        {
            case "replace":
                modeBox.SelectedIndex = 2;
                repFind.Text = G("find"); repWith.Text = G("with"); break;
            case "number":
                modeBox.SelectedIndex = 1;
                numText.Text = G("text");
                numStart.Text = G("start", "1");
                numDigits.Text = G("digits", "3");
                numUse.IsChecked = true; break;
            case "case":
                modeBox.SelectedIndex = 3;
                // Any other case value, or none, falls back to index 0, all lowercase.
                caseBox.SelectedIndex = G("case") switch
                {
                    "upper" => 1, "title" => 2, "sentence" => 3, _ => 0
                }; break;
        }
        Recompute();
    }

    // ---- pezzi di costruzione dell'interfaccia ----
    private static TextBlock Lbl(string t) => new()
    {
        Text = t, Foreground = DlgUi.Dim,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 4, 0)
    };

    /// <summary>
    /// A NaN width leaves the box auto-sized, so inside Pair it stretches across the field column.
    /// </summary>
    private static TextBox Box(string text, double width = double.NaN) => new()
    {
        Text = text, Width = width, Height = 26,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(4, 0, 4, 0)
    };

    /// <summary>
    /// Does not wrap anything: it overwrites the element's margin to space the inline controls and
    /// returns the same element.
    /// </summary>
    private static FrameworkElement Wrap(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 0, 8, 0);
        return e;
    }

    /// <summary>Una riga "Etichetta   [campo]".</summary>
    private static Grid Pair(string label, FrameworkElement field)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The fixed 190-unit label column lines up the labels of every Pair row.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new TextBlock { Text = label, Foreground = DlgUi.Text,
                                       VerticalAlignment = VerticalAlignment.Center });
        // Combo boxes are left-aligned so they keep their own Width instead of stretching across
        // the column.
        if (field is ComboBox) field.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Grid.SetColumn(field, 1);
        g.Children.Add(field);
        return g;
    }

    private void ShowMode()
    {
        int m = modeBox.SelectedIndex;
        pMask.Visibility = m == 0 ? Visibility.Visible : Visibility.Collapsed;
        pNum.Visibility = m == 1 ? Visibility.Visible : Visibility.Collapsed;
        pReplace.Visibility = m == 2 ? Visibility.Visible : Visibility.Collapsed;
        pCase.Visibility = m == 3 ? Visibility.Visible : Visibility.Collapsed;
        // Mask mode always works on the full name with its extension (see NewNameFor), so the
        // extension option does not apply there.
        includeExt.IsEnabled = m != 0;
        help.Text = m switch
        {
            0 => "La maschera sceglie i file da cambiare:  *  vale per qualsiasi testo,  ?  per un solo carattere.  "
               + "Nel nuovo nome  *  e  ?  riprendono, nello stesso ordine, cio' che corrispondeva nella maschera.  "
               + "Esempio: maschera  IMG_*.jpg  e nuovo nome  vacanza_*.jpg  trasformano IMG_001.jpg in vacanza_001.jpg. "
               + "Con  *.*  e nuovo nome  *.*  non cambia nulla; con maschera  *.jpeg  e nuovo nome  *.jpg  si cambia "
               + "solo l'estensione. I file che non corrispondono restano com'e'.",
            1 => "Inserisce un testo (al posto del nome, prima o dopo) e, se vuoi, un numero progressivo: "
               + "'vacanza_001.jpg', 'vacanza_002.jpg'... 'Cifre' e' quanti numeri scrivere (3 = 001). "
               + "La numerazione segue l'ordine scelto qui sopra.",
            2 => "Cambia una parte del nome in tutti i file. Con 'Espressione regolare' si possono usare i "
               + "modelli avanzati (es. cerca  (\\d+)  e sostituisci con  n$1).",
            _ => "Cambia maiuscole e minuscole del nome e, se vuoi, sistema gli spazi."
        };
    }

    private IEnumerable<RenameItem> Ordered()
    {
        // Index 1 uses the shell's logical comparison, so "foto2" sorts before "foto10". OrderBy
        // is stable, so equal dates or sizes keep list order. Index 0 returns the list unsorted.
        return orderBox.SelectedIndex switch
        {
            1 => items.OrderBy(i => i.Name, Comparer<string>.Create(StrCmpLogicalW)),
            2 => items.OrderBy(i => i.Modified),
            3 => items.OrderBy(i => i.Size),
            _ => items
        };
    }

    /// <summary>
    /// Surrounding spaces are ignored. Empty or non-numeric text yields the fallback.
    /// </summary>
    private static int ParseInt(string s, int fallback) =>
        int.TryParse(s.Trim(), out int v) ? v : fallback;

    /// <summary>
    /// Lowercases everything, then uppercases the first letter found while start is set.
    /// Non-letters do not clear the flag, so "hello_world 2x" becomes "Hello_World 2X": the space
    /// resets start, the '2' is skipped, and the 'x' is raised.
    /// </summary>
    private static string Capitalize(string s, bool everyWord)
    {
        var sb = new StringBuilder(s.Length);
        bool start = true;
        var low = s.ToLowerInvariant();
        foreach (var ch in low)
        {
            if (start && char.IsLetter(ch))
            { sb.Append(char.ToUpperInvariant(ch)); start = false; }
            else sb.Append(ch);
            if (everyWord && (ch == ' ' || ch == '_' || ch == '-' || ch == '.'))
                start = true;
        }
        return sb.ToString();
    }

    /// <summary>Traduce la maschera con * e ? in un'espressione regolare.</summary>
    private static Regex MaskToRegex(string mask)
    {
        // Anchored at both ends, so the mask must cover the whole name. Each * and ? becomes a
        // capture group numbered from 1, left to right. Every other character is escaped, so '.'
        // is literal.
        var sb = new StringBuilder("^");
        foreach (var ch in mask)
        {
            // The lazy group gives earlier stars as little as possible. Mask "*_*" on "a_b_c"
            // captures "a" and "b_c".
            if (ch == '*') sb.Append("(.*?)");
            else if (ch == '?') sb.Append("(.)");
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        // IgnoreCase lets mask "*.JPG" select "x.jpg". Singleline lets '.' match any character.
        return new Regex(sb.Append('$').ToString(),
                         RegexOptions.IgnoreCase | RegexOptions.Singleline
                         | RegexOptions.CultureInvariant);
    }

    /// <summary>Il nuovo nome di un elemento, oppure null se questo modo
    /// non lo riguarda (con la maschera: non corrisponde).</summary>
    private string? NewNameFor(RenameItem it, int index, Regex? maskRx)
    {
        // In mask mode, for directories, or with the extension option ticked, name is the full
        // name and ext is empty. Otherwise "foto.jpg" splits into "foto" and ".jpg", and ext is
        // appended unchanged at the end.
        int mode = modeBox.SelectedIndex;
        // Le cartelle non hanno estensione: restano intere.
        string name = (mode == 0 || it.IsDirectory || includeExt.IsChecked == true)
            ? it.Name : Path.GetFileNameWithoutExtension(it.Name);
        string ext = (mode == 0 || it.IsDirectory || includeExt.IsChecked == true)
            ? "" : Path.GetExtension(it.Name);

        switch (mode)
        {
            case 0:
            {
                // Recompute skips this method in mask mode when the regex is null, so maskRx is
                // set here. The match runs on the full name.
                var m = maskRx!.Match(it.Name);
                if (!m.Success) return null;
                // Sulla maschera i valori di * e ? sono riassegnati,
                // nello stesso ordine, sulla nuova maschera.
                var stars = new Queue<string>();
                var qs = new Queue<string>();
                // Groups are read by walking maskFrom.Text, the same order in which MaskToRegex
                // numbered them. When that text is empty, Recompute matched with "*" but nothing
                // is queued here, so each * in the new name yields empty text.
                int gi = 1;
                foreach (var ch in maskFrom.Text)
                    if (ch == '*') stars.Enqueue(m.Groups[gi++].Value);
                    else if (ch == '?') qs.Enqueue(m.Groups[gi++].Value);

                var result = new StringBuilder();
                // Stars and question marks use separate queues: the n-th * in the new name takes
                // the n-th * capture. Mask "IMG_*.jpg" with new name "vacanza_*.jpg" turns
                // "IMG_001.jpg" into "vacanza_001.jpg". Wildcards beyond those in the mask add
                // nothing.
                foreach (var ch in maskTo.Text)
                {
                    if (ch == '*') result.Append(stars.Count > 0 ? stars.Dequeue() : "");
                    else if (ch == '?') result.Append(qs.Count > 0 ? qs.Dequeue() : "");
                    else result.Append(ch);
                }
                return result.ToString();
            }
            case 1:
            {
                string text = numText.Text;
                string sep = numSep.Text;
                // Index 0 replaces the name with the text. Index 1 puts the text before the name,
                // index 2 after it. The separator is added only when the text is not empty.
                string core = numWhere.SelectedIndex switch
                {
                    1 => text.Length > 0 ? text + sep + name : name,
                    2 => text.Length > 0 ? name + sep + text : name,
                    _ => text
                };
                if (numUse.IsChecked == true)
                {
                    int start = ParseInt(numStart.Text, 1);
                    int step = ParseInt(numStep.Text, 1);
                    // Digits are clamped to 1..10. PadLeft only pads, so a wider number keeps all
                    // its digits.
                    int digits = Math.Clamp(ParseInt(numDigits.Text, 1), 1, 10);
                    // index is the count of rows already named in this pass. With start 1, step 1
                    // and 3 digits, the fifth item (index 4) gets "005".
                    string num = (start + index * step).ToString().PadLeft(digits, '0');
                    // With no core text the number stands alone, without a separator. Text
                    // "vacanza", separator "_", index 1 and ext ".jpg" give "vacanza_002.jpg".
                    core = core.Length == 0 ? num
                        : (numPos.SelectedIndex == 1
                            ? num + sep + core : core + sep + num);
                }
                return core + ext;
            }
            case 2:
            {
                // An empty search leaves the name as it is, which Recompute reports as unchanged.
                if (repFind.Text.Length == 0) return name + ext;
                try
                {
                    var opt = (repIgnoreCase.IsChecked == true)
                        ? RegexOptions.IgnoreCase : RegexOptions.None;
                    // In plain mode the search text is escaped and each "$" in the replacement is
                    // doubled, so both are taken literally. In regex mode both are used as typed:
                    // "(\d+)" with "n$1" turns "foto12" into "foton12". An invalid pattern throws
                    // ArgumentException, which yields null and so "non corrisponde".
                    return (repRegex.IsChecked == true
                        ? Regex.Replace(name, repFind.Text, repWith.Text, opt)
                        : Regex.Replace(name, Regex.Escape(repFind.Text),
                            repWith.Text.Replace("$", "$$"), opt)) + ext;
                }
                catch (ArgumentException) { return null; }
            }
            default:
            {
                // Index 3 uppercases only the first character and lowercases the rest. An empty
                // name stays empty.
                string r = caseBox.SelectedIndex switch
                {
                    0 => name.ToLowerInvariant(),
                    1 => name.ToUpperInvariant(),
                    2 => Capitalize(name, true),
                    _ => (name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..].ToLowerInvariant() : name)
                };
                // Trims, then collapses each run of two or more whitespace characters into one
                // space. This runs before the underscore swap, so "a  b" becomes "a_b", not
                // "a__b".
                if (caseTrim.IsChecked == true)
                    r = Regex.Replace(r.Trim(), @"\s{2,}", " ");
                if (caseSpaces.IsChecked == true)
                    r = r.Replace(' ', '_');
                return r + ext;
            }
        }
    }

    /// <summary>Calcola i nuovi nomi e segnala problemi, duplicati e
    /// collisioni con file gia' esistenti.</summary>
    private void Recompute()
    {
        if (preview == null || modeBox == null) return;   // prima che l'interfaccia sia pronta

        Regex? maskRx = null;
        if (modeBox.SelectedIndex == 0)
        {
            // An empty mask is treated as "*". If building the regex throws, maskRx stays null and
            // every row shows as not matching.
            try { maskRx = MaskToRegex(maskFrom.Text.Length == 0 ? "*" : maskFrom.Text); }
            catch { maskRx = null; }
        }

        var all = new List<Row>();
        // Counts only rows that received a name and is passed as the index, so skipped rows leave
        // no gap in the numbering.
        int matched = 0;
        foreach (var it in Ordered())
        {
            // The null-forgiving operators only silence nullable warnings; newName can really be
            // null and is tested next.
            string newName = (modeBox.SelectedIndex == 0 && maskRx == null)
                ? null! : NewNameFor(it, matched, maskRx)!;
            var row = new Row { Item = it, Old = it.Name };
            if (newName == null) { row.New = it.Name; row.Status = "non corrisponde"; row.FinalName = it.Name; }
            else
            {
                row.New = newName; row.FinalName = newName;
                matched++;
                // This comparison is ordinal and case-sensitive, so changing only "a.txt" to
                // "A.txt" still counts as a real rename.
                if (newName == it.Name) row.Status = "invariato";
                else if (newName.Length == 0 || newName.Trim('.', ' ').Length == 0
                         || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    row.Status = "nome non valido";
                else row.Ok = true;
            }
            all.Add(row);
        }

        // Nomi doppi: quelli coinvolti non si rinominano fino a sistemarsi.
        var ok = all.Where(r => r.Ok).ToList();
        foreach (var dup in ok.GroupBy(r => r.FinalName, StringComparer.OrdinalIgnoreCase)
                                .Where(g => g.Count() > 1))
            foreach (var r in dup) { r.Ok = false; r.Status = "nome doppio"; }

        // Nomi che esistono gia' e non sono uno degli elementi
        // selezionati (e non verrebbero liberati da un'altra rinomina).
        var taken = new HashSet<string>(
            ok.Where(r => r.Ok).Select(r => r.Old),
            StringComparer.OrdinalIgnoreCase);
        foreach (var r in all.Where(x => x.Ok))
        {
            // A case-only rename passes as well. "A.txt" exists on disk, but its old name "a.txt"
            // is in taken under the case-insensitive comparer.
            string full = Path.Combine(folder, r.FinalName);
            if ((File.Exists(full) || Directory.Exists(full))
                && !taken.Contains(r.FinalName))
            { r.Ok = false; r.Status = "esiste gia'"; }
        }

        // "ok" is set last, after every check that could clear Ok.
        foreach (var r in all.Where(x => x.Ok))
            r.Status = "ok";

        // A new list is assigned on each pass, so the preview refreshes without Row needing change
        // notifications.
        rows = all;
        preview.ItemsSource = all;
        int count = all.Count(r => r.Ok);
        apply.IsEnabled = count > 0;
        apply.Content = count > 0 ? $"Rinomina ({count})" : "Rinomina";
    }

    /// <summary>Applica le rinominazioni pronte.</summary>
    private void Apply()
    {
        // Only rows that passed every check in the last Recompute are renamed.
        var ready = rows.Where(r => r.Ok).ToList();
        if (ready.Count == 0) return;

        if (LocMessageBox.Show(this,
            $"Rinominare {ready.Count} elementi nella cartella?\n{folder}",
            "Nice Explorer", MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        int done = 0;
        var errors = new List<string>();
        // Prima ogni file va a un nome temporaneo, poi al suo nome
        // definitivo: cosi' due file possono scambiarsi i nomi senza
        // passare mai per un nome gia' occupato.
        var temp = new List<(Row row, string tmp)>();
        // Phase one moves each item to "~nice_" plus ten hex digits of a new GUID plus ".tmp" in
        // the same folder. An item whose move fails is recorded and left out of phase two, so it
        // keeps its old name.
        foreach (var r in ready)
        {
            string tmp = Path.Combine(folder,
                "~nice_" + Guid.NewGuid().ToString("N")[..10] + ".tmp");
            try
            {
                if (r.Item.IsDirectory) Directory.Move(r.Item.FullPath, tmp);
                else File.Move(r.Item.FullPath, tmp);
                temp.Add((r, tmp));
            }
            catch (Exception ex) { errors.Add(r.Old + ": " + ex.Message); }
        }
        // Phase two runs only after every item has left its old name, so targets freed by other
        // items in the batch are already free.
        foreach (var (r, tmp) in temp)
        {
            string final = Path.Combine(folder, r.FinalName);
            try
            {
                if (r.Item.IsDirectory) Directory.Move(tmp, final);
                else File.Move(tmp, final);
                done++;
            }
            catch (Exception ex)
            {
                // On failure the item is moved back to its original path. If that fails too, it
                // stays under the temporary name.
                errors.Add(r.Old + ": " + ex.Message);
                // Ultima prova: rimettere il nome di prima.
                try
                {
                    if (r.Item.IsDirectory) Directory.Move(tmp, r.Item.FullPath);
                    else File.Move(tmp, r.Item.FullPath);
                }
                catch { /* resta al nome temporaneo */ }
            }
        }

        // Called whether or not errors occurred. The report that follows shows at most the first
        // eight error lines.
        onDone();
        if (errors.Count > 0)
            LocMessageBox.Show(this,
                $"Rinominati {done} elementi su {ready.Count}.\n\nNon riusciti:\n"
                + string.Join("\n", errors.Take(8)),
                "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Once the user confirmed, the dialog closes whatever the outcome.
        Close();
    }

    /// <summary>
    /// Old, New and Status are properties because the GridView columns bind to them by name. Item,
    /// Ok and FinalName are plain fields read only by the code. FinalName equals New when a name
    /// was produced and Old when it was not.
    /// </summary>
    private sealed class Row
    {
        public RenameItem Item = null!;
        public string Old { get; set; } = "";
        public string New { get; set; } = "";
        public string Status { get; set; } = "";
        public bool Ok;
        public string FinalName = "";
    }
}
