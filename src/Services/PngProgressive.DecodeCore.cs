/*
 * Streams a PNG file into a reduced pixel buffer of four bytes per output pixel, keeping only two
 * source rows at a time. The chunks before the first IDAT give the size, format, palette and
 * palette alpha; the IDAT data is then inflated one scanline at a time. Each row is unfiltered
 * against the previous one, and its pixels are summed into output columns through xMap. When a row
 * belongs to a new output row, the old sums are flushed into pixels. onSize is called once before
 * any row, and onRows reports finished output rows in batches, with a final call for the rest.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace NiceExplorer.Services;

public static partial class PngProgressive
{
    /// <summary>
    /// Reads the header chunks, then inflates the IDAT data row by row, unfilters each row and
    /// shrinks it into the output rows on the fly. 8- and 16-bit, non-interlaced images only;
    /// anything else throws and Decode falls back to the generic decoder.
    /// </summary>
    private static Result? DecodeCore(string path, int targetWidth, CancellationToken ct,
        Action<int, int>? onSize, Action<byte[], int, int, int>? onRows)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
        using var src = new ReadAheadStream(file);
        var head = new byte[8];
        // The first eight bytes must match the PNG signature; head is then reused for each chunk's
        // length and type.
        if (src.ReadAtLeast(head, 8, false) != 8 || !head.AsSpan().SequenceEqual(Signature))
            throw new InvalidDataException("non e' un PNG");

        int width = 0, height = 0, bitDepth = 0, colorType = -1;
        byte[] palR = new byte[256], palG = new byte[256], palB = new byte[256], palA = new byte[256];
        // Palette entries that no tRNS value covers stay opaque.
        Array.Fill(palA, (byte)255);
        bool palAlpha = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (src.ReadAtLeast(head, 8, false) != 8) throw new EndOfStreamException();
            uint len = BinaryPrimitives.ReadUInt32BigEndian(head);
            string type = System.Text.Encoding.ASCII.GetString(head, 4, 4);
            // The loop stops at the first IDAT header, so head still holds that chunk's length,
            // which IdatStream receives below.
            if (type == "IDAT") break;
            if (type == "IEND") throw new InvalidDataException("nessun dato immagine");
            if (type is "IHDR" or "PLTE" or "tRNS")
            {
                var data = new byte[len];
                if (src.ReadAtLeast(data, (int)len, false) != len) throw new EndOfStreamException();
                src.Skip(4); // CRC
                if (type == "IHDR")
                {
                    width = (int)BinaryPrimitives.ReadUInt32BigEndian(data);
                    height = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
                    bitDepth = data[8];
                    colorType = data[9];
                    // Byte 12 of IHDR is the interlace method; only 0 (none) can be read row by
                    // row.
                    if (data[12] != 0) throw new NotSupportedException("PNG interlacciato");
                }
                else if (type == "PLTE")
                {
                    // PLTE holds RGB triples, so a 48-byte chunk fills entries 0 to 15.
                    for (int i = 0; i < len / 3 && i < 256; i++)
                    {
                        palR[i] = data[3 * i];
                        palG[i] = data[3 * i + 1];
                        palB[i] = data[3 * i + 2];
                    }
                }
                else if (colorType == 3)
                {
                    // tRNS of a palette image: one alpha per entry; grey/RGB colour keys are ignored.
                    for (int i = 0; i < len && i < 256; i++) palA[i] = data[i];
                    palAlpha = true;
                }
            }
            else src.Skip(len + 4L);
        }

        if (width <= 0 || height <= 0 || (bitDepth != 8 && bitDepth != 16) || colorType is not (0 or 2 or 3 or 4 or 6))
            throw new NotSupportedException("formato PNG non gestito");
        int bps = bitDepth / 8;
        // Example: colour type 6 at 16 bits gives 4 channels and bpp 8, so a 100-pixel row is 800
        // bytes plus one filter byte.
        int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        int bpp = channels * bps;
        int rowBytes = width * bpp;
        bool hasAlpha = colorType is 4 or 6 || (colorType == 3 && palAlpha);

        // A targetWidth above the width keeps the source width; zero or less gives 1. Example:
        // 4000x3000 at target 800 gives 800x600, and xMap sends five source columns to each output
        // column, counted in colCount.
        int outW = Math.Max(1, Math.Min(width, targetWidth));
        int outH = Math.Max(1, (int)Math.Round((double)height * outW / width));
        var xMap = new int[width];
        var colCount = new int[outW];
        for (int x = 0; x < width; x++)
        {
            xMap[x] = (int)((long)x * outW / width);
            colCount[xMap[x]]++;
        }
        onSize?.Invoke(outW, outH);

        var pixels = new byte[outW * outH * 4];
        var acc = new int[outW * 4];
        // The extra byte holds the row's filter type; prev starts zeroed, which is what the first
        // row is unfiltered against.
        byte[] cur = new byte[rowBytes + 1], prev = new byte[rowBytes + 1];
        using var inflate = new ZLibStream(new IdatStream(src, BinaryPrimitives.ReadUInt32BigEndian(head)), CompressionMode.Decompress);
        int dy = 0, rowsIn = 0, notified = 0;
        for (int y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            if (inflate.ReadAtLeast(cur, rowBytes + 1, false) != rowBytes + 1) throw new EndOfStreamException();
            Unfilter(cur[0], cur, prev, rowBytes, bpp);
            // With 3000 rows shrunk to 600, source rows 0 to 4 map to output row 0.
            int target = (int)((long)y * outH / height);
            if (target != dy)
            {
                FlushRow(acc, pixels, dy, outW, colCount, rowsIn, hasAlpha);
                Array.Clear(acc);
                rowsIn = 0;
                dy = target;
                // The rows done so far go out in batches of 16, so the preview fills in as it loads.
                if (dy - notified >= 16) { onRows?.Invoke(pixels, outW * 4, notified, dy - notified); notified = dy; }
            }
            Accumulate(cur, acc, xMap, width, colorType, bps, hasAlpha, palB, palG, palR, palA);
            rowsIn++;
            (cur, prev) = (prev, cur);
        }
        // The last output row is flushed after the loop, and the final call reports every row not
        // yet sent.
        FlushRow(acc, pixels, dy, outW, colCount, rowsIn, hasAlpha);
        onRows?.Invoke(pixels, outW * 4, notified, outH - notified);
        return new Result { SrcWidth = width, SrcHeight = height, OutWidth = outW, OutHeight = outH, Pixels = pixels };
    }
}
