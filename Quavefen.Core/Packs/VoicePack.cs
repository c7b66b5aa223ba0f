using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavefen.Core.Packs;

/// <summary>
/// Manifest of a voice package (manifest/voicepack.json in the pack directory).
///
/// A pack belongs to one game (Game). Playback priority per line:
///   1. Key lookup (stable voicepack key = content hash from gameId+speaker+text)
///   2. Text-normalized lookup within the cast members of the game
///   3. TTS
/// </summary>
public sealed record VoicePackManifest
{
    /// <summary>Current schema version.</summary>
    public const string CurrentSchema = "quavefen.voicepack/2";

    /// <summary>
    /// Shared options so reading and writing agree on camelCase names; case-insensitive matching
    /// also accepts manifests written with other casing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// A manifest without a schema field is assumed to be the current schema.
    /// </summary>
    public string Schema { get; init; } = CurrentSchema;
    /// <summary>Unique pack ID (directory name), e.g. "ssb-melee" or "rocketleague".</summary>
    public required string Id { get; init; }
    /// <summary>GameId this pack belongs to, e.g. "ssb-melee" or "rl". Required — a pack without a game is invalid.</summary>
    public required string Game { get; init; }
    /// <summary>Display name of the game (for the GUI), e.g. "Super Smash Bros. Melee" or "Rocket League".</summary>
    public string GameName { get; init; } = "";
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    /// <summary>
    /// Applies only when the manifest names no language.
    /// </summary>
    public string Language { get; init; } = "de";
    /// <summary>Pack version.</summary>
    public int Version { get; init; } = 1;
    /// <summary>Recommended engine ("cloud", "qwen", "kokoro"). The player may override.</summary>
    public string? Engine { get; init; }
    /// <summary>Declared coverage 0..1, share of lines from the game compendium that the pack supports.</summary>
    public double? Coverage { get; init; }
    /// <summary>
    /// Defaults to the load time only when the manifest omits the field, so a value from the file
    /// always wins.
    /// </summary>
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Empty lists rather than null when absent, so lookups can iterate without null checks.
    /// </summary>
    public List<PackCharacter> Cast { get; init; } = [];
    public List<PackLine> Lines { get; init; } = [];

    public static VoicePackManifest? Read(string path)
    {
        // A missing, unreadable or malformed manifest yields null instead of throwing, so callers
        // must treat null as an unusable pack; other exception types still propagate.
        try { return JsonSerializer.Deserialize<VoicePackManifest>(File.ReadAllText(path), Json); }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException) { return null; }
    }
}

/// <summary>
/// Character in a pack (broadcast-friendly name) with the source voice.
/// PitchSemitones/Speed describe how the source voice is adjusted.
/// </summary>
public sealed record PackCharacter(
    string Name,
    string Voice,
    double PitchSemitones = 0,
    double Speed = 1.0,
    string? Presentation = null);

/// <summary>
/// Line in a pack.
/// Key = content hash (voicepack key) of gameId+speaker+text, File = relative path of the WAV in the pack dir,
/// Ms = length of the WAV in milliseconds,
/// OriginalMs optionally for additional consistency with a compendium entry if the pack has such data (not required).
/// Next = optional follow-up character in sequences.
/// </summary>
public sealed record PackLine(
    string Key,
    string File,
    int Ms,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Next = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? OriginalMs = null);
