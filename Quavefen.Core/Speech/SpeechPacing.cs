using Quavefen.Core.Text;

namespace Quavefen.Core.Speech;

/// <summary>
/// What this person has been seen to be fast or slow at. Calibration, not
/// configuration: how long text stays on screen per letter, and how long the
/// original voice takes per letter.
/// </summary>
public sealed class PacingNotes
{
    /// <summary>
    /// Values are ms per letter, kept in arrival order. Record trims them to the newest MaxSamples.
    /// </summary>
    public List<double> DisplayMsPerLetter { get; set; } = [];
    public List<double> OriginalMsPerLetter { get; set; } = [];
}

/// <summary>
/// Picks how fast one line is voiced: fast enough to be said within how long
/// it is shown, slow enough to understand — never faster than the showing.
/// </summary>
public sealed class SpeechPacing
{
    private readonly PacingNotes _notes;

    /// <summary>Keep the sample set recent — reading styles and fonts change.</summary>
    public const int MaxSamples = 40;

    /// <summary>
    /// Fast but understandable — never so fast that the ear cannot follow.
    /// 1.45x is the ceiling (above ~1.5x comprehension drops sharply).
    /// </summary>
    public const double MaxTempo = 1.45;

    /// <summary>
    /// Slow tones (Sad, Calm) combined with a slow character speed cannot drop below this.
    /// </summary>
    public const double MinTempo = 0.8;

    /// <summary>
    /// Milliseconds per letter the original voice is assumed to take until
    /// enough lines have been measured.
    /// </summary>
    public const double DefaultOriginalMsPerLetter = 82;

    /// <summary>The flow's natural machine voice speed.</summary>
    public double BaseTempo { get; set; } = 1.1;

    public SpeechPacing(PacingNotes notes) => _notes = notes;

    public int Samples => _notes.DisplayMsPerLetter.Count;

    /// <summary>Median milliseconds per letter watching text at display pace, if enough samples.</summary>
    public double? DisplayMsPerLetter
    {
        get
        {
            var l = _notes.DisplayMsPerLetter;
            // With an even count this takes the upper middle value, not the average. Example: with
            // 4 samples it returns sorted[2].
            return l.Count < 3 ? null : l.OrderBy(x => x).ToArray()[l.Count / 2];
        }
    }

    /// <summary>
    /// A line was watched in full: how long it was on screen, in letters.
    /// Short lines and absurd durations (left open, alt-tabbed) are ignored.
    /// </summary>
    public void RecordDisplayed(int letters, double ms)
    {
        Record(_notes.DisplayMsPerLetter, letters, ms);
    }

    /// <summary>The original voice spoke a line of this many letters in this time.</summary>
    public void RecordOriginal(int originalLetters, double ms)
    {
        Record(_notes.OriginalMsPerLetter, originalLetters, ms);
    }

    private static void Record(List<double> l, int letters, double ms)
    {
        // Lines under 8 letters and times outside 300 ms to 60 s are dropped. This also keeps
        // letters from being 0 in the division.
        if (letters < 8 || ms < 300 || ms > 60_000) return;
        l.Add(ms / letters);
        // The oldest samples are dropped first, so the median follows recent behaviour.
        if (l.Count > MaxSamples) l.RemoveRange(0, l.Count - MaxSamples);
    }

    /// <summary>Median milliseconds per letter of the original voice, or the default.</summary>
    public double OriginalMsPerLetter => Median(_notes.OriginalMsPerLetter) ?? DefaultOriginalMsPerLetter;

    private static double? Median(List<double> l)
    {
        if (l.Count < 3) return null;
        var sorted = l.OrderBy(x => x).ToArray();
        return sorted[sorted.Length / 2];
    }

    /// <summary>
    /// The duration this line should be heard over, or nothing. The movie's own
    /// duration wins when plausible. Otherwise derive it from the original
    /// transcript: how long the original voice takes per letter.
    /// </summary>
    public double? ExpectedMs(double? originalMs, string? original)
        => Expected(originalMs, original, OriginalMsPerLetter);

    /// <summary>
    /// The plausible window is exclusive: exactly 200 ms or 120 000 ms falls back to the transcript
    /// estimate.
    /// </summary>
    public static double? Expected(double? originalMs, string? original, double msPerLetter)
    {
        // Trusted only in plausible range — bogus metadata must never drive the pacing.
        if (originalMs is > 200 and < 120_000) return originalMs;
        // Without usable timing or text there is no budget, and Choose then falls back to the
        // reading estimate.
        if (string.IsNullOrWhiteSpace(original)) return null;
        var originalLetters = TextNorm.CountLetters(original);
        if (originalLetters == 0) return null;
        // Never less than 800 ms, however short the line.
        return Math.Max(800, originalLetters * msPerLetter);
    }

    /// <summary>
    /// The tempo to speak this line at. If the voice would overrun the budget,
    /// raise it — up to MaxTempo — so the line ends before its text leaves.
    /// `sentences` counts the pauses between sentences, scaled by the delivery.
    /// `expectedMs` is how long the line may take (the movie's own timing or the
    /// estimate from the original voice); without it, the reading estimate on
    /// screen is used.
    /// `lineLetters` and `elapsedMs` let a part of a longer line count the whole
    /// line and the time already spent on it.
    /// `waitingMs` is how long the line already waited before it could start.
    /// </summary>
    public double Choose(int letters, int sentences, double lettersPerSecond, double characterSpeed, Delivery delivery, double waitingMs = 0, int lineLetters = 0, double elapsedMs = 0, double? expectedMs = null)
    {
        // Speaking time: letters at the scaled rate, plus 150 ms per gap between sentences,
        // stretched by PauseScale. Example: 60 letters at 15/s and tempo 1.0 take 4000 ms, and 3
        // sentences add 300 ms more.
        double SpeechMs(double t) => letters / (lettersPerSecond * t) * 1000.0
            + Math.Max(0, sentences - 1) * 150 * delivery.PauseScale;

        var tempo = BaseTempo * characterSpeed * delivery.Tempo;
        // Without letters or a positive rate no time can be computed, so only the tonal tempo,
        // clamped, is returned.
        if (letters <= 0 || lettersPerSecond <= 0) return Math.Clamp(tempo, MinTempo, MaxTempo);

        // On screen: the expected duration, else our reading estimate, else
        // nothing to pin us with.
        double? screen = expectedMs
            ?? (DisplayMsPerLetter is { } dpl ? Math.Max(lineLetters, letters) * dpl : null);

        if (screen is { } available)
        {
            // 8% margin for the voice being off-pace and the blink. On a
            // continuation, the time already spent on the line is gone from
            // the budget.
            var budget = available * 0.92 - 200 - waitingMs
                - (lineLetters > letters ? elapsedMs : 0);
            // Example: a 3000 ms screen time with no waiting leaves 3000*0.92-200 = 2560 ms. If
            // speech needs 3200 ms at tempo 1.1, tempo rises to 1.375.
            if (budget <= 300) tempo *= 1.2; // nothing left: make it short instead
            else if (SpeechMs(tempo) > budget)
                tempo = Math.Min(tempo * SpeechMs(tempo) / budget, Math.Max(tempo, MaxTempo));
        }
        else if (waitingMs > 0) tempo *= 1 + Math.Min(0.15, waitingMs / 6000);

        // The final clamp caps every path, including the 1.2x boost, to the range 0.8 to 1.45.
        return Math.Clamp(tempo, MinTempo, MaxTempo);
    }
}
