/*
 * Holds the model for one tab in the tab bar: its PaneState, title, optional remote session with
 * local and remote base folders, and the active, focused and close-button flags. Setters raise
 * PropertyChanged for the derived brush, visibility and flag properties so bindings refresh.
 * Background and Foreground are computed from the active and focused flags, and theme resources
 * are looked up from the application only for inactive tabs.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using NiceExplorer.Controls;
using NiceExplorer.Models;
using NiceExplorer.Services;
using SharpCompress.Readers;

namespace NiceExplorer
{
    /// <summary>Una tab della barra: PaneState (cartella/back/forward) + flag barra + titolo.</summary>
    public class TabVM : INotifyPropertyChanged
    {
        /// <summary>Sessione remota (cloud o FTP) della tab.</summary>
        public IRemoteSession? SyncSession { get; set; }
        /// <summary>Cartella locale → cartella remota della tab.</summary>
        public string? SyncLocalBase { get; set; }
        /// <summary>
        /// This is the remote counterpart of SyncLocalBase.
        /// </summary>
        public string? SyncRemoteBase { get; set; }
        private string title = "";
        public string Title
        {
            get => title;
            set
            {
                // The event is raised on every set, even when the value is unchanged.
                title = value;
                Raise("Title");
            }
        }
        private bool isActive;
        public bool IsActive
        {
            get => isActive;
            set
            {
                // Only the derived properties are announced here, not IsActive itself.
                isActive = value;
                Raise("Background");
                Raise("Foreground");
                Raise("FocusedActive");
            }
        }
        private bool closeVisible;
        public bool CloseVisible
        {
            get => closeVisible;
            set
            {
                closeVisible = value;
                Raise("CloseVisibility");
            }
        }
        /// <summary>
        /// Hidden, not Collapsed, keeps the button's space reserved, so the tab's width does not
        /// change when the close button appears.
        /// </summary>
        public Visibility CloseVisibility => closeVisible ? Visibility.Visible : Visibility.Hidden;
        public PaneState State { get; set; } = new PaneState();
        private bool focused;
        public bool Focused { get => focused;
            // Unlike the other setters, this one returns early when the value is unchanged.
            set { if (focused == value) return; focused = value; Raise("Background"); Raise("Foreground"); Raise("FocusedActive"); } }
        public bool FocusedActive => isActive;
        // non-attiva = Bg3 / attiva = giallo se a fuoco, altrimenti grigio chiaro
        public Brush Background => isActive
            ? (focused ? FocusBrush
                 : ActiveOtherBrush)
            : (Brush)Application.Current.FindResource(isActive ? "Bg1" : "Bg3");
        /// <summary>
        /// Inactive tabs take the DimBrush resource.
        /// </summary>
        public Brush Foreground => isActive
            ? Brushes.Black                  // attiva: testo NERO
            : (Brush)Application.Current.FindResource(isActive ? "TextBrush" : "DimBrush");
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        /// <summary>
        /// These static brushes are shared by every tab instance.
        /// </summary>
        private static readonly Brush FocusBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x3D));
        private static readonly Brush ActiveOtherBrush = new SolidColorBrush(
            Color.FromRgb(0xD3, 0xD6, 0xDC));
    }
}
