namespace Quavefen.Runtime.Sources;

using System.Collections.Concurrent;

using System.Collections.Generic;

using Quavefen.Core.Diagnostics;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Script;
using Quavefen.Core.Timing;
using Quavefen.Platform.Games;
using Quavefen.Platform.Memory;

/// <summary>
/// Dialogue read from the game's memory through a verified adapter (ARCHITECTURE.md 5a).
/// Preferred over OCR: exact text, no capture, and no feedback loop into Quavefen's
/// own notifications - there is no frame involved at all.
/// </summary>
public sealed class MemorySubtitleSource : SubtitleSourceBase
{
    private readonly IMemoryAdapter _adapter;
    private readonly GameWindow _window;
    private IMemoryDialogueReader? _reader; // worker thread only after Attach
    private ProcessMemory? _memory;
    private MemoryDialogue? _last;
    private long _lastEmit;
    private int _reattaches;
    private int _reattachesTotal;   // for diagnostics, not throttling
    private long _lastReattach;
    /// <summary>Reattaches only accumulate towards the give-up limit while they happen
    /// this close together; one hour of gameplay with a few updates must not.</summary>
    public const double ReattachWindowMs = 60000;
    private AdapterDiagnostics _diag = new();
    public int PollIntervalMs { get; init; } = 16;

    /// <summary>Lines queued after the current one (ARCHITECTURE.md 5a.5), only while
    /// the game exposes its message queue. Reported changed.</summary>
    private IReadOnlyList<UpcomingLine> _upcoming = System.Array.Empty<UpcomingLine>();

    /// <summary>Fired when the game's queue changes to a non-empty list.</summary>
    public event System.Action<IReadOnlyList<UpcomingLine>>? UpcomingChanged;

    /// <summary>How often to re-read the script while the game publishes it lazily.</summary>
    public int ScriptRetryMs { get; init; } = 15000;
    private long _nextScriptTry;
    private bool _scriptDone;

    /// <summary>Fired with the whole script once, on the worker thread.</summary>
    public event System.Action<IReadOnlyList<ScriptLine>, string>? ScriptRead;

    /// <summary>Length of the dialogue script once loaded, 0 if not readable.</summary>
    public int ScriptLines { get; private set; }

    /// <summary>Fired with the sound/voice volume when the game has a settings
    /// structure.</summary>
    public event System.Action<float, string>? VoiceVolumeRead;

    private long _nextVolumeTry;

    private void TryReadVolume(long now)
    {
        // Only readers that expose voice volume take part; others return at once on every call.
        if (_reader is not IGameVoiceVolume volumes || now < _nextVolumeTry)
            return;
        // The next attempt is scheduled before reading, so a throwing or null-returning read is
        // also retried only after 30 s, not on every invisible poll.
        _nextVolumeTry = now + MonoClock.FromMs(30000); // low frequency - at most every 30 s
        try
        {
            if (volumes.VoiceVolume() is { } v)
                VoiceVolumeRead?.Invoke(v, volumes.VoiceVolumeSetting);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            // Recorded under the current diagnostics; a later Attach replaces _diag and drops this
            // entry.
            _diag.Structure["volumeError"] = ex.GetType().Name;
        }
    }

    private void TryReadScript(long now)
    {
        if (_scriptDone || _reader is not IScriptReader script || now < _nextScriptTry)
            return;
        _nextScriptTry = now + MonoClock.FromMs(ScriptRetryMs);
        try
        {
            var lines = script.ReadScript();
            if (lines is null || lines.Count <= 0)
                return;
            // Set only after a non-empty result; null or an empty list keeps retrying every
            // ScriptRetryMs, and an exception does too.
            _scriptDone = true; // loaded once; the database does not change during a run
            ScriptLines = lines.Count;
            Trace.Add(TraceStage.QualityGate, source: Id, value: lines.Count,
                      detail: "dialogue database read");
            ScriptRead?.Invoke(lines, script.ScriptLanguage);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            _diag.Structure["scriptError"] = ex.GetType().Name;
        }
    }


    public MemorySubtitleSource(IMemoryAdapter adapter, GameWindow window,
                                PipelineTrace trace, PipelineMetrics metrics) : base(trace, metrics)
    {
        _adapter = adapter;
        _window = window;
    }

    public override string Id => _adapter.Id;
    public override SourceKind Kind => SourceKind.Memory;
    public override string DisplayName => _adapter.DisplayName;

    protected override void Run()
    {
        try { _memory = ProcessMemory.Open(_window.ProcessId); }
        catch (ProcessAccessException ex) { SetHealth(SourceHealth.Failed, "Prozess nicht lesbar", ex.Message); return; }

        if (!Attach())
            return;

        // Consecutive null reads; reset on any successful read and after each reattach, so three
        // misses in a row are needed before re-finding the structure.
        int misses = 0;
        while (!Stopping)
        {
            // Checked before every read so a closed game stops the source instead of counting
            // misses and reattaching.
            if (!_memory.IsAlive) { SetHealth(SourceHealth.Stopped, StatusGameExited); return; }

            // _reader is set here because Attach returned true before the loop and after every
            // reattach; a failed reattach returns before reaching this again.
            var d = _reader!.Read();
            long now = MonoClock.Now;

            if (d is null)
            {
                // One torn read is normal (ProcessMemory retries internally); persistent
                // failure means the game re-allocated the structure. Re-find it - the
                // pointer chain is never remembered (5a.1).
                if (++misses >= 3)
                {
                    SetHealth(SourceHealth.Degraded, "verbindet neu");
                    // The old reader is disposed before Attach replaces it, so only one reader
                    // holds the process at a time.
                    _reader.Dispose();
                    _reattaches++;
                    _reattachesTotal++;
                    _lastReattach = now;
                    _diag.Reattaches = _reattachesTotal;
                    // Backoff grows with reattaches inside the window: 250 ms, 500 ms, ... capped
                    // at 4000 ms from the sixteenth on. This path only sleeps with the shorter
                    // Sleep and then the poll interval.
                    Sleep(System.Math.Min(4000, 250 * _reattaches));
                    // The seventh reattach within ReattachWindowMs of the previous one gives up
                    // instead of attaching again; a failed Attach has already set its own Failed
                    // status, which this one then overrides.
                    if (_reattaches > 6 || !Attach()) { SetHealth(SourceHealth.Failed, "Dialogdaten nicht mehr gefunden", _diag.Error); return; }
                    misses = 0;
                }
                System.Threading.Thread.Sleep(PollIntervalMs);
                continue;
            }

            misses = 0;
            // Only a successful read more than ReattachWindowMs after the last reattach clears the
            // count, so reattaches spread over a long session never reach the give-up limit.
            if (_reattaches > 0 && MonoClock.ToMs(now - _lastReattach) > ReattachWindowMs)
                _reattaches = 0;
            if (Health != SourceHealth.Healthy)
                SetHealth(SourceHealth.Healthy, "liest");

            // Load-time reads, while the game is not mid-line: the whole script with
            // its language (ARCHITECTURE.md 6a.1), then any voice volume
            // the game stores (9a.1). Neither may pause or stall the dialogue read.
            if (!d.Visible)
            {
                TryReadScript(now);
                TryReadVolume(now);
            }

            // Compared element by element, so a reader returning a new list with the same lines
            // does not refire the event. A change to an empty list is stored but not reported.
            if (!System.Linq.Enumerable.SequenceEqual(d.Upcoming, _upcoming))
            {
                _upcoming = d.Upcoming;
                if (_upcoming.Count > 0)
                    UpcomingChanged?.Invoke(_upcoming);
            }

            // Emit on change, but also keep a trickle flowing during a long line so the
            // speech queue can schedule ahead. 50 ms granularity, not 16.
            if (_last is null || d.Visible != _last.Visible || d.Text != _last.Text ||
                d.Speaker != _last.Speaker || d.Complete != _last.Complete ||
                MonoClock.ElapsedMs(_lastEmit, now) >= 50)
            {
                _last = d;
                _lastEmit = now;
                Emit(new TextObservation
                {
                    SourceId = Id,
                    Kind = SourceKind.Memory,
                    Timestamp = now,
                    TraceId = NextTraceId(),
                    Blocks = !d.Visible || d.Text.Length == 0 ? System.Array.Empty<TextBlock>()
                        : new[] { new TextBlock
                        {
                            Text = d.Text, Speaker = d.Speaker,
                            Color = d.ColorArgb is { } a ? TextColor.FromArgb(a) : null,
                            Complete = d.Complete,
                            // WHOLE message, while this part streams -- a source that
                            // lacks it leaves this null and the shell falls back to
                            // the dialogue script (ARCHITECTURE.md 5a.10).
                            FullText = d.FullText is { Length: > 0 } f && f.Length >= d.Text.Length ? f : null,
                            // Observed, not classified (CONTRIBUTING.md).
                            Channel = "memory", Confidence = 1f,
                        } },
                });
            }

            System.Threading.Thread.Sleep(PollIntervalMs);
        }
    }

    private bool Attach()
    {
        try
        {
            _reader = _adapter.Attach(_memory!);
            // The new reader's diagnostics replace the old ones, so read counters restart after
            // each reattach while _reattachesTotal carries over.
            _diag = _reader.Diagnostics;
            SetHealth(SourceHealth.Healthy, $"verbunden ({_diag.AttachMs:0} ms, {_diag.RegionsScanned} Speicherbereiche durchsucht)");
            return true;
        }
        catch (AdapterIncompatibleException ex)
        {
            // Keeps the incompatible adapter's diagnostics so Diagnostics() can show why the
            // anchor check failed.
            _diag = ex.Diagnostics;
            // Not guessed around: a changed game build fails the anchor check (5a.2).
            SetHealth(SourceHealth.Failed, StatusAdapterIncompatible, ex.Message);
            return false;
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            SetHealth(SourceHealth.Failed, "Verbindung fehlgeschlagen", ex.Message);
            return false;
        }
    }

    public AdapterDiagnostics AdapterDiagnostics => _diag;

    public override IReadOnlyDictionary<string, string> Diagnostics()
    {
        var d = new Dictionary<string, string>
        {
            ["adapter"] = _adapter.Id,
            ["supportedVersions"] = _adapter.SupportedVersions,
            ["status"] = _diag.Status,
        };
        d["attachMs"] = _diag.AttachMs.ToString("0.0");
        d["regionsScanned"] = _diag.RegionsScanned.ToString();
        d["reads"] = _diag.Reads.ToString();
        d["failedReads"] = _diag.FailedReads.ToString();
        d["tornReads"] = _diag.TornReads.ToString();
        d["invalidStructures"] = _diag.InvalidStructures.ToString();
        // Lifetime total, unlike _reattaches which is reset for throttling.
        d["reattaches"] = _reattachesTotal.ToString();
        d["bytesRead"] = (_memory?.BytesRead ?? 0).ToString();
        foreach (var (k, v) in _diag.Structure)
            d["structure." + k] = v;
        // Error text is passed through Redactor before it leaves the source.
        if (_diag.Error is { } e) d["error"] = Redactor.Text(e);
        return d;
    }

    public override void Dispose()
    {
        // Base disposal runs first, before the reader and process handle it may still be using are
        // released.
        base.Dispose();
        _reader?.Dispose();
        _memory?.Dispose();
    }
}
