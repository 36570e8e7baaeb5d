using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

/// <summary>
/// Scaricamento diretto: un file da un indirizzo, oppure tutte le immagini di una pagina in una
/// cartella col nome della pagina. Usa il limite di banda condiviso.
/// </summary>
public static class DirectDownloader
{
    private static readonly HttpClient http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Many sites refuse requests that carry no browser-like agent.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) NiceExplorer");
        return c;
    }

    /// <summary>Scarica <paramref name="uri"/> in <paramref name="dest"/> e restituisce il file creato.
    /// <paramref name="onFile"/> riceve il file appena si sa dove va scritto; fraction va da 0 a 1.</summary>
    public static async Task<string> DownloadFileAsync(Uri uri, string dest, Action<string> onFile,
                                                       Action<double> fraction, CancellationToken ct)
    {
        Directory.CreateDirectory(dest);
        var file = await SaveAsync(uri, dest, false, onFile, fraction, ct);
        fraction(1);
        return file;
    }

    /// <summary>Scarica ogni immagine che la pagina mostra o collega in una cartella nuova dentro
    /// <paramref name="dest"/>, col titolo della pagina. Restituisce la cartella e quante immagini
    /// sono state salvate o non sono riuscite.</summary>
    public static async Task<(string folder, int saved, int failed)> DownloadImagesAsync(Uri page, string dest,
        Action<string> onFolder, Action<double> fraction, CancellationToken ct)
    {
        using var resp = await http.GetAsync(page, ct);
        resp.EnsureSuccessStatusCode();
        string html = await resp.Content.ReadAsStringAsync(ct);
        // Relative links resolve against the address reached after redirects.
        var images = ImageLinks(html, resp.RequestMessage?.RequestUri ?? page);
        if (images.Count == 0) throw new InvalidOperationException("Nella pagina non ho trovato immagini.");

        var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string name = YoutubeDownloader.SafeName(title.Success && WebUtility.HtmlDecode(title.Groups[1].Value).Trim() is { Length: > 0 } t
            ? Regex.Replace(t, @"\s+", " ") : page.Host);
        string folder = Path.Combine(dest, name);
        for (int n = 2; Directory.Exists(folder) || File.Exists(folder); n++) folder = Path.Combine(dest, $"{name} ({n})");
        Directory.CreateDirectory(folder);
        onFolder(folder);

        int saved = 0, failed = 0;
        for (int i = 0; i < images.Count; i++)
        {
            try
            {
                await SaveAsync(images[i], folder, true, _ => { }, _ => { }, ct);
                saved++;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { failed++; }
            fraction((i + 1) / (double)images.Count);
        }
        return (folder, saved, failed);
    }

    /// <summary>
    /// Image addresses in the page, absolute and each once, in page order: the src and data-src
    /// (lazy loading) of every img tag and every link to an image file. Inline data: images are
    /// left out.
    /// </summary>
    private static List<Uri> ImageLinks(string html, Uri pageUri)
    {
        var baseTag = Regex.Match(html, @"<base\b[^>]*\bhref\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        if (baseTag.Success && Uri.TryCreate(pageUri, WebUtility.HtmlDecode(baseTag.Groups[1].Value), out var b)) pageUri = b;
        var found = new List<Uri>();
        foreach (Match tag in Regex.Matches(html, @"<(img|a)\b[^>]*>", RegexOptions.IgnoreCase))
        {
            bool img = tag.Groups[1].Value.Equals("img", StringComparison.OrdinalIgnoreCase);
            foreach (Match a in Regex.Matches(tag.Value, img ? @"\b(?:data-)?src\s*=\s*[""']([^""']+)[""']"
                                                             : @"\bhref\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase))
            {
                string link = WebUtility.HtmlDecode(a.Groups[1].Value.Trim());
                if (!img && !Regex.IsMatch(link, @"\.(jpe?g|png|gif|webp|bmp|avif|tiff?)([?#]|$)", RegexOptions.IgnoreCase)) continue;
                if (Uri.TryCreate(pageUri, link, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                    && !found.Contains(u))
                    found.Add(u);
            }
        }
        return found;
    }

    /// <summary>
    /// Downloads one address into <paramref name="folder"/> under the name the server gives
    /// (Content-Disposition) or the one in the address, never over an existing file. With
    /// <paramref name="imageOnly"/> an answer that is not an image fails. A partial file is
    /// deleted when the download fails.
    /// </summary>
    private static async Task<string> SaveAsync(Uri uri, string folder, bool imageOnly, Action<string> onFile,
                                                Action<double> fraction, CancellationToken ct)
    {
        HttpResponseMessage resp;
        // A server that does not answer in time ends in a cancel too: that one is a failure.
        try { resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw new TimeoutException("Il server non risponde.", ex); }
        using var _ = resp;
        resp.EnsureSuccessStatusCode();
        string? type = resp.Content.Headers.ContentType?.MediaType;
        if (imageOnly && type?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
            throw new InvalidDataException("non e' un'immagine: " + uri);

        var cd = resp.Content.Headers.ContentDisposition;
        string name = (cd?.FileNameStar ?? cd?.FileName)?.Trim('"', ' ') is { Length: > 0 } given
            ? Path.GetFileName(given)
            : Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        name = YoutubeDownloader.SafeName(name.Length > 0 ? name : uri.Host);
        string ext = Path.GetExtension(name);
        // An address like "/get?id=5" names no type: the server's content type gives it.
        if (ext.Length == 0 && type is { } t && t.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            ext = t[6..] switch { "jpeg" => ".jpg", "svg+xml" => ".svg", var sub => "." + sub };
        string path = YoutubeDownloader.UniquePath(folder, Path.GetFileNameWithoutExtension(name), ext);
        onFile(path);

        long? total = resp.Content.Headers.ContentLength;
        long got = 0;
        try
        {
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            await Bandwidth.CopyAsync(src, file, ct, n =>
            {
                got += n;
                if (total > 0) fraction(Math.Min(1, got / (double)total));
            });
        }
        catch
        {
            try { File.Delete(path); } catch { }
            throw;
        }
        return path;
    }
}
