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
    /// Counts each clip key once, finished or not: a repeated line is one clip. Done is tracked separately.
    /// </summary>
    public int Total => Items.DistinctBy(i => i.Key.Hash).Count();
}
