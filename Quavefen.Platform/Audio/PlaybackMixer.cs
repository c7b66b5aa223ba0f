using System.Collections.Concurrent;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Quavefen.Core.Timing;

namespace Quavefen.Platform.Audio;

/// Upsamples float audio by 2x: even outputs pass the source samples
/// through, odd outputs come from a 48-tap Kaiser-windowed sinc (beta=7.5)
/// centred between two source samples. Stateful: feed consecutive clips
/// of one speak through the same instance.
public sealed class Upsampler2x
{
    private const int Taps = 48;

    private static readonly float[] Kernel = BuildKernel();

    private static float[] BuildKernel()
    {
        var h = new float[Taps];
        double beta = 7.5, i0b = I0(beta), sum = 0;
        for (int n = 0; n < Taps; n++)
        {
            // Taps are centred half a sample off, so m is never zero and sinc never divides by
            // zero: n = 0 gives m = -23.5.
            double m = n - (Taps / 2 - 0.5); // distance from the center between samples
            double x = m / (Taps / 2.0);
            double win = I0(beta * Math.Sqrt(Math.Max(0, 1 - x * x))) / i0b;
            double sinc = Math.Sin(Math.PI * m) / (Math.PI * m);
            h[n] = (float)(sinc * win);
            sum += h[n];
        }
        // Scaling to a sum of 1 keeps a constant input at the same level on the odd outputs.
        for (int i = 0; i < Taps; i++) h[i] /= (float)sum; // unity DC
        return h;
    }

    private static double I0(double x)
    {
        double s = 1, t = 1, h = x * x / 4;
        // 29 series terms suffice for beta 7.5.
        for (int k = 1; k < 30; k++) { t *= h / (k * k); s += t; }
        return s;
    }

    private readonly float[] _history = new float[Taps]; // previous chunk's tail

    public float[] Process(ReadOnlySpan<float> input)
    {
        var output = new float[input.Length * 2];
        // history holds the previous chunk's last 48 inputs
        var buf = new float[Taps + input.Length];
        _history.CopyTo(buf, 0);
        input.CopyTo(buf.AsSpan(Taps));
        for (int n = 0; n < input.Length; n++)
        {
            // Offset 24 delays output by 24 source samples so that all 48 taps have inputs;
            // Flush's 24 zeros push that delay out.
            int baseIdx = n + 24; // the source sample this output pair starts on
            output[2 * n] = buf[baseIdx]; // even phase: a source sample, passthrough
            // odd phase: FIR centred midway between buf[baseIdx] and buf[baseIdx + 1]
            float acc = 0;
            int start = n + 1;
            // Taps span buf[n+1] to buf[n+48], centred between buf[n+24] and buf[n+25].
            for (int k = 0; k < Taps; k++) acc += buf[start + k] * Kernel[k];
            output[2 * n + 1] = acc;
        }
        // Keeps the last 48 buffer samples for the next call; with fewer than 48 inputs, part of
        // the old history carries over.
        buf.AsSpan(input.Length, Taps).CopyTo(_history); // rolling history
        return output;
    }

    /// <summary>
    /// Returns 48 samples: the last 24 real inputs, interleaved with interpolated points.
    /// </summary>
    public float[] Flush() // tail: pad with zeros to push the last sample out
        => Process(new float[24]);
}

/// Where one speak spent its time inside playback (observability).
public sealed class PlaybackTimings
{
    public long Created, FirstSamplesQueued, HandedToDevice, PlaybackStart, Ended;
    public int Underruns;
}

/// One speak item in the shared 48 kHz device stream. Incoming clips are
/// re-timed to 48 kHz (2x FIR for 24 kHz, linear resampling otherwise) once
/// on arrival and queued as chunks for the render thread.
public sealed class PlaybackItem
{
    private readonly ConcurrentQueue<float[]> _chunks = new();
    private readonly Upsampler2x? _up;
    private readonly int _sourceRate;
    private float[]? _current;
    private int _pos;
    private volatile bool _complete;
    internal int FadeInLeft;
    internal int FadeOutLeft;
    internal int FadeOutTotal;
    internal bool Starved; // render thread marks it when out of PCM mid-item
    public long Id { get; }
    public object? Tag { get; init; } // owner's label
    public PlaybackTimings Timings { get; } = new() { Created = MonoClock.Now };
    public float Gain { get; set; } = 1f;
    public bool Held { get; set; } // paused: the mixer leaves it parked in place
    public PlaybackState State { get; internal set; }
    public long PlayedFrames { get; internal set; }
    public long QueuedFrames { get; private set; }
    public double DurationMs => QueuedFrames * 1000.0 / 48000.0;
    public double PlayedMs => PlayedFrames * 1000.0 / 48000.0;
    public bool IsComplete => _complete;
    public long StartFrame { get; internal set; } = -1;

    internal PlaybackItem(long id, int sourceRate)
    {
        Id = id;
        _sourceRate = sourceRate;
        // Only 24 kHz sources use the FIR; any other rate except 48 kHz uses Linear.
        if (sourceRate * 2 == 48000) _up = new Upsampler2x();
        FadeInLeft = 240; // 5ms — click-free start
    }

    public void Append(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return;
        float[] timed = _up != null ? _up.Process(samples)
            : _sourceRate == 48000 ? samples.ToArray()
            : Linear(samples, _sourceRate);
        if (Timings.FirstSamplesQueued == 0)
            Timings.FirstSamplesQueued = MonoClock.Now;
        // Counted in samples, one channel: the queued data is mono, so DurationMs reads it as 48
        // kHz frames.
        QueuedFrames += timed.Length;
        _chunks.Enqueue(timed);
    }

    public void Complete()
    {
        if (_complete) return;
        // The FIR tail is queued before _complete is set, so Drained can't go true before it
        // plays.
        if (_up != null) { var tail = _up.Flush(); QueuedFrames += tail.Length; _chunks.Enqueue(tail); }
        _complete = true;
    }

    private static float[] Linear(ReadOnlySpan<float> x, int rate)
    {
        // 44100 Hz input of 441 samples gives 480 outputs; each clip is resampled alone, with no
        // carry across clips.
        int n = (int)((long)x.Length * 48000 / rate);
        var o = new float[n];
        double step = rate / 48000.0;
        for (int i = 0; i < n; i++)
        {
            double p = i * step;
            int idx = (int)p;
            float frac = (float)(p - idx);
            // The final outputs past the last pair repeat the last sample instead of reading past
            // the end.
            o[i] = idx + 1 < x.Length ? x[idx] * (1 - frac) + x[idx + 1] * frac : x[Math.Min(idx, x.Length - 1)];
        }
        return o;
    }

    /// Render thread: the next sample of resampled audio.
    internal bool TryRead(out float sample)
    {
        while (_current == null || _pos >= _current.Length)
        {
            // Running dry returns silence and false without marking the item drained; the caller
            // decides if it's starved.
            if (!_chunks.TryDequeue(out _current)) { _current = null; sample = 0; return false; }
            _pos = 0;
        }
        sample = _current[_pos++];
        return true;
    }

    /// <summary>
    /// True only after Complete and once every queued chunk has been read.
    /// </summary>
    internal bool Drained => _complete && (_current == null || _pos >= _current.Length) && _chunks.IsEmpty;
}
