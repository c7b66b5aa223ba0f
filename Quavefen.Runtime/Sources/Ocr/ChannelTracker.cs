using Quavefen.Core.Dialogue;
using Quavefen.Core.Timing;

namespace Quavefen.Runtime.Sources.Ocr;

/// <summary>
/// Where several places speak at once - lobby greetings above and below the scene picture, a chat over
/// the story - the games look alike (same galgame user frames, a bare boxless subtitle stripe), so only
/// position tells them apart, and each place is one voice either way.
///
/// A line belongs to the channel it overlaps vertically, or whose center it sits close to, as long as
/// it also overlaps it horizontally or starts at the same left edge. Each channel takes at most one
/// line per frame; a line that matches none opens a new channel.
/// </summary>
public sealed class ChannelTracker
{
    private readonly Dictionary<string, (RectF Box, long At)> _channels = new();
    private int _next;

    public string Assign(RectF box, long now, ISet<string> usedThisFrame)
    {
        string? best = null;
        // A score must beat 0.25 to join a channel; otherwise the line opens a new one.
        float bestScore = 0.25f;
        foreach (var (id, ch) in _channels)
        {
            // One line per channel per frame: two lines in one frame never merge, even when they
            // sit close.
            if (usedThisFrame.Contains(id)) continue;
            float v = MathF.Max(0, MathF.Min(ch.Box.Bottom, box.Bottom) - MathF.Max(ch.Box.Y, box.Y)) /
                      MathF.Max(0.0001f, MathF.Min(ch.Box.Height, box.Height));
            // Center distance counts as well: a line that grew still sits close to its channel.
            float h = MathF.Max(ch.Box.Height, box.Height);
            // 1 at the same center, 0 at 1.5 of the taller height apart; with height 0.04, centers
            // 0.03 apart score 0.5.
            float grow = 1 - MathF.Abs(ch.Box.CenterY - box.CenterY) / MathF.Max(0.0001f, 1.5f * h);
            float vProof = MathF.Max(v, grow);
            float u = MathF.Max(0, MathF.Min(ch.Box.Right, box.Right) - MathF.Max(ch.Box.X, box.X)) /
                      MathF.Max(0.0001f, MathF.Min(ch.Box.Width, box.Width));
            // Horizontally the line must overlap or share the left edge within 0.03; without
            // either the score is 0.
            float score = vProof * MathF.Max(u, MathF.Abs(ch.Box.X - box.X) < 0.03f ? 1f : 0f);
            if (score > bestScore) { best = id; bestScore = score; }
        }
        // New ids count up from c1 and are never reused after a channel expires.
        best ??= "c" + ++_next;
        _channels[best] = (box, now);
        usedThisFrame.Add(best);
        // Channels go stale - a place that stopped speaking for a minute no longer owns its spot.
        foreach (var id in _channels.Where(kv =>
                     MonoClock.ToMs(now - kv.Value.At) > 60000).Select(kv => kv.Key).ToList())
            _channels.Remove(id);
        return best;
    }
}
