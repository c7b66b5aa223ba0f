using System.Text.RegularExpressions;

namespace Quavefen.Tts;

#region TTS Normalization

public static partial class TtsNormalizer
{
    // Weekday ranges (German locale), e.g. "Mo.-Fr."
    [GeneratedRegex(@"\b(Mo|Di|Mi|Do|Fr|Sa|So)\.?[ \t]*[–-][ \t]*(Mo|Di|Mi|Do|Fr|Sa|So)\b(?:\.(?=[ \t]*[\da-zäöüß]))?")]
    private static partial Regex DayRangeRegex();

    // A single letter standing on its own
    [GeneratedRegex(@"(?<![\wÀ-ɏ'’.-])([a-zA-ZäöüÄÖÜ])(?![\wÀ-ɏ'’-]|\.[a-zA-Z])")]
    private static partial Regex SingleLetterWordRegex();

    // A word of two to five consonants only
    [GeneratedRegex(@"(?<![\wÀ-ɏ'’-])([bcdfghjklmnpqrstvwxzß]{2,5})(?![\wÀ-ɏ'’-])")]
    private static partial Regex ConsonantClusterRegex();

    // Upper-case acronym with an optional plural "s"
    [GeneratedRegex(@"(?<![\wÀ-ɏ])([A-ZÄÖÜ]{2,6})(s?)(?![\wÀ-ɏ])")]
    private static partial Regex UppercaseAcronymRegex();

    // Last word followed by trailing blanks
    [GeneratedRegex(@"([A-Za-zÄÖÜäöüß]+)[ \t]+$")]
    private static partial Regex TrailingWordBeforeBlanksRegex();
}
#endregion
