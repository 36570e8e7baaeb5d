using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
namespace NiceExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Brightness slider: negative values dim with a black overlay,
        /// positive values brighten with a white one.
        /// </summary>
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int percent = (int)Math.Round(e.NewValue);
            // Negative values already carry their minus sign, and zero shows as "0%".
            BrightnessValueText.Text = (percent > 0 ? "+" : "") + percent + "%";
            PrivacyShade.Percent = percent;
            FullPreview?.SetBrightness(percent);
            if (percent < 0)
            {
                BrightnessOverlay.Background = Brushes.Black;
                // A value of -40 gives a black overlay at opacity 0.4.
                BrightnessOverlay.Opacity = -percent / 100d;
                return;
            }
            if (percent > 0)
            {
                BrightnessOverlay.Background = Brushes.White;
                BrightnessOverlay.Opacity = percent / 100d;
                return;
            }
            // The background is left as it was, since zero opacity hides either colour.
            BrightnessOverlay.Opacity = 0d;
        }

        private void BtnBrightnessReset_Click(object sender, RoutedEventArgs e)
        {
            BrightnessSlider.Value = 0d;
        }

        private void OnImageActivated(FilePane pane, FileEntry fe)
        {
            OpenFullPreviewFor(pane, fe);
        }

        /// <summary>
        /// WM_GETMINMAXINFO: a maximized window fills the monitor's work area,
        /// or the whole monitor while in fullscreen.
        /// </summary>
        private IntPtr MaximizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WmGetMinMaxInfo = 0x0024;
            const int MonitorDefaultToNearest = 2;
            // Every other message passes through without setting handled.
            if (msg != WmGetMinMaxInfo) return IntPtr.Zero;

            IntPtr monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            // GetMonitorInfo requires the size field to hold the struct's byte size before the
            // call.
            var info = new NMonitorInfo { Size = Marshal.SizeOf<NMonitorInfo>() };
            // If the lookup fails, the system's default min/max values stay untouched.
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;

            var minMax = Marshal.PtrToStructure<NMinMax>(lParam);
            NRect area = windowFullscreen ? info.Monitor : info.Work;
            // MaxPosition is relative to the monitor's own origin, not the virtual screen. For
            // example, a second monitor at X=1920 with a 48px taskbar on its left gives
            // Work.Left=1968, so X = 1968 - 1920 = 48.
            minMax.MaxPosition = new NPoint { X = area.Left - info.Monitor.Left, Y = area.Top - info.Monitor.Top };
            minMax.MaxSize = new NPoint { X = area.Right - area.Left, Y = area.Bottom - area.Top };
            Marshal.StructureToPtr(minMax, lParam, true);
            return IntPtr.Zero;
        }

        /// <summary>Closes the full preview if it is showing, so Esc closes it first.</summary>
        public bool CloseFullPreviewInstead()
        {
            if (FullPreview.Visibility != Visibility.Visible) return false;
            FullPreview.RequestClose();
            return true;
        }

        private void ToggleWindowFullscreen()
        {
            if (!windowFullscreen)
            {
                // Remember the WindowChrome-based (custom) title bar state.
                normalChrome = WindowChrome.GetWindowChrome(this);
                WindowChrome.SetWindowChrome(this, null);
                WindowTitleBar.Visibility = Visibility.Collapsed;

                // Must be set before the state change below, because MaximizeHook reads it to
                // choose the monitor rect over the work area.
                windowFullscreen = true;
                // true fullscreen = sized to the whole monitor, not just
                // a Maximized-looking window (which stopped at the taskbar).
                fsPrevStyle = WindowStyle;
                fsPrevState = WindowState;
                fsPrevResize = ResizeMode;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // Setting Maximized when already maximized changes nothing, so dropping to Normal
                // first forces the new full-monitor bounds from MaximizeHook to take effect.
                if (WindowState == WindowState.Maximized)
                    WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized; // fills via MaximizeHook
                windowFullscreen = true;
            }
            else
            {
                // Cleared before the state changes below so MaximizeHook returns to the work area
                // if the restored state is Maximized.
                windowFullscreen = false;
                WindowStyle = fsPrevStyle;
                ResizeMode = fsPrevResize;
                // toggle the state to force a re-layout/re-clip out of fullscreen
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                WindowState = fsPrevState;
                // restore the custom title bar
                if (normalChrome != null) WindowChrome.SetWindowChrome(this, normalChrome);
                WindowTitleBar.Visibility = Visibility.Visible;
            }
            FullPreview.WindowFullscreen = windowFullscreen;
            // in fullscreen the title bar is hidden, so the fullscreen button
            // sits at the viewport's very edge; otherwise clear of min/max/close.
            FullPreview.TopRightInset = windowFullscreen ? 0 : 138;
        }

        /// <summary>
        /// LMB on the preview: an animated GIF or the inline video player
        /// toggles play/pause, double-click opens the full preview. Otherwise
        /// the play badge starts the inline video and the rest of the image
        /// opens the full preview.
        /// </summary>
        private void PreviewHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (previewGif != null && previewGif.Active && PreviewImage.Visibility == Visibility.Visible)
            {
                // During a double-click, the first release has already toggled playback before
                // this second release opens the full preview.
                if (e.ClickCount >= 2) OpenFullPreview();
                else previewGif.Toggle();
                return;
            }
            // inline video playing: click toggles, double-click opens the full preview
            if (pvActive) { if (e.ClickCount >= 2) OpenFullPreview(); else PvToggle(); return; }
            var fe = currentPreviewEntry;
            // the ▶ badge starts the inline player; the rest of the image
            // opens the full-window preview
            if (fe != null && !fe.IsDirectory && !fe.IsFtp && PvHitBadge(e))
                StartPreviewVideo(fe.FullPath);
            else
                OpenFullPreview();
        }

        private void PreviewHost_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only wheel-up opens the preview, and wheel-down is ignored.
            if (e.Delta > 0) OpenFullPreview();
        }

        private void OpenFullPreview()
        {
            var fe = currentPreviewEntry;
            if (fe == null) return;
            // Stops the inline player so it does not keep playing behind the full preview.
            StopPreviewVideo();
            OpenFullPreviewFor(activePane, fe);
        }

        /// <summary>
        /// All previewable files of that pane's folder become the overlay's
        /// sequenced list, starting on this one.
        /// </summary>
        private void OpenFullPreviewFor(FilePane pane, FileEntry fe)
        {
            if (fe.IsDirectory || fe.IsFtp || !PreviewService.HasPreview(fe.FullPath)) return;
            var files = pane.Items
                .Where(x => !x.IsDirectory && !x.IsParent && !x.IsFtp
                            && PreviewService.HasPreview(x.FullPath))
                .Select(x => x.FullPath)
                .ToList();
            // Paths compare case-insensitively, and the first match wins if there are duplicates.
            int start = files.FindIndex(p =>
                string.Equals(p, fe.FullPath, StringComparison.OrdinalIgnoreCase));
            // If the entry is not among the pane's filtered items, the preview still opens on it
            // alone as a one-item list.
            if (start < 0) { files = new List<string> { fe.FullPath }; start = 0; }
            fullPreviewSourcePane = pane;
            FullPreview.ShowFolderItem(files, start);
        }
    }
}
