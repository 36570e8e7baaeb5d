using System.Text.Json.Serialization;

namespace NiceExplorer.Models;

/// <summary>Una cartella o una connessione salvata tra i preferiti.</summary>
public class FavoriteEntry
{
    public string Name { get; set; } = "";

    /// <summary>Percorso locale della cartella (destinazione del link).</summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Unlike Path, LocalPath may be null.
    /// </summary>
    public string? LocalPath { get; set; }

    // ---- Connessioni salvate -------------------------------------------------

    /// <summary>False = cartella locale, True = connessione di rete.</summary>
    public bool IsConnection { get; set; } = true;
    public bool IsFtp { get; set; }
    /// <summary>True = "ftps://" (FTP esplicito su TLS). False = "ftp://"
    /// in chiaro oppure SFTP, secondo <see cref="UseSftp"/>.</summary>
    public bool UseFtps { get; set; }
    /// <summary>True = "sftp://".</summary>
    public bool UseSftp { get; set; }
    public string Host { get; set; } = "";
    /// <summary>
    /// Defaults to 21; set it explicitly for SFTP or other servers.
    /// </summary>
    public int Port { get; set; } = 21;
    public string User { get; set; } = "";
    /// <summary>Password cifrata.</summary>
    public string PasswordEnc { get; set; } = "";
    public string RemotePath { get; set; } = "/";

    public bool Pinned { get; set; } = true;

    /// <summary>
    /// Properties marked JsonIgnore exist only at runtime and are lost after a save and reload.
    /// </summary>
    [JsonIgnore] public bool Builtin { get; set; }

    [JsonIgnore] public bool Auto { get; set; }

    [JsonIgnore] public bool IsLastFolder { get; set; }
    [JsonIgnore] public string? SyncAccountKey { get; set; }
    [JsonIgnore] public string? SyncLocalBase { get; set; }
    [JsonIgnore] public string? SyncRemoteBase { get; set; }
    [JsonIgnore] public string? SyncRemotePath { get; set; }
}
