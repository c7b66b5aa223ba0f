using System.Globalization;
using System.Text;

namespace Quavefen.Core.Text;

/// <summary>Text canonicalization. Identity and configuration use <see cref="Key"/>; display remains <see cref="Clean"/>.</summary>
public static class TextNorm
{
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var sb = new StringBuilder(text.Length);
        var spacePending = false;
        // FormC first, so a letter with a combining accent becomes one char before mapping.
        foreach (var raw in text.Normalize(NormalizationForm.FormC))
        {
            char c = raw switch
            {
                '`' or '´' or '‘' or '’' or '‚' or '′' => '\'',
                '«' or '»' or '“' or '”' or '„' or '″' => '"',
                '–' or '—' or '−' => '-',
                '\t' or '\r' or '\n' or '\u00A0' or '\u2007' or '\u202F' => ' ',
                _ => raw,
            };
            // Soft hyphens, zero-width characters and the BOM vanish without leaving a space, so
            // split words rejoin.
            if (c is '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\uFEFF' || char.IsControl(c))
                continue;
            // Spaces are deferred: leading and trailing whitespace is dropped and each run
            // collapses to one space.
            if (c == ' ') { spacePending = sb.Length > 0; continue; }
            if (spacePending) { sb.Append(' '); spacePending = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Stable cross-language identity: casefold, diacritics removed, punctuation/spacing removed.</summary>
    public static string Key(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.ToLowerInvariant())
        {
            // ß becomes "ss" so "Straße" and "Strasse" give the same key.
            if (c == 'ß') { sb.Append("ss"); continue; }
            // Umlauts are kept as they are instead of being decomposed, so "schön" and "schon"
            // stay distinct keys.
            if (c is 'ä' or 'ö' or 'ü') { sb.Append(c); continue; }
            if (!char.IsLetterOrDigit(c))
                continue;
            // ASCII letters and digits pass through; other letters lose their accents, so "é"
            // becomes "e".
            if (c < 128) { sb.Append(c); continue; }
            foreach (var d in c.ToString().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(d) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(d))
                    sb.Append(d);
        }
        return sb.ToString();
    }

    // ── edit distance ──────────────────────────────────────────────────────

    /// <summary>Levenshtein distance with an early exit once it is certain to exceed <paramref name="max"/>.</summary>
    public static int Distance(ReadOnlySpan<char> a, ReadOnlySpan<char> b, int max = int.MaxValue)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // If the lengths differ by more than max, the distance must exceed max, so the loop is
        // skipped.
        if (Math.Abs(a.Length - b.Length) > max) return max + 1;

        // Rows up to 512 entries go on the stack; longer strings allocate on the heap to avoid
        // overflow.
        Span<int> prev = b.Length < 512 ? stackalloc int[b.Length + 1] : new int[b.Length + 1];
        Span<int> cur = b.Length < 512 ? stackalloc int[b.Length + 1] : new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int rowMin = cur[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                if (cur[j] < rowMin) rowMin = cur[j];
            }
            // Once the smallest value in a row exceeds max, later rows can only stay at or above
            // it, so this exits early.
            if (rowMin > max) return max + 1;
            var swap = prev; prev = cur; cur = swap;
        }
        return prev[b.Length];
    }

    /// <summary>0..1, where 1 means identical. Length-normalized so long lines do not dominate.</summary>
    public static double Similarity(string keyA, string keyB)
    {
        if (keyA.Length == 0 && keyB.Length == 0) return 1;
        // Example: "abcd" and "abed" give distance 1 over length 4, so a similarity of 0.75.
        int max = Math.Max(keyA.Length, keyB.Length);
        return 1 - (double)Distance(keyA, keyB) / max;
    }

    /// <summary>
    /// True when <paramref name="nextKey"/> is a progressive rewrite of <paramref name="previousKey"/>:
    /// either it extends the previous key prefix-wise, or its start is within a small edit distance
    /// of the previous key (for example "long hike" → "long one-day hike").
    /// </summary>
    public static bool IsGrowth(string previousKey, string nextKey, double tolerance = 0.12)
    {
        if (previousKey.Length == 0)
            return nextKey.Length > 0;
        if (nextKey.Length <= previousKey.Length)
            return false;
        if (nextKey.StartsWith(previousKey, StringComparison.Ordinal))
            return true;
        // Bounded edits within the previous caption; at least one change is always allowed.
        int maxChanges = Math.Max(1, (int)Math.Round(previousKey.Length * tolerance));
        // The previous key is compared with a prefix of next one char shorter, equal or longer,
        // which allows a single insert or delete near the end.
        for (int delta = -1; delta <= 1; delta++)
        {
            int old = previousKey.Length + delta;
            if (old > 0 && old <= nextKey.Length && Distance(previousKey, nextKey.AsSpan(0, old), maxChanges) <= maxChanges)
                return true;
        }
        return false;
    }

    /// <summary>True when two keys are likely the same on-screen line (overlay OCR jitter, punctuation drift).</summary>
    public static bool SameLine(string keyA, string keyB, double minSimilarity = 0.88)
    {
        if (keyA == keyB) return true;
        if (keyA.Length == 0 || keyB.Length == 0) return false;
        // Example: a 40-char longest key with 0.88 allows floor(4.8)=4 edits.
        int allowed = (int)Math.Floor(Math.Max(keyA.Length, keyB.Length) * (1 - minSimilarity));
        if (Math.Abs(keyA.Length - keyB.Length) > allowed) return false;
        return Distance(keyA, keyB, allowed) <= allowed;
    }

    public static int CountLetters(string s)
    {
        int n = 0;
        foreach (var c in s)
            if (char.IsLetter(c)) n++;
        return n;
    }

    /// <summary>True if the text ends like finished dialogue (terminal punctuation, ignoring closing quotes/brackets).</summary>
    public static bool EndsWithTerminal(string s)
    {
        // Scan from the end past spaces and closing quotes or brackets to the last real character.
        for (int i = s.Length - 1; i >= 0; i--)
        {
            var c = s[i];
            if (c is ' ' or '"' or '\'' or ')' or ']' or '»' or '«' or '”' or '“')
                continue;
            return c is '.' or '!' or '?' or '…' or '。' or '！' or '？';
        }
        // Empty text, or text made only of quotes and spaces, is not terminal.
        return false;
    }
}
