using System.Collections.Generic;

namespace NiceExplorer.Services;

public sealed record InfoLine(string Label, string Value);
/// <summary>
/// Links and NicyAsks are get-only and start empty; callers add items to them but cannot replace
/// the lists.
/// </summary>
public sealed record InfoSection(string Title, List<InfoLine> Lines)
{
    /// <summary>Link extra sotto le righe.</summary>
    public List<(string Url, string Text)> Links { get; } = new();
    /// <summary>Righe con un bottone: (testo della domanda "Chiedi a Nicy", Label, Value).</summary>
    public List<(string Question, string Label, string Value)> NicyAsks { get; } = new();
}
