using System.Text.Json;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>What the full preview's viewer rests on: page steps, e-book bookmarks and position,
/// subtitle timing, the text file read back as it is written.</summary>
public class FullPreviewTests : IDisposable
{
    // BookPositions reads its file once per process, so every test here shares this one, set
    // before any test runs.
    private static readonly string BooksFile = Path.Combine(Path.GetTempPath(), "ne-books-" + Guid.NewGuid() + ".json");
    private readonly string dir = Directory.CreateTempSubdirectory("ne-preview").FullName;

    static FullPreviewTests() => Environment.SetEnvironmentVariable("NICE_BOOKS_FILE", BooksFile);

    public void Dispose() { Directory.Delete(dir, true); File.Delete(BooksFile); }

    [Fact]
    public void SpreadStepsKeepTheCoverAloneAndPairFromPageTwo()
    {
        // 8 pages shown as 0 | 1-2 | 3-4 | 5-6 | 7.
        Assert.Equal(1, PageStep.Target(0, 8, true, 1));
        Assert.Equal(3, PageStep.Target(1, 8, true, 1));
        Assert.Equal(7, PageStep.Target(5, 8, true, 1));
        Assert.Equal(-1, PageStep.Target(7, 8, true, 1));
        Assert.Equal(1, PageStep.Target(3, 8, true, -1));
        Assert.Equal(0, PageStep.Target(1, 8, true, -1));
        Assert.Equal(-1, PageStep.Target(0, 8, true, -1));
        // Single pages: one at a time, nothing past either end.
        Assert.Equal(4, PageStep.Target(3, 8, false, 1));
        Assert.Equal(-1, PageStep.Target(7, 8, false, 1));
        Assert.Equal(-1, PageStep.Target(0, 8, false, -1));
    }

    [Fact]
    public void BookmarksAreFractionsOfTheBookKeptInTheBooksFile()
    {
        string book = Path.Combine(dir, "libro.epub");
        Assert.True(BookPositions.AddMark(book, 0.25, 51));
        // A mark on the same page, or almost at the same fraction, is the same mark.
        Assert.False(BookPositions.AddMark(book, 0.2503, 60));
        Assert.False(BookPositions.AddMark(book, 0.7, 51));
        Assert.True(BookPositions.AddMark(book, 0.1, 21));

        var marks = BookPositions.Marks(book);
        Assert.Equal(new[] { 0.1, 0.25 }, marks.Select(m => m.Fraction));
        BookPositions.RemoveMark(book, marks[1]);

        var saved = JsonSerializer.Deserialize<Dictionary<string, BookPositions.Entry>>(File.ReadAllText(BooksFile))!;
        var entry = saved[Path.GetFullPath(book).ToLowerInvariant()];
        var only = Assert.Single(entry.Marks);
        Assert.Equal((0.1, 21), (only.Fraction, only.Page));
        // A book with no pages marks every spot as page 0: only the fraction tells marks apart.
        string flowing = Path.Combine(dir, "senza-pagine.epub");
        Assert.True(BookPositions.AddMark(flowing, 0.2, 0));
        Assert.True(BookPositions.AddMark(flowing, 0.8, 0));
    }

    [Fact]
    public void ReadingPositionIgnoresMovesUnderAHalfThousandth()
    {
        string book = Path.Combine(dir, "romanzo.epub");
        BookPositions.SetLast(book, 0.5);
        BookPositions.SetLast(book, 0.5004);
        Assert.Equal(0.5, BookPositions.Get(book)!.Last);
        BookPositions.SetLast(book, 0.51);
        Assert.Equal(0.51, BookPositions.Get(book)!.Last);
    }

    [Fact]
    public void SubtitleCuesAreTimedSortedAndStripped()
    {
        string srt = Path.Combine(dir, "film.srt");
        File.WriteAllText(srt,
            "2\r\n00:00:05,5 --> 00:00:07.250\r\n<i>Secondo</i>\r\nrigo\r\n\r\n" +
            "1\r\n00:00:01,000 --> 00:00:02,040\r\nPrimo\r\n\r\n" +
            "3\r\n00:01:00,000 --> 00:01:01,000\r\n{\\an8}<b></b>\r\n",
            new System.Text.UTF8Encoding(true));

        var cues = Subtitles.Parse(srt);

        Assert.Equal(2, cues.Count);
        Assert.Equal((TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(2040), "Primo"), (cues[0].Start, cues[0].End, cues[0].Text));
        Assert.Equal((TimeSpan.FromMilliseconds(5500), TimeSpan.FromMilliseconds(7250), "Secondo\nrigo"), (cues[1].Start, cues[1].End, cues[1].Text));
    }

    [Fact]
    public void TextFileComesBackWithItsByteOrderMarkLineEndsAndDelimiter()
    {
        string withBom = Path.Combine(dir, "dati.csv"), plain = Path.Combine(dir, "note.txt");
        File.WriteAllBytes(withBom, [0xEF, 0xBB, 0xBF, .. System.Text.Encoding.UTF8.GetBytes("nome;città\r\nAnna;Bari\r\n")]);
        File.WriteAllBytes(plain, System.Text.Encoding.UTF8.GetBytes("perché\n"));

        var (text, enc) = PreviewService.ReadTextFile(withBom);
        Assert.Equal("nome;città\r\nAnna;Bari\r\n", text);
        Assert.Equal(';', PreviewService.DetectDelimiter(text[..text.IndexOf('\r')], ".csv"));
        // Written back the way the table saves it: preamble, then the text in the same encoding.
        Assert.Equal(File.ReadAllBytes(withBom), enc.GetPreamble().Concat(enc.GetBytes(text)).ToArray());

        (text, enc) = PreviewService.ReadTextFile(plain);
        Assert.Equal("perché\n", text);
        Assert.Empty(enc.GetPreamble());
        // Text that is not UTF-8 is cp1252, and a character it lacks stops the save, which then
        // writes UTF-8, rather than turning into "?".
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        File.WriteAllBytes(plain, [0x70, 0x65, 0x72, 0x63, 0x68, 0xE9]);
        (text, enc) = PreviewService.ReadTextFile(plain);
        Assert.Equal("perché", text);
        Assert.Equal(new byte[] { 0xE9, 0x80 }, enc.GetBytes("é€"));
        Assert.Throws<System.Text.EncoderFallbackException>(() => enc.GetBytes("→"));
        Assert.Throws<FileNotFoundException>(() => PreviewService.ReadTextFile(Path.Combine(dir, "manca.txt")));
    }
}
