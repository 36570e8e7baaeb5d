using System;
using System.ComponentModel;
using System.Windows;
using NiceExplorer.Models;

namespace NiceExplorer
{
    /// <summary>Entry nei Preferiti: locale (builtin o aggiunto), automatico (sottocartella di un
    /// favorito, in ordine di Modifica) o FTP — quelli non sono locali: navigazione e SOLA lettura.</summary>
    public class FavoriteVM : INotifyPropertyChanged
    {
        /// <summary>Proprietà dell’entry per il binding diretto nel template delle card.</summary>
        public FavoriteEntry Entry { get; set; } = null!;
        public string Name => Entry.Name;
        public Visibility OpenRightVisibility => Entry.IsFtp ? Visibility.Collapsed : Visibility.Visible;
        // Card Download: icona dedicata.
        public bool IsDownloads => !Entry.IsFtp && Entry.Path.Length > 0
            && string.Equals(Entry.Path.TrimEnd('\\'), MainWindow.DownloadsFolder().TrimEnd('\\'),
                             StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// IsDownloads ignores case and trailing backslashes, so "D:\Down\" matches "d:\down". An
        /// empty path never matches.
        /// </summary>
        public Visibility DownloadsIconVisibility => IsDownloads ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TextIconVisibility => IsDownloads ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// FTP is tested first. A builtin entry with an empty path gets the computer icon.
        /// Otherwise a manual entry gets the folder icon, and an auto entry gets the pin or, when
        /// it is the last folder, the clock.
        /// </summary>
        public string Icon => Entry.IsFtp ? "🌐" : !Entry.Builtin || Entry.Path.Length > 0 ? (!Entry.Auto ? "📁" : (!Entry.IsLastFolder ? "📌" : "🕘")) : "🖥";
        private bool isConnected;
        /// <summary>Favorito FTP al quale siamo COLLEGATI ora (evidenziato).</summary>
        public bool IsConnected
        {
            get => isConnected;
            // The event is raised only on a real change, so repeated sets leave the bindings
            // untouched.
            set { if (isConnected == value) return; isConnected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected))); }
        }
        private bool isLoading;
        /// <summary>Favorito FTP in connessione/caricamento: spinner sull’icona, testo invariato.</summary>
        public bool IsLoading
        {
            get => isLoading;
            set { if (isLoading == value) return; isLoading = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoading))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
