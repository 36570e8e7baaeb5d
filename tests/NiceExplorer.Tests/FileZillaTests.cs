/*
 * Writes favourites as a FileZilla site file with FileZillaExport and reads them back with
 * FileZillaImport.Parse. It also builds a FileZilla XML file by hand, with a folder, a protocol
 * that cannot be used and missing fields, and checks what the import makes of it.
 */
using System.Xml.Linq;
using NiceExplorer.Models;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class FileZillaTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates the empty file right away, and Dispose deletes it.
    /// </summary>
    private readonly string file = Path.GetTempFileName();

    public void Dispose() => File.Delete(file);

    [Fact]
    public void ImportReadsBackWhatExportWrites()
    {
        var favs = new[]
        {
            new FavoriteEntry { Name = "Sito", IsFtp = true, Host = "ftp.example.org", Port = 2121, User = "mario", RemotePath = "/pub/i miei file" },
            new FavoriteEntry { Name = "Sicuro", IsFtp = true, UseFtps = true, Host = "h2", RemotePath = "/", LocalPath = @"C:\Siti" },
            new FavoriteEntry { Name = "Ssh", IsFtp = true, UseSftp = true, Host = "h3", Port = 22, RemotePath = "/home/u" },
            new FavoriteEntry { Name = "Locale", IsFtp = false, Path = @"C:\x" },
        };
        // "Locale" is not an FTP entry, so only three sites are written.
        FileZillaExport.Write(file, favs, includePasswords: false);

        var sites = FileZillaImport.Parse(file);

        Assert.Equal(3, sites.Count);
        Assert.All(sites, s => Assert.True(s.Supported));
        var (a, b, c) = (sites[0].Entry, sites[1].Entry, sites[2].Entry);
        Assert.Equal(("Sito", "ftp.example.org", 2121, "mario", "/pub/i miei file", false, false), (a.Name, a.Host, a.Port, a.User, a.RemotePath, a.UseFtps, a.UseSftp));
        Assert.Equal((true, false, "/", @"C:\Siti"), (b.UseFtps, b.UseSftp, b.RemotePath, b.LocalPath));
        // "Ssh" had no local folder, so it reads back as null.
        Assert.Equal((true, "/home/u", null), (c.UseSftp, c.RemotePath, c.LocalPath));
    }

    [Fact]
    public void SitesInFoldersAreReadAndOtherProtocolsSkipped()
    {
        // Two sites sit inside a Folder and must still be found. A server with no Name takes its
        // Host as name ("b", "c"). Protocol 3 is skipped with a reason, protocol 7 is unsupported,
        // and protocol 1 with an empty RemoteDir comes back with port 22 and "/".
        new XDocument(new XElement("FileZilla3", new XElement("Servers",
            new XElement("Folder", "Lavoro",
                new XElement("Server", new XElement("Host", "a"), new XElement("Protocol", 3), new XElement("Name", "Implicito")),
                new XElement("Server", new XElement("Host", "b"), new XElement("Protocol", 7))),
            new XElement("Server", new XElement("Host", "c"), new XElement("Protocol", 1), new XElement("RemoteDir", ""))))).Save(file);

        var sites = FileZillaImport.Parse(file);

        Assert.Equal(new[] { "Implicito", "b", "c" }, sites.Select(s => s.Entry.Name));
        Assert.Equal("Protocollo non supportato: FTPS implicito", sites[0].SkipReason);
        Assert.False(sites[1].Supported);
        Assert.Equal((true, 22, "/"), (sites[2].Supported, sites[2].Entry.Port, sites[2].Entry.RemotePath));
    }
}
