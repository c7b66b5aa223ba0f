/*
 * Source-generated regexes for number normalization, each returned by its own method: arrows,
 * dimension multipliers, times signs, plus operators, currency amounts, superscripts and a
 * trailing word.
 */
using System.Text.RegularExpressions;

namespace Quavefen.Tts.Text;

/// <summary>
/// Source-generated regex helpers for Quavefen number normalization.
/// </summary>
internal static partial class NumberNormalizationRegex
{
    [GeneratedRegex(@"[ \t]*(?:[←-⇿⟵-⟿]|->|=>)[ \t]*")]
    internal static partial Regex ArrowSeparatorRegex();

    /// <summary>
    /// Matches "3x faster" and captures 3, but only if the digits do not follow a word character,
    /// dot or comma.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.,])(\d+)(?:[ \t]?×|x)(?=[ \t]+[^\W\d]|[ \t]*[.,;:!?)]|[ \t]*$)")]
    internal static partial Regex DimensionRegex();

    [GeneratedRegex(@"[ \t]*×[ \t]*")]
    internal static partial Regex TimesSignRegex();

    [GeneratedRegex(@"(?<=[\w)])\s*\+\s*(?=[\w(])")]
    internal static partial Regex PlusOperatorRegex();

    /// <summary>
    /// Captures symbol and amount separately: "$1,000.50" gives "$" and "1,000.50".
    /// </summary>
    [GeneratedRegex(@"([$€£¥])\s?(\d+(?:[.,]\d+)*)")]
    internal static partial Regex CurrencyAmountRegex();

    [GeneratedRegex(@"(?<=[\w)])([⁰¹²³⁴⁵⁶⁷⁸⁹⁻⁺]+)")]
    internal static partial Regex SuperscriptRegex();

    [GeneratedRegex(@"(\w+)\s*$")]
    internal static partial Regex TrailingWordRegex();
}
