// Stand-in for AvalonEdit's text model (ICSharpCode.AvalonEdit.Document): the document text, its
// lines (numbered from 1, split at "\r\n", "\n" or "\r") and its changes, grouped for undo.
using System.Collections.ObjectModel;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A stretch of the document.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>One line of the document as it was when it was read; Length leaves out the line break.</summary>
public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
    internal int DelimiterLength { get; }
}

/// <summary>A place in the document: line and column, both counted from 1.</summary>
public readonly struct TextLocation
{
    public TextLocation(int line, int column) { Line = line; Column = column; }
    public int Line { get; }
    public int Column { get; }
}

/// <summary>One replacement, as the undo stack keeps it.</summary>
internal sealed record DocumentChange(int Offset, string Removed, string Inserted);

public sealed class TextDocument
{
    private string text = "";
    private DocumentLine[] lines = [new DocumentLine(1, 0, 0, 0)];
    private int updateDepth;
    private bool changedInUpdate;

    public TextDocument() { UndoStack = new UndoStack(this); }

    public string Text
    {
        get => text;
        set => Replace(0, text.Length, value ?? "");
    }

    public int TextLength => text.Length;
    public int LineCount => lines.Length;
    public IList<DocumentLine> Lines => new ReadOnlyCollection<DocumentLine>(lines);
    public UndoStack UndoStack { get; }

    /// <summary>Raised after every replacement, before the caret and selection move with it.</summary>
    internal event Action<DocumentChange>? Changed;
    /// <summary>Raised once per change, or once at the end of a RunUpdate group.</summary>
    internal event EventHandler? TextChanged;

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > lines.Length)
            throw new ArgumentOutOfRangeException(nameof(number), number, "1 <= number <= " + lines.Length);
        return lines[number - 1];
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        CheckOffset(offset);
        // The last line that starts at or before the offset holds it (its break included).
        int lo = 0, hi = lines.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (lines[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        return lines[lo];
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public string GetText(int offset, int length)
    {
        CheckOffset(offset);
        if (length < 0 || offset + length > text.Length) throw new ArgumentOutOfRangeException(nameof(length));
        return text.Substring(offset, length);
    }

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public void Replace(int offset, int length, string text)
    {
        CheckOffset(offset);
        if (length < 0 || offset + length > this.text.Length) throw new ArgumentOutOfRangeException(nameof(length));
        text ??= "";
        if (length == 0 && text.Length == 0) return;
        var change = new DocumentChange(offset, this.text.Substring(offset, length), text);
        this.text = this.text.Remove(offset, length).Insert(offset, text);
        lines = SplitLines(this.text);
        UndoStack.Push(change);
        Changed?.Invoke(change);
        if (updateDepth > 0) changedInUpdate = true;
        else TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Groups the changes made until the result is disposed into one undo step, and raises
    /// one text change at its end.</summary>
    public IDisposable RunUpdate()
    {
        if (updateDepth++ == 0) { changedInUpdate = false; UndoStack.StartGroup(); }
        return new UpdateScope(this);
    }

    private void EndUpdate()
    {
        if (--updateDepth > 0) return;
        UndoStack.EndGroup();
        if (changedInUpdate) TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class UpdateScope(TextDocument doc) : IDisposable
    {
        private bool done;
        public void Dispose() { if (!done) { done = true; doc.EndUpdate(); } }
    }

    /// <summary>The line break this document already uses, for text that the user adds.</summary>
    internal string NewLine =>
        lines.Length > 1 ? text.Substring(lines[0].EndOffset, lines[0].DelimiterLength) : Environment.NewLine;

    private void CheckOffset(int offset)
    {
        if (offset < 0 || offset > text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "0 <= offset <= " + text.Length);
    }

    private static DocumentLine[] SplitLines(string s)
    {
        var list = new List<DocumentLine>();
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\n' && c != '\r') continue;
            int delim = c == '\r' && i + 1 < s.Length && s[i + 1] == '\n' ? 2 : 1;
            list.Add(new DocumentLine(list.Count + 1, start, i - start, delim));
            i += delim - 1;
            start = i + 1;
        }
        list.Add(new DocumentLine(list.Count + 1, start, s.Length - start, 0));
        return list.ToArray();
    }
}
