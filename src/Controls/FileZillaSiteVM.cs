using System.ComponentModel;
using System.Windows;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Una riga del dialogo di import di FileZilla: la connessione letta dal file, più se è
/// da importare (di default sì, quelle gestite da Nice Explorer) e se ha un protocollo supportato.</summary>
public class FileZillaSiteVM : INotifyPropertyChanged
{
    public FileZillaSite Site { get; }
    public FavoriteEntry Entry => Site.Entry;
    public bool Supported => Site.Supported;
    public string? SkipReason => Site.SkipReason;
    /// <summary>
    /// The skip reason line is hidden when there is no reason, so supported rows show only the
    /// checkbox.
    /// </summary>
    public Visibility SkipVisibility => Site.SkipReason == null ? Visibility.Collapsed : Visibility.Visible;

    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set { isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only supported sites start ticked; unsupported ones start unticked and their checkbox is
    /// disabled in the list.
    /// </summary>
    public FileZillaSiteVM(FileZillaSite site)
    {
        Site = site;
        isSelected = site.Supported;
    }
}
