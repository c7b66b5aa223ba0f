using Quavefen.Tts.Articulino;

namespace Quavefen.Tts.Audio;

/// <summary>
/// Intonation layer: lighter than the language's rhythm and not meant to compete with
/// it. Duration and pauses expose boundaries; pitch carries melody. OFF by default.
/// </summary>
public static class Intonation
{
    /// <summary>
    /// False by default: only the energy of the accented words is shaped and the
    /// synthesizer's own pitch is left untouched. When true, a semitone contour (accents
    /// and sentence endings) is also applied by pitch-synchronous overlap-add.
    /// </summary>
    public static bool ShapePitch { get; set; }

    /// <summary>
    /// Applies the plan's intonation to the signal. By default it adds a gain bump in dB over
    /// the accented words (+2 dB on the main accent, +1 dB on the others, scaled by the
    /// expressiveness). With <see cref="ShapePitch"/> it builds a pitch contour from the
    /// natural movement, the accents and the sentence endings, shifts the pitch along it and
    /// applies a gain envelope on the accents.
    /// </summary>
    public static float[] Apply(float[] x, int rate, ProsodyPlan plan,
        IReadOnlyDictionary<int, WordSpan> words, double expressiveness = 1.0)
    {
        // Clips shorter than 200 ms, or a non-positive expressiveness, are returned as the same
        // array, not as a copy.
        if (x.Length < rate / 5 || expressiveness <= 0)
            return x;

        int hop = rate / 100;           // 10 ms
        // Two spare frames let a bump or an ending that runs past the last full 10 ms frame still
        // index safely.
        int n = x.Length / hop + 2;
        double[] contour = new double[n];       // semitone offsets per frame
        double[] nuclearWeight = new double[n]; // gain (dB) per frame on the accents
        // One slider for prosodic range: default 1.0, 0 = the synthesizer's plain prosody.
        double s = Math.Clamp(expressiveness, 0.0, 1.6);

        // Default: energy shaping only, the pitch stays the synthesizer's own.
        if (!ShapePitch)
        {
            // At 48 kHz the hop is 480 samples, so one second of audio gives 102 frames of dB
            // offsets that all start at 0.
            double[] dbGain = new double[n];
            foreach (int iw in plan.Accents)
                if (words.TryGetValue(iw, out var sp))
                    Bump(dbGain, hop, sp.Start, (sp.StressStart + sp.StressEnd) / 2,
                        sp.End + rate * 60 / 1000, (iw == plan.Main ? 2.0 : 1.0) * s);
            // The caller's buffer is never modified on this path; the gain is applied to a clone.
            var penv = (float[])x.Clone();
            ApplyGain(penv, dbGain, hop);
            Dsp.LimitPeak(penv, 0.97f);
            return penv;
        }

        // Natural pitch movement relative to the median, scaled down and added to the contour.
        double[] f0 = PitchTrack(x, rate);
        // The median needs at least 10 voiced frames; with fewer, the natural movement is skipped
        // and only the accents and endings shape the contour.
        double[] voiced = f0.Where(v => v > 0).OrderBy(v => v).ToArray();
        if (voiced.Length >= 10)
        {
            double med = voiced[voiced.Length / 2];
            // Natural movement is scaled by 0.4·s and clamped to ±3 semitones, so a swing of +8 st
            // adds at most +3.
            double wAccent = 0.4 * s;
            // Semitones from the median per frame, clamped; unvoiced frames are interpolated.
            double[] st = new double[f0.Length];
            for (int t = 0; t < f0.Length; t++)
                st[t] = f0[t] > 0 ? Math.Clamp(12 * Math.Log2(f0[t] / med), -8, 8) : double.NaN;
            Fill(st);
            // Around question endings the natural movement fades out, so it does not
            // counter the added rise.
            double[] fade = new double[n];
            Array.Fill(fade, 1.0);
            foreach (var (isent, sk) in Endings(plan))
                if (sk is SentenceKind.Question or SentenceKind.WhQuestion
                    && words.TryGetValue(isent, out var se))
                {
                    // The core zone runs 10 frames (100 ms) beyond each side of the word, and the
                    // fade ramps back to 1 over a further 10 frames. Math.Min keeps the deepest
                    // fade where zones overlap.
                    int a = se.Start / hop - 10, b = se.End / hop + 10;
                    for (int i = Math.Max(0, a - 10); i < Math.Min(n, b + 10); i++)
                        fade[i] = Math.Min(fade[i],
                            i < a ? (a - i) / 10.0 : i > b ? (i - b) / 10.0 : 0.0);
                }
            for (int i = 0; i < Math.Min(n, st.Length); i++)
                contour[i] += Math.Clamp(st[i] * wAccent, -3, 3) * fade[i];
        }

        // ACCENTED WORD: the peak sits in the stressed vowel and the bump spans the whole word.
        foreach (int iw in plan.Accents)
            if (words.TryGetValue(iw, out var sp))
            {
                bool main = iw == plan.Main;
                // An exclamation scales pitch accents by 1.25; the gain amount further down does
                // not depend on the sentence kind.
                double cAmt = (main ? 2.5 : 1.4) * s * (plan.Kind == SentenceKind.Exclamation ? 1.25 : 1.0);
                double gAmt = (main ? 3.0 : 1.5) * s;
                int peak = (sp.StressStart + sp.StressEnd) / 2;
                // The bump ends 60 ms after the word so the accent decays past the boundary
                // instead of stopping sharply.
                Bump(contour, hop, sp.Start, peak, sp.End + rate * 60 / 1000, cAmt);
                Bump(nuclearWeight, hop, sp.Start, peak, sp.End + rate * 60 / 1000, gAmt);
            }

        // FINAL CONTOUR per sentence ending: questions rise, statements and exclamations fall;
        // the movement reaches its target at the end of the word's last vowel.
        var endings = Endings(plan);
        for (var e = 0; e < endings.Count; e++)
        {
            var (iend, k) = endings[e];
            if (!words.TryGetValue(iend, out var se))
                continue;
            // Only the last ending holds its target to the end of the signal; earlier ones must
            // release before the next sentence.
            bool isFinal = e == endings.Count - 1;
            double amt = k switch
            {
                SentenceKind.Question => 4.0 * s,      // rise
                SentenceKind.WhQuestion => 3.5 * s,    // smaller rise
                SentenceKind.Exclamation => -1.5 * s,  // slight fall
                _ => -2.0 * s                          // statement / subordinate: falls
            };
            // Starts 40 ms before the stressed vowel (or at the word's start).
            int A = Math.Max(0, se.StressStart > se.Start ? se.StressStart - rate * 40 / 1000 : se.Start);
            // Reaches the target at the last vowel's end and holds to the boundary; a non-final
            // ending fades out over 15 frames from 120 ms after the word.
            int TP = Math.Max(A + hop, Math.Min(x.Length, se.LastVowelEnd > A ? se.LastVowelEnd : se.End));
            // At 16 kHz (hop 160) a word ending at sample 16000 gives last = (16000+1920)/160 =
            // 112, and the fade runs from frame 112 to 126.
            int last = isFinal ? n : Math.Min(n, (se.End + rate * 120 / 1000) / hop);
            for (int i = A / hop; i < Math.Min(n, last + 15); i++)
            {
                // The index counts from A / hop, so i * hop can fall just below A; the clamp keeps
                // f in 0..1.
                double f = Math.Clamp((i * hop - A) / (double)(TP - A), 0.0, 1.0);
                double env = i < last ? 1.0 : 1.0 - (i - last) / 15.0;
                // Smoothstep easing: zero slope at both knots.
                contour[i] += amt * f * f * (3 - 2 * f) * env;
            }
        }

        // Contributions add up, so the clamp to −5..+5.5 semitones bounds the total shift before
        // smoothing.
        for (int i = 0; i < n; i++)
            contour[i] = Math.Clamp(contour[i], -5, 5.5);  // limits the shift
        // A 5-frame moving average, 50 ms, removes steps between frames that would otherwise be
        // audible as jumps in pitch.
        Smooth(contour, 2);

        float[] y = ShiftPitch(x, rate, contour, hop);
        // Gain is applied after the pitch shift so that the overlap-add normalization does not
        // flatten it.
        ApplyGain(y, nuclearWeight, hop); // envelope on the accents
        Dsp.LimitPeak(y, 0.97f);
        return y;
    }

    /// <summary>Per-frame gain in dB, linearly interpolated over the samples.</summary>
    private static void ApplyGain(float[] y, double[] gainDb, int hop)
    {
        int lastIndex = gainDb.Length - 1;
        for (int i = 0; i < y.Length; i++)
        {
            double pos = (double)i / hop;
            // The index is capped at lastIndex−1 so that a+1 is always valid. Samples past the
            // last frame extrapolate linearly from the last two frames. This needs at least 2 gain
            // frames.
            int a = Math.Min((int)pos, lastIndex - 1);
            double db = gainDb[a] + (gainDb[a + 1] - gainDb[a]) * (pos - a); // interp. linear
            // A 0 dB point is skipped to avoid a Pow call; for example, +2 dB multiplies the
            // sample by about 1.259.
            if (db != 0) y[i] *= (float)Math.Pow(10, db / 20.0);
        }
    }

    /// <summary>Ending events of the plan; falls back to the last word when none were built.</summary>
    private static IReadOnlyList<(int Sent, SentenceKind Kind)> Endings(ProsodyPlan plan)
    {
        if (plan.Endings.Count > 0) return plan.Endings;
        int last = plan.Words.Length - 1;
        // An empty plan gives no endings, so no final contour is applied.
        return last < 0 ? [] : [(last, plan.Kind)];
    }

    /// <summary>Raised-cosine bump over the frames: amount at the peak, 0 at the start/end.</summary>
    private static void Bump(double[] c, int hop, int start, int peak, int end, double amount)
    {
        start = Math.Max(0, start);
        // The peak is forced at least one hop after the start and the end one hop after the peak,
        // so neither cosine divides by zero.
        peak = Math.Max(start + hop, peak);
        end = Math.Max(peak + hop, end);
        for (int i = start / hop; i <= end / hop && i < c.Length; i++)
        {
            int f = i * hop;
            double h = f <= peak
                ? 0.5 - 0.5 * Math.Cos(Math.PI * (f - start) / (peak - start))
                : 0.5 + 0.5 * Math.Cos(Math.PI * (f - peak) / (end - peak));
            c[i] += amount * Math.Clamp(h, 0.0, 1.0);
        }
    }

    /// <summary>NaN by linear interpolation (unvoiced) with a flat extrapolation at the edges.</summary>
    private static void Fill(double[] v)
    {
        int lastValid = -1;
        // The loop runs one step past the end (i == Length) to close a trailing NaN run, which is
        // then filled flat with the last valid value.
        for (int i = 0; i <= v.Length; i++)
        {
            if (i < v.Length && double.IsNaN(v[i])) continue;
            double prev = lastValid >= 0 ? v[lastValid] : (i < v.Length ? v[i] : 0);
            double next = i < v.Length ? v[i] : prev;
            for (int j = lastValid + 1; j < i; j++)
                v[j] = prev + (next - prev) * (j - lastValid) / (i - lastValid);
            lastValid = i;
        }

        // Only an array with no valid value at all still holds NaN here; it becomes 0, meaning no
        // movement.
        for (int i = 0; i < v.Length; i++)
            if (double.IsNaN(v[i])) v[i] = 0;
    }

    private static void Smooth(double[] v, int radius)
    {
        var src = (double[])v.Clone();
        for (int i = 0; i < v.Length; i++)
        {
            double s = 0;
            int k = 0;
            for (int j = Math.Max(0, i - radius); j <= Math.Min(v.Length - 1, i + radius); j++)
            {
                s += src[j];
                k++;
            }

            // Near the edges fewer neighbours are averaged, so k is the actual count and never 0.
            v[i] = s / k;
        }
    }

    /// <summary>F0 per 10 ms frame (Hz, 0 = not voiced), cumulative-mean difference over 40 ms in 8 kHz.</summary>
    public static double[] PitchTrack(float[] x, int rate)
    {
        const double track = 8000;
        // Tracking is done at 8 kHz, so the lag limits below are in 8 kHz samples whatever the
        // input rate.
        float[] t = Dsp.Resample(x, rate, track, 24);
        int win = 320;          // 40 ms
        int hop = 80;           // 10 ms
        int minLag = 17;        // ~470 Hz
        int maxLag = 114;       // ~70 Hz
        // The frame count matches Apply's n, so the indices of the contour and of f0 line up.
        int n = x.Length / (rate / 100) + 2;
        double[] f0 = new double[n];
        double[] diff = new double[maxLag + 1];
        double[] rms = new double[n];

        for (int k = 0; k < n; k++)
        {
            int s = k * hop - win / 2;
            // Frames whose window plus the largest lag would leave the signal keep rms 0 and
            // therefore stay unvoiced.
            if (s < 0 || s + win + maxLag >= t.Length) continue;
            double e = 0;
            for (int i = 0; i < win; i++) e += (double)t[s + i] * t[s + i];
            rms[k] = Math.Sqrt(e / win);
        }

        var loud = rms.Where(r => r > 0).OrderBy(r => r).ToArray();
        // The silence gate is 8% of the 90th-percentile level, with a minimum of 0.005. With no
        // measured frame it is 1, so nothing is voiced.
        double silence = loud.Length == 0 ? 1 : Math.Max(0.005, loud[(int)(loud.Length * 0.9)] * 0.08);

        for (int k = 0; k < n; k++)
        {
            if (rms[k] < silence) continue;
            int o = k * hop - win / 2;
            for (int l = 1; l <= maxLag; l++)
            {
                double d = 0;
                for (int i = 0; i < win; i++)
                {
                    double df = t[o + i] - t[o + i + l];
                    d += df * df;
                }

                diff[l] = d;
            }

            double cum = 0;
            for (int l = 1; l <= maxLag; l++)
            {
                cum += diff[l];
                // Cumulative mean normalized difference: diff[l] is divided by the mean of
                // diff[1..l].
                double cmnd = cum > 0 ? diff[l] * l / cum : 1;
                if (l >= minLag && cmnd < 0.15)
                {
                    int lag = l;
                    while (lag + 1 <= maxLag && diff[lag + 1] < diff[lag]) lag++;
                    f0[k] = track / lag;
                    break;
                }
            }
        }

        // simple octave correction: frames far (2x) from the sentence's median are fixed
        var voiced = f0.Where(v => v > 0).OrderBy(v => v).ToArray();
        if (voiced.Length > 0)
        {
            double med = voiced[voiced.Length / 2];
            for (int k = 0; k < n; k++)
            {
                if (f0[k] <= 0) continue;
                // A single pass halves or doubles each frame once; at a median of 200 Hz, 360 Hz
                // becomes 180 and 110 becomes 220.
                if (f0[k] > med * 1.7) f0[k] /= 2;
                else if (f0[k] < med * 0.6) f0[k] *= 2;
            }
        }

        return f0;
    }

    /// <summary>
    /// PITCH-SYNCHRONOUS OVERLAP-ADD: places a mark on each voiced period and overlap-adds
    /// the periods at the spacing of the NEW pitch, preserving the duration. Unvoiced parts
    /// are copied with their own spacing.
    /// </summary>
    public static float[] ShiftPitch(float[] x, int rate, double[] semitones, int hop)
    {
        // An almost-flat contour (every value under 0.05 st) or a clip under 50 ms returns the
        // input array itself.
        if (semitones.All(s => Math.Abs(s) < 0.05) || x.Length < rate / 20) return x;

        double RatioAt(double pos)
        {
            double i = pos / hop;
            int a = Math.Clamp((int)i, 0, semitones.Length - 1), b = Math.Min(a + 1, semitones.Length - 1);
            double st = semitones[a] + (semitones[b] - semitones[a]) * Math.Clamp(i - a, 0, 1);
            return Math.Pow(2, st / 12);
        }

        double[] f0 = PitchTrack(x, rate);
        float[] env = LowPass(x, rate, 800); // low-passed signal: its maxima mark the periods
        var marks = new List<int>();
        var periods = new List<int>();
        var closed = new List<bool>();

        // 1) pitch marks: on voiced frames one per period at the maximum of the low-passed
        //    signal, searched within a quarter period around the expected position when the
        //    previous mark was voiced; unvoiced stretches get a mark every 10 ms.
        int protect = rate / 100, i = 0;
        while (i < x.Length)
        {
            double f = f0[Math.Min(i / hop, f0.Length - 1)];
            if (f > 0)
            {
                // The period is at least rate/500, which caps the pitch used here at 500 Hz.
                int period = Math.Max(rate / 500, (int)Math.Round(rate / f));
                bool hasPrev = closed.Count > 0 && closed[closed.Count - 1];
                int lo = hasPrev ? Math.Max(0, i - period / 4) : i;
                // Without a voiced previous mark, the search covers a full period ahead to find
                // the first maximum.
                int hi = Math.Min(x.Length - 1, hasPrev ? i + period / 4 : i + period);
                int best = lo;
                float bestE = float.MinValue;
                for (int k = lo; k <= hi; k++)
                    if (env[k] > bestE) { bestE = env[k]; best = k; }
                // Marks never go backwards.
                if (marks.Count > 0 && best <= marks[marks.Count - 1])
                    best = Math.Min(x.Length - 1, marks[marks.Count - 1] + period);
                marks.Add(best);
                periods.Add(period);
                closed.Add(true);
                i = best + period;
            }
            else
            {
                marks.Add(i);
                periods.Add(protect);
                closed.Add(false);
                i += protect;
            }
        }
        // Fewer than two marks give nothing to overlap, so the input is returned unchanged.
        if (marks.Count < 2) return x;

        // 2) OVERLAP-ADD at the new pitch: each output position takes the nearest source mark;
        //    voiced marks advance by the period divided by the pitch ratio.
        var outAcc = new double[x.Length];
        var norm = new double[x.Length];
        double out0 = marks[0];
        int m = 0;
        while (out0 < x.Length)
        {
            while (m + 1 < marks.Count)
            {
                int anc = marks[m], candidate = marks[m + 1];
                // Marks only move forward; the nearest one is chosen by distance to the current
                // output position.
                if (Math.Abs(candidate - out0) > Math.Abs(anc - out0)) break;
                m++;
            }

            int c = marks[m];
            int w = periods[m];
            int outP = (int)Math.Round(out0);
            for (int k = -w; k < w; k++)
            {
                int s = c + k, r = outP + k;
                if (s < 0 || s >= x.Length || r < 0 || r >= x.Length) continue;
                // The Hann window spans two periods centred on the mark, so neighbouring grains
                // overlap by about half.
                double hann = 0.5 + 0.5 * Math.Cos(Math.PI * k / w);
                outAcc[r] += x[s] * hann;
                norm[r] += hann;
            }

            // A ratio above 1 shortens the output spacing and raises the pitch; unvoiced marks
            // keep their own 10 ms spacing.
            out0 += closed[m] ? w / RatioAt(out0) : w;
        }

        var y = new float[x.Length];
        for (int k = 0; k < x.Length; k++)
            y[k] = norm[k] > 0.05 ? (float)(outAcc[k] / norm[k]) : x[k];
        return y;
    }

    /// <summary>One-pole low-pass run forward and backward twice (zero phase).</summary>
    private static float[] LowPass(float[] x, int rate, double hz)
    {
        // The pole is exp(−2π·hz/rate); four passes in total steepen the roll-off and cancel the
        // phase.
        double a = Math.Exp(-2 * Math.PI * hz / rate);
        float[] y = (float[])x.Clone();
        for (int p = 0; p < 2; p++)
        {
            double acc = 0;
            for (int i = 0; i < y.Length; i++)
            {
                acc = (1 - a) * y[i] + a * acc;
                y[i] = (float)acc;
            }

            acc = 0;
            for (int i = y.Length - 1; i >= 0; i--)
            {
                acc = (1 - a) * y[i] + a * acc;
                y[i] = (float)acc;
            }
        }

        return y;
    }

    /// <summary>Word interval with stress and last vowel (in samples; the ProsodyPlan's word frame).</summary>
    public readonly record struct WordSpan(int Start, int End, int StressStart, int StressEnd, int LastVowelEnd);
}
