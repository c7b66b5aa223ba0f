/*
 * Provides stateless post-processing and checks for synthesized audio: shelving EQ, peak limiting,
 * Kaiser-windowed sinc resampling, a radix-2 FFT, a failure detector, onset search and silence
 * shortening or trimming. The methods are independent of each other, apart from LowShelf using
 * ShelfCoefficients, Resample using BesselI0 and Broken using Fft. No mutable state is shared.
 * SampleRate is the default or assumed rate in ShelfCoefficients, LowShelf and Broken, so those
 * expect 24 kHz input.
 */
using System.Numerics;

namespace Quavefen.Tts.Articulino;

/// <summary>
/// Audio-Nachbehandlung.
/// </summary>
public static class Dsp
{
    /// <summary>Monitor-Samplerate von Quavefen.</summary>
    public const int SampleRate = 24_000;

    /// <summary>
    /// RBJ-Shelving-Filter fuer High-/Low-Shelf. Der Koeffizientensatz ist RBJ-konform auf a0
    /// normalisiert.
    /// </summary>
    public static (double b0, double b1, double b2, double a1, double a2) ShelfCoefficients(
        double f0, double db, bool high, int sr = SampleRate, double s = 0.7)
    {
        // A is the square root of the linear gain, from dB/40; db = 6 gives A ≈ 1.41.
        var A = Math.Pow(10, db / 40);
        var w0 = 2 * Math.PI * f0 / sr;
        var cw = Math.Cos(w0);
        // The 2·√A factor of the RBJ shelf terms is folded into alpha, so the b and a lines below
        // add alpha directly.
        var alpha = 2 * Math.Sqrt(A) * Math.Sin(w0) / 2 * Math.Sqrt((A + 1 / A) * (1 / s - 1) + 2);
        // sign = +1 selects the high-shelf formulas and -1 the low-shelf ones; the same six lines
        // serve both.
        var sign = high ? 1 : -1;

        var b0 = A * (A + 1 + sign * (A - 1) * cw + alpha);
        var b1 = -2 * sign * A * (A - 1 + sign * (A + 1) * cw);
        var b2 = A * (A + 1 + sign * (A - 1) * cw - alpha);
        var a0 = A + 1 - sign * (A - 1) * cw + alpha;
        var a1 = 2 * sign * (A - 1 - sign * (A + 1) * cw);
        var a2 = A + 1 - sign * (A - 1) * cw - alpha;
        // Dividing by a0 drops the leading denominator coefficient; a1 and a2 keep their
        // denominator sign, so the filter subtracts them.
        return (b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    /// <summary>Low-Shelf in transponierter Direct-Form II. Bei <paramref name="db"/> = 0
    /// bleibt das Signal unveraendert.</summary>
    public static void LowShelf(Span<float> x, double db, double hz)
    {
        // With db = 0, A = 1 and numerator equals denominator, so skipping the pass changes
        // nothing.
        if (db == 0) return;
        var (b0, b1, b2, a1, a2) = ShelfCoefficients(hz, db, high: false);
        // Both state registers start at zero on every call, so separately filtered chunks each
        // begin from silence.
        double x1 = 0, y2 = 0;
        for (int i = 0; i < x.Length; i++)
        {
            var yi = b0 * x[i] + x1;
            // x1 must be updated before y2 because it reads the previous y2.
            x1 = b1 * x[i] - a1 * yi + y2;
            y2 = b2 * x[i] - a2 * yi;
            x[i] = (float)yi;
        }
    }

    /// <summary>Skaliert das Signal herunter, wenn sein Spitzenpegel ueber
    /// <paramref name="peak"/> liegt.</summary>
    public static void LimitPeak(Span<float> x, float peak = 0.95f)
    {
        float max = 0;
        // An empty span leaves max at 0 and returns unchanged.
        foreach (var v in x) max = Math.Max(max, Math.Abs(v));
        if (max <= peak) return;
        // One gain for the whole span keeps the waveform shape: max 1.9, peak 0.95 gives g = 0.5.
        var g = peak / max;
        for (int i = 0; i < x.Length; i++) x[i] *= g;
    }

    /// <summary>Windowed-Sinc-Resampling (Kaiser-Fenster) von <paramref name="srIn"/> auf
    /// <paramref name="srOut"/>.</summary>
    public static float[] Resample(ReadOnlySpan<float> x, double srIn, double srOut, int halfTaps = 24)
    {
        // Equal rates return a copy, not the input buffer.
        if (Math.Abs(srIn - srOut) < 1e-9) return x.ToArray();

        // For example, 48 000 samples from 48 kHz to 24 kHz give 24 000 output samples.
        var outLen = (int)Math.Round(x.Length * srOut / srIn);
        var y = new float[outLen];
        var step = srIn / srOut;
        const int subPhases = 256;
        // The cutoff is relative to the input Nyquist frequency and drops to srOut/srIn when
        // downsampling. Example: 48k→24k gives 0.5·0.97 = 0.485.
        var cutoff = Math.Min(1.0, srOut / srIn) * 0.97;
        // The kernel is widened so a lower cutoff keeps halfTaps zero crossings: 24/0.485 rounds
        // up to half = 50.
        var half = (int)Math.Ceiling(halfTaps / cutoff);

        // Kernel einmal je Aufruf mit Phasenaufloesung tabellieren, im Loop wird interpoliert.
        int tabLen = half * subPhases + 2;
        // Entries at or beyond half stay zero. The two extra slots let index t+1 in the loop reach
        // just past the edge.
        var tab = new double[tabLen];
        var i0Den = BesselI0(8);
        for (int t = 0; t < tabLen; t++)
        {
            double dx = (double)t / subPhases;
            double q = dx / half;
            if (q >= 1) continue;
            // The Kaiser window with beta 8 is divided by I0(8), so it is 1 at the centre and
            // falls towards the kernel edges.
            var win = BesselI0(8 * Math.Sqrt(1 - q * q)) / i0Den;
            var ang = Math.PI * dx * cutoff;
            tab[t] = cutoff * (ang < 1e-12 ? 1 : Math.Sin(ang) / ang) * win;
        }

        for (int n = 0; n < outLen; n++)
        {
            var pos = n * step;
            var c0 = (int)Math.Floor(pos);
            double acc = 0, norm = 0;
            // This visits 2·half input taps around the fractional position pos.
            for (int k = c0 - half + 1; k <= c0 + half; k++)
            {
                var ph = Math.Abs(pos - k) * subPhases;
                var t = (int)ph;
                if (t + 1 >= tab.Length) continue;
                // Linear interpolation between neighbouring table entries at 1/256-sample
                // resolution.
                var kern = tab[t] + (tab[t + 1] - tab[t]) * (ph - t);
                // norm also counts taps that fall outside the input, so missing samples act as
                // zeros and edges fade. Dividing by norm removes gain ripple between phases.
                norm += kern;
                // The uint cast rejects negative k and k ≥ Length in one comparison.
                if ((uint)k < (uint)x.Length) acc += x[k] * kern;
            }
            y[n] = norm > 1e-9 ? (float)(acc / norm) : 0;
        }
        return y;
    }

    /// <summary>
    /// Each loop step multiplies term by q/k², so term is (x²/4)^k/(k!)². At most 39 terms are
    /// added.
    /// </summary>
    private static double BesselI0(double x)
    {
        // I0(x) als Taylorreihe, bis das letzte Glied relativ unter 1e-12 faellt.
        double sum = 1, term = 1;
        var q = x * x / 4;
        for (int k = 1; k < 40; k++)
        {
            term *= q / (k * k);
            sum += term;
            if (term < 1e-12 * sum) break;
        }
        return sum;
    }

    /// <summary>In-place Cooley-Tukey, Laenge muss 2er-Potenz sein.</summary>
    public static void Fft(Span<Complex> a)
    {
        int n = a.Length;
        // j tracks the bit-reversed i. Each step adds one to j from the top bit down, and each
        // pair is swapped once (i < j).
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The negative angle makes this the forward, unscaled transform. A length below 2
            // leaves the array untouched.
            double ang = -2 * Math.PI / len;
            var wlen = new Complex(Math.Cos(ang), Math.Sin(ang));
            for (int i = 0; i < n; i += len)
            {
                Complex w = Complex.One;
                for (int j = 0; j < len / 2; j++)
                {
                    var u = a[i + j];
                    var v = a[i + j + len / 2] * w;
                    a[i + j] = u + v;
                    a[i + j + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }
    }

    /// <summary>Prueft, ob die Synthese entgleist ist: auffaellige Statistik der Latents oder
    /// ein anhaltender, dominanter Ton im Signal.</summary>
    /// <param name="wav">Synthetisiertes Signal, Nennpegel.</param>
    /// <param name="latents">Rohe Modellausgabe, bevor der Decoder sie anfaehrt.</param>
    /// <returns>Leer, wenn der Prozess sauber schwingt, sonst eine Kenngroesse fuer das Log.</returns>
    public static string Broken(
        ReadOnlySpan<float> wav, ReadOnlySpan<float> latents,
        double toneShare = 0.35, double toneMs = 60, double stdMax = 1.6, double absMax = 9)
    {
        // Standardabweichung und Betragsmaximum der Latents gegen die Schwellen pruefen.
        if (latents.Length > 0)
        {
            // Population statistics, dividing by the count, not count - 1.
            double lm = 0; float lx = 0;
            foreach (var v in latents) { lm += v; lx = Math.Max(lx, Math.Abs(v)); }
            lm /= latents.Length;
            double lv = 0;
            foreach (var v in latents) lv += (v - lm) * (v - lm);
            var lstd = Math.Sqrt(lv / latents.Length);
            // A NaN makes every comparison false, so IsFinite is what catches NaN or infinite
            // latents.
            if (lstd > stdMax || lx > absMax || !double.IsFinite(lstd))
                return $"latents std {lstd:0.00} max {lx:0.0}";
        }

        // Sonst ist das Signal zu kurz fuer eine verlaessliche Tonanalyse.
        if (wav.Length < 2048) return "";
        const int frame = 1024, hop = 256;
        // Example: 2048 samples give (2048-1024)/256+1 = 5 frames.
        int frames = (wav.Length - frame) / hop + 1;
        // Unterste Bins werden bei der Peaksuche ignoriert.
        const int pkLo = 76; // Bin 76 ≈ 1,8 kHz bei 24 kHz und 1024er Frames
        var buf = new Complex[frame];
        var win = new double[frame];
        for (int n = 0; n < frame; n++)
            win[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (frame - 1));
        int streak = 0, worst = 0;
        var p = new double[frame / 2 + 1];
        for (int f = 0; f < frames; f++)
        {
            for (int n = 0; n < frame; n++) buf[n] = new Complex(wav[f * hop + n] * win[n], 0);
            Fft(buf);
            double total = 0;
            for (int k = 0; k <= frame / 2; k++) { p[k] = buf[k].Real * buf[k].Real + buf[k].Imaginary * buf[k].Imaginary; total += p[k]; }
            total += 1e-12;
            int pk = pkLo;
            for (int k = pkLo + 1; k <= frame / 2; k++) if (p[k] > p[pk]) pk = k;
            double peak = 0;
            // The peak energy is the strongest bin plus two neighbours on each side, kept within
            // pkLo…512.
            for (int k = pk - 2; k <= pk + 2; k++) if (k >= pkLo && k <= frame / 2) peak += p[k];
            // A frame counts when the peak holds more than toneShare of the frame power and the
            // power exceeds a fixed floor. Any other frame resets the streak.
            streak = peak / total > toneShare && total > 10.24 ? streak + 1 : 0;
            worst = Math.Max(worst, streak);
        }
        // Each frame adds 256/24000 s ≈ 10.7 ms. The default 60 ms therefore needs 6 consecutive
        // frames (5 give 53 ms).
        var ms = worst * hop / (double)SampleRate * 1000;
        return ms < toneMs ? "" : $"tone {ms:0} ms";
    }

    /// <summary>Beginn des ersten Fensters, dessen RMS ueber <paramref name="threshold"/>
    /// liegt, sonst 0.</summary>
    public static int FindOnset(ReadOnlySpan<float> x, float threshold)
    {
        const int win = 120;
        // 120-sample windows with 50 % overlap, which is 5 ms at 24 kHz.
        for (int start = 0; start + win <= x.Length; start += win / 2)
        {
            double e = 0;
            for (int n = 0; n < win; n++) e += x[start + n] * x[start + n];
            if (Math.Sqrt(e / win) > threshold) return start;
        }
        return 0;
    }

    /// <summary>Kuerzt Pausen laenger als <paramref name="maxGapMs"/>, schneidet Stille vor
    /// und nach dem Signal ab und blendet die Schnittstellen kurz ein und aus.</summary>
    public static float[] TightenSilence(float[] x, int sampleRate, double maxGapMs, double tailMs = 40, double leadMs = 15)
    {
        // 10 ms analysis frames. Samples after the last full frame are not analysed.
        int hop = sampleRate / 100;
        int frames = x.Length / hop;
        // Below 10 frames (100 ms) the input array itself is returned. The same happens at the
        // other early returns, so callers may get x back, not a copy.
        if (frames < 10) return x;

        var rms = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            double e = 0;
            for (int n = f * hop, stop = n + hop; n < stop; n++) e += x[n] * x[n];
            rms[f] = (float)Math.Sqrt(e / hop);
        }
        var sorted = (float[])rms.Clone();
        Array.Sort(sorted);
        // 90th-percentile frame RMS, used as the loudness reference.
        var p90 = sorted[(int)(frames * 0.9)];
        if (p90 <= 0) return x;

        // Example: p90 = 0.2 gives threshold max(0.002, 0.004) = 0.004.
        var threshold = Math.Max(0.002f, p90 * 0.02f);
        int first = Array.FindIndex(rms, v => v > threshold);
        int last = Array.FindLastIndex(rms, v => v > threshold);
        if (first < 0) return x;

        // Example: maxGapMs = 250 gives 25 frames. At least 2 frames are kept.
        int maxGap = Math.Max(2, (int)Math.Round(maxGapMs / 10));
        var keep = new List<(int Start, int End)>();
        int start = Math.Max(0, first * hop - (int)(leadMs * sampleRate / 1000));
        int gapStart = -1;
        for (int f = first; f <= last; f++)
        {
            bool quiet = rms[f] <= threshold;
            if (quiet && gapStart < 0) gapStart = f;
            if (!quiet && gapStart >= 0)
            {
                if (f - gapStart > maxGap)
                {
                    // A long gap keeps maxGap/2 frames after it starts and resumes maxGap -
                    // maxGap/2 frames before speech. With 25, that is 12 plus 13, so 25 frames of
                    // pause remain.
                    keep.Add((start, (gapStart + maxGap / 2) * hop));
                    start = (f - (maxGap - maxGap / 2)) * hop;
                }
                gapStart = -1;
            }
        }
        int end = Math.Min(x.Length, (last + 1) * hop + (int)(tailMs * sampleRate / 1000));
        keep.Add((start, end));

        int total = keep.Sum(k => k.End - k.Start);
        if (total >= x.Length) return x;

        var y = new float[total];
        int pos = 0;
        // The fade is 2.5 ms, 60 samples at 24 kHz.
        int fade = sampleRate / 400;
        foreach (var (s, e) in keep)
        {
            int len = e - s;
            Array.Copy(x, s, y, pos, len);
            for (int i = 0; i < Math.Min(fade, len); i++)
            {
                var g = (float)i / fade;
                // The fade-in is skipped at the array start and the fade-out at the array end, so
                // only real cuts are faded.
                if (s > 0) y[pos + i] *= g;
                if (e < x.Length) y[pos + len - 1 - i] *= g;
            }
            pos += len;
        }
        return y;
    }

    /// <summary>Laenge des Signals ohne leises Ende, plus <paramref name="keepSamples"/>
    /// Samples Nachlauf.</summary>
    public static int TrimTrailingSilence(ReadOnlySpan<float> x, float threshold = 0.004f, int keepSamples = 1800)
    {
        int end = x.Length;
        while (end > 0 && Math.Abs(x[end - 1]) < threshold) end--;
        // 1800 samples are 75 ms at 24 kHz, capped at the input length.
        return Math.Min(x.Length, end + keepSamples);
    }
}
