using System.Runtime.InteropServices;

namespace NiceExplorer.Controls;

/// <summary>A screen point as user32 GetCursorPos/SetCursorPos pass it.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct POINT
{
    public int X;
    public int Y;
}
