using System.IO;

namespace NiceExplorer.Services;

/*
 * Apre solo quanto serve: niente immagine finale (per quella vedi PsdComposite.cs), ma la
 * miniatura JPEG che Photoshop salva tra le risorse d'immagine (8BIM 1036, o 1033 nei file
 * piu' vecchi): si toglie l'intestazione di 28 byte e resta il JPEG gia' pronto.
 */
public static class PsdThumbnail {
	public static byte[]? ExtractJpeg(string path) {
		using var fs = File.OpenRead(path);
		using var br = new BinaryReader(fs);
		// 26 bytes is the fixed header.
		if (fs.Length < 26) return null;
		var sig = br.ReadBytes(4);
		if (sig.Length != 4 || sig[0] != '8' || sig[1] != 'B' || sig[2] != 'P' || sig[3] != 'S') return null; // "8BPS"
		/*
		Bytes 0..3:   signature "8BPS".
		Bytes 4..5:   version(always equal to 1).
		Bytes 6..11:  reserved, must be zero.
		Bytes 12..13: the number of channels in the image,
		              including any alpha channels.  Supported value range is
		              from 1 to 24.
		Bytes 14..17: the number of pixels in the vertical direction.
		              Supported value range is from 1 to 30,000.
		Bytes 18..21: the number of pixels in the horizontal direction.
		              Supported value range is from 1 to 30,000.
		Byte 22..23:  depth, the number of bits per pixel.
		              Supported values are 1, 8 and 16.
		Bytes 24..25: the color mode of the file.
		*/

		BinaryReaderBigEndianExt.ReadUInt16BE(br); // versione, non serve
		fs.Seek(6, SeekOrigin.Current);            // sei byte riservati
		BinaryReaderBigEndianExt.ReadUInt16BE(br); // numero canali
		BinaryReaderBigEndianExt.ReadUInt32BE(br); // altezza
		BinaryReaderBigEndianExt.ReadUInt32BE(br); // larghezza
		BinaryReaderBigEndianExt.ReadUInt16BE(br); // profondita'
		BinaryReaderBigEndianExt.ReadUInt16BE(br); // modo colore

		// 4-byte tells the length of the Color Mode Data section of the file
		var colorModeLen = br.ReadUInt32BE();
		// Skips the color mode data, so the next read is the resources section length.
		fs.Seek(colorModeLen, SeekOrigin.Current);

		/*
		Bytes 0..3:   the number of bytes to follow in this section
		Image resource blocks
		  Bytes 0..n:   Each image resource block is structured as follows
		    Bytes 0..3:   The characters "8BIM"
		    Bytes 4..5:   Tells the image resource ID as in
		    Bytes 6..k+6: Pascal string with the name of this resource block,
		                  padded to an even length.
		    Bytes k+7..k+10: n, length of the resource data.
		    Bytes k+11..: Image resource data, padded to an even length.
		*/
		var resLen = br.ReadUInt32BE();
		// End of the image resources section; the loop must not read past it.
		var end = fs.Position + resLen;

		// Stops when too few bytes remain for a block header.
		while (fs.Position < end - 8) {
			var sig2 = br.ReadBytes(4);
			if (sig2.Length < 4 || sig2[0] != '8' || sig2[1] != 'B' || sig2[2] != 'I' || sig2[3] != 'M') break; // "8BIM"
			var resourceID = BinaryReaderBigEndianExt.ReadUInt16BE(br);
			var pascalLen = br.ReadByte(); // lunghezza del nome (stringa Pascal)
			var pascalStart = fs.Position;
			fs.Seek(pascalLen, SeekOrigin.Current);
			// The name field, length byte included, is padded to even: length 0 takes 2 bytes,
			// length 3 takes 4.
			if ((fs.Position - pascalStart + 1) % 2 != 0) fs.Seek(1, SeekOrigin.Current); // riempito a pari
			var dataLen = BinaryReaderBigEndianExt.ReadUInt32BE(br);
			var dataStart = fs.Position;
			if (resourceID == 1036 || resourceID == 1033) {
				if (dataLen > 28) {
					fs.Position = dataStart + 28; // intestazione di 28 byte prima del JPEG
					// Clamped to the bytes actually left in the file, so a truncated file yields a
					// shorter JPEG rather than a failure.
					var jpegLen = (int)Math.Max(0, Math.Min(dataLen - 28L, fs.Length - fs.Position));
					return br.ReadBytes(jpegLen);
				}
			}
			// Resource data is padded to even, e.g. 5 data bytes take 6.
			fs.Position = dataStart + dataLen + (dataLen % 2); // riempito a pari
		}
		return null;
	}
}

internal static class BinaryReaderBigEndianExt {
	/// <summary>
	/// Big-endian. A read past the end leaves fewer bytes and throws on indexing.
	/// </summary>
	public static ushort ReadUInt16BE(this BinaryReader br) {
		var b = br.ReadBytes(2);
		return (ushort)((b[0] << 8) | b[1]);
	}

	public static uint ReadUInt32BE(this BinaryReader br) {
		var b = br.ReadBytes(4);
		return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
	}
}
