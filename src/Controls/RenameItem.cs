/*
 * Immutable record with value equality, describing one file-system entry by path, name, kind,
 * modification time and size.
 */
using System;

namespace NiceExplorer.Controls
{
    public sealed record RenameItem(string FullPath, string Name, bool IsDirectory,
        DateTime Modified, long Size);
}
