using System.Runtime.InteropServices;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

/// <summary>
/// The local network: the computers it announces (Network tab) and the shared folders of a server,
/// opened as "\\server".
/// </summary>
public static class NetworkBrowser
{
    /// <summary>True for "\\server" (trailing backslash allowed): a server, not one of its folders.</summary>
    public static bool IsServerRoot(string path)
    {
        if (!path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        var name = path.Trim('\\');
        return name.Length > 0 && !name.Contains('\\');
    }

    /// <summary>
    /// The server's shared folders as folder entries "\\server\name", sorted. Hidden and admin
    /// shares (C$, IPC$) and printers are left out, as Explorer does. A failure throws with its
    /// system message, which the pane shows.
    /// </summary>
    public static List<FileEntry> ListShares(string path)
    {
        string server = @"\\" + path.Trim('\\');
        var shares = new List<FileEntry>();
        int resume = 0, rc;
        do
        {
            rc = NetShareEnum(server, 1, out var buf, -1, out int read, out _, ref resume);
            if (rc != 0 && rc != MoreData) throw new System.ComponentModel.Win32Exception(rc);
            try
            {
                int size = Marshal.SizeOf<SHARE_INFO_1>();
                for (int i = 0; i < read; i++)
                {
                    var s = Marshal.PtrToStructure<SHARE_INFO_1>(buf + i * size);
                    if (s.shi1_type != DiskTree || s.shi1_netname.EndsWith('$')) continue;
                    shares.Add(new FileEntry { Name = s.shi1_netname, FullPath = server + @"\" + s.shi1_netname, IsDirectory = true });
                }
            }
            finally { if (buf != IntPtr.Zero) NetApiBufferFree(buf); }
        } while (rc == MoreData);
        shares.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return shares;
    }

    /// <summary>
    /// The computers of the workgroup or domain announced on the network, by name without "\\",
    /// sorted. Empty when the network shows none (the user can then type a name).
    /// </summary>
    public static Task<List<string>> FindComputersAsync() => Task.Run(() =>
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (WNetOpenEnum(ResourceContext, 0, 0, IntPtr.Zero, out var handle) != 0) return names.ToList();
        var buf = Marshal.AllocHGlobal(BufSize);
        try
        {
            while (true)
            {
                int count = -1, size = BufSize;
                if (WNetEnumResource(handle, ref count, buf, ref size) != 0) break; // also ERROR_NO_MORE_ITEMS
                int step = Marshal.SizeOf<NETRESOURCE>();
                for (int i = 0; i < count; i++)
                {
                    var r = Marshal.PtrToStructure<NETRESOURCE>(buf + i * step);
                    if (r.dwDisplayType == DisplayServer && !string.IsNullOrEmpty(r.lpRemoteName))
                        names.Add(r.lpRemoteName.TrimStart('\\'));
                }
            }
        }
        finally { Marshal.FreeHGlobal(buf); WNetCloseEnum(handle); }
        return names.ToList();
    });

    private const int MoreData = 234, DiskTree = 0, ResourceContext = 5, DisplayServer = 2, BufSize = 64 * 1024;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHARE_INFO_1
    {
        public string shi1_netname;
        public uint shi1_type;
        public string shi1_remark;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope, dwType, dwDisplayType, dwUsage;
        public string? lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(string server, int level, out IntPtr buf, int prefMaxLen,
        out int entriesRead, out int totalEntries, ref int resume);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buf);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetOpenEnum(int scope, int type, int usage, IntPtr resource, out IntPtr handle);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetEnumResource(IntPtr handle, ref int count, IntPtr buffer, ref int size);

    [DllImport("mpr.dll")]
    private static extern int WNetCloseEnum(IntPtr handle);
}
