using Quavefen.Core.Text;
using Quavefen.Core.Timing;

namespace Quavefen.Core.Dialogue;

/// <summary>Merges the overlapping dialogue lines produced when a game exposes the same line through several sources. Every source feeds one shared ledger of recent lines; a candidate that matches a ledger line of another source is reported as that line's twin.</summary>
public sealed class CrossSourceDeduplicator
{
    private readonly double _windowMs;       // a line stays "recent" this long after it cleared
    private readonly IClock _clock;          // injected: deterministic ledger aging in tests

    /// <summary>A line that has not cleared stays in the ledger this long.</summary>
    public const double MaxVisibleMs = 60000;

    private readonly List<Entry> _recent = new();

    public CrossSourceDeduplicator(double windowMs = 5000, IClock? clock = null) { _windowMs = windowMs; _clock = clock ?? SystemClock.Instance; }

    /// <summary>Clear MARKS the ledger entry: the line stays recent, but it ages out after the clear window instead of the visible window.</summary>
    public void Cleared(string sourceId, long lineId)
    {
        var now = _clock.Now;
        foreach (var r in _recent)
            if (r.SourceId == sourceId && r.LineId == lineId && r.ClearedAt == 0) r.ClearedAt = now;
    }

    /// <summary>Classify WITHOUT recording.</summary>
    public DedupDecision Peek(DialogueEvent e) => Check(e, record: false);

    /// <summary>Classify an event and RECORD it when it is unique.</summary>
    public DedupDecision Check(DialogueEvent e) => Check(e, record: true);

    private DedupDecision Check(DialogueEvent e, bool record)
    {
        var now = _clock.Now;
        // Expired entries are pruned before matching, so a line counts as recent for 60 s while
        // visible and only for the clear window after it cleared.
        _recent.RemoveAll(r => (r.ClearedAt != 0 ? MonoClock.ToMs(now - r.ClearedAt) > _windowMs
                                                 : MonoClock.ToMs(now - r.At) > MaxVisibleMs));
        var norm = TextNorm.Key(e.SegmentText.Length > 0 ? e.SegmentText : e.Body);  // the candidate's own segment when it has one
        // A candidate whose key normalizes to nothing has nothing to match on; it is reported
        // unique and never recorded.
        if (norm.Length == 0) return DedupDecision.Unique;
        var full = TextNorm.Key(e.Body);                                              // the whole line
        var fullBlock = e.Block is { FromScript: true, FullText: not null } b ? TextNorm.Key(b.FullText) : null;
        var candSpeaker = e.Block.Speaker != null || e.Label.HasSpeaker;
        var candWords = WordsOf(e.Body);
        foreach (var r in _recent)
        {
            if (r.SourceId == e.SourceId && r.LineId == e.LineId) continue;
            // Twins must come from different sources; a line never merges with an entry its own
            // source recorded.
            if (r.SourceId == e.SourceId) continue;
            // Only the first full.Length characters of the ledger key take part, so a candidate
            // can match the opening of a longer recorded line.
            var head = r.Key.Substring(0, Math.Min(r.Key.Length, full.Length));
            // The 0.8 tests only apply when both keys have at least 40 characters, and the
            // containment tests need at least 12, so short common phrases do not merge by
            // accident.
            var same = TextNorm.SameLine(r.Key, norm, 0.85)
                       || (norm.Length >= 40 && r.Key.Length >= 40 && TextNorm.SameLine(r.Key, norm, 0.8))
                       || (full.Length >= 40 && r.Key.Length >= 40 && TextNorm.SameLine(head, full, 0.8))
                       || MostlyWordsOf(candWords, r.Words)
                       || (fullBlock != null && (r.Key == fullBlock || (fullBlock.StartsWith(r.Key, StringComparison.Ordinal) && r.Key.Length >= 12)))
                       || (norm.Length >= 12 && r.Key.Contains(norm, StringComparison.Ordinal))
                       || (r.Key.Length >= 12 && norm.Contains(r.Key, StringComparison.Ordinal))
                       || (full.Length >= 12 && full != norm && (r.Key.Contains(full, StringComparison.Ordinal) || TextNorm.SameLine(head, full, 0.85)))
                       || (full.Length >= 3 && r.Key.StartsWith(norm, StringComparison.Ordinal) && TextNorm.SameLine(head, full, 0.85));
            if (same)
            {
                // The twin is flagged for rewrite only when the candidate has a speaker, the
                // recorded line lacks one, and the candidate's source kind orders before the
                // recorded one.
                var rewrite = candSpeaker && !r.HasSpeaker && e.SourceKind < r.Kind;
                return new DedupDecision(true, r.LineId, r.SourceId, rewrite);
            }
        }
        // Peek passes record false, so it can be called any number of times without changing the
        // ledger.
        if (record)
            _recent.Add(new Entry(norm, e.LineId, e.SourceId, e.SourceKind, now, e.Block.Speaker != null || e.Label.HasSpeaker, candWords));
        return DedupDecision.Unique;
    }

    /// <summary>Drop the record of one line, so it no longer claims its twins.</summary>
    public void Forget(string sourceId, long lineId) => _recent.RemoveAll(r => r.SourceId == sourceId && r.LineId == lineId);

    /// <summary>Drop every record.</summary>
    public void Reset() => _recent.Clear();

    /// <summary>
    /// ClearedAt is mutable on purpose so Cleared can mark an entry in place without rebuilding the
    /// ledger.
    /// </summary>
    private sealed record Entry(string Key, long LineId, string SourceId, SourceKind Kind, long At, bool HasSpeaker, HashSet<string> Words) { public long ClearedAt; }   // ClearedAt == 0: the line has not cleared yet

    /// <summary>Normalized words of at least three letters.</summary>
    private static HashSet<string> WordsOf(string text)
        => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(TextNorm.Key).Where(w => TextNorm.CountLetters(w) >= 3).ToHashSet();

    /// <summary>True when both sets hold at least four words and at least four, and at least 60 %, of the words are known.</summary>
    private static bool MostlyWordsOf(HashSet<string> words, HashSet<string> known)
    {
        // Fewer than four words on either side gives no verdict; this keeps short lines from
        // merging on a few common words.
        if (words.Count < 4 || known.Count < 4) return false;
        var n = words.Count(known.Contains);
        // With ten candidate words, six must appear among the known words, since both the 4
        // minimum and 60 % must hold.
        return n >= 4 && n >= words.Count * 0.6;
    }
}
