// Stand-in for AvalonEdit's UndoStack (ICSharpCode.AvalonEdit.Document): the document's changes in
// undo steps, and the mark of the step that matches the file on disk (the editor's dirty state).
namespace ICSharpCode.AvalonEdit.Document;

public sealed class UndoStack
{
    private sealed class Step
    {
        public readonly List<DocumentChange> Changes = new();
        public int State;     // a number no other step content had: it names the document's state
        public bool Typing;   // made of typed characters, so the next typed one may join it
    }

    private readonly TextDocument doc;
    private readonly List<Step> undo = new(), redo = new();
    private Step? open;
    private bool applying;
    private int lastState, originalState;

    internal UndoStack(TextDocument doc) { this.doc = doc; }

    /// <summary>Set by the text area while it inserts a typed character.</summary>
    internal bool Typing { get; set; }

    // State 0 is the empty stack.
    private int CurrentState => undo.Count == 0 ? 0 : undo[^1].State;

    /// <summary>True while the document is at the step marked as the file on disk, including after
    /// undoing or redoing back to it.</summary>
    public bool IsOriginalFile => CurrentState == originalState;

    public void MarkAsOriginalFile() => originalState = CurrentState;

    internal bool CanUndo => undo.Count > 0 && open == null;
    internal bool CanRedo => redo.Count > 0 && open == null;

    internal void StartGroup() => open = new Step();

    internal void EndGroup()
    {
        var step = open;
        open = null;
        if (step != null && step.Changes.Count > 0) Add(step);
    }

    internal void Push(DocumentChange change)
    {
        if (applying) return;
        if (open != null) { open.Changes.Add(change); return; }
        // A typed character joins the typing step right before it, unless that step is the one
        // marked as saved (joining would change the saved state without it being noticed).
        if (Typing && change.Removed.Length == 0 && redo.Count == 0 && undo.Count > 0
            && undo[^1] is { Typing: true } last && last.State != originalState
            && last.Changes[^1] is var prev && prev.Offset + prev.Inserted.Length == change.Offset)
        {
            last.Changes.Add(change);
            last.State = ++lastState;
            return;
        }
        var step = new Step { Typing = Typing };
        step.Changes.Add(change);
        Add(step);
    }

    private void Add(Step step)
    {
        step.State = ++lastState;
        undo.Add(step);
        redo.Clear();
    }

    /// <summary>Undoes the last step; returns the offset where it ended, or -1 when there was none.</summary>
    internal int Undo()
    {
        if (!CanUndo) return -1;
        var step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        redo.Add(step);
        Apply(() =>
        {
            for (int i = step.Changes.Count - 1; i >= 0; i--)
            {
                var c = step.Changes[i];
                doc.Replace(c.Offset, c.Inserted.Length, c.Removed);
            }
        });
        return step.Changes[0].Offset + step.Changes[0].Removed.Length;
    }

    /// <summary>Redoes the last undone step; returns the offset where it ended, or -1.</summary>
    internal int Redo()
    {
        if (!CanRedo) return -1;
        var step = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        undo.Add(step);
        Apply(() =>
        {
            foreach (var c in step.Changes) doc.Replace(c.Offset, c.Removed.Length, c.Inserted);
        });
        var lastChange = step.Changes[^1];
        return lastChange.Offset + lastChange.Inserted.Length;
    }

    private void Apply(Action replay)
    {
        applying = true;
        try { using (doc.RunUpdate()) replay(); }
        finally { applying = false; }
    }

    /// <summary>Forgets every step; the text as it is now counts as the file on disk.</summary>
    internal void ClearAll()
    {
        undo.Clear();
        redo.Clear();
        originalState = 0;
    }
}
