namespace Quavefen.Core.Dialogue;

/// <summary>Axis-aligned rectangle in normalized surface space: values are fractions of the surface width/height.</summary>
public readonly record struct RectF(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;
    public float CenterX => X + Width / 2;
    public float CenterY => Y + Height / 2;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Union of two rects — an empty rect yields the other one.</summary>
    public RectF Union(RectF o)
    {
        // An empty side contributes no area, so the other rect is returned as it stands, even when
        // it is empty too.
        if (IsEmpty) return o;
        if (o.IsEmpty) return this;
        var x = Math.Min(X, o.X);
        var y = Math.Min(Y, o.Y);
        return new RectF(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }

    /// <summary>Intersection-over-union, 0..1: 0 = disjoint, 1 = identical.</summary>
    public float IntersectionOverUnion(RectF o)
    {
        var w = Math.Max(0, Math.Min(Right, o.Right) - Math.Max(X, o.X));
        var h = Math.Max(0, Math.Min(Bottom, o.Bottom) - Math.Max(Y, o.Y));
        var inter = w * h;
        // Both areas include the overlap once, so it is subtracted once; two 0.2×0.2 squares
        // overlapping by 0.01 give 0.01 / 0.07 ≈ 0.14.
        var u = Width * Height + o.Width * o.Height - inter;
        return u > 0 ? inter / u : 0;   // a union without area is not agreement evidence
    }

    /// <summary>Grows the rect by dx/dy on each side, clamped to the unit surface.</summary>
    public RectF Inflate(float dx, float dy)
    {
        // Clamping the origin at 0 before limiting width keeps Right and Bottom at most 1, so a
        // rect near an edge grows only inward.
        var x = Math.Max(0f, X - dx);
        var y = Math.Max(0f, Y - dy);
        return new(x, y, Math.Min(1f - x, Width + 2 * dx), Math.Min(1f - y, Height + 2 * dy));
    }

    public override string ToString() => $"({X:0.###},{Y:0.###} {Width:0.###}x{Height:0.###})";
}
