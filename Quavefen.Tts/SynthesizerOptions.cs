/*
 * Immutable settings for the synthesizer: the model installer and voice bank must be set at
 * construction, while every other value has an overridable default.
 */
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Models;

namespace Quavefen.Tts;

public sealed class SynthesizerOptions
{
    public required ModelInstaller Models { get; init; }
    public required VoiceBank Voices { get; init; }
    public int Threads { get; init; } = 4;
    /// <summary>
    /// Left unset, Device and DeviceId both hold their zero default values.
    /// </summary>
    public InferenceDevice Device { get; init; }
    public int DeviceId { get; init; }
    public int MaxQueue { get; init; } = 8;
    /// <summary>
    /// Sprechtempo als Ziel in Buchstaben pro Sekunde.
    /// </summary>
    public double TargetLettersPerSecond { get; init; } = 15.0;
    public float LeadingPauseUnits { get; init; } = 30.0f;
    public bool TightenSilence { get; init; } = true;
    public bool Intonation { get; init; } = true;
    public bool UniformRate { get; init; } = false;
}
