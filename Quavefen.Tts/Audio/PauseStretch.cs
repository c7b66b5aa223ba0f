namespace Quavefen.Tts.Audio;

/// <summary>Lengthens the longest pauses of a take toward the lengths of the original pauses. Silence is inserted at
/// the quietest point of each pause, moved to a nearby zero crossing.</summary>
public static class PauseStretch
{
    /// <summary>Adds at most <paramref name="addMs"/> of silence, shared among the longest pauses in proportion to how much
    /// each falls short of its original; returns the new samples and the milliseconds added.</summary>
    public static (float[] samples, double addedMs) Stretch(float[] x, int rate, IReadOnlyList<double> originalPausesMs, double addMs)
    {
        if (addMs <= 0 || originalPausesMs.Count == 0) return (x, 0);
        // longest pauses of the take paired with the longest original pauses
        var speech = SpeechActivity.Detect(x, rate, rangeDb: 32, bridgeMs: 150);
        // Gaps between consecutive speech spans, with the longest first, as many as there are
        // originals.
        var pauses = speech.Take(Math.Max(0, speech.Count - 1)).Select((_, i) => (start: speech[i].EndMs, end: speech[i + 1].StartMs))
            .OrderByDescending(g => g.end - g.start).Take(originalPausesMs.Count).ToList();
        var originals = originalPausesMs.OrderByDescending(p => p).ToList();
        // The i-th longest gap is matched with the i-th longest original; a gap already at least
        // that long needs nothing.
        var needed = pauses.Select((g, i) => Math.Max(0.0, originals[i] - (g.end - g.start))).ToList();
        if (needed.Sum() <= 0) return (x, 0);
        // When the total need exceeds addMs, every need shrinks by the same factor; 300 ms needed
        // with 150 ms allowed gives each half.
        var gain = Math.Min(1.0, addMs / needed.Sum());
        var zc = rate / 100;                                 // 10 ms energy window
        var inserts = new List<(int at, int sam)>();
        for (var i = 0; i < pauses.Count; i++)
        {
            var addSamples = (int)(needed[i] * gain * rate / 1000);
            if (addSamples <= 0) continue;
            var span0 = (int)(pauses[i].start * rate / 1000);
            // The search stops a full window before the pause end and the array end, so the energy
            // sum stays inside the samples.
            var span1 = Math.Min(x.Length - zc, (int)(pauses[i].end * rate / 1000) - zc);
            // insertion point: the quietest window inside the pause
            var at = (span0 + span1) / 2;
            var best = double.MaxValue;
            for (var t = span0; t <= span1; t += zc / 2)
            {
                double e = 0;
                for (var k = t; k < t + zc; k++) e += x[k] * x[k];
                if (e < best) { best = e; at = t + zc / 2; }
            }
            // move the insertion point to the nearest zero crossing within half a window
            for (var k = 0; k < zc / 2 && at + k + 1 < x.Length; k++)
            {
                // The forward neighbour is tried before the backward one at each distance, so ties
                // move the point later.
                if (Math.Sign(x[at + k]) != Math.Sign(x[at + k + 1])) { at += k + 1; break; }
                if (at - k - 1 >= 0 && Math.Sign(x[at - k]) != Math.Sign(x[at - k - 1])) { at -= k; break; }
            }
            inserts.Add((at, addSamples));
        }
        var result = new List<float>(x.Length + inserts.Sum(i => i.sam));
        var cur = 0;
        // Inserts are applied in time order because the gaps were sorted by length; each slice
        // copies from the previous point, so none overlap.
        foreach (var ins in inserts.OrderBy(i => i.at))
        {
            result.AddRange(x[cur..ins.at]);
            result.AddRange(new float[ins.sam]);
            cur = ins.at;
        }
        result.AddRange(x[cur..]);
        // The milliseconds reported are the samples inserted, which can be less than addMs after
        // rounding down.
        return (result.ToArray(), inserts.Sum(i => i.sam) * 1000.0 / rate);
    }
}
