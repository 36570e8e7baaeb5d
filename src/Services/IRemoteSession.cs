/*
 * Defines the contract a remote session keeps, so callers can connect, browse, transfer and change
 * files without knowing which protocol is behind it, and can follow its log through an event.
 */
using NiceExplorer.Models;

namespace NiceExplorer.Services;

/// <summary>A connection to an FTP/FTPS or SFTP server, as FtpSession and SftpSession implement it.</summary>
public interface IRemoteSession : IDisposable
{
    string Host { get; }
    event Action<string>? LogLine;
    Task ConnectAsync(CancellationToken ct);
    Task<List<FileEntry>> ListDirectoryAsync(string path, CancellationToken ct);
    Task UploadAsync(string localPath, string remotePath, CancellationToken ct, IProgress<double>? progress = null);
    Task DownloadAsync(string remotePath, string localPath, CancellationToken ct, IProgress<double>? progress = null);
    Task DeleteFileAsync(string remotePath);
    Task RenameAsync(string remotePath, string newPath);
    Task DeleteDirectoryAsync(string remotePath);
    /// <summary>
    /// The token here has a default, unlike connecting, listing and transfers, so a caller can
    /// check without one.
    /// </summary>
    Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken ct = default);
    Task EnsureDirectoryAsync(string remotePath);
}
