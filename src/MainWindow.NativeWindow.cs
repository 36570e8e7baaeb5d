/*
 * Runs the window's custom top bar. A left press in the top strip drags the window, or on double
 * click toggles between maximized and normal, unless the full-screen preview is showing or the
 * press lands on an interactive control. Once the native handle exists, MaximizeHook and
 * ClipboardHook are attached to its message source and the window registers as a clipboard format
 * listener. The file also places the drag-and-drop arrows beside a pane's selection, shows or
 * hides the empty-transfers label, normalizes paths for comparison, and declares sequential
 * structs laid out like the Win32 MINMAXINFO, MONITORINFO, POINT and RECT.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using SharpCompress.Writers.Tar;
using Whisper.net;
using Whisper.net.Ggml;
using Whisper.net.LibraryLoader;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using System.Security;

namespace NiceExplorer
{
    public partial class MainWindow : Window
    {
        private static readonly Brush SideDropBrush = MakeSideDropBrush();
        private void TopBar_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (FullPreview.Visibility == Visibility.Visible) return;   // anteprima a tutto schermo: la topbar non va trascinata né ingrandita
            // The position is relative to the window. Presses below y = 46, or within 140 px of
            // the right edge, are ignored. For example, on a 1000 px wide window only x ≤ 860 can
            // start a drag or a double click.
            var c = e.GetPosition(this);
            // Zone riservate (trascinamento/doppio click NON si applicano):
            if (c.Y > 46 || c.X > ActualWidth - 140) return;
            // un controllo DENTRO l'area trascinabile gestisce il click da sé
            for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null;
                 o = o is Visual || o is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            {
                // The loop climbs from the clicked element to the root, using the visual parent
                // for visuals and the logical parent otherwise, such as for text elements. A press
                // anywhere inside a button, text box, list, slider, thumb or popup is therefore
                // left to that control.
                if (o is ButtonBase || o is TextBoxBase || o is Selector
                    || o is RangeBase || o is System.Windows.Controls.Primitives.Thumb
                    || o is Popup) return;
            }
            // DOPPIO CLICK: ingrandisci/ripristina
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                e.Handled = true;
                return;
            }
            // TRASCINAMENTO: solo a finestra normale
            if (WindowState == WindowState.Normal)
            {
                // DragMove throws if the left button is no longer pressed. That exception is
                // swallowed, so the press simply does nothing.
                try { DragMove(); e.Handled = true; } catch { }
            }
        }
        private void Window_SourceInitialized(object? s, EventArgs e)
        {
            // The handle only exists from SourceInitialized onward, which is why the hooks are
            // added here and not in the constructor.
            IntPtr h = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(h)?.AddHook(MaximizeHook);
            HwndSource.FromHwnd(h)?.AddHook(ClipboardHook);
            // Registration asks Windows to post clipboard-update messages to this handle. If it
            // fails, the window runs without them.
            try { AddClipboardFormatListener(h); } catch { }
        }
        private void RefreshTransfersEmpty()
        {
            TransfersPopupEmpty.Visibility = TransferManager.Items.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- freccia del Drag & Drop ----
        private void PlaceXferArrow(Button b, List<FileEntry>? sel,
                                   FilePane pane, bool pointsRight, double centerX)
        {
            // The center is in XferLayer coordinates. It is null when nothing is selected or the
            // pane yields no center, and then the arrow is hidden.
            double? cy = sel is { Count: > 0 } ? pane.SelectionCenterY(XferLayer) : null;
            if (cy == null) { b.Visibility = Visibility.Collapsed; return; }
            b.Visibility = Visibility.Visible;
            b.RenderTransform = pointsRight ? Transform.Identity
                                            : new ScaleTransform(-1, 1);
            Canvas.SetLeft(b, centerX - b.Width / 2);
            // The arrow is centered on the selection and kept inside the layer. For example, with
            // a 300 px layer, a 40 px button and cy = 290, the top becomes 250 instead of 270.
            // Math.Max stops the upper bound from dropping below 0 when the layer is shorter than
            // the button, since Math.Clamp throws if min > max.
            Canvas.SetTop(b, Math.Clamp(cy.Value - b.Height / 2, 0,
                                        Math.Max(0, XferLayer.ActualHeight - b.Height)));
        }

        // Nel confronto lo slash finale non conta ("C:\Users" e "C:\Users\" sono lo stesso percorso).
        internal static string NormForCompare(string x) => x.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        /// <summary>
        /// This strips the same trailing separator, but with a fixed backslash.
        /// </summary>
        internal static string NormPartial(string x) => x.TrimEnd('\\');

        /// <summary>
        /// Field order and int widths must stay exactly as declared, because the layout is read
        /// field by field in this sequence.
        /// </summary>
        private struct NMinMax
        {
            public NPoint Reserved;
            public NPoint MaxSize;
            public NPoint MaxPosition;
            public NPoint MinTrack;
            public NPoint MaxTrack;
        }

        private struct NMonitorInfo
        {
            public int Size;
            public NRect Monitor;
            public NRect Work;
            public int Flags;
        }

        private struct NPoint
        {
            public int X;
            public int Y;
        }

        private struct NRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
