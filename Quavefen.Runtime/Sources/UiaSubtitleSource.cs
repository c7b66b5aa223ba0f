/*
 * Polls UI Automation text under one game window and emits one TextObservation per pass. Run
 * discovers elements once. Each pass then reads all items, picks a short speaker hint, tracks
 * per-key text history to drop long-unchanged non-dialogue chrome, and turns screen bounds into
 * client-relative fractions. Health is then adjusted from the element count. The worker's writes
 * to the history and the count in Diagnostics both lock it.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;
using Quavefen.Platform.Games;
using Quavefen.Platform.Uia;

namespace Quavefen.Runtime.Sources;

/// <summary>
/// Subtitle source: reads visible text beneath a game window through UI Automation text controls.
/// Shared owner of one <see cref="UiaTextReader"/> cache; polled on a background thread.
/// </summary>
public sealed class UiaSubtitleSource : SubtitleSourceBase
{
    public int PollIntervalMs { get; init; } = 50;
    private readonly GameWindow _window;
    private readonly UiaTextReader _reader;
    /// <summary>
    /// For each element key it holds the last text, the number of changes and the clock time the
    /// key was first seen.
    /// </summary>
    private readonly Dictionary<string, (string text, int changes, long since)> _history = new();
    private long _reads;

    public UiaSubtitleSource(GameWindow window, PipelineTrace trace, PipelineMetrics metrics) : base(trace, metrics)
    {
        _window = window;
        _reader = new UiaTextReader(window.Hwnd);
    }

    public override string Id => "uia";
    public override SourceKind Kind => SourceKind.Uia;
    public override string DisplayName => "Text über UI Automation";

    /// <summary>Probe route B: count the text elements UIA can see under this window.</summary>
    public static (bool Available, int Elements, double Ms) Probe(nint hwnd)
    {
        var r = new UiaTextReader(hwnd) { MaxElements = 40 };
        r.Discover();
        var t = r.Read();
        // Available means at least one item was read; the time is discovery plus one read.
        return (t.Count > 0, t.Count, r.LastDiscoveryMs + r.LastReadMs);
    }

    protected override void Run()
    {
        _reader.Discover();
        SetHealth(_reader.ElementsFound > 0 ? SourceHealth.Healthy : SourceHealth.Degraded, $"{_reader.ElementsFound} Textelemente");
        while (!Stopping)
        {
            if (!Platform.Native.Win32.IsWindow(_window.Hwnd)) { SetHealth(SourceHealth.Stopped, StatusWindowClosed); break; }
            long now = MonoClock.Now;
            var items = _reader.Read();
            _reads++;
            // The first speaker hint of at most 40 characters wins; speaker is null if no hint
            // qualifies.
            string? speaker = items.FirstOrDefault(i => i.IsSpeakerHint && i.Text.Length <= 40)?.Text;
            var blocks = new List<TextBlock>();
            foreach (var it in items.Where(i => !i.IsSpeakerHint))
            {
                if (_history.TryGetValue(it.Key, out var h))
                {
                    // A change bumps the counter but keeps the first-seen time, so an element that
                    // ever changed is never filtered as chrome.
                    if (h.text != it.Text) h = (it.Text, h.changes + 1, h.since);
                }
                else h = (it.Text, 0, now);
                lock (_history) _history[it.Key] = h;
                // Constant interface chrome: seen for a long time, never changed, filter says non-dialogue.
                if (h.changes == 0 && MonoClock.ElapsedMs(h.since, now) > 5000 && !DialogueFilter.Classify(it.Text).IsDialogue) continue;
                var w = _window.ClientScreenRect;
                // For example, x = 500 in a client rect starting at 100 and 800 wide gives 0.5.
                // Empty bounds or a zero width leave the rect null.
                RectF? rect = it.Bounds.IsEmpty || w.Width <= 0 ? null
                    : new RectF((float)((it.Bounds.X - w.Left) / w.Width), (float)((it.Bounds.Y - w.Top) / w.Height), (float)(it.Bounds.Width / w.Width), (float)(it.Bounds.Height / w.Height));
                blocks.Add(new TextBlock { Text = it.Text, Speaker = speaker, Bounds = rect, Channel = it.Key, Confidence = 1f });
            }
            Emit(new TextObservation { SourceId = Id, Kind = SourceKind.Uia, Timestamp = now, Blocks = blocks, TraceId = NextTraceId() });
            if (_reader.ElementsFound == 0 && Health == SourceHealth.Healthy) SetHealth(SourceHealth.Degraded, "keine Textelemente");
            else if (_reader.ElementsFound > 0 && Health != SourceHealth.Healthy) SetHealth(SourceHealth.Healthy, $"{_reader.ElementsFound} Textelemente");
            // Uses plain Thread.Sleep rather than the interruptible Sleep, so Stop can wait up to
            // one full poll interval.
            Thread.Sleep(PollIntervalMs);
        }
    }

    public override IReadOnlyDictionary<string, string> Diagnostics() => new Dictionary<string, string>
    {
        ["elements"] = _reader.ElementsFound.ToString(), ["discoveries"] = _reader.Discoveries.ToString(),
        ["lastDiscoveryMs"] = _reader.LastDiscoveryMs.ToString("0.0"), ["lastReadMs"] = _reader.LastReadMs.ToString("0.0"),
        ["reads"] = _reads.ToString(), ["changingElements"] = CountChangingElements().ToString()
    };

    private int CountChangingElements()
    {
        lock (_history) return _history.Count(h => h.Value.changes > 0);
    }
}
