using System.Threading.Channels;
using Quavefen.Core.Timing;
using Quavefen.Core.Speech;
using Quavefen.Tts.Articulino;

namespace Quavefen.Tts;

/// <summary>One speech request. The worker gets one or more <see cref="SpeechChunk"/>s
/// back, in order, as they are synthesised.</summary>
public sealed record SpeechRequest
{
    public required string Text { get; init; }
    public string Language { get; init; } = "de";
    public required Quavefen.Core.Voices.VoiceProfile Voice { get; init; }
    public Quavefen.Core.Speakers.VoiceSettings Settings { get; init; } = new();
    public SpeechPriority Priority { get; init; } = SpeechPriority.Normal;

    /// <summary>Correlation id: the VOX command or Voxoscript run that initiated this
    /// request. It flows unchanged through queueing, synthesis and playback so the overlay
    /// can show the whole chain under one shared id. 0 = unknown.</summary>
    public long TraceId { get; init; }

    /// <summary>Silence between sentences.</summary>
    public double PauseBetweenSentencesMs { get; init; } = 150;
    public double Tempo { get; init; } = 1.0;

    /// <summary>How the line is read. See <see cref="SpeechStyle"/>.</summary>
    public SpeechStyle Style { get; init; } = SpeechStyle.Auto;

    /// <summary>How many times longer the natural pauses come out. 1 = unchanged;
    /// above 1 makes the delivery measured.</summary>
    public double PauseScale { get; init; } = 1.0;

    /// <summary>How strongly punctuation shapes the melody. 1 = unchanged; below 1 the
    /// voice keeps its own pitch contour.</summary>
    public double Expressiveness { get; init; } = 1.0;

    public int ContinuationChars { get; init; } = 190;
}

/// <summary>One synthesised chunk, ready for playback.</summary>
public sealed class SpeechChunk
{
    public required float[] Samples { get; init; }
    public required int Index { get; init; }
    public required string Sentence { get; init; }
    /// <summary>Timing of the synthesis itself — model load, ONNX forward, then any
    /// post-processing as its own phase.</summary>
    public SentenceTimings? Timings { get; init; }
    /// <summary>Moment the chunk was handed to its consumer (first read or replay write) —
    /// the start of the playback phase.</summary>
    public long ReadyAt { get; init; }
}

/// <summary>A queued speech request with its lifecycle state.</summary>
public sealed class SpeechJob
{
    private static long s_ids;

    /// <summary>Raised by <see cref="Cancel"/> before the job completes, with the job
    /// itself as argument. The player uses it to abort the chunk it is *currently*
    /// playing: cancelling the token alone only stops what still has to be synthesised
    /// ahead, so without this an in-flight line ends naturally instead of being cut off.</summary>
    internal Action<SpeechJob>? OnCancel;
    internal int Written;
    internal volatile bool Preempted;

    private readonly Channel<SpeechChunk> _chunks = Channel.CreateUnbounded<SpeechChunk>(
        new UnboundedChannelOptions { SingleReader = false, SingleWriter = true });
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cts = new();

    internal SpeechJob(SpeechRequest request)
    {
        Request = request;
        Priority = request.Priority;
    }

    public long Id { get; } = Interlocked.Increment(ref s_ids);
    public SpeechRequest Request { get; }
    public SpeechPriority Priority { get; internal set; }
    public ChannelReader<SpeechChunk> Chunks => _chunks.Reader;
    public Task Completion => _done.Task;
    public CancellationToken Token => _cts.Token;

    // --- Voxlog stamps (MonoClock ticks; 0 = not happened) — the per-phase trace ---
    public long EnqueuedAt { get; } = MonoClock.Now;
    public long StartedAt { get; internal set; }
    /// <summary>First chunk available for playback.</summary>
    public long FirstChunkAt { get; internal set; }
    public long FinishedAt { get; internal set; }
    public bool IsCancelled => _cts.IsCancellationRequested;
    public Exception? Error { get; private set; }
    /// <summary>Backend that rendered the job, e.g. "qwen (vulkan:0)". Feeds the overlay.</summary>
    public string? Device { get; internal set; }
    /// <summary>The delivery the line was rendered with — settled before the first chunk,
    /// so the overlay can show "sentence / question / explanation" next to the engine.</summary>
    public SpeechStyle Style { get; internal set; }
    /// <summary>Per-sentence synthesis timing as chunks arrive — the overlay's per-line
    /// "gen" figure, and Voxlog's data.</summary>
    public List<SentenceTimings> Timings { get; } = new();

    public void Cancel()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        // Abort the in-flight line first, while the playback device is still live; the
        // producer's own OnCancellationRequested callback tears down the queued work.
        OnCancel?.Invoke(this);
        Complete(null);
    }

    internal bool Write(SpeechChunk c) => !_cts.IsCancellationRequested && _chunks.Writer.TryWrite(c);

    internal void Complete(Exception? error)
    {
        if (error is not null) Error = error;
        FinishedAt = MonoClock.Now;
        _chunks.Writer.TryComplete(error);
        _done.TrySetResult();
    }
}
