using System.Text.RegularExpressions;

namespace Quavefen.Tts.Articulino;

/// <summary>
/// Teilt fortlaufenden Text an Satzgrenzen in sprechbare Stuecke.
/// </summary>
public static partial class SentenceSplitter
{
    /// <summary>
    /// MaxChars counts characters and MinLetters counts letters only, as char.IsLetter defines
    /// them.
    /// </summary>
    public const int MaxChars = 180, MinLetters = 20;

    /// <summary>
    /// A sentence ends in one or more of .!?…:; plus any closing quotes or brackets, followed by
    /// whitespace or the end of the buffer; "3.5" does not split.
    /// </summary>
    [GeneratedRegex(@"(.+?[.!?…:;]+[""')\]]*)(?:\s+|$)", RegexOptions.Singleline)]
    private static partial Regex SentenceRx();

    /// <returns>Fertige Textstuecke und der noch nicht verarbeitete Rest (bei
    /// <paramref name="final"/> = true leer).</returns>
    public static (List<string> Sentences, string Remainder) Split(string buffer, bool final)
    {
        var sentences = new List<string>();
        int cut = 0;
        foreach (Match m in SentenceRx().Matches(buffer))
        {
            // While streaming, a match that ends exactly at the buffer end without whitespace
            // after it may still grow, so it stays in the remainder.
            if (m.Index + m.Length == buffer.Length && !final
                && buffer.Length > 0 && !char.IsWhiteSpace(buffer[^1]))
                break; // Satz am Pufferende evtl. noch nicht fertig
            sentences.Add(m.Groups[1].Value.Trim());
            cut = m.Index + m.Length;
        }
        var remainder = buffer[cut..];
        if (final && remainder.Trim().Length > 0) { sentences.Add(remainder.Trim()); remainder = ""; }

        // Mergen bis mindestens MinLetters Buchstaben.
        var merged = new List<string>();
        foreach (var s in sentences)
        {
            // A short sentence absorbs the next one; the check looks at the merged piece, so
            // several short ones can join.
            if (merged.Count > 0 && merged[^1].Count(char.IsLetter) < MinLetters)
                merged[^1] += " " + s;
            else
                merged.Add(s);
        }
        if (merged.Count > 0 && !final && merged[^1].Count(char.IsLetter) < MinLetters)
        {
            // Zu kurzes letztes Stueck zurueckhalten, bis mehr Text kommt.
            remainder = merged[^1] + " " + remainder;
            merged.RemoveAt(merged.Count - 1);
        }

        // Zu lange Saetze an Komma oder Leerzeichen teilen.
        var chunks = new List<string>();
        foreach (var s in merged)
        {
            var rest = s;
            while (rest.Length > MaxChars)
            {
                // Searches backwards only within indices 60 to 179; a split at a comma keeps the
                // comma on the left piece.
                int j = rest.LastIndexOf(", ", MaxChars - 1, 120, StringComparison.Ordinal);
                j = j > 0 ? j + 1 : rest.LastIndexOf(' ', MaxChars - 1, 120);
                // With no comma or space in that window, the piece stays longer than MaxChars.
                if (j <= 0) break;
                chunks.Add(rest[..j].Trim());
                rest = rest[j..].Trim();
            }
            chunks.Add(rest);
        }
        return (chunks, remainder);
    }
}
