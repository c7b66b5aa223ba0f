namespace Quavefen.Tts.Audio;

/// <summary>Audio segment of speech activity.</summary>
/// <param name="StartMs">Start in milliseconds.</param>
/// <param name="EndMs">End in milliseconds.</param>
public readonly record struct SpeechSegment(double StartMs, double EndMs)
{
    /// <summary>Duration in milliseconds.</summary>
    public double Ms => EndMs - StartMs;
}

/// <summary>
/// Internal frame speech/silence detector. It does not impose durations or a rhythm: it only
/// measures where there is voice and where there is silence, so the rhythm model can act.
/// </summary>
public static class SpeechActivity
{
    /// <summary>Frame of the analysis, in milliseconds.</summary>
    public const double FrameMs = 10;

    /// <summary>
    /// Detects speech segments by relative energy: a frame is speech when its level
    /// is near the maximum of the signal. Threshold-based VAD per frame with hangover:
    /// short nonspeech gaps (internal silences) are bridged across, and very short
    /// activity bursts are discarded.
    /// </summary>
    /// <param name="rangeDb">Dynamic range below the maximum that counts as speech.</param>
    /// <param name="bridgeMs">Maximum gap bridged between speech segments (hangover).</param>
    /// <param name="minMs">Minimum duration to discard activity bursts as noise.</param>
    public static List<SpeechSegment> Detect(float[] x, int rate, double rangeDb = 32,
        double bridgeMs = 70, double minMs = 40)
    {
        int hop = (int)(rate * FrameMs / 1000.0);
        // Trailing samples that do not fill a whole frame are ignored.
        int n = x.Length / Math.Max(1, hop);
        var frameDb = new double[n];
        double maxDb = -120;

        // RMS level (dB) per 10 ms frame; the threshold is relative to the maximum.
        for (int k = 0; k < n; k++)
        {
            double e = 0;
            for (int i = k * hop; i < (k + 1) * hop; i++)
                e += x[i] * x[i];

            // The 1e-12 floor keeps digital silence finite, at −120 dB.
            frameDb[k] = 10 * Math.Log10(e / hop + 1e-12);
            maxDb = Math.Max(maxDb, frameDb[k]);
        }

        // Speech threshold: rangeDb below the signal maximum, but not below -55 dB.
        double silenceMax = Math.Max(maxDb - rangeDb, -55);

        // Speech mask: frame under the threshold = silence.
        var raw = new List<SpeechSegment>();
        int start = -1;
        // Running to k == n closes a segment that is still open at the end of the signal.
        for (int k = 0; k <= n; k++)
        {
            bool speech = k < n && frameDb[k] >= silenceMax;
            if (speech && start < 0) start = k;
            if (!speech && start >= 0)
            {
                raw.Add(new SpeechSegment(start * FrameMs, k * FrameMs));
                start = -1;
            }
        }

        // Hangover: join segments separated by nonspeech gaps shorter than bridgeMs.
        var merged = new List<SpeechSegment>();
        foreach (var seg in raw)
        {
            // A gap exactly equal to bridgeMs is not bridged; the comparison is strict.
            if (merged.Count > 0 && seg.StartMs - merged[^1].EndMs < bridgeMs)
                merged[^1] = merged[^1] with { EndMs = seg.EndMs };
            else
                merged.Add(seg);
        }

        // Discard activity bursts shorter than minMs (noise).
        merged.RemoveAll(s => s.Ms < minMs);
        return merged;
    }
}
