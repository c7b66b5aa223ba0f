namespace Quavefen.Core.Timing;

/// <summary>
/// Source of time, replaceable in tests.
/// </summary>
public interface IClock
{
    /// <summary>Current time in milliseconds.</summary>
    long Now { get; }
}
