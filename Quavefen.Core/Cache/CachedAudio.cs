namespace Quavefen.Core.Cache;

/// <summary>
/// One cached clip: its samples, their sample rate, and where the clip came from.
/// </summary>
public sealed record CachedAudio(float[] Samples, int SampleRate, string Origin);
