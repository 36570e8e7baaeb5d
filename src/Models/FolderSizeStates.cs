namespace NiceExplorer.Models;

/// <summary>Values of FileEntry.FolderSizeState.</summary>
public static class FolderSizeStates
{
    /// <summary>
    /// Zero, so an int that was never set reads as None.
    /// </summary>
    public const int None = 0;
    public const int Computing = 1;
    public const int Ready = 2;
}
