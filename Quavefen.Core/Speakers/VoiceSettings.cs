namespace Quavefen.Core.Speakers;

/// <summary>The voice a character speaks with and how it is tuned.</summary>
public sealed record VoiceSettings
{
    public string VoiceId { get; init; } = string.Empty;
    /// <summary>
    /// Speed and pitch change the audio and are part of CacheFingerprint; Gain and UserChosen are
    /// not.
    /// </summary>
    public double Speed { get; init; } = 1;
    public double PitchSemitones { get; init; }
    public double Gain { get; init; } = 1;
    public Presentation Gender { get; init; }

    /// <summary>True if the user picked this voice — never auto-overwrite.</summary>
    public bool UserChosen { get; init; }

    /// <summary>What changes the synthesized audio, for cache keys.</summary>
    public string CacheFingerprint => FormattableString.Invariant($"{VoiceId}|s{Speed:0.00}|p{PitchSemitones:0.0}");
}
