/*
 * Rewrites an English line into the words it is read as. Normalize replaces abbreviations and
 * symbols, moves a currency word behind its amount, reads decimals and then integers through
 * Cardinal, and collapses the spaces the replacements leave. The order matters, because each later
 * regex expects the text the earlier steps produced.
 */
using System.Text.RegularExpressions;

namespace Quavefen.Tts.Frontend;

/// <summary>
/// The English counterpart of <see cref="GermanFrontend"/> for lines a game shows in English:
/// symbols, titles and numbers are written out as they are read aloud.
/// </summary>
public static partial class EnglishFrontend
{
    private static readonly string[] Ones =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve",
         "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];
    private static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    private static readonly (string Key, string Reading)[] Abbreviations =
    [
        ("Mr.", "Mister"), ("Mrs.", "Missus"), ("Ms.", "Miss"), ("Dr.", "Doctor"), ("St.", "Saint"), ("Prof.", "Professor"),
        ("e.g.", "for example"), ("i.e.", "that is"), ("etc.", "et cetera"), ("vs.", "versus"),
        ("&", " and "), ("%", " percent"), ("€", " euros"), ("$", " dollars"), ("£", " pounds"), ("+", " plus "),
    ];

    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Each key is replaced as a plain substring, so "$5" becomes " dollars5" here, and the
        // next step puts the amount first.
        foreach (var (key, reading) in Abbreviations) text = text.Replace(key, reading);
        // "$5" and "5 $" both read "5 dollars".
        text = CurrencyFirstRx().Replace(text, "$2$1");
        // This runs before the integer pass so that the digits after the point are read one by
        // one: "3.14" gives "three point one four". The lookarounds leave "1.2.3" to the integer
        // pass.
        text = DecimalRx().Replace(text, m => Cardinal(long.Parse(m.Groups[1].Value)) + " point "
            + string.Join(" ", m.Groups[2].Value.Select(c => Ones[c - '0'])));
        // Comma-grouped figures are tried first and read as one number: "1,250" gives "one
        // thousand two hundred and fifty".
        text = IntegerRx().Replace(text, m => Cardinal(long.Parse(m.Value.Replace(",", ""))));
        return SpacesRx().Replace(text, " ").Trim();
    }

    public static string Cardinal(long n)
    {
        if (n < 0) return "minus " + Cardinal(-n);
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 == 0 ? "" : "-" + Ones[n % 10]);
        if (n < 1000) return Ones[n / 100] + " hundred" + (n % 100 == 0 ? "" : " and " + Cardinal(n % 100));
        // Above 999 the largest unit that fits is split off and the remainder is read after it,
        // joined by "and" when it is under 100: 1005 gives "one thousand and five".
        foreach (var (size, name) in new[] { (1_000_000_000L, "billion"), (1_000_000L, "million"), (1000L, "thousand") })
            if (n >= size) return Cardinal(n / size) + " " + name + (n % size == 0 ? "" : (n % size < 100 ? " and " : " ") + Cardinal(n % size));
        return n.ToString();
    }

    [GeneratedRegex(@"( dollars| euros| pounds)\s?(\d+(?:\.\d+)?)")]
    private static partial Regex CurrencyFirstRx();

    [GeneratedRegex(@"(?<![\d.])(\d{1,12})\.(\d+)(?![\d.])")]
    private static partial Regex DecimalRx();

    [GeneratedRegex(@"\d{1,3}(?:,\d{3})+(?!\d)|\d{1,12}")]
    private static partial Regex IntegerRx();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex SpacesRx();
}
