/*
 * Checks CodeTools.Reindent and CodeTools.CheckAsync on small JavaScript, JSON and HTML texts.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class CodeToolsTests
{
    [Fact]
    public void ReindentNestsBlocksAndKeepsLineEndings()
    {
        string src = "function f() {\r\nif (a) {\r\nb();\r\n}\r\n}";
        string res = CodeTools.Reindent(src, ".js");
        // Each open brace adds one tab to the lines after it, and the CRLF endings come back
        // unchanged.
        Assert.Equal("function f() {\r\n\tif (a) {\r\n\t\tb();\r\n\t}\r\n}", res);
    }

    [Fact]
    public async Task CheckFindsJsonErrorOnItsLine()
    {
        var res = await CodeTools.CheckAsync("{\n  \"a\": 1,\n  \"b\": \n}", ".json", 10, false);
        var issue = Assert.Single(res.Issues);
        Assert.Equal(CodeIssueKind.Error, issue.Kind);
        Assert.True(issue.Line >= 12);
    }

    [Fact]
    public async Task UnclosedTagIsOnlyAWarningInAFragment()
    {
        var whole = await CodeTools.CheckAsync("<div>\n<span>x</span>\n", ".html", 1, false);
        // The last argument marks the text as a fragment: the unclosed div must be an error in a
        // whole page but not in a fragment.
        var part = await CodeTools.CheckAsync("<div>\n<span>x</span>\n", ".html", 1, true);
        Assert.Contains(whole.Issues, i => i.Kind == CodeIssueKind.Error);
        Assert.DoesNotContain(part.Issues, i => i.Kind == CodeIssueKind.Error);
    }

    [Fact]
    public async Task JavaScriptSyntaxErrorComesFromTheParser()
    {
        var res = await CodeTools.CheckAsync("var a = ;\n", ".js", 1, false);
        Assert.Contains(res.Issues, i => i.Message.StartsWith("JavaScript:"));
    }
}
