using System.Numerics;

namespace Quavefen.Tts.Articulino;

/// <summary>
/// Deterministischer Gauss-Generator, damit die diffusion-Komponente des Artikulino reproduzierbar ist.
/// .NET's <see cref="Random"/> ist zwischen Versionen/Plattformen explizit nicht garantiert
/// stabil – fuer Build-Vergleiche gegen ein Referenzlauf ist das ungeeignet. xoshiro256** +
/// Box-Muller haben eine spec-stabile Ausgabe.
/// </summary>
internal sealed class GaussianRandom
{
    /// <summary>
    /// The four state words are never all zero because splitmix64 fills them, and xoshiro256**
    /// needs at least one non-zero word.
    /// </summary>
    private ulong _s0, _s1, _s2, _s3;
    /// <summary>
    /// Holds the second value of each Box-Muller pair, so the output for a seed depends on the
    /// exact order of calls.
    /// </summary>
    private double? _spare;

    public GaussianRandom(int seed)
    {
        // splitmix64 verteilt einen 32-bit Seed ueber den 256-bit-Zustand des Generators.
        var state = (ulong)seed * 0x9E3779B97F4A7C15UL + 0x632BE59BD9B4E019UL;
        _s0 = SplitMix(ref state); _s1 = SplitMix(ref state);
        _s2 = SplitMix(ref state); _s3 = SplitMix(ref state);

        static ulong SplitMix(ref ulong x)
        {
            x += 0x9E3779B97F4A7C15UL;
            var z = x;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    private ulong NextU64()
    {
        // This is the xoshiro256** output: it is taken from _s1 before the state update, and
        // changing the order changes every sequence.
        var result = BitOperations.RotateLeft(_s1 * 5, 7) * 9;
        var t = _s1 << 17;
        _s2 ^= _s0; _s3 ^= _s1; _s1 ^= _s2; _s0 ^= _s3; _s2 ^= t;
        _s3 = BitOperations.RotateLeft(_s3, 45);
        return result;
    }

    /// <summary>
    /// Keeps the top 53 bits so each value is an exact double in [0, 1); 1.0 is never returned.
    /// </summary>
    private double Uniform() => (NextU64() >> 11) * (1.0 / (1UL << 53));

    public double NextGaussian()
    {
        if (_spare is { } s) { _spare = null; return s; }
        double u, v, r2;
        do
        {
            u = Uniform() * 2 - 1;
            v = Uniform() * 2 - 1;
            r2 = u * u + v * v;
        }
        while (r2 >= 1 || r2 == 0);
        var f = Math.Sqrt(-2.0 * Math.Log(r2) / r2);
        _spare = v * f;
        return u * f;
    }

    public float[] Next(int n)
    {
        var result = new float[n];
        for (int i = 0; i < n; i++) result[i] = (float)NextGaussian();
        return result;
    }
}
