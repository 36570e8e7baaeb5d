/*
 * Merges or rewrites fragmented MP4 files into one non-fragmented MP4 without touching the media
 * samples. Write reads every input with ReadFile, which loads the moov box into a Box tree and
 * passes each moof to ReadMoof. ReadMoof appends per-sample durations, sizes, composition offsets
 * and sync flags to a Track, plus one Chunk per trun that records where its bytes sit in the
 * source. Write then renumbers the tracks and orders all chunks by start time. It builds the moov
 * twice with BuildMoov, first to measure it and then with real chunk offsets, and copies each
 * chunk's bytes into one mdat placed after ftyp and moov.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NiceExplorer.Services;

/// <summary>
/// Pure-managed MP4 muxer/merger. It does not decode or re-encode media: it reads
/// tracks from fragmented MP4 files (moov/moof) and writes a single new one by
/// reassigning track ids, rebuilding each track's sample table and rewriting the offsets.
/// </summary>
public static class Mp4Muxer
{
  /// <summary>
  /// Payloads of these types are parsed as child boxes, and every other type, such as mvhd, tkhd,
  /// stsd or trex, is kept as raw bytes; ReadFile and BuildMoov walk the Children of trak, mdia,
  /// minf, stbl, edts and mvex, so those types must stay in this set.
  /// </summary>
  private static readonly HashSet<string> Containers = new() { "moov", "trak", "mdia", "minf", "stbl", "edts", "dinf", "mvex" };

  // --- box tree --------------------------------------------------------------------

  private sealed class Box
  {
    /// <summary>
    /// A box has either Children (container types) or a Payload (all other types); Serialize writes
    /// Children when it is non-null and Payload otherwise, and Payload excludes the 8- or 16-byte
    /// header.
    /// </summary>
    public string Type = "";
    public byte[] Payload = Array.Empty<byte>();
    public List<Box>? Children;

    /// <summary>
    /// Looks only at direct children and returns null for a leaf or when no child has that type.
    /// </summary>
    public Box? Find(string t) => Children?.FirstOrDefault(c => c.Type == t);
  }

  /// <summary>
  /// Big-endian field access as used throughout MP4; p is an absolute index into b, and U64 joins
  /// two U32 reads, high word first.
  /// </summary>
  private static uint U32(byte[] b, long p) => (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);
  private static ulong U64(byte[] b, long p) => ((ulong)U32(b, p) << 32) | U32(b, p + 4);
  private static void W32(byte[] b, long p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }
  private static void W64(byte[] b, long p, ulong v) { W32(b, p, (uint)(v >> 32)); W32(b, p + 4, (uint)v); }

  /// <summary>
  /// Parses sibling boxes between start and end, recursing into container types, and stops at the
  /// first box whose size is below its header or runs past end, so trailing bytes are dropped
  /// without an error.
  /// </summary>
  private static List<Box> ParseBoxes(byte[] b, long start, long end)
  {
    var list = new List<Box>();
    long p = start;
    while (p + 8 <= end)
    {
      long size = U32(b, p);
      string type = Encoding.ASCII.GetString(b, (int)p + 4, 4);
      long header = 8;
      // Size 1 means a 64-bit size follows the type, giving a 16-byte header; size 0 means the box
      // runs to end.
      if (size == 1) { size = (long)U64(b, p + 8); header = 16; }
      else if (size == 0) { size = end - p; }
      if (size < header || p + size > end) break;
      var box = new Box { Type = type };
      if (Containers.Contains(type))
        box.Children = ParseBoxes(b, p + header, p + size);
      else
      {
        // The payload is a copy, so later edits to it leave b unchanged.
        box.Payload = new byte[size - header];
        Array.Copy(b, p + header, box.Payload, 0, size - header);
      }

      list.Add(box);
      p += size;
    }

    return list;
  }

  /// <summary>
  /// Rebuilds a box bottom-up: children are serialized recursively and concatenated, then an 8-byte
  /// header with the 32-bit total size and the four-character type is prepended, so a box read with
  /// a 16-byte header comes back with 8.
  /// </summary>
  private static byte[] Serialize(Box b)
  {
    using var ms = new MemoryStream();
    if (b.Children != null) foreach (var c in b.Children) ms.Write(Serialize(c));
    else ms.Write(b.Payload);
    var body = ms.ToArray();
    var result = new byte[8 + body.Length];
    W32(result, 0, (uint)result.Length);
    Encoding.ASCII.GetBytes(b.Type).CopyTo(result, 4);
    body.CopyTo(result, 8);
    return result;
  }

  private static Box Leaf(string type, byte[] payload) => new() { Type = type, Payload = payload };

  // --- reading input files ---------------------------------------------------------

  private sealed class Track
  {
    /// <summary>
    /// Id starts as the source tkhd id, which ReadMoof uses to match traf boxes, and Write later
    /// overwrites it with the output id. Durations, Sizes, Ctos and Sync are parallel per-sample
    /// lists in decode order.
    /// </summary>
    public uint Id;
    public string Path = "";
    public int Src;
    public Box Trak = new();
    public List<uint> Durations = new();
    public List<uint> Sizes = new();
    public List<int> Ctos = new();
    public List<bool> Sync = new();
    public List<Chunk> Chunks = new();
    /// <summary>
    /// Durations and Ctos are in these mdhd units.
    /// </summary>
    public uint MediaTimescale;
    public bool HasCto;
    /// <summary>
    /// Set when any composition offset reads negative; BuildStbl then writes ctts as version 1.
    /// </summary>
    public bool NegativeCto;
    public bool IsVideo;
    public ulong TotalDuration;
    public Box Mvhd = new();
    public uint MvhdTimescale;
    // trex defaults / running fragment state
    public uint DefDur, DefSize, DefFlags;
    /// <summary>
    /// Running decode time in media units, set by tfdt and advanced by each sample's duration, so a
    /// traf without tfdt continues from the previous one.
    /// </summary>
    public ulong Decode;
  }

  private sealed class Chunk
  {
    /// <summary>
    /// Absolute offset of the chunk's first sample in its source file; Bytes is the sum of its
    /// sample sizes, and Start is its decode time in seconds, used only for interleaving.
    /// </summary>
    public long SrcPos;
    public long Bytes;
    public int Samples;
    public double Start;
  }

  /// <summary>
  /// Seeks from box to box and reads only the headers of boxes other than moov and moof, so mdat is
  /// never loaded. moov must come before the moofs, because a moof seen earlier finds no track and
  /// is skipped.
  /// </summary>
  private static List<Track> ReadFile(string path, int srcIndex)
  {
    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    long len = fs.Length;
    long pos = 0;
    var hdr = new byte[16];
    var tracks = new List<Track>();
    Box? moov = null;

    while (pos + 8 <= len)
    {
      fs.Position = pos;
      fs.ReadExactly(hdr, 0, 8);
      long size = U32(hdr, 0);
      string type = Encoding.ASCII.GetString(hdr, 4, 4);
      long header = 8;
      if (size == 1) { fs.ReadExactly(hdr, 8, 8); size = (long)U64(hdr, 8); header = 16; }
      else if (size == 0) size = len - pos;
      // At top level a bad size is an error rather than the end of the scan.
      if (size < header) throw new InvalidDataException("File MP4 non valido.");

      if (type == "moov")
      {
        if (size > len - pos) throw new InvalidDataException("File MP4 non valido.");
        var data = new byte[size];
        fs.Position = pos;
        fs.ReadExactly(data);
        // The buffer holds exactly the moov box, so the first parsed element is moov with its
        // children.
        moov = ParseBoxes(data, 0, data.Length)[0];
        var mvhd = moov.Find("mvhd") ?? throw new InvalidDataException("mvhd mancante.");
        foreach (var trak in moov.Children!.Where(c => c.Type == "trak"))
        {
          var t = new Track { Path = path, Src = srcIndex, Trak = trak, Mvhd = mvhd };
          var tkhd = trak.Find("tkhd")!.Payload;
          // In version 1 the creation and modification times are 64-bit, so the tkhd track id and
          // the mdhd and mvhd timescales move from offset 12 to 20.
          t.Id = U32(tkhd, tkhd[0] == 1 ? 20 : 12);
          var mdhd = trak.Find("mdia")!.Find("mdhd")!.Payload;
          t.MediaTimescale = U32(mdhd, mdhd[0] == 1 ? 20 : 12);
          var mv = mvhd.Payload;
          t.MvhdTimescale = U32(mv, mv[0] == 1 ? 20 : 12);
          var hdlr = trak.Find("mdia")!.Find("hdlr")!.Payload;
          // handler_type follows version/flags and pre_defined at offset 8; only 'vide' tracks
          // later get an stss.
          t.IsVideo = Encoding.ASCII.GetString(hdlr, 8, 4) == "vide";
          // trex holds the track id at 4 and the default duration, size and flags at 12, 16 and
          // 20; without a trex these defaults stay 0.
          var trex = moov.Find("mvex")?.Children?.FirstOrDefault(c => c.Type == "trex" && U32(c.Payload, 4) == t.Id)?.Payload;
          if (trex != null) { t.DefDur = U32(trex, 12); t.DefSize = U32(trex, 16); t.DefFlags = U32(trex, 20); }
          tracks.Add(t);
        }
      }
      else if (type == "moof")
      {
        if (size > len - pos) throw new InvalidDataException("File MP4 non valido.");
        var moof = new byte[size];
        fs.Position = pos;
        fs.ReadExactly(moof);
        // pos and size let ReadMoof turn offsets relative to the moof into absolute file
        // positions.
        ReadMoof(tracks, moof, pos, size);
      }

      pos += size;
    }

    // Each track needs at least one chunk, so a plain MP4 with a moov but no moofs is rejected
    // here.
    if (moov == null || tracks.Count == 0 || tracks.Any(t => t.Chunks.Count == 0))
      throw new InvalidDataException("Il file non e un MP4 frammentato.");
    // The track's total duration in media timescale units is the sum of its sample durations,
    // so a non-zero base decode time in the first fragment is not counted.
    foreach (var t in tracks) t.TotalDuration = t.Durations.Aggregate(0UL, (s, d) => s + d);
    return tracks;
  }

  /// <summary>
  /// Walks the traf boxes of one moof held in a buffer whose index 0 is the moof header at file
  /// offset moofPos; each trun becomes samples on the matched track plus one Chunk with an absolute
  /// source position.
  /// </summary>
  private static void ReadMoof(List<Track> tracks, byte[] moof, long moofPos, long moofSize)
  {
    long p = 8;
    while (p + 8 <= moof.Length)
    {
      long size = U32(moof, p);
      string type = Encoding.ASCII.GetString(moof, (int)p + 4, 4);
      if (size < 8 || size > moof.Length - p) break;
      if (type == "traf")
      {
        // tfhd decides which track this belongs to
        uint trackId = 0;
        // A first pass reads only the tfhd track id (body offset 4); a child smaller than 8 bytes
        // ends the scan so that c keeps advancing.
        for (long c = p + 8; c + 8 <= p + size; c += U32(moof, c))
        {
          if (U32(moof, c) < 8) break;
          if (Encoding.ASCII.GetString(moof, (int)c + 4, 4) == "tfhd") { trackId = U32(moof, c + 12); break; }
        }
        // An unknown id falls back to the only track when the file has one; otherwise the traf is
        // skipped.
        var t = tracks.FirstOrDefault(x => x.Id == trackId) ?? (tracks.Count == 1 ? tracks[0] : null);
        if (t == null) { p += size; continue; }

        uint defDur = t.DefDur, defSize = t.DefSize, defFlags = t.DefFlags;
        // Without a base data offset in tfhd, trun data offsets count from the start of the moof.
        long dataOffBase = moofPos;
        long a = p + 8, end = p + size;
        // Used when a trun has no data offset: the data is taken to follow the moof after an
        // 8-byte mdat header, and each later trun continues where the previous one ended. Example:
        // a 1200-byte moof at 5000 gives 6208.
        long running = moofPos + moofSize + 8;
        while (a + 8 <= end)
        {
          long bs = U32(moof, a);
          string bt = Encoding.ASCII.GetString(moof, (int)a + 4, 4);
          if (bs < 8 || bs > end - a) break;
          long d = a + 8;
          if (bt == "tfhd")
          {
            // Optional fields come in flag order: 0x1 base offset (64-bit), 0x2 description index
            // (skipped), 0x8, 0x10 and 0x20 default duration, size and flags, so d must advance
            // past each field present.
            uint flags = U32(moof, d) & 0xFFFFFF;
            d += 4 + 4; // version/flags + track id
            if ((flags & 0x1) != 0) { dataOffBase = (long)U64(moof, d); d += 8; }
            if ((flags & 0x2) != 0) d += 4;
            if ((flags & 0x8) != 0) { defDur = U32(moof, d); d += 4; }
            if ((flags & 0x10) != 0) { defSize = U32(moof, d); d += 4; }
            if ((flags & 0x20) != 0) { defFlags = U32(moof, d); d += 4; }
          }
          else if (bt == "tfdt")
            t.Decode = moof[d] == 1 ? U64(moof, d + 4) : U32(moof, d + 4);
          else if (bt == "trun")
          {
            // 0x1 data offset and 0x4 first-sample flags come once; 0x100 duration, 0x200 size,
            // 0x400 flags and 0x800 composition offset come per sample, in that order.
            uint flags = U32(moof, d) & 0xFFFFFF;
            d += 4;
            uint count = U32(moof, d);
            d += 4;
            long dataOff = running;
            // The offset is read as signed 32-bit and added to the base.
            if ((flags & 0x1) != 0) { dataOff = dataOffBase + (int)U32(moof, d); d += 4; }
            uint firstFlags = 0;
            bool hasFirstFlags = false;
            if ((flags & 0x4) != 0) { firstFlags = U32(moof, d); hasFirstFlags = true; d += 4; }
            long chunkBytes = 0;
            // Decode time of this trun's first sample, taken before the loop advances t.Decode; it
            // becomes the chunk's Start.
            ulong cd = t.Decode;
            for (uint i = 0; i < count; i++)
            {
              // Each sample starts from the traf defaults; per-sample fields override them, and
              // first-sample flags apply only to sample 0 when there are no per-sample flags.
              uint dur = defDur, ss = defSize, sf = defFlags;
              int ctoV = 0;
              if ((flags & 0x100) != 0) { dur = U32(moof, d); d += 4; }
              if ((flags & 0x200) != 0) { ss = U32(moof, d); d += 4; }
              if ((flags & 0x400) != 0) { sf = U32(moof, d); d += 4; }
              else if (i == 0 && hasFirstFlags) sf = firstFlags;
              if ((flags & 0x800) != 0)
              {
                // Read as signed, so any value above int.MaxValue counts as negative and sets
                // NegativeCto.
                ctoV = (int)U32(moof, d);
                d += 4;
                if (ctoV != 0) t.HasCto = true;
                if (ctoV < 0) t.NegativeCto = true;
              }

              t.Durations.Add(dur);
              t.Sizes.Add(ss);
              t.Ctos.Add(ctoV);
              // Bit 0x10000 marks a non-sync sample; with no flags anywhere sf is 0, and every
              // sample counts as sync.
              t.Sync.Add((sf & 0x10000) == 0);
              chunkBytes += ss;
              t.Decode += dur;
            }

            // Start is in seconds so tracks with different timescales compare; Max avoids dividing
            // by a zero timescale. Example: cd 90000 at 90000 Hz gives 1.0.
            t.Chunks.Add(new Chunk { SrcPos = dataOff, Bytes = chunkBytes, Samples = (int)count, Start = cd / (double)Math.Max(1u, t.MediaTimescale) });
            running = dataOff + chunkBytes;
          }
          a += bs;
        }
      }

      p += size;
    }
  }

  // --- building the output ---------------------------------------------------------

  private static Box BuildStbl(Track t, ulong[] chunkOffsets, Box oldStbl)
  {
    // keep the original sample description box
    var stsd = oldStbl.Find("stsd")!;
    // Only the old stsd is kept; stts, ctts, stsc, stsz, stss and co64 are rebuilt from the
    // collected samples, and any other box of the old stbl is dropped.
    var keep = new List<Box> { stsd };

    // stts
    var runs = new List<(uint count, uint delta)>();
    foreach (var d in t.Durations)
    {
      // Run-length encodes equal consecutive durations. Example: 1000,1000,1000,512 gives entries
      // (3,1000) and (1,512).
      if (runs.Count > 0 && runs[^1].delta == d) runs[^1] = (runs[^1].count + 1, d);
      else runs.Add((1, d));
    }
    // The version/flags word stays zero, the entry count goes at 4, and 8-byte entries follow.
    var stts = new byte[8 + runs.Count * 8];
    W32(stts, 4, (uint)runs.Count);
    for (int i = 0; i < runs.Count; i++) { W32(stts, 8 + i * 8, runs[i].count); W32(stts, 12 + i * 8, runs[i].delta); }
    keep.Add(Leaf("stts", stts));

    // ctts
    if (t.HasCto)
    {
      var cruns = new List<(uint count, int v)>();
      foreach (var c in t.Ctos)
      {
        if (cruns.Count > 0 && cruns[^1].v == c) cruns[^1] = (cruns[^1].count + 1, c);
        else cruns.Add((1, c));
      }
      var ctts = new byte[8 + cruns.Count * 8];
      // Offsets are written as raw two's-complement bits; the version tells readers whether to
      // treat them as signed.
      ctts[0] = (byte)(t.NegativeCto ? 1 : 0);
      W32(ctts, 4, (uint)cruns.Count);
      for (int i = 0; i < cruns.Count; i++) { W32(ctts, 8 + i * 8, cruns[i].count); W32(ctts, 12 + i * 8, (uint)cruns[i].v); }
      keep.Add(Leaf("ctts", ctts));
    }

    // stsc: one entry per change in samples per chunk
    var srun = new List<(uint firstChunk, uint samples)>();
    // An entry is added only when samples per chunk change, with 1-based chunk numbers. Example:
    // chunks of 30, 30 and 12 samples give (1,30) and (3,12); the description index is always 1.
    for (int i = 0; i < t.Chunks.Count; i++) if (srun.Count == 0 || (int)srun[^1].samples != t.Chunks[i].Samples) srun.Add(((uint)(i + 1), (uint)t.Chunks[i].Samples));
    var stsc = new byte[8 + srun.Count * 12];
    W32(stsc, 4, (uint)srun.Count);
    for (int i = 0; i < srun.Count; i++) { W32(stsc, 8 + i * 12, srun[i].firstChunk); W32(stsc, 12 + i * 12, srun[i].samples); W32(stsc, 16 + i * 12, 1); }
    keep.Add(Leaf("stsc", stsc));

    // stsz
    var stsz = new byte[12 + t.Sizes.Count * 4];
    // sample_size 0 at offset 4 means every size is listed; the count goes at 8.
    W32(stsz, 8, (uint)t.Sizes.Count);
    for (int i = 0; i < t.Sizes.Count; i++) W32(stsz, 12 + i * 4, t.Sizes[i]);
    keep.Add(Leaf("stsz", stsz));

    if (t.IsVideo)
    {
      var syncs = new List<uint>();
      for (int i = 0; i < t.Sync.Count; i++) if (t.Sync[i]) syncs.Add((uint)(i + 1));
      // stss is written only when some sample is not sync, because an absent stss means every
      // sample is sync; sample numbers are 1-based.
      if (syncs.Count < t.Sync.Count)
      {
        var stss = new byte[8 + syncs.Count * 4];
        W32(stss, 4, (uint)syncs.Count);
        for (int i = 0; i < syncs.Count; i++) W32(stss, 8 + i * 4, syncs[i]);
        keep.Add(Leaf("stss", stss));
      }
    }

    // One 64-bit offset per chunk, in t.Chunks order, so entries line up with the stsc chunk
    // numbers.
    var co64 = new byte[8 + chunkOffsets.Length * 8];
    W32(co64, 4, (uint)chunkOffsets.Length);
    for (int i = 0; i < chunkOffsets.Length; i++) W64(co64, 8 + i * 8, chunkOffsets[i]);
    keep.Add(Leaf("co64", co64));

    return new Box { Type = "stbl", Children = keep };
  }

  /// <summary>
  /// Copies the first track's mvhd and each source trak, replacing ids, durations and the sample
  /// table while other boxes pass through. Every rewritten field has a fixed width, so the output
  /// size does not depend on the values in offsets.
  /// </summary>
  private static byte[] BuildMoov(List<Track> tracks, ulong[][] offsets, uint movieTs, uint nextId)
  {
    var moov = new Box { Type = "moov", Children = new List<Box>() };
    var mvhd = Leaf("mvhd", (byte[])tracks[0].Mvhd.Payload.Clone());
    var mp = mvhd.Payload;
    bool mv1 = mp[0] == 1;
    ulong movDur = 0;
    foreach (var t in tracks)
      movDur = Math.Max(movDur, t.TotalDuration * movieTs / Math.Max(1u, t.MediaTimescale));
    // The mvhd duration is at 24 in version 1 and 16 in version 0; next_track_ID is the last 4
    // bytes.
    if (mv1) W64(mp, 24, movDur); else W32(mp, 16, (uint)movDur);
    W32(mp, mp.Length - 4, nextId);
    moov.Children.Add(mvhd);

    for (int ti = 0; ti < tracks.Count; ti++)
    {
      var t = tracks[ti];
      var trak = new Box { Type = "trak", Children = new List<Box>() };
      ulong trackDur = t.TotalDuration * movieTs / Math.Max(1u, t.MediaTimescale);
      foreach (var child in t.Trak.Children!)
      {
        if (child.Type == "tkhd")
        {
          var tkhd = Leaf("tkhd", (byte[])child.Payload.Clone());
          bool v1 = tkhd.Payload[0] == 1;
          W32(tkhd.Payload, v1 ? 20 : 12, t.Id);
          // The tkhd duration sits after the track id and a reserved word: 28 in version 1, 20 in
          // version 0.
          if (v1) W64(tkhd.Payload, 28, trackDur); else W32(tkhd.Payload, 20, (uint)trackDur);
          trak.Children.Add(tkhd);
        }
        else if (child.Type == "edts")
        {
          var edts = new Box { Type = "edts", Children = new List<Box>() };
          foreach (var e in child.Children!)
          {
            // Only version 0 lists with at least one entry change: the first entry's segment
            // duration at offset 8 is set to the track duration.
            if (e.Type == "elst" && e.Payload.Length >= 20 && e.Payload[0] == 0)
            {
              var elst = Leaf("elst", (byte[])e.Payload.Clone());
              W32(elst.Payload, 8, (uint)trackDur);
              edts.Children.Add(elst);
            }
            else edts.Children.Add(e);
          }
          trak.Children.Add(edts);
        }
        else if (child.Type == "mdia")
        {
          var mdia = new Box { Type = "mdia", Children = new List<Box>() };
          foreach (var m in child.Children!)
          {
            if (m.Type == "mdhd")
            {
              var mdhd = Leaf("mdhd", (byte[])m.Payload.Clone());
              // The mdhd duration stays in media units, not movie units.
              if (mdhd.Payload[0] == 1) W64(mdhd.Payload, 24, t.TotalDuration); else W32(mdhd.Payload, 16, (uint)t.TotalDuration);
              mdia.Children.Add(mdhd);
            }
            else if (m.Type == "minf")
            {
              var minf = new Box { Type = "minf", Children = new List<Box>() };
              foreach (var mi in m.Children!)
              {
                // offsets[ti] must follow the same track order as tracks.
                if (mi.Type == "stbl") minf.Children.Add(BuildStbl(t, offsets[ti], mi));
                else minf.Children.Add(mi);
              }
              mdia.Children.Add(minf);
            }
            else mdia.Children.Add(m);
          }
          trak.Children.Add(mdia);
        }
        else trak.Children.Add(child);
      }
      moov.Children.Add(trak);
    }

    return Serialize(moov);
  }

  // --- public API ------------------------------------------------------------------

  public static void Merge(string videoPath, string audioPath, string outPath, Action<double>? progress = null) =>
    Write(new[] { videoPath, audioPath }, outPath, progress);

  /// <summary>
  /// progress receives percentages from 0 to 100 as chunks are copied.
  /// </summary>
  public static void Convert(string inputPath, string outPath, Action<double>? progress = null) =>
    Write(new[] { inputPath }, outPath, progress);

  /// <summary>
  /// All inputs are read before outPath is opened, so an invalid input throws before any output
  /// exists. Tracks keep input order, then moov order, so Merge puts the video file's tracks first.
  /// </summary>
  private static void Write(string[] inputs, string outPath, Action<double>? progress)
  {
    var tracks = inputs.Select((pth, i) => ReadFile(pth, i)).SelectMany(x => x).ToList();

    // one output track per input track, renumbered in input order
    uint movieTs = U32(tracks[0].Mvhd.Payload, tracks[0].Mvhd.Payload[0] == 1 ? 20 : 12);
    // Ids become 1..n and nextId is n+1; the movie timescale comes from the first input's mvhd.
    for (int i = 0; i < tracks.Count; i++) tracks[i].Id = (uint)(i + 1);
    uint nextId = tracks.Max(x => x.Id) + 1;

    // interleave chunks in time order
    var order = new List<(int track, int idx)>();
    var next = new int[tracks.Count];
    while (true)
    {
      int best = -1; double bestStart = double.MaxValue;
      // Picks the track whose next chunk starts earliest; on a tie the lower track index wins, and
      // within a track the read order is kept.
      for (int i = 0; i < tracks.Count; i++) if (next[i] < tracks[i].Chunks.Count && tracks[i].Chunks[next[i]].Start < bestStart) { bestStart = tracks[i].Chunks[next[i]].Start; best = i; }
      if (best < 0) break;
      order.Add((best, next[best]++));
    }

    // build a moov with placeholder offsets so its size can be measured, then patch
    var ftyp = new byte[32];
    // A 32-byte ftyp with major brand isom, minor version 512 and four compatible brands.
    W32(ftyp, 0, 32); Encoding.ASCII.GetBytes("ftypisom").CopyTo(ftyp, 4);
    W32(ftyp, 12, 512);
    Encoding.ASCII.GetBytes("isomiso2avc1mp41").CopyTo(ftyp, 16);

    var offsets = tracks.Select(t => new ulong[t.Chunks.Count]).ToArray();
    // The first build uses all-zero offsets only to learn moov's size.
    var moovBytes = BuildMoov(tracks, offsets, movieTs, nextId);

    const long mdatHeader = 16;
    // Media data begins after ftyp, moov and the 16-byte mdat header; each chunk's offset is the
    // running sum of earlier chunk sizes in interleaved order.
    long dataStart = ftyp.Length + moovBytes.Length + mdatHeader;
    long pos = dataStart;
    foreach (var (t, i) in order)
    {
      offsets[t][i] = (ulong)pos;
      pos += tracks[t].Chunks[i].Bytes;
    }
    // The rebuilt moov has the same size, so the offsets just computed stay valid.
    moovBytes = BuildMoov(tracks, offsets, movieTs, nextId);
    long dataEnd = pos;

    // Indexed by Track.Src and disposed in finally even when copying throws.
    var srcs = inputs.Select(p => new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)).ToArray();
    try
    {
      using var outFs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
      outFs.Write(ftyp);
      outFs.Write(moovBytes);

      var wide = new byte[mdatHeader];
      // The size field 1 selects the 64-bit size form, which counts the 16-byte header.
      W32(wide, 0, 1); Encoding.ASCII.GetBytes("mdat").CopyTo(wide, 4);
      W64(wide, 8, (ulong)(dataEnd - dataStart + mdatHeader));
      outFs.Write(wide);

      var buf = new byte[1 << 20];
      long written = 0, total = dataEnd - dataStart;
      foreach (var (t, i) in order)
      {
        var c = tracks[t].Chunks[i];
        var src = srcs[tracks[t].Src];
        src.Position = c.SrcPos;
        long remain = c.Bytes;
        while (remain > 0)
        {
          // Reads at most 1 MiB at a time, so large chunks are copied in several passes.
          int got = src.Read(buf, 0, (int)Math.Min(buf.Length, remain));
          if (got <= 0) throw new EndOfStreamException();
          outFs.Write(buf, 0, got);
          remain -= got;
          written += got;
        }

        // Reported once per chunk as a share of all media bytes; a total of 0 reports 100.
        progress?.Invoke(total > 0 ? written * 100.0 / total : 100);
      }
    }
    finally
    {
      foreach (var s in srcs) s.Dispose();
    }
  }
}
