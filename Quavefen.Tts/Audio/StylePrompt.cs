/*
 * Turns a speech style into a fixed shape and applies it to a mono signal. Apply bends the pitch
 * by resampling and restores the length with a WSOLA time stretch. It then raises or cuts the
 * highs with a one-pole shelf, applies gain and limits the peak to 0.97. Every listed shape has
 * tempo 1.00, so a style changes pitch and tone but not duration.
 */
using Quavefen.Core.Speech;
using Quavefen.Tts.Articulino;

namespace Quavefen.Tts.Audio;

// Pitch, tempo, tone tilt and gain for each speech style.
public static class StylePrompt
{
    public readonly record struct Shape(double Tempo, double Semitones, double GainDb, double TiltDb);

    /// The shape of each style.
    public static Shape For(SpeechStyle style) => style switch
    {
        SpeechStyle.Normal => new(1.00, 0.0, 0.0, 0.0),
        SpeechStyle.Alarm => new(1.00, 1.2, 2.0, 3.0),
        SpeechStyle.House => new(1.00, 0.8, 3.0, 4.0),
        SpeechStyle.Overlay => new(1.00, 1.0, 1.5, 2.0),
        SpeechStyle.Whisper => new(1.00, -1.0, -4.0, -3.0),
        SpeechStyle.Radio => new(1.00, -0.6, -1.0, -1.0),
        SpeechStyle.Telephone => new(1.00, -0.4, -7.0, -4.0),
        _ => new(1.00, 0.0, 0.0, 0.0),
    };

    /// <summary>Moves the pitch by semitones at the given tempo; at tempo 1 the length stays.</summary>
    public static float[] Bend(float[] wav, int rate, double semitones, double tempo = 1.0)
    {
        // ratio = 2^(semitones/12)
        double ratio = Math.Pow(2.0, semitones / 12.0);
        var a = Dsp.Resample(wav, rate * ratio, rate, 24);
        // The stretch speed tempo/ratio undoes the resample's length change: +1.2 semitones gives
        // ratio 1.0718 and speed 0.933.
        return TimeStretch(a, rate, tempo / ratio);
    }

    /// Bends the pitch and keeps the length (a resample undone by WSOLA), then shapes the voice.
    /// A no-op for normal speech.
    public static float[] Apply(float[] wav, int rate, SpeechStyle style)
    {
        if (style == SpeechStyle.Normal) return wav;
        var shape = For(style);
        var a = wav;
        if (Math.Abs(shape.Semitones) > 0.01)
        {
            a = Bend(a, rate, shape.Semitones, shape.Tempo);
        }
        else if (Math.Abs(shape.Tempo - 1.0) > 0.01)
        {
            a = TimeStretch(a, rate, shape.Tempo);
        }
        // Tilt, gain and the limiter all change a in place.
        if (Math.Abs(shape.TiltDb) > 0.01) Tilt(a, rate, shape.TiltDb);
        if (Math.Abs(shape.GainDb) > 0.01)
        {
            // Converts dB to amplitude: +2 dB gives 1.259, -7 dB gives 0.447.
            float g = (float)Math.Pow(10.0, shape.GainDb / 20.0);
            for (int i = 0; i < a.Length; i++) a[i] *= g;
        }
        Dsp.LimitPeak(a, 0.97f);
        return a;
    }

    // WSOLA: windows are cut where the signal matches best, overlap-added, pitch unchanged.
    public static float[] TimeStretch(float[] x, int rate, double speed)
    {
        // Speeds within 0.005 of 1 and inputs shorter than 100 ms come back as the same array.
        if (Math.Abs(speed - 1.0) < 0.005 || x.Length < rate / 10) return x;
        // At 24000 Hz this gives 720-sample (30 ms) windows, a 360-sample hop (half overlap) and a
        // ±192-sample (8 ms) search.
        int window = rate * 30 / 1000, hop = window / 2, seek = rate * 8 / 1000;
        var w = new float[window];
        // Hann window; its weights are also summed in den for normalisation.
        for (int i = 0; i < window; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / window));
        int outLen = (int)(x.Length / speed) + window;
        var y = new float[outLen];
        var den = new float[outLen];
        int analysisPrev = 0;
        for (int n = 0; ; n++)
        {
            int o = n * hop;
            int sa = (int)(o * speed);
            if (sa + window + seek >= x.Length || o + window >= outLen) break;
            int best = sa;
            if (n > 0)
            {
                // target is where the previous window would naturally continue. The candidate near
                // the nominal position sa that correlates best with it is taken, comparing every
                // second sample.
                int target = analysisPrev + hop;
                double bestCorr = double.NegativeInfinity;
                for (int k = -seek; k <= seek; k++)
                {
                    int i = sa + k;
                    if (i < 0 || i + window >= x.Length || target + window >= x.Length) continue;
                    double corr = 0;
                    for (int p = 0; p < window; p += 2) corr += x[target + p] * x[i + p];
                    if (corr > bestCorr) { bestCorr = corr; best = i; }
                }
                analysisPrev = best;
            }
            else analysisPrev = best;
            for (int p = 0; p < window; p++)
            {
                y[o + p] += x[best + p] * w[p];
                den[o + p] += w[p];
            }
        }
        // Dividing by the summed window weights undoes the overlap gain; the tail that no window
        // reached (den near zero) is cut off.
        int len = 0;
        for (int i = 0; i < outLen; i++)
            if (den[i] > 1e-3f)
            {
                y[i] /= den[i];
                len = i + 1;
            }
        return y[..len];
    }

    // A one-pole high shelf: everything above ~1 kHz is raised or cut by db.
    static void Tilt(float[] x, int rate, double db)
    {
        // The output is x plus k times a 1 kHz one-pole high-pass of x: +3 dB gives k = 0.413, and
        // at 24000 Hz the pole a is about 0.79.
        double k = Math.Pow(10.0, db / 20.0) - 1.0;
        double rc = 1.0 / (2.0 * Math.PI * 1000.0);
        double a = rc / (rc + 1.0 / rate);
        double inPrev = 0, outPrev = 0;
        for (int i = 0; i < x.Length; i++)
        {
            outPrev = a * (outPrev + x[i] - inPrev);
            inPrev = x[i];
            x[i] = (float)(x[i] + k * outPrev);
        }
    }
}
