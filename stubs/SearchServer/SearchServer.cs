// Stand-in for the web search service that NiceExplorer's WebSearch queries (an instance of
// SearXNG or a compatible service: GET /search?q=...&format=json answering results[] with title,
// url and content). No search service can be reached here, so this small server answers on
// 127.0.0.1 at an ephemeral port from the pages it is given: it ranks them by the query words
// they contain, takes the snippet from the sentence that holds most of them, and serves each
// page itself at /page/N. Run by hand, it serves the .html, .htm and .txt files of a folder:
// dotnet run --project stubs/SearchServer -- FOLDER
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SearchServer;

public sealed record Page(string Title, string Html);

public sealed class SearchService : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly IReadOnlyList<Page> pages;

    /// <summary>Base address to put in the search setting, e.g. http://127.0.0.1:40123.</summary>
    public string Url { get; }

    public SearchService(IReadOnlyList<Page> pages)
    {
        this.pages = pages;
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient c;
            try { c = await listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    private async Task Serve(TcpClient c)
    {
        using (c)
        {
            var s = c.GetStream();
            var reader = new StreamReader(s, Encoding.ASCII);
            var request = await reader.ReadLineAsync() ?? "";
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            var target = request.Split(' ') is { Length: >= 2 } parts ? parts[1] : "/";
            var (status, type, body) = Answer(new Uri(new Uri(Url), target));
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(head));
            await s.WriteAsync(bytes);
        }
    }

    private (string, string, string) Answer(Uri u)
    {
        if (u.AbsolutePath.StartsWith("/page/") && int.TryParse(u.AbsolutePath[6..], out int n) && n >= 0 && n < pages.Count)
            return ("200 OK", "text/html", pages[n].Html);
        if (u.AbsolutePath != "/search") return ("404 Not Found", "text/plain", "not found");
        var q = Query(u.Query, "q");
        if (Query(u.Query, "format") != "json") return ("403 Forbidden", "text/plain", "format not allowed");
        var words = Words(q).Distinct().ToList();
        var hits = pages.Select((p, i) =>
            {
                var body = Regex.Replace(p.Html, @"<(head|script|style)\b.*?</\1>", " ", RegexOptions.Singleline);
                var text = Regex.Replace(Regex.Replace(body, "<[^>]*>", " "), @"\s+", " ").Trim();
                var all = Words(p.Title + " " + text).ToHashSet();
                return (i, p, text, score: words.Count(all.Contains));
            })
            .Where(h => h.score > 0).OrderByDescending(h => h.score).ThenBy(h => h.i)
            .Select(h => new
            {
                title = h.p.Title,
                url = $"{Url}/page/{h.i}",
                content = Regex.Split(h.text, @"(?<=[.!?])\s+").OrderByDescending(st => Words(st).Distinct().Count(words.Contains)).First(),
            });
        return ("200 OK", "application/json", JsonSerializer.Serialize(new { query = q, results = hits }));
    }

    private static IEnumerable<string> Words(string t) =>
        Regex.Matches(t.ToLowerInvariant(), @"\w+").Select(m => m.Value);

    private static string Query(string query, string key) =>
        query.TrimStart('?').Split('&').Select(kv => kv.Split('=', 2))
             .Where(kv => kv[0] == key).Select(kv => Uri.UnescapeDataString(kv.Length > 1 ? kv[1].Replace('+', ' ') : ""))
             .FirstOrDefault() ?? "";

    public void Dispose() => listener.Stop();

    public static void Main(string[] args)
    {
        var files = Directory.EnumerateFiles(args.Length > 0 ? args[0] : ".")
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".html" or ".htm" or ".txt").Order().ToList();
        using var server = new SearchService(files.Select(f =>
        {
            var text = File.ReadAllText(f);
            var title = Regex.Match(text, @"<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return new Page(title.Success ? title.Groups[1].Value.Trim() : Path.GetFileNameWithoutExtension(f), text);
        }).ToList());
        Console.WriteLine($"{files.Count} pages. NICE_SEARCH_URL={server.Url}  (Enter stops)");
        Console.ReadLine();
    }
}
