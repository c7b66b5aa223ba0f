namespace Quavefen.Core.Cache;

/// <summary>
/// Read-only audio lookup tier: a plain hit check by <see cref="AudioCacheKey"/>.
/// </summary>
public interface IAudioLookup
{
    /// <summary>Short tag naming this lookup tier.</summary>
    string Name { get; }

    /// <summary>The clip's audio if this tier holds it, else null.</summary>
    CachedAudio? TryGet(AudioCacheKey key);
}
