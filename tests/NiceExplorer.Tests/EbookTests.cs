/*
 * Builds a minimal EPUB zip and an FB2 XML file. It checks the text and cover that EbookReader
 * pulls out, cutting text at a character limit, and ContentSearch finding a phrase inside the
 * book. The second ContentSearch run must take its answer from the index that the first run built.
 */
using System.IO.Compression;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class EbookTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-book").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// container.xml points to content.opf. The manifest lists c2 before c1, but the spine puts c1
    /// first, so reading order must follow the spine. The href "uno%20a.xhtml" must be decoded to
    /// find the entry "uno a.xhtml". The cover is found through meta name="cover", whose content is
    /// the manifest id "cop".
    /// </summary>
    private string Epub()
    {
        string path = Path.Combine(dir, "libro.epub");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each StreamWriter is disposed before the next entry is created, because a zip in Create
        // mode can write one entry at a time.
        void Add(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
        Add("META-INF/container.xml", """<container><rootfiles><rootfile full-path="OEBPS/content.opf"/></rootfiles></container>""");
        Add("OEBPS/content.opf", """
            <package xmlns="http://www.idpf.org/2007/opf" xmlns:dc="http://purl.org/dc/elements/1.1/">
              <metadata><dc:title>Il Titolo</dc:title><dc:creator>Anna Autrice</dc:creator><meta name="cover" content="cop"/></metadata>
              <manifest>
                <item id="c2" href="Text/due.xhtml"/><item id="c1" href="Text/uno%20a.xhtml"/><item id="cop" href="Images/cover.png"/>
              </manifest>
              <spine><itemref idref="c1"/><itemref idref="c2"/></spine>
            </package>
            """);
        // The head's title and style must not reach the text. The line break inside the paragraph
        // becomes a space, &amp; becomes &, and br starts a new line.
        Add("OEBPS/Text/uno a.xhtml", "<html><head><title>x</title><style>p{}</style></head><body><h1>Capitolo 1</h1>\n<p>Era una\n notte &amp; buia.<br/>Nuova riga</p></body></html>");
        Add("OEBPS/Text/due.xhtml", "<html><body><p>Fine.</p></body></html>");
        Add("OEBPS/Images/cover.png", "PNGDATA");
        return path;
    }

    [Fact]
    public void EpubReadsInSpineOrderWithTitleAuthorAndCover()
    {
        string path = Epub();

        var (text, truncated) = EbookReader.Read(path, 10000);
        var cover = EbookReader.Cover(path);

        // The layout is title, author and a blank line, then each spine chapter, with a blank line
        // between chapters. "\r" is removed so the check holds whichever line ending the reader
        // uses.
        Assert.Equal("Il Titolo\nAnna Autrice\n\nCapitolo 1\nEra una notte & buia.\nNuova riga\n\nFine.", text.Replace("\r", ""));
        Assert.False(truncated);
        Assert.Equal(".png", cover!.Value.ext);
        Assert.Equal("PNGDATA", System.Text.Encoding.UTF8.GetString(cover.Value.data));
        // A limit of 14 keeps "Il Titolo" (9) + "\n" (1) + "Anna" (4) = 14 characters and reports
        // the text as truncated.
        Assert.Equal((true, "Il Titolo\nAnna"), (EbookReader.Read(path, 14).truncated, EbookReader.Read(path, 14).text));
    }

    [Fact]
    public void Fb2ReadsBodyParagraphsAndTheCoverBinary()
    {
        string path = Path.Combine(dir, "libro.fb2");
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <FictionBook xmlns="http://www.gribuser.ru/xml/fictionbook/2.0" xmlns:l="http://www.w3.org/1999/xlink">
              <description><title-info><author><first-name>Lev</first-name><last-name>Tolstoj</last-name></author>
                <book-title>Racconti</book-title><coverpage><image l:href="#c.jpg"/></coverpage></title-info></description>
              <body><title><p>Uno</p></title><section><p>Primo paragrafo.</p><empty-line/><p>Secondo.</p></section></body>
              <binary id="c.jpg" content-type="image/jpeg">SlBH</binary>
            </FictionBook>
            """);

        // The FB2 text follows the same layout, with the author as first name then last name. The
        // body title's paragraph comes before the section's paragraphs, and empty-line adds no
        // line of its own.
        Assert.Equal("Racconti\nLev Tolstoj\n\nUno\nPrimo paragrafo.\nSecondo.", EbookReader.Read(path, 1000).text);
        // The coverpage image href "#c.jpg" matches the binary with id "c.jpg". Its base64 content
        // is decoded into the data, and the extension comes from the id.
        Assert.Equal((".jpg", "JPG"), (EbookReader.Cover(path)!.Value.ext, System.Text.Encoding.ASCII.GetString(EbookReader.Cover(path)!.Value.data)));
    }

    [Fact]
    public async Task ContentSearchFindsTextInsideABookAndThenReadsItFromTheIndex()
    {
        string path = Epub();
        var hits = new List<ContentHit>();

        // FromIndex is read after each run. It goes from 0 to 1, so only the second run found the
        // book through the index, though both runs report it.
        await ContentSearch.RunAsync(dir, "notte & buia", false, hits.Add, _ => { }, CancellationToken.None);
        int firstFromIndex = ContentSearch.FromIndex;
        await ContentSearch.RunAsync(dir, "notte & buia", false, hits.Add, _ => { }, CancellationToken.None);

        Assert.Equal(new[] { path, path }, hits.Select(h => h.Path));
        Assert.Equal((0, 1), (firstFromIndex, ContentSearch.FromIndex));
    }
}
