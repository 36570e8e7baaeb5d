using Windows.Media.Editing;
using Windows.Storage;

namespace NiceExplorer.Services;

/// <summary>Regole comuni della ricodifica dei video: rotazione, bitrate e controllo del risultato.</summary>
public static class VideoCutter
{
    /// <summary>MF_MT_VIDEO_ROTATION: the turn a phone records beside the picture.</summary>
    private static readonly Guid RotationKey = new("C380465D-2271-428C-9B83-ECEA3B4A85C1");

    /// <summary>The frame rate of the MP4 profile the encoder starts from.</summary>
    private const double ProfileFps = 30;

    /// <summary>Drops the rotation mark, so the clip is encoded as its frames are stored.</summary>
    public static void RemoveAutoRotate(MediaClip clip) =>
        clip.GetVideoEncodingProperties().Properties.Remove(RotationKey);

    /// <summary>Bitrate del video per la qualita' scelta, alla frequenza del profilo MP4
    /// (la stessa regola del ritaglio, <see cref="Mp4Trimmer.VideoBitrate"/>).</summary>
    public static uint BitrateFor(int w, int h, int quality) => (uint)Mp4Trimmer.VideoBitrate(w, h, ProfileFps, quality);

    /// <summary>
    /// Vero se il file creato si apre e dura quanto atteso: un rendering interrotto lascia un
    /// file piu' corto. Si tollera 1 secondo o il 2% della durata, se e' di piu'.
    /// </summary>
    public static async Task<bool> OutputIsGoodAsync(StorageFile file, TimeSpan expected)
    {
        try
        {
            if ((await file.GetBasicPropertiesAsync()).Size == 0) return false;
            var clip = await MediaClip.CreateFromFileAsync(file);
            return clip.OriginalDuration >= expected - TimeSpan.FromSeconds(Math.Max(1, expected.TotalSeconds * 0.02));
        }
        catch (Exception) { return false; }
    }
}
