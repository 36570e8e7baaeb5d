namespace NiceExplorer.Controls;

/// <summary>
/// What a press on the image does in crop mode: draw a new box, move the box, or pull one of its
/// four sides or four corners (named after the compass point they face).
/// </summary>
internal enum CropDrag { None, New, Move, N, S, E, W, NW, NE, SW, SE }
