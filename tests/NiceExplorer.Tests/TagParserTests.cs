/*
 * Checks that the tag parser skips what is inside comments, gives br no closing tag, and finds the
 * innermost element around a cursor together with its parent.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class TagParserTests
{
    [Fact]
    public void InnermostFindsTheElementAroundTheCursor()
    {
        string t = "<div><p>hi<br></p><!-- <b> --></div>";
        var nodes = TagParser.Parse(t);
        int at = t.IndexOf("hi");
        var p = TagParser.Innermost(nodes, at, at);
        Assert.NotNull(p);
        Assert.Equal("p", p!.Name);
        Assert.Equal("div", p.Parent!.Name);
        Assert.DoesNotContain(nodes, n => n.Name == "b" || n.Name == "br" && n.CloseStart >= 0);
    }
}
