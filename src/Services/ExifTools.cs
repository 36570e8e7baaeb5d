/*
 * Reads, shows, edits and writes back the EXIF profile of image files with ImageSharp. Load
 * returns a profile. Rows turns it into sorted text rows, and each row keeps a reference to its
 * IExifValue. TrySet parses user text back into that same value object, so an edit changes the
 * profile directly. Save writes the profile out: JPEGs get only their metadata segment replaced,
 * with no re-encoding, while PNGs are decoded and re-encoded. Both paths write a ".tmp" file
 * beside the destination and then move it over.
 */
using System.IO; using System.Linq; using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Formats.Png;

namespace NiceExplorer.Services;

/// <summary>
/// Source is the live value in the profile, so TrySet on it edits the profile; Format sets
/// Editable.
/// </summary>
public sealed class ExifRow
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Value { get; set; } = "";
    public IExifValue? Source;
    public bool Editable;
}

public static class ExifTools
{
    /// <summary>
    /// This list is wider than CanEdit: TIFF and WebP can be viewed, but Save only writes JPEG and
    /// PNG.
    /// </summary>
    public static bool CanView(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e is ".jpg" or ".jpe" or ".png" or ".tif" or ".jpeg" or ".tiff" or ".webp";
    }
    public static bool CanEdit(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e is ".jpg" or ".jpeg" or ".jpe" or ".png";
    }

    public static ExifProfile Load(string path)
    {
        var info = Image.Identify(path);
        // A file with no EXIF gives an empty profile, so callers can still add values to it.
        return info.Metadata.ExifProfile ?? new ExifProfile();
    }

    public static List<ExifRow> Rows(ExifProfile p)
    {
        var list = new List<ExifRow>();
        foreach (var v in p.Values)
        {
            var row = new ExifRow { Source = v, Name = TagName(v.Tag), Type = v.DataType + (v.IsArray ? "[]" : "") };
            row.Value = Format(v, out row.Editable);
            list.Add(row);
        }
        return list.OrderBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    static string TagName(ExifTag tag)
    {
        string s = tag.ToString();
        if (!string.IsNullOrWhiteSpace(s)) return s;       // enum reso dalla libreria (di solito col nome)
        // Used when the tag has no text form: a tag value of 700 becomes "0x02BC".
        return "0x" + ((ushort)tag).ToString("X4");       // codice esadecimale
    }

    /// <summary>
    /// Builds display text and reports whether TrySet can parse that text back. Null values and raw
    /// byte arrays are not editable; strings, numbers and other arrays are.
    /// </summary>
    static string Format(IExifValue v, out bool editable)
    {
        editable = true;
        var val = v.GetValue();
        if (val is null) { editable = false; return ""; }
        if (val is string s) return s;
        if (val is byte[] b)
        {
            editable = false;
            // Byte-typed arrays of up to 16 bytes print as decimals, so {2, 2, 0, 0} gives "2 2 0
            // 0". Other arrays of up to 24 bytes print as spaced hex such as "01 02 FF", and
            // larger ones only as a size.
            if (v.DataType == ExifDataType.Byte && b.Length <= 16)
                return string.Join(" ", b);                   // versione, angoli, ecc.
            if (b.Length > 24) return "(dati binari, " + b.Length + " byte)";
            return System.BitConverter.ToString(b).Replace('-', ' ');
        }
        if (val is System.Array arr)
            return string.Join(" ", arr.Cast<object>().Select(One));
        return One(val);
    }

    static string One(object o)
    {
        switch (o)
        {
            // A rational prints as numerator/denominator with its decimal in brackets, so 1/3
            // gives "1/3  (0.333333)". A denominator of 1 gives only "5/1", and a zero denominator
            // skips the division.
            case Rational r: return r.Denominator == 0 ? r.Numerator + "/0"
                : r.Numerator + "/" + r.Denominator + (r.Denominator == 1 ? "" : "  (" + System.Math.Round((double)r.Numerator / r.Denominator, 6).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            case SignedRational r: return r.Denominator == 0 ? r.Numerator + "/0"
                : r.Numerator + "/" + r.Denominator + (r.Denominator == 1 ? "" : "  (" + System.Math.Round((double)r.Numerator / r.Denominator, 6).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            // The invariant culture keeps the decimal point in step with the invariant parsing in
            // TrySet.
            case System.IFormattable f: return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            default: return o?.ToString() ?? "";
        }
    }

    // ----- modifica -----
    public static bool TrySet(IExifValue v, string text, out string? error)
    {
        error = null;
        try
        {
            v.GetValue();
            // A single text field takes the text unchanged, spaces included, so it skips the
            // splitting below.
            if (v.DataType == ExifDataType.Ascii && !v.IsArray)
            {
                if (!v.TrySetValue(text)) { error = "Valore non accettato."; return false; }
                return true;
            }
            // Tokens that start with "(" or end with ")" are dropped, so text made by One reads
            // back: "1/3  (0.333333)" leaves only "1/3".
            string[] parts = text.Split(new[] { ' ', ',', ';', '\t', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries)
                                 .Where(x => !x.StartsWith("(") && !x.EndsWith(")")).ToArray();
            if (parts.Length == 0) { error = "Scrivi un valore."; return false; }
            object value;
            switch (v.DataType)
            {
                // Out-of-range input, such as "300" for Byte, throws OverflowException, which the
                // catch turns into a message.
                case ExifDataType.Byte: value = Conv(parts, v.IsArray, x => byte.Parse(x)); break;
                case ExifDataType.SignedByte: value = Conv(parts, v.IsArray, x => sbyte.Parse(x)); break;
                case ExifDataType.Short: value = Conv(parts, v.IsArray, x => ushort.Parse(x)); break;
                case ExifDataType.SignedShort: value = Conv(parts, v.IsArray, x => short.Parse(x)); break;
                case ExifDataType.Long: value = Conv(parts, v.IsArray, x => uint.Parse(x)); break;
                case ExifDataType.SignedLong: value = Conv(parts, v.IsArray, x => int.Parse(x)); break;
                case ExifDataType.SingleFloat: value = Conv(parts, v.IsArray, x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)); break;
                case ExifDataType.DoubleFloat: value = Conv(parts, v.IsArray, x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)); break;
                case ExifDataType.Rational: value = Conv(parts, v.IsArray, x => ParseRational(x)); break;
                case ExifDataType.SignedRational: value = Conv(parts, v.IsArray, x => ParseSigned(x)); break;
                // The catch recognises this message by its "a mano" wording and shows it
                // unchanged.
                default: throw new System.FormatException("Questo tipo di dato non si puo' modificare a mano.");
            }
            if (!v.TrySetValue(value)) { error = "Valore non accettato per questo campo."; return false; }
            return true;
        }
        catch (System.Exception ex) when (ex is System.FormatException or System.OverflowException or System.ArgumentException or System.InvalidCastException)
        {
            error = ex is System.FormatException && ex.Message.Contains("a mano") ? ex.Message
                    : "Il valore non e' valido per questo tipo di campo (" + v.DataType + (v.IsArray ? ", elenco separato da spazio" : "") + ").";
            return false;
        }
    }

    static object Conv<T>(string[] parts, bool array, System.Func<string, T> f)
    {
        // For a single value, only the first token is parsed and the others are ignored. For
        // arrays every token is parsed, and one bad token fails the whole edit.
        if (!array) return f(parts[0])!;
        return parts.Select(f).ToArray();
    }
    /// <summary>
    /// "3/2" becomes 3 over 2. Text with no slash, or with one at the start, goes through double
    /// parsing, so "1.5" is accepted and "/2" fails.
    /// </summary>
    static Rational ParseRational(string s) { int i = s.IndexOf('/'); if (i > 0) return new Rational(uint.Parse(s.Substring(0, i)), uint.Parse(s[(i + 1)..])); return new Rational(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)); }
    static SignedRational ParseSigned(string s) { int i = s.IndexOf('/'); if (i > 0) return new SignedRational(int.Parse(s.Substring(0, i)), int.Parse(s[(i + 1)..])); return new SignedRational(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)); }

    /// <summary>
    /// Text tags that can be added to a profile, each with an Italian label that gives the tag name
    /// in brackets.
    /// </summary>
    public static readonly (string Name, ExifTag<string> Tag)[] AddableText = new[]
    {
        ("Artista (Artist)", ExifTag.Artist), ("Copyright", ExifTag.Copyright), ("Descrizione (ImageDescription)", ExifTag.ImageDescription),
        ("Software", ExifTag.Software), ("Marca fotocamera (Make)", ExifTag.Make), ("Modello fotocamera (Model)", ExifTag.Model),
        ("Data modifica (DateTime)", ExifTag.DateTime), ("Data scatto (DateTimeOriginal)", ExifTag.DateTimeOriginal),
        ("Data digitalizzazione (DateTimeDigitized)", ExifTag.DateTimeDigitized), ("Obiettivo (LensModel)", ExifTag.LensModel),
    };

    // ----- salvataggio -----
    public static void Save(string source, string dest, ExifProfile profile)
    {
        // The destination's extension, not the source's, chooses the writer.
        string e = Path.GetExtension(dest).ToLowerInvariant();
        if (e is ".jpg" or ".jpeg" or ".jpe")
        {
            SaveJpeg(source, dest, profile);
            return;
        }
        if (e == ".png")
        {
            using var img = Image.Load(source);
            img.Metadata.ExifProfile = profile;
            // Writing to a temporary file first means dest may equal source and stays untouched if
            // encoding fails.
            string tmp = dest + ".tmp";
            img.Save(tmp, new PngEncoder());
            File.Move(tmp, dest, true);
            return;
        }
        throw new System.NotSupportedException("Si puo' modificare solo JPEG e PNG.");
    }

    // Modifica il campo EXIF lasciando intatto il resto del file: nessuna ricodifica.
    static void SaveJpeg(string source, string dest, ExifProfile profile)
    {
        byte[] data = File.ReadAllBytes(source);
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) throw new InvalidDataException("Non e' un JPEG valido.");
        // An empty profile writes no metadata segment, so removing every value strips EXIF from
        // the file.
        byte[] exif = profile.Values.Count == 0 ? System.Array.Empty<byte>() : profile.ToByteArray() ?? System.Array.Empty<byte>();
        if (exif.Length != 0 && !exif.Take(6).SequenceEqual(new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 }))
            exif = new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 }.Concat(exif).ToArray();
        // The 16-bit length field counts its own two bytes, so the payload is at most 65533 bytes.
        if (exif.Length + 2 > 0xFFFF)
            throw new InvalidDataException("I dati EXIF sono troppo grandi per un JPEG (tolgi qualche campo, per esempio la miniatura).");

        using var ms = new MemoryStream(data.Length + exif.Length + 8);
        ms.WriteByte(0xFF); ms.WriteByte(0xD8);
        int pos = 2; bool inserted = false;
        // Writes the new segment at most once: marker FF E1, the big-endian payload length plus 2,
        // then the payload. For example, 100 bytes gives the length bytes 00 66.
        void InsertExif()
        {
            if (inserted || exif.Length == 0) { inserted = true; return; }
            int len = exif.Length + 2;
            ms.WriteByte(0xFF); ms.WriteByte(0xE1);
            ms.WriteByte((byte)(len >> 8)); ms.WriteByte((byte)(len & 0xFF));
            ms.Write(exif, 0, exif.Length);
            inserted = true;
        }
        while (pos + 4 <= data.Length)
        {
            if (data[pos] != 0xFF) throw new InvalidDataException("Struttura del JPEG non valida.");
            byte marker = data[pos + 1];
            // An FF fill byte before a marker is skipped and not copied.
            if (marker == 0xFF) { pos++; continue; }
            if (marker == 0xDA || marker == 0xD9) break;
            // Restart markers and marker 01 carry no length field, so only their two bytes are
            // copied.
            if ((marker >= 0xD0 && marker <= 0xD7) || marker == 0x01) { ms.Write(data, pos, 2); pos += 2; continue; }
            int segLen = (data[pos + 2] << 8) | data[pos + 3];
            if (segLen < 2 || pos + 2 + segLen > data.Length) throw new InvalidDataException("Struttura del JPEG non valida.");
            bool isExif = marker == 0xE1 && segLen >= 8 && data[pos + 4] == 0x45 && data[pos + 5] == 0x78 && data[pos + 6] == 0x69 && data[pos + 7] == 0x66;
            bool isJfif = marker == 0xE0;
            if (isExif) { pos += 2 + segLen; continue; }                 // blocco EXIF vecchio: si toglie
            // The new block goes before the first segment that is not APP0. It therefore follows a
            // leading JFIF segment and comes ahead of everything else.
            if (!isJfif) InsertExif();                                   // subito dopo il JFIF
            ms.Write(data, pos, 2 + segLen);
            pos += 2 + segLen;
        }
        // If the walk reached scan data or the end of input first, the block is inserted here,
        // ahead of the remaining bytes.
        InsertExif();
        // Everything from the scan marker onward, image data included, is copied unchanged.
        ms.Write(data, pos, data.Length - pos);
        string tmp = dest + ".tmp";
        File.WriteAllBytes(tmp, ms.ToArray());
        File.Move(tmp, dest, true);
    }
}
