namespace Quavefen.Tts.Audio;

/// <summary>Speech loudness, measured only where the voice is actually speaking rather than over the whole file.</summary>
public static class SpeechLevel
{
    /// <summary>Target RMS level in dB while speaking.</summary>
    public const double TargetDb = -15.5;

    /// <summary>Scales the take so that the RMS over everything detected as speech reaches <paramref name="targetDb"/>;
    /// the gain is limited to ±10 dB and the peak is kept at 0.95.</summary>
    public static void Match(float[] x, int rate, double targetDb = TargetDb)
    {
        var spans = SpeechActivity.Detect(x, rate);
        double sum = 0;
        long n = 0;
        foreach (var s in spans)
        {
            var i0 = (int)(s.StartMs * rate / 1000);
            var i1 = Math.Min(x.Length, (int)(s.EndMs * rate / 1000));
            for (var i = i0; i < i1; i++) sum += x[i] * x[i];
            n += Math.Max(0, i1 - i0);
        }
        // Fewer than 100 ms of speech samples (rate/10) leave the take unchanged rather than
        // scaling it on noise.
        if (n < rate / 10) return;                                  // no recognizable speech

        // The 1e-12 keeps the logarithm finite on all-zero speech.
        var rmsDb = 10 * Math.Log10(sum / n + 1e-12);
        // Example: RMS −25.5 dB against −15.5 dB asks +10 dB, a factor of about 3.16; a larger
        // difference is clamped to ±10 dB.
        var gain = Math.Pow(10, Math.Clamp(targetDb - rmsDb, -10, 10) / 20);
        float peak = 0;
        foreach (var v in x) peak = Math.Max(peak, Math.Abs(v));
        // The peak limit is applied after the clamp, so it can lower the gain below the target
        // level but never raise it.
        if (peak * gain > 0.95) gain = 0.95 / peak;                 // keine Übersteuerung (f32)!
        for (var i = 0; i < x.Length; i++) x[i] = (float)(x[i] * gain);
    }

    /// <summary>Cuts silence at the edges down to <paramref name="leadMs"/> before the first and <paramref name="tailMs"/>
    /// after the last speech. Interior pauses are untouched.</summary>
    public static float[] TrimEdges(float[] x, int rate, double leadMs = 120, double tailMs = 200)
    {
        var spans = SpeechActivity.Detect(x, rate);
        if (spans.Count == 0) return x;
        var i0 = Math.Max(0, (int)((spans[0].StartMs - leadMs) * rate / 1000));
        var i1 = Math.Min(x.Length, (int)((spans[^1].EndMs + tailMs) * rate / 1000));
        // When neither edge needs cutting, the same array comes back, not a copy.
        if (i0 == 0 && i1 == x.Length) return x;

        var y = x[i0..i1];
        // 5 ms fade at the edges that were actually cut
        var fade = Math.Min(y.Length / 2, rate / 200);
        for (var i = 0; i < fade; i++)
        {
            var w = (float)i / fade;
            if (i0 > 0) y[i] *= w;
            if (i1 < x.Length) y[^(1 + i)] *= w;
        }
        return y;
    }
}
