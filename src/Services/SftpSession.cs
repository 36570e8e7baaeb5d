/*
 * Implements IRemoteSession over the SSH.NET SftpClient, with each call to the server waiting on
 * one semaphore so that only one request runs at a time. The blocking SSH.NET calls for transfer,
 * rename, tree delete and folder creation run under Task.Run while the gate is held. Transfers
 * report progress in whole percents, and only when the value changes. The constructor only
 * configures the client, so ConnectAsync must come before any other call, and Dispose releases
 * both the client and the semaphore.
 */
using System.IO;
using Renci.SshNet;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

/// <summary>
/// Client SFTP (SSH) tramite SSH.NET. La password resta solo in memoria,
/// niente salvataggio.
/// </summary>
public class SftpSession : IRemoteSession
{
    private readonly SftpClient client;

    // Tutte le richieste al server passano da qui, una alla volta: alcuni
    // server SSH rifiutano la seconda richiesta parallela ("Failure").
    private readonly SemaphoreSlim gate = new(1, 1);

    public string Host { get; }
    /// <summary>
    /// Raised with status text for connect and listing, and not raised for transfers or deletes.
    /// </summary>
    public event Action<string>? LogLine;

    public SftpSession(string host, int port, string user, string password)
    {
        Host = host;
        client = new SftpClient(host, port, user, password);
        // Timeout brevi: un server che non risponde non tiene bloccato il pannello.
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
        client.OperationTimeout = TimeSpan.FromSeconds(15);
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        LogLine?.Invoke("Connessione SSH a " + Host + "...");
        // Connecting also takes the gate, so a request made during connection waits for it.
        await gate.WaitAsync(ct);
        try { await client.ConnectAsync(ct); } finally { gate.Release(); }
        LogLine?.Invoke("Connesso.");
    }

    public async Task<List<FileEntry>> ListDirectoryAsync(string path, CancellationToken ct)
    {
        LogLine?.Invoke("Richiesta elenco di " + path + "...");
        var items = new List<Renci.SshNet.Sftp.ISftpFile>();
        // L'elenco si legge tutto dentro il gate; le voci si convertono dopo
        // averlo rilasciato.
        await gate.WaitAsync(ct);
        try
        {
            await foreach (var file in client.ListDirectoryAsync(path, ct))
            {
                if (file.Name == "." || file.Name == "..") continue;
                items.Add(file);
            }
        }
        finally { gate.Release(); }
        // The items are converted after the gate is released, so the next request can start
        // meanwhile.
        LogLine?.Invoke($"Ricevuti {items.Count} elementi.");
        var entries = new List<FileEntry>(items.Count);

        foreach (var file in items)
        {
            // Folders get no Size or Extension, and the dot entries have already been dropped
            // above.
            entries.Add(file.IsDirectory
                ? new FileEntry
                {
                    Name = file.Name,
                    FullPath = file.FullName,
                    IsDirectory = true,
                    Modified = file.LastWriteTime,
                    IsFtp = true
                }
                : new FileEntry
                {
                    Name = file.Name,
                    FullPath = file.FullName,
                    IsDirectory = false,
                    Size = file.Length,
                    Modified = file.LastWriteTime,
                    Extension = Path.GetExtension(file.Name),
                    IsFtp = true
                });
        }
        return entries;
    }

    public async Task UploadAsync(string localPath, string remotePath, CancellationToken ct,
        IProgress<double>? progress = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The token only stops the task before it starts, because UploadFile itself is given
            // no token.
            await Task.Run(() =>
            {
                using var fs = File.OpenRead(localPath);
                long total = fs.Length;
                int last = -1;
                client.UploadFile(fs, remotePath, canOverride: true, n =>
                {
                    // n is the number of bytes sent: with total 2000 and n 500, pct is 25, and an
                    // empty file reports 100.
                    int pct = total > 0 ? (int)((long)(n * 100UL) / total) : 100;
                    if (pct != last) { last = pct; progress?.Report(pct); }
                });
            }, ct);
        }
        finally { gate.Release(); }
    }

    public async Task DownloadAsync(string remotePath, string localPath, CancellationToken ct,
        IProgress<double>? progress = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            await Task.Run(() =>
            {
                // File.Create makes the local file or truncates it before the download starts.
                using var fs = new ThrottledWriteStream(File.Create(localPath), 1);
                // The size is read first, so the callback below can turn bytes into a percentage.
                long total = client.GetAttributes(remotePath).Size;
                int last = -1;
                client.DownloadFile(remotePath, fs, n =>
                {
                    int pct = total > 0 ? (int)((long)(n * 100UL) / total) : 100;
                    if (pct != last) { last = pct; progress?.Report(pct); }
                });
            }, ct);
        }
        finally { gate.Release(); }
    }

    public async Task DeleteFileAsync(string remotePath)
    {
        // Waits without a token, so a long transfer holding the gate delays the delete.
        await gate.WaitAsync();
        try { await client.DeleteFileAsync(remotePath, CancellationToken.None); } finally { gate.Release(); }
    }

    public async Task RenameAsync(string remotePath, string newPath)
    {
        await gate.WaitAsync();
        try { await Task.Run(() => client.RenameFile(remotePath, newPath)); }
        finally { gate.Release(); }
    }

    public async Task DeleteDirectoryAsync(string remotePath)
    {
        await gate.WaitAsync();
        try
        {
            // Deletes depth first, so files and subfolders go before each folder.
            await Task.Run(() => DeleteTree(remotePath));
            // Se la cartella c'e' ancora, il server non l'ha eliminata.
            if (await client.ExistsAsync(remotePath, CancellationToken.None))
                throw new IOException("il server non ha eliminato la cartella");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Uses blocking calls and recurses, and any error stops it partway, leaving the files already
    /// deleted gone.
    /// </summary>
    private void DeleteTree(string path) // in gate, solo via DeleteDirectoryAsync
    {
        foreach (var f in client.ListDirectory(path))
        {
            if (f.Name is "." or "..") continue;
            if (f.IsDirectory) DeleteTree(f.FullName);
            else client.DeleteFile(f.FullName);
        }
        client.DeleteDirectory(path);
    }

    public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { return await client.ExistsAsync(remotePath, ct); }
        finally { gate.Release(); }
    }

    public async Task EnsureDirectoryAsync(string remotePath)
    {
        await gate.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                // Builds the path from the root: "/home/u/docs" checks /home, /home/u and
                // /home/u/docs, creating each one that is missing, and a relative path is treated
                // as absolute.
                string cur = "";
                foreach (var part in remotePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    cur += "/" + part;
                    if (!client.Exists(cur)) client.CreateDirectory(cur);
                }
            });
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Errors while disposing are swallowed, so the semaphore is disposed even if the client
    /// throws.
    /// </summary>
    public void Dispose()
    {
        try { client.Dispose(); } catch { }
        try { gate.Dispose(); } catch { }
    }
}
