/*
 * Checks how WebSearch turns a local SearchService's answer into text. Each search points
 * WebSearch at that server through NICE_SEARCH_URL and clears it afterwards, covering formatting,
 * page reading, and null for failing or empty searches.
 */
using NiceExplorer.Services;
using SearchServer;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>
/// xUnit runs one collection's tests one at a time, so no other test in it swaps the process-wide
/// variable mid-search.
/// </summary>
[Collection("search setting")]
public class WebSearchTests
{
    /// <summary>
    /// The titles carry an entity and markup, and one page hides its keyword in a script, so the
    /// expected text shows all three are stripped.
    /// </summary>
    private static readonly Page[] Pages =
    {
        new("Gatti &amp; cani", "<html><head><title>x</title></head><body><p>I gatti dormono molto.</p></body></html>"),
        new("<b>svchost.exe</b> process", "<html><head><script>var svchost = 1;</script></head><body><h1>svchost</h1>" +
            "<p>Svchost is a legitimate Windows process. A svchost outside System32 is malware.</p></body></html>"),
        new("Malware list", "<p>Known malware names. Some malware hides as a Windows process.</p>"),
    };

    private static async Task<string?> Search(string query, bool readPages, string? url)
    {
        // Null removes the variable, and the finally does so even when the search throws.
        Environment.SetEnvironmentVariable("NICE_SEARCH_URL", url);
        try { return await WebSearch.SearchAsync(query, CancellationToken.None, readPages); }
        finally { Environment.SetEnvironmentVariable("NICE_SEARCH_URL", null); }
    }

    [Fact]
    public async Task ResultsBecomeNumberedLinesInTheServiceOrder()
    {
        using var server = new SearchService(Pages);
        var r = await Search("svchost process malware", false, server.Url);
        var lines = r!.Split('\n');
        Assert.Equal("Risultati della ricerca per \"svchost process malware\":", lines[0]);
        // The title loses its <b> tags, and the link names the page's index in Pages.
        Assert.Equal($"1. svchost.exe process: svchost Svchost is a legitimate Windows process. ({server.Url}/page/1)", lines[1]);
        Assert.StartsWith("2. Malware list: ", lines[2]);
        Assert.Equal(3, lines.Length);
        // nothing about the query: no results, so no text at all
        Assert.Null(await Search("zebra", false, server.Url));
    }

    [Fact]
    public async Task ReadingPagesAddsTheirTextWithoutMarkupOrScripts()
    {
        using var server = new SearchService(Pages);
        var r = await Search("gatti", true, server.Url);
        Assert.Equal($"1. Gatti & cani: I gatti dormono molto. ({server.Url}/page/0)", r!.Split('\n')[1]);
        Assert.EndsWith($"Dalla pagina 1 ({server.Url}/page/0):\nI gatti dormono molto.", r);
        var s = await Search("svchost", true, server.Url);
        Assert.Contains("svchost Svchost is a legitimate Windows process.", s);
        Assert.DoesNotContain("var svchost", s);
    }

    [Fact]
    public async Task NoServiceOrAFailingOneGivesNull()
    {
        using var server = new SearchService(Pages);
        // A path the server doesn't answer gives null, not an exception.
        Assert.Null(await Search("svchost", false, server.Url + "/missing"));
        Assert.Null(await Search("svchost", false, null));
    }
}
