using System.IO;
using System.Windows;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Models;

/// <summary>Riga del browser lista: file o cartella, locale o FTP.</summary>
public class FileEntry : System.ComponentModel.INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";   // chiave unica: locale o ftp://host/path
    public string Extension { get; set; } = "";
    public bool IsDirectory { get; set; }
    long size;
    public long Size {
        get => size;
        set { size = value; Raise(nameof(Size)); Raise(nameof(SizeDisplay)); }
    }
    int folderSizeState;
    public int FolderSizeState {
        get => folderSizeState;
        set {
            folderSizeState = value;
            Raise(nameof(FolderSizeState));
            Raise(nameof(SizeDisplay));
            Raise(nameof(SizeBarVisibility));
        }
    }
    double sizePercent;
    public double SizePercent {
        get => sizePercent;
        set { sizePercent = value; Raise(nameof(SizePercent)); }
    }
    Brush? sizeBarBrush;
    public Brush? SizeBarBrush {
        get => sizeBarBrush;
        set {
            sizeBarBrush = value;
            Raise(nameof(SizeBarBrush));
            Raise(nameof(SizeBarVisibility));
        }
    }
    string sizeTooltip = "";
    public string SizeTooltip {
        get => sizeTooltip;
        set { sizeTooltip = value; Raise(nameof(SizeTooltip)); }
    }
    /// <summary>
    /// A file shows its bar as soon as a brush exists. A folder also needs FolderSizeState Ready, the
    /// same state SizeDisplay requires before showing a size.
    /// </summary>
    public Visibility SizeBarVisibility =>
        (IsDirectory ? FolderSizeState == FolderSizeStates.Ready : true)
            && SizeBarBrush != null
            ? Visibility.Visible
            : Visibility.Collapsed;
    public DateTime Modified { get; set; }
    public bool IsFtp { get; set; }
    public bool IsParent { get; set; }       // la riga ".." in cima alla lista
    /// <summary>
    /// Computed on every read; the binding refreshes only when NotifyCut is called.
    /// </summary>
    public bool IsCut => !IsFtp && !IsParent
        && FullPath.Length > 0 && ClipboardOps.IsCut(FullPath);

    /// <summary>Avvisa il binding che lo stato "tagliato" della voce e' cambiato.</summary>
    public void NotifyCut() => Raise(nameof(IsCut));
    /// <summary>
    /// Reads shared BusyPaths state; raise NotifyBusy whenever it changes for this path.
    /// </summary>
    public bool IsBusy => !IsFtp && !IsParent && FullPath.Length > 0 && BusyPaths.IsBusy(FullPath);
    /// <summary>Avvisa il binding che lo stato di occupato e l'avanzamento sono cambiati.</summary>
    public void NotifyBusy() { Raise(nameof(IsBusy)); Raise(nameof(BusyBarVisibility)); Raise(nameof(BusyPercent)); }

    /// <summary>Avvisa il binding che l'avanzamento e' cambiato.</summary>
    public void NotifyProgress() => Raise(nameof(BusyPercent));
    /// <summary>Avanzamento dell'operazione in corso sulla voce; 0 se non noto.</summary>
    public double BusyPercent => BusyPaths.TryGetProgress(FullPath, out var p) ? p : 0;
    public Visibility BusyBarVisibility =>
        IsFtp || IsParent || FullPath.Length == 0 || !BusyPaths.TryGetProgress(FullPath, out _)
            ? Visibility.Collapsed : Visibility.Visible;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void Raise(string n) => PropertyChanged?.Invoke(this, new(n));

    ImageSource? iconSmall, iconLarge, thumbnail;
    /// <summary>
    /// Icons are fetched lazily once per row and then kept.
    /// </summary>
    public ImageSource? IconSmall => iconSmall ??= GetIcon(true);
    public ImageSource? IconLarge => iconLarge ??= GetIcon(false);

    ImageSource? GetIcon(bool small)
    {
        // Every folder shares the key "". Files without an extension use "._" so they never
        // collide with folders.
        string key = IsDirectory ? "" : (Extension.Length > 0 ? Extension : "._");
        return Services.IconCache.GetIcon(key, IsDirectory, small);
    }

    /// <summary>Vero quando la miniatura e' un segnaposto, sostituibile da quella reale.</summary>
    public bool ThumbIsPlaceholder { get; set; }
    public ImageSource? Thumbnail {
        get => thumbnail;
        // DisplayIcon depends on Thumbnail, so both are raised together.
        set { thumbnail = value; PropertyChanged?.Invoke(this, new(nameof(Thumbnail))); PropertyChanged?.Invoke(this, new(nameof(DisplayIcon))); }
    }

    /// <summary>Miniatura reale quando disponibile, altrimenti icona del tipo file.</summary>
    public ImageSource? DisplayIcon => Thumbnail ?? IconLarge;

    public string SizeDisplay {
        get {
            if (!IsDirectory) return FormatSize(Size);
            if (FolderSizeState != FolderSizeStates.Ready) return "";
            return FormatSize(Size);
        }
    }
    public string ModifiedDisplay => Modified == default ? "" : Modified.ToString("dd/MM/yyyy HH:mm");
    public string TypeDisplay => IsDirectory ? Services.LanguageManager.T("Cartella") :
        (Extension.Length > 0 ? Services.LanguageManager.T($"{Extension.TrimStart('.').ToUpperInvariant()} file") : Services.LanguageManager.T("File"));

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB. For example 1536 gives "1.5
    /// KB" and 500 gives "500 B". Negative values stay in B.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{v:0} {u[i]}" : $"{v:0.##} {u[i]}";
    }
}
