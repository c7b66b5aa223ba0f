/*
 * Sorts a transcript line into Unknown, GameLog or Dialogue by testing its text against two
 * regexes in turn, and anything neither matches counts as dialogue.
 */
using System.Text.RegularExpressions;

namespace Quavefen.Core.Ingestion;

/// <summary>
/// Classifies whether a transcribed line is game text (dialogue) or UI/game-log chrome.
/// </summary>
public static partial class IntentClassifier
{
    public static DialogueIntent Classify(TranscriptLine line)
    {
        string text = line.Text;
        // This check must run first, because the numeric pattern also matches blank text and would
        // label it GameLog.
        if (string.IsNullOrWhiteSpace(text))
            return DialogueIntent.Unknown;

        // Quest / notification, pickup and stat lines
        if (QuestPattern().IsMatch(text))
            return DialogueIntent.GameLog;

        // Short fully-numeric / symbolic chrome: "1 2 3", "100/200", "x12", "+ - ×"
        if (NumericChromePattern().IsMatch(text))
            return DialogueIntent.GameLog;

        return DialogueIntent.Dialogue;
    }

    /// <summary>
    /// English and German alternatives, each anchored at line start after optional non-word
    /// characters; "+50 XP" matches the last one through its sign, digits and letter.
    /// </summary>
    [GeneratedRegex(@"^\W*(quest|aufgabe|ziel|objective|mission|achievement|erfolg|trophäe|trophy)\b.*\b(updated|aktualisiert|completed|abgeschlossen|erfüllt|unlocked|freigeschaltet|neu|new|started|begonnen|failed|gescheitert)\b"
        + @"|^\W*(neue[rs]?|new)\s+(quest|aufgabe|ziel|objective|eintrag|entry)\b"
        + @"|^\W*(received|erhalten|gefunden|found|picked up|aufgehoben|obtained)\s*[:!]?"
        + @"|^\W*[+-]\s?\d+\s*\p{L}",
        RegexOptions.IgnoreCase)]
    private static partial Regex QuestPattern();

    /// <summary>
    /// Every character must be a digit, whitespace or a listed symbol, so "x12" matches but "x12
    /// Gold" does not.
    /// </summary>
    [GeneratedRegex(@"^[\d\s.,:;/%xX×+\-()\[\]|#$€£]*$")]
    private static partial Regex NumericChromePattern();
}
