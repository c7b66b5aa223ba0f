namespace Quavefen.Core.Cache;

/// <summary>Cache statistics: entry count, size, and hit/miss counts.</summary>
public sealed record CacheStats(long Entries, long Bytes, long Hits, long Misses);
