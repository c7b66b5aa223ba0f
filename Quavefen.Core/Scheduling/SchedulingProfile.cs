namespace Quavefen.Core.Scheduling;

/// <summary>
/// The preset scheduling profiles.
/// </summary>
public enum SchedulingMode
{
    Natural,
    Responsive,
    /// <summary>
    /// Members are a fixed preset set.
    /// </summary>
    Smart,
}

/// <summary>
/// The lifecycle state of an utterance.
/// </summary>
public enum UtteranceState
{
    Pending, Ready, Playing, Finished, Interrupted, Dropped,
    Played = Finished, Skipped = Dropped, Abandoned = Dropped,
}
