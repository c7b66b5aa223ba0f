/*
 * Spells German numbers as one compound word below a million and as separate words from a million
 * up. Cardinal splits off Billionen, Milliarden and Millionen and hands the rest to BelowMillion
 * and BelowThousand, which build the compound. Ordinal and Year reuse those pieces. The final flag
 * chooses "eins" at the end of a number and "ein" inside one.
 */
namespace Quavefen.Tts.Frontend;

/// <summary>German number words: cardinals ("einundzwanzig"), ordinal stems ("einundzwanzigste",
/// to which the caller adds its case ending) and years ("neunzehnhundertvierundachtzig").</summary>
public static class GermanNumbers
{
    private static readonly string[] Ones =
        ["null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun",
         "zehn", "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn"];
    private static readonly string[] Tens =
        ["", "", "zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig", "siebzig", "achtzig", "neunzig"];

    public static string Cardinal(long n)
    {
        if (n < 0) return "minus " + Cardinal(-n);
        if (n == 0) return "null";
        var parts = new List<string>();
        // Each unit takes its count as a separate word, and "eine" for a count of exactly one:
        // 2,500,000 gives "zwei Millionen fünfhunderttausend", and 1,000,001 gives "eine Million
        // eins".
        foreach (var (size, one, many) in new[] { (1_000_000_000_000L, "eine Billion", "Billionen"), (1_000_000_000L, "eine Milliarde", "Milliarden"), (1_000_000L, "eine Million", "Millionen") })
        {
            if (n < size) continue;
            var count = n / size;
            parts.Add(count == 1 ? one : Cardinal(count) + " " + many);
            n %= size;
        }
        if (n > 0) parts.Add(BelowMillion(n));
        return string.Join(" ", parts);
    }

    /// <summary>"eins" stands alone only at the end; in a compound it is "ein" ("einhundert", "einundzwanzig").</summary>
    private static string BelowMillion(long n)
    {
        var thousands = n / 1000;
        var rest = n % 1000;
        // The thousands count is never final: 1000 gives "eintausend" and 21000 gives
        // "einundzwanzigtausend". n is below a million here, so the count is at most 999.
        var head = thousands == 0 ? "" : BelowThousand(thousands, final: false) + "tausend";
        return rest == 0 ? head : head + BelowThousand(rest, final: true);
    }

    private static string BelowThousand(long n, bool final)
    {
        var hundreds = n / 100;
        var rest = n % 100;
        var head = hundreds == 0 ? "" : (hundreds == 1 ? "ein" : Ones[hundreds]) + "hundert";
        if (rest == 0) return head;
        if (rest == 1) return head + (final ? "eins" : "ein");
        if (rest < 20) return head + Ones[rest];
        var unit = rest % 10;
        // The unit comes before the tens, joined by "und": 35 gives "fünfunddreißig", and 40 is
        // just "vierzig".
        return head + (unit == 0 ? "" : (unit == 1 ? "ein" : Ones[unit]) + "und") + Tens[rest / 10];
    }

    /// <summary>The ordinal stem without a case ending: 1 "erste", 3 "dritte", 7 "siebte", 20 "zwanzigste".</summary>
    public static string Ordinal(long n)
    {
        var rest = n % 100;
        // Irregular stems are used when the last two digits are 1 to 19 (below 20, or from 100
        // up); otherwise the cardinal takes "ste". So 3 gives "dritte", 2003 "zweitausenddritte",
        // 21 "einundzwanzigste" and 100 "einhundertste".
        if (n is > 0 and < 20 || (n >= 100 && rest is > 0 and < 20))
        {
            var head = n < 20 ? "" : Cardinal(n - rest);
            var stem = rest switch { 1 => "ers", 3 => "drit", 7 => "sieb", 8 => "ach", _ => Ones[rest] };
            return head + stem + "te";
        }
        return Cardinal(n) + "ste";
    }

    /// <summary>A year from 1100 to 1999 in hundreds: 1984 "neunzehnhundertvierundachtzig"; others as cardinals.</summary>
    public static string Year(long year)
    {
        if (year is < 1100 or > 1999) return Cardinal(year);
        var rest = year % 100;
        // 1984 gives "neunzehn" + "hundert" + "vierundachtzig", while 1900 stops at
        // "neunzehnhundert".
        return Cardinal(year / 100) + "hundert" + (rest == 0 ? "" : BelowThousand(rest, final: true));
    }
}
