/*
 * Lists the stages a pipeline trace can record, from capture and OCR through dialogue handling,
 * cache and speech to playback, followed by alternate names.
 */
namespace Quavefen.Core.Diagnostics;

/// <summary>The pipeline stages a trace can record.</summary>
public enum TraceStage
{
    /// <summary>
    /// Values count up from FrameCaptured = 0 to Error = 23.
    /// </summary>
    FrameCaptured, OcrStarted, OcrCompleted, ObservationReceived,
    DialogueCandidate, DialogueStabilized, DialogueFiltered, DialogueDropped, DialogueCleared,
    DuplicateSuppressed, SpeakerAssigned,
    CacheHit, CacheMiss, TtsRequested, TtsStarted, FirstAudioChunk, AudioHandedToDevice,
    PlaybackStarted, PlaybackCompleted, PlaybackInterrupted, PlaybackDropped,
    SourceChanged, Warning, Error,
    /// <summary>
    /// A name assigned to another member shares its value and compares equal to it. A name with no
    /// value assigned takes the previous value plus one, so Capture is 24.
    /// </summary>
    Capture, RawText = ObservationReceived, Filtering = DialogueFiltered, DeduplicationPending,
    Duplicate = DuplicateSuppressed, LineCleared = DialogueCleared, CacheValidation, QualityGate,
    SpeakerResolved = SpeakerAssigned, TtsEnqueue = TtsRequested, TtsFirstAudio = FirstAudioChunk,
    AudioReady, AudioPlaybackStart = PlaybackStarted, AudioPlaybackEnd = PlaybackCompleted,
    Interrupted = PlaybackInterrupted, Dropped = PlaybackDropped, Speech, SourceReady, SourceFailed,
    VoicePack, Diagnostics, System, Info,
}
