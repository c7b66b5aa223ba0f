/*
 * Describes a captured frame as packed BGRA8 pixels along with its source rectangle and client
 * size. It also defines a rectangle value that can report whether it is empty and clip itself to
 * given bounds.
 */
namespace Quavefen.Platform.Capture;

/// <summary>Captured frame as tightly packed BGRA8 bytes (stride = Width*4).</summary>
public sealed class CapturedImage
{
    public required byte[] Pixels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public int Stride => Width * 4;
    public required long Timestamp { get; init; }
    public required CaptureRect Source { get; init; }
    public required int ClientWidth { get; init; }
    public required int ClientHeight { get; init; }
}

public readonly record struct CaptureRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Pulls the origin inside the bounds, then trims the size to what remains. For example,
    /// (-5,10,50,50) clamped to 40x30 gives (0,10,40,20).
    /// </summary>
    public CaptureRect Clamp(int w, int h)
    {
        int x = Math.Clamp(X, 0, Math.Max(0, w - 1));
        int y = Math.Clamp(Y, 0, Math.Max(0, h - 1));
        return new CaptureRect(x, y, Math.Clamp(Width, 0, w - x), Math.Clamp(Height, 0, h - y));
    }

    public override string ToString() => $"{X},{Y} {Width}x{Height}";
}
