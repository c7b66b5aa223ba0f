/*
 * Holds a predub run's progress snapshot, with counts, timing and byte totals, and a per-line
 * quality report of durations, tempo, attempt count and problems.
 */
namespace Quavefen.Runtime.Predub;

/// <summary>Progress snapshot of a predub run. Immutable.</summary>
public sealed record PredubProgress(
    string GameId,
    PredubState State,
    int Total,
    int Done,
    int Failed,
    TimeSpan Elapsed,
    TimeSpan? Remaining,
    long Bytes,
    string? Error = null,
    string Engine = "articulino", // predub backend identity
    string? Note = null)
{
    /// <summary>
    /// Share of items done, not counting failures; a zero total gives 0 instead of dividing by
    /// zero. For example, 3 done of 12 gives 0.25.
    /// </summary>
    public double Fraction => Total == 0 ? 0 : (double)Done / Total;
}

/// <summary>Per-line QC report.</summary>
public sealed record PredubLineReport(
    string LineId,
    double? TargetMs,
    double RawMs,
    double LengthMs,
    double Tempo,
    int Attempts,
    List<string> Problems,
    double BoundaryScore);
