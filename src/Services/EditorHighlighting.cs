using ICSharpCode.AvalonEdit.Highlighting;

namespace NiceExplorer.Services;

/// <summary>Linguaggio di un file di testo per l'editor, scelto dall'estensione.</summary>
public static class EditorHighlighting
{
    private sealed record Definition(string Name) : IHighlightingDefinition;

    // Each language with the extensions written in it.
    private static readonly (string Name, string Extensions)[] Languages =
    {
        ("C#", ".cs"), ("JavaScript", ".js .mjs .cjs .jsx"), ("TypeScript", ".ts .tsx"),
        ("HTML", ".html .htm .xhtml .shtml .vue"), ("ASP/XHTML", ".asp .aspx"), ("CSS", ".css .scss .less"),
        ("PHP", ".php .phtml .inc"), ("ColdFusion", ".cfm .cfml .cfc"), ("XML", ".xml .xsl .xslt .svg .xaml"),
        ("JSON", ".json"), ("Python", ".py"), ("PowerShell", ".ps1"), ("SQL", ".sql"), ("Batch", ".bat .cmd"),
        ("Shell", ".sh"), ("MarkDown", ".md .markdown"), ("INI", ".ini .cfg .conf"), ("YAML", ".yaml .yml"),
    };

    private static readonly Dictionary<string, IHighlightingDefinition> ByExtension = Languages
        .SelectMany(l => { IHighlightingDefinition def = new Definition(l.Name); return l.Extensions.Split(' ').Select(ext => (ext, def)); })
        .ToDictionary(p => p.ext, p => p.def, StringComparer.OrdinalIgnoreCase);

    /// <summary>The language of files with this extension (".cs" or "cs"), or null for plain text.</summary>
    public static IHighlightingDefinition? ForExtension(string ext)
    {
        if (string.IsNullOrEmpty(ext)) return null;
        return ByExtension.GetValueOrDefault(ext.StartsWith('.') ? ext : "." + ext);
    }
}
