using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

/// <summary>
/// Shell icons by extension (file or folder, small or large, open or closed), drive icons and the
/// names Explorer shows. Icons are cached: by extension for types, by root for drives.
/// </summary>
public static class IconCache
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr h);

    private const uint Icon = 0x100, DisplayName = 0x200, LargeIcon = 0x0, SmallIcon = 0x1,
        OpenIcon = 0x2, UseFileAttributes = 0x10;
    private const uint AttrDirectory = 0x10, AttrNormal = 0x80;

    private static readonly ConcurrentDictionary<(string, bool, bool, bool), ImageSource?> icons = new();
    private static readonly ConcurrentDictionary<string, ImageSource?> driveIcons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The generic icon of a type: ext is "" for a folder, the extension (".jpg") for a file. No
    /// file is needed: the shell answers from the attributes.
    /// </summary>
    public static ImageSource? GetIcon(string ext, bool directory, bool small = false, bool open = false) =>
        icons.GetOrAdd((ext.ToLowerInvariant(), directory, small, open), k =>
            Load(directory ? "folder" : "file" + k.Item1,
                 directory ? AttrDirectory : AttrNormal,
                 UseFileAttributes | (small ? SmallIcon : LargeIcon) | (open ? OpenIcon : 0)));

    /// <summary>The large icon of a drive ("C:\", "\\server\share\"), null when the shell has none.</summary>
    public static ImageSource? GetDriveIcon(string root) =>
        driveIcons.GetOrAdd(root, r => Load(r, 0, LargeIcon));

    /// <summary>The name Explorer shows for the path ("OS (C:)"), null when the shell has none.</summary>
    public static string? GetShellDisplayName(string path)
    {
        try
        {
            var info = new SHFILEINFO();
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), DisplayName) == IntPtr.Zero)
                return null;
            return string.IsNullOrWhiteSpace(info.szDisplayName) ? null : info.szDisplayName;
        }
        catch { return null; }
    }

    private static ImageSource? Load(string path, uint attributes, uint flags)
    {
        try
        {
            var info = new SHFILEINFO();
            SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), Icon | flags);
            if (info.hIcon == IntPtr.Zero) return null;
            try
            {
                var bmp = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen so the cached icon can be shown from any thread.
                bmp.Freeze();
                return bmp;
            }
            finally { DestroyIcon(info.hIcon); }
        }
        catch { return null; }
    }
}
