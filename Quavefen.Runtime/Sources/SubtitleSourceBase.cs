/*
 * Runs a subclass loop on one background thread and maps how it ends to health states. Start
 * spawns the thread, Run does the work and calls Emit for each observation, and SetHealth raises
 * HealthChanged only when the state really moves. Stop sets a flag that Run and Sleep poll and
 * calls OnStopRequested so blocking waits can wake. An exception escaping Run becomes Failed; any
 * other exit ends in Stopped.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Core.Diagnostics;

namespace Quavefen.Runtime.Sources;

/// <summary>
/// Base for all dialogue sources. Owns the worker thread, health state, and trace wiring.
/// A source must never throw into its caller and must stop promptly when <see cref="Stop"/> is called.
/// </summary>
public abstract class SubtitleSourceBase : ISubtitleSource
{
    private Thread? _thread;
    /// <summary>
    /// Volatile because Stop writes it on the caller's thread while the worker loop reads it
    /// without a lock.
    /// </summary>
    private volatile bool _stop;
    private SourceHealth _health;
    protected readonly PipelineTrace Trace;
    protected readonly PipelineMetrics Metrics;
    private long _traceIds;

    public abstract string Id { get; }
    public abstract SourceKind Kind { get; }
    public abstract string DisplayName { get; }
    public SourceHealth Health => _health;
    public string Status { get; protected set; } = "bereit";
    public string? LastError { get; protected set; }

    public event Action<ISubtitleSource, TextObservation>? Observed;
    public event Action<ISubtitleSource>? HealthChanged;

    protected SubtitleSourceBase(PipelineTrace trace, PipelineMetrics metrics) { Trace = trace; Metrics = metrics; }
    protected bool Stopping => _stop;

    protected void SetHealth(SourceHealth h, string status, string? error = null)
    {
        Status = status;
        // A null error keeps the previous LastError, so a crash message survives the status
        // changes that follow.
        if (error != null) LastError = error;
        // Any target other than Failed, including Stopped and Degraded, is traced as SourceReady.
        if (_health != h) { _health = h; Trace.Add(h == SourceHealth.Failed ? TraceStage.SourceFailed : TraceStage.SourceReady, 0, Id, null, h + ": " + Redactor.Text(status)); HealthChanged?.Invoke(this); }
    }

    protected void Emit(TextObservation o)
    {
        Metrics.Inc(ref Metrics.Observations);
        Observed?.Invoke(this, o);
    }

    protected long NextTraceId() => Interlocked.Increment(ref _traceIds);

    public void Start()
    {
        // While the thread is alive, a repeated Start does nothing; a finished thread is replaced
        // by a new one.
        if (_thread is { IsAlive: true }) return;
        _stop = false;
        SetHealth(SourceHealth.Starting, "startet");
        _thread = new Thread(() =>
        {
            try { Run(); }
            catch (Exception e) { SetHealth(SourceHealth.Failed, "abgestürzt", e.GetType().Name + ": " + e.Message); }
            finally { if (_health != SourceHealth.Failed) SetHealth(SourceHealth.Stopped, "gestoppt"); }
        })
        { IsBackground = true, Name = "Quavefen source " + Id, Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        OnStopRequested();
        // Join returns after at most 3000 ms even if Run has not yet observed Stopping.
        _thread?.Join(3000);
    }

    /// <summary>Hook for sources to interrupt a blocking wait (event set, condition variable, ...).</summary>
    protected virtual void OnStopRequested() { }

    /// <summary>The source loop. Run until <see cref="Stopping"/> is true.</summary>
    protected abstract void Run();

    /// <summary>Interruptible sleep.</summary>
    protected void Sleep(int ms)
    {
        // Sleeps in slices of at most 50 ms and checks the flag between them. For example, ms =
        // 120 sleeps 50, 50, 20, so a stop is noticed within about 50 ms.
        for (int e = 0; !_stop && e < ms; e += 50)
            Thread.Sleep(Math.Min(50, ms - e));
    }

    public virtual void Dispose() => Stop();

    public abstract IReadOnlyDictionary<string, string> Diagnostics();

    public const string StatusGameExited = "Spiel beendet";
    public const string StatusWindowClosed = "Fenster geschlossen";
    public const string StatusAdapterIncompatible = "Adapter nicht kompatibel";
}
