using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

/// <summary>
/// Web search for Nicy and the process scan. It queries a search service that answers in JSON (the
/// SearXNG API: <c>GET {address}/search?q=...&amp;format=json</c>, with <c>results[]</c> of title,
/// url and content). The address is in the settings (<see cref="AppSettings.WebSearchUrl"/>) or in
/// the NICE_SEARCH_URL environment variable, which wins. It returns the numbered lines
/// "1. title: snippet (url)" and, when asked, the text of the first pages; null with no service,
/// no results, or when the search fails.
/// </summary>
public static class WebSearch
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const int MaxResults = 8, PagesRead = 2, PageChars = 1500;

    /// <summary>A network is available (an interface up other than loopback).</summary>
    public static bool IsOnline => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

    private static string? Endpoint =>
        Environment.GetEnvironmentVariable("NICE_SEARCH_URL") is { Length: > 0 } overrideUrl
            ? overrideUrl
            : AppSettingsStore.Load().WebSearchUrl;

    /// <summary>
    /// Searches <paramref name="query"/>. With <paramref name="readPages"/> it also downloads the
    /// first pages found and adds their text below the results, for whoever answers from them.
    /// </summary>
    public static async Task<string?> SearchAsync(string query, CancellationToken ct, bool readPages)
    {
        query = query.Trim();
        if (query.Length == 0 || Endpoint is not { Length: > 0 } ep) return null;
        try
        {
            var json = await http.GetStringAsync(ep.TrimEnd('/') + "/search?format=json&q=" + Uri.EscapeDataString(query), ct);
            var results = Parse(json);
            if (results.Count == 0) return null;
            var sb = new StringBuilder($"Risultati della ricerca per \"{query}\":\n");
            for (int i = 0; i < results.Count; i++)
            {
                var (title, url, snippet) = results[i];
                sb.Append(i + 1).Append(". ").Append(title);
                if (snippet.Length > 0) sb.Append(": ").Append(snippet);
                sb.Append(" (").Append(url).Append(")\n");
            }
            if (readPages)
                for (int i = 0; i < Math.Min(PagesRead, results.Count); i++)
                    if (await PageTextAsync(results[i].Url, ct) is { Length: > 0 } page)
                        sb.Append($"\nDalla pagina {i + 1} ({results[i].Url}):\n").Append(page).Append('\n');
            return sb.ToString().TrimEnd();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Results with a usable http(s) address, at most <see cref="MaxResults"/>; titles and snippets
    /// lose markup and entities, and a result without a title is named after its address.
    /// </summary>
    private static List<(string Title, string Url, string Snippet)> Parse(string json)
    {
        var list = new List<(string, string, string)>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var res) || res.ValueKind != JsonValueKind.Array) return list;
        foreach (var r in res.EnumerateArray())
        {
            string Str(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var url = Str("url").Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) continue;
            // The same page often comes back from several engines; it is listed once.
            if (list.Any(x => x.Item2 == url)) continue;
            var title = Clean(Str("title"));
            list.Add((title.Length > 0 ? title : u.Host, url, Clean(Str("content"))));
            if (list.Count == MaxResults) break;
        }
        return list;
    }

    private static readonly Regex Blocks = new(@"<(script|style|noscript|head)\b.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Tags = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>Markup to plain text on one line: tags out, entities decoded, blanks collapsed.</summary>
    private static string Clean(string html) =>
        Spaces.Replace(WebUtility.HtmlDecode(Tags.Replace(Blocks.Replace(html, " "), " ")), " ").Trim();

    /// <summary>The readable text of a page, cut at a word near <see cref="PageChars"/>; null when it fails.</summary>
    private static async Task<string?> PageTextAsync(string url, CancellationToken ct)
    {
        try
        {
            var text = Clean(await http.GetStringAsync(url, ct));
            if (text.Length <= PageChars) return text;
            int cut = text.LastIndexOf(' ', PageChars);
            return text[..(cut > PageChars / 2 ? cut : PageChars)] + "...";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
