namespace NiceExplorer.Controls;

/// <summary>How a FilePane lays out its list.</summary>
public enum PaneViewMode { Details, Icons }
