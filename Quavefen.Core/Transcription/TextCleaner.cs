using System.Text.RegularExpressions;

namespace Quavefen.Core.Transcription;

/// <summary>
/// Erkennung von Sprecher-Zeilen im transkribierten Text. Jede Regex liefert die Gruppe
/// <c>n</c> (Sprechername) und die Gruppe <c>b</c> (gesprochener Text).
/// </summary>
public static partial class TextCleaner
{
    // Geklammertes Label am Zeilenanfang: [Name], (Name), <Name>, 【Name】 oder 「Name」
    // (1–40 Zeichen), danach optional ein Doppelpunkt.
    [GeneratedRegex(@"^\s*(?:\[(?<n>[^\[\]]{1,40})\]|\((?<n>[^()]{1,40})\)|<(?<n>[^<>]{1,40})>|【(?<n>[^【】]{1,40})】|「(?<n>[^「」]{1,40})」)\s*:?\s*(?<b>\S.*)$", RegexOptions.Singleline)]
    private static partial Regex BracketedNameLineRegex();

    // Label mit Doppelpunkt: "Name: Text" (auch Fullwidth-Doppelpunkt), Name bis 40 Zeichen,
    // nach dem Doppelpunkt muss Whitespace folgen.
    [GeneratedRegex(@"^\s*(?<n>[^\s:][^:\n]{0,39}?)\s*[:：]\s+(?<b>\S.*)$", RegexOptions.Singleline)]
    private static partial Regex ColonNameLineRegex();

    // Label mit Strich oder Pfeil: "Name - Text", "Name – Text", "Name — Text", "Name » Text",
    // "Name >> Text". Der Name besteht aus 1–3 großgeschriebenen Wörtern.
    [GeneratedRegex(@"^\s*(?<n>[A-ZÄÖÜ][^\s\-–—»>:]{0,20}(?:\s[A-ZÄÖÜ][^\s\-–—»>:]{0,20}){0,2})\s+(?:[-–—]|»|>>)\s+(?<b>\S.*)$", RegexOptions.Singleline)]
    private static partial Regex ArrowNameLineRegex();
}
