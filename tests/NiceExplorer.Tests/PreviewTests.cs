/*
 * Checks two preview helpers: whether an SVG file animates, and which highlighting a text file
 * gets from its extension.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class PreviewTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-svg").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Svg(string body)
    {
        // A GUID name keeps each written SVG apart from the others in the test's folder.
        string p = Path.Combine(dir, Guid.NewGuid() + ".svg");
        File.WriteAllText(p, "<svg xmlns='http://www.w3.org/2000/svg' width='10' height='10'>" + body + "</svg>");
        return p;
    }

    [Fact]
    public void AnimatedSvgIsToldFromAStillOne()
    {
        Assert.True(SvgRender.IsAnimated(Svg("<rect width='5' height='5'><animate attributeName='x' to='5' dur='1s'/></rect>")));
        Assert.True(SvgRender.IsAnimated(Svg("<rect width='5' height='5'><set attributeName='fill' to='red'/></rect>")));
        Assert.True(SvgRender.IsAnimated(Svg("<style>@keyframes spin { to { transform: rotate(1turn) } }</style>")));
        // The setting element starts with "set" but must not count, and a missing file gives false
        // rather than throwing.
        Assert.False(SvgRender.IsAnimated(Svg("<rect width='5' height='5' fill='red'/><setting/>")));
        Assert.False(SvgRender.IsAnimated(Path.Combine(dir, "manca.svg")));
    }

    [Fact]
    public void TextPreviewLanguageComesFromTheExtension()
    {
        // The extension matches in any case, with or without its dot; plain-text and empty
        // extensions get no highlighting.
        Assert.Equal("C#", EditorHighlighting.ForExtension(".CS")?.Name);
        Assert.Equal("JSON", EditorHighlighting.ForExtension("json")?.Name);
        Assert.Equal("HTML", EditorHighlighting.ForExtension(".htm")?.Name);
        Assert.Null(EditorHighlighting.ForExtension(".txt"));
        Assert.Null(EditorHighlighting.ForExtension(""));
    }
}
