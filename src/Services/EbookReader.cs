using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NiceExplorer.Services;

/// <summary>
/// E-books (EPUB and FictionBook .fb2) as plain text and cover image, for the preview, the
/// summary and the content search; EpubFlow lays EPUBs out as a formatted book.
/// </summary>
public static class EbookReader
{
    private static readonly string[] exts = { ".epub", ".fb2" };

    public static IEnumerable<string> Extensions => exts;

    public static bool IsEbook(string ext) => exts.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>The cover image bytes and their extension (".jpg"), or null when the book has none.</summary>
    public static (byte[] data, string ext)? Cover(string path)
    {
        if (IsFb2(path))
        {
            var doc = LoadFb2(path);
            string? id = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "coverpage")?
                .Descendants().FirstOrDefault(e => e.Name.LocalName == "image")?
                .Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value.TrimStart('#');
            var bin = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "binary" && (string?)e.Attribute("id") == id);
            if (id == null || bin == null) return null;
            string ext = (string?)bin.Attribute("content-type") switch { "image/png" => ".png", "image/gif" => ".gif", _ => ".jpg" };
            return (Convert.FromBase64String(bin.Value), ext);
        }
        using var zip = ZipFile.OpenRead(path);
        var pkg = EpubPackage.Open(zip);
        // EPUB 2 names the cover in a meta element, EPUB 3 marks its manifest item.
        string? coverId = pkg.Opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "meta" && (string?)e.Attribute("name") == "cover")?.Attribute("content")?.Value
            ?? pkg.Manifest.Values.FirstOrDefault(e => ((string?)e.Attribute("properties") ?? "").Split(' ').Contains("cover-image"))?.Attribute("id")!.Value;
        if (coverId == null || !pkg.Manifest.TryGetValue(coverId, out var item)) return null;
        string name = EpubPackage.ResolveEntry(pkg.BaseDir, item.Attribute("href")!.Value);
        var entry = EpubPackage.Entry(zip, name);
        if (entry == null) return null;
        using var s = entry.Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return (ms.ToArray(), Path.GetExtension(name).ToLowerInvariant());
    }

    /// <summary>
    /// Title, author and the text of the book in reading order, one paragraph per line, cut at
    /// maxChars (truncated is then true).
    /// </summary>
    public static (string text, bool truncated) Read(string path, int maxChars)
    {
        var sb = new StringBuilder();
        // Once past maxChars nothing more is added and the loops below stop.
        void Add(string? text, string end)
        {
            if (!string.IsNullOrWhiteSpace(text) && sb.Length <= maxChars) sb.Append(text.Trim()).Append(end);
        }
        if (IsFb2(path))
        {
            var doc = LoadFb2(path);
            var info = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "title-info");
            Add(info?.Descendants().FirstOrDefault(e => e.Name.LocalName == "book-title")?.Value, "\n");
            Add(string.Join(" ", info?.Elements().FirstOrDefault(e => e.Name.LocalName == "author")?.Elements().Select(e => e.Value.Trim()) ?? []), "\n\n");
            foreach (var p in doc.Root!.Elements().Where(e => e.Name.LocalName == "body").SelectMany(b => b.Descendants())
                         .Where(e => e.Name.LocalName is "p" or "v" or "subtitle" or "text-author").TakeWhile(_ => sb.Length <= maxChars))
                Add(p.Value, "\n");
        }
        else
        {
            using var zip = ZipFile.OpenRead(path);
            var pkg = EpubPackage.Open(zip);
            Add(pkg.Opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "title")?.Value, "\n");
            Add(pkg.Opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "creator")?.Value, "\n\n");
            foreach (var idref in pkg.Spine.TakeWhile(_ => sb.Length <= maxChars))
                if (pkg.Manifest.TryGetValue(idref, out var item))
                    Add(HtmlToText(EpubPackage.ReadText(zip, EpubPackage.ResolveEntry(pkg.BaseDir, item.Attribute("href")!.Value))), "\n\n");
        }
        bool truncated = sb.Length > maxChars;
        return (truncated ? sb.ToString(0, maxChars) : sb.ToString().TrimEnd(), truncated);
    }

    /// <summary>
    /// The text of an (X)HTML page: one line per paragraph, heading, list item or line break,
    /// entities decoded, head, scripts and styles left out.
    /// </summary>
    public static string HtmlToText(string html)
    {
        html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // Line breaks in the source are only spaces; the tags decide where lines end.
        html = Regex.Replace(html, @"\s+", " ");
        html = Regex.Replace(html, @"<br\b[^>]*>|</?(p|div|h[1-6]|li|tr|dt|dd|blockquote|pre|section|article|figcaption|table|ul|ol|body)\b[^>]*>",
            "\n", RegexOptions.IgnoreCase);
        html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        return string.Join("\n", html.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    private static bool IsFb2(string path) => Path.GetExtension(path).Equals(".fb2", StringComparison.OrdinalIgnoreCase);

    private static XDocument LoadFb2(string path)
    {
        // Many FictionBook files declare a Windows code page (windows-1251).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return XDocument.Load(path);
    }
}

/// <summary>
/// The package of an EPUB: META-INF/container.xml points to the OPF, whose manifest lists the
/// files by id and whose spine gives the reading order. Shared by EbookReader and EpubFlow.
/// </summary>
internal sealed class EpubPackage
{
    public required XDocument Opf { get; init; }
    /// <summary>The OPF folder without a trailing slash; "" when the OPF is at the archive root.</summary>
    public required string BaseDir { get; init; }
    public required Dictionary<string, XElement> Manifest { get; init; }
    /// <summary>Manifest ids in reading order.</summary>
    public required List<string> Spine { get; init; }

    public static EpubPackage Open(ZipArchive zip)
    {
        var cEnt = Entry(zip, "META-INF/container.xml") ?? throw new InvalidDataException("Il file EPUB non e' valido.");
        string opf;
        using (var cs = cEnt.Open())
            opf = XDocument.Load(cs).Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value
                  ?? throw new InvalidDataException("Il file EPUB non e' valido.");

        var opfEnt = Entry(zip, opf) ?? throw new InvalidDataException("Il file EPUB non e' valido.");
        XDocument opfDoc;
        using (var os = opfEnt.Open())
            opfDoc = XDocument.Load(os);
        return new EpubPackage
        {
            Opf = opfDoc,
            // Example: "OEBPS/content.opf" gives "OEBPS".
            BaseDir = opf.Contains('/') ? opf[..opf.LastIndexOf('/')] : "",
            // Duplicate ids keep the first item, so ToDictionary does not throw on a malformed
            // manifest.
            Manifest = opfDoc.Descendants().Where(e => e.Name.LocalName == "item" && e.Attribute("id") != null && e.Attribute("href") != null)
                             .GroupBy(e => e.Attribute("id")!.Value).ToDictionary(g => g.Key, g => g.First()),
            // itemref elements without idref are dropped; the spine order is the reading order.
            Spine = opfDoc.Descendants().Where(e => e.Name.LocalName == "itemref")
                          .Select(e => e.Attribute("idref")?.Value).Where(x => x != null).Select(x => x!).ToList(),
        };
    }

    /// <summary>
    /// GetEntry is case-sensitive; the case-insensitive scan accepts archives whose names differ
    /// only in case.
    /// </summary>
    public static ZipArchiveEntry? Entry(ZipArchive zip, string name) =>
        zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));

    public static string ResolveEntry(string baseDir, string href)
    {
        // Gli href dell'opf sono relativi alla sua cartella, con frammenti (#...) e URL-encode.
        href = Uri.UnescapeDataString(href.Split('#')[0]);
        // A leading "/" means an archive-root path, so baseDir is skipped. Example: baseDir
        // "OEBPS", href "../Images/a%20b.jpg#x" gives "OEBPS/../Images/a b.jpg" and then
        // "Images/a b.jpg".
        string path = (href.StartsWith('/') ? "" : baseDir) + "/" + href;
        var parts = new List<string>();
        foreach (var p in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (p == ".")
                continue;
            if (p == "..")
            {
                // ".." above the archive root is ignored, not an error, so the result never
                // starts with "..".
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
            }
            else
                parts.Add(p);
        }
        return string.Join("/", parts);
    }

    public static string ReadText(ZipArchive zip, string name)
    {
        var ent = Entry(zip, name);
        if (ent == null) return "";
        using var sr = new StreamReader(ent.Open(), Encoding.UTF8, true);
        return sr.ReadToEnd();
    }
}
