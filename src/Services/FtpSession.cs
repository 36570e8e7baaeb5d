/*
 * Wraps one AsyncFtpClient as a remote session, using explicit FTPS when asked. Every public
 * operation takes the single-slot gate around its client calls, so only one command runs on the
 * connection at a time. Protocol log lines pass through FtpLogRelay to the LogLine event. Listings
 * are mapped to FileEntry objects, and progress is reduced to whole percents. Directory deletion
 * walks the tree and then checks that the folder is really gone. Dispose releases both the client
 * and the gate.
 */
using System.IO;
using FluentFTP;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

public class FtpSession : IRemoteSession, IDisposable
{
    public AsyncFtpClient Client { get; }
    public string Host { get; }
    public event Action<string>? LogLine;
    /// <summary>
    /// The gate is not re-entrant. DeleteTreeAsync therefore runs under the permit held by
    /// DeleteDirectoryAsync and never waits on the gate itself, because waiting again would
    /// deadlock.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public FtpSession(string host, int port, string user, string password, bool useFtps)
    {
        Host = host;
        Client = new AsyncFtpClient(host, user, password, port);
        // The lambda reads LogLine on every line, so handlers attached after construction still
        // receive output.
        Client.Logger = new FtpLogRelay(line => LogLine?.Invoke(line));
        // Timeouts are in milliseconds: 8 s to connect and 15 s per read, on both the control and
        // data connections.
        Client.Config.ConnectTimeout = 8000;
        Client.Config.ReadTimeout = 15000;
        Client.Config.DataConnectionConnectTimeout = 8000;
        Client.Config.DataConnectionReadTimeout = 15000;
        if (useFtps)
        {
            Client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
        }
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { await Client.Connect(ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task<List<FileEntry>> ListDirectoryAsync(string path, CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        FtpListItem[] items;
        // The gate is released before mapping, so converting the listing does not block other
        // operations.
        try { items = await Client.GetListing(path, ct).ConfigureAwait(false); }
        finally { gate.Release(); }

        var list = new List<FileEntry>(items.Length);
        foreach (var it in items)
        {
            // Anything that is not a Directory, links included, becomes a non-directory entry with
            // an extension.
            bool isDir = it.Type == FtpObjectType.Directory;
            list.Add(new FileEntry
            {
                Name = it.Name,
                FullPath = it.FullName,
                IsDirectory = isDir,
                Size = it.Size,
                Modified = it.Modified,
                Extension = isDir ? "" : System.IO.Path.GetExtension(it.Name),
                IsFtp = true
            });
        }
        return list;
    }

    // whole-percent steps only; negative values (unknown length) are dropped
    private static IProgress<FtpProgress>? WrapProgress(IProgress<double>? progress)
    {
        if (progress == null) return null;
        // The last value is kept per wrapper, so each transfer starts fresh. For example, 12.3 and
        // 12.9 both truncate to 12 and are reported once, and -1 is dropped.
        int last = -1;
        return new Progress<FtpProgress>(x =>
        {
            int p = (int)x.Progress;
            if (p < 0 || p == last) return;
            last = p;
            progress.Report(p);
        });
    }

    public async Task UploadAsync(string localPath, string remotePath, CancellationToken ct, IProgress<double>? progress = null)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An existing remote file is overwritten, and missing remote folders are created.
            await Client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, true, FtpVerify.None, WrapProgress(progress), ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public async Task DownloadAsync(string remotePath, string localPath, CancellationToken ct, IProgress<double>? progress = null)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // FluentFTP's rate limit is KB/s; Bandwidth gives bytes/s. The limit is changed here
            // only — never while another download's transfer is in flight.
            Client.Config.DownloadRateLimit = (uint)(Bandwidth.PerShareBps(1) / 1024);
            // Resume continues a partially present local file instead of starting over.
            await Client.DownloadFile(localPath, remotePath, FtpLocalExists.Resume, FtpVerify.None, WrapProgress(progress), ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public async Task DeleteFileAsync(string remotePath)
    {
        // This method takes no cancellation token, so it waits on the gate for as long as needed.
        await gate.WaitAsync().ConfigureAwait(false);
        try { await Client.DeleteFile(remotePath).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task RenameAsync(string remotePath, string newPath)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { await Client.Rename(remotePath, newPath).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    // some servers refuse RMD on non-empty dirs; a manual walk works everywhere.
    // VerifyAbsent: many servers (notably ProFTPD) report success on "550 Permission denied" —
    // the dir stays there. Throw so the caller reports "failed" instead of faking a deletion.
    public async Task DeleteDirectoryAsync(string remotePath)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await DeleteTreeAsync(remotePath).ConfigureAwait(false);
            // The check runs after the walk, under the same gate permit, so no other command can
            // change the tree in between.
            if (await Client.DirectoryExists(remotePath).ConfigureAwait(false))
                throw new IOException("il server non ha eliminato la cartella (permessi o file che non si possono togliere)");
        }
        finally { gate.Release(); }
    }

    private async Task DeleteTreeAsync(string path)
    {
        // DereferenceLinks: a symlink is a plain file here — removing it through the link would
        // delete (or wander into) the *target*, and then the dir isn't empty => 550 escalation
        foreach (var item in await Client.GetListing(path).ConfigureAwait(false))
        {
            // Skipping these entries keeps the walk from recursing into the folder itself or its
            // parent.
            if (item.Name is "." or "..") continue;
            if (item.Type == FtpObjectType.Directory)
                await DeleteTreeAsync(item.FullName).ConfigureAwait(false);
            else
                await Client.DeleteFile(item.FullName).ConfigureAwait(false);
        }
        // The folder itself is removed last, after its contents have been cleared depth-first.
        await Client.DeleteDirectory(path).ConfigureAwait(false);
    }

    public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await Client.DirectoryExists(remotePath, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public async Task EnsureDirectoryAsync(string remotePath)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // Passing true creates any missing parent folders as well.
        try { await Client.CreateDirectory(remotePath, true).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        // Each step swallows its own exception, so a failure disposing the client still lets the
        // gate be disposed.
        try { Client.Dispose(); } catch { }
        try { gate.Dispose(); } catch { }
    }
}
