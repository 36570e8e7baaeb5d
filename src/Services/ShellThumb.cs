using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

/// <summary>
/// Miniature dalla shell di Windows, le stesse dell'Esplora risorse e anche
/// per tipi che la GDI+ non apre (filmati, RAW).
/// </summary>
public static partial class ShellThumb
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    private const int ThumbnailOnly = 0x8;   // niente icona generica se non ha miniatura vera
    private const int IconOnly = 0x4;

    /// <summary>Miniatura (o icona) del file, null se la shell non sa darne una decente.</summary>
    public static BitmapSource? Get(string path, int size, bool iconOnly = false)
    {
        try
        {
            var guid = typeof(IShellItem).GUID;
            // With PreserveSig false, a failing HRESULT becomes an exception, which is caught
            // below as null.
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out var item);
            if (item is not IShellItemImageFactory factory) return null;
            // GetImage returns an HRESULT. Any nonzero value or a null handle means no image, and
            // the caller gets null.
            if (factory.GetImage(new Size { cx = size, cy = size }, iconOnly ? IconOnly : ThumbnailOnly, out IntPtr hbitmap) != 0
                || hbitmap == IntPtr.Zero) return null;
            // The bitmap handle belongs to this method and is released in the finally, whether or
            // not the conversion succeeds.
            try
            {
                var bmp = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Once frozen, the image can be passed to other threads.
                bmp.Freeze();
                return bmp;
            }
            finally { DeleteObject(hbitmap); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Sequential layout matches the native pair of 32-bit ints that GetImage expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size { public int cx, cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(Size size, int flags, out IntPtr hbitmap);
    }
}
