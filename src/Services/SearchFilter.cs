using System;
using System.IO;

namespace NiceExplorer.Services;

/// <summary>Restringe i risultati per tipo / dimensione / data. Tipo = la stessa categoria di FileOrganizer.TypeFolder.</summary>
public sealed record SearchFilter(string? Type = null, long MinBytes = 0, long MaxBytes = long.MaxValue, DateTime? Since = null)
{
    /// <summary>
    /// Any value other than the defaults turns the filter on; the default record does not filter.
    /// </summary>
    public bool Active => Type is not null || MinBytes > 0 || MaxBytes != long.MaxValue || Since is not null;

    /// <summary>Vero se il file soddisfa tutte le condizioni. File, non cartella.</summary>
    public bool Matches(FileInfo f)
    {
        if (Type is not null && FileOrganizer.TypeFolder(f.FullName) != Type) return false;
        if (f.Length < MinBytes || f.Length > MaxBytes) return false;
        // Since is compared with the local last write time, and the limit itself counts as a
        // match.
        return Since is null || f.LastWriteTime >= Since;
    }
}
