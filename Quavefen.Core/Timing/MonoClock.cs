/*
 * Static helpers over Stopwatch timestamps; one millisecond equals Frequency / 1000 ticks.
 */
using System.Diagnostics;

namespace Quavefen.Core.Timing;

public static class MonoClock
{
    public static long Now => Stopwatch.GetTimestamp();
    public static long Frequency => Stopwatch.Frequency;
    public static double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
    public static double ElapsedMs(long since) => ToMs(Stopwatch.GetTimestamp() - since);
    public static double ElapsedMs(long from, long to) => ToMs(to - from);
    /// <summary>
    /// Truncates toward zero; at a Frequency of 10,000,000, 1.5 ms gives 15,000 ticks.
    /// </summary>
    public static long FromMs(double ms) => (long)(ms * Stopwatch.Frequency / 1000.0);
}
