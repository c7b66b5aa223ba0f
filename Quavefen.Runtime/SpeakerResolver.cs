using Quavefen.Core.Dialogue;
using Quavefen.Core.Speakers;
using Quavefen.Core.Text;

namespace Quavefen.Runtime;

/// <summary>Who speaks a line, how sure that is, and whether the character was made for it.</summary>
public sealed record SpeakerDecision(Character Character, double Confidence, bool IsNew);

/// <summary>
/// Works out who speaks a committed line: the name the source gives, else the name plate, else
/// the "NAME:" label; a narrator name is the narrator. A line without a name is taken by its text
/// colour: a colour only one named character used is theirs; an unknown colour becomes a colour
/// character of its own. Without any of that, the narrator speaks.
/// </summary>
public sealed class SpeakerResolver(CharacterRegistry registry)
{
    public const double Named = 1.0, NearName = 0.8, ByColor = 0.7, NewColor = 0.5, Fallback = 0.3;

    public SpeakerDecision Resolve(DialogueEvent e)
    {
        var name = Clean(e.Block.Speaker) ?? Clean(e.Block.NamePlate) ?? (e.Label.HasSpeaker ? Clean(e.Label.Speaker) : null);
        var color = e.Block.Color;
        SpeakerDecision decision;
        if (name is not null)
        {
            decision = NamedSpeaker(name);
            if (color is { } c && !decision.Character.IsDefault) registry.RecordColor(c, decision.Character);
        }
        else if (color is { } c)
        {
            decision = ColorSpeaker(c);
        }
        else
        {
            decision = new SpeakerDecision(registry.GetDefault(), Fallback, false);
        }
        var character = decision.Character;
        // The character learns its line's colour; a new colour character was made with it.
        if (color is { } learned && !character.IsDefault && !(decision.IsNew && character.Origin == CharacterOrigin.Color))
            character.LearnColor(learned);
        character.LineCount++;
        character.LastSeen = DateTimeOffset.UtcNow;
        return decision;
    }

    /// <summary>The character of an upcoming line: a known name, or the narrator for a line without one; null for a name not met yet.</summary>
    public Character? ForUpcoming(string? speaker) =>
        Clean(speaker) is not { } name ? registry.GetDefault()
        : NameLexicon.IsNarrator(name) ? registry.GetDefault()
        : registry.FindByName(name);

    private SpeakerDecision NamedSpeaker(string name)
    {
        if (NameLexicon.IsNarrator(name)) return new SpeakerDecision(registry.GetDefault(), Named, false);
        if (registry.FindByName(name, tolerant: false) is { } exact) return new SpeakerDecision(exact, Named, false);
        if (registry.FindByName(name) is { } near) return new SpeakerDecision(near, NearName, false);
        var (presentation, reason) = NameLexicon.Guess(name);
        var created = registry.Add(new Character
        {
            Name = SpeakerLabelParser.NormalizeName(name), Origin = CharacterOrigin.Detected, Role = CharacterRole.Dialogue,
            Presentation = presentation, PresentationSource = reason == "none" ? "none" : "lexicon",
        });
        return new SpeakerDecision(created, Named, true);
    }

    private SpeakerDecision ColorSpeaker(TextColor color)
    {
        // A colour that only one named character has spoken in is theirs.
        if (registry.ColorUsageFor(color) is { NamedCharacters.Count: 1 } usage
            && registry.Get(usage.NamedCharacters.First()) is { } named)
        {
            registry.RecordColor(color, named);
            return new SpeakerDecision(named, ByColor, false);
        }
        var lab = Lab.FromColor(color);
        var known = registry.Snapshot().FirstOrDefault(c => c.Origin == CharacterOrigin.Color
            && c.Colors.Any(cluster => cluster.Center.FadeDeltaE(lab) <= 12));
        var character = known ?? registry.Add(new Character
        {
            Name = $"Sprecher {registry.Snapshot().Count(c => c.Origin == CharacterOrigin.Color) + 1} ({color.Hex})",
            Origin = CharacterOrigin.Color, Role = CharacterRole.Dialogue, Colors = [ColorCluster.From(lab)],
        });
        // The line's colour is counted once, for the character that speaks it.
        registry.RecordColor(color, character);
        return new SpeakerDecision(character, NewColor, known is null);
    }

    private static string? Clean(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim().TrimEnd(':');
}
