using Quavefen.Core.Cache;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Speakers;
using Quavefen.Platform.Audio;
using Quavefen.Tts;

namespace Quavefen.Runtime;

/// <summary>Per-utterance bookkeeping the queue carries through synth and playback.</summary>
internal sealed class UtteranceContext
{
    public required DialogueEvent Event { get; init; }
    public required Character Character { get; init; }
    public required AudioCacheKey Key { get; init; }
    public required SpokenLine Line { get; init; }
    public SpeechJob? Job;            // set when the job is enqueued
    public PlaybackItem? Item;        // set when it becomes audio
    /// <summary>
    /// Readonly reference, but the list itself is filled in place.
    /// </summary>
    public readonly List<float> Collected = new();
    public bool FromCache;
    /// <summary>
    /// Monotonic so intervals measured from it are unaffected by wall-clock changes.
    /// </summary>
    public long SpeakerAssignedAt;    // monotonic ms, for the debug surface
}
