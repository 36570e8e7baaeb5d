using System.Windows;

namespace NiceExplorer.Services;

/// <summary>A recognised line of text, its box in image pixels and how many text lines it joins.</summary>
public sealed record OcrLine(string Text, Rect Box, int Lines);
