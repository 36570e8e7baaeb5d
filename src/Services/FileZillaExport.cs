/*
 * Writes an XML site list containing only the favorites flagged as FTP. Write builds the document
 * and saves it to the given path. Server turns each entry into one Server element: it picks the
 * protocol code, works out the logon type, and adds a base64 password only when passwords are
 * requested and one exists. BuildRemoteDir encodes the remote path as length-prefixed segments.
 */
using System.Xml.Linq;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

// Exports picked favorites to FileZilla's sitemanager.xml format (v3.66+), so they import via
// File > Import... .
public static class FileZillaExport
{
    public static void Write(string path, IEnumerable<FavoriteEntry> entries, bool includePasswords)
    {
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement("FileZilla3",
                new XAttribute("version", "3.66.5"), new XAttribute("platform", "windows"),
                new XElement("Servers", entries.Where(e => e.IsFtp).Select(e => Server(e, includePasswords)))));
        doc.Save(path);
    }

    private static XElement Server(FavoriteEntry e, bool includePasswords)
    {
        int protocol = e.UseSftp ? 1 : e.UseFtps ? 4 : 0;              // FTP / SFTP / FTPES
        string password = includePasswords ? FavoritesStore.DecryptPassword(e.PasswordEnc) : "";
        // A blank user gives 0. A user with an exported, non-empty password gives 1. Any other
        // user gives 2, including one whose stored password decrypts to empty.
        int logon = string.IsNullOrEmpty(e.User) ? 0 : includePasswords && password.Length != 0 ? 1 : 2; // none/normal/ask

        var server = new XElement("Server",
            new XElement("Host", e.Host), new XElement("Port", e.Port),
            new XElement("Protocol", protocol), new XElement("Type", 0),
            new XElement("User", e.User));
        // Pass is written only for logon 1, so password text never appears otherwise.
        if (logon == 1) server.Add(new XElement("Pass", new XAttribute("encoding", "base64"),
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password))));
        server.Add(
            new XElement("Logontype", logon),
            new XElement("TimezoneOffset", 0),
            new XElement("PasvMode", "MODE_DEFAULT"),
            new XElement("MaximumMultipleConnections", 0),
            new XElement("EncodingType", "Auto"),
            new XElement("BypassProxy", 0),
            new XElement("Name", e.Name),
            new XElement("Comments", ""));
        // LocalDir and SyncBrowsing both follow the same non-blank LocalPath test, so syncing is
        // enabled only when a local folder is written.
        if (!string.IsNullOrWhiteSpace(e.LocalPath)) server.Add(new XElement("LocalDir", e.LocalPath));
        server.Add(
            new XElement("RemoteDir", BuildRemoteDir(e.RemotePath)),
            new XElement("SyncBrowsing", string.IsNullOrWhiteSpace(e.LocalPath) ? 0 : 1));
        return server;
    }

    private static string BuildRemoteDir(string path)
    {
        // Each segment is appended as its length and then its text, so "/pub/files" becomes "1 0 3
        // pub 5 files", and a null or root path leaves just "1 0".
        var sb = new System.Text.StringBuilder("1 0");
        foreach (var part in (path ?? "/").Split('/', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(' ').Append(part.Length).Append(' ').Append(part);
        return sb.ToString();
    }
}
