using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Quavefen.Tts.Frontend;

/// <summary>
/// Converts raw German text into a plain-German string that is equal to
/// what a native speaker would read aloud, before it reaches the phonemizer.
///
/// Deterministic rules only: one left-to-right pass per character class
/// (symbols, units, math, numbers, abbreviations, letters), with the rule
/// tables in JSON files embedded next to this file and no runtime model or
/// network access.
///
/// Pipeline order:
/// clean symbols -> units -> math symbols -> numbers -> abbreviations ->
/// spell out single letters and acronyms -> whitespace.
/// </summary>
public static partial class GermanFrontend
{
    private const string Months = "Januar|Februar|März|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember";
    private const string Weekdays = "Montag|Dienstag|Mittwoch|Donnerstag|Freitag|Samstag|Sonntag";

    private static readonly string[] MonthNames = Months.Split('|');

    /// <summary>Runs the full normalization pipeline.</summary>
    public static string Normalize(string text)
    {
        // Null, empty and whitespace-only input returns an empty string, so the stages never
        // receive null.
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        string result = CleanSymbols(text);
        result = ExpandUnits(result);
        result = MathSymbols(result);
        result = Numbers(result);
        result = ExpandAbbreviations(result);
        result = SpellOutLetters(result);
        // Only a slash between two letters becomes a space ("und/oder" -> "und oder"). The
        // lookarounds exclude digits and underscores, and by this point fractions have already
        // been read out by Numbers.
        result = WordSlashRx().Replace(result, " ");
        result = MultiSpaceRx().Replace(result, " ");
        // Replacements earlier in the pipeline pad their output with spaces, so a space left in
        // front of a comma or period is removed here. "Liter ," becomes "Liter,".
        return SpaceBeforePunctRx().Replace(result, "$1").Trim();
    }

    [GeneratedRegex(@"(?<=[^\W\d_])[ \t]*/[ \t]*(?=[^\W\d_])")]
    private static partial Regex WordSlashRx();

    [GeneratedRegex(@"[ \t]{2,}")]
    private static partial Regex MultiSpaceRx();

    [GeneratedRegex(@"[ \t]+([,.;:!?])")]
    private static partial Regex SpaceBeforePunctRx();

    // ---------------------------------------------------------------
    // Symbols (emoji, smileys, arrows, markup)
    // ---------------------------------------------------------------

    [GeneratedRegex("(?:\\uD83C[\\uDC00-\\uDFFF]|\\uD83D[\\uDC00-\\uDFFF]|\\uD83E[\\uDC00-\\uDEFF]|[☀-➿⬀-⯿\uFE0E\uFE0F\u200D\u20E3〰〽])+")]
    private static partial Regex EmojiRx();

    [GeneratedRegex(@"(?<![\w])(?:[:;=][-'o^]?[)(\][DPpOo3|/\\]+|[xX]D+|\^\^|<3)(?=\s|$|[.,!?])")]
    private static partial Regex SmileyRx();

    [GeneratedRegex(@"[ \t]*(?:[←-⇿⟵-⟿]|->|=>)[ \t]*")]
    private static partial Regex ArrowRx();

    /// <summary>Removes emoji and smileys (a comma where they separate two
    /// sentences), turns arrows into a pause and strips markup characters.</summary>
    public static string CleanSymbols(string text)
    {
        static string Drop(Match m)
        {
            string before = m.Result("$`").TrimEnd();
            string after = m.Result("$'").TrimStart();
            // An emoji or smiley between a word and a capitalized word is read as a sentence break
            // and becomes ", ". Anywhere else it becomes a plain space. "Super 😀 Morgen" ->
            // "Super, Morgen".
            return before.Length > 0 && char.IsLetterOrDigit(before[^1]) && after.Length > 0 && char.IsUpper(after[0])
                ? ", "
                : " ";
        }

        text = EmojiRx().Replace(text, Drop);
        text = SmileyRx().Replace(text, Drop);
        text = ArrowRx().Replace(text, ", ");
        // Markup is stripped only after the smiley rule, because ";-)" and "xD" would not match
        // once characters were removed. "_" and "~" become spaces so the words they join stay
        // apart.
        return text.Replace("*", "").Replace("_", " ").Replace("~", " ");
    }

    // ---------------------------------------------------------------
    // Units / currencies
    // ---------------------------------------------------------------

    private sealed record Unit(string Singular, string Plural,
                               string Gender, bool NeedsSpace);

    /// <summary>
    /// The tables are parsed once, on first use. Each JSON entry is an array: singular, plural,
    /// gender, and a 1/0 flag that says whether the unit needs a space.
    /// </summary>
    private static readonly Lazy<(Dictionary<string, Unit> Table, Regex Token)> UnitRules = new(() =>
    {
        using var stream = OpenData("units.json");
        using var doc = JsonDocument.Parse(stream);
        var table = new Dictionary<string, Unit>(StringComparer.Ordinal);
        foreach (var pair in doc.RootElement.GetProperty("units").EnumerateObject())
        {
            var fields = pair.Value;
            table[pair.Name] = new Unit(
                fields[0].GetString()!, fields[1].GetString()!,
                fields[2].GetString()!, fields[3].GetInt32() == 1);
        }

        // Longest keys first inside a single alternation so that a longer
        // unit ("km") wins over its prefix ("m").
        string alternation = string.Join("|", table.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));

        // The lookbehind stops a match from starting inside a longer number or word. The lookahead
        // stops "m" from matching the start of "Meter" or "m²", which MathSymbols reads later.
        // Group 1 can be a range ("10-20"), group 4 a "per" unit ("km/h").
        var token = new Regex(
            $@"(?<![\w.,])(-?\d+(?:[.,]\d+)*(?:\s?[-–]\s?\d+(?:[.,]\d+)*)?)(\s?)({alternation})(?:/({alternation}))?(?![\wÀ-ɏ²³])",
            RegexOptions.Compiled);

        return (table, token);
    });

    private static readonly HashSet<string> Dative = new() { "in", "mit", "nach", "vor", "seit", "bei", "von", "aus",
                                                             "zu", "binnen", "innerhalb", "ab", "unter" };
    private static readonly HashSet<string> Accusative = new() { "für", "durch", "gegen", "ohne", "um", "über", "auf" };

    [GeneratedRegex(@"([$€£¥])\s?(\d+(?:[.,]\d+)*)")]
    private static partial Regex CurrencyFirstRx();

    [GeneratedRegex(@"(\w+)\s*$")]
    private static partial Regex LastWordRx();

    /// <summary>Indefinite article for "one" of a unit, declined by the
    /// preposition right before it.</summary>
    private static string Article(string gender, string before)
    {
        var last = LastWordRx().Match(before);
        // Only the word directly before the quantity picks the case. With no word before it, the
        // lookup key is empty and the nominative form is used.
        string word = last.Success ? last.Groups[1].Value.ToLowerInvariant() : string.Empty;
        if (Dative.Contains(word))
            return gender == "f" ? "einer" : "einem";
        if (Accusative.Contains(word))
            return gender switch
            {
                "f" => "eine",
                "m" => "einen",
                _ => "ein",
            };
        // No governing preposition means the nominative: "eine" for feminine units, "ein"
        // otherwise.
        return gender == "f" ? "eine" : "ein";
    }

    /// <summary>Verbalizes a matched quantity: "1 l" -> "ein Liter",
    /// "mit 1 l" -> "mit einem Liter", "10 km" -> "10 Kilometer",
    /// "2,50 m" -> "zwei Meter fünfzig".</summary>
    public static string ExpandUnits(string text)
    {
        // Every alternative requires a digit, so digit-free texts (the
        // vast majority) skip the big alternation regex outright.
        if (!text.Any(char.IsDigit))
            return text;

        var (table, token) = UnitRules.Value;

        // "€5" -> "5 €".
        text = CurrencyFirstRx().Replace(text, "$2 $1");

        return token.Replace(text, m =>
        {
            string qty = m.Groups[1].Value;
            string space = m.Groups[2].Value;
            string name = m.Groups[3].Value;
            string? per = m.Groups[4].Success ? m.Groups[4].Value : null;
            // The alternation is built only from table keys, so group 3 always names an existing
            // entry and this lookup cannot miss.
            Unit unit = table[name];

            // Units flagged as needing a space stay untouched when written
            // directly after the number.
            if (unit.NeedsSpace && space.Length == 0)
                return m.Value;

            // No expansion when the token stands inside a join: "3 m-Grenze".
            int end = m.Index + m.Length;
            // Only single-letter units are protected here. "3 m-Grenze" keeps its "m", while a
            // longer unit followed by a hyphen is still expanded.
            if (name.Length == 1 && end < text.Length && text[end] == '-')
                return m.Value;

            string before = text[..m.Index];   // preceding context for case/article
            string sing;
            // This reading is used only for "m" with exactly two decimals and no "per" unit. "2,50
            // m" gives whole = 2 and cents = 50 -> "zwei Meter fünfzig". "1,05 m" gives cents = 5
            // -> article + " Meter fünf". "3,00 m" drops the cents: "drei Meter".
            if (name == "m" && per is null && Regex.IsMatch(qty, @"^\d+,\d\d$"))
            {
                // Quantity reading: "2,50 m" = 2 Meter 50 (Zentimeter).
                var parts = qty.Split(',');
                int whole = int.Parse(parts[0]), cents = int.Parse(parts[1]);
                string first = whole == 1 ? Article("m", before) : GermanNumbers.Cardinal(whole);
                return first + " Meter" + (cents > 0 ? " " + GermanNumbers.Cardinal(cents) : string.Empty);
            }

            // "-1" also counts as one. "1,0" and "01" do not, and they keep the plural.
            bool isOne = qty.TrimStart('-') == "1";

            sing = (isOne ? unit.Singular : unit.Plural) + (per is null ? string.Empty : " pro " + table[per].Singular);

            if (isOne)
                qty = (qty.StartsWith('-') ? "minus " : string.Empty) + Article(unit.Gender, before);

            // Quantities other than one stay as digits here. Numbers verbalizes them later, so "10
            // km" reaches it as "10 Kilometer".
            return qty + " " + sing;
        });
    }

    /// <summary>
    /// This map covers every character in SuperRx's class, so the lookup in MathSymbols cannot
    /// fail.
    /// </summary>
    private static readonly Dictionary<char, char> Superscript = new()
    {
        ['⁰'] = '0',
        ['¹'] = '1',
        ['²'] = '2',
        ['³'] = '3',
        ['⁴'] = '4',
        ['⁵'] = '5',
        ['⁶'] = '6',
        ['⁷'] = '7',
        ['⁸'] = '8',
        ['⁹'] = '9',
        ['⁻'] = '-',
        ['⁺'] = '+',
    };

    [GeneratedRegex(@"(?<=[\w)])([⁰¹²³⁴⁵⁶⁷⁸⁹⁻⁺]+)")]
    private static partial Regex SuperRx();

    [GeneratedRegex(@"(?<=[\w)])\s*\+\s*(?=[\w(])")]
    private static partial Regex PlusRx();

    /// <summary>
    /// "3x" or "3×" counts as a repetition only when a word, punctuation or the end of the text
    /// follows. "3x Pizza" -&gt; "dreimal Pizza". Between two numbers it is left for TimesSignRx
    /// and, in Numbers, TimesRx.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.,])(\d+)(?:[ \t]?×|x)(?=[ \t]+[^\W\d]|[ \t]*[.,;:!?)]|[ \t]*$)")]
    private static partial Regex TimesCountRx();

    [GeneratedRegex(@"[ \t]*×[ \t]*")]
    private static partial Regex TimesSignRx();

    /// <summary>Verbalizes operators for reading: superscripts become
    /// "hoch n" ("x²" -> "x hoch 2"), a √ sign "Wurzel aus",
    /// "10 × 5" -> "10 mal 5", "2 + 2" -> "2 plus 2" when
    /// both sides are operands (a lone leading "+" as a phone-number
    /// prefix stays untouched by that rule). Division "a/b" is
    /// handled by <see cref="Numbers"/>' fraction rule instead.</summary>
    public static string MathSymbols(string text)
    {
        // Superscripts after a word or closing parenthesis are exponents.
        text = SuperRx().Replace(text, m =>
            " hoch " + new string(m.Value.Select(c => Superscript[c]).ToArray())
                            .Replace("-", "minus ")
                    + " ");

        // Each symbol is padded with spaces so it does not fuse with its neighbors. Normalize
        // collapses the extra spaces at the end.
        text = text.Replace("√", " Wurzel aus ")
                   .Replace("π", " Pi ")
                   .Replace("∞", " unendlich ")
                   .Replace("≠", " ungleich ")
                   .Replace("÷", " geteilt durch ");
        // The lookbehind requires a word character or ")" before the "+". A leading "+49 …"
        // therefore has no left operand and keeps its sign.
        text = PlusRx().Replace(text, " plus ");
        text = TimesCountRx().Replace(text,
                             // Count reading: "2×" = "zweimal"; a chained product
                             // "10 × 5" keeps "mal", matched by the rule below.
                             m => (m.Groups[1].Value == "1" ? "ein" : GermanNumbers.Cardinal(long.Parse(m.Groups[1].Value))) + "mal");
        return TimesSignRx().Replace(text, " mal ");
    }

    // ---------------------------------------------------------------
    // Numbers
    // ---------------------------------------------------------------

    private static Dictionary<string, string> BuildOrdinalWords()
    {
        // Suffix variants cover article/case endings: den ersten (-n),
        // der siebter (-r), dem zweitem (-m).
        var map = new Dictionary<string, string>();
        // Keys are the ordinal words for days 1 to 31, as GermanNumbers.Ordinal spells them, each
        // with the endings "", "n", "r" and "m". The value is the ending itself, so a verbalized
        // earlier date tells DateEnding which ending to copy.
        for (int day = 1; day <= 31; day++)
            foreach (string suffix in new[] { "", "n", "r", "m" })
                map[GermanNumbers.Ordinal(day) + suffix] = suffix;
        return map;
    }
    private static readonly HashSet<string> OrdinalTen = new(StringComparer.OrdinalIgnoreCase)
        { "am", "im", "vom", "zum", "zur", "beim",
          "dem", "den", "des", "einem", "einen", "einer", "jedem", "jeden" };
    private static readonly HashSet<string> OrdinalTe = new(StringComparer.OrdinalIgnoreCase)
        { "der", "die", "das", "ins", "ein", "eine", "jede", "jeder", "jedes" };
    private static readonly HashSet<string> DatePrepositions = new() { "bis", "ab", "seit", "vor", "nach" };

    /// <summary>
    /// The alternatives are sorted longest first so that "einem" or "einen" is tried before "ein".
    /// The period after the number must be followed by a space, punctuation or the end of the text,
    /// which keeps "am 3.5." away from this rule.
    /// </summary>
    private static readonly Regex OrdinalRx = new(
        $@"\b({string.Join("|", OrdinalTen.Concat(OrdinalTe).OrderByDescending(x => x.Length))})\s+(\d{{1,3}})\.(?=[\s,;:!?)\]]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DateRx = new(
        @"\b(?:(\d{1,2})\.\s*(bis|und|oder|[–-])\s*)?(\d{1,2})\.\s*(Januar|Februar|März|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember)\b",
        RegexOptions.Compiled);

    // Numeric dates (d.m.[y]) become "d. Monat [y]" only when they are
    // clearly dates: a year is given, day and month are both written with
    // two digits, or the preceding text is a date cue (am/vom/bis/weekday…)
    // or a list of dates.
    private static readonly Regex NumericDateRx = new(
        @"(?<![\d.,])(\d{1,2})\.(\d{1,2})\.(\d{4}|\d{2})?(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// The pattern is anchored with "$", so only words directly before the date count as a cue. An
    /// optional period and comma are allowed after the cue ("Mo., 3.4.").
    /// </summary>
    private static readonly Regex DateCueRx = new(
        @"\b(?:am|vom|zum|bis|ab|seit|den|dem|der|des|vor|nach|zwischen|Montag|Dienstag|Mittwoch|Donnerstag|Freitag|Samstag|Sonntag|Mo|Di|Mi|Do|Fr|Sa|So)\.?,?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The preceding text, up to 40 characters back and without a sentence end or digit in between,
    /// must end in a list joiner after an earlier date. "am 3.4. und 5.6." then also turns "5.6."
    /// into a date.
    /// </summary>
    private static readonly Regex DateListRx = new(
        @"(?:\b(?:" + Months +
        @")\b|\d{1,2}\.\d{1,2}\.)[^.!?\d]{0,40}(?:,|\bund|\boder|\bsowie|\bbis|[–-])\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// The negative lookahead makes this match the last "day. month" in the text. Singleline lets
    /// ".*" run across line breaks.
    /// </summary>
    private static readonly Regex LastDateRx = new(
        @"\b(\d{1,2})\.\s*(?:" + Months +
        @")\b(?!.*\b\d{1,2}\.\s*(?:" + Months +
        @")\b)", RegexOptions.Compiled | RegexOptions.Singleline);
    // Lower-case month names and verbalized ordinals, used to look back
    // over dates that were already read out.
    private static readonly HashSet<string> MonthsLower = MonthNames.Select(m => m.ToLowerInvariant()).ToHashSet();
    private static readonly Dictionary<string, string> OrdinalWords = BuildOrdinalWords();

    // Words that open a new sentence right after an abbreviation; the
    // abbreviation's period is then kept as the sentence end.
    private static readonly Regex SentenceStartRx = new(
        @"\G\s+(?:Er|Sie|Es|Der|Die|Das|Den|Dem|Ein|Eine|Einen|Danach|Dann|Später|Damals|Im|In|Am|Auch|Doch|Aber|Wir|Ich|Man|Dies|Diese|Dieser|Dieses|So|Heute|Seit|Bis|Nach|Vor|Als|Wenn|Weil|Hier|Dort|Zudem|Außerdem|Deshalb|Daher|Trotzdem|Jedoch|Allerdings)\b",
        RegexOptions.Compiled);

    [GeneratedRegex(@"\b(?!1:\d\d\b(?!\s*Uhr\b))([01]?\d|2[0-4]):([0-5]\d)\b(?:\s*Uhr\b)?")]
    private static partial Regex ClockRx();

    [GeneratedRegex(@"(?<![\w.,:])(\d+):(\d+)(?![\d:])")]
    private static partial Regex RatioRx();

    [GeneratedRegex(@"\b(\d+),(\d{2})\s*(€|Euro|US-Dollar|Dollar|Pfund|Franken)\b")]
    private static partial Regex MoneyRx();

    [GeneratedRegex(@"(?<=\d)\s?[x×]\s?(?=\d)")]
    private static partial Regex TimesRx();

    [GeneratedRegex(@"(?<!\d\.)\b\d{1,3}(?:\.\d{3})+\b(?!\.\d)")]
    private static partial Regex ThousandsRx();

    [GeneratedRegex(@"\b(\d+),(\d+)\b")]
    private static partial Regex DecimalRx();

    [GeneratedRegex(@"\b(\d+)\s?[–-]\s?(\d+)\b")]
    private static partial Regex RangeRx();

    [GeneratedRegex(@"(?<![\w])-(?=\d)")]
    private static partial Regex MinusRx();

    [GeneratedRegex(@"(?<=[A-Za-zÄÖÜäöüß])(?=\d)|(?<=\d)(?=[A-Za-zÄÖÜäöüß])")]
    private static partial Regex GluedRx();

    [GeneratedRegex(@"\b\d+\b")]
    private static partial Regex IntegerRx();

    [GeneratedRegex(@"(?<![\d.])(\d{1,3}(?:\.\d{3})+)(?=,\d)")]
    private static partial Regex ThousandsDecimalRx();

    [GeneratedRegex(@"#[ \t]?(\d+)\b")]
    private static partial Regex NumberSignRx();

    [GeneratedRegex(@"(?<![\w.,/])(\d{1,2})/(\d{1,2})(?![\w/])")]
    private static partial Regex FractionRx();

    [GeneratedRegex(@"(?<![\w.,])1(?=\s+Uhr\b)")]
    private static partial Regex OneUhrRx();

    [GeneratedRegex(@"(?<![\w.,])1(?=\s+(?:Million|Milliarde|Billion)\b)")]
    private static partial Regex OneMillionRx();

    [GeneratedRegex(@"(?<=\d)\.(?=\d)")]
    private static partial Regex VersionDotRx();

    [GeneratedRegex(@"[\wÀ-ɏ]+")]
    private static partial Regex WordRx();

    private static string Card(long n) => GermanNumbers.Cardinal(n);
    private static string Integer(string s)
    {
        // Numbers with a leading zero or more than nine digits are read digit by digit. "007" is
        // read as three separate digits, never as "sieben".
        if ((s.Length > 1 && s[0] == '0') || s.Length > 9)
            return string.Join(" ", s.Where(char.IsDigit).Select(c => Card(c - '0')));
        long value = long.Parse(s);
        // Four-digit values from 1100 to 1999 are read as years. "2026" and "1050" fall through to
        // the plain cardinal.
        if (s.Length == 4 && value is >= 1100 and <= 1999)
            return GermanNumbers.Year(value);
        return Card(value);
    }

    /// <summary>Ordinal ending ("", "n", "r", "m") for a calendar day
    /// before a month name, chosen from the words that precede it
    /// ("am 20. Mai" -> "n", "der 20. Mai" -> "").</summary>
    private static string DateEnding(string before)
    {
        // The last 80 characters are enough context.
        string tail = before.Length <= 80 ? before : before[(before.Length - 80)..];
        // Only the last 80 characters are lowercased and split into words. The case checks below
        // compare against these lowercase words.
        var words = WordRx().Matches(tail.ToLowerInvariant())
                         .Select(m => m.Value).ToList();
        string prev = words.Count > 0 ? words[^1] : string.Empty;
        // "am Montag, 20. Mai" -> "zwanzigsten".
        if (Regex.IsMatch(before, $@"\b(?:am|vom|zum|seit|bis|ab)\s+(?:{Weekdays}),\s*$", RegexOptions.IgnoreCase))
            return "n";
        // A coordinated date copies the ending of the ordinal before it.
        string before2 = words.Count > 1 ? words[^2] : string.Empty;
        // "20. und 21. Mai": the ordinal before "und" is already verbalized, so its ending ("ten"
        // -> "n", "ter" -> "r", "te" -> "") is copied. A word made only of digits does not
        // qualify.
        if (prev is "und" or "oder" or "bis"
            && (before2.EndsWith("ten", StringComparison.Ordinal) || before2.EndsWith("ter", StringComparison.Ordinal) || before2.EndsWith("te", StringComparison.Ordinal))
            && !before2.All(char.IsDigit))
        {
            foreach (var (item, item2) in new[] { ("ten", "n"), ("ter", "r"), ("te", "") })
                if (before2.EndsWith(item, StringComparison.Ordinal)) return item2;
        }
        // Offset -1 means the previous word is a month, so the word before that month is checked.
        // Offset -2 allows one joiner in between, as in "1. Mai und 3. Juni".
        int offset = MonthsLower.Contains(prev) ? -1
                  : (prev is "und" or "oder" or "sowie" or "bis") && words.Count > 1 && MonthsLower.Contains(words[^2]) ? -2 : 0;
        if (offset != 0)
        {
            // words.Count > -offset guarantees that the indexed word exists. For offset -2 that
            // word sits three places from the end.
            if (words.Count > -offset && OrdinalWords.TryGetValue(words[offset + words.Count - 1], out string? beforeType))
                return beforeType;
            // Otherwise follow the case of the earlier date, as in
            // "vom 1. Mai bis zum 20. Juni".
            var prior = LastDateRx.Match(before);
            if (prior.Success)
                return DateEnding(before[..prior.Index]);
        }
        if (prev == "zwischen")
            return "m";
        if (OrdinalWords.TryGetValue(prev, out string? type)) return type;
        if (OrdinalTen.Contains(prev) || DatePrepositions.Contains(prev)) return "n";
        if (OrdinalTe.Contains(prev)) return string.Empty;
        // With no article, preposition or earlier date to follow, the ending "r" is used.
        return "r";
    }

    public static string Numbers(string text)
    {
        // Every numeric rule below requires a digit, which close to all
        // segments sent for speech lack - skip the regex cascade for them.
        if (!text.Any(char.IsDigit))
            return text;

        // "1.500,50" drops its thousands dots before the decimal rule.
        text = ThousandsDecimalRx().Replace(text, m => m.Groups[1].Value.Replace(".", ""));

        // Read number: "Regal #3", "#12" -> "Nummer 3"/"Nummer 12"; a
        // bare "#" is a hashtag or markup, both stay.
        text = NumberSignRx().Replace(text, "Nummer $1");

        // "20.05.2026" -> "20. Mai 2026", left for the month-name rule below.
        text = NumericDateRx.Replace(text, m =>
        {
            int day = int.Parse(m.Groups[1].Value), month = int.Parse(m.Groups[2].Value);
            string year = m.Groups[3].Value;
            // Impossible day or month values are left as they are, e.g. "45.13.".
            if (day is < 1 or > 31 || month is < 1 or > 12) return m.Value;
            string before = m.Result("$`");
            bool twoDigits = m.Groups[1].Value.Length == 2 && m.Groups[2].Value.Length == 2;
            // Without a year, a date like "3.4." is converted only if both parts have two digits
            // or a date cue or date list comes before it. This keeps other dotted number pairs
            // from being turned into dates.
            if (year.Length == 0 && !twoDigits
                && !DateCueRx.IsMatch(before) && !DateListRx.IsMatch(before))
                return m.Value;
            string result = $"{day}. {MonthNames[month - 1]}"
                          + (year.Length > 0 ? " " + year : string.Empty);
            // The trailing period of "d.m." is consumed by the match. At the very end of the text
            // it was also the sentence end, so it is added back: "am 20.05." -> "am 20. Mai.".
            bool sentenceEnd = m.Index + m.Length == m.Result("$_").Length;
            return result + (year.Length == 0 && sentenceEnd ? "." : string.Empty);
        });

        // Ordinal after an article or contracted preposition:
        // "am 3." takes the ending "n", "der 3." none.
        text = OrdinalRx.Replace(text, m =>
        {
            // Articles in OrdinalTen take the ending "n" ("am dritten"). Those in OrdinalTe take
            // none ("der dritte").
            string suffix = OrdinalTen.Contains(m.Groups[1].Value) ? "n" : string.Empty;
            // At the very end of the text the period also ends the sentence.
            bool sentenceEnd = m.Index + m.Length == m.Result("$_").Length;
            return m.Groups[1].Value + " " + GermanNumbers.Ordinal(long.Parse(m.Groups[2].Value))
                   + suffix + (sentenceEnd ? "." : string.Empty);
        });

        // Day before a month name, also as a range or coordination:
        // "20. bis 21. Januar", "20.–21. Januar".
        text = DateRx.Replace(text, m =>
        {
            // Both ordinals of a range share the ending that was worked out for the first one.
            string suffix = DateEnding(m.Result("$`"));
            string second = GermanNumbers.Ordinal(long.Parse(m.Groups[3].Value)) + suffix + " " + m.Groups[4].Value;
            if (!m.Groups[1].Success)
                return second;
            string sep = m.Groups[2].Value;
            // A dash between the two days is read "bis". "und" and "oder" are kept as written.
            string joiner = sep == "–" || sep == "-" ? "bis" : m.Groups[2].Value;
            return $"{GermanNumbers.Ordinal(long.Parse(m.Groups[1].Value))}{suffix} {joiner} {second}";
        });

        // Clock time: "15:44", "15:44 Uhr" -> "fünfzehn Uhr vierundvierzig".
        text = ClockRx().Replace(text, m =>
        {
            // Hours up to 24 are accepted and the minutes must have two digits. "1:05 Uhr" -> "ein
            // Uhr fünf"; without "Uhr", "1:50" is left to the ratio rule as a scale. ":00" drops the
            // minutes: "15:00" -> "fünfzehn Uhr".
            int h = int.Parse(m.Groups[1].Value);
            string minute = m.Groups[2].Value;
            return (h == 1 ? "ein" : Card(h)) + " Uhr" +
                   (minute == "00" ? string.Empty : " " + Card(int.Parse(minute)));
        });

        // Numeric ratios (scale, aspect ratio): "1:50", "16:9".
        text = RatioRx().Replace(text, "$1 zu $2");

        // Amount of money "1,99 €" / "5,50 Euro". Must precede the
        // generic decimal handling.
        text = MoneyRx().Replace(text, m =>
            (m.Groups[1].Value == "1" ? "ein" : Card(long.Parse(m.Groups[1].Value))) + " "
            + (m.Groups[3].Value == "€" ? "Euro" : m.Groups[3].Value)
            + (m.Groups[2].Value == "00" ? string.Empty : " " + Card(int.Parse(m.Groups[2].Value))));

        // Products between numbers: "2x3", "2 × 3" -> "2 mal 3".
        text = TimesRx().Replace(text, " mal ");

        // Fraction: "1/10" -> "ein Zehntel", "2/3" -> "zwei Drittel";
        // only proper fractions with a denominator up to 10.
        text = FractionRx().Replace(text, m =>
        {
            int num = int.Parse(m.Groups[1].Value), den = int.Parse(m.Groups[2].Value);
            // Only proper fractions from 1/2 to 9/10 are read. "3/2" and "1/12" stay as digits and
            // are read later as separate integers.
            if (!(0 < num && num < den && den <= 10)) return m.Value;
            // A denominator of 2 gives "halb". Otherwise the ordinal is capitalized and "l" is
            // added, giving "Zehntel" for 10.
            string suffix = den == 2 ? "halb" : GermanNumbers.Ordinal(den) is { } ord ? char.ToUpperInvariant(ord[0]) + ord[1..] + "l" : null;
            return (num == 1 ? "ein" : Card(num)) + " " + suffix;
        });

        // "1 Uhr" reads "ein", "1 Million" reads "eine".
        text = OneUhrRx().Replace(text, "ein");
        // These two rules must run before IntegerRx, which would read a lone "1" as the plain
        // cardinal.
        text = OneMillionRx().Replace(text, "eine");

        // Thousands grouping "1.000", "4.500.000".
        text = ThousandsRx().Replace(text, m => Card(long.Parse(m.Value.Replace(".", ""))));

        // Decimal comma: "1,50", "19,95"; the decimals are read digit by digit.
        text = DecimalRx().Replace(text, m =>
            Integer(m.Groups[1].Value) + " Komma, "
            + string.Join(" ", m.Groups[2].Value.Select(c => Card(c - '0'))));

        // A dot between digits that is still left (versions): "2.1" -> "2 Punkt 1".
        text = VersionDotRx().Replace(text, " Punkt ");

        // Ranges: "10-20" -> "10 bis 20".
        text = RangeRx().Replace(text, "$1 bis $2");

        // Leading minus sign, after the range rule so that range hyphens
        // are not read as "minus".
        text = MinusRx().Replace(text, "minus ");

        // Letter and digit glued together ("Blatt4" -> "Blatt 4").
        // Afterwards leftover cardinals: "18" -> "achtzehn".
        text = GluedRx().Replace(text, " ");
        // Whatever digits are still left become words, with the year and digit-by-digit rules from
        // Integer.
        return IntegerRx().Replace(text, m => Integer(m.Value));

    }

    // ---------------------------------------------------------------
    // Abbreviations & symbols
    // ---------------------------------------------------------------

    private sealed record AbbrRule(Regex Rx, string Replacement, bool KeepPeriod);

    // Weekday range "Mo.–Fr." -> "Montag bis Freitag", before the literal
    // abbreviations. Only an en dash or hyphen separator qualifies.
    [GeneratedRegex(@"\b(Mo|Di|Mi|Do|Fr|Sa|So)\.?[ \t]*[–-][ \t]*(Mo|Di|Mi|Do|Fr|Sa|So)\b(?:\.(?=[ \t]*[\da-zäöüß]))?")]
    private static partial Regex WeekdayRangeRx();

    private static readonly Dictionary<string, string> WeekdayAbbr = new()
    {
        ["Mo"] = "Montag", ["Di"] = "Dienstag", ["Mi"] = "Mittwoch", ["Do"] = "Donnerstag",
        ["Fr"] = "Freitag", ["Sa"] = "Samstag", ["So"] = "Sonntag",
    };

    private static readonly Lazy<(List<AbbrRule> Rules, Dictionary<string, string> Acronyms)>
        AbbrRules = new(() =>
    {
        var rules = new List<AbbrRule>();
        var acronyms = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var stream = OpenData("abbreviations.json"))
        using (var doc = JsonDocument.Parse(stream))
        {
            // Longest keys are applied first so that a short key cannot first consume part of a
            // longer abbreviation that contains it.
            foreach (var pair in doc.RootElement.GetProperty("abbreviations")
                                              .EnumerateObject().ToList()
                                              .OrderByDescending(x => x.Name.Length))
            {
                string key = pair.Name, replacement = pair.Value.GetString()!;
                bool keepPeriod = key.EndsWith('.');     // "etc." keeps its sentence dot
                // A space inside a key matches any amount of whitespace, including none, so one
                // entry covers both spaced and unspaced spellings.
                string pattern = Regex.Escape(key).Replace(@"\ ", @"\s*");
                rules.Add(new AbbrRule(
                    new Regex($@"(?<![\wÀ-ɏ]){pattern}(?![\wÀ-ɏ])", RegexOptions.Compiled),
                    replacement, keepPeriod));
                // Keys of two to six uppercase letters are also stored as acronym readings for
                // SpellOutLetters.
                if (Regex.IsMatch(key, @"^[A-ZÄÖÜ]{2,6}$"))
                    acronyms[key] = replacement;
            }

            // After the abbreviations, the symbols, longest first, so that
            // they do not reach the phonemizer as raw characters.
            foreach (var pair in doc.RootElement.GetProperty("symbols").EnumerateObject()
                                              .OrderByDescending(p => p.Name.Length))
                rules.Add(new AbbrRule(new Regex(Regex.Escape(pair.Name), RegexOptions.Compiled),
                                       pair.Value.GetString()!, KeepPeriod: false));
        }
        return (rules, acronyms);
    });

    /// <summary>Applies the weekday-range, abbreviation and symbol rules,
    /// longest key first. An abbreviation ending in a period keeps one
    /// period only where it also ends the sentence: at the end of the text
    /// or before a typical sentence opener ("usw. Das …").</summary>
    public static string ExpandAbbreviations(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        text = WeekdayRangeRx().Replace(
            text, m => WeekdayAbbr[m.Groups[1].Value] + " bis " + WeekdayAbbr[m.Groups[2].Value]);
        foreach (var rule in AbbrRules.Value.Rules)
        {
            if (rule.KeepPeriod)
            {
                text = rule.Rx.Replace(text, m =>
                {
                    string whole = m.Result("$_");
                    int end = m.Index + m.Length;
                    bool atEnd = whole[end..].Trim().Length == 0;
                    // The period is kept only if nothing but whitespace follows or a sentence
                    // opener comes next. Elsewhere the abbreviation's period is dropped.
                    return rule.Replacement + (atEnd || SentenceStartRx.IsMatch(whole, end) ? "." : string.Empty);
                });
            }
            else
            {
                // "$" is doubled because Regex.Replace would otherwise read it as a group
                // reference.
                text = rule.Rx.Replace(text, rule.Replacement.Replace("$", "$$"));
            }
        }
        return MultiSpaceRx().Replace(text, " ");
    }

    // ---------------------------------------------------------------
    // Letters & acronyms
    // ---------------------------------------------------------------

    [GeneratedRegex(@"(?<![\wÀ-ɏ'’.-])([a-zA-ZäöüÄÖÜ])(?![\wÀ-ɏ'’-]|\.[a-zA-Z])")]
    private static partial Regex SingleLetterRx();

    [GeneratedRegex(@"(?<![\wÀ-ɏ'’-])([bcdfghjklmnpqrstvwxzß]{2,5})(?![\wÀ-ɏ'’-])")]
    private static partial Regex NoVowelRx();

    [GeneratedRegex(@"(?<![\wÀ-ɏ])([A-ZÄÖÜ]{2,6})(s?)(?![\wÀ-ɏ])")]
    private static partial Regex UppercaseAbbrRx();

    [GeneratedRegex(@"([A-Za-zÄÖÜäöüß]+)[ \t]+$")]
    private static partial Regex WordBeforeRx();

    [GeneratedRegex(@"^[ \t]+([A-Za-zÄÖÜäöüß]+)")]
    private static partial Regex WordAfterRx();

    [GeneratedRegex(@"^[IVX]+$")]
    private static partial Regex RomanRx();

    // German letter names.
    private static readonly Dictionary<char, string> LetterNames = new()
    {
        ['A'] = "ah", ['B'] = "beh", ['C'] = "zeh", ['D'] = "deh", ['E'] = "eh", ['F'] = "eff", ['G'] = "geh",
        ['H'] = "hah", ['I'] = "ih", ['J'] = "jott", ['K'] = "kah", ['L'] = "ell", ['M'] = "emm", ['N'] = "enn",
        ['O'] = "oh", ['P'] = "peh", ['Q'] = "kuh", ['R'] = "err", ['S'] = "ess", ['T'] = "teh", ['U'] = "uh",
        ['V'] = "fau", ['W'] = "weh", ['X'] = "iks", ['Y'] = "üpsilon", ['Z'] = "zett",
        ['Ä'] = "äh", ['Ö'] = "öh", ['Ü'] = "üh",
    };

    private static readonly HashSet<string> ShortWords = new()
    {
        "AB", "AN", "AM", "AUF", "AUS", "BEI", "BIS", "DA", "DAS", "DEM", "DEN", "DER", "DES", "DIE", "DU",
        "EIN", "ER", "ES", "FÜR", "GUT", "HER", "HIN", "ICH", "IHR", "IM", "IN", "IST", "JA", "JE", "MAL",
        "MIT", "NEU", "NIE", "NUN", "NUR", "OB", "OFT", "SIE", "SO", "TAG", "UM", "UND", "UNS", "VOM", "VON",
        "VOR", "WAS", "WER", "WIE", "WIR", "WO", "ZU", "ZUM", "ZUR", "ALT", "NEIN", "DOCH", "NOCH", "SEHR",
        "HIER", "JETZT", "BITTE", "DANKE",
        "ALLE", "ODER", "ABER", "AUCH", "OK", "NO", "GO", "OH", "AH", "HEY", "YES", "HI",
    };
    private static readonly HashSet<string> AlwaysSpelled = new()
    {
        "ADAC", "DSGVO", "ISBN", "SUV", "DFB", "HTTPS", "VPN", "UKW", "IHK", "AOK", "ABS", "GPS", "USB", "FAQ",
        "EDV", "OECD", "UNHCR", "WHO", "AGB", "BGB", "STVO", "IOS", "USA", "EU", "ARD", "CDU", "CSU", "SPD",
        "FDP", "AFD", "ICE", "IC", "DB", "ÖPNV", "HIV",
    };
    private static readonly HashSet<string> Interjections = new()
    { "hm", "hmm", "pst", "psst", "brr", "grr", "pff", "pfff", "tss", "sch", "st", "ts", "pscht", "shh", "sh", "mhm" };

    private static readonly HashSet<char> Vowels = new("AEIOUÄÖÜY");

    private static string Spelled(string word, string plural) => string.Join(" ", word.Select(c => LetterNames[c])) + plural;

    public static string SpellOutLetters(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var acronyms = AbbrRules.Value.Acronyms;

        // Uppercase runs before the single-letter rule.
        text = UppercaseAbbrRx().Replace(text, m =>
        {
            // A trailing plural "s" ("PKWs") is appended to the reading.
            string body = m.Groups[1].Value, tail = m.Groups[2].Value;
            // Common all-caps words and Roman numerals stay as written: "UND", "XIV".
            if (ShortWords.Contains(body) || RomanRx().IsMatch(body)) return m.Value;
            if (acronyms.TryGetValue(body, out string? read)) return read + tail;
            bool vowel = body.Any(Vowels.Contains);
            // Listed acronyms and runs without a vowel are always spelled out. "PKWs" -> letters +
            // "s".
            if (AlwaysSpelled.Contains(body) || !vowel) return Spelled(body, tail);

            var neighbors = new[] { WordBeforeRx().Match(m.Result("$_")[..m.Index]),
                                    WordAfterRx().Match(m.Result("$_")[(m.Index + m.Length)..]) };
            var words = neighbors.Where(x => x.Success && x.Groups[1].Value.All(char.IsUpper)
                                             && x.Groups[1].Value.Length >= 2).Select(x => x.Groups[1].Value).ToList();
            // Inside an all-caps passage with a longer pronounceable word
            // the run is ordinary shouted text and stays as it is.
            if (words.Count > 0 && words.Append(body).Any(x => x.Length >= 4 && x.Any(Vowels.Contains)))
                return m.Value;
            // A run of up to three letters is spelled out. A longer run with a vowel is left to be
            // read as a word.
            return body.Length > 3 ? m.Value : Spelled(body, tail);
        });

        // Lower-case words without vowels are spelled out, except known
        // interjections ("hm", "brr").
        text = NoVowelRx().Replace(text, m =>
            Interjections.Contains(m.Groups[1].Value) ? m.Value
            : string.Join(" ", m.Groups[1].Value.Select(c => char.ToUpperInvariant(c)).Where(LetterNames.ContainsKey).Select(c => LetterNames[c])));

        // A lone "I" stays, so Roman numeral one and English "I" are not read as "ih".
        return SingleLetterRx().Replace(text, m => m.Groups[1].Value == "I" ? m.Value : LetterNames[char.ToUpperInvariant(m.Groups[1].Value[0])]);
    }

    private static System.IO.Stream OpenData(string name)
    {
        var assembly = typeof(GermanFrontend).Assembly;
        // The resource is found by its name suffix, so the namespace prefix does not matter. First
        // throws if no resource matches.
        var resource = assembly.GetManifestResourceNames().First(n => n.EndsWith("." + name, StringComparison.Ordinal));
        return assembly.GetManifestResourceStream(resource)!;
    }
}
