// Stand-in for AvalonEdit's Caret (ICSharpCode.AvalonEdit.Editing): where typing goes, as a
// document offset and as line and column counted from 1.
namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Caret
{
    private readonly TextArea area;
    private int offset;

    internal Caret(TextArea area) { this.area = area; }

    /// <summary>Setting it moves the caret (clamped to the document) and leaves the selection.</summary>
    public int Offset
    {
        get => offset;
        set
        {
            value = Math.Clamp(value, 0, area.Document.TextLength);
            if (value == offset) return;
            offset = value;
            area.CaretMoved();
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int Line => area.Document.GetLineByOffset(offset).LineNumber;
    public int Column => offset - area.Document.GetLineByOffset(offset).Offset + 1;

    public event EventHandler? PositionChanged;
}
