namespace Quavefen.Platform.Ocr;

/// <summary>Axis-aligned box in source pixels. Y grows downward. X is left.</summary>
public readonly record struct BoxF(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;
    public float CenterY => Y + H / 2;
    /// <summary>
    /// Returns the smallest box covering both, with width and height taken from the combined
    /// extremes.
    /// </summary>
    public BoxF Union(BoxF o) => new(Math.Min(X, o.X), Math.Min(Y, o.Y),
        Math.Max(Right, o.Right) - Math.Min(X, o.X), Math.Max(Bottom, o.Bottom) - Math.Min(Y, o.Y));
}

public sealed record OcrWord(string Text, BoxF Box);
public sealed record OcrLine(string Text, IReadOnlyList<OcrWord> Words, BoxF Box);

/// <summary>What one recognition pass read, and how long it took.</summary>
public sealed record OcrOutput(IReadOnlyList<OcrLine> Lines, double ElapsedMs);
