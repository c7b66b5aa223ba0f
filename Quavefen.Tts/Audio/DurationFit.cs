namespace Quavefen.Tts.Audio;

/// <summary>Fitting a take into a target duration: the take is time-stretched to the target length; a result that
/// is still too short is padded with silence, one that is too long is cut after the last speech.</summary>
public static class DurationFit
{
    /// <summary>x (mono) fitted to <paramref name="targetMs"/>.</summary>
    /// <param name="x">Audio samples.</param>
    /// <param name="rate">Sample rate.</param>
    /// <param name="targetMs">Target duration in ms.</param>
    public static float[] Fit(float[] x, int rate, double targetMs)
    {
        var desired = (int)Math.Round(targetMs * rate / 1000.0);
        if (desired <= 0 || x.Length == 0) return x;
        // A ratio above 1 shortens the take, below 1 lengthens it; within 0.5% of 1 the stretch is
        // skipped.
        var ratio = (double)x.Length / desired;
        var stretched = Math.Abs(ratio - 1) < 0.005 ? x : StylePrompt.TimeStretch(x, rate, ratio);
        if (stretched.Length == desired) return stretched;

        // shorter than the target: silence is added at the end
        if (stretched.Length < desired) { var longer = new float[desired]; stretched.CopyTo(longer, 0); return longer; }

        // longer than the target: cut no earlier than 20 ms after the end of the speech
        var spans = SpeechActivity.Detect(stretched, rate);
        var contentEnd = spans.Count == 0 ? 0 : (int)Math.Ceiling(spans[^1].EndMs * rate / 1000);
        // The cut lands at the desired length unless speech runs later; it then moves to 20 ms
        // (rate/50) after the speech, never past the end, so the result may stay longer than the
        // target.
        var target = Math.Max(desired, Math.Min(stretched.Length, contentEnd + rate / 50));
        var head = stretched[..target];
        var edge = Math.Min(head.Length, rate / 100);
        // A 10 ms (rate/100) linear fade to the last sample.
        for (var i = 0; i < edge; i++) head[^(1 + i)] *= i / (float)edge;   // fade out instead of a hard cut
        return head;
    }
}
