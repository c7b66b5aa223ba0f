using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavefen.Tts.Articulino;

/// <summary>
/// Zeichenkodierung: jedes Zeichen aus <see cref="Charset"/> bekommt seinen Index + 1 als Id,
/// die 0 bleibt frei.
/// <para>Kein Phonemizer: das Modell liest Graphem fuer Graphem.</para>
/// </summary>
public static partial class Letters
{
    /// <summary>
    /// Each id is the character's position in this string plus 1, so reordering or inserting
    /// characters shifts every id after that point.
    /// </summary>
    public const string Charset = " abcdefghijklmnopqrstuvwxyzäöüß.,?!-'\":;()0123456789";

    /// <summary>0 = Deutsch, 1 = Englisch.</summary>
    public const int De = 0, En = 1;

    /// <summary>Sprachtags als Zeichen aus der Private Use Area, damit sie die Normalisierung
    /// ueberstehen.</summary>
    public const char TagEn = '\uE000', TagEnEnd = '\uE001', TagDe = '\uE002', TagDeEnd = '\uE003';

    /// <summary>
    /// Never contains id 0.
    /// </summary>
    private static readonly Dictionary<char, int> Id = Charset
        .Select((c, i) => (c, i + 1)).ToDictionary(x => x.Item1, x => x.Item2);

    /// <summary>Je Id: Buchstabe oder Ziffer. Index 0 ist frei.</summary>
    public static readonly bool[] IsLetter = new[] { false }.Concat(
        Charset.Select(char.IsLetterOrDigit)).ToArray();

    /// <summary>
    /// Indexed by id like IsLetter, with length Charset.Length + 1.
    /// </summary>
    public static readonly bool[] IsPause = new[] { false }.Concat(
        Charset.Select(c => ".,?!-:;".Contains(c))).ToArray();

    /// <summary>
    /// Matches [de], [en], [/de] and [/en] in any case.
    /// </summary>
    [GeneratedRegex(@"\[(/?)(de|en)\]", RegexOptions.IgnoreCase)]
    private static partial Regex TagRx();

    public static string ProtectTags(string text) =>
        TagRx().Replace(text, m => m.Groups[1].Value == "/"
            ? (m.Groups[2].Value.Equals("en", StringComparison.OrdinalIgnoreCase) ? TagEnEnd : TagDeEnd).ToString()
            : (m.Groups[2].Value.Equals("en", StringComparison.OrdinalIgnoreCase) ? TagEn : TagDe).ToString());

    /// <summary>Typografische Zeichen und einige Sonderbuchstaben auf Zeichen des Charsets
    /// abbilden.</summary>
    private static readonly Dictionary<char, string> Replace = new()
    {
        ['’'] = "'", ['‘'] = "'", ['`'] = "'", ['´'] = "'",
        ['“'] = "\"", ['”'] = "\"", ['„'] = "\"", ['«'] = "\"", ['»'] = "\"",
        ['–'] = "-", ['—'] = "-", ['…'] = ".",
        ['ø'] = "ö", ['æ'] = "ä", ['ð'] = "d", ['þ'] = "th",
    };

    /// <summary>Liefert Zeichen-Ids und je Zeichen die Sprache. <paramref name="language"/> gilt
    /// ausserhalb von Sprachtags.</summary>
    public static (List<int> Ids, List<int> Lang) Encode(string text, int language = De)
    {
        // Tags become private-use characters first, so Normalize cannot remove them along with
        // other unknown characters.
        text = ProtectTags(text);
        int space = Id[' '];
        var ids = new List<int>(text.Length);
        var lang = new List<int>(text.Length);
        int cur = language;
        var part = new StringBuilder();

        void Flush()
        {
            if (part.Length == 0) return;
            var seg = part.ToString(); part.Clear();
            var norm = Normalize(seg);
            // Whitespace is checked on the raw segment, because Normalize removes leading and
            // trailing spaces.
            if (norm.Length == 0)
            {
                if (ids.Count > 0 && ids[^1] != space && seg.Any(char.IsWhiteSpace)) { ids.Add(space); lang.Add(cur); }
                return;
            }

            // Leerzeichen an Segmentgrenzen erhalten, ohne sie zu verdoppeln.
            if (ids.Count > 0 && char.IsWhiteSpace(seg[0]) && ids[^1] != space)
            {
                ids.Add(space); lang.Add(cur);
            }
            foreach (var c in norm) { ids.Add(Id[c]); lang.Add(cur); }
            if (char.IsWhiteSpace(seg[^1])) { ids.Add(space); lang.Add(cur); }
        }

        foreach (var c in text)
        {
            if (c == TagEn) { Flush(); cur = En; continue; }
            // Any closing tag returns to the caller's language, not to the enclosing tag, so
            // nested tags do not stack.
            if (c == TagEnEnd || c == TagDeEnd) { Flush(); cur = language; continue; }
            if (c == TagDe) { Flush(); cur = De; continue; }
            part.Append(c);
        }
        Flush();

        // Abschliessende Leerzeichen entfernen.
        while (ids.Count > 0 && ids[^1] == space) { ids.RemoveAt(ids.Count - 1); lang.RemoveAt(lang.Count - 1); }

        // Ids and Lang always have the same length, one language entry per id.
        return (ids, lang);
    }

    /// <summary>Kleinschreibung, Umlaute, sonst Diakritika abfallen lassen (wie "cafe").</summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch0 in text.ToLowerInvariant())
        {
            var ch = Replace.TryGetValue(ch0, out var r) ? r : ch0.ToString();
            foreach (var c in ch)
            {
                // Zeichen ausserhalb des Charsets zerlegen und Diakritika verwerfen;
                // Umlaute und ß bleiben unberuehrt.
                var append = c.ToString();
                // Only characters outside the charset are decomposed; FormKD would turn ä into a
                // plus a combining mark, which is then dropped. Example: é becomes e.
                if (!Id.ContainsKey(c) && "äöüß".IndexOf(c) < 0)
                    append = new string(
                        c.ToString().Normalize(NormalizationForm.FormKD)
                        .Where(x => CharUnicodeInfo.GetUnicodeCategory(x) != UnicodeCategory.NonSpacingMark)
                        .ToArray());
                foreach (var x in append)
                    if (Id.ContainsKey(x)) sb.Append(x);
                    else if (char.IsWhiteSpace(x)) sb.Append(' ');
                // Alles andere faellt weg.
            }
        }
        // Collapses runs of spaces and trims both ends; text with no known characters gives an
        // empty string.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
