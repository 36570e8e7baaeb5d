// Stand-in for AvalonEdit's TextEditor (ICSharpCode.AvalonEdit): the text and code editor control
// that NiceExplorer names in XAML (Editor, PreviewText). It shows a TextArea inside a border and
// gives the text, selection, caret and scrolling calls the program makes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>A place in the text view: line and column, both counted from 1.</summary>
public readonly struct TextViewPosition
{
    public TextViewPosition(int line, int column) { Line = line; Column = column; }
    public int Line { get; }
    public int Column { get; }
}

/// <summary>Editor options. The stand-in makes no links, so the link options only keep what
/// the callers set.</summary>
public sealed class TextEditorOptions
{
    public bool EnableHyperlinks { get; set; } = true;
    public bool EnableEmailHyperlinks { get; set; } = true;
}

public class TextEditor : Control
{
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.ReadOnly = (bool)e.NewValue));

    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.ShowLineNumbers = (bool)e.NewValue));

    public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register(
        nameof(WordWrap), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.WordWrap = (bool)e.NewValue));

    public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
        nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor));

    private readonly Border border;

    static TextEditor()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
    }

    public TextEditor()
    {
        Document = new TextDocument();
        TextArea = new TextArea(Document);
        border = new Border { Child = TextArea };
        foreach (var (target, source) in new[]
        {
            (Border.BackgroundProperty, BackgroundProperty), (Border.BorderBrushProperty, BorderBrushProperty),
            (Border.BorderThicknessProperty, BorderThicknessProperty), (Border.PaddingProperty, PaddingProperty),
        })
            border.SetBinding(target, new Binding { Source = this, Path = new PropertyPath(source) });
        AddVisualChild(border);
        Document.TextChanged += (_, e) => TextChanged?.Invoke(this, e);
    }

    public TextDocument Document { get; }
    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; } = new();

    /// <summary>Raised after the text changed (once for a whole RunUpdate group).</summary>
    public event EventHandler? TextChanged;

    /// <summary>Setting it loads a new text: the undo history starts again from it, the caret goes
    /// to the start and the view to the top.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value ?? "";
            Document.UndoStack.ClearAll();
            TextArea.Caret.Offset = 0;
            TextArea.ClearSelection();
            TextArea.TextView.SetHorizontalOffset(0);
            TextArea.TextView.SetVerticalOffset(0);
            TextArea.TextView.ResetLayout();
        }
    }

    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public bool ShowLineNumbers { get => (bool)GetValue(ShowLineNumbersProperty); set => SetValue(ShowLineNumbersProperty, value); }
    public bool WordWrap { get => (bool)GetValue(WordWrapProperty); set => SetValue(WordWrapProperty, value); }

    /// <summary>The language of the text, or null; the stand-in does not colour it.</summary>
    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
        set => SetValue(SyntaxHighlightingProperty, value);
    }

    /// <summary>Start of the selection, or the caret's offset when nothing is selected.</summary>
    public int SelectionStart => TextArea.SelectionLength > 0 ? TextArea.SelectionStart : TextArea.Caret.Offset;
    public int SelectionLength => TextArea.SelectionLength;
    public string SelectedText => TextArea.SelectionLength > 0 ? Document.GetText(TextArea.SelectionStart, TextArea.SelectionLength) : "";
    public int CaretOffset => TextArea.Caret.Offset;
    public double VerticalOffset => TextArea.TextView.VerticalOffset;

    /// <summary>Selects the text from start on, with the caret at its end.</summary>
    public void Select(int start, int length)
    {
        if (start < 0 || length < 0 || start + length > Document.TextLength)
            throw new ArgumentOutOfRangeException(nameof(start), start, "the selection must lie in the document");
        TextArea.Caret.Offset = start + length;
        TextArea.SetSelection(start, length);
    }

    public void ScrollToLine(int line) => TextArea.TextView.ScrollToLine(line);

    /// <summary>Brings a line into view, and its column too when the view is laid out.</summary>
    public void ScrollTo(int line, int column)
    {
        var view = TextArea.TextView;
        view.ScrollToLine(line);
        if (view.ViewportHeight <= 0) return;
        var dl = Document.GetLineByNumber(line);
        view.MakeVisible(view.GetCaretRect(dl.Offset + Math.Clamp(column - 1, 0, dl.Length)));
    }

    public void ScrollToVerticalOffset(double offset) => TextArea.TextView.SetVerticalOffset(offset);

    /// <summary>The line and column under a point given relative to the editor; null past the
    /// end of the text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        var view = TextArea.TextView;
        var p = TranslatePoint(point, view);
        double y = p.Y + view.VerticalOffset;
        if (y < 0 || y >= view.ExtentHeight) return null;
        var loc = Document.GetLocation(view.GetOffsetFromPoint(new Point(p.X + view.HorizontalOffset, y)));
        return new TextViewPosition(loc.Line, loc.Column);
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => border;
    protected override Size MeasureOverride(Size constraint) { border.Measure(constraint); return border.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { border.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    // Focus given to the editor goes on to its text area, which takes the keyboard.
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) TextArea.Focus();
    }
}
