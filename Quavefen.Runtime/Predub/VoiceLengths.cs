using System.Text.RegularExpressions;
using Quavefen.Core.Script;
using Quavefen.Platform.Games.UnityAudioClips;

namespace Quavefen.Runtime.Predub;

public sealed record VoiceLengthMatch(int Lines, int Matched, int Clips, int ClipsWithId, int Ambiguous);

/// <summary>
/// Originaldauer aus den mitgelieferten Clips: Clip-Namen tragen optional einen Sprecher-Präfix
/// und die Script-Zeilen-ID (z. B. "sprecher_123"). Passt eine Zeile eindeutig, wird die
/// durchschnittliche Dauer ihrer Clips als OriginalMs gesetzt.
/// </summary>
public static partial class VoiceLengths
{
    /// <summary>
    /// The lazy prefix and optional separator leave all trailing digits to the id. A trailing "_en"
    /// or letter suffix is ignored.
    /// </summary>
    [GeneratedRegex(@"^(?<prefix>.*?)[_\-\s]?(?<id>\d+)(?:[_\-](?:[a-z]{2}|[A-Za-z]+))?$", RegexOptions.CultureInvariant)]
    private static partial Regex NameRx();

    /// <summary>
    /// Case and punctuation are ignored on both sides, so "Old Man" and "old_man" both become
    /// "oldman".
    /// </summary>
    private static string Squash(string? s) =>
        s is null ? "" : new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Ordnet jeden Clip über die ID einer Zeile zu; ein Sprecher-Präfix muss zum Sprecher passen
    /// (ohne Präfix gilt die erste Zeile der ID). Alle Dauern einer Zeile müssen innerhalb 15 %
    /// zueinander liegen — kein Maß ist besser als ein falsches.
    /// </summary>
    public static (GameScript Script, VoiceLengthMatch Stats) Apply(GameScript script, IReadOnlyList<Clip> clips)
    {
        var byId = script.Lines.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.ToList());
        var perLine = new Dictionary<ScriptLine, List<double>>();
        var matchedClips = 0;
        foreach (var clip in clips)
        {
            var m = NameRx().Match(clip.Name);
            if (!m.Success) continue;
            // Leading zeros are dropped so a clip id "007" finds line "7"; an all-zero id becomes
            // "0". The raw digits are the fallback for script ids stored with their zeros.
            var id = m.Groups["id"].Value.TrimStart('0');
            if (id.Length == 0) id = "0";
            if (!byId.TryGetValue(id, out var lines) && !byId.TryGetValue(m.Groups["id"].Value, out lines)) continue;
            // This counts clips whose id exists, even if no line is then chosen for the speaker.
            matchedClips++;
            var prefix = Squash(m.Groups["prefix"].Value);
            // Ein Kandidat pro Clip: die erste Zeile, deren Sprecher zum Präfix passt (ohne Präfix
            // die erste Zeile der ID); sonst eine einzelne Zeile ohne Sprecher.
            var line = lines.FirstOrDefault(l => prefix.Length == 0 || Squash(l.Speaker) == prefix
                                                 || (l.Speaker is null && prefix is "narrator" or "erzahler"))
                       ?? (lines.Count == 1 && prefix.Length > 0 && lines[0].Speaker is null ? lines[0] : null);
            if (line is null) continue;
            if (!perLine.TryGetValue(line, out var durations)) perLine[line] = durations = [];
            durations.Add(clip.LengthMs);
        }

        var ambiguous = 0;
        var result = new List<ScriptLine>(script.Lines.Count);
        var stamped = 0;
        foreach (var line in script.Lines)
        {
            if (perLine.TryGetValue(line, out var durations))
            {
                var min = durations.Min();
                // All durations must lie within 15 % of the shortest: 1000 and 1150 pass, 1000 and
                // 1160 do not. A failing line keeps its previous OriginalMs and counts as
                // ambiguous.
                if (durations.Max() <= min * 1.15)
                {
                    // The average is rounded to one decimal place.
                    result.Add(line with { OriginalMs = Math.Round(durations.Average(), 1) });
                    stamped++;
                    continue;
                }
                ambiguous++;
            }
            result.Add(line);
        }

        // Only the properties listed here are carried into the new script.
        var outScript = new GameScript
        {
            GameId = script.GameId, Source = script.Source, Language = script.Language,
            ReadAt = script.ReadAt, Lines = result,
        };
        return (outScript, new VoiceLengthMatch(script.Lines.Count, stamped, clips.Count, matchedClips, ambiguous));
    }
}
