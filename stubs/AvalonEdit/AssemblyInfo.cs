// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit): the XAML namespace that lets a window declare
// <avalonEdit:TextEditor .../>, and the namespaces that NiceExplorer names only in using lines.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
[assembly: XmlnsPrefix("http://icsharpcode.net/sharpdevelop/avalonedit", "avalonEdit")]

// A namespace exists for a using line only when a type is declared in it; these hold nothing else.
namespace ICSharpCode.AvalonEdit.Search { internal static class NamespaceMarker { } }
namespace ICSharpCode.AvalonEdit.Folding { internal static class NamespaceMarker { } }
namespace ICSharpCode.AvalonEdit.Highlighting.Xshd { internal static class NamespaceMarker { } }
