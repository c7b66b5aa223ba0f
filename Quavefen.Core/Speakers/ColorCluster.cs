using Quavefen.Core.Dialogue;

namespace Quavefen.Core.Speakers;

/// <summary>CIE L*a*b* colour. The voice-identity space: distances approximate perceived colour difference.</summary>
public readonly record struct Lab(double L, double A, double B)
{
    public double Chroma => Math.Sqrt(A * A + B * B);

    public double DeltaE(Lab o)
    {
        var dl = L - o.L; var da = A - o.A; var db = B - o.B;
        return Math.Sqrt(dl * dl + da * da + db * db);
    }

    /// <summary>
    /// Delta-E with brightness divided out, for comparing colours across <i>fade levels</i>. The darker
    /// colour's a/b are scaled up by the ratio of the two (L+16) values and compared at the brighter colour's
    /// lightness. When the darker colour is below 55% of the brighter one, the plain distance is used.
    /// </summary>
    public double FadeDeltaE(Lab o)
    {
        // Symmetric: the result does not depend on which colour calls it.
        var (bright, dark) = L >= o.L ? (this, o) : (o, this);
        var ratio = (dark.L + 16) / Math.Max(1, bright.L + 16);
        // When the darker colour is below 55% of the brighter one, the chroma rescale would be too
        // large, so it counts as a different colour. Example: L 80 and L 40 give (40+16)/(80+16) ≈
        // 0.58, which is rescaled; L 80 and L 30 give 46/96 ≈ 0.48, which is plain.
        if (ratio < 0.55) return DeltaE(o);
        // Example: (50,20,10) against (80,32,16) gives ratio 66/96 = 0.6875, so the dark a/b scale
        // to about (29.1,14.5), a distance of about 3.2 where the plain distance is about 32.5.
        return bright.DeltaE(new Lab(bright.L, dark.A / ratio, dark.B / ratio));
    }

    /// <summary>The same colour scaled up to full lightness (L = 100).</summary>
    public Lab AtFullBrightness()
    {
        // Max(1, …) guards against division by zero and sign flips for L ≤ -15.
        var k = 116 / Math.Max(1, L + 16);
        return new Lab(100, A * k, B * k);
    }

    // sRGB with a D65 white point.
    public static Lab FromColor(TextColor c) => FromRgb(c.R, c.G, c.B);

    public static Lab FromRgb(byte r, byte g, byte b)
    {
        static double Lin(byte v) { var f = v / 255.0; return f <= 0.04045 ? f / 12.92 : Math.Pow((f + 0.055) / 1.055, 2.4); }
        // CIE piecewise function: the linear branch below about 0.008856 keeps the cube root from
        // becoming too steep near black.
        static double F(double t) => t > 0.008856 ? Math.Cbrt(t) : 7.787 * t + 16.0 / 116;

        var R = Lin(r); var G = Lin(g); var B = Lin(b);
        var fx = F((R * 0.4124 + G * 0.3576 + B * 0.1805) / 0.95047);
        var fy = F((R * 0.2126 + G * 0.7152 + B * 0.0722) / 1.0);
        var fz = F((R * 0.0193 + G * 0.1192 + B * 0.9505) / 1.08883);
        return new Lab(116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    public TextColor ToColor()
    {
        static double Inv(double l) => l * l * l > 0.008856 ? l * l * l : (l - 16.0 / 116) / 7.787;
        // Negative linear values are clamped and each channel is rounded into 0..255, since Lab
        // colours outside the sRGB gamut can map outside that range.
        static byte Gam(double c) { c = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(Math.Max(c, 0), 1 / 2.4) - 0.055; return (byte)Math.Clamp(Math.Round(c * 255), 0, 255); }

        var fy = (L + 16) / 116; var fx = fy + A / 500; var fz = fy - B / 200;
        var X = Inv(fx) * 0.95047; var Y = Inv(fy); var Z = Inv(fz) * 1.08883;
        var r = X * 3.2406 - Y * 1.5372 - Z * 0.4986;
        var g = -X * 0.9689 + Y * 1.8758 + Z * 0.0415;
        var bl = X * 0.0557 - Y * 0.204 + Z * 1.0570;
        return new TextColor(Gam(r), Gam(g), Gam(bl));
    }
}

/// <summary>An online colour cluster: a running mean of the {L,a,b} values folded into it.</summary>
public sealed class ColorCluster
{
    public double L { get; set; }
    public double A { get; set; }
    public double B { get; set; }
    public int Count { get; set; }

    public Lab Center => new(L, A, B);

    public void Add(Lab lab)
    {
        Count++;
        // An exact running mean for the first 50 samples, then an exponential average with weight
        // 1/50, so the centre can keep following slow drift. Count goes on counting past 50.
        var n = 1.0 / Math.Min(Count, 50);
        L += (lab.L - L) * n; A += (lab.A - A) * n; B += (lab.B - B) * n;
    }

    public static ColorCluster From(Lab lab) => new() { L = lab.L, A = lab.A, B = lab.B, Count = 1 };
}
