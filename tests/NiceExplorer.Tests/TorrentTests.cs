/*
 * Checks the magnet-link downloader: link parsing and display names, the failure when no peers are
 * found, downloading through a web seed served on loopback, resuming a partial file after a pause,
 * and the saved list of unfinished jobs. Each test gets its own destination folder, which is
 * deleted on dispose.
 */
using NiceExplorer.Services;
using TorrentSwarm;
using Xunit;

namespace NiceExplorer.Tests;

public sealed class TorrentTests : IDisposable
{
    private const string Hex = "c12fe1c06bba254a9dc9f519b335aa7c1367a88a";
    private readonly string dest = Directory.CreateTempSubdirectory("nice-tor-").FullName;

    public void Dispose() => Directory.Delete(dest, true);

    /// <summary>
    /// Scheme case, leading spaces and parameter order do not matter. The dn value is unescaped, an
    /// empty dn gives way to the next one, other xt kinds are skipped, and a link with no dn has a
    /// null name.
    /// </summary>
    [Theory]
    [InlineData("magnet:?xt=urn:btih:" + Hex + "&dn=Film+%282024%29.mkv", "Film (2024).mkv")]
    [InlineData("  MAGNET:?dn=Libro&xt=urn:btih:YEX6DQDLXISUVHOJ6UM3GNNKPQJWPKEK&tr=udp%3A%2F%2Ft.example", "Libro")]
    [InlineData("magnet:?xt=urn:btmh:1220" + Hex + "aaaaaaaaaaaaaaaaaaaaaaaa", null)]
    [InlineData("magnet:?xt=urn:sha1:ABC&xt=urn:btih:" + Hex + "&dn=&dn=Secondo", "Secondo")]
    public void MagnetLinksAndTheirNames(string link, string? name)
    {
        Assert.True(TorrentDownloader.IsMagnet(link));
        Assert.Equal(name, TorrentDownloader.MagnetName(link));
    }

    /// <summary>
    /// Refused: a plain torrent URL, a link with no hash, 41 hex digits, and a base32 hash that
    /// holds 1, which is not in the base32 alphabet.
    /// </summary>
    [Theory]
    [InlineData("https://example.invalid/file.torrent")]
    [InlineData("magnet:?dn=senza+hash")]
    [InlineData("magnet:?xt=urn:btih:" + Hex + "0")]
    [InlineData("magnet:?xt=urn:btih:YEX6DQDLXISUVHOJ6UM3GNNKPQJWPKE1")]
    public void NotMagnetLinks(string text) => Assert.False(TorrentDownloader.IsMagnet(text));

    [Fact]
    public async Task WithoutWebSeedsNoPeersAreFoundAndTheBase32HashIsRead()
    {
        var log = new List<string>();
        await Assert.ThrowsAsync<NoPeersException>(() => TorrentDownloader.DownloadAsync(
            "magnet:?xt=urn:btih:YEX6DQDLXISUVHOJ6UM3GNNKPQJWPKEK&dn=x", dest, log.Add, _ => { }, _ => { },
            CancellationToken.None, false, new PauseGate()));
        // The log shows the link's base32 hash in hex form, and the running-torrent counter is
        // back to 0 after the failure.
        Assert.Contains("Hash: " + Hex, log);
        Assert.Equal(0, Bandwidth.TorrentRunning);
    }

    [Fact]
    public async Task WebSeedDownloadNamesTheFileAndReportsProgress()
    {
        using var server = new LoopbackServer();
        var body = new byte[200_000];
        new Random(2).NextBytes(body);
        server.Bytes("/seed/film.bin", body, "application/octet-stream");
        var log = new List<string>();
        double last = 0;

        // The ws value is escaped into the link. The file takes the name at the end of the seed
        // URL, not the dn.
        string file = await TorrentDownloader.DownloadAsync(
            $"magnet:?xt=urn:btih:{Hex}&dn=Altro+nome&ws={Uri.EscapeDataString(server.Root + "seed/film.bin")}",
            dest, log.Add, p => last = p, _ => { }, CancellationToken.None, false, new PauseGate());

        Assert.Equal(Path.Combine(dest, "film.bin"), file);
        Assert.Contains("Nome: film.bin", log);
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Equal(100, last);
    }

    [Fact]
    public async Task ResumedDownloadAsksOnlyForTheMissingBytes()
    {
        using var server = new LoopbackServer();
        var body = new byte[100_000];
        new Random(3).NextBytes(body);
        server.Bytes("/seed/Disco%201.iso", body, "application/octet-stream");
        // A partial file named after the dn holds the first 40,000 bytes; the seed path escapes
        // the space in that name.
        File.WriteAllBytes(Path.Combine(dest, "Disco 1.iso"), body[..40_000]);
        var gate = new PauseGate();
        gate.Pause();
        var statuses = new List<string>();
        // The link's seed names a folder: the file in it is the one the link names.
        var run = TorrentDownloader.DownloadAsync(
            $"magnet:?xt=urn:btih:{Hex}&dn=Disco+1.iso&ws={server.Root}seed/", dest, _ => { }, _ => { },
            s => { lock (statuses) statuses.Add(s); }, CancellationToken.None, true, gate);
        // The download holds at the gate once it has its first block, however long the way there.
        for (int i = 0; i < 200 && !run.IsCompleted && !statuses.Contains("In pausa"); i++) await Task.Delay(25);
        // Waits up to 200 × 25 ms for the "In pausa" status, then a little longer, to show that
        // the run stays held.
        await Task.Delay(100);
        Assert.False(run.IsCompleted);
        gate.Resume();

        string file = await run;

        // This range header shows that only the bytes after the partial file were asked for.
        Assert.Equal("bytes=40000-", server.LastRange);
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Contains("In pausa", statuses);
    }

    [Fact]
    public void UnfinishedJobsAreKeptOnceUntilRemoved()
    {
        string store = Path.Combine(dest, "jobs", "torrents.json");
        // The variable points the job list at a file inside this test's folder; the finally clears
        // it for later tests.
        Environment.SetEnvironmentVariable("NICE_TORRENTS_FILE", store);
        try
        {
            TorrentJobs.Add("magnet:?xt=urn:btih:" + Hex, @"D:\Dl");
            // The repeated add is dropped, while the same link with another folder counts as a
            // separate job until it is removed.
            TorrentJobs.Add("magnet:?xt=urn:btih:" + Hex, @"D:\Dl");
            TorrentJobs.Add("magnet:?xt=urn:btih:" + Hex, @"E:\Altro");
            TorrentJobs.Remove("magnet:?xt=urn:btih:" + Hex, @"E:\Altro");

            var job = Assert.Single(TorrentJobs.Load());
            Assert.Equal(("magnet:?xt=urn:btih:" + Hex, @"D:\Dl"), (job.Url, job.Dest));
            Assert.True(File.Exists(store));
        }
        finally { Environment.SetEnvironmentVariable("NICE_TORRENTS_FILE", null); }
    }
}
