using System.IO;
using System.IO.Compression;

namespace NiceExplorer.Services;

/*
 * Legge l'immagine finale (canale composito) dai file PSD, per mostrarla come anteprima nell'elenco.
 * Serve per i file che non hanno una miniatura JPEG salvata dentro (vedi PsdThumbnail.cs).
 * Nessuna libreria esterna.
 */
public class PsdComposite {
	public int Width;
	public int Height;

	// righe dall'alto in basso, quattro byte per pixel (blu, verde, rosso, alfa)
	public byte[] Bgra32 = Array.Empty<byte>();
}

/// <summary>
/// Returns null for unsupported or malformed content. Errors from opening the file reach the
/// caller.
/// </summary>
public static class PsdCompositeReader {
	public static PsdComposite? Decode(string path) {
		using var fs = File.OpenRead(path);
		using var br = new BinaryReader(fs);
		if (fs.Length < 34) return null;
		var sig = br.ReadBytes(4);
		if (sig.Length != 4 || sig[0] != '8' || sig[1] != 'B' || sig[2] != 'P' || sig[3] != 'S') return null; // "8BPS"
		if (br.ReadUInt16BE() != 1) return null; // 2 = file PSB, formati oltre i 30mila pixel di lato non coperti
		// Skips the six reserved bytes.
		fs.Seek(6, SeekOrigin.Current);
		var nChannels = br.ReadUInt16BE();
		var height = br.ReadUInt32BE();
		var width = br.ReadUInt32BE();
		var depth = br.ReadUInt16BE();
		var colorMode = br.ReadUInt16BE();
		// The limits are those of version 1 files.
		if (width == 0 || height == 0 || width > 30000 || height > 30000) return null;
		// niente quadricromia, indicizzati ne' duotone
		if ((depth != 8 && depth != 16) || colorMode is not (1 or 3)) return null;
		var colorLen = br.ReadUInt32BE();
		fs.Seek(colorLen, SeekOrigin.Current);                                        // palette
		var resLen = br.ReadUInt32BE();
		fs.Seek(resLen, SeekOrigin.Current);                                          // risorse d'immagine
		var maskLen = br.ReadUInt32BE();
		fs.Seek(maskLen, SeekOrigin.Current);                                         // maschere e livelli
		var compression = br.ReadUInt16BE();
		if (compression > 2) return null;                                             // 3 = ZIP con predittore
		// Extra channels such as alpha are read through but dropped.
		var used = Math.Min(nChannels, colorMode == 1 ? 1 : 3);                       // grigio: un canale, RGB: tre
		var bps = depth == 16 ? 2 : 1;
		int w = (int)width, h = (int)height;
		// The product is computed as long so the size check itself cannot overflow int.
		if ((long)w * h * 4 > Array.MaxLength) return null;                           // oltre la dimensione massima di un array

		byte[][] channels;
		try {
			channels = compression switch {
				0 => ReadRaw(br, used, nChannels, w, h, bps),
				1 => ReadRle(br, used, nChannels, w, h, bps),
				_ => ReadZip(fs, used, nChannels, w, h, bps),
			};
		} catch { return null; }
		if (channels == null) return null;

		// Alpha is always set to 255, fully opaque.
		var pixels = new byte[w * h * 4];
		for (var i = 0; i < w * h; i++) {
			var r = channels[0][i] & 0xFF;
			var g = colorMode == 1 ? r : channels[1][i] & 0xFF;
			var b = colorMode == 1 ? r : channels[2][i] & 0xFF;
			pixels[i * 4] = (byte)b; pixels[i * 4 + 1] = (byte)g; pixels[i * 4 + 2] = (byte)r; pixels[i * 4 + 3] = 255;
		}
		return new PsdComposite { Bgra32 = pixels, Width = w, Height = h };
	}

	static byte[][] ReadRaw(BinaryReader br, int usedChannels, int totalChannels, int w, int h, int bps) {
		var s = br.BaseStream;
		// Returns null when fewer bytes remain than all the planes need.
		if ((long)w * h * bps * totalChannels > s.Length - s.Position) return null!; // file troncato
		var channels = new byte[usedChannels][];
		for (var i = 0; i < usedChannels; i++) channels[i] = new byte[w * h];
		for (var ch = 0; ch < totalChannels; ch++) {
			for (var p = 0; p < w * h; p++) {
				var v = br.ReadBytes(bps);
				if (ch < usedChannels) channels[ch][p] = v[0]; // a 16 bit resta il byte alto
			}
		}
		return channels;
	}

	static byte[][] ReadRle(BinaryReader br, int usedChannels, int totalChannels, int w, int h, int bps) {
		// The byte counts of every row of every channel come first, before any pixel data.
		var rowLen = new ushort[totalChannels, h];
		for (var ch = 0; ch < totalChannels; ch++)
			for (var y = 0; y < h; y++) rowLen[ch, y] = br.ReadUInt16BE();
		var channels = new byte[usedChannels][];
		for (var i = 0; i < usedChannels; i++) channels[i] = new byte[w * h];
		// For 16-bit rows only the first byte of each sample is kept; data is big-endian, so that
		// is the high byte.
		var rowBytes = w * bps;
		for (var ch = 0; ch < totalChannels; ch++) {
			for (var y = 0; y < h; y++) {
				var packed = br.ReadBytes(rowLen[ch, y]);
				var unpacked = UnpackBits(packed, rowBytes);
				if (ch < usedChannels)
					for (var x = 0; x < w; x++) channels[ch][y * w + x] = unpacked[x * bps]; // primo byte,
					                                                                        // il piu'
					                                                                        // significativo
			}
		}
		return channels;
	}

	// algoritmo PackBits di Macintosh (TIFF), si ferma gia' appena arriva alla lunghezza prevista
	// della riga
	static byte[] UnpackBits(byte[] src, int expectedLen) {
		// The output has a fixed length, and short input leaves trailing zeros.
		var output = new byte[expectedLen];
		int si = 0, oi = 0;
		while (si < src.Length && oi < expectedLen) {
			// 0..127 copies the next n+1 bytes, -1..-127 repeats the next byte 1-n times (FE AA
			// gives AA AA AA), and -128 does nothing.
			var n = unchecked((sbyte)src[si++]);
			if (n >= 0) {
				var cnt = n + 1;
				for (var i = 0; i < cnt && si < src.Length && oi < expectedLen; i++) output[oi++] = src[si++];
			} else if (n != -128) {
				var cnt = 1 - n;
				if (si >= src.Length) break;
				var b = src[si++];
				for (var i = 0; i < cnt && oi < expectedLen; i++) output[oi++] = b;
			}
		}
		return output;
	}

	// compressione ZIP senza predittore: i canali sono piani interi, uno dopo l'altro, in un
	// unico flusso zlib
	static byte[][] ReadZip(FileStream fs, int usedChannels, int totalChannels, int w, int h, int bps) {
		// leaveOpen lets the using in Decode keep ownership of the file stream.
		using var zs = new ZLibStream(fs, CompressionMode.Decompress, leaveOpen: true);
		var channels = new byte[usedChannels][];
		for (var i = 0; i < usedChannels; i++) channels[i] = new byte[w * h];
		var planeLen = w * h * bps;
		var buf = new byte[planeLen];
		for (var ch = 0; ch < totalChannels; ch++) {
			int got = 0;
			while (got < planeLen) {
				// Reads in a loop because one Read may return fewer bytes than asked for.
				var n = zs.Read(buf, got, planeLen - got);
				if (n <= 0) break;
				got += n;
			}
			if (ch < usedChannels)
				for (var i = 0; i < w * h; i++) channels[ch][i] = buf[i * bps]; // primo byte di ogni
				                                                              // campione a 16 bit
		}
		return channels;
	}
}
