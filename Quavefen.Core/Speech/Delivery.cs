using System.Text.RegularExpressions;

namespace Quavefen.Core.Speech;

/// <summary>
/// How a line should be said, derived from the line itself. The same state
/// tints the voice and the reading pace (<see cref="SpeechPacing"/>), so tone
/// and tempo agree.
/// </summary>
public readonly record struct Delivery(SpeechStyle Style, double Tempo, double PauseScale, double Intensity)
{
    /// <summary>Full strength for each tonal step. Scaled by Intensity.</summary>
    public static Delivery For(SpeechStyle style, double intensity = 1) => style switch
    {
        SpeechStyle.Urgent => new(style, Tempo: 1.00 + 0.16 * intensity, PauseScale: 1.0 - 0.40 * intensity, intensity),
        SpeechStyle.Angry => new(style, Tempo: 1.00 + 0.06 * intensity, PauseScale: 1.0 - 0.15 * intensity, intensity),
        SpeechStyle.Excited => new(style, Tempo: 1.00 + 0.09 * intensity, PauseScale: 1.0 - 0.15 * intensity, intensity),
        SpeechStyle.Sad => new(style, Tempo: 1.00 - 0.10 * intensity, PauseScale: 1.0 + 0.30 * intensity, intensity),
        SpeechStyle.Calm => new(style, Tempo: 1.00 - 0.06 * intensity, PauseScale: 1.0 + 0.25 * intensity, intensity),
        SpeechStyle.Whisper => new(style, Tempo: 1.00 - 0.05 * intensity, PauseScale: 1.0 + 0.10 * intensity, intensity),
        _ => Neutral,
    };

    public static readonly Delivery Neutral = new(SpeechStyle.Neutral, 1, 1, 0);

    /// <summary>
    /// Stable identity for cache keys: same style and (roughly) same tonal
    /// strength must read the same from the cache across sessions.
    /// </summary>
    public string Key => FormattableString.Invariant($"{Style.ToString().ToLowerInvariant()}@{Tempo:0.00}/{PauseScale:0.00}");

    /// <summary>
    /// Emotional push of the line, 1.0 = neutral. Drives expressive voice
    /// params.
    /// </summary>
    public double Expressiveness => Style switch
    {
        SpeechStyle.Urgent => 1 + 0.20 * Intensity,
        SpeechStyle.Angry => 1 + 0.30 * Intensity,
        SpeechStyle.Excited => 1 + 0.35 * Intensity,
        SpeechStyle.Sad => 1 - 0.25 * Intensity,
        SpeechStyle.Calm => 1 - 0.20 * Intensity,
        SpeechStyle.Whisper => 1 - 0.40 * Intensity,
        _ => 1,
    };
}

/// <summary>
/// Decides how a line should be said from what the line *is* — the text and
/// its inline direction. Direction ("*schreit*", "(weint)") is explicit and
/// wins outright; otherwise words, punctuation and shouting decide.
/// Pure and shared: tone and pace both come from here.
/// </summary>
public static partial class DeliveryAnalyzer
{
    // Stage directions — unambiguous, they win outright.
    private static readonly (SpeechStyle Style, string[] Words)[] Directions =
    [
        (SpeechStyle.Whisper, ["flüstert", "flüsternd", "leise", "whisper", "whispers", "whispering", "murmelt", "murmurs", "raunt"]),
        (SpeechStyle.Angry, ["wütend", "zornig", "brüllt", "schreit", "knurrt", "angry", "furious", "shouts", "yells", "growls", "zischt", "hisses"]),
        (SpeechStyle.Urgent, ["panisch", "hektisch", "atemlos", "keucht", "panicked", "panicking", "frantic", "breathless", "gasps", "ängstlich", "afraid", "scared"]),
        (SpeechStyle.Sad, ["traurig", "weint", "schluchzt", "seufzt", "sad", "sadly", "cries", "sobs", "sighs", "leise weinend"]),
        (SpeechStyle.Excited, ["lacht", "fröhlich", "begeistert", "jubelt", "laughs", "happily", "excited", "cheers", "grinst", "grins"]),
        (SpeechStyle.Calm, ["ruhig", "kühl", "kalt", "herablassend", "spöttisch", "überlegen", "calmly", "coldly", "smugly", "mockingly", "sneers"]),
    ];

    // Cues that can be incidental ("ich verliere" vs "sie verliert das Interesse"); longer ones weigh more.
    private static readonly (SpeechStyle Style, string[] Words)[] Cues =
    [
        (SpeechStyle.Urgent, ["hilfe", "schnell", "lauf", "lauft", "renn", "rennt", "weg hier", "raus hier", "achtung", "vorsicht", "deckung", "runter", "beeil", "sie kommen", "er kommt", "es kommt", "zu spät", "keine zeit", "feuer", "help", "run", "hurry", "quick", "watch out", "look out", "get down", "get out", "they're coming", "no time", "move", "behind you", "hinter dir", "oh nein", "oh no", "gefahr", "danger"]),
        (SpeechStyle.Angry, ["verdammt", "verflucht", "verdammter", "idiot", "halt den mund", "halt's maul", "wag es", "wie kannst du", "lügner", "verräter", "ich warne dich", "das reicht", "raus!", "damn", "shut up", "how dare", "liar", "traitor", "enough!", "i warn you", "bastard", "mistkerl"]),
        (SpeechStyle.Excited, ["juhu", "hurra", "großartig", "fantastisch", "wunderbar", "endlich", "geschafft", "unglaublich", "toll", "super", "wir haben es", "yes!", "hooray", "awesome", "amazing", "wonderful", "finally", "we did it", "great!", "fantastic"]),
        (SpeechStyle.Sad, ["leider", "es tut mir leid", "tut mir so leid", "vermisse", "vermisst", "gestorben", "tot ", "ist tot", "nie wieder", "allein", "verloren", "weinen", "i'm sorry", "i miss", "is dead", "died", "never again", "alone", "lost him", "lost her", "farewell", "lebewohl"]),
        (SpeechStyle.Calm, ["natürlich", "selbstverständlich", "wie erwartet", "lächerlich", "erbärmlich", "narr", "knie nieder", "du wagst", "wie amüsant", "kein grund zur sorge", "ganz ruhig", "of course", "as expected", "pathetic", "fool", "kneel", "how amusing", "calm down", "no need to worry"]),
        (SpeechStyle.Whisper, ["psst", "pst,", "sei still", "nicht so laut", "leise!", "shh", "be quiet", "keep your voice down"]),
    ];

    /// <summary>
    /// Each alternative captures the note between *…*, (…) or […], 2 to 40 characters, and only one
    /// of the three groups succeeds per match.
    /// </summary>
    [GeneratedRegex(@"\*([^*]{2,40})\*|\(([^()]{2,40})\)|\[([^\[\]]{2,40})\]")]
    private static partial Regex DirectionRx();

    public static Delivery Analyze(string? text)
    {
        // Null, empty or whitespace-only text is Neutral with intensity 0.
        if (string.IsNullOrWhiteSpace(text)) return Delivery.Neutral;

        // 1. Explicit direction anywhere wins.
        foreach (Match m in DirectionRx().Matches(text))
        {
            // Notes are lowercased before matching; Directions entries are lowercase, and matching
            // is an ordinal substring test, so "schreit" also hits "schreitet".
            var note = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).ToLowerInvariant();
            // Directions order is the priority: a note matching both Whisper and Angry words
            // returns Whisper, and the first matching note in the text decides.
            foreach (var (style, words) in Directions)
                if (words.Any(w => note.Contains(w, StringComparison.Ordinal)))
                    return Delivery.For(style);
        }

        // Direction markers are replaced by a space, not removed, so words on either side do not
        // fuse into a false cue.
        var cleaned = DirectionRx().Replace(text, " ");
        // Padding with spaces lets cues such as "tot " match at the very end of the line.
        var lower = " " + cleaned.ToLowerInvariant() + " ";
        var letters = Text.TextNorm.CountLetters(cleaned);
        var exclaims = cleaned.Count(c => c == '!');
        var uppers = cleaned.Count(char.IsUpper);
        var lowers = cleaned.Count(char.IsLower);
        // ALL CAPS for a real stretch — not every "OK" in caps lock.
        var shouting = letters >= 6 && uppers > lowers * 2;
        // Both "..." and the single ellipsis character count, after trailing whitespace is
        // trimmed.
        var trailing = cleaned.TrimEnd().EndsWith("...", StringComparison.Ordinal) || cleaned.TrimEnd().EndsWith('…');

        // Every cue word found adds its weight: 1.0 for cues of six or more characters, 0.7 for
        // shorter ones. Cues that overlap ("verdammt" inside "verdammter") both count.
        var scores = new Dictionary<SpeechStyle, double>();
        foreach (var (style, words) in Cues)
            foreach (var w in words)
                if (lower.Contains(w, StringComparison.Ordinal))
                    scores[style] = scores.GetValueOrDefault(style) + (w.Length >= 6 ? 1.0 : 0.7);

        // Punctuation pushes: "!" intensifies, "?!" is alarm, ellipsis at the end
        // softens into sadness when nothing sharper is there.
        if (exclaims > 0)
        {
            // Exclamations only strengthen styles that already have a cue, adding at most 1.5
            // (three marks); Sad, Calm and Whisper are never raised by "!".
            foreach (var style in new[] { SpeechStyle.Urgent, SpeechStyle.Angry, SpeechStyle.Excited })
                if (scores.ContainsKey(style)) scores[style] += 0.5 * Math.Min(exclaims, 3);

            // Without any cue words, "!!", "?!" or shouting still mark the line:
            // short bursts read as urgent, longer ones as excited.
            if (scores.Count == 0 && (exclaims >= 2 || cleaned.Contains("?!") || shouting))
                scores[letters < 40 ? SpeechStyle.Urgent : SpeechStyle.Excited] = 0.8;
        }
        // Shouting adds 0.8 to the highest style so far, or to Angry when nothing scored. If the
        // exclamation branch above already set Urgent or Excited, that style gets the boost
        // instead.
        if (shouting)
        {
            // When several styles tie, MaxBy returns the first one inserted, which follows Cues
            // order.
            var loudest = scores.Count > 0 ? scores.MaxBy(kv => kv.Value).Key : SpeechStyle.Angry;
            scores[loudest] = scores.GetValueOrDefault(loudest) + 0.8;
        }

        // No sharp words, no emphasis — but a trailing ellipsis still softens
        // the line. (Checked on `cleaned`: direction markers like (whispers) at
        // the end of a sentence must not erase the ellipsis.)
        if (trailing && scores.Count == 0) scores[SpeechStyle.Sad] = 0.7;

        // Lines with no cues, punctuation or shouting stay Neutral.
        if (scores.Count == 0) return Delivery.Neutral;

        // A single short cue scores exactly 0.7 and passes. Example: one long cue plus two "!"
        // scores 2.0, so intensity is 1.0. A lone 0.7 cue gives 0.35, which is clamped up to 0.5.
        var best = scores.MaxBy(kv => kv.Value);
        // A single gentle cue is not worth a tonal step.
        if (best.Value < 0.7) return Delivery.Neutral;
        // Intensity tracks how convinced we are: one weak cue is mild, an
        // exclamation-heavy crowd of cues is maximum.
        return Delivery.For(best.Key, Math.Clamp(best.Value / 2.0, 0.5, 1.0));
    }
}

/// <summary>
/// How the scene currently sounds, carried across lines. A character can
/// tell us *once* that she is whispering; her next line — and the panicked
/// rooftop that follows — are silent, and must not revert to "happy robot".
/// </summary>
public sealed class SceneMood
{
    /// <summary>
    /// Timestamps are in MonoClock ticks and are turned into milliseconds through MonoClock.ToMs.
    /// </summary>
    private readonly Func<long> _now;
    private readonly Dictionary<string, (Delivery d, long at)> _byCharacter = new();
    /// <summary>
    /// This holds the last 12 resolved deliveries of any character, inherited ones included, so
    /// carried urgency can keep a chase going.
    /// </summary>
    private readonly List<(Delivery d, long at)> _recent = [];

    /// <summary>How long a character stays in the tone she used. ~5-9 s.</summary>
    public double CharacterMemoryMs { get; init; } = 9000;

    /// <summary>How long an urgent scene lets a radio voice break in. ~5-7 s.</summary>
    public double SceneMemoryMs { get; init; } = 7000;

    /// <summary>
    /// The clock can be injected so tests control time. The default is MonoClock.
    /// </summary>
    public SceneMood(Func<long>? now = null) => _now = now ?? (() => Timing.MonoClock.Now);

    /// <summary>
    /// The line's own delivery, possibly overridden by how the scene is:
    /// no cue? take the character's/the scene's tone. Own cues always win.
    /// </summary>
    public Delivery Resolve(string characterId, Delivery own)
    {
        // A carried tone is 60% of the last one. Example: Sad at 1.0 becomes 0.6, then 0.36 on the
        // next silent line, because the weakened result is what gets stored.
        var now = _now();
        var d = own;
        if (own.Style == SpeechStyle.Neutral)
        {
            // The character's own recent tone is checked before the scene's urgency. A neutral
            // line inside the memory window counts as no tone.
            if (_byCharacter.TryGetValue(characterId, out var last) && last.d.Style != SpeechStyle.Neutral
                && Timing.MonoClock.ToMs(now - last.at) < CharacterMemoryMs)
            {
                d = Delivery.For(last.d.Style, last.d.Intensity * 0.6);
            }
            else if (_recent.Count(r => r.d.Style == SpeechStyle.Urgent
                && Timing.MonoClock.ToMs(now - r.at) < SceneMemoryMs) >= 2)
            {
                // A running chase stays running even for the neutral line in the middle.
                d = Delivery.For(SpeechStyle.Urgent, 0.4);
            }
        }
        // The resolved delivery is stored, not the line's own one, and its timestamp is refreshed,
        // so carried tones last for as long as lines keep coming inside the window.
        _byCharacter[characterId] = (d, now);
        _recent.Add((d, now));
        // The list is capped so the urgency count stays bounded; the oldest entry goes first.
        if (_recent.Count > 12) _recent.RemoveAt(0);
        return d;
    }
}
