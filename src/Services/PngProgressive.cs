/*
 * Decodes a PNG while it is still being read and shrinks it to a target width as rows arrive.
 * ReadAheadStream fills a bounded queue of 1 MB blocks on a background thread. IdatStream exposes
 * only the data of consecutive IDAT chunks from that stream. The row helpers work in order:
 * Unfilter restores a row against the previous one, Accumulate adds its pixels into per-column
 * sums, and FlushRow averages those sums into one output row. Decode wraps DecodeCore so that only
 * cancellation escapes as an exception.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace NiceExplorer.Services;

/// <summary>
/// Decodifica PNG progressiva: legge il file in anticipo su un thread a parte,
/// ricostruisce le righe e le riduce al volo alla larghezza richiesta,
/// notificando le dimensioni e le righe pronte.
/// </summary>
public static partial class PngProgressive
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>Immagine ridotta in BGRA.</summary>
    public sealed class Result
    {
        public int SrcWidth;
        public int SrcHeight;
        /// <summary>
        /// OutWidth is the reduced width; Stride counts 4 bytes per output pixel, so 500 pixels
        /// give 2000.
        /// </summary>
        public int OutWidth;
        public int OutHeight;
        public int Stride => OutWidth * 4;
        public byte[] Pixels = Array.Empty<byte>();
    }

    public static Result? Decode(string path, int targetWidth, CancellationToken ct,
        Action<int, int>? onSize, Action<byte[], int, int, int>? onRows)
    {
        try
        {
            return DecodeCore(path, targetWidth, ct, onSize, onRows);
        }
        catch (OperationCanceledException) { throw; }   // annullato: lo propaga
        catch { return null; }                          // PNG che non capisco → fallback generico
    }

    /// <summary>Annulla il filtro PNG della riga (cur[0] è il byte del filtro, i dati da 1 a rowBytes).</summary>
    private static void Unfilter(byte ft, byte[] cur, byte[] prev, int rowBytes, int bpp)
    {
        // cur and prev share the same layout, so prev must hold the previous restored row, or
        // zeros for the first row. bpp is the byte distance to the same sample of the left pixel;
        // bytes left of the first pixel count as 0.
        switch (ft)
        {
            case 0: // None
                return;
            case 1: // Sub
                // Starts at bpp + 1 because the first pixel has no left neighbour; with bpp 4,
                // cur[5] adds cur[1].
                for (int i = bpp + 1; i <= rowBytes; i++)
                    cur[i] = (byte)(cur[i] + cur[i - bpp]);
                return;
            case 2: // Up
                for (int i = 1; i <= rowBytes; i++)
                    cur[i] = (byte)(cur[i] + prev[i]);
                return;
            case 3: // Average
                for (int i = 1; i <= rowBytes; i++)
                {
                    int left = i > bpp ? cur[i - bpp] : 0;
                    // The sum is taken in int before halving, so 200 and 100 average to 150
                    // instead of wrapping at 256.
                    cur[i] = (byte)(cur[i] + ((left + prev[i]) >> 1));
                }
                return;
            case 4: // Paeth
                for (int i = 1; i <= rowBytes; i++)
                {
                    int a = i > bpp ? cur[i - bpp] : 0;
                    int b = prev[i];
                    int c = i > bpp ? prev[i - bpp] : 0;
                    // Picks whichever of left a, up b or upper-left c is closest to a + b - c,
                    // with ties going to a, then b. For example, a 10, b 20, c 15 gives p 15 and
                    // distances 5, 5 and 0, so c is chosen.
                    int p = a + b - c;
                    int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int pred = (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
                    cur[i] = (byte)(cur[i] + pred);
                }
                return;
            default:
                throw new InvalidDataException("filtro PNG sconosciuto");
        }
    }

    /// <summary>
    /// Somma i pixel della riga nelle colonne di destinazione (BGRA, colore premoltiplicato per l'alfa).
    /// Con 16 bit per campione si usa il byte alto.
    /// </summary>
    private static void Accumulate(byte[] row, int[] acc, int[] xMap, int width, int colorType, int bps,
        bool hasAlpha, byte[] palB, byte[] palG, byte[] palR, byte[] palA)
    {
        // acc holds four int sums per output column in B, G, R, A order, and xMap[x] gives the
        // output column for source column x, so several source pixels add into one slot. Colour is
        // multiplied by alpha, so transparent pixels add no colour; opaque types add 255 as their
        // alpha. i starts at 1 to skip the filter byte, and with bps 2 it reads the high byte of
        // each big-endian sample.
        switch (colorType)
        {
            case 6: // RGBA
                for (int x = 0, i = 1; x < width; x++, i += 4 * bps)
                {
                    int alpha = row[i + 3 * bps];
                    int o = xMap[x] * 4;
                    acc[o]     += row[i + 2 * bps] * alpha;
                    acc[o + 1] += row[i + bps] * alpha;
                    acc[o + 2] += row[i] * alpha;
                    acc[o + 3] += alpha;
                }
                return;
            case 2: // RGB
                for (int x = 0, i = 1; x < width; x++, i += 3 * bps)
                {
                    int o = xMap[x] * 4;
                    acc[o]     += row[i + 2 * bps];
                    acc[o + 1] += row[i + bps];
                    acc[o + 2] += row[i];
                    acc[o + 3] += 255;
                }
                return;
            case 0: // grigio
                for (int x = 0, i = 1; x < width; x++, i += bps)
                {
                    int g = row[i];
                    int o = xMap[x] * 4;
                    acc[o]     += g;
                    acc[o + 1] += g;
                    acc[o + 2] += g;
                    acc[o + 3] += 255;
                }
                return;
            case 4: // grigio + alfa
                for (int x = 0, i = 1; x < width; x++, i += 2 * bps)
                {
                    int g = row[i], alpha = row[i + bps];
                    int o = xMap[x] * 4;
                    acc[o]     += g * alpha;
                    acc[o + 1] += g * alpha;
                    acc[o + 2] += g * alpha;
                    acc[o + 3] += alpha;
                }
                return;
            default: // palette
                // Palette colours come from per-channel tables indexed by the pixel byte; palA is
                // read only when hasAlpha is set.
                if (hasAlpha)
                {
                    for (int x = 0, i = 1; x < width; x++, i++)
                    {
                        int idx = row[i], alpha = palA[idx];
                        int o = xMap[x] * 4;
                        acc[o]     += palB[idx] * alpha;
                        acc[o + 1] += palG[idx] * alpha;
                        acc[o + 2] += palR[idx] * alpha;
                        acc[o + 3] += alpha;
                    }
                    return;
                }
                for (int x = 0, i = 1; x < width; x++, i++)
                {
                    int idx = row[i];
                    int o = xMap[x] * 4;
                    acc[o]     += palB[idx];
                    acc[o + 1] += palG[idx];
                    acc[o + 2] += palR[idx];
                    acc[o + 3] += 255;
                }
                return;
        }
    }

    /// <summary>Scrive la riga di destinazione 'dy' facendo la media delle somme accumulate.</summary>
    private static void FlushRow(int[] acc, byte[] pixels, int dy, int outW, int[] colCount, int rows, bool hasAlpha)
    {
        int p = dy * outW * 4;
        for (int x = 0; x < outW; x++, p += 4)
        {
            int o = x * 4;
            // n is the number of source pixels summed into this output pixel: colCount[x] source
            // columns times rows source rows.
            long n = (long)colCount[x] * rows;
            if (n == 0) n = 1;
            int alphaSum = acc[o + 3];
            // A zero alpha sum means nothing visible was gathered, so the pixel is written fully
            // transparent.
            if (alphaSum == 0)
            {
                pixels[p] = pixels[p + 1] = pixels[p + 2] = pixels[p + 3] = 0; // trasparente
            }
            else if (hasAlpha)
            {
                // Dividing the premultiplied sums by the alpha sum gives an alpha-weighted colour,
                // while alpha itself is averaged over n. For two source pixels, one red at alpha
                // 255 and one at alpha 0, red is 255 * 255 / 255 = 255 and alpha is 255 / 2 = 127.
                pixels[p]     = (byte)Math.Min(255, acc[o] / alphaSum);
                pixels[p + 1] = (byte)Math.Min(255, acc[o + 1] / alphaSum);
                pixels[p + 2] = (byte)Math.Min(255, acc[o + 2] / alphaSum);
                pixels[p + 3] = (byte)Math.Min(255L, alphaSum / n);
            }
            else
            {
                pixels[p]     = (byte)(acc[o] / n);
                pixels[p + 1] = (byte)(acc[o + 1] / n);
                pixels[p + 2] = (byte)(acc[o + 2] / n);
                pixels[p + 3] = 255;
            }
        }
    }

    /// <summary>Legge il file a blocchi da 1 MB su un thread in background (massimo 24 blocchi in coda).</summary>
    private sealed class ReadAheadStream : Stream
    {
        private sealed class Chunk
        {
            public int Len;
            public byte[] Data = Array.Empty<byte>();
        }

        private readonly Thread thread;
        /// <summary>
        /// Bounded to 24 blocks, so about 24 MB at most waits in the queue. Add blocks the reader
        /// thread while the queue is full.
        /// </summary>
        private readonly BlockingCollection<Chunk> queue = new(24);
        private readonly CancellationTokenSource stop = new();
        private Chunk? cur;
        private int pos;

        public ReadAheadStream(Stream source)
        {
            thread = new Thread(() =>
            {
                try
                {
                    while (!stop.IsCancellationRequested)
                    {
                        var chunk = new Chunk { Data = new byte[1024 * 1024] };
                        int read = source.Read(chunk.Data, 0, chunk.Data.Length);
                        // A read of 0 ends the loop. Exceptions from the source are swallowed too,
                        // so to the consumer a read error looks like the end of the data.
                        if (read <= 0) break;
                        chunk.Len = read;
                        queue.Add(chunk, stop.Token);
                    }
                }
                catch { }
                finally
                {
                    // Runs in finally, so TryTake with an infinite timeout returns false once the
                    // queue is empty instead of waiting forever.
                    try { queue.CompleteAdding(); } catch { }
                }
            })
            { IsBackground = true, Name = "PNG read-ahead" };
            thread.Start();
        }

        /// <summary>
        /// Returns only what is left of the current block, so a call may return fewer bytes than
        /// requested. A return of 0 means the queue is complete and drained.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (cur == null || pos >= cur.Len)
            {
                if (!queue.TryTake(out cur, Timeout.Infinite)) { cur = null; return 0; }
                pos = 0;
            }
            int n = Math.Min(count, cur.Len - pos);
            Buffer.BlockCopy(cur.Data, pos, buffer, offset, n);
            pos += n;
            return n;
        }

        /// <summary>
        /// Discards count bytes through Read, using a buffer of at most 8 KB. Throws
        /// EndOfStreamException if the data ends first.
        /// </summary>
        public void Skip(long count)
        {
            var tmp = new byte[Math.Min(count, 8192L)];
            while (count > 0)
            {
                int n = Read(tmp, 0, (int)Math.Min(count, tmp.Length));
                if (n <= 0) throw new EndOfStreamException();
                count -= n;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling unblocks a pending Add and draining drops queued blocks; Join then
                // waits up to two seconds for the thread. The source stream is not disposed here
                // and stays with the caller.
                stop.Cancel();
                while (queue.TryTake(out _)) { }
                thread.Join(2000);
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Concatena i dati dei chunk IDAT consecutivi, saltando i CRC.</summary>
    private sealed class IdatStream : Stream
    {
        private readonly ReadAheadStream src;
        private readonly byte[] hdr = new byte[8];
        private long remaining;
        private bool finished;

        /// <summary>
        /// src must be positioned at the data of the first IDAT chunk, whose data length is
        /// firstLength.
        /// </summary>
        public IdatStream(ReadAheadStream src, long firstLength)
        {
            this.src = src;
            remaining = firstLength;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // When a chunk's data is used up, its 4-byte CRC is skipped and the next 8-byte header
            // is read: a big-endian length and then the type. Another IDAT continues the stream,
            // and a zero-length one simply loops again. Any other type, or fewer than 8 bytes,
            // ends the stream with that header already consumed.
            while (!finished && remaining == 0)
            {
                src.Skip(4); // CRC del chunk precedente
                if (src.ReadAtLeast(hdr, 8, false) != 8) { finished = true; break; }
                if (hdr[4] == (byte)'I' && hdr[5] == (byte)'D' && hdr[6] == (byte)'A' && hdr[7] == (byte)'T')
                    remaining = BinaryPrimitives.ReadUInt32BigEndian(hdr);
                else
                    finished = true;
            }
            if (finished) return 0;

            // Never reads past the current chunk's data, so the CRC and the next header stay in
            // src for the loop above.
            int n = src.Read(buffer, offset, (int)Math.Min(count, remaining));
            if (n <= 0) { finished = true; return 0; }
            remaining -= n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
