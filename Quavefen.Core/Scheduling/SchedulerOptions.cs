// Timing rules for when voiced lines play. Changing one changes what the
// player feels.
namespace Quavefen.Core.Scheduling;

public sealed class SchedulerOptions
{
    /// <summary>
    /// Defaults only; each is init-only, so a scheduler's rules are fixed once it is built.
    /// </summary>
    public int MaxBacklog { get; init; } = 4;

    // How close to the game's own gap we fire the next line.
    public double SmartTailMs { get; init; } = 700;
    public double ResponsiveTailMs { get; init; } = 250;

    public double NaturalMaxLagMs { get; init; } = 8000;
    public double SmartMaxLagMs { get; init; } = 4000;

    public double InterruptFadeMs { get; init; } = 45;

    // Text shown for this many seconds no longer counts as skipped by
    // upcoming speech.
    public double SkippedBefore { get; init; } = 0.6;

    // The same, for a line whose shown time was estimated rather than read
    // from the game.
    public double SkippedBeforeEstimate { get; init; } = 0.35;
}
