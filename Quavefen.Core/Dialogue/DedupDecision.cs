namespace Quavefen.Core.Dialogue;

/// <summary>The deduplicator's verdict on a line: unique, or the twin of a line another source
/// already recorded. Rewrite says the candidate knows the speaker the recorded twin lacked.</summary>
public readonly record struct DedupDecision(bool IsDuplicate, long OriginalLine, string OriginalSource, bool Rewrite)
{
    public static DedupDecision Unique => new(false, 0, "", false);
}
