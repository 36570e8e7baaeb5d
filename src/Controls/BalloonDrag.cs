namespace NiceExplorer.Controls;

/// <summary>Drag under way on a speech balloon: the whole balloon, or only the tip of its tail.</summary>
internal enum BalloonDrag { None, Move, Tip }
