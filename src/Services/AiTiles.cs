namespace NiceExplorer.Services;

/// <summary>
/// Runs an image model square tile by square tile, so memory stays bounded whatever the picture's
/// size. Each tile reads pad extra pixels on every side (edges repeated past the border) and only
/// its core is kept, so the seams carry no border artefacts.
/// </summary>
internal static class AiTiles
{
    public static int Count(int w, int h, int tile, int pad)
    {
        int step = tile - 2 * pad;
        return ((w + step - 1) / step) * ((h + step - 1) / step);
    }

    /// <summary>
    /// BGRA in, BGRA out at scale/reduce times the size. model maps a planar RGB 0..1 tensor of
    /// tile x tile to one of tile*scale square; every reduce x reduce block of its output is
    /// averaged into one pixel. Alpha is taken from the nearest source pixel.
    /// </summary>
    public static byte[] Run(byte[] px, int w, int h, int tile, int pad, int scale, int reduce,
        Func<float[], int, float[]> model, IProgress<double> progress, CancellationToken ct)
    {
        int step = tile - 2 * pad, o = scale / reduce, ow = w * o, n = tile * tile, big = tile * scale;
        int cols = (w + step - 1) / step, rows = (h + step - 1) / step;
        var result = new byte[checked(ow * h * o * 4)];
        var input = new float[3 * n];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                ct.ThrowIfCancellationRequested();
                int x0 = c * step, y0 = r * step, cw = Math.Min(step, w - x0), ch = Math.Min(step, h - y0);
                for (int ty = 0; ty < tile; ty++)
                {
                    int sy = Math.Clamp(y0 - pad + ty, 0, h - 1);
                    for (int tx = 0; tx < tile; tx++)
                    {
                        int s = (sy * w + Math.Clamp(x0 - pad + tx, 0, w - 1)) * 4, t = ty * tile + tx;
                        // BGRA source to RGB planes.
                        input[t] = px[s + 2] / 255f;
                        input[n + t] = px[s + 1] / 255f;
                        input[2 * n + t] = px[s] / 255f;
                    }
                }
                var output = model(input, tile);
                int bn = big * big;
                for (int oy = 0; oy < ch * o; oy++)
                    for (int ox = 0; ox < cw * o; ox++)
                    {
                        int d = ((y0 * o + oy) * ow + x0 * o + ox) * 4;
                        for (int p = 0; p < 3; p++)
                        {
                            float sum = 0;
                            for (int j = 0; j < reduce; j++)
                                for (int i = 0; i < reduce; i++)
                                    sum += output[p * bn + (pad * scale + oy * reduce + j) * big + pad * scale + ox * reduce + i];
                            // Plane p is R, G, B, so it lands at byte 2 - p of the BGRA pixel.
                            result[d + 2 - p] = (byte)Math.Clamp((int)Math.Round(sum / (reduce * reduce) * 255), 0, 255);
                        }
                        result[d + 3] = px[((y0 + oy / o) * w + x0 + ox / o) * 4 + 3];
                    }
                progress.Report((r * cols + c + 1) / (double)(rows * cols));
            }
        return result;
    }
}
