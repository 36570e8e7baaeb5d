namespace NiceExplorer.Services;

/// <summary>Noise reduction with SCUNet through onnxruntime, on 256 px tiles (about 5 s each).</summary>
public static class Denoiser
{
    private const int Tile = 256, Pad = 16;

    public static int TileCount(int w, int h) => AiTiles.Count(w, h, Tile, Pad);

    /// <summary>BGRA in, BGRA of the same size out; progress goes 0..1. Blocking.</summary>
    public static byte[] Run(byte[] px, int w, int h, IProgress<double> progress, CancellationToken ct)
    {
        if (!AiComponents.DenoiseReady)
            throw new InvalidOperationException("I file per ridurre il rumore non sono stati scaricati.");
        return AiTiles.Run(px, w, h, Tile, Pad, 1, 1,
            (t, n) => Ort.Run1(AiComponents.DenoisePath, t, [1, 3, n, n], 3 * n * n), progress, ct);
    }
}
