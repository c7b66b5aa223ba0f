/*
 * Sorts one line of on-screen text into a category, with a score from 0 to 1 and a short reason;
 * only Dialogue counts as speech. Classify runs a fixed cascade, and the first check that hits
 * returns: empty text, per-game exclusions, wordless or symbol-heavy text, exact menu words, then
 * the prompt, notification, HUD and overlay checks, then a short-numeric rule. Text that passes
 * all of them is scored on length, ending, case and digit share, and a score of 0.45 or more makes
 * it Dialogue rather than Hud.
 */
using System.Text.RegularExpressions;

namespace Quavefen.Core.Text;

public readonly record struct FilterResult(
    TextCategory Category,
    double DialogueScore,
    string Reason)
{
    public bool IsDialogue => Category == TextCategory.Dialogue;
}

public static partial class DialogueFilter
{
    /// <summary>
    /// Matches a leading press, hold or click verb in English or German, a bracketed key such as
    /// [E] or [Space], or a line ending in an angle-bracketed key code plus a word, like "&lt;E&gt;
    /// Open".
    /// </summary>
    [GeneratedRegex(@"^\W*(press|drücke|drück|halte|hold|tap|klicke|click)\b|\[(?:[A-Z0-9]{1,6}|LMB|RMB|Space|Leertaste|Enter|Esc|Tab|Shift|Strg|Ctrl|Alt)\]|<(?:[A-Z0-9]{1,6})>\s*\w+$", RegexOptions.IgnoreCase)]
    private static partial Regex PromptRx();

    /// <summary>
    /// Matches a quest or achievement noun with a later status word, a leading "new quest"-style
    /// phrase, a leading pickup verb, or a signed number followed by a letter, such as "+50 Gold".
    /// </summary>
    [GeneratedRegex(@"^\W*(quest|aufgabe|ziel|objective|mission|achievement|erfolg|trophäe|trophy)\b.*\b(updated|aktualisiert|completed|abgeschlossen|erfüllt|unlocked|freigeschaltet|neu|new|started|begonnen|failed|gescheitert)\b|^\W*(neue[rs]?|new)\s+(quest|aufgabe|ziel|objective|eintrag|entry)\b|^\W*(received|erhalten|gefunden|found|picked up|aufgehoben|obtained)\s*[:!]?|^\W*[+-]\s?\d+\s*\p{L}", RegexOptions.IgnoreCase)]
    private static partial Regex NotificationRx();

    /// <summary>
    /// x and X are letters, so strings like "2x 10" pass the letter check and are caught here.
    /// </summary>
    [GeneratedRegex(@"^[\d\s.,:;/%xX×+\-()\[\]|#$€£]*$")]
    private static partial Regex NumbersOnlyRx();

    [GeneratedRegex(@"^\W*(hp|mp|sp|xp|lp|ep|lvl|level|stufe|gold|ammo|munition|health|leben|mana|stamina|ausdauer|score|punkte|zeit|time|fps)\W*[:\s]?\s*\d", RegexOptions.IgnoreCase)]
    private static partial Regex HudRx();

    [GeneratedRegex(@"\b(cpu|gpu|vram|ram|fps|mhz|ghz|rpm|vsync|frametime|framerate|bildrate|hotspot|watt|auslastung|utili[sz]ation|usage|load|temp|temperatur|temperature|takt|taktfrequenz|clock|lüfter|fan|leistung|power|latenz|latency|speicher|memory)\b", RegexOptions.IgnoreCase)]
    private static partial Regex MonitorTermRx();

    /// <summary>
    /// Units count only after a digit, except a bare °C or °F, so "CPU 45% GPU 60%" gives two terms
    /// and two units.
    /// </summary>
    [GeneratedRegex(@"\d\s*(%|°\s*[cf]\b|mhz\b|ghz\b|ms\b|w\b|gb\b|mb\b|rpm\b|u/min\b|fps\b)|°\s*[cf]\b", RegexOptions.IgnoreCase)]
    private static partial Regex MonitorUnitRx();

    internal static bool IsPerformanceOverlay(string t)
    {
        int terms = MonitorTermRx().Matches(t).Count;
        int units = MonitorUnitRx().Matches(t).Count;
        // A line needs at least one unit or two terms, and at least one digit; "Memory usage load"
        // has three terms but no digit, so it fails.
        if (units == 0 && terms < 2) return false;
        if (t.Count(char.IsDigit) == 0) return false;
        // Three hits in total are enough; "CPU 45% GPU 60%" reaches four. With only one term and
        // one unit, the line must also have fewer than 40 letters and no terminal punctuation.
        return terms + units >= 3
            || (terms >= 1 && units >= 1 && TextNorm.CountLetters(t) < 40 && !TextNorm.EndsWithTerminal(t));
    }

    public static FilterResult Classify(string text, FilterRules? rules = null)
    {
        string t = text.Trim();

        if (t.Length == 0) return new(TextCategory.Garbage, 0, "empty");
        // This check runs before every heuristic, so a game's exclusions win even over text that
        // would score as dialogue.
        if (rules is not null && rules.IsExcluded(t)) return new(TextCategory.Hud, 0, "excluded by game rules");

        int letters = TextNorm.CountLetters(t);
        if (letters == 0 || NumbersOnlyRx().IsMatch(t)) return new(TextCategory.Garbage, 0, "no words");

        // Counts characters that are not letters, digits, whitespace or ordinary punctuation. A
        // 20-character line allows max(2, 4) = 4 of them, and a fifth makes it noise.
        int runes = t.Count(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c) && ".,!?'\"-:;()…„“”’«»".IndexOf(c) < 0);
        if (runes > Math.Max(2, t.Length / 5)) return new(TextCategory.Garbage, 0.05, "symbol noise");
        if (t.IndexOfAny(['•', '|', '¦', '©', '®', '™', '■', '□', '▪', '●', '◆', '►', '▼', '▲', '¤', '¬', '§']) >= 0 && TextNorm.CountLetters(t) < 20)
            return new(TextCategory.Garbage, 0.05, "symbol noise");

        // Only a whole line that equals a menu entry counts, after trailing dots, bangs, colons
        // and spaces are stripped: "Options:" becomes "options".
        string low = t.TrimEnd('.', '!', ':', ' ').ToLowerInvariant();
        if (MenuWords.Contains(low)) return new(TextCategory.Menu, 0.05, "menu word");

        if (PromptRx().IsMatch(t)) return new(TextCategory.Prompt, 0.1, "key prompt");
        if (NotificationRx().IsMatch(t)) return new(TextCategory.Notification, 0.1, "notification");
        if (HudRx().IsMatch(t)) return new(TextCategory.Hud, 0.1, "hud value");
        if (IsPerformanceOverlay(t)) return new(TextCategory.Hud, 0.05, "performance overlay");

        int digits = t.Count(char.IsDigit);
        int words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Catches short numeric labels that the regexes miss, e.g. "Wave 3", which has one digit,
        // two words and four letters.
        if (digits > 0 && words <= 5 && letters < 16 && !TextNorm.EndsWithTerminal(t))
            return new(TextCategory.Hud, 0.1, "hud value");

        var tokens = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Worked example: "We need to leave now," has five tokens (+0.2), ends in a comma (+0.2)
        // and has lowercase letters (+0.1), so it scores 0.85 and is Dialogue.
        double score = 0.35;
        if (tokens.Length >= 3) score += 0.2;
        if (tokens.Length >= 6) score += 0.1;
        if (TextNorm.EndsWithTerminal(t) || t.EndsWith(',') || t.EndsWith('-')) score += 0.2;
        if (t.Any(char.IsLower)) score += 0.1;
        else if (letters > 3 && tokens.Length <= 2) score -= 0.25;
        if (t.Contains('?') || t.Contains('!')) score += 0.05;
        if (tokens.Length == 1 && !TextNorm.EndsWithTerminal(t)) score -= 0.25;
        if (t.Count(char.IsDigit) > letters) score -= 0.3;

        score = Math.Clamp(score, 0, 1);
        return score >= 0.45 ? new(TextCategory.Dialogue, score, "dialogue-like")
                             : new(TextCategory.Hud, score, "label-like");
    }

    private static readonly HashSet<string> MenuWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "start", "starten", "new game", "neues spiel", "continue", "fortsetzen", "weiter",
        "load", "load game", "laden", "spiel laden", "save", "speichern", "spiel speichern",
        "options", "optionen", "settings", "einstellungen", "quit", "beenden", "exit", "verlassen",
        "back", "zurück", "resume", "inventory", "inventar", "map", "karte", "journal", "tagebuch",
        "credits", "extras", "help", "hilfe", "audio", "video", "grafik", "graphics", "controls",
        "steuerung", "language", "sprache", "apply", "übernehmen", "cancel", "abbrechen",
        "accept", "akzeptieren", "main menu", "hauptmenü", "pause", "paused", "pausiert",
        "skip", "überspringen", "auto", "log", "history", "verlauf", "menu", "menü",
        "quick save", "schnellspeichern", "quick load", "schnellladen", "q.save", "q.load",
        "fullscreen", "vollbild", "windowed", "fenster", "on", "off", "an", "aus",
        "loading", "lädt", "laden...", "loading...", "lade...", "please wait", "bitte warten",
    };
}
