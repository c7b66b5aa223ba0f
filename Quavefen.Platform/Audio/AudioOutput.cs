using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Quavefen.Core.Timing;

namespace Quavefen.Platform.Audio;

/// <summary>An output device the user can pick.</summary>
public sealed record AudioDevice(string Id, string Name);

/// <summary>
/// Plays the <see cref="VoiceMixer"/> on a WASAPI output (shared mode, 48 kHz stereo float) and
/// tells the mixer when each rendered frame will be heard.
/// </summary>
public sealed class AudioOutput : IDisposable
{
    private const int LatencyTargetMs = 60;
    private readonly object _gate = new();
    private WasapiOut? _out;
    private string? _deviceId;
    private long _lastRead;
    private long _starvations;

    public VoiceMixer Mixer { get; } = new();
    public event Action<string>? Error;

    public bool IsRunning { get { lock (_gate) return _out?.PlaybackState == NAudio.Wave.PlaybackState.Playing; } }
    /// <summary>How long a rendered frame waits in the device before it is heard.</summary>
    public double LatencyMs { get; private set; }
    /// <summary>How often the device asked for audio later than its buffer lasts, so it ran dry.</summary>
    public long Starvations => Interlocked.Read(ref _starvations);

    public AudioOutput()
    {
        Mixer.ClockReader = () => _clock;
    }

    private (long Frames, long Stamp)? _clock;

    /// <summary>The active render devices.</summary>
    public IReadOnlyList<AudioDevice> Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(d => new AudioDevice(d.ID, d.FriendlyName)).ToList();
    }

    /// <summary>null or "" is the Windows default device. A running output moves to it.</summary>
    public void SetDevice(string? id)
    {
        bool restart;
        lock (_gate)
        {
            _deviceId = string.IsNullOrEmpty(id) ? null : id;
            restart = _out is not null;
        }
        if (restart) Start();
    }

    public void Start()
    {
        lock (_gate)
        {
            StopLocked();
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = _deviceId is null
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDevice(_deviceId);
                var output = new WasapiOut(device, AudioClientShareMode.Shared, true, LatencyTargetMs);
                output.PlaybackStopped += (_, e) => { if (e.Exception is { } ex) Error?.Invoke("Audioausgabe gestoppt: " + ex.Message); };
                output.Init(new MixerProvider(this));
                LatencyMs = LatencyTargetMs;
                output.Play();
                _out = output;
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
            {
                Error?.Invoke("Audioausgabe nicht verfügbar: " + ex.Message);
            }
        }
    }

    private void StopLocked()
    {
        _out?.Stop();
        _out?.Dispose();
        _out = null;
        _clock = null;
    }

    /// <summary>Called on the device's thread for each buffer it wants.</summary>
    private void Render(Span<float> buffer)
    {
        var now = MonoClock.Now;
        var frames = buffer.Length / VoiceMixer.Channels;
        // A buffer asked for later than the previous one lasts means the device played silence.
        if (_lastRead != 0 && MonoClock.ToMs(now - _lastRead) > LatencyMs + frames * 1000.0 / VoiceMixer.Rate)
            Interlocked.Increment(ref _starvations);
        _lastRead = now;
        // The first frame of this buffer is heard after the device's latency.
        _clock = (Mixer.FramesRendered, now + MonoClock.FromMs(LatencyMs));
        Mixer.Render(buffer);
    }

    public void Dispose()
    {
        lock (_gate) StopLocked();
    }

    private sealed class MixerProvider(AudioOutput owner) : IWaveProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(VoiceMixer.Rate, VoiceMixer.Channels);

        public int Read(Span<byte> buffer)
        {
            owner.Render(MemoryMarshal.Cast<byte, float>(buffer));
            return buffer.Length;
        }
    }
}
