/*
 * Part of the main window: it drives the bottom-bar audio player and the inline video preview in
 * the right preview section, and it tracks which file pane is active. The audio bar is a view over
 * the shared AudioPlayer singleton: player events redraw the bar, and the window's buttons call
 * straight back into the player. The video preview uses a set of pv flags that must stay
 * consistent. StartPreviewVideo always stops any previous video first, and seeking and timer
 * updates wait until MediaOpened. While pvUpdating is set, code-driven slider moves are not
 * treated as user seeks.
 */
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace NiceExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True from a press on the audio seek slider until the deferred release handler has
        /// applied the seek; while set, UpdateAudioBar leaves the slider alone so the player does
        /// not fight the mouse.
        /// </summary>
        private bool audioSeeking;
        /// <summary>
        /// Created on the first video start, ticks every 250 ms and is reused by later previews.
        /// </summary>
        private DispatcherTimer pvTimer;
        /// <summary>
        /// True while the inline player replaces the thumbnail; StopPreviewVideo does nothing
        /// unless this is set, so it must be raised before anything can fail.
        /// </summary>
        private bool pvActive;
        private bool pvPlaying;
        /// <summary>
        /// Set only by MediaOpened; until then seeks from the slider and timer updates are ignored,
        /// since the media cannot move yet.
        /// </summary>
        private bool pvOpened;
        /// <summary>
        /// Raised around code that writes PvSeek.Value, so PvSeek_ValueChanged does not turn those
        /// writes into a seek on the video.
        /// </summary>
        private bool pvUpdating;
        /// <summary>
        /// Backing field for activePane; writing it directly skips the tab focus refresh.
        /// </summary>
        private FilePane activePaneField;
        private CancellationTokenSource previewCts;
        private FileEntry currentPreviewEntry;
        private FilePane fullPreviewSourcePane;
        private string resumePath;
        private AppSettings resumeSettings;
        private bool transfersAutoOpened;
        private DispatcherTimer transfersToastTimer;
        private int usageTicks;
        private const double UsageHalfLifeDays = 7d;
        private const double SuggestMinScore = 900d;
        private const double UsageTickSeconds = 10d;
        private bool nicyReady;
        private DispatcherTimer xferTimer;
        private TorrentDialog torrentDialog;
        /// <summary>
        /// Win32 message value of WM_CLIPBOARDUPDATE, which a window receives after it is
        /// registered with AddClipboardFormatListener.
        /// </summary>
        private const int WM_CLIPBOARDUPDATE = 797;
        private string lastMagnetAsked;
        private bool askingMagnet;
        private DirectDownloadDialog directDialog;
        private YoutubeDialog youtubeDialog;
        private const string FavoriteDragFormat = "NiceExplorer.FavoriteDrag";
        private Point favDragStart;
        private FavoriteVM favDragItem;
        private bool favPressing;
        private Control sideHi;
        private bool netScanned;
        private bool syncingTree;
        private TreeViewItem treeCurrent;
        private StripeAdorner treeStripe;
        private AdornerLayer treeStripeLayer;
        private bool dualPane;
        private bool folderSizesWanted;
        private TabVM activeLeft;
        private TabVM activeRight;
        private const int MaxShownTabs = 3;
        private IRemoteSession syncSession;
        private string syncLocalBase;
        private string syncRemoteBase;
        private bool syncingNav;
        private bool termDirty;
        private DispatcherTimer termTimer;
        private List<string[]> lastCsvRows;
        private string lastCsvText;
        private GifController previewGif;
        private FileEntry busyHeldEntry;
        private FilePane busyHeldPane;
        private bool busyWatchHooked;
        private string previewArchive;
        private CancellationTokenSource archiveCts;
        private bool windowFullscreen;
        private WindowStyle fsPrevStyle;
        private WindowState fsPrevState;
        private ResizeMode fsPrevResize;
        private WindowChrome normalChrome;

        /// <summary>
        /// Registers a window handle to receive clipboard update messages; it returns false on
        /// failure, with the error available through the last Win32 error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(nint hwnd);

        /// <summary>
        /// Undoes AddClipboardFormatListener for the same handle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(nint hwnd);

        /// <summary>
        /// Shell call that returns a known folder's path in ppszPath; that string is allocated by
        /// the shell and must be released with CoTaskMemFree by the caller.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

        /// <summary>
        /// Returns a handle to the monitor tied to a window, with flags choosing the fallback when
        /// the window is on no monitor.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint MonitorFromWindow(nint hwnd, int flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(nint monitor, ref NMonitorInfo info);

        /// <summary>
        /// Public entry point so code outside the window can write to the status bar.
        /// </summary>
        public void ShowStatus(string msg) => SetStatus(msg);

        // ---------- Riproduzione audio integrata nella barra in basso ----------
        private void InitAudio()
        {
            ReadAloud.CleanCache();   // la cache dei pezzi letta a chunk non serve più
            // The player is a single shared instance, so the bar reflects playback started from
            // any pane.
            var a = AudioPlayer.Instance;
            AudioList.ItemsSource = a.Queue;
            AudioVolume.Value = a.Volume;
            // Every property change on the player redraws the whole bar through UpdateAudioBar.
            a.Message += msg => SetStatus(msg);
            a.PropertyChanged += (_, _) => UpdateAudioBar();
            // When the player resets its queue, the list selection is cleared so it does not point
            // at a stale index.
            a.QueueReset += () => AudioList.SelectedIndex = -1;
            // La lista si apre verso l'alto sopra al titolo.
            AudioPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                new[] { new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height),
                                                 PopupPrimaryAxis.Horizontal) };
            // Both panes share the same handlers; the pane that raised the event is passed in, so
            // the queue is built from that pane's items.
            PaneLeft.AudioActivated += OnAudioActivated;
            PaneRight.AudioActivated += OnAudioActivated;
            PaneLeft.AudioEnqueueRequested += paths => EnqueueAudio(paths);
            PaneRight.AudioEnqueueRequested += paths => EnqueueAudio(paths);
        }

        /// <summary>
        /// Negative input is clamped to zero; under an hour gives m:ss, for example 75 s gives
        /// 1:15, while 3725 s gives 1:02:05.
        /// </summary>
        private static string Clock(double sec)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, sec));
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
        }

        private void UpdateAudioBar()
        {
            var a = AudioPlayer.Instance;
            // The bar is hidden whenever the queue is empty, and an open track list popup is
            // closed with it.
            AudioBar.Visibility = a.HasQueue ? Visibility.Visible : Visibility.Collapsed;
            if (!a.HasQueue && AudioPopup.IsOpen) AudioPopup.IsOpen = false;
            AudioPlayBtn.Content = a.IsPlaying ? "⏸" : "▶";
            // With no current track the title shows the localized queue label plus the queue
            // length, for example "(4)".
            AudioTitle.Text = a.Current?.Title ?? LanguageManager.T("Coda di riproduzione") + $" ({a.Queue.Count})";
            // The total is left out while the duration is zero or unknown, so only the elapsed
            // time appears.
            AudioTime.Text = a.Current == null ? "" : Clock(a.Position) + (a.Duration > 0 ? " / " + Clock(a.Duration) : "");
            if (!audioSeeking)
            {
                // A maximum of 1 keeps the slider's range valid when the duration is not known,
                // and the value is clamped to it.
                AudioSeek.Maximum = a.Duration > 0 ? a.Duration : 1;
                AudioSeek.Value = Math.Min(a.Position, AudioSeek.Maximum);
            }
        }

        private void OnAudioActivated(FilePane pane, FileEntry fe)
        {
            // Collects the pane's local audio files in display order, leaving out folders, the
            // parent entry and FTP entries.
            var audios = pane.Items.Where(x => !x.IsDirectory && !x.IsParent && !x.IsFtp && AudioPlayer.IsAudio(x.FullPath))
                                   .Select(x => x.FullPath).ToList();
            int i = audios.FindIndex(p => string.Equals(p, fe.FullPath, StringComparison.OrdinalIgnoreCase));
            // The queue starts at the activated file and continues with the ones after it: with
            // audio A, B, C and B activated, it plays B then C. If the file is not in the list
            // (case-insensitive match), only that file is played.
            var q = i >= 0 ? audios.Skip(i) : new[] { fe.FullPath };
            AudioPlayer.Instance.PlayNow(q);
            SetStatus(LanguageManager.T("Riproduzione in background: i comandi sono al centro di questa barra."));
        }

        private void EnqueueAudio(IEnumerable<string> paths)
        {
            // Non-audio paths are dropped; if none remain, nothing is queued and no status is
            // shown.
            var list = paths.Where(AudioPlayer.IsAudio).ToList();
            if (list.Count == 0) return;
            AudioPlayer.Instance.Enqueue(list);
            SetStatus(string.Format(LanguageManager.T("Aggiunti {0} file alla coda di riproduzione."), list.Count));
        }

        private void AudioPrev_Click(object s, RoutedEventArgs e) => AudioPlayer.Instance.Previous();
        private void AudioNext_Click(object s, RoutedEventArgs e) => AudioPlayer.Instance.Next(auto: false);
        private void AudioPlay_Click(object s, RoutedEventArgs e) => AudioPlayer.Instance.TogglePause();
        private void AudioClose_Click(object s, RoutedEventArgs e) => AudioPlayer.Instance.Clear();
        private void AudioTitle_Click(object s, MouseButtonEventArgs e) => AudioPopup.IsOpen = !AudioPopup.IsOpen;

        /// <summary>
        /// The seek is posted at Input priority, so it runs after the current mouse handling,
        /// including the slider's own drag completion. It reads the slider's final value and only
        /// then clears audioSeeking, so player updates drive the slider again.
        /// </summary>
        private void AudioSeek_Released(object s, MouseButtonEventArgs e)
        {
            // l'ordine di rilascio vs. DragCompleted è ambiguo: applichiamo comunque per ultimo
            // The player's updates move the slider again once the seek is applied.
            Dispatcher.BeginInvoke(new Action(() => { AudioPlayer.Instance.Seek(AudioSeek.Value); audioSeeking = false; }), DispatcherPriority.Input);
        }

        /// <summary>A press on the seek bar: from here to the release the slider follows the mouse only.</summary>
        private void AudioSeek_Pressed(object s, MouseButtonEventArgs e) => audioSeeking = true;

        /// <summary>
        /// Each volume change goes straight to the player.
        /// </summary>
        private void AudioVolume_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
            => AudioPlayer.Instance.Volume = AudioVolume.Value;

        private void AudioList_DoubleClick(object s, MouseButtonEventArgs e)
        {
            // Plays the selected row, unless the double click came from inside a button in the
            // row, found by walking up the visual tree.
            if (AudioList.SelectedIndex >= 0 && e.OriginalSource is DependencyObject d && FindUp<Button>(d) == null)  // non scattare sul pulsante ×
                AudioPlayer.Instance.PlayIndex(AudioList.SelectedIndex);
        }

        private void AudioRemove_Click(object s, RoutedEventArgs e)
        {
            // The row's remove button carries its track in Tag; marking the event handled keeps
            // the click from also reaching the list.
            if (((FrameworkElement)s).Tag is AudioTrack t) AudioPlayer.Instance.Remove(t);
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree starting with d itself, and returns the first element of type
        /// T, or null at the root.
        /// </summary>
        private static T FindUp<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T match) return match;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }
        // ====================================================================
        // ----- Visualizzatore video inline  (& lightbox centrale) --------
        // Anteprima inline: il video si riproduce nella section dell'anteprima.
        // ====================================================================

        // Barra: mostra il tempo come 0:07 oppure 1:02:07 quando supera un'ora.
        private static string PvClock(TimeSpan t) => t.TotalHours < 1
            ? $"{t.Minutes}:{t.Seconds:00}"
            : $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";

        // Indica se il clic è stato sul badge circolare Play.
        private bool PvHitBadge(MouseButtonEventArgs e)
        {
            // A hidden badge never counts as hit; otherwise the test is the badge's bounding
            // rectangle, including its corners outside the circle.
            if (PreviewPlayBadge.Visibility != Visibility.Visible) return false;
            var q = e.GetPosition(PreviewPlayBadge);
            return q.X >= 0 && q.Y >= 0 && q.X <= PreviewPlayBadge.ActualWidth && q.Y <= PreviewPlayBadge.ActualHeight;
        }

        // ---------- Anteprima del video, inline nella section destra ----------

        // Mettiamo "path" in riproduzione: l'immagine lascia il posto al player nella section destra.
        private void StartPreviewVideo(string path)
        {
            // Releases any previous video and stops its timer before the new one starts.
            StopPreviewVideo();
            try
            {
                // Set first, so the StopPreviewVideo in the catch below actually restores the
                // thumbnail.
                pvActive = true;
                pvOpened = false;                    // Il seek riprende soltanto quando il media è pronto a spostarsi.
                PreviewPlayBadge.Visibility = Visibility.Collapsed;
                PreviewImage.Visibility = Visibility.Collapsed;
                PreviewVideo.Visibility = Visibility.Visible;
                PreviewVideoBar.Visibility = Visibility.Visible;
                PvTopButtons.Visibility = Visibility.Visible;
                InfoOverlay.Visibility = Visibility.Collapsed;
                // The reset is wrapped in pvUpdating so it is not taken as a user seek.
                pvUpdating = true; PvSeek.Value = 0; pvUpdating = false;
                PvTime.Text = "0:00 / 0:00";
                // Needs an absolute path; any exception here or from Play falls into the catch.
                PreviewVideo.Source = new Uri(path, UriKind.Absolute);
                PreviewVideo.Play();
                pvPlaying = true;
                PvPlay.Content = "❚❚";
                if (pvTimer == null) pvTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // The handler is removed before it is added, so repeated starts keep exactly one
                // subscription on the shared timer.
                pvTimer.Tick -= PvTimer_Tick;
                pvTimer.Tick += PvTimer_Tick;
                pvTimer.Start();
            }
            catch { StopPreviewVideo(); }            // formato non supportato: niente errore e il percorso normale
        }

        // Torniamo all'anteprima con badge fermando il player.
        private void StopPreviewVideo()
        {
            if (!pvActive) return;
            pvTimer?.Stop();
            // Cleanup errors are swallowed so the UI below is restored in any case.
            try { PreviewVideo.Stop(); PreviewVideo.Close(); PreviewVideo.Source = null; } catch { }
            pvActive = false; pvPlaying = false; pvOpened = false;
            PreviewVideo.Visibility = Visibility.Collapsed;
            PreviewVideoBar.Visibility = Visibility.Collapsed;
            PvTopButtons.Visibility = Visibility.Collapsed;
            // The info overlay returns only if the mouse is still over the preview host.
            if (PreviewHost.IsMouseOver) InfoOverlay.Visibility = Visibility.Visible;
            // The thumbnail and Play badge come back only if an entry is still being previewed and
            // its image is loaded.
            if (currentPreviewEntry != null && PreviewImage.Source != null) { PreviewImage.Visibility = Visibility.Visible; PreviewPlayBadge.Visibility = Visibility.Visible; }
        }

        private void PvToggle()           // pausa / riprendi
        {
            // Does nothing when no video is shown; otherwise it flips play and pause and swaps the
            // button glyph to match.
            if (!pvActive) return;
            if (pvPlaying) { PreviewVideo.Pause(); pvPlaying = false; PvPlay.Content = "▶"; }
            else { PreviewVideo.Play(); pvPlaying = true; PvPlay.Content = "❚❚"; }
        }

        private void PvUpdateTime()
        {
            // The total shows 0:00 until the media reports a duration.
            var total = PreviewVideo.NaturalDuration.HasTimeSpan ? PreviewVideo.NaturalDuration.TimeSpan : TimeSpan.Zero;
            PvTime.Text = PvClock(PreviewVideo.Position) + " / " + PvClock(total);
        }

        // Synchronizes the time bar (it ignores it while manually dragging it to avoid jerks).
        private void PvTimer_Tick(object s, EventArgs e)
        {
            // Skips while no video is shown, before the media opens, or while the slider holds
            // mouse capture, which means the user is dragging it.
            if (!pvActive || !pvOpened || PvSeek.IsMouseCaptureWithin) return;
            pvUpdating = true;
            // Clamped to Maximum, since the position can slightly pass the duration the slider was
            // sized with.
            PvSeek.Value = Math.Min(PvSeek.Maximum, PreviewVideo.Position.TotalSeconds);
            pvUpdating = false;
            PvUpdateTime();
        }

        private void PreviewVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            pvOpened = true;
            if (PreviewVideo.NaturalDuration.HasTimeSpan)
                PvSeek.Maximum = Math.Max(1, PreviewVideo.NaturalDuration.TimeSpan.TotalSeconds);
            PvUpdateTime();
        }

        private void PreviewVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinds and pauses instead of stopping, so the player stays active and Play restarts
            // from the beginning.
            PreviewVideo.Position = TimeSpan.Zero;
            PreviewVideo.Pause();
            pvPlaying = false;
            PvPlay.Content = "▶";
            pvUpdating = true; PvSeek.Value = 0; pvUpdating = false;
            PvUpdateTime();
        }

        private void PreviewVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Hands back to the thumbnail first, then explains why the video did not play.
            StopPreviewVideo();                       // lascia comunque la miniatura
            PreviewMessage.Text = "Impossibile riprodurre questo video qui: formato o codec non supportati da Windows.";
        }

        private void PvPlay_Click(object sender, RoutedEventArgs e) => PvToggle();

        private void PvSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only real user moves seek; code-driven writes, an inactive player and media not yet
            // opened are all ignored.
            if (pvUpdating || !pvActive || !pvOpened) return;
            PreviewVideo.Position = TimeSpan.FromSeconds(PvSeek.Value);
            PvUpdateTime();
        }

        // Apre il lightbox; "Schermo pieno" porta anche la finestra a tutto schermo.
        private void PvWindow_Click(object sender, RoutedEventArgs e) => OpenFullPreview();

        private void PvScreen_Click(object sender, RoutedEventArgs e)
        {
            OpenFullPreview();
            // Goes fullscreen only if the window is not already fullscreen and the lightbox
            // actually opened.
            if (!windowFullscreen && FullPreview.Visibility == Visibility.Visible) ToggleWindowFullscreen();
        }

        private void PvBar_MouseUp(object sender, MouseButtonEventArgs e) => e.Handled = true;   // il clic sulla barra non arriva all'anteprima

        /// <summary>
        /// Assigning through this property also refreshes the focus flags of every tab.
        /// </summary>
        private FilePane activePane
        {
            get => activePaneField;
            set { activePaneField = value; RefreshPaneFocus(); }
        }

        private void RefreshPaneFocus()
        {
            // Does nothing while no pane is active; otherwise each left tab is marked focused only
            // when the left pane is active, and the same holds for the right tabs.
            if (activePaneField == null) return;
            foreach (var t in tabsLeft) t.Focused = activePaneField == PaneLeft;
            foreach (var t in tabsRight) t.Focused = activePaneField == PaneRight;
        }
    }
}
