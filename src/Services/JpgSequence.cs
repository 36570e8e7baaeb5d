using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using NiceExplorer.Services;

namespace NiceExplorer.Services;

/// <summary>Salva i fotogrammi del tratto come JPG numerati (nome_01, nome_02...), nella cartella del video
/// o in una sottocartella dedicata, e ne calcola la stima del peso senza estrarli davvero.</summary>
public static class JpgSequence
{
    /// <summary>Oltre questo numero di file il lavoro (e lo spazio) sarebbero troppi: fermiamo prima.</summary>
    public const int MaxFiles = 5000;

    /// <summary>Quanti fotogrammi escono dal tratto alla frequenza data.</summary>
    public static int Count(TimeSpan start, TimeSpan end, double fps)
        => Math.Max(1, (int)Math.Floor((end - start).TotalSeconds * fps + 1e-9));

    /// <summary>
    /// The index is padded to a fixed width, so the files sort in order by name: stem "a", 7, 3
    /// digits gives "a_007.jpg".
    /// </summary>
    private static string Name(string stem, int index, int digits)
        => stem + "_" + index.ToString().PadLeft(digits, '0') + ".jpg";

    /// <summary>Salva tutto. Restituisce quanti file, il primo e la cartella in cui sono finiti.</summary>
    public static async Task<(int Count, string First, string Folder)> CreateAsync(
        VideoSource src, TimeSpan start, TimeSpan end, double fps, int width, int jpegQuality, bool subfolder,
        Action<double, string> progress, CancellationToken ct, IReadOnlyList<CensorBox>? censor = null)
    {
        // Adds 1e-9 before the floor so a product like 4.9999999 still counts as 5. Start 0, end
        // 2.5 s, 2 fps gives 5. Never fewer than 1.
        int n = Count(start, end, fps);
        if (n > MaxFiles)
            throw new InvalidOperationException($"Troppi file ({n}, il massimo e' {MaxFiles}): accorcia il tratto o scegli un intervallo piu' lungo.");
        var videoDir = Path.GetDirectoryName(Path.GetFullPath(src.Path))!;
        var stem = Path.GetFileNameWithoutExtension(src.Path);
        var folder = videoDir;
        if (subfolder)
        {
            folder = Path.Combine(videoDir, stem + "_frames");
            // Each run gets its own new subfolder and never mixes with an earlier one.
            for (int i = 2; Directory.Exists(folder); i++) folder = Path.Combine(videoDir, $"{stem}_frames ({i})");
            Directory.CreateDirectory(folder);
        }
        // se esiste gia' una sequenza col nome base scelto, aggiungiamo (2), (3)... per non sovrascrivere
        int digits = n.ToString().Length;
        var baseStem = stem;
        // Only the first file name is checked. If it is taken, the whole sequence moves to a new
        // stem.
        for (int i = 2; File.Exists(Path.Combine(folder, Name(stem, 1, digits))); i++) stem = $"{baseStem} ({i})";

        var created = new List<string>();
        int done = 0;
        try
        {
            // At most 4 frames are extracted and encoded at a time.
            for (int base0 = 0; base0 < n; base0 += 4)
            {
                ct.ThrowIfCancellationRequested();
                await Task.WhenAll(Enumerable.Range(base0, Math.Min(4, n - base0)).Select(async i =>
                {
                    // Frame i is taken at start + i/fps. At 2 fps frame 3 is at start + 1.5 s. The
                    // same time is used for censoring.
                    var t = start + TimeSpan.FromSeconds(i / fps);
                    var frame = await src.FrameAsync(t, width, ct);
                    var dest = Path.Combine(folder, Name(stem, i + 1, digits));
                    // oscuramento: disegniamo sul fotogramma prima di scrivere il file
                    await Task.Run(() =>
                    {
                        using var img = Image.Load<Rgba32>(frame);
                        VideoCensor.Apply(img, censor, t.TotalSeconds);
                        img.SaveAsJpeg(dest, new JpegEncoder { Quality = Math.Clamp(jpegQuality, 40, 100) });
                    }, ct);
                    // Tasks in a batch finish in parallel, so the list and the counter need a lock
                    // and an atomic increment.
                    lock (created) created.Add(dest);
                    var d = Interlocked.Increment(ref done);
                    progress(d * 100.0 / n, $"Salvo le immagini... {d}/{n}");
                }));
            }
        }
        catch
        {
            // On a failure or a cancellation, only the files written by this run are removed. The
            // list is copied before the loop.
            foreach (var f in created.ToList()) { try { File.Delete(f); } catch { } }
            // Non-recursive delete, so it succeeds only if the folder is empty.
            if (subfolder) { try { Directory.Delete(folder); } catch { } }
            throw;
        }
        return (n, Path.Combine(folder, Name(stem, 1, digits)), folder);
    }

    /// <summary>Pesa i JPG di un campione di fotogrammi (codificati come verranno salvati)
    /// e moltiplica per quanti ne usciranno.</summary>
    public static Task<long> EstimateBytesAsync(IReadOnlyList<byte[]> samples, int count, int jpegQuality, CancellationToken ct = default)
    {
        // With no samples the estimate is 0 and nothing is encoded.
        if (samples.Count == 0) return Task.FromResult(0L);
        return Task.Run(() =>
        {
            long sum = 0;
            foreach (var frame in samples)
            {
                ct.ThrowIfCancellationRequested();
                using var img = Image.Load<Rgba32>(frame);
                using var ms = new MemoryStream();
                img.SaveAsJpeg(ms, new JpegEncoder { Quality = Math.Clamp(jpegQuality, 40, 100) });
                sum += ms.Length;
            }
            // Average sample size times count: 3 samples totalling 300 KB and 100 frames gives
            // 10,000 KB.
            return (long)((double)sum / samples.Count * count);
        }, ct);
    }
}
