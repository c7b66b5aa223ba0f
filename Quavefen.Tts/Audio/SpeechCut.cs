namespace Quavefen.Tts.Audio;

/// <summary>Cutting a take spoken from several texts into one piece per text. Each cut is searched around the position
/// proportional to the letters before it, in the quietest 20 ms window, and then moved to a zero crossing.</summary>
public static class SpeechCut
{
    /// <summary>Share of the speaking time on each side of the expected position in which a cut is searched
    /// (at least 300 ms).</summary>
    public const double Reach = 0.12;

    /// <summary>Returns one piece of <paramref name="x"/> per text, in the order of the texts.</summary>
    public static float[][] Split(float[] x, int rate, IReadOnlyList<string> texts)
    {
        var signs = texts.Count;
        if (signs <= 1) return [x];                                           // a single text needs no cut
        // Every text counts at least one letter, so a text without letters still gets a share and
        // totalLetters is never zero.
        var letters = texts.Select(t => Math.Max(1, Quavefen.Core.Text.TextNorm.CountLetters(t))).ToArray();
        var totalLetters = (double)letters.Sum();

        // the expected positions are spread over the speaking, not over the silence at the edges
        var speech = SpeechActivity.Detect(x, rate);
        var speechStart = speech.Count > 0 ? (int)(speech[0].StartMs * rate / 1000) : 0;
        var speechEnd = speech.Count > 0 ? Math.Min(x.Length, (int)(speech[^1].EndMs * rate / 1000)) : x.Length;

        var half = rate / 50;                         // measure window: 20 ms
        var step = rate / 100;                        // measure step
        var minSpan = rate / 5;                       // shortest piece per text
        var cuts = new List<int> { 0 };
        double letterAcc = 0;

        // too short for a search: cut in proportion to the letters
        if (x.Length < (minSpan + half) * signs)
        {
            foreach (var l in letters[..^1])
            {
                letterAcc += l;
                cuts.Add(Math.Min(x.Length, (int)(x.Length * (letterAcc / totalLetters))));
            }
            cuts.Add(x.Length);
            return Enumerable.Range(0, signs)
                .Select(i => x[cuts[i]..cuts[i + 1]]).ToArray();
        }

        for (var i = 0; i < signs - 1; i++)
        {
            letterAcc += letters[i];
            var center = speechStart + (int)((speechEnd - speechStart) * letterAcc / totalLetters);
            // The search reaches 12% of the speaking on each side, but at least 300 ms.
            var reach = Math.Max(rate * 3 / 10, (int)((speechEnd - speechStart) * Reach));
            var lo = Math.Max(cuts[^1] + minSpan,                             // not before the previous piece is long enough
                center - reach);
            // The upper bound keeps 200 ms for each later piece plus a window, so the windows
            // never read past the end.
            var hi = Math.Min(x.Length - minSpan * (signs - 1 - i) - half,   // room for the pieces remaining after it
                center + reach);
            // Fallback when the range lo..hi is empty: the expected position, kept after the
            // previous cut and leaving one sample per later piece.
            var at = Math.Clamp(center, cuts[^1] + 1, x.Length - (signs - 1 - i));
            var bestScore = double.MaxValue;
            for (var s = lo; s <= hi; s += step)
            {
                double sum = 0;
                for (var k = s; k < s + half; k++) sum += x[k] * x[k];
                // quiet windows win; the distance from the expected position weighs in
                var score = (Math.Sqrt(sum / half) + 1e-5) * (1 + 0.5 * Math.Abs(s + half / 2 - center) / reach);
                if (score < bestScore) { bestScore = score; at = s + half / 2; }
            }
            // cut at a zero crossing
            cuts.Add(Math.Max(cuts[^1] + 1, ZeroCrossing(x, at, rate / 500)));
        }

        cuts.Add(x.Length);
        return Enumerable.Range(0, signs)
            .Select(i => x[cuts[i]..Math.Max(cuts[i], cuts[i + 1])]).ToArray();
    }

    /// <summary>
    /// Returns the nearest index whose sample differs in sign from the one before, treating zero as
    /// negative; the later side wins ties, and the index comes back unchanged if none lies within
    /// reach.
    /// </summary>
    private static int ZeroCrossing(float[] x, int at, int reach)
    {
        for (var k = 0; k <= reach; k++)
            foreach (var i in new[] { at + k, at - k })
                if (i > 0 && i < x.Length && (x[i - 1] <= 0) != (x[i] <= 0))
                    return i;
        return at;
    }
}
