/*
 * Counts who speaks in a script and turns those counts into voice-casting decisions. The
 * constructor normalizes each speaker to a key, counts lines per key, and counts how often two
 * keys speak within a short run of lines. ShareCost turns those counts into a penalty for a
 * newcomer reusing a holder's voice. AssignVoices and Recast both pass ShareCost to the
 * VoiceAssigner as its cost callback. AssignVoices fills empty voices, biggest speakers first.
 * Recast changes a voice the user did not choose when it collides with a bigger speaker holding
 * the same voice.
 */
using Quavefen.Core.Script;
using Quavefen.Core.Speakers;
using Quavefen.Core.Text;

namespace Quavefen.Core.Voices;

public sealed class ScriptCast
{
    /// <summary>
    /// How many preceding counted lines are checked when deciding which speakers appear together
    /// with the current one.
    /// </summary>
    private const int Window = 3;

    /// <summary>
    /// A character with at least this fraction of all counted lines is a lead; with 200 lines, 20
    /// or more.
    /// </summary>
    private const double LeadShare = 0.10;

    /// <summary>
    /// Returned for a lead holder; the other cost terms sum to at most 11, so this always outweighs
    /// them.
    /// </summary>
    private const double Exclusive =
        1_000_000;

    private readonly int _total;
    private readonly Dictionary<string, int> _lines = new();
    private readonly Dictionary<string, string> _names = new();

    /// <summary>
    /// Keyed by the ordinal-ordered pair from Pair, so (a, b) and (b, a) share one entry.
    /// </summary>
    private readonly Dictionary<(string, string), int>
        _together = new();

    public ScriptCast(
        IEnumerable<ScriptLine> lines)
    {
        var recent = new Queue<string>();

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(
                line.Speaker))
            {
                continue;
            }


            var label =
                SpeakerLabelParser.NormalizeName(
                    line.Speaker.Trim());

            var key =
                CharacterRegistry.NameKey(label);

            // Blank speakers and names with an empty key are skipped and do not count toward
            // _total.
            if (key.Length == 0)
            {
                continue;
            }

            // The first label seen for a key stays its display name.
            _names.TryAdd(key, label);
            _lines[key] = _lines
                .GetValueOrDefault(key) + 1;

            _total++;

            // Distinct stops a speaker repeated in the window from counting twice; with window A,
            // A, B, a line by C adds one each to (A, C) and (B, C).
            foreach (var other in
                recent.Distinct())
            {
                if (other != key)
                {
                    _together[Pair(key, other)]
                        = _together
                            .GetValueOrDefault(
                                Pair(key, other)
                            ) + 1;
                }
            }

            recent.Enqueue(key);

            // Keeps at most Window keys, dropping the oldest.
            if (recent.Count > Window)
            {
                recent.Dequeue();
            }
        }
    }

    public IReadOnlyList<string> ByLines =>
        [.. _lines
            .OrderByDescending(static kv =>
                kv.Value)
            .ThenBy(static kv => kv.Key,
                StringComparer.Ordinal)
            .Select(kv => _names[kv.Key])];

    /// <summary>
    /// Uses the highest count among name and aliases, not their sum.
    /// </summary>
    public int LinesOf(Character c) =>
        Keys(c)
            .Max(k =>
                _lines.GetValueOrDefault(k));

    public int Together(
        Character a,
        Character b) =>
        Keys(a)
            .SelectMany(x =>
                Keys(b)
                    .Select(y =>
                        _together
                            .GetValueOrDefault(
                                Pair(x, y)
                            )
                    )
            )
            .DefaultIfEmpty(0)
            .Max();

    public double ShareCost(
        Character newcomer,
        Character holder)
    {
        var hls = LinesOf(holder);

        if (IsLead(holder))
        {
            return Exclusive;
        }

        // Rises linearly from 0.5 to 3.0 as holder lines go from 0 to 50; 20 lines gives 0.5 + 2.5
        // × 0.4 = 1.5.
        var cost =
            0.5 +
            (2.5 *
            Math.Min(1.0, hls / 50.0));

        if (hls >= 50
            && LinesOf(newcomer) >= 50)
        {
            cost += 2.0;
        }

        var together =
            Together(newcomer, holder);

        if (together > 0)
        {
            // Speaking near each other adds 3 plus up to 3 more; 10 co-occurrences add 3 + 2 = 5.
            cost += 3.0 +
                Math.Min(3.0, together / 5.0);
        }

        return cost;
    }

    public int AssignVoices(
        Func<string, Character?>
            characterFor,
        CharacterRegistry registry,
        VoiceAssigner assigner,
        string gameId)
    {
        int count = 0;

        foreach (var name in ByLines)
        {
            var c =
                characterFor(name);

            if (c is null)
            {
                continue;
            }

            // Characters that already have a voice are left unchanged and not counted.
            if (!string.IsNullOrEmpty(
                    c.Voice.VoiceId))
            {
                continue;
            }


            var choice =
                assigner.Choose(
                    c,
                    registry.Snapshot(),
                    gameId,
                    holder =>
                        ShareCost(c, holder));

            registry.SetVoice(
                c.Id,
                c.Voice with
                {
                    VoiceId =
                        choice.VoiceId,
                    UserChosen = false
                });
            count++;
        }

        return count;
    }

    public IReadOnlyList<
        (Character Who,
         string From,
         string To)> Recast(
        CharacterRegistry registry,
        VoiceAssigner assigner,
        string gameId)
    {
        var list =
            new List<
                (Character,
                 string,
                 string)
            >();
        var held =
            new List<Character>();

        // Sorted biggest first, so each character is checked only against those already in held,
        // which have at least as many lines.
        var victims =
            registry.Snapshot()
                .Where(c =>
                    !c.IsDefault
                    && !string.IsNullOrEmpty(
                        c.Voice.VoiceId)
                    && LinesOf(c) > 0)
                .OrderByDescending(
                    LinesOf);

        foreach (var c in victims)
        {
            if (!c.Voice.UserChosen &&
                held.Any(o =>
                    o.Voice.VoiceId ==
                        c.Voice.VoiceId
                    && Clash(c, o)))
            {
                var from =
                    c.Voice.VoiceId;
                // The assigner is given only the held characters, not the full registry snapshot.
                var choice =
                    assigner.Choose(
                        c,
                        held,
                        gameId,
                        holder =>
                            ShareCost(c, holder));

                registry.SetVoice(c.Id,
                    c.Voice with
                    {
                        VoiceId =
                            choice.VoiceId
                    });
                list.Add((
                    c,
                    from,
                    choice.VoiceId));
            }

            // Every character joins held, whether recast or not, user-chosen ones included.
            held.Add(c);
        }

        return list;
    }

    private bool Clash(
        Character c,
        Character holder) =>
        IsLead(holder) ||
        Together(c, holder) > 0;

    private bool IsLead(Character c) =>
        LinesOf(c) >=
            (LeadShare * _total);

    private IEnumerable<string> Keys(
        Character c) =>
        c.Aliases.Prepend(c.Name)
            .Select(
                CharacterRegistry.NameKey);

    private static (string, string) Pair(
        string a,
        string b) =>
        string.CompareOrdinal(a, b) < 0
            ? (a, b)
            : (b, a);
}
