using System.Text.RegularExpressions;

namespace Quavefen.Core.Text;

public readonly record struct LabelParse(string? Speaker, string Body, LabelStyle Style)
{
    public bool HasSpeaker => Speaker is not null;
}

/// <summary>
/// Finds "NAME: text" on subtitle captions. Conservative: a false positive lets the engine guess
/// a voice for what is really a heading, so the test is strict — only a label that *looks like a
/// person* counts.
/// </summary>
public static partial class SpeakerLabelParser
{
    // Bracketed labels: [Name], (Name), <Name>, 【Name】, 「Name」, optionally followed by a colon.
    [GeneratedRegex(@"^\s*(?:\[(?<n>[^\[\]]{1,40})\]|\((?<n>[^()]{1,40})\)|<(?<n>[^<>]{1,40})>|【(?<n>[^【】]{1,40})】|「(?<n>[^「」]{1,40})」)\s*:?\s*(?<b>\S.*)$", RegexOptions.Singleline)]
    private static partial Regex BracketRx();

    // "NAME: dialogue". The colon must be followed by whitespace and then text.
    [GeneratedRegex(@"^\s*(?<n>[^\s:][^:\n]{0,39}?)\s*[:\uFF1A]\s+(?<b>\S.*)$", RegexOptions.Singleline)]
    private static partial Regex ColonRx();

    // "NAME - line": up to three capitalized words, then a dash, guillemet or ">>" surrounded by spaces.
    [GeneratedRegex(@"^\s*(?<n>[A-ZÄÖÜ][^\s\-–—»>:]{0,20}(?:\s[A-ZÄÖÜ][^\s\-–—»>:]{0,20}){0,2})\s+(?:[-–—]|»|>>)\s+(?<b>\S.*)$", RegexOptions.Singleline)]
    private static partial Regex DashRx();

    /// <summary>
    /// The order matters: bracket, then colon, then dash. The first pattern whose name passes
    /// LooksLikeName wins.
    /// </summary>
    public static LabelParse Parse(string text)
    {
        text = text.Trim();
        // Text shorter than three characters cannot hold a label plus a body.
        if (text.Length < 3)
            return new LabelParse(null, text, LabelStyle.None);

        var m = BracketRx().Match(text);
        if (m.Success && LooksLikeName(m.Groups["n"].Value, bracketed: true, out var who))
            return new LabelParse(who, m.Groups["b"].Value.Trim(), LabelStyle.Bracket);

        m = ColonRx().Match(text);
        if (m.Success && LooksLikeName(m.Groups["n"].Value, false, out who))
            return new LabelParse(who, StripQuotes(m.Groups["b"].Value.Trim()), LabelStyle.Colon);

        m = DashRx().Match(text);
        // The dash form also needs at least two characters, because a single capital before a dash
        // is too often not a speaker.
        if (m.Success && LooksLikeName(m.Groups["n"].Value, false, out who) && who.Length >= 2)
            return new LabelParse(who, StripQuotes(m.Groups["b"].Value.Trim()), LabelStyle.Dash);

        return new LabelParse(null, text, LabelStyle.None);
    }

    /// <summary>One caption that wrapped over several lines. If the first line is a speaker's name alone and the rest is dialogue, the name is the label; otherwise the lines are joined and parsed as one.</summary>
    public static LabelParse ParseLines(IReadOnlyList<string> lines)
    {
        if (lines.Count >= 2)
        {
            // A trailing ASCII or full-width colon on the name line is dropped before the name
            // test.
            var head = lines[0].Trim().TrimEnd(':', '：').Trim();
            var body = string.Join(" ", lines.Skip(1)).Trim();
            // The body needs at least six letters, and the head must not end like a sentence, so
            // two short lines of dialogue are not split into name and text.
            if (TextNorm.CountLetters(body) >= 6 && LooksLikeName(head, false, out var who) && !TextNorm.EndsWithTerminal(head))
                return new LabelParse(who, body, LabelStyle.Line);
        }
        // Lines are joined with spaces, so a "NAME:" line followed by dialogue still reaches
        // ColonRx.
        return Parse(string.Join(" ", lines));
    }

    public static bool LooksLikeName(string candidate, out string name) => LooksLikeName(candidate, false, out name);

    public static bool LooksLikeName(string candidate, bool bracketed, out string name)
    {
        name = candidate.Trim().Trim('"', '\'', '„', '“', '*');
        // The length limit is applied after trimming quotes and asterisks.
        if (name.Length < 1 || name.Length > 32)
            return false;
        // Excluded words are checked with a trailing period removed, so "Hinweis." is rejected as
        // well.
        if (NotSpeakers.Contains(name.TrimEnd('.')))
            return false;

        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 4)
            return false;

        // Every character has to plausibly belong to a personal name.
        int letters = 0, capitalised = 0;
        foreach (var w in words)
        {
            if (w.Length == 0)
                continue;
            // Digit- or '#'-led words and name particles count as capitalised, for labels like
            // "Guard #2" or "Ludwig von Stein".
            if (char.IsUpper(w[0]) || char.IsDigit(w[0]) || w[0] == '#' || NameParticles.Contains(w))
                capitalised++;
            foreach (var ch in w)
            {
                if (char.IsLetter(ch))
                    letters++;
                else if (!(char.IsDigit(ch) || ch is '#' or '\'' or '-' or '’'))
                {
                    // A period is fine on initials and on titles, but "sure.2" must not pass.
                    if (ch == '.' && (TitlesWithPeriod.Contains(w) || w.Length <= 3 && w.EndsWith('.')))
                        continue;
                    // Any other symbol (comma, slash, '!') means this is not a name.
                    return false;
                }
            }
        }
        // Bracketed labels may have a single letter, as in "[A]"; unbracketed ones need at least
        // two.
        if (letters < 2 && !(bracketed && letters >= 1))
            return false;
        // Unbracketed labels must start with an uppercase letter.
        if (!char.IsUpper(name[0]) && !bracketed)
            return false;
        // An unbracketed label with uncapitalised words is only accepted when it has at least three words,
        // starts and ends with a capitalised word, and every word between is capitalised, a name particle
        // or looks like an inflected article or adjective.
        if (!bracketed && capitalised < words.Length
            && !(words.Length >= 3 && char.IsUpper(words[0][0]) && char.IsUpper(words[^1][0])
                 && words.Skip(1).Take(words.Length - 2).All(w => char.IsUpper(w[0]) || NameParticles.Contains(w)
                     || w.Length >= 3 && (w.EndsWith('e') || w.EndsWith("en") || w.EndsWith("er") || w.EndsWith("es") || w.EndsWith("em")))))
            return false;
        // A label starting with a digit is rejected after all the counting, even when bracketed.
        if (char.IsDigit(name[0]))
            return false;

        // The returned name is case-normalized, and it is set only on success.
        name = NormalizeName(name);
        return true;
    }

    /// <summary>Some labels come in all caps — MARWICK, DER HÄNDLER — or all lowercase. Only such a label is touched:
    /// each word then gets a capital and a lowercase tail. Mixed-case labels keep their case.</summary>
    public static string NormalizeName(string name)
    {
        // collapse runs of spaces
        name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // An all-caps label needs at least one letter. With no letters at all, noCase is vacuously
        // true, but recasing then changes nothing.
        bool shout = name.Any(char.IsLetter) && name.Where(char.IsLetter).All(char.IsUpper);
        bool noCase = name.Where(char.IsLetter).All(char.IsLower);
        if (!shout && !noCase)
            return name;

        var words = name.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            var w = words[i].ToLowerInvariant();
            // Lowercase the whole word, then capitalise the first letter: "HÄNDLER" becomes
            // "Händler".
            words[i] = w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..];
            // the letter after an apostrophe is capitalised too: O'brien becomes O'Brien
            int p = words[i].IndexOf('\'');
            // Only the first apostrophe is handled, and only when it is neither first nor last.
            if (p > 0 && p + 1 < words[i].Length)
                words[i] = words[i][..(p + 1)] + char.ToUpperInvariant(words[i][p + 1]) + words[i][(p + 2)..];
        }
        return string.Join(' ', words);
    }

    /// <summary>Drops quotes wrapped around the whole line: SARAH: "It's fine."</summary>
    private static string StripQuotes(string body)
    {
        // Only a matching open/close pair around the whole body is stripped; a lone quote stays.
        if (body.Length >= 2)
        {
            var f = body[0];
            var l = body[^1];
            // The German „…“ form also accepts a straight closing quote, because captions mix the
            // two.
            if (f == '"' && l == '"' || f == '„' && (l == '“' || l == '"') || f == '“' && l == '”' || f == '»' && l == '«')
                return body[1..^1].Trim();
        }
        return body;
    }

    // Words that look exactly like names once capitalized but are almost never speakers.
    private static readonly HashSet<string> NotSpeakers = new(StringComparer.OrdinalIgnoreCase)
    {
        "hinweis", "tipp", "tip", "achtung", "warnung", "warning", "quest", "aufgabe", "ziel", "objective", "objectives",
        "note", "hint", "info", "information", "level", "score", "health", "gold", "time", "zeit", "punkte", "points",
        "kapitel", "chapter", "ort", "location", "item", "items", "gegenstand", "neu", "new", "status", "fehler", "error",
        "achievement", "erfolg", "belohnung", "reward", "mission", "task", "hp", "mp", "xp", "exp", "lvl", "datum", "date",
        "tag", "day", "woche", "week", "ps", "p.s", "z.b", "bsp", "beispiel", "example", "frage", "question", "antwort",
        "answer", "option", "optionen", "options", "menu", "menü", "inventar", "inventory", "geld", "money", "preis",
        "price", "kosten", "cost", "schwierigkeit", "difficulty", "version", "loading", "laden", "lädt", "speichern",
        "save", "spielstand", "credits", "control", "controls", "steuerung", "taste", "key", "press", "drücke", "drücken",
        // discourse openers and interjections that fit every name rule and can sit directly in front of a colon
        "also", "aber", "und", "oder", "denn", "doch", "nun", "so", "dann", "ja", "nein", "yes", "no", "ok", "okay",
        "wow", "hey", "hallo", "hello", "hi", "achso", "tja", "nun gut", "na gut", "well", "but", "and", "then",
        // articles, pronouns, question words and other function words
        "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "einem", "einer", "kein", "keine",
        "the", "a", "an", "ich", "du", "er", "sie", "es", "wir", "ihr", "mein", "meine", "dein", "deine", "sein", "seine",
        "unser", "i", "you", "he", "she", "it", "we", "they", "my", "your", "his", "her", "our", "this", "that", "these", "those",
        "was", "wer", "wie", "wo", "warum", "wann", "what", "who", "how", "why", "where", "when", "hier", "dort", "jetzt",
        "here", "there", "now", "nicht", "not", "bitte", "please", "danke", "thanks", "wenn", "if", "weil", "because",
        "dieser", "diese", "dieses", "jeder", "alle", "man", "mir", "mich", "dir", "dich", "uns", "euch", "ihm", "ihn",
    };

    /// <summary>
    /// This comparison is case-sensitive: only lowercase particles count, since capitalised words
    /// already pass.
    /// </summary>
    private static readonly HashSet<string> NameParticles = new(StringComparer.Ordinal) { "von", "van", "de", "der", "den", "la", "le", "of", "the", "da", "di", "du", "al", "bin", "el", "zu", "y", "dos" };
    private static readonly HashSet<string> TitlesWithPeriod = new(StringComparer.OrdinalIgnoreCase) { "dr.", "prof.", "mr.", "mrs.", "ms.", "st.", "sgt.", "lt.", "cpt.", "capt.", "hr.", "fr.", "jr.", "sr.", "col.", "gen." };
}
