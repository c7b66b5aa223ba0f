using Quavefen.Core.Speech;
using Quavefen.Core.Voices;

namespace Quavefen.Runtime;

/// <summary>One line the runtime spoke — the debug surface for the UI and latency tuning.</summary>
public sealed record SpokenLine
{
    public required long LineId { get; init; }
    public required string CharacterId { get; init; }
    public required string CharacterName { get; init; }
    public required string Text { get; init; }
    public required string VoiceName { get; init; }
    public required string Source { get; init; }
    /// <summary>
    /// Left at zero unless the creator sets it; only the required properties are always filled in.
    /// </summary>
    public double SpeakerConfidence { get; init; }
    /// <summary>The audio came from the cache (or was transformed from a cached render).</summary>
    public bool CacheHit { get; init; }
    /// <summary>It finished speaking while another line was playing (overlap guard).</summary>
    public bool Prefetched { get; init; }
    /// <summary>How the speaker shaped the delivery (from the dialogue's style — never the
    /// character's voice), so the picker can show why a line sounds the way it does.</summary>
    public SpeechStyle Style { get; init; }
    /// <summary>Resolved tempo multiplier (clamped character base × style factor).</summary>
    public double Tempo { get; init; } = 1;
    /// <summary>Stable text → playback start, ms (null when the line never played).</summary>
    public double? StableToPlaybackMs { get; set; }
    /// <summary>Visible text (PTT release) → playback start, ms.</summary>
    public double? VisibleToPlaybackMs { get; set; }
    /// <summary>Stable text → first synthesised audio, ms (transform/prefetch time excluded).</summary>
    public double? TtsFirstAudioMs { get; set; }
    /// <summary>"spoken", "stopped", "failed", or "queued".</summary>
    public string Outcome { get; set; } = "queued";
    /// <summary>
    /// Stamped with the local clock when the record is created, so it marks when the line was
    /// queued rather than when it played.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;
}
