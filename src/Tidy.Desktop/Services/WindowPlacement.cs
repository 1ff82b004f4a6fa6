/*
 * Stores the saved window rectangle as its four edges; width and height are derived from them, so
 * Left 100 and Right 900 give Width 800.
 */
namespace Tidy.Desktop.Services;

/// <summary>The saved outer edges of the main window and whether it was maximised.</summary>
public sealed record WindowPlacement(
    int Left, int Top, int Right, int Bottom, bool Maximized)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;
}
