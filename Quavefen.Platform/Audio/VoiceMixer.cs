using System.Collections.Concurrent;
using Quavefen.Core.Timing;

namespace Quavefen.Platform.Audio;

public enum PlaybackState
{
    Waiting, Playing, Paused, Stopping, Finished, Stopped,
    Completed = Finished,
}

public sealed class VoiceMixer
{
    public const int Rate = 48000, Channels = 2;
    private readonly object _gate = new();
    private readonly List<PlaybackItem> _items = new();
    private PlaybackItem[] _snapshot = Array.Empty<PlaybackItem>();   // for the render thread — no locks there
    private long _ids;
    private long _framesRendered;
    private float _master = 1f;
    private bool _paused;
    private bool _active;

    private readonly BlockingCollection<Action> _events = new(new ConcurrentQueue<Action>());

    // (frames rendered, clock stamp at that position): maps a rendered frame onto the playback clock.
    internal Func<(long Frames, long Stamp)?>? ClockReader;

    public VoiceMixer()
    {
        var t = new Thread(() =>
        {
            foreach (var a in _events.GetConsumingEnumerable())
            {
                // A throwing handler does not stop later events from being delivered.
                try { a(); }
                catch (Exception) { }
            }
        }) { IsBackground = true, Name = "Quavefen audio events" };
        t.Start();
    }

    /// <summary>Fired on the event thread when a source first produces a frame.</summary>
    public event Action<PlaybackItem>? Started;
    /// <summary>Fired on the event thread when a source ends, for any reason.</summary>
    public event Action<PlaybackItem>? Ended;
    /// <summary>True when at least one source is producing output; false when the mix is silent.</summary>
    public event Action<bool>? ActivityChanged;
    public float MasterVolume { get => _master; set => _master = Math.Clamp(value, 0f, 2f); }
    public long FramesRendered => Interlocked.Read(ref _framesRendered);

    public PlaybackItem Create(int sourceRate, object? tag = null)
    {
        var item = new PlaybackItem(Interlocked.Increment(ref _ids), sourceRate) { Tag = tag };
        // Publish a new array rather than mutate the old one, so Render can read _snapshot without
        // taking _gate.
        lock (_gate) { _items.Add(item); _snapshot = _items.ToArray(); }
        return item;
    }

    /// <summary>
    /// Returns a copy, so StopAll can call Stop, which removes items, while looping.
    /// </summary>
    public IReadOnlyList<PlaybackItem> Active { get { lock (_gate) return _items.ToList(); } }

    /// <summary>Fade out and remove. Default 30 ms.</summary>
    public void Stop(PlaybackItem item, double fadeMs = 30)
    {
        lock (_gate)
        {
            if (item.State is PlaybackState.Finished or PlaybackState.Stopping or PlaybackState.Stopped) return;
            // A Waiting item has produced no sound yet, so there is nothing to fade and it is
            // removed at once.
            if (item.State == PlaybackState.Waiting || fadeMs <= 0) { item.State = PlaybackState.Stopped; Remove(item); return; }
            // For example, 30 ms gives 30 / 1000 * 48000 = 1440 frames. The minimum of 1 keeps the
            // divisor at the fade-out step nonzero.
            item.FadeOutTotal = item.FadeOutLeft = Math.Max(1, (int)(fadeMs / 1000.0 * Rate));
            item.State = PlaybackState.Stopping;
        }
    }

    public void StopAll(double fadeMs = 30) { foreach (var i in Active) Stop(i, fadeMs); }

    /// <summary>Pause rendering (playback of everything stops) without tearing anything down.</summary>
    public void SetPaused(bool paused) => _paused = paused;
    public bool IsPaused => _paused;

    private void Remove(PlaybackItem item)
    {
        // Callers hold _gate.
        _items.Remove(item);
        _snapshot = _items.ToArray();
        item.Timings.Ended = MonoClock.Now;
        _events.Add(() => Ended?.Invoke(item));
    }

    /// <summary>Render into an interleaved stereo float buffer.</summary>
    public void Render(Span<float> buffer)
    {
        // With an odd length, the last float is left cleared and unmixed.
        int frames = buffer.Length / Channels;
        buffer.Clear();
        // Read the snapshot once. Items created during this call join on the next Render.
        var snap = _snapshot;
        long baseFrame = Interlocked.Read(ref _framesRendered);
        bool sounded = false;

        if (!_paused)
            foreach (var item in snap)
            {
                if (item.State is PlaybackState.Finished or PlaybackState.Stopped || item.Held) continue;
                float gain = item.Gain * _master;
                for (int f = 0; f < frames; f++)
                {
                    if (!item.TryRead(out float s))
                    {
                        // An item that drains while fading out ends as Stopped; otherwise it ends
                        // as Finished.
                        if (item.Drained) { Finish(item, item.State == PlaybackState.Stopping ? PlaybackState.Stopped : PlaybackState.Finished); break; }
                        // Going silent mid-utterance, without fade-out, is an underrun: one report per episode.
                        if (item.State == PlaybackState.Playing && !item.Starved) { item.Starved = true; item.Timings.Underruns++; }
                        // A fading item with no data ends now instead of waiting for more input.
                        if (item.State == PlaybackState.Stopping) { Finish(item, PlaybackState.Stopped); break; }
                        continue;
                    }
                    item.Starved = false;
                    if (item.State == PlaybackState.Waiting)
                    {
                        item.State = PlaybackState.Playing;
                        long atFrame = baseFrame + f;
                        // stamped at the true first-sample frame
                        item.StartFrame = atFrame;
                        item.Timings.HandedToDevice = MonoClock.Now;
                        item.Timings.PlaybackStart = EstimatePlayback(atFrame);
                        _events.Add(() => Started?.Invoke(item));
                    }
                    float env = 1f;
                    // Fade-in gain rises linearly as FadeInLeft counts down, reaching 1 at zero.
                    // For example, FadeInLeft 120 gives 0.5.
                    if (item.FadeInLeft > 0) { env *= 1f - item.FadeInLeft / 240f; item.FadeInLeft--; }
                    if (item.State == PlaybackState.Stopping)
                    {
                        // Linear fade-out. For example, a total of 1440 with 720 left gives 0.5.
                        // The frame that brings the count to zero is finished and not mixed.
                        env *= (float)item.FadeOutLeft / item.FadeOutTotal;
                        if (--item.FadeOutLeft <= 0) { Finish(item, PlaybackState.Stopped); break; }
                    }
                    float v = s * gain * env;
                    buffer[f * 2] += v; buffer[f * 2 + 1] += v;
                    item.PlayedFrames++; sounded = true;
                }
            }

        // Output guard: soft-limit samples near full scale so the device never hard-clips.
        for (int i = 0; i < buffer.Length; i++)
        {
            float x = buffer[i];
            // Samples within ±0.98 pass unchanged; beyond, the curve bends from 0.98 toward 1.0
            // without a step. For example, 0.99 becomes about 0.989 and 1.5 about 1.0.
            if (x > 0.98f || x < -0.98f) buffer[i] = MathF.CopySign(0.98f + 0.02f * MathF.Tanh((MathF.Abs(x) - 0.98f) / 0.02f), x);
        }

        Interlocked.Add(ref _framesRendered, frames);
        // Report only transitions. A paused render counts as silent. The local copy fixes the
        // value the queued callback sees.
        if (sounded != _active)
        {
            _active = sounded;
            bool now = sounded;
            _events.Add(() => ActivityChanged?.Invoke(now));
        }
    }

    /// <summary>Maps the stream position at which an item's first frame was rendered onto the
    /// clock reading supplied by <see cref="ClockReader"/>. Falls back to "now".</summary>
    private long EstimatePlayback(long frameIndex)
    {
        var clock = ClockReader?.Invoke();
        // For example, a clock pair of (96000, S) and a first frame at 96480 gives S plus 10 ms. A
        // Stamp of 0 means no reading, so fall back to now.
        if (clock is { Stamp: > 0 } c) return c.Stamp + MonoClock.FromMs((frameIndex - c.Frames) * 1000d / Rate);
        return MonoClock.Now;
    }

    private void Finish(PlaybackItem item, PlaybackState state)
    {
        lock (_gate)
        {
            // The render thread checks State without the lock, so Stop or another Finish may
            // already have removed the item. Re-check here so it is removed and reported once.
            if (item.State is PlaybackState.Finished or PlaybackState.Stopped) return;
            item.State = state; Remove(item);
        }
    }
}
