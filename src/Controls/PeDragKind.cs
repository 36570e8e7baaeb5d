namespace NiceExplorer.Controls;

/// <summary>
/// Drag under way in PDF edit mode: moving the selection, resizing it by a handle, or panning the
/// view (Space held).
/// </summary>
internal enum PeDragKind { None, Move, Resize, Pan }
