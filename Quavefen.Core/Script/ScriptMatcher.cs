using Quavefen.Core.Text;

namespace Quavefen.Core.Script;

/// <summary>
/// Finds the script line behind a committed string. Exact match after
/// normalisation; otherwise a line the string is the start of, or one that
/// reads nearly the same. Ties between different lines are refused rather
/// than guessed.
/// </summary>
// One instance is shared by every thread of a game, and repeated lines are the
// norm, so results are memoised.
public sealed class ScriptMatcher
{
    public GameScript Script => _script;

    private readonly GameScript _script;
    // Sorted normalised keys → lines, for exact lookup and prefix search.
    private readonly string[] _keys;
    private readonly ScriptLine[] _byKey;
    private readonly Dictionary<string, ScriptLine?> _memo = new();

    // Answers to Contains, memoised: the same strings are asked again and again.
    private readonly Dictionary<string, bool> _known = new();

    public ScriptMatcher(GameScript script)
    {
        _script = script;
        // Lines whose text normalises to nothing are left out and can never be matched.
        var keyed = script.Lines.Select(l => (Key: TextNorm.Key(l.Text), Line: l))
                                .Where(p => p.Key.Length > 0).OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
        _keys = keyed.Select(p => p.Key).ToArray();
        _byKey = keyed.Select(p => p.Line).ToArray();
    }

    public ScriptLine? Find(string text, string? speaker = null)
    {
        var key = TextNorm.Key(text);
        if (key.Length == 0) return null;
        // Shared by every thread of the game, so the memo is locked.
        var memoKey = speaker + "\n" + key;
        lock (_memo) if (_memo.TryGetValue(memoKey, out var hit)) return hit;
        var found = Lookup(key, speaker);
        // Clearing everything once past 4096 entries keeps the cost bounded; only the speed of
        // later lookups is lost.
        lock (_memo) { if (_memo.Count > 4096) _memo.Clear(); _memo[memoKey] = found; }  // a hook feed must not grow without bound; a miss rescans
        return found;
    }

    /// <summary>
    /// Whether a commit carries any script line at all.
    /// </summary>
    public bool Contains(string text)
    {
        var key = TextNorm.Key(text);
        if (key.Length == 0) return false;
        lock (_known) if (_known.TryGetValue(key, out var hit)) return hit;
        var result = ContainsKey(key);
        lock (_known) { if (_known.Count > 4096) _known.Clear(); _known[key] = result; }
        return result;
    }

    /// The smallest number of letters a partial string needs before it may
    /// match a line it does not equal; shorter fragments lie inside too many lines.
    public const int MinPrefixLetters = 12;

    private bool ContainsKey(string key)
    {
        int i = LowerBound(key);
        if (i < _keys.Length && _keys[i] == key) return true;
        var letters = TextNorm.CountLetters(key);
        // With LowerBound, only the first key at or after the string needs testing: if any key
        // starts with it, that one does.
        if (letters >= 6 && i < _keys.Length && _keys[i].StartsWith(key, StringComparison.Ordinal)) return true;
        // Below this, a short string is ordinary text found inside many lines.
        if (letters < MinPrefixLetters) return false;
        // A linear scan over every key, reached only on a miss for strings of 12 letters or more,
        // which the memo then stores.
        for (int k = 0; k < _keys.Length; k++)
        {
            var candidate = _keys[k];
            if (candidate.Length >= key.Length && candidate.Contains(key, StringComparison.Ordinal)) return true;
            // The committed string folded more than one line together.
            if (candidate.Length < key.Length && candidate.Length * 2 >= key.Length
                && candidate.Length >= MinPrefixLetters
                && key.Contains(candidate, StringComparison.Ordinal)) return true;
            // Nearly the same wording and length; long strings allow a looser match.
            if (Math.Abs(candidate.Length - key.Length) <= key.Length / 8 + 1 && TextNorm.SameLine(candidate, key, 0.88)) return true;
            // Strings of 40 or more may differ in length by a fifth, so 100 letters allow 20,
            // against the 13 of the rule above.
            if (key.Length >= 40 && Math.Abs(candidate.Length - key.Length) <= key.Length / 5
                && TextNorm.SameLine(candidate, key, 0.80)) return true;
        }
        return false;
    }

    private ScriptLine? Lookup(string key, string? speaker)
    {
        int i = LowerBound(key);
        var prefix = new List<ScriptLine>();
        // At most 64 prefix candidates are gathered, and more than one different text among them
        // is refused in Pick.
        for (int k = i; k < _keys.Length && _keys[k].StartsWith(key, StringComparison.Ordinal) && prefix.Count < 64; k++)
            prefix.Add(_byKey[k]);
        bool strongEnoughForNearby = TextNorm.CountLetters(key) >= MinPrefixLetters;
        var exact = new List<ScriptLine>();
        // The keys are sorted, so equal keys sit together starting at i.
        for (int k = i; k < _keys.Length && _keys[k] == key; k++) exact.Add(_byKey[k]);
        if (exact.Count > 0)
        {
            return Pick(exact, speaker);
        }

        // Lines the key is the start of; capped above, and only for a key long enough.
        if (prefix.Count > 0 && strongEnoughForNearby) return Pick(prefix, speaker);
        // A short key has no exact match, and prefix and nearby matching both need 12 letters, so
        // it matches nothing.
        if (!strongEnoughForNearby) return null;
        ScriptLine? nearby = null;
        int nearbyFamilies = 0;
        for (int k = 0; k < _keys.Length; k++)
        {
            if (Math.Abs(_keys[k].Length - key.Length) <= key.Length / 8 + 1
                && TextNorm.SameLine(_keys[k], key, 0.88))
            {
                // Counts changes of text between consecutive hits, so two near lines with
                // different wording refuse the match, while copies of one line count once.
                if (nearby is null || _byKey[k].Text != nearby.Text) nearbyFamilies++;
                nearby = _byKey[k];
            }
        }
        return nearbyFamilies == 1 ? nearby : null;
    }

    private static ScriptLine? Pick(List<ScriptLine> candidates, string? speaker)
    {
        // Several lines may share the same spelling; the speaker, when known,
        // tells them apart.
        if (speaker is not null)
        {
            var bySpeaker = candidates.Where(c => string.Equals(c.Speaker, speaker, StringComparison.OrdinalIgnoreCase)).ToList();
            // A speaker that matches none of the candidates is ignored rather than rejecting them
            // all.
            if (bySpeaker.Count > 0) candidates = bySpeaker;
        }
        // Different text or different speakers are refused rather than guessed.
        if (candidates.Select(c => c.Text).Distinct().Count() > 1) return null;
        // Speaker names are compared ignoring case, matching the filter above.
        if (candidates.Select(c => c.Speaker ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) return null;
        return candidates[0];
    }

    // First key >= key.
    private int LowerBound(string key)
    {
        int lo = 0, hi = _keys.Length;
        // Ordinal comparison, matching the ordinal sort of the keys; any other comparer would
        // break the binary search.
        while (lo < hi) { int mid = (lo + hi) >> 1; if (string.CompareOrdinal(_keys[mid], key) < 0) lo = mid + 1; else hi = mid; }
        return lo;
    }
}
