/*
 * Shows the previewable images of one folder in their own window, built around a
 * FullPreviewOverlay. The constructor lists the folder in natural order, finds the opened file in
 * that list and hands both to the overlay when the window loads. The overlay's events drive the
 * title, closing, fullscreen and folder opening. The window's position and size are read from
 * AppSettingsStore at startup and written back on close. Fullscreen works by saving and restoring
 * the window's style, state and resize mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NiceExplorer.Controls;
using NiceExplorer.Services;

namespace NiceExplorer
{
    /// <summary>
    /// Finestra dell'anteprima: mostra le immagini di una cartella in una finestra a se'.
    /// </summary>
    public class ViewerWindow : Window
    {
        /// <summary>
        /// The overlay does all the viewing and editing; this window only hosts it and forwards
        /// keys and events.
        /// </summary>
        private readonly FullPreviewOverlay overlay = new FullPreviewOverlay();
        private readonly List<string> files;
        private readonly int startIndex;

        public event Action<string>? OpenFolderRequested;

        /// <summary>
        /// StrCmpLogicalW compares digit runs numerically, as Explorer does: "img2" sorts before
        /// "img10".
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        public ViewerWindow(string file)
        {
            Title = System.IO.Path.GetFileName(file) + " - Nice Explorer";
            SetResourceReference(BackgroundProperty, "Bg0");
            try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/icona.ico")); } catch { }
            Content = overlay;
            MinWidth = 480;
            MinHeight = 320;

            // GetFullPath is applied so the directory and the later comparison both work from an
            // absolute path, even when a relative one is passed.
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file))!;
            List<string> list;
            try
            {
                // Only files that PreviewService.HasPreview accepts are kept. If enumeration
                // throws, the list is empty and holds just the opened file.
                list = System.IO.Directory.EnumerateFiles(dir)
                    .Where(PreviewService.HasPreview)
                    .OrderBy(System.IO.Path.GetFileName, new NaturalComparer())
                    .ToList();
            }
            catch { list = new List<string>(); }
            // The path match ignores case, so "A.JPG" and "a.jpg" refer to the same file, as on
            // Windows file systems.
            int idx = list.FindIndex(p => string.Equals(p, System.IO.Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase));
            // A file missing from the list, because it was filtered out or enumeration failed, is
            // put first. The viewer always opens on it.
            if (idx < 0) { list.Insert(0, System.IO.Path.GetFullPath(file)); idx = 0; }
            files = list;
            startIndex = idx;

            ApplySavedBounds();
            overlay.CloseRequested += () => { if (overlay.ConfirmDiscard()) Close(); };
            overlay.FullscreenToggleRequested += ToggleFullscreen;
            // The title update is deferred to ContextIdle priority, so CurrentImagePath is read
            // after work queued at higher priority has run.
            overlay.FileSaved += _ => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Nella barra del titolo compare il file appena salvato.
                string? p = overlay.CurrentImagePath;
                if (p != null) Title = System.IO.Path.GetFileName(p) + " - Nice Explorer";
            }), DispatcherPriority.ContextIdle);
            // Lo stesso vale quando ci si sposta tra le immagini.
            overlay.CurrentFileChanged += () =>
            {
                string? p = overlay.CurrentImagePath;
                if (p != null) Title = System.IO.Path.GetFileName(p) + " - Nice Explorer";
            };
            overlay.ShowFolderButton = true;
            overlay.NicyTabVisible = false;
            overlay.OpenFolderRequested += path => OpenFolderRequested?.Invoke(path);

            // PreviewKeyDown runs in the tunnelling phase, so the overlay sees keys before child
            // controls handle them.
            PreviewKeyDown += (_, e) => overlay.HandleKey(e);
            // The list is handed over only on Loaded, once the overlay is part of a window that
            // has been laid out.
            Loaded += (_, _) => overlay.ShowFolderItem(files, startIndex);
            Closing += (_, e) =>
            {
                // Cancelling here keeps the window open and skips SaveBounds, so bounds are stored
                // only when the window really closes.
                if (!overlay.ConfirmDiscard()) { e.Cancel = true; return; }
                SaveBounds();
            };
        }

        private void ApplySavedBounds()
        {
            var s = AppSettingsStore.Load();
            // Saved sizes of 200×150 or smaller, or missing values, fall back to the 1200×800
            // default.
            if (s.ViewerWidth is > 200 && s.ViewerHeight is > 150)
            {
                Width = s.ViewerWidth.Value;
                Height = s.ViewerHeight.Value;
                // A saved position is reused only if IsOnScreen accepts it. Otherwise the window
                // is centred.
                if (s.ViewerLeft is { } l && s.ViewerTop is { } t && IsOnScreen(l, t))
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = l;
                    Top = t;
                }
                else WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (s.ViewerMaximized == true) WindowState = WindowState.Maximized;
            }
            else
            {
                Width = 1200;
                Height = 800;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // The first-ever viewer opens maximized. Width and Height then act as the size to
                // restore to.
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// This allows a 50-pixel margin on each side. Example: on a virtual screen starting at 0
        /// and 1920 wide, a left value from -49 up to 1869 passes.
        /// </summary>
        private static bool IsOnScreen(double left, double top)
            => left > SystemParameters.VirtualScreenLeft - 50
               && top > SystemParameters.VirtualScreenTop - 50
               && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
               && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50;

        private void SaveBounds()
        {
            // Leaving fullscreen first restores the saved window state, so what gets stored
            // reflects the real window state rather than the forced fullscreen one.
            if (fullscreen) ToggleFullscreen();
            bool maximized = WindowState == WindowState.Maximized, minimized = WindowState == WindowState.Minimized;
            // When maximized or minimized, Left/Top/Width/Height are not the normal ones;
            // RestoreBounds holds the size to come back to.
            var r = maximized || minimized ? RestoreBounds : new Rect(Left, Top, Width, Height);
            // The settings are reloaded before saving, so changes made elsewhere since this window
            // opened are kept. Only the viewer fields are overwritten.
            var s = AppSettingsStore.Load();
            s.ViewerLeft = r.Left;
            s.ViewerTop = r.Top;
            s.ViewerWidth = r.Width;
            s.ViewerHeight = r.Height;
            // A minimized window leaves the stored maximized flag as it was, so the next open
            // keeps the earlier choice.
            if (!minimized) s.ViewerMaximized = maximized;
            AppSettingsStore.Save(s);
        }

        /// <summary>
        /// These fields hold the window's style, state and resize mode from before fullscreen, and
        /// are restored when fullscreen is left.
        /// </summary>
        private bool fullscreen;
        private WindowStyle prevStyle;
        private WindowState prevState;
        private ResizeMode prevResize;

        private void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                prevStyle = WindowStyle; prevState = WindowState; prevResize = ResizeMode;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // Dropping to Normal and maximizing again makes the maximized size be recomputed
                // for the borderless style.
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
                fullscreen = true;
            }
            else
            {
                WindowStyle = prevStyle;
                ResizeMode = prevResize;
                WindowState = prevState;
                fullscreen = false;
            }
            overlay.WindowFullscreen = fullscreen;
        }

        /// <summary>
        /// Null names are compared as empty strings, so StrCmpLogicalW never receives null.
        /// </summary>
        private sealed class NaturalComparer : IComparer<string>
        {
            public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? "", y ?? "");
        }
    }
}
