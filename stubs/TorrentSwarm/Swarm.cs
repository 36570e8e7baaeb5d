// Stand-in for a BitTorrent engine (joining a torrent's swarm and receiving its content). No
// engine is served here, so this one takes the content from the magnet's web seeds ("ws=", plain
// HTTP sources of the same file) and reports that no peers were found when the link has none.
using System.Net.Http.Headers;

namespace TorrentSwarm;

/// <summary>No source of the content could be reached.</summary>
public sealed class NoPeersException(string message) : Exception(message);

/// <summary>A joined torrent: its name and size, and a stream of its content.</summary>
public sealed class Swarm
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Uri source;
    /// <summary>The torrent's name (a file name).</summary>
    public string Name { get; }
    /// <summary>Total bytes, or -1 when the source does not say.</summary>
    public long Length { get; }
    /// <summary>Where the content comes from, for the log.</summary>
    public string Source => source.Host + ":" + source.Port;

    private Swarm(Uri source, string name, long length)
    {
        this.source = source;
        Name = name;
        Length = length;
    }

    /// <summary>Joins the torrent: the first web seed that answers gives the name and size.
    /// <paramref name="name"/> is the name the link suggests, used for a web seed that names a
    /// folder.</summary>
    public static async Task<Swarm> JoinAsync(string infoHash, string? name, IReadOnlyList<string> webSeeds,
                                              CancellationToken ct)
    {
        Exception? last = null;
        foreach (var ws in webSeeds)
        {
            if (!Uri.TryCreate(ws.EndsWith('/') && name != null ? ws + Uri.EscapeDataString(name) : ws,
                               UriKind.Absolute, out var uri)) continue;
            try
            {
                using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                var file = Uri.UnescapeDataString(uri.Segments[^1]);
                return new Swarm(uri, file.Length > 0 && file != "/" ? file : name ?? infoHash,
                                 resp.Content.Headers.ContentLength ?? -1);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { last = ex; }
        }
        throw new NoPeersException(webSeeds.Count == 0
            ? "Nessun peer trovato per questo torrent."
            : "Nessun peer trovato per questo torrent (" + last?.Message + ").");
    }

    /// <summary>The content from byte <paramref name="offset"/> on.</summary>
    public async Task<Stream> OpenAsync(long offset, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, source);
        if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
        var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var s = await resp.Content.ReadAsStreamAsync(ct);
        // A source that ignores the range sends everything: the bytes already held are skipped.
        if (offset > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            var skip = new byte[64 * 1024];
            for (long left = offset; left > 0;)
            {
                int n = await s.ReadAsync(skip.AsMemory(0, (int)Math.Min(skip.Length, left)), ct);
                if (n == 0) break;
                left -= n;
            }
        }
        return s;
    }
}
