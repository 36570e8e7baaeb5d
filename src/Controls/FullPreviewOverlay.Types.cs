/*
 * Helper types and small methods for the preview overlay's editor and table views. Two AvalonEdit
 * renderers style the editor: one enlarges, bolds and colors heading lines according to a level
 * callback, and the other paints full-width background bands for a set of line numbers. A
 * change-notifying counter and a multi-value converter decide whether a table cell matches the
 * current highlight query. A normalizer collapses whitespace while recording each kept character's
 * source range. The instance methods tie undo state to the dirty flag and turn offsets into
 * highlighted lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay
{
    private sealed record Chapter(int Line, int Level, string Title);
    // Rendering: evidenzia in rosso/blu/verde i titoli dei capitoli (#, ##, ###).
    private sealed class HeadingColorizer : ICSharpCode.AvalonEdit.Rendering.DocumentColorizingTransformer
    {
        /// <summary>
        /// Maps a 1-based line number to a heading level, where zero or a negative value means the
        /// line is not a heading.
        /// </summary>
        private readonly Func<int, int> levelOf;
        public HeadingColorizer(Func<int, int> levelOf) { this.levelOf = levelOf; }
        protected override void ColorizeLine(DocumentLine line)
        {
            int lvl = levelOf(line.LineNumber);
            // Non-heading lines and empty lines are left untouched.
            if (lvl <= 0 || line.Length == 0) return;
            // Size factor by level: 1 gives 1.75, 2 gives 1.45, 3 gives 1.25 and any deeper level
            // gives 1.12. For example, a 14-unit run at level 2 becomes 20.3. Levels of 4 and
            // above are bolded and enlarged but keep the default color.
            double mult = lvl == 1 ? 1.75 : lvl == 2 ? 1.45 : lvl == 3 ? 1.25 : 1.12;
            ChangeLinePart(line.Offset, line.EndOffset, el =>
            {
                var p = el.TextRunProperties;
                p.SetFontRenderingEmSize(p.FontRenderingEmSize * mult);
                var tf = p.Typeface;
                p.SetTypeface(new Typeface(tf.FontFamily, tf.Style, FontWeights.Bold, tf.Stretch));
                if (lvl == 1) p.SetForegroundBrush(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)));
                else if (lvl == 2) p.SetForegroundBrush(new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)));
                else if (lvl == 3) p.SetForegroundBrush(new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x4F)));
            });
        }
    }
    // Evidenzia l'intera riga dei segnalibri nell'editor (sfondo colorato).
    private sealed class TagLineRenderer : ICSharpCode.AvalonEdit.Rendering.IBackgroundRenderer
    {
        /// <summary>
        /// Holds 1-based line numbers, and the set collapses duplicate additions.
        /// </summary>
        public readonly HashSet<int> Lines = new();
        // Brush frozen condiviso, costruito una volta sola: niente allocazioni
        // per frame durante lo scroll dei segnalibri.
        private static Brush Frozen(Brush b) { b.Freeze(); return b; }
        private static readonly Brush Fill = Frozen(new SolidColorBrush(Color.FromArgb(0x50, 0x3A, 0x86, 0xFF)));
        public ICSharpCode.AvalonEdit.Rendering.KnownLayer Layer => ICSharpCode.AvalonEdit.Rendering.KnownLayer.Background;
        public void Draw(ICSharpCode.AvalonEdit.Rendering.TextView tv, System.Windows.Media.DrawingContext dc)
        {
            if (Lines.Count == 0 || tv.Document == null) return;
            foreach (int ln in Lines)
            {
                // Line numbers that are stale after the document shrinks are skipped, so
                // GetLineByNumber is never asked for a line that does not exist.
                if (ln < 1 || ln > tv.Document.LineCount) continue;
                DocumentLine dl = tv.Document.GetLineByNumber(ln);
                foreach (Rect r in ICSharpCode.AvalonEdit.Rendering.BackgroundGeometryBuilder.GetRectsForSegment(tv, dl))
                    dc.DrawRectangle(Fill, null, new Rect(0, r.Top, Math.Max(tv.ActualWidth, r.Right), r.Height));
            }
        }
    }

    // Versione dei risultati di ricerca: cambia per far ricalcolare le evidenziazioni.
    private sealed class HitVersion : INotifyPropertyChanged
    {
        private int v;
        public int Version
        {
            get => v;
            // The event is raised on every assignment, even when the value is unchanged, so
            // bindings on Version re-run their converter whenever it is set.
            set { v = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Version")); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // Vero se la cella della tabella contiene il testo cercato.
    private sealed class HitConverter : IMultiValueConverter
    {
        private readonly FullPreviewOverlay owner;
        public HitConverter(FullPreviewOverlay o) { owner = o; }
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string q = owner.highlightQuery;
            // Expects the row in values[0] and the cell in values[1]. An empty query or values of
            // any other shape give false, which means no highlight.
            if (string.IsNullOrEmpty(q) || values.Length < 2 || values[0] is not DataRowView row || values[1] is not DataGridCell cell) return false;
            // The grid column position is used as the DataTable column index, and the range check
            // drops grid columns beyond the table's own.
            int col = owner.TableContent.Columns.IndexOf(cell.Column);
            // A non-string cell value becomes null through the as cast before it reaches Has.
            return col >= 0 && col < row.Row.Table.Columns.Count && Has(row[col] as string, q);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    // Aggiunge un carattere al testo normalizzato (spazi compressi in uno solo),
    // ricordando da dove a dove veniva nel testo originale.
    private static void AppendNormalized(char c, int start, int end, ref (System.Text.StringBuilder sb, List<int> st, List<int> en) map)
    {
        // Leading whitespace is dropped and each run of whitespace becomes one space, so "a \t b"
        // yields "a b". Skipped characters add no entries, so sb, st and en always stay the same
        // length.
        if (char.IsWhiteSpace(c))
        {
            if (map.sb.Length == 0 || map.sb[map.sb.Length - 1] == ' ') return;
            c = ' ';
        }
        map.sb.Append(c);
        map.st.Add(start);
        map.en.Add(end);
    }

    private void SyncDirtyWithUndo()
    {
        if (loadingEditor || !editorEditable) return;
        // Dopo l'annullamento dell'ultima modifica il documento torna allo stato salvato.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (loadingEditor || !editorEditable) return;
            bool d = !Editor.Document.UndoStack.IsOriginalFile;
            // SetDirty is called only when the undo-derived state differs from the current flag.
            if (d != dirty) SetDirty(d);
        }), DispatcherPriority.Background);
    }

    private void AddTagLine(int off, TextDocument doc)
    {
        // An offset equal to TextLength is accepted as the end position and maps to the last line.
        if (off < 0 || off > doc.TextLength) return;
        tagRenderer.Lines.Add(doc.GetLineByOffset(off).LineNumber);
    }

    private sealed record ClassHit(string File, int Offset, int Length, int Line, string LineText);

    private sealed class HField { public TextBox Box = null!; public ComboBox Combo = null!; public bool Changed; public string Target = "", Prop = ""; }

    private sealed record PeFontItem(string Name, string File)
    {
        /// <summary>
        /// Returning Name lets controls that display the item's text show the font name instead of
        /// the record's default printed form.
        /// </summary>
        public override string ToString() => Name;
    }
}
