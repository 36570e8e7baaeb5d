using System.Xml.Linq;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

/// <summary>A site read from FileZilla's XML; SkipReason says why it cannot be imported.</summary>
public record FileZillaSite(FavoriteEntry Entry, string? SkipReason)
{
    public bool Supported => SkipReason == null;
}

// Reads FileZilla's sitemanager.xml (the Site Manager export, or what FileZillaExport writes) into
// connection favourites. Sites inside Folder elements are read too.
public static class FileZillaImport
{
    public static List<FileZillaSite> Parse(string path) =>
        XDocument.Load(path).Descendants("Server").Select(Site).ToList();

    private static FileZillaSite Site(XElement s)
    {
        string Text(string name) => s.Element(name)?.Value.Trim() ?? "";
        int protocol = int.TryParse(Text("Protocol"), out var p) ? p : 0;
        // FileZilla numbers: 0 FTP (TLS if available), 6 plain FTP, 4 explicit FTPS, 3 implicit
        // FTPS, 1 SFTP; the others are cloud and web protocols.
        string? skip = protocol switch
        {
            0 or 1 or 4 or 6 => null,
            3 => "Protocollo non supportato: FTPS implicito",
            _ => "Protocollo non supportato (" + protocol + ")",
        };
        var e = new FavoriteEntry
        {
            IsFtp = true,
            IsConnection = true,
            UseSftp = protocol == 1,
            UseFtps = protocol == 4,
            Host = Text("Host"),
            Port = int.TryParse(Text("Port"), out var port) ? port : protocol == 1 ? 22 : 21,
            User = Text("User"),
            RemotePath = ParseRemoteDir(Text("RemoteDir")),
            LocalPath = Text("LocalDir") is { Length: > 0 } local ? local : null,
        };
        e.Name = Text("Name") is { Length: > 0 } name ? name : e.Host;
        var pass = s.Element("Pass");
        // Base64 of UTF-8 in recent files, plain text in old ones; "crypt" (master password) cannot
        // be read and leaves the password empty.
        string? plain = pass?.Attribute("encoding")?.Value switch
        {
            null => pass?.Value,
            "base64" => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(pass.Value)),
            _ => null,
        };
        if (!string.IsNullOrEmpty(plain)) e.PasswordEnc = FavoritesStore.EncryptPassword(plain);
        return new FileZillaSite(e, skip);
    }

    /// <summary>
    /// Decodes "1 0 3 pub 5 files" (server type, prefix length and prefix, then length-prefixed
    /// segments, which may hold spaces) into "/pub/files". Empty gives "/".
    /// </summary>
    private static string ParseRemoteDir(string dir)
    {
        var parts = new List<string>();
        int i = 0;
        int Number()
        {
            int start = i;
            while (i < dir.Length && char.IsDigit(dir[i])) i++;
            int n = int.Parse(dir.AsSpan(start, i - start));
            i++; // the space after it
            return n;
        }
        string Segment(int len)
        {
            string seg = dir.Substring(i, len);
            i += len + 1;
            return seg;
        }
        if (dir.Length > 0)
        {
            Number();                                   // server type
            int prefix = Number();
            if (prefix > 0) Segment(prefix);
            while (i < dir.Length) parts.Add(Segment(Number()));
        }
        return "/" + string.Join("/", parts);
    }
}
