/*
 * Adds three features to the preview overlay: an editable CSV table, AI noise reduction for the
 * current image, and saving and restoring the reading position in e-books. For the table, the
 * grid's column headers get a grip that selects whole columns, and edits set a dirty flag that
 * shows the Save and Restore buttons. The grid is written back with the delimiter, line ending,
 * trailing newline and encoding kept in csvDelim, csvEol, csvTrailingNewline and csvEncoding. Find
 * and replace share tableHitRow/tableHitCol as the search cursor and bump hitVersion to repaint
 * the yellow highlights. Denoising runs on a worker task behind a small progress window that has a
 * cancel button. E-book restore waits until pagination settles, then steps pages toward a saved
 * fraction, and ebookRestoring keeps RememberEbookPage from saving positions in between.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NiceExplorer.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay : UserControl
{

  #region === Tabella (CSV): griglia dei valori, ricerca e salvataggio ===

  /// <summary>
  /// La griglia riempie le colonne da sola; a ciascuna viene però infilata un'intestazione con
  /// maniglia per selezionare tutta la colonna: trascinando (o con Maiusc-clic) ne si selezionano
  /// piu' di una, così da evidenziarle e copiarle in un colpo solo.
  /// </summary>
  private void TableContent_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
  {
    // Solo le colonne del CSV (c0, c1, ...) ricevono l'intestazione con la maniglia.
    if (csvTable == null || !e.PropertyName.StartsWith('c') || !int.TryParse(e.PropertyName[1..], out int ci) || ci >= csvHeaders.Length)
      return;
    // The lambdas capture col, so each grip acts on its own column, while colAnchor is shared by
    // all headers so a selection can span several columns.
    DataGridColumn col = e.Column;
    Grid header = new() { Background = Brushes.Transparent };
    // The first row holds the grip at HandleSize height and the second row holds the column name.
    header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HandleSize) });
    header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // The first action restarts the range at this column unless Shift is held and an anchor
    // already exists, so Shift-click extends from the previous column. The second action keeps
    // extending while a drag is active and the left button is still down, and otherwise ends the
    // drag.
    Border grip = MakeGrip("▼", "Seleziona tutta la colonna (trascina o Maiusc+clic per piu' colonne)",
      () =>
      {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || colAnchor == null)
          colAnchor = col;
        colDragging = true;
        SelectColumns(colAnchor, col);
      },
      () =>
      {
        if (colDragging && Mouse.LeftButton == MouseButtonState.Pressed && colAnchor != null)
          SelectColumns(colAnchor, col);
        else
          colDragging = false;
      });
    // Intestazione senza spaziatura interna e con il contenuto esteso a tutta la larghezza,
    // partendo dallo stile di tema dell'intestazione.
    Style headerStyle = new(typeof(DataGridColumnHeader), (Style)TryFindResource(typeof(DataGridColumnHeader)));
    // The style is based on the themed header style, so the theme's look is kept and only padding
    // and alignment change, letting the grip span the full header width.
    headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
    headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
    col.HeaderStyle = headerStyle;
    header.Children.Add(grip);
    TextBlock name = new() { Text = csvHeaders[ci], Margin = new Thickness(8, 2, 8, 5) };
    Grid.SetRow(name, 1);
    header.Children.Add(name);
    col.Header = header;
    // Nelle colonne di testo l'editor tocca tutta la cella e prende il colore del disegno
    // (il blu di sistema, con lo sfondo pieno dell'editor e il riquadro di bordo): aspetto estraneo a Nice Explorer.
    if (e.Column is DataGridTextColumn textCol)
    {
      // The editor style overrides background, text and caret colours and removes the border with
      // the app's own brushes.
      Style editor = new(typeof(TextBox));
      editor.Setters.Add(new Setter(Control.BackgroundProperty, DlgUi.Bg3));
      editor.Setters.Add(new Setter(Control.ForegroundProperty, DlgUi.Text));
      editor.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, DlgUi.Text));
      editor.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
      textCol.EditingElementStyle = editor;
    }
  }
  /// <summary>
  /// The cell is marked dirty only when the text actually differs from what it held when editing
  /// began, so entering and leaving a cell without typing changes nothing.
  /// </summary>
  private void TableContent_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
  {
    if (!tableEditable || e.EditingElement is not TextBox tb)
      return;
    string original = tb.Text;
    tb.TextChanged += (_, _) =>
    {
      if (tableEditable && tb.Text != original)
        SetTableDirty(true);
    };
  }

  /// <summary>
  /// Shows or hides Save and Restore together and adds or removes a trailing " *" on the caption.
  /// Any existing asterisk is stripped first, so repeated calls never stack it: "data.csv *" set to
  /// true stays "data.csv *".
  /// </summary>
  private void SetTableDirty(bool value)
  {
    tableDirty = value;
    BtnSave.Visibility = BtnRestore.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    string caption = CaptionText.Text.TrimEnd();
    if (caption.EndsWith("*")) caption = caption[..^1].TrimEnd();
    CaptionText.Text = value ? caption + " *" : caption;
  }

  /// <summary>Scrive la griglia sul file di tabella, con lo stesso formato con cui l'ha letto.</summary>
  private bool SaveTable()
  {
    // Nothing to write counts as success, so callers such as ConfirmDiscardTable can go on.
    if (!tableEditable || csvTable == null || tablePath == null) return true;
    try
    {
      // Commits any cell still being typed, so its value reaches csvTable before the rows are
      // read.
      TableContent.CommitEdit(DataGridEditingUnit.Row, true);
      StringBuilder sb = new();
      AppendCsvRow(sb, csvHeaders);
      foreach (DataRow row in csvTable.Rows)
      {
        // Deleted rows stay in Rows until AcceptChanges, and reading their values would throw, so
        // they are skipped.
        if (row.RowState == DataRowState.Deleted) continue;
        string[] cells = new string[csvTable.Columns.Count];
        // Non-string values such as DBNull are written as empty cells.
        for (int i = 0; i < cells.Length; i++) cells[i] = row[i] as string ?? "";
        AppendCsvRow(sb, cells);
      }
      string text = sb.ToString();
      // AppendCsvRow ends every row with csvEol, so the final one is removed when the file read in
      // had no trailing newline. This lets the file round-trip unchanged.
      if (!csvTrailingNewline && text.EndsWith(csvEol)) text = text[..^csvEol.Length];
      byte[] data;
      try
      {
        data = csvEncoding.GetBytes(text);
      }
      catch (EncoderFallbackException)
      {
        // Una cella ha caratteri che la codifica di origine non rappresenta: meglio salvare in UTF-8 che perderne alcuni.
        csvEncoding = new UTF8Encoding(false);
        data = csvEncoding.GetBytes(text);
      }
      // GetBytes never emits the byte-order mark, so the preamble is prepended by hand. After the
      // UTF-8 fallback the preamble is empty and no BOM is written.
      byte[] preamble = csvEncoding.GetPreamble();
      byte[] bytes = new byte[preamble.Length + data.Length];
      Buffer.BlockCopy(preamble, 0, bytes, 0, preamble.Length);
      Buffer.BlockCopy(data, 0, bytes, preamble.Length, data.Length);
      File.WriteAllBytes(tablePath, bytes);
      // AcceptChanges drops deleted rows and marks all rows unchanged before the dirty flag is
      // cleared and listeners are told the path was saved.
      csvTable.AcceptChanges();
      SetTableDirty(false);
      FileSaved?.Invoke(tablePath);
      return true;
    }
    catch (Exception ex)
    {
      // On failure the table stays dirty and false is returned, so a caller that asked to save
      // does not go on and lose the edits.
      LocMessageBox.Show(OwnerWindow, "Impossibile salvare il file: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
      return false;
    }
  }

  /// <summary>
  /// A cell is quoted when it contains the delimiter, CR or LF, starts with a quote, or has a
  /// leading or trailing space. Inner quotes are doubled, so with ';' the cell a;"b" becomes
  /// "a;""b""". Empty cells are written bare.
  /// </summary>
  private void AppendCsvRow(StringBuilder sb, string[] cells)
  {
    for (int i = 0; i < cells.Length; i++)
    {
      if (i > 0) sb.Append(csvDelim);
      string v = cells[i] ?? "";
      if (v.Length > 0 && (v.IndexOf(csvDelim) >= 0 || v.IndexOfAny(new[] { '\r', '\n' }) >= 0
        || v[0] == '"' || v[0] == ' ' || v[^1] == ' '))
        sb.Append('"').Append(v.Replace("\"", "\"\"")).Append('"');
      else
        sb.Append(v);
    }
    sb.Append(csvEol);
  }

  /// <summary>Se ci sono modifiche non salvate chiede cosa farne; true se si puo' proseguire.</summary>
  private bool ConfirmDiscardTable()
  {
    // Without edits, or in a read-only table, nothing needs confirming.
    if (!tableDirty || !tableEditable) return true;
    MessageBoxResult r = LocMessageBox.Show(OwnerWindow,
      "Salvare le modifiche a " + Path.GetFileName(tablePath) + "?",
      "Nice Explorer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
    if (r == MessageBoxResult.Cancel) return false;
    // Yes proceeds only if saving succeeds.
    if (r == MessageBoxResult.Yes) return SaveTable();
    SetTableDirty(false); // le modifiche verranno scartate dal riempimento della griglia
    return true;
  }

  /// <summary>Annulla tutto e riparte dal file sul disco.</summary>
  private async void RestoreTable()
  {
    if (tablePath == null) return;
    // The confirmation appears only when there are unsaved edits; a clean table reloads at once.
    if (tableDirty && LocMessageBox.Show(OwnerWindow, "Annullare le modifiche non salvate e ricaricare il file dal disco?",
      "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
      return;
    // Legge di nuovo il file dal disco.
    await LoadCsvTableAsync(tablePath, new CancellationTokenSource());
  }

  /// <summary>Scompone il testo CSV in righe di celle: rispetta le virgolette (anche con ritorni a capo dentro) e il separatore.</summary>
  private static List<string[]> ParseCsv(string text, char delim)
  {
    // A quote opens a quoted field only at the start of a cell and is kept literally anywhere
    // else. rowHasContent tells a real row from a blank line.
    List<string[]> rows = new();
    List<string> row = new();
    StringBuilder cell = new();
    bool inQuotes = false;
    bool rowHasContent = false;
    bool cellStart = true;
    for (int i = 0, n = text.Length; i < n; i++)
    {
      char c = text[i];
      if (inQuotes)
      {
        if (c == '"')
        {
          // Inside quotes, a doubled quote yields one literal quote and a single quote closes the
          // field. Characters after the closing quote are appended to the same cell until the next
          // delimiter.
          if (i + 1 < n && text[i + 1] == '"')
          {
            cell.Append('"');
            i++;
          }
          else
            inQuotes = false;
        }
        else
        {
          // Delimiters and line breaks inside quotes are kept in the cell.
          cell.Append(c);
        }
        continue;
      }
      if (c == '"' && cellStart)
      {
        inQuotes = true;
        rowHasContent = true;
        cellStart = false;
        continue;
      }
      if (c == delim)
      {
        row.Add(cell.ToString());
        cell.Clear();
        rowHasContent = true;
        cellStart = true;
        continue;
      }
      // CRLF is taken as one break, and a lone CR or LF also ends the row.
      if (c == '\r' || c == '\n')
      {
        if (c == '\r' && i + 1 < n && text[i + 1] == '\n') i++;
        row.Add(cell.ToString());
        cell.Clear();
        // Blank lines are dropped: "a,b\n\nc" gives two rows. A line holding only "" is kept
        // because the opening quote set rowHasContent.
        if (rowHasContent || row.Count > 1 || row[0].Length > 0)
          rows.Add(row.ToArray());
        row.Clear();
        rowHasContent = false;
        cellStart = true;
        continue;
      }
      cell.Append(c);
      rowHasContent = true;
      cellStart = false;
    }
    // Adds the last row when the text does not end with a newline. Text ending in a newline adds
    // nothing more here.
    if (rowHasContent || cell.Length > 0 || row.Count > 0)
    {
      row.Add(cell.ToString());
      rows.Add(row.ToArray());
    }
    return rows;
  }

  // Ricerca nella tabella: "Trova" evidenzia le celle in cui compare il testo e ci salta sopra; "Sostituisci" cambia la cella selezionata.

  private bool InTableSearch => tableEditable && csvTable != null && TableContent.Visibility == Visibility.Visible;

  /// <summary>
  /// Matching ignores case using the current culture. A non-string cell arrives as null and never
  /// matches.
  /// </summary>
  private static bool Has(string cell, string q) => cell != null && cell.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

  /// <summary>
  /// Collects hits row by row, then column by column, over DefaultView, so row indices follow the
  /// view's sort and filter rather than csvTable.Rows.
  /// </summary>
  private List<(int row, int col)> TableHits(string q)
  {
    List<(int, int)> hits = new();
    DataView view = csvTable.DefaultView;
    int cols = csvTable.Columns.Count;
    for (int r = 0; r < view.Count; r++)
      for (int c = 0; c < cols; c++)
        if (Has(view[r][c] as string, q))
          hits.Add((r, c));
    return hits;
  }

  /// <summary>Evidenzia in giallo le celle in cui compare il testo cercato (stile di cella aggiunto al volo).</summary>
  private void SetHighlight(string q)
  {
    // The cell style is built only once. Its third binding lets an increment of hitVersion.Version
    // re-run the converter for every visible cell, so highlights refresh without rebuilding the
    // style.
    if (!hitStyleSet)
    {
      hitStyleSet = true;
      Style style = new(typeof(DataGridCell), TryFindResource(typeof(DataGridCell)) as Style);
      MultiBinding mb = new() { Converter = new HitConverter(this) };
      mb.Bindings.Add(new Binding());
      mb.Bindings.Add(new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
      mb.Bindings.Add(new Binding(nameof(HitVersion.Version)) { Source = hitVersion });
      DataTrigger trig = new() { Binding = mb, Value = true };
      trig.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Yellow));
      trig.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
      style.Triggers.Add(trig);
      TableContent.CellStyle = style;
    }
    // An empty query is stored as null.
    highlightQuery = string.IsNullOrEmpty(q) ? null : q;
    hitVersion.Version++;
  }

  private void FindInTable(bool forward, bool fromCurrent)
  {
    string q = SearchBox.Text;
    SetHighlight(q);
    // An empty query clears the counter after the highlight has been reset.
    if (q.Length == 0) { SearchInfo.Text = ""; return; }
    List<(int row, int col)> hits = TableHits(q);
    if (hits.Count == 0) { SearchInfo.Text = "0"; return; }
    int i;
    if (forward)
    {
      // Forward search takes the first hit after the cursor, including the cursor cell when
      // fromCurrent is set, and wraps to the first hit. With hits (0,1),(2,0),(2,3) and cursor
      // (2,0), fromCurrent gives index 1, otherwise index 2. From (2,3) it wraps to index 0.
      i = hits.FindIndex(h => h.row > tableHitRow || (h.row == tableHitRow && (fromCurrent ? h.col >= tableHitCol : h.col > tableHitCol)));
      if (i < 0) i = 0;
    }
    else
    {
      // Backward search is always strict and wraps to the last hit.
      i = hits.FindLastIndex(h => h.row < tableHitRow || (h.row == tableHitRow && h.col < tableHitCol));
      if (i < 0) i = hits.Count - 1;
    }
    SelectTableCell(hits[i].row, hits[i].col);
    // The counter shows the one-based position, such as "2/3".
    SearchInfo.Text = $"{i + 1}/{hits.Count}";
  }

  private void SelectTableCell(int row, int col)
  {
    // The cursor is stored before the range check, so a later search continues from it even when
    // the grid has fewer rows or columns.
    tableHitRow = row;
    tableHitCol = col;
    if (row >= TableContent.Items.Count || col >= TableContent.Columns.Count) return;
    object item = TableContent.Items[row];
    DataGridColumn column = TableContent.Columns[col];
    TableContent.SelectedCells.Clear();
    DataGridCellInfo info = new(item, column);
    TableContent.SelectedCells.Add(info);
    TableContent.CurrentCell = info;
    TableContent.ScrollIntoView(item, column);
  }

  /// <summary>
  /// The query is escaped to match literally, and '$' in the replacement is doubled so it is
  /// inserted as typed: replacing "cost" with "Price$" in "Cost $5" gives "Price$ $5".
  /// </summary>
  private static string ReplaceIn(string text, string q, string with) =>
    Regex.Replace(text, Regex.Escape(q), with.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  private void ReplaceInTable()
  {
    string q = SearchBox.Text;
    if (q.Length == 0) return;
    TableContent.CommitEdit(DataGridEditingUnit.Row, true);
    DataView view = csvTable.DefaultView;
    // If the cursor cell no longer contains the query, the search moves forward to the nearest
    // hit, including the current cell, and stops if none is found.
    if (tableHitRow < 0 || tableHitRow >= view.Count || !Has(view[tableHitRow][tableHitCol] as string, q))
    {
      FindInTable(true, true);
      if (tableHitRow < 0 || tableHitRow >= view.Count || !Has(view[tableHitRow][tableHitCol] as string, q))
        return;
    }
    int r = tableHitRow;
    int c = tableHitCol;
    // Every occurrence inside the selected cell is replaced, not just the first.
    view[r][c] = ReplaceIn((string)view[r][c], q, ReplaceBox.Text);
    hitVersion.Version++;
    // Moves strictly past the edited cell to the next hit.
    FindInTable(true, false);
  }

  private void ReplaceAllInTable()
  {
    string q = SearchBox.Text;
    if (q.Length == 0) return;
    TableContent.CommitEdit(DataGridEditingUnit.Row, true);
    int count = 0;
    // loadingTable stays raised for the whole loop and is lowered in finally even if a write
    // throws. The dirty state is set once below instead.
    loadingTable = true;
    try
    {
      foreach (DataRow row in csvTable.Rows)
      {
        if (row.RowState == DataRowState.Deleted) continue;
        for (int c = 0; c < csvTable.Columns.Count; c++)
        {
          if (row[c] is not string s || !Has(s, q)) continue;
          row[c] = ReplaceIn(s, q, ReplaceBox.Text);
          count++;
        }
      }
    }
    finally { loadingTable = false; }
    if (count > 0) SetTableDirty(true);
    hitVersion.Version++;
    // The count is of cells changed, not of occurrences.
    SearchInfo.Text = count + " sost.";
  }

  #endregion

  #region === Riduci rumore (IA) ===

  private async void Denoise_Click(object sender, RoutedEventArgs e)
  {
    // Only one AI job may run at a time. Crop and erase are ended so the working image is final
    // before it is read.
    if (denoiseBusy || upscaleBusy || bgBusy) return;
    if (cropMode) EndCrop();
    EndErase();
    System.Windows.Media.Imaging.BitmapSource work = await GetWorkAsync();
    if (work == null) return;
    // The image path is captured so the result is applied only if the same image is still shown
    // when processing ends.
    string path = CurrentImagePath;
    int w = work.PixelWidth, h = work.PixelHeight;
    double tileCount = Denoiser.TileCount(w, h);
    // For example, 20 tiles give an estimate of 100 s, which is over 60 and triggers the
    // confirmation.
    double estSeconds = tileCount * 5; // ~5 s per riquadro: sopra il minuto conviene chiedere conferma
    if (!AiComponents.DenoiseReady || estSeconds > 60)
    {
      string msg;
      if (!AiComponents.DenoiseReady)
      {
        // Converts bytes to megabytes. Math.Max shows at least 1, and downloads over 100,000,000
        // bytes also mention onnxruntime.
        double mb = AiComponents.DenoiseDownloadBytes / 1048576.0;
        msg = string.Format(LanguageManager.T("Per ridurre il rumore servono circa {0:0} MB di componenti (il modello di intelligenza artificiale SCUNet{1}).\n\nSi scaricano una volta sola, adesso, e restano in:\n{2}\n\nL'elaborazione e' lenta: circa {3} per questa immagine.\n\nScaricarli e procedere?"),
          Math.Max(1, mb), AiComponents.DenoiseDownloadBytes > 100_000_000 ? " e onnxruntime" : "", AiComponents.Dir, FormatSeconds(estSeconds));
      }
      else
        msg = string.Format(LanguageManager.T("L'elaborazione e' lenta: circa {0} per questa immagine.\n\nProcedere?"), FormatSeconds(estSeconds));
      if (LocMessageBox.Show(OwnerWindow, msg, LanguageManager.T("Riduci rumore"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
    }
    denoiseBusy = true;
    var cts = new CancellationTokenSource();
    TextBlock text = new() { Text = LanguageManager.T("Avvio..."), Foreground = (Brush)FindResource("TextBrush"), FontSize = 14, FontWeight = FontWeights.SemiBold };
    System.Windows.Controls.ProgressBar bar = new() { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 12, 0, 14) };
    Button cancel = new() { Content = LanguageManager.T("Annulla"), Style = (Style)FindResource("FlatToolButton"), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
    StackPanel panel = new() { Margin = new Thickness(24, 18, 24, 16), Width = 340 };
    panel.Children.Add(text);
    panel.Children.Add(bar);
    panel.Children.Add(cancel);
    // The progress window is borderless and shown modelessly, so the await below keeps running.
    // Its Cancel button only signals the token.
    Window win = new() { Owner = OwnerWindow, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Background = (Brush)FindResource("Bg2"), Content = new Border { BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1), Child = panel } };
    cancel.Click += (_, _) => cts.Cancel();
    win.Show();
    try
    {
      // Components are downloaded first, with labels translated as they arrive, under the same
      // token as the denoising.
      if (!AiComponents.DenoiseReady)
        await AiComponents.EnsureDenoiseAsync(new Progress<(string label, double frac)>(p =>
        {
          text.Text = $"{LanguageManager.T(p.label)} {p.frac * 100:0}%";
          bar.Value = p.frac;
        }), cts.Token);
      byte[] px = ImageEdit.Pixels(ImageEdit.ToBgra(work));
      DateTime started = DateTime.UtcNow;
      Progress<double> prog = new(f =>
      {
        bar.Value = f;
        // sotto il 3% non c'e' ancora un tempo stimato affidabile: in quel caso niente stima
        double el = (DateTime.UtcNow - started).TotalSeconds;
        // Remaining time is elapsed/fraction minus elapsed: 10 s at 0.25 gives 40 s in total and
        // 30 s left.
        string est = f > 0.03 ? " - " + LanguageManager.T("restano circa") + " " + FormatSeconds(el / f - el) : "";
        text.Text = LanguageManager.T("Riduzione del rumore in corso...") + $" {f * 100:0}%" + est;
      });
      // Denoising runs on a worker thread so the UI and the progress callback stay responsive.
      byte[] result = await Task.Run(() => Denoiser.Run(px, w, h, prog, cts.Token), cts.Token);
      if (CurrentImagePath == path)
        SetWork(ImageEdit.FromPixels(result, w, h));
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
      // The window is closed before the error box so the message is not left behind it. Closing
      // again in finally covers every other path.
      win.Close();
      LocMessageBox.Show(OwnerWindow, LanguageManager.T("Impossibile ridurre il rumore: ") + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
    }
    finally
    {
      win.Close();
      denoiseBusy = false;
    }
  }

  #endregion

  #region === E-book: conserva e ripristina l'ultima posizione raggiunta ===

  /// <summary>Frazione del libro a cui si e' arrivati adesso (0 all'inizio, 1 alla fine).</summary>
  private double CurrentFraction =>
    EbookView.PageCount <= 0 ? 0 : (EbookView.PageNumber - 1.0) / EbookView.PageCount;

  /// <summary>Arrivare a una frazione e' semplicemente andare avanti o indietro di pagina.</summary>
  private void GoToFraction(double f)
  {
    // The target page is round(f × total) + 1, clamped to the book, reached by repeated NextPage
    // or PreviousPage commands. With f = 0.5, 200 pages and page 1 shown, that is page 101 after
    // 100 NextPage commands. CurrentFraction maps page 101 back to 0.5.
    int total = EbookView.PageCount;
    if (total < 1) return;
    int steps = Math.Clamp((int)Math.Round(f * total) + 1, 1, total) - EbookView.PageNumber;
    var cmd = steps > 0 ? NavigationCommands.NextPage : NavigationCommands.PreviousPage;
    for (int i = 0; i < Math.Abs(steps); i++)
      cmd.Execute(null, EbookView);
  }

  /// <summary>Dopo l'apertura il reader impagina come gli pare e non espone un indicatore "impaginazione
  /// finita": si aspetta che il numero di pagine stia fermo per qualche verifica, poi si va a quella frazione.</summary>
  private void StartEbookRestore(string path)
  {
    ebookPath = path;
    // Stops a timer left running by a previously opened book, so it cannot jump pages in this one.
    restoreTimer?.Stop();
    var pos = BookPositions.Get(path);
    // There is nothing to restore without a saved position above zero, and scroll mode has no
    // pages to step through.
    if (pos == null || pos.Last <= 0 || EbookView.ViewingMode == System.Windows.Controls.FlowDocumentReaderViewingMode.Scroll)
    {
      ebookRestoring = false;
      return;
    }
    // While ebookRestoring is set, RememberEbookPage saves nothing, so page changes during
    // pagination cannot overwrite the saved position.
    ebookRestoring = true;
    double target = pos.Last;
    int lastCount = -1, stable = 0, ticks = 0;
    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
    restoreTimer = timer;
    timer.Tick += (_, _) =>
    {
      ticks++;
      if (EbookView.Visibility != Visibility.Visible || ebookPath != path)
      { timer.Stop(); ebookRestoring = false; return; }
      int count = EbookView.PageCount;
      // Counts consecutive ticks with the same positive page count. Four such ticks, about 1.2 s
      // unchanged, end the wait, as do more than 60 ticks, about 18 s.
      stable = count > 0 && count == lastCount ? stable + 1 : 0;
      lastCount = count;
      if (stable >= 4 || ticks > 60)
      {
        timer.Stop();
        if (count > 0) GoToFraction(target);
        ebookRestoring = false;
        // The position reached after the jump is saved right away.
        RememberEbookPage();
      }
    };
    timer.Start();
  }

  /// <summary>Riga rossa nell'area di testo all'altezza dei segnalibri, come nel Lettore nativo di
  /// Windows: sta al posto giusto solo quando la pagina corrente e' proprio quella segnalibro.</summary>
  private void UpdateEbookMarkLine()
  {
    bool on = false;
    if (ebookPath != null && EbookView.Visibility == Visibility.Visible
      && EbookView.ViewingMode != System.Windows.Controls.FlowDocumentReaderViewingMode.Scroll
      && EbookView.PageCount > 0)
    {
      foreach (var mark in BookPositions.Marks(ebookPath))
      {
        // Uses the same page formula as GoToFraction, so the line appears exactly on the page a
        // bookmark would open.
        int target = Math.Clamp((int)Math.Round(mark.Fraction * EbookView.PageCount) + 1, 1, EbookView.PageCount);
        if (EbookView.PageNumber == target) { on = true; break; }
      }
    }
    EbookMarkLine.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>Memorizza la posizione del libro a cui si e' arrivati.</summary>
  private void RememberEbookPage()
  {
    if (ebookRestoring || ebookPath == null || EbookView.Visibility != Visibility.Visible
      || EbookView.ViewingMode == System.Windows.Controls.FlowDocumentReaderViewingMode.Scroll || EbookView.PageCount < 1)
      return;
    // On page 1 nothing is stored, so an earlier saved position is left as it was.
    if (EbookView.PageNumber > 1)
      BookPositions.SetLast(ebookPath, CurrentFraction);
  }

  #endregion

}
