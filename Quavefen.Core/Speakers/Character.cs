using System.Text.Json.Serialization;
using Quavefen.Core.Dialogue;

namespace Quavefen.Core.Speakers;

/// <summary>
/// One speaker: what they sound and look like. Voice and color are two facets
/// of the same person — the app already uses the color to tell who is talking.
/// </summary>
// Plain class, not a record: records are value-equal, but a character is
// identified by its instance, not by identical content.
public sealed class Character
{
    /// <summary>
    /// Default ids are "c_" plus 12 hex digits taken from a new GUID. Deserialized characters keep
    /// their stored id.
    /// </summary>
    public string Id { get; set; } = "c_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Display name, e.g. "Junge Frau (#1)" or "Fiona".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Every name seen for this character, for display and merging.</summary>
    public List<string> Aliases { get; set; } = new();

    public CharacterOrigin Origin { get; set; }
    public CharacterRole Role { get; set; }
    public Presentation Presentation { get; set; }

    /// <summary>How the explicit presentation was derived: lexicon, form, model, none.</summary>
    public string PresentationSource { get; set; } = "none";

    /// <summary>
    /// Mean vertical position (0 = top, 1 = bottom) of this character's
    /// subtitles.
    /// </summary>
    public double? MeanY { get; set; }

    /// <summary>The voice pool the presentation mapped into: "female", "male", or "model".</summary>
    public string? VoicePack { get; set; }

    /// <summary>Voice and the settings chosen per character.</summary>
    public VoiceSettings Voice { get; set; } = new();

    /// <summary>The colors this character has used, as Lab clusters.</summary>
    public List<ColorCluster> Colors { get; set; } = new();

    public int LineCount { get; set; }
    public DateTimeOffset FirstSeen { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>True if the user has renamed or adjusted this character — never auto-overwrite.</summary>
    public bool UserEdited { get; set; }

    /// <summary>
    /// Derived from Origin, so it is not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault => Origin == CharacterOrigin.Default;

    /// <summary>Learn one more color for this character (running average in Lab).</summary>
    public void LearnColor(TextColor color)
    {
        var lab = Lab.FromColor(color);
        // A colour joins its nearest cluster when it is within 14 units of it. Otherwise it starts
        // a new cluster, but only while there are fewer than four; after that, distant colours are
        // dropped.
        var close = Colors.OrderBy(c => c.Center.FadeDeltaE(lab)).FirstOrDefault();
        if (close != null && close.Center.FadeDeltaE(lab) < 14)
            close.Add(lab);
        else if (Colors.Count < 4)
            Colors.Add(ColorCluster.From(lab));
    }

    /// <summary>
    /// Null means no colours have been learned yet, which is different from a distance of 0.
    /// </summary>
    public double? ColorDistance(Lab lab) =>
        Colors.Count == 0 ? null : Colors.Min(c => c.Center.FadeDeltaE(lab));

    public override string ToString() => $"{Name} ({Id}, {Origin}, voice {Voice.VoiceId})";
}

public sealed class ColorUsage
{
    public ColorCluster Cluster { get; set; } = new();
    public int Lines { get; set; }
    public HashSet<string> NamedCharacters { get; set; } = new();
}

public sealed class CharacterRegistryState
{
    public List<Character> Characters { get; set; } = new();
    public List<ColorUsage> ColorUsage { get; set; } = new();
}
