namespace Quavefen.Tts.Articulino;

/// <summary>The kind of a sentence, by its end mark and its first word.</summary>
public enum SentenceKind { Statement, Question, WhQuestion, Exclamation }

/// <summary>
/// The prosody of a line: its words (split on spaces, as the engine's tokens are), the accented
/// words with the main one, the kind of the last sentence, and each sentence's last word with its kind.
/// </summary>
public sealed record ProsodyPlan(string[] Words, IReadOnlyList<int> Accents, int Main, SentenceKind Kind,
    IReadOnlyList<(int Sent, SentenceKind Kind)> Endings);

/// <summary>
/// Plans accents the way German reads: in each sentence the last content word carries the
/// nuclear accent, and its first content word a lighter one. Function words are never accented.
/// </summary>
public static class ProsodyPlanner
{
    private static readonly HashSet<string> FunctionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "einem", "einer", "eines",
        "ich", "du", "er", "sie", "es", "wir", "ihr", "mich", "dich", "mir", "dir", "uns", "euch", "ihn", "ihm", "ihnen", "sich",
        "mein", "dein", "sein", "unser", "euer", "meine", "deine", "seine",
        "und", "oder", "aber", "doch", "denn", "dass", "weil", "wenn", "als", "ob", "so", "auch", "noch", "schon", "nur",
        "ist", "bin", "bist", "sind", "seid", "war", "hat", "habe", "hast", "haben", "wird", "werden", "kann", "muss", "will",
        "in", "im", "an", "am", "auf", "aus", "bei", "mit", "nach", "von", "vom", "zu", "zum", "zur", "für", "über", "unter", "um",
        "nicht", "ja", "nein", "mal", "da", "hier",
        "the", "a", "an", "and", "or", "but", "is", "are", "was", "be", "to", "of", "in", "on", "at", "for", "with",
        "i", "you", "he", "she", "it", "we", "they", "me", "him", "her", "us", "them", "my", "your", "not",
    };

    private static readonly HashSet<string> WhWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "wer", "wen", "wem", "wessen", "was", "wo", "wohin", "woher", "wann", "warum", "wieso", "weshalb", "wie",
        "welche", "welcher", "welches", "welchen", "womit", "wofür", "worüber", "worauf",
        "who", "what", "where", "when", "why", "how", "which",
    };

    /// <summary>Null when the text has no word with a letter in it.</summary>
    public static ProsodyPlan? Plan(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        static string Bare(string w) => new(w.Where(char.IsLetterOrDigit).ToArray());
        if (!words.Any(w => w.Any(char.IsLetter))) return null;

        var accents = new List<int>();
        var endings = new List<(int, SentenceKind)>();
        var main = -1;
        var start = 0;
        for (var i = 0; i < words.Length; i++)
        {
            var end = words[i].TrimEnd('"', '\'', ')', '»', '«', '“', '”');
            var last = i == words.Length - 1;
            if (!last && !(end.EndsWith('.') || end.EndsWith('!') || end.EndsWith('?') || end.EndsWith('…'))) continue;

            var kind = end.EndsWith('?') ? (WhWords.Contains(Bare(words[start])) ? SentenceKind.WhQuestion : SentenceKind.Question)
                : end.EndsWith('!') ? SentenceKind.Exclamation : SentenceKind.Statement;
            var content = Enumerable.Range(start, i - start + 1)
                .Where(k => Bare(words[k]) is { Length: > 0 } b && b.Any(char.IsLetter) && !FunctionWords.Contains(b)).ToList();
            if (content.Count > 0)
            {
                if (content.Count > 1) accents.Add(content[0]);
                accents.Add(content[^1]);
                main = content[^1];
            }
            endings.Add((i, kind));
            start = i + 1;
        }
        return new ProsodyPlan(words, accents, main, endings[^1].Item2, endings);
    }
}
