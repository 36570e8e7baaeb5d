/*
 * Builds a WPF properties window for one file: it shows type, size and image details, lets the
 * user edit the three timestamps and the read-only/hidden attributes, and, for files ExifTools can
 * read, lists the EXIF fields with a filter. Field edits only change the in-memory profile and set
 * the dirty flags. Nothing reaches the disk until Save, which writes the EXIF through
 * ExifTools.Save and, when overwriting, then reapplies dates and attributes. The loading flag
 * mutes the change handlers while code itself fills the boxes, and Fill rebuilds the list after
 * every EXIF change before calling UpdateButtons. Closing with unsaved changes asks to save and
 * stays open on cancel or on a failed save.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ImageSharp = SixLabors.ImageSharp.Image;
using MediaBrushes = System.Windows.Media.Brushes;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Proprietà del file con EXIF scrivibili dentro la stessa finestra: date del
/// file, attributi e, per JPEG/PNG, la tabella dei campi EXIF da mettere,
/// togliere o cambiare (con Salva per sovrascrivere oppure Salva come per copia).
/// </summary>
internal sealed class ExifDialog : Window
{
    /// <summary>
    /// The constructor and Save write the three date boxes in this format with the invariant
    /// culture. TryDate tries it first and only then falls back to the current culture.
    /// </summary>
    const string DateFmt = "yyyy-MM-dd HH:mm:ss";

    readonly string path;
    /// <summary>
    /// Invoked with the destination path after every successful save, both for an overwrite and for
    /// a copy.
    /// </summary>
    readonly Action<string> onSaved;
    readonly bool hasExif;     // profilo EXIF leggibile (JPEG/TIFF/PNG)
    readonly bool canEdit;     // JPEG/PNG: lì si modifica davvero
    /// <summary>
    /// Starts empty, so Fill and UpdateButtons still have a profile when the file has no readable
    /// EXIF or the load threw. ClearAll replaces it with a fresh empty one.
    /// </summary>
    SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifProfile profile = new();
    bool exifDirty;            // dati EXIF cambiati rispetto a quelli nel file
    bool propsDirty;           // date o attributi cambiati
    /// <summary>
    /// All rows from the last Fill, before filtering, so the status text can compare the total with
    /// the shown count.
    /// </summary>
    List<ExifRow> rows = new();

    readonly ListView list = new();
    readonly TextBox filter = new();
    readonly TextBox valueBox = new();
    readonly TextBlock status = new();
    readonly TextBlock hint = new();
    readonly Button apply, delete, add, clear, save, saveAs;
    readonly TextBox created = new(), modified = new(), accessed = new();
    readonly CheckBox readOnly = new(), hidden = new();
    /// <summary>
    /// Snapshot of the file taken at open. Save takes the times of untouched dates from it, and it
    /// is refreshed after an overwrite.
    /// </summary>
    readonly FileInfo orig;
    /// <summary>
    /// One flag per date box, in the order creation, last write, last access. Only user typing sets
    /// them, and Save parses only the boxes whose flag is set.
    /// </summary>
    readonly bool[] dateTouched = new bool[3];
    /// <summary>
    /// True while the constructor builds the UI and while Save rewrites the date boxes.
    /// TextChanged, the attribute handler and UpdateButtons all return early during that time.
    /// </summary>
    bool loading = true;

    bool Dirty => exifDirty || propsDirty;

    public ExifDialog(string filePath, Window? owner, Action<string> saved)
    {
        path = filePath;
        onSaved = saved;
        // hasExif decides whether the EXIF section exists at all and sets the window height.
        // canEdit additionally gates every editing action.
        hasExif = ExifTools.CanView(path);
        canEdit = ExifTools.CanEdit(path);
        orig = new FileInfo(path);

        Title = "Proprietà - " + Path.GetFileName(path);
        Width = 860; Height = hasExif ? 780 : 420;
        MinWidth = 640; MinHeight = hasExif ? 560 : 360;
        ShowInTaskbar = false;
        Owner = owner;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        string? exifError = null;
        // A load failure keeps the empty profile. The message is kept for the status line and
        // shown later, once the window has loaded.
        if (hasExif)
            try { profile = ExifTools.Load(path); } catch (Exception ex) { exifError = ex.Message; }

        var dock = new DockPanel { Margin = new Thickness(14) };

        // ---- Intestazione: nome, dove sta, attributi -----------------------
        var top = new StackPanel { };
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock
        {
            Text = path, Foreground = DlgUi.Dim, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = path,
            Margin = new Thickness(0, 0, 0, 8),
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        int gr = 0;
        // Each call adds an Auto-height grid row, puts the label in the 130 px column 0 and the
        // value in column 1, and moves gr on to the next row.
        void Row(string label, FrameworkElement value)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lab = new TextBlock
            {
                Text = label, Foreground = DlgUi.Dim, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 8, 3),
            };
            Grid.SetRow(lab, gr); grid.Children.Add(lab);
            value.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(value, gr); Grid.SetColumn(value, 1); grid.Children.Add(value);
            gr++;
        }
        TextBlock Txt(string t) => new() { Text = t, Foreground = DlgUi.Text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        // Example: "photo.jpg" gives "JPG - file". A name with no extension has an empty prefix,
        // so the row reads just "file".
        Row("Tipo", Txt(Path.GetExtension(path).TrimStart('.').ToUpperInvariant()
                        + (Path.GetExtension(path).Length > 0 ? " - file" : "file")));
        Row("Dimensione", Txt(FormatSize(orig.Length)));
        // The image row appears only when ImageSharp could identify the file; otherwise
        // ImageInfoText returns null.
        var imgInfo = ImageInfoText();
        if (imgInfo != null) Row("Immagine", Txt(imgInfo));

        // Fills the box from the given time before hooking TextChanged. Any later typing marks
        // that index as touched, marks the properties as dirty and refreshes the buttons.
        TextBox DateBox(TextBox b, DateTime v, int idx, string tip)
        {
            b.Text = v.ToString(DateFmt, CultureInfo.InvariantCulture);
            b.Width = 190; b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Height = 26; b.VerticalContentAlignment = VerticalAlignment.Center;
            b.Padding = new Thickness(4, 0, 4, 0);
            b.ToolTip = tip;
            b.TextChanged += (_, _) =>
            {
                if (loading) return;
                dateTouched[idx] = true; propsDirty = true; UpdateButtons();
            };
            return b;
        }
        Row("Data di creazione", DateBox(created, orig.CreationTime, 0, "Formato: 2024-05-31 14:30:00"));
        Row("Ultima modifica", DateBox(modified, orig.LastWriteTime, 1, "Formato: 2024-05-31 14:30:00"));
        Row("Ultimo accesso", DateBox(accessed, orig.LastAccessTime, 2, "Formato: 2024-05-31 14:30:00"));

        var attrs = new StackPanel { Orientation = Orientation.Horizontal };
        readOnly.Content = "Sola lettura";
        readOnly.IsChecked = orig.Attributes.HasFlag(FileAttributes.ReadOnly);
        readOnly.Foreground = DlgUi.Text; readOnly.Margin = new Thickness(0, 0, 18, 0);
        hidden.Content = "Nascosto";
        hidden.IsChecked = orig.Attributes.HasFlag(FileAttributes.Hidden);
        hidden.Foreground = DlgUi.Text;
        // Both events only set propsDirty through AttrChanged. The checked states themselves are
        // read when Save runs.
        foreach (var c in new[] { readOnly, hidden })
        {
            c.Checked += (_, _) => AttrChanged();
            c.Unchecked += (_, _) => AttrChanged();
        }
        attrs.Children.Add(readOnly); attrs.Children.Add(hidden);
        Row("Attributi", attrs);

        top.Children.Add(grid);

        // ---- Tabella EXIF ---------------------------------------------------
        if (hasExif)
        {
            top.Children.Add(new TextBlock
            {
                Text = "Dati EXIF", FontWeight = FontWeights.SemiBold, Foreground = DlgUi.Text, FontSize = 13,
                Margin = new Thickness(0, 14, 0, 2),
            });
            hint.Foreground = DlgUi.Dim; hint.FontSize = 11; hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 0, 0, 6);
            hint.Text = canEdit
                ? "Scegli un campo per vederne e cambiarne il valore. Nei JPEG il salvataggio riscrive solo i dati EXIF: l'immagine non viene ricodificata e la qualità resta identica."
                : "Questo tipo di file si può solo leggere: i dati EXIF si modificano solo nei JPEG e nei PNG.";
            top.Children.Add(hint);

            filter.Height = 26; filter.VerticalContentAlignment = VerticalAlignment.Center; filter.Padding = new Thickness(4, 0, 4, 0);
            filter.Margin = new Thickness(0, 0, 0, 8);
            filter.ToolTip = "Filtra i campi per nome o valore";
            top.Children.Add(filter);
        }

        dock.Children.Add(top);

        // ---- Pulsanti (fondo) -----------------------------------------------
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        // Save is always present, because dates and attributes can be saved even for files without
        // EXIF. Save as is added only for editable EXIF files.
        save = FileToolUi.Primary(FileToolUi.Btn("Salva", 100));
        saveAs = FileToolUi.Btn("Salva come...", 120);
        var doneBtn = FileToolUi.Btn("Chiudi", 90); doneBtn.Margin = new Thickness(0);
        buttons.Children.Add(save);
        if (hasExif && canEdit) buttons.Children.Add(saveAs);
        buttons.Children.Add(doneBtn);
        bottom.Children.Add(buttons);

        status.Foreground = DlgUi.Dim; status.FontSize = 12;
        status.VerticalAlignment = VerticalAlignment.Center; status.TextTrimming = TextTrimming.CharacterEllipsis;
        bottom.Children.Add(status);

        dock.Children.Add(bottom);

        // ---- Tabella + pulsanti campo + editor ------------------------------
        apply = FileToolUi.Btn("Applica", 90);
        delete = FileToolUi.Btn("Elimina campo", 120);
        add = FileToolUi.Btn("Aggiungi campo ▾", 150);
        clear = FileToolUi.Btn("Elimina tutti i dati EXIF", 190);

        if (hasExif)
        {
            // The editor is docked to the bottom before the list is added. The list, as the last
            // child, then fills the space that remains.
            var editor = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(editor, Dock.Bottom);

            var editButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(editButtons, Dock.Bottom);
            editButtons.Children.Add(apply);
            editButtons.Children.Add(delete);
            editButtons.Children.Add(add);
            editButtons.Children.Add(clear);
            editor.Children.Add(editButtons);

            valueBox.MinHeight = 56; valueBox.MaxHeight = 180;
            valueBox.TextWrapping = TextWrapping.Wrap;
            valueBox.Padding = new Thickness(4, 3, 4, 3);
            valueBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            valueBox.ToolTip = "Il valore del campo scelto: scrivilo e premi Invio o Applica";
            var lbl = new TextBlock { Text = "Valore del campo scelto", Foreground = DlgUi.Dim, FontSize = 11, Margin = new Thickness(0, 0, 0, 2) };
            DockPanel.SetDock(lbl, Dock.Top);
            editor.Children.Add(lbl);
            editor.Children.Add(valueBox);

            dock.Children.Add(editor);

            list.Background = MediaBrushes.Transparent; list.BorderBrush = DlgUi.Line; list.Foreground = DlgUi.Text;
            list.SelectionMode = SelectionMode.Single;
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Campo", Width = 210, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(ExifRow.Name)) });
            view.Columns.Add(new GridViewColumn { Header = "Tipo", Width = 110, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(ExifRow.Type)) });
            view.Columns.Add(new GridViewColumn { Header = "Valore", Width = 460, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(ExifRow.Value)) });
            list.View = view;
            dock.Children.Add(list);
        }

        Content = dock;

        filter.TextChanged += (_, _) => Fill();
        list.SelectionChanged += (_, _) => OnSelect();
        // Pressing Enter in the value box applies the value, and marking the event handled stops
        // it from going any further.
        valueBox.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { Apply(); e.Handled = true; }
        };
        apply.Click += (_, _) => Apply();
        delete.Click += (_, _) => DeleteField();
        add.Click += (_, _) => AddMenu();
        clear.Click += (_, _) => ClearAll();
        save.Click += (_, _) => Save(path);
        saveAs.Click += (_, _) => SaveAs();
        doneBtn.Click += (_, _) => Close();

        // On Yes with a failed Save, the close is cancelled so the edits stay in the window.
        Closing += (_, e) =>
        {
            if (!Dirty) return;
            var r = LocMessageBox.Show(this, "Salvare le modifiche?", "Nice Explorer",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) e.Cancel = true;
            else if (r == MessageBoxResult.Yes && !Save(path)) e.Cancel = true;
        };

        // loading must be false before Fill and UpdateButtons run, since UpdateButtons does
        // nothing while it is set.
        valueBox.IsEnabled = false;
        loading = false;
        if (hasExif) Fill();
        UpdateButtons();

        // Deferred to Loaded because Fill has already written the "no EXIF" status in the
        // constructor. Setting the text later makes the read error replace that message.
        if (exifError != null) Loaded += (_, _) => status.Text = "Dati EXIF non leggibili: " + exifError;
    }

    /// <summary>
    /// Example in an English culture: 1536 gives "1.5 KB (1,536 byte)", and 5242880 gives "5 MB
    /// (5,242,880 byte)".
    /// </summary>
    static string FormatSize(long b) => b < 1024 ? $"{b} byte"
        : b < 1024 * 1024 ? $"{b / 1024.0:0.#} KB ({b:N0} byte)"
        : $"{b / 1048576.0:0.##} MB ({b:N0} byte)";

    /// <summary>
    /// Identify reads only the header, so the pixels are not decoded. Any exception, such as a
    /// non-image file, returns null and the row is left out.
    /// </summary>
    string? ImageInfoText()
    {
        try
        {
            var info = ImageSharp.Identify(path, out var format);
            var meta = info.Metadata;
            var fmt = format?.Name ?? "";
            // Only a GIF is decoded, to count its frames.
            int frameCount = 1;
            if (fmt == "GIF") { using var all = ImageSharp.Load(path); frameCount = all.Frames.Count; }
            // The resolution part is added only when the horizontal resolution is positive. Units
            // other than per-centimetre or per-metre are labelled DPI.
            var dpi = meta.HorizontalResolution > 0
                ? $", {meta.HorizontalResolution:0.##} x {meta.VerticalResolution:0.##} " +
                  (meta.ResolutionUnits == SixLabors.ImageSharp.Metadata.PixelResolutionUnit.PixelsPerCentimeter ? "px/cm"
                   : meta.ResolutionUnits == SixLabors.ImageSharp.Metadata.PixelResolutionUnit.PixelsPerMeter ? "px/m"
                   : "DPI") : "";
            // Example: "800 x 600 pixel, JPEG, 24 bit per pixel, 72 x 72 DPI", followed by the
            // frame count only when it is above 1.
            return $"{info.Width} x {info.Height} pixel, {fmt}, {info.PixelType.BitsPerPixel} bit per pixel{dpi}"
                + (frameCount > 1 ? $", {frameCount} fotogrammi" : "");
        }
        catch { return null; }
    }

    // ---------- attributi / date -------------------------------------------

    void AttrChanged() { if (loading) return; propsDirty = true; UpdateButtons(); }

    // ---------- EXIF --------------------------------------------------------

    void Fill()
    {
        // Remembers the tag of the selected row so the selection survives the rebuild. The rows
        // are recomputed from the profile and filtered by a case-insensitive substring match on
        // name or value.
        var keep = (list.SelectedItem as ExifRow)?.Source.Tag;
        rows = ExifTools.Rows(profile);
        var q = filter.Text.Trim();
        var shown = q.Length == 0 ? rows
            : rows.Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || r.Value.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        list.ItemsSource = shown;
        if (keep != null)
            list.SelectedItem = shown.FirstOrDefault(r => r.Source.Tag == keep);
        // Example: 40 fields with 3 matching the filter gives "40 campi EXIF (3 mostrati)". The
        // unsaved-changes note is added while Dirty is set.
        status.Text = rows.Count == 0
            ? "Questo file non ha dati EXIF."
            : rows.Count + " campi EXIF" + (shown.Count != rows.Count ? $" ({shown.Count} mostrati)" : "")
              + (Dirty ? "  -  modifiche non salvate" : "");
        UpdateButtons();
    }

    void OnSelect()
    {
        // The value box mirrors the selected row and is editable only when both the file type and
        // the row allow it. With no selection it is cleared and disabled.
        if (list.SelectedItem is ExifRow r)
        {
            valueBox.Text = r.Value;
            valueBox.IsEnabled = canEdit && r.Editable;
        }
        else { valueBox.Text = ""; valueBox.IsEnabled = false; }
        UpdateButtons();
    }

    void UpdateButtons()
    {
        if (loading) return;
        // Delete needs only a selection, while Apply also needs an editable row. So a read-only
        // field can still be removed.
        var sel = list.SelectedItem as ExifRow != null;
        bool selectionCanEdit = list.SelectedItem is ExifRow se && se.Editable;
        apply.IsEnabled = canEdit && selectionCanEdit;
        delete.IsEnabled = canEdit && sel;
        add.IsEnabled = canEdit;
        clear.IsEnabled = canEdit && profile.Values.Count > 0;
        // Save is enabled by Dirty alone, so date or attribute edits can be saved for any file.
        // The accent brushes are applied while it is enabled and cleared back to the style default
        // otherwise.
        save.IsEnabled = Dirty;
        saveAs.IsEnabled = canEdit;
        if (save.IsEnabled)
        {
            save.SetResourceReference(Button.BackgroundProperty, "AccentDarkBrush");
            save.SetResourceReference(Button.ForegroundProperty, "AccentTextBrush");
        }
        else
        {
            save.ClearValue(Button.BackgroundProperty);
            save.ClearValue(Button.ForegroundProperty);
        }
    }

    void Apply()
    {
        if (list.SelectedItem is not ExifRow r || !r.Editable || !canEdit) return;
        // TrySet checks the text against the field. On failure the reason is shown, and the dirty
        // flag and the list stay as they were.
        if (!ExifTools.TrySet(r.Source, valueBox.Text, out var why))
        {
            LocMessageBox.Show(this, why ?? "Valore non valido.", "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        exifDirty = true;
        Fill();
    }

    void DeleteField()
    {
        if (list.SelectedItem is not ExifRow r || !canEdit) return;
        // Removes the value by tag from the in-memory profile only; the file changes only on Save.
        profile.RemoveValue(r.Source.Tag);
        exifDirty = true;
        valueBox.Text = "";
        Fill();
    }

    void ClearAll()
    {
        if (!canEdit || profile.Values.Count == 0) return;
        if (LocMessageBox.Show(this, "Togliere tutti i dati EXIF (marca, data, GPS, ecc.)? Si vedono subito qui, e li togli dal file solo con Salva.",
                "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // After confirmation an empty profile replaces the current one, and UpdateButtons then
        // disables this button because the profile has no values.
        profile = new();
        exifDirty = true;
        Fill();
    }

    void AddMenu()
    {
        if (!canEdit) return;
        var menu = new ContextMenu();
        foreach (var (label, tag) in ExifTools.AddableText)
        {
            // Tags already present in the profile are shown disabled, so a field cannot be added
            // twice from this menu.
            var item = new MenuItem { Header = label, IsEnabled = !profile.Values.Any(v => v.Tag == tag) };
            item.Click += (_, _) =>
            {
                // The three date tags get the current time in the colon-separated EXIF form, for
                // example "2024:05:31 14:30:00". Every other field gets "-" as a placeholder.
                var value = tag == SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTime
                            || tag == SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTimeOriginal
                            || tag == SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTimeDigitized
                    ? DateTime.Now.ToString("yyyy':'MM':'dd HH':'mm':'ss")
                    : "-";
                profile.SetValue(tag, value);
                exifDirty = true;
                filter.Text = "";            // altrimenti il filtro lo nasconde
                Fill();
                // After the refill the new row is selected, and the value box is focused with its
                // text selected so the placeholder can be typed over. This is skipped if the row
                // is not in the list.
                list.SelectedItem = list.Items.OfType<ExifRow>().FirstOrDefault(r => r.Source.Tag == tag);
                if (list.SelectedItem != null)
                {
                    list.ScrollIntoView(list.SelectedItem);
                    valueBox.Focus();
                    valueBox.SelectAll();
                }
            };
            menu.Items.Add(item);
        }
        PopupMenu.Show(menu, add, System.Windows.Controls.Primitives.PlacementMode.Top);
    }

    // ---------- salvataggi --------------------------------------------------

    bool TryDate(TextBox box, string name, out DateTime d)
    {
        // The exact format is tried first, then a lenient parse in the current culture. On failure
        // the user is warned and false is returned, so Save stops before writing anything.
        if (DateTime.TryParseExact(box.Text.Trim(), DateFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
            || DateTime.TryParse(box.Text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
            return true;
        LocMessageBox.Show(this, "La data \"" + name + "\" non e' valida. Scrivila cosi': 2024-05-31 14:30:00",
            "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    bool Save(string dest)
    {
        // Overwrite means the destination is the open file, compared without regard to case.
        bool overwrite = string.Equals(dest, path, StringComparison.OrdinalIgnoreCase);
        try
        {
            var creation = orig.CreationTime;
            var written = orig.LastWriteTime;
            var access = orig.LastAccessTime;
            if (overwrite)
            {
                // All touched dates are parsed before any write, so a bad date leaves the file
                // untouched.
                if (dateTouched[0] && !TryDate(created, "creazione", out creation)) return false;
                if (dateTouched[1] && !TryDate(modified, "ultima modifica", out written)) return false;
                if (dateTouched[2] && !TryDate(accessed, "ultimo accesso", out access)) return false;

                // a solo lettura non ci si scrive
                var attrs = File.GetAttributes(path);
                // The read-only flag is cleared first so the EXIF rewrite and the time setters can
                // write to the file. The final attributes are applied afterwards from the
                // checkboxes.
                if (attrs.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }

            // A copy always goes through ExifTools.Save, which produces the destination file. An
            // overwrite with only date or attribute edits skips it.
            if (exifDirty || !overwrite)
                ExifTools.Save(path, dest, profile);

            if (overwrite)
            {
                // Untouched dates go back to the values orig holds, so rewriting the file does not
                // shift them. Last write: if untouched with no EXIF change it keeps the original
                // time; if untouched after an EXIF change it becomes now; if typed it uses the
                // typed value.
                if (!dateTouched[0]) creation = orig.CreationTime;
                if (!dateTouched[1] && !exifDirty) written = orig.LastWriteTime;
                else if (!dateTouched[1]) written = DateTime.Now;                   // senza date messe a mano: data odierna
                if (!dateTouched[2]) access = orig.LastAccessTime;
                File.SetCreationTime(path, creation);
                File.SetLastWriteTime(path, written);
                File.SetLastAccessTime(path, access);

                // ReadOnly and Hidden are cleared and then set again from the checkboxes, while
                // other flags such as Archive are kept. If no flag remains, Normal is used.
                var flags = File.GetAttributes(path) & ~(FileAttributes.ReadOnly | FileAttributes.Hidden);
                if (readOnly.IsChecked == true) flags |= FileAttributes.ReadOnly;
                if (hidden.IsChecked == true) flags |= FileAttributes.Hidden;
                File.SetAttributes(path, flags == 0 ? FileAttributes.Normal : flags);

                exifDirty = false; propsDirty = false;
                // loading is set while the boxes are rewritten from the file, so their TextChanged
                // does not mark the dialog dirty again.
                loading = true;
                var back = new FileInfo(path);
                orig.Refresh();
                created.Text = back.CreationTime.ToString(DateFmt, CultureInfo.InvariantCulture);
                modified.Text = back.LastWriteTime.ToString(DateFmt, CultureInfo.InvariantCulture);
                accessed.Text = back.LastAccessTime.ToString(DateFmt, CultureInfo.InvariantCulture);
                Array.Clear(dateTouched);
                loading = false;
            }

            // Reached for both overwrite and copy. For a copy the dirty flags are left to the
            // caller.
            onSaved(dest);
            status.Text = "Salvato: " + Path.GetFileName(dest);
            UpdateButtons();
            return true;
        }
        catch (Exception ex)
        {
            // Any IO or EXIF error is reported and false is returned, which also keeps the window
            // open when saving from the Closing prompt.
            LocMessageBox.Show(this, "Impossibile salvare: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    void SaveAs()
    {
        var ext = Path.GetExtension(path);
        // The file filter allows only the original extension, and the suggested name adds "
        // (exif)" before it, for example "photo (exif).jpg".
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = ext.TrimStart('.').ToUpperInvariant() + "|*" + ext,
            FileName = Path.GetFileNameWithoutExtension(path) + " (exif)" + ext,
            InitialDirectory = Path.GetDirectoryName(path),
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != true) return;
        // Choosing the open file itself is handled as a plain Save.
        if (string.Equals(dlg.FileName, path, StringComparison.OrdinalIgnoreCase)) { Save(path); return; }
        // After a successful copy only exifDirty is cleared. Date and attribute edits still belong
        // to the original, so propsDirty stays set.
        if (Save(dlg.FileName)) { exifDirty = false; Fill(); }
    }
}
