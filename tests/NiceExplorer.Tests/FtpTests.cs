using FubarDev.FtpServer;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>The FTP pane's jobs through FtpSession and RemoteTransfers, against an FTP server run
/// in the test process on 127.0.0.1 over a temp folder.</summary>
[Collection("FileOps")]
public class FtpTests : IAsyncLifetime
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-ftp").FullName;
    private readonly string root, local;
    private ServiceProvider? services;
    private IFtpServerHost? host;
    private int port;

    public FtpTests()
    {
        root = Directory.CreateDirectory(Path.Combine(dir, "server")).FullName;
        local = Directory.CreateDirectory(Path.Combine(dir, "local")).FullName;
    }

    public async Task InitializeAsync()
    {
        var sc = new ServiceCollection();
        // The server may not delete a folder that still has files in it.
        sc.Configure<DotNetFileSystemOptions>(o => { o.RootPath = root; o.AllowNonEmptyDirectoryDelete = false; });
        sc.AddFtpServer(b => b.UseDotNetFileSystem().EnableAnonymousAuthentication());
        // Port 0 lets the system choose a free port, which is read back once the server is ready.
        sc.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = 0; });
        services = sc.BuildServiceProvider();
        host = services.GetRequiredService<IFtpServerHost>();
        await host.StartAsync(CancellationToken.None);
        var server = services.GetRequiredService<IFtpServer>();
        // The test waits up to 100 × 50 ms (about 5 s) for Ready, then reads the port the server
        // actually got.
        for (int i = 0; i < 100 && !server.Ready; i++) await Task.Delay(50);
        port = server.Port;
    }

    public async Task DisposeAsync()
    {
        if (host != null) await host.StopAsync(CancellationToken.None);
        services?.Dispose();
        Directory.Delete(dir, true);
    }

    private static void Write(string folder, string name, string text)
    {
        string p = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    private async Task<FtpSession> ConnectAsync(List<string> lines)
    {
        var ftp = new FtpSession("127.0.0.1", port, "anonymous", "prova@example.org", false);
        // Log lines are gathered under a lock and checked at the end.
        ftp.LogLine += l => { lock (lines) lines.Add(l); };
        await ftp.ConnectAsync(CancellationToken.None);
        return ftp;
    }

    // Connect, list, new folder, upload a tree whose clash is kept as both, download it back, rename, delete.
    [Fact]
    public async Task PaneJobsChangeTheServerFolderAndTheClashKeepsBoth()
    {
        Write(root, Path.Combine("sito", "a.txt"), "vecchio");
        Write(local, Path.Combine("sito", "a.txt"), "nuovo");
        Write(local, Path.Combine("sito", "img", "b.txt"), "due");
        var lines = new List<string>();
        using var ftp = await ConnectAsync(lines);

        var top = await ftp.ListDirectoryAsync("/", CancellationToken.None);
        var sito = Assert.Single(top);
        Assert.Equal(("sito", "/sito", true, true), (sito.Name, sito.FullPath, sito.IsDirectory, sito.IsFtp));

        await ftp.EnsureDirectoryAsync("/nuova");
        Assert.True(Directory.Exists(Path.Combine(root, "nuova")));

        var asked = new List<(string, bool, string)>();
        var before = FileOps.AskConflict;
        FileOps.AskConflict = (name, isDir, folder) => { asked.Add((name, isDir, folder)); return (FileOps.Resolution.KeepBoth, false); };
        RemoteTransfers.Summary up;
        // Uploading the local "sito" tree into "/" meets the existing /sito/a.txt, and the stub
        // answers KeepBoth. Summary(2, 0, null) means two files were sent, "a (2).txt" and
        // "img/b.txt", with none failed and no error.
        try { up = await RemoteTransfers.UploadAsync(ftp, new[] { Path.Combine(local, "sito") }, "/"); }
        finally { FileOps.AskConflict = before; }
        Assert.Equal(new RemoteTransfers.Summary(2, 0, null), up);
        Assert.Equal(new[] { ("a.txt", false, "/sito") }, asked);
        Assert.Equal("vecchio", File.ReadAllText(Path.Combine(root, "sito", "a.txt")));
        Assert.Equal("nuovo", File.ReadAllText(Path.Combine(root, "sito", "a (2).txt")));
        Assert.Equal("due", File.ReadAllText(Path.Combine(root, "sito", "img", "b.txt")));

        string dl = Directory.CreateDirectory(Path.Combine(dir, "scaricati")).FullName;
        var entries = (await ftp.ListDirectoryAsync("/", CancellationToken.None)).Where(e => e.Name == "sito").ToList();
        var down = await RemoteTransfers.DownloadAsync(ftp, entries, dl);
        // The download brings all three server files back, with the same names and folders.
        Assert.Equal(new RemoteTransfers.Summary(3, 0, null), down);
        Assert.Equal("vecchio", File.ReadAllText(Path.Combine(dl, "sito", "a.txt")));
        Assert.Equal("nuovo", File.ReadAllText(Path.Combine(dl, "sito", "a (2).txt")));
        Assert.Equal("due", File.ReadAllText(Path.Combine(dl, "sito", "img", "b.txt")));

        await ftp.RenameAsync("/sito/a (2).txt", "/sito/c.txt");
        Assert.Equal("nuovo", File.ReadAllText(Path.Combine(root, "sito", "c.txt")));
        Assert.False(File.Exists(Path.Combine(root, "sito", "a (2).txt")));

        await ftp.DeleteFileAsync("/sito/a.txt");
        Assert.False(File.Exists(Path.Combine(root, "sito", "a.txt")));
        // /sito still holds c.txt and img/b.txt, and the server refuses to delete a folder that
        // has files. So this passes only if DeleteDirectoryAsync empties the folder first.
        await ftp.DeleteDirectoryAsync("/sito");
        Assert.False(Directory.Exists(Path.Combine(root, "sito")));
        Assert.Equal(new[] { "nuova" }, (await ftp.ListDirectoryAsync("/", CancellationToken.None)).Select(e => e.Name));

        lock (lines)
        {
            // The log shows the upload going through STOR and the rename through RNFR, each with
            // the full server path, and no line starts with "Listing:".
            Assert.Contains(lines, l => l.Contains("STOR /sito/a (2).txt"));
            Assert.Contains(lines, l => l.Contains("RNFR /sito/a (2).txt"));
            Assert.DoesNotContain(lines, l => l.StartsWith("Listing:"));
        }
    }

    // A file gone from the server since the listing fails its download, with the server's reason.
    [Fact]
    public async Task DownloadOfAFileGoneFromTheServerIsCountedAsFailed()
    {
        Write(root, "x.txt", "x");
        using var ftp = await ConnectAsync(new List<string>());
        var entries = await ftp.ListDirectoryAsync("/", CancellationToken.None);
        // The file is deleted after the listing, so the entry passed to DownloadAsync is out of
        // date.
        File.Delete(Path.Combine(root, "x.txt"));

        var r = await RemoteTransfers.DownloadAsync(ftp, entries, local);

        // The download counts as one failure, with an error made of the file name, ": " and the
        // server's reply, which holds the FTP code 550. No local file is left behind.
        Assert.Equal((0, 1), (r.Ok, r.Failed));
        Assert.StartsWith("x.txt: ", r.Error);
        Assert.Contains("550", r.Error);
        Assert.False(File.Exists(Path.Combine(local, "x.txt")));
    }
}
