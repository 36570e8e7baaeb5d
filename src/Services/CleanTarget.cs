using System;
using System.Collections.Generic;
using System.IO;

namespace NiceExplorer.Services
{
    // Un obiettivo della pulizia dei file temporanei: cartelle e file da pulire, con lo spazio
    // occupato e il numero di file.
    public sealed class CleanTarget
    {
        public string Name { get; init; } = "";
        public string Info { get; init; } = "";
        public bool Default { get; init; } = true;
        public Func<IEnumerable<string>> Folders { get; init; } = () => Array.Empty<string>();
        // File da cancellare singolarmente, con la cartella di appartenenza.
        public Func<IEnumerable<(string Path, string Folder)>> Files { get; init; } = () => Array.Empty<(string, string)>();
        // Processi da chiudere prima di pulire.
        public string[] Processes { get; init; } = Array.Empty<string>();
        // Eta' minima dei file da pulire.
        public TimeSpan MinAge { get; init; } = TimeSpan.Zero;
        public bool IsRecycleBin { get; init; } = false;
        /// <summary>
        /// Size and FileCount are settable because they are filled after the target is scanned.
        /// </summary>
        public long Size { get; set; }
        public int FileCount { get; set; }
    }
}
