namespace Quavefen.Platform.Memory;

/// <summary>
/// An adapter that can also read the game's own dialogue-voice level.
/// </summary>
public interface IGameVoiceVolume
{
    /// <summary>The game's own dialogue-voice level right now, or null when
    /// it is not available.</summary>
    float? VoiceVolume();

    /// <summary>Setting id the value comes from.</summary>
    string VoiceVolumeSetting { get; }
}
