/*
 * Captures a single video frame at a given time as a frozen bitmap at the video's natural size. It
 * opens the file in a muted WPF MediaPlayer and waits up to 8 seconds for it to open. It then
 * seeks to the clamped position, pauses, waits briefly, and renders the player into a
 * RenderTargetBitmap. The player is closed in every case.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services
{
    public static class VideoFrame
    {
        public static async System.Threading.Tasks.Task<BitmapSource> GrabAsync(string path, TimeSpan position)
        {
            var mp = new MediaPlayer { ScrubbingEnabled = true, Volume = 0 };
            try
            {
                var opened = new System.Threading.Tasks.TaskCompletionSource<bool>();
                mp.MediaOpened += (s, e) => opened.TrySetResult(true);
                mp.MediaFailed += (s, e) => opened.TrySetException(e.ErrorException ?? new Exception("Impossibile aprire il video."));
                mp.Open(new Uri(path, UriKind.Absolute));
                var done = await System.Threading.Tasks.Task.WhenAny(opened.Task, System.Threading.Tasks.Task.Delay(8000));
                if (done != opened.Task) throw new TimeoutException("Il video non si apre.");
                // Awaiting the finished task again rethrows the MediaFailed error, if that event
                // is what completed it.
                await opened.Task;
                int w = mp.NaturalVideoWidth, h = mp.NaturalVideoHeight;
                if (w <= 0 || h <= 0) throw new Exception("Il video non ha immagini.");
                // A position past the end is moved back to the duration, so the seek stays inside
                // the video.
                if (mp.NaturalDuration.HasTimeSpan && position > mp.NaturalDuration.TimeSpan) position = mp.NaturalDuration.TimeSpan;
                mp.Position = position;
                mp.Pause();
                // Gives the paused player time to show the frame at the requested position before
                // it is rendered.
                await System.Threading.Tasks.Task.Delay(500);
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen()) dc.DrawVideo(mp, new Rect(0, 0, w, h));
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                // Freezing makes the bitmap immutable, so it can be used on threads other than the
                // one that created it.
                rtb.Freeze();
                return rtb;
            }
            finally
            {
                mp.Close();
            }
        }
    }
}
