using Quavefen.Core.Text;

namespace Quavefen.Core.Script;

/// <summary>
/// Groups consecutive script lines that one character speaks as a single
/// thought. A line that stops mid-sentence, or a next line by the same speaker
/// that starts in lower case, continues it. Only units of more than one line
/// are returned.
/// </summary>
public static class SpokenUnits
{
    // The most letters a unit may hold.
    public const int MaxLetters = 320;

    public static bool Continues(ScriptLine a, ScriptLine b)
    {
        // Lines with no speaker never continue, so narration is never grouped.
        if (string.IsNullOrWhiteSpace(a.Speaker) || !string.Equals(a.Speaker, b.Speaker, StringComparison.OrdinalIgnoreCase)) return false;
        // A gap in the script is a gap in the story.
        if (long.TryParse(a.Id, out var ai) && long.TryParse(b.Id, out var bi) && bi != ai + 1) return false;
        // Leading dots and ellipses are skipped before looking for lower case.
        return StopsMidSentence(a.Text) || StartsLowercase(b.Text);
    }

    internal static bool StopsMidSentence(string text)
    {
        var t = text.TrimEnd();
        if (t.Length == 0) return false;
        var last = t[^1];
        // En and em dashes count as unfinished, so "Wait—" runs on into the next line.
        return char.IsLetterOrDigit(last) || last is ',' or '-' or ':' or ';' or '–' or '—';
    }

    internal static bool StartsLowercase(string text)
    {
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch) || ch is '.' or '…') continue;
            return char.IsLower(ch);
        }
        // Text that is blank or made only of dots and ellipses does not start in lower case.
        return false;
    }

    public static List<IReadOnlyList<ScriptLine>> Group(IReadOnlyList<ScriptLine> lines, int maxLetters = MaxLetters)
    {
        var byLine = new List<IReadOnlyList<ScriptLine>>();
        List<ScriptLine>? current = null;
        int letters = 0;
        // Each step looks at a pair of neighbours, so fewer than two lines yield no units.
        for (int i = 1; i < lines.Count; i++)
        {
            var a = lines[i - 1]; var b = lines[i];
            var bLetters = TextNorm.CountLetters(b.Text);
            // A unit breaks when adding the next line would go over the limit; the line that
            // didn't fit may start a new unit with the line after it.
            if (!Continues(a, b) || (current is null ? TextNorm.CountLetters(a.Text) : letters) + bLetters > maxLetters) { current = null; continue; }
            // A unit is created only once a second line joins, so single lines are never returned.
            if (current is null) { byLine.Add(current = new List<ScriptLine> { a }); letters = TextNorm.CountLetters(a.Text); }
            current.Add(b);
            letters += bLetters;
        }
        return byLine;
    }
}

public sealed class SpokenUnitIndex
{
    /// <summary>
    /// Keyed by reference, so two identical lines in different places each map to their own unit.
    /// </summary>
    private readonly Dictionary<ScriptLine, IReadOnlyList<ScriptLine>> _byLine = new(ReferenceEqualityComparer.Instance);

    public SpokenUnitIndex(IReadOnlyList<ScriptLine> lines)
    {
        foreach (var unit in SpokenUnits.Group(lines))
            foreach (var line in unit) _byLine[line] = unit;
    }

    /// Only lines that belong to a unit of more than one.
    public int Lines => _byLine.Count;

    public IReadOnlyList<ScriptLine>? UnitOf(ScriptLine line) => _byLine.GetValueOrDefault(line);
}
