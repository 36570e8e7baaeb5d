// Stand-in for AvalonEdit's IHighlightingDefinition (ICSharpCode.AvalonEdit.Highlighting): the
// language an editor's text is written in, known by its name.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
}
