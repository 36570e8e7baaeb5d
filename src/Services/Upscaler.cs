namespace NiceExplorer.Services;

/// <summary>Enlargement 2x or 4x with Real-ESRGAN (general x4v3) through onnxruntime.</summary>
public static class Upscaler
{
    // The model always enlarges 4 times; 2x averages each 2x2 block of its output.
    private const int Scale = 4, Tile = 192, Pad = 12;

    /// <summary>
    /// Whether the enlarged picture fits: one array, and room for it twice (the result and its
    /// bitmap) plus the source within half of the memory the process may use.
    /// </summary>
    public static bool FitsInMemory(int w, int h, int factor)
    {
        long outBytes = (long)w * factor * h * factor * 4;
        return outBytes <= Array.MaxLength
            && outBytes * 2 + (long)w * h * 4 < GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2;
    }

    /// <summary>BGRA in, BGRA (w*factor x h*factor) out; progress goes 0..1. Blocking.</summary>
    public static byte[] Run(byte[] px, int w, int h, int factor, IProgress<double> progress, CancellationToken ct)
    {
        if (!AiComponents.UpscaleReady)
            throw new InvalidOperationException("I file per l'ingrandimento non sono stati scaricati.");
        return AiTiles.Run(px, w, h, Tile, Pad, Scale, Scale / factor,
            (t, n) => Ort.Run1(AiComponents.UpscalePath, t, [1, 3, n, n], 3 * n * Scale * n * Scale), progress, ct);
    }
}
