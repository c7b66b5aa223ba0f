using Quavefen.Core.Text;

namespace Quavefen.Tts.Audio;

/// <summary>Whether a finished take flows like an utterance: the speaking starts on time, does not stop in
/// the middle, does not end in dead air, and its pauses agree with the punctuation of the text.
/// Measured on the speech itself (see <see cref="SpeechActivity"/>).</summary>
public sealed record PacingResult(double LengthMs, double LeadingMs, double TrailingMs,
    double SpeechMs, double LongestPauseMs, double LettersPerSecond, int Boundaries, int BoundariesMatched,
    IReadOnlyList<string> Problems)
{
    public bool Ok => Problems.Count == 0;

    /// <summary>Share of punctuation boundaries at which a speech break lies (1 = every one).</summary>
    public double BoundaryScore => Boundaries == 0 ? 1 : (double)BoundariesMatched / Boundaries;
}

/// <summary>The criteria the real-time factor misses: whether the voice starts late, ends in silence,
/// stops in the middle, speaks too fast or too slow for the text, or pauses away from the punctuation.</summary>
public static class PacingCheck
{
    /// <summary>Silence before the first word, in ms.</summary>
    public const double MaxLeadingMs = 700;
    /// <summary>Silence after the last word, in ms.</summary>
    public const double MaxTrailingMs = 900;
    /// <summary>Longest pause inside the utterance, in ms.</summary>
    public const double MaxPauseMs = 1400;
    /// <summary>Counted letters per spoken second. Below the minimum there is too much speech for the text,
    /// above the maximum too little.</summary>
    public const double MinLettersPerSecond = 7;
    public const double MaxLettersPerSecond = 30;
    /// <summary>Tolerance per punctuation boundary: the pause center may lie this share of the speaking off.</summary>
    public const double BoundaryTolerance = 0.12;

    /// <param name="x">The take as the output provider hears it.</param>
    public static PacingResult Evaluate(string text, float[] x, int rate)
    {
        // Length in ms from the sample count; at 24000 Hz, 36000 samples give 1500 ms.
        var length = x.Length * 1000.0 / rate;
        var spans = SpeechActivity.Detect(x, rate);
        var problems = new List<string>();
        var letters = TextNorm.CountLetters(text);
        // With no speech at all the whole take counts as leading silence and the rate stays 0, so
        // only this one problem is reported.
        if (spans.Count == 0) return new PacingResult(length, length, 0, 0, 0, 0, 0, 0, ["keine Sprache"]);
        var leading = spans[0].StartMs;
        var trailing = length - spans[^1].EndMs;
        var speech = spans.Sum(s => s.Ms);
        var speakingSpan = spans[^1].EndMs - spans[0].StartMs;
        double longestPause = 0;
        for (var i = 1; i < spans.Count; i++) longestPause = Math.Max(longestPause, spans[i].StartMs - spans[i - 1].EndMs);
        // The rate divides by the span from first to last speech, pauses included, with a floor of
        // 0.1 s so a tiny span cannot blow it up; 30 letters over 2 s give 15 letters/s.
        var letterRate = letters / Math.Max(0.1, speakingSpan / 1000.0);

        if (leading > MaxLeadingMs) problems.Add($"beginnt spät ({leading:0} ms Stille)");
        if (trailing > MaxTrailingMs) problems.Add($"endet mit {trailing:0} ms Stille");
        if (longestPause > MaxPauseMs) problems.Add($"Pause von {longestPause:0} ms");
        // Texts of fewer than 6 letters are too short for a meaningful rate, so both rate limits
        // skip them.
        if (letters >= 6 && letterRate < MinLettersPerSecond)
            problems.Add($"zu viel Sprache für den Text ({letterRate:0.0} Buchstaben/s)");
        if (letters >= 6 && letterRate > MaxLettersPerSecond)
            problems.Add($"zu wenig Sprache für den Text ({letterRate:0.0} Buchstaben/s)");

        // every punctuation boundary should have a speech break near the corresponding position of the speaking
        var shares = BoundaryShares(text);
        var matched = 0;
        var breaks = new List<double>();
        // Each break is the midpoint of a gap, as a share of the speaking span from the first
        // start; the span is floored at 1 ms to avoid dividing by zero.
        for (var i = 1; i < spans.Count; i++) breaks.Add(((spans[i - 1].EndMs + spans[i].StartMs) / 2 - spans[0].StartMs) / Math.Max(1, speakingSpan));
        foreach (var share in shares)
            if (breaks.Any(b => Math.Abs(b - share) <= BoundaryTolerance)) matched++;
        // Boundaries are judged only when there are at least two, and fail when fewer than half
        // have a break nearby.
        if (shares.Count >= 2 && matched * 2 < shares.Count)
            problems.Add($"Pausen nicht an den Satzgrenzen ({matched}/{shares.Count})");
        return new PacingResult(length, leading, trailing, speech, longestPause, letterRate, shares.Count, matched, problems);
    }

    /// <summary>Where in the text the punctuation boundaries lie (a mark followed by white space), as the share
    /// of all letters that come before them.</summary>
    public static List<double> BoundaryShares(string text)
    {
        var letters = TextNorm.CountLetters(text);
        var shares = new List<double>();
        if (letters == 0) return shares;
        var before = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsLetter(text[i])) before++;
            // The range from '–' to '—' takes in the en dash, the em dash and the characters
            // between them.
            var breaking = text[i] is '.' or '!' or '?' or ';' or ':' or ',' or '…'
                || (text[i] is >= '–' and <= '—');
            // A mark counts only when white space follows it, so decimal points, times and a mark
            // at the very end are skipped.
            if (!breaking || i + 1 >= text.Length || !char.IsWhiteSpace(text[i + 1])) continue;
            var share = (double)before / letters;
            // too close to the start or the end of the text for a check
            if (share <= 0.08 || share >= 0.92) continue;
            // Boundaries less than 5% of the letters after the previous one merge into it, so ", "
            // inside a short phrase adds no second check.
            if (shares.Count == 0 || share - shares[^1] > 0.05) shares.Add(share);
        }
        return shares;
    }
}
