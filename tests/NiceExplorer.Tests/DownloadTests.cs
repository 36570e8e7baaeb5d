/*
 * Checks DirectDownloader against a LoopbackServer run in the test process. Each test maps URL
 * paths to fixed responses, then calls DownloadFileAsync or DownloadImagesAsync into a new temp
 * folder. It then checks the name chosen for the saved file or folder, the busy and progress
 * callbacks, and what is left on disk. Dispose stops the server and deletes the folder, so no test
 * sees another's files.
 */
using System.Text;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public sealed class DownloadTests : IDisposable
{
    private readonly LoopbackServer server = new();
    private readonly string dest = Directory.CreateTempSubdirectory("nice-dl-").FullName;
    /// <summary>
    /// Fixed bytes served as the body of every image in the page test; the assertions only check
    /// which names get saved and how many.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dest, true);
    }

    [Fact]
    public async Task FileTakesTheServersNameAndReportsProgress()
    {
        // 300,000 bytes are enough for the progress callback to fire more than twice, and the
        // fixed seed gives the same body on every run.
        var body = new byte[300_000];
        new Random(1).NextBytes(body);
        // The Content-Disposition filename overrides the "get" segment of the URL, and its space
        // and digits are kept in the saved name.
        server.Bytes("/get", body, "text/csv", "attachment; filename=\"dati 2024.csv\"");
        var seen = new List<double>();
        string? busy = null;

        string file = await DirectDownloader.DownloadFileAsync(new Uri(server.Root + "get?id=5"), dest,
            f => busy = f, seen.Add, CancellationToken.None);

        Assert.Equal(Path.Combine(dest, "dati 2024.csv"), file);
        // The busy callback receives the full path of the file being written.
        Assert.Equal(file, busy);
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.True(seen.Count > 2);
        // Progress values must never go down, and the last one must be exactly 1.
        Assert.Equal(seen.OrderBy(p => p), seen);
        Assert.Equal(1, seen[^1]);
    }

    [Fact]
    public async Task WithoutAServerNameTheAddressNamesTheFileAndNothingIsOverwritten()
    {
        // With no Content-Disposition the last URL segment names the file, percent-decoded, so
        // "My%20File.zip" becomes "My File.zip".
        server.Bytes("/a/My%20File.zip", [1, 2, 3], "application/zip");
        // This existing file makes the downloader pick "My File (2).zip" rather than overwrite it.
        File.WriteAllText(Path.Combine(dest, "My File.zip"), "mine");

        string file = await DirectDownloader.DownloadFileAsync(new Uri(server.Root + "a/My%20File.zip"), dest,
            _ => { }, _ => { }, CancellationToken.None);

        Assert.Equal(Path.Combine(dest, "My File (2).zip"), file);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dest, "My File.zip")));
    }

    [Fact]
    public async Task BrokenDownloadLeavesNoFile()
    {
        // The response declares 100,000 bytes, sends 1,000 and aborts, so the body ends early; the
        // download must throw an IOException and remove its partial file.
        server.Map("/cut.bin", (_, resp) =>
        {
            resp.ContentLength64 = 100_000;
            resp.OutputStream.Write(new byte[1000]);
            resp.Abort();
        });
        await Assert.ThrowsAnyAsync<IOException>(() => DirectDownloader.DownloadFileAsync(
            new Uri(server.Root + "cut.bin"), dest, _ => { }, _ => { }, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(dest));
    }

    [Fact]
    public async Task PageImagesGoToAFolderNamedAfterThePageAndFailuresAreCounted()
    {
        server.Map("/gallery/index.html", (_, resp) =>
        {
            resp.ContentType = "text/html";
            // Each element tests one case. The title, with its entity decoded, names the folder.
            // The data: source gives way to data-src. gone.png is not mapped and notimage.png is
            // HTML, so both fail. The &amp; in the big.jpg link is decoded. The link to other.html
            // is not an image, and the second cat.png is a repeat.
            var html = """
                <html><head><title>Gatti &amp; cani</title></head><body>
                <img src="cat.png"><img src="data:image/gif;base64,R0lGOD" data-src="/img/lazy?id=1">
                <img src="gone.png"><img src="notimage.png"><a href="big.jpg?x=1&amp;y=2">grande</a>
                <a href="other.html">altro</a><img src="cat.png">
                </body></html>
                """;
            resp.OutputStream.Write(Encoding.UTF8.GetBytes(html));
        });
        server.Bytes("/gallery/cat.png", Png, "image/png");
        // The URL has no extension, and the test expects "lazy.jpg", so the extension comes from
        // the image/jpeg content type.
        server.Bytes("/img/lazy", Png, "image/jpeg");
        server.Bytes("/gallery/notimage.png", Encoding.UTF8.GetBytes("<html>404</html>"), "text/html");
        server.Bytes("/gallery/big.jpg", Png, "image/jpeg");
        string? busy = null;
        double last = 0;

        var (folder, saved, failed) = await DirectDownloader.DownloadImagesAsync(
            new Uri(server.Root + "gallery/index.html"), dest, f => busy = f, p => last = p, CancellationToken.None);

        Assert.Equal(Path.Combine(dest, "Gatti & cani"), folder);
        Assert.Equal(folder, busy);
        // Saved are cat, lazy and big, and failed are gone and notimage; the repeated cat.png is
        // counted once.
        Assert.Equal((3, 2), (saved, failed));
        Assert.Equal(["big.jpg", "cat.png", "lazy.jpg"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal(1, last);
    }

    [Fact]
    public async Task PageWithoutImagesIsAnError()
    {
        server.Bytes("/empty.html", Encoding.UTF8.GetBytes("<html><title>x</title><a href='a.html'>a</a></html>"), "text/html");
        await Assert.ThrowsAsync<InvalidOperationException>(() => DirectDownloader.DownloadImagesAsync(
            new Uri(server.Root + "empty.html"), dest, _ => { }, _ => { }, CancellationToken.None));
        Assert.Empty(Directory.GetDirectories(dest));
    }
}
