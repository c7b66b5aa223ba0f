/*
 * Two IClock sources: one reads the live Stopwatch timestamp, and the other holds a value that
 * changes only when it is set or moved with AdvanceMs.
 */
namespace Quavefen.Core.Timing;

public sealed class SystemClock : IClock
{
    public long Now => MonoClock.Now;
    public static readonly SystemClock Instance = new();
}

public sealed class ManualClock : IClock
{
    public long Now { get; set; } = MonoClock.FromMs(1000); // ab 1 s Laufzeit
    public void AdvanceMs(double ms) => Now += MonoClock.FromMs(ms);
}
