namespace Quavefen.Runtime.Predub;

public sealed record PredubPlan(
    string GameId,
    IReadOnlyList<PredubItem> Items,
    int Done,
    long LettersLeft,
    TimeSpan? Estimate,
    long EstimatedBytes,
    int Speakers,
    string Engine = "articulino")
{
    /// <summary>
    /// Counts all items, finished or not; Done is tracked separately.
    /// </summary>
    public int Total => Items.Count;
}
