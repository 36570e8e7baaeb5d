using System.IO;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

/// <summary>
/// Full-resolution images of the full-screen viewer and editor, decoded once and kept while memory
/// allows; the list preview prefetches the next images so they open at once.
/// </summary>
public static class ImageCache
{
    private static readonly StampedLru<BitmapSource> cache = new(512L << 20, Bytes);
    private static readonly Dictionary<string, Task<BitmapSource?>> loading = new(StringComparer.OrdinalIgnoreCase);

    internal static long Bytes(BitmapSource b) => (long)b.PixelWidth * b.PixelHeight * Math.Max(1, b.Format.BitsPerPixel / 8);

    /// <summary>The image at full size, upright and frozen; null when it can't be decoded.</summary>
    public static Task<BitmapSource?> GetOrLoadFullAsync(string path, CancellationToken ct) => Load(path).WaitAsync(ct);

    /// <summary>Starts decoding the images in the background, so a later GetOrLoadFullAsync finds them ready.</summary>
    public static void Prefetch(IEnumerable<string> paths)
    {
        foreach (var p in paths) _ = Load(p);
    }

    /// <summary>Forgets the image, for a file that was saved, renamed or deleted.</summary>
    public static void Remove(string path)
    {
        cache.Remove(path);
        lock (loading) loading.Remove(path);
    }

    // One decode per path at a time: a prefetch still running is shared by the viewer's request.
    private static Task<BitmapSource?> Load(string path)
    {
        lock (loading)
        {
            if (loading.TryGetValue(path, out var running)) return running;
            Task<BitmapSource?>? task = null;
            task = Task.Run(async () =>
            {
                try
                {
                    var hit = cache.Get(path);
                    if (hit != null) return hit;
                    // Stamped as the file was before decoding, so a save during the decode
                    // leaves an entry that no longer matches.
                    var stamp = StampedLru<BitmapSource>.Stamp(path);
                    var img = (await PreviewService.GeneratePreviewAsync(path, 0, CancellationToken.None)).Image;
                    if (img != null) cache.Put(path, img, stamp);
                    return img;
                }
                finally
                {
                    // Only this decode leaves the table: after a Remove another may have taken its place.
                    lock (loading) if (loading.TryGetValue(path, out var t) && t == task) loading.Remove(path);
                }
            });
            // The task's finally waits for this lock, so it can't finish before it is in the table.
            loading[path] = task;
            return task;
        }
    }
}

/// <summary>
/// The list's side previews (about 900 px) of images already shown, so selecting an image again
/// shows it without decoding; an image changed on disk is decoded again.
/// </summary>
public static class ThumbCache
{
    private static readonly StampedLru<BitmapSource> cache = new(128L << 20, ImageCache.Bytes);

    /// <summary>The stored preview, or null when there is none or the file changed; reads the disk.</summary>
    public static BitmapSource? TryGet(string path) => cache.Get(path);

    /// <summary>Stores a frozen preview of the file as it is now.</summary>
    public static void Save(string path, BitmapSource bmp) => cache.Put(path, bmp);
}

/// <summary>
/// A least-recently-used store of values made from files, each stamped with its file's size and
/// write time and dropped when the file no longer matches; the oldest go once the cost passes the
/// budget (the newest always stays).
/// </summary>
internal sealed class StampedLru<T>(long budget, Func<T, long> cost) where T : class
{
    private readonly LinkedList<(string Key, (long, long) Stamp, T Value)> order = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, (long, long) Stamp, T Value)>> map = new(StringComparer.OrdinalIgnoreCase);
    private long used;

    public static (long, long) Stamp(string path)
    {
        var fi = new FileInfo(path);
        return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc.Ticks) : (-1, 0);
    }

    public T? Get(string path)
    {
        var stamp = Stamp(path);
        lock (order)
        {
            if (!map.TryGetValue(path, out var node)) return null;
            if (node.Value.Stamp != stamp) { Drop(node); return null; }
            order.Remove(node);
            order.AddFirst(node);
            return node.Value.Value;
        }
    }

    public void Put(string path, T value, (long, long)? stamp = null)
    {
        var s = stamp ?? Stamp(path);
        lock (order)
        {
            if (map.TryGetValue(path, out var old)) Drop(old);
            map[path] = order.AddFirst((path, s, value));
            used += cost(value);
            while (used > budget && order.Count > 1) Drop(order.Last!);
        }
    }

    public void Remove(string path)
    {
        lock (order) if (map.TryGetValue(path, out var node)) Drop(node);
    }

    private void Drop(LinkedListNode<(string Key, (long, long) Stamp, T Value)> node)
    {
        order.Remove(node);
        map.Remove(node.Value.Key);
        used -= cost(node.Value.Value);
    }
}
