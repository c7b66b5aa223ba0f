/*
 * Records, for a limited time, what the subtitle sources of each dubbing session report, and
 * writes it out as a zipped diagnostics report. The constructor subscribes to session starts and
 * to the current session. Attach hooks each session's events and its OCR source, either at once or
 * after a source switch brings one up. Every handler appends to capped in-memory collections under
 * the single _gate lock and does nothing once stopped. Stop can come from the timer, the user,
 * Save or Dispose, and only the first call takes effect. Save stops a running recording, then
 * serialises everything gathered.
 */
using System.Diagnostics;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;
using Quavefen.Platform.Capture;
using Quavefen.Platform.Diagnostics;
using Quavefen.Platform.Ocr;
using Quavefen.Runtime.Sources.Ocr;

namespace Quavefen.Runtime.Diagnostics;

/// <summary>Why an extended recording ended.</summary>
public enum RecordingStopReason { UserStop, TimeLimit, SessionEnded, Disposed }

/// <summary>
/// A time-limited recording of what the subtitle sources see: every dialogue event (with its text
/// only when chosen), the observations per source, the OCR discovery passes and, when chosen, up to
/// <see cref="MaxSamples"/> images of the subtitle region with personal-looking words masked.
/// Saved as an "extended" diagnostics report.
/// </summary>
public sealed class ExtendedRecording : IDisposable
{
    /// <summary>
    /// Caps the stored images. It is also what the KeepSamples predicate checks, so an OCR source
    /// is told to stop offering frames once the cap is reached.
    /// </summary>
    public const int MaxSamples = 20;
    /// <summary>
    /// Events past 20,000 are dropped without notice, which bounds memory on long recordings.
    /// </summary>
    private const int MaxEvents = 20_000;

    private readonly QuavefenHost _host;
    private readonly bool _includeSamples, _includeTexts;
    private readonly TimeSpan _maxDuration;
    /// <summary>
    /// Started at construction, so the "at" values in events and discovery passes are seconds since
    /// the recording began.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// One-shot timer: it fires once after maxDuration because its period is infinite. It runs on a
    /// thread-pool thread, which is why Stop takes the lock before checking IsRunning.
    /// </summary>
    private readonly Timer _limit;
    /// <summary>
    /// The trace total when recording began; Save hands it to ReportSections.AddState along with
    /// the host and session.
    /// </summary>
    private readonly long _traceStart;
    private readonly object _gate = new();
    private readonly List<object> _events = new();
    /// <summary>
    /// Per source id: how many observations arrived and the summed count of their blocks.
    /// </summary>
    private readonly Dictionary<string, (int Observations, int Blocks)> _observations = new();
    private readonly List<object> _discovery = new();
    private readonly List<VisualSample> _samples = new();
    /// <summary>
    /// Guarantees each session is subscribed once; Detach walks this set to unsubscribe.
    /// </summary>
    private readonly HashSet<DubbingSession> _attached = new();
    private readonly HashSet<OcrSubtitleSource> _ocrs = new();
    /// <summary>
    /// Null while running; Stop sets it once to the elapsed time, which freezes Elapsed at that
    /// value.
    /// </summary>
    private TimeSpan? _stoppedAt;

    public event Action<RecordingStopReason>? Stopped;
    public bool IsRunning => _stoppedAt is null;
    public TimeSpan Elapsed => _stoppedAt ?? _clock.Elapsed;
    public RecordingStopReason? StopReason { get; private set; }

    public ExtendedRecording(QuavefenHost host, bool includeSamples, bool includeTexts, TimeSpan maxDuration)
    {
        _host = host;
        _includeSamples = includeSamples;
        _includeTexts = includeTexts;
        _maxDuration = maxDuration;
        _traceStart = host.Trace.Total;
        // The host event is subscribed before the current session is read. A session starting in
        // between can reach Attach twice, and _attached.Add turns the second call into a no-op.
        host.SessionStarted += Attach;
        if (host.Session is { } session) Attach(session);
        // The timer is created last, so the limit counts from when the subscriptions are in place.
        _limit = new Timer(_ => Stop(RecordingStopReason.TimeLimit), null, maxDuration, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Listens where the session's sources offer it.</summary>
    private void Attach(DubbingSession session)
    {
        // A stopped recording attaches nothing, and a session already in the set returns before
        // subscribing again. The subscriptions themselves happen outside the lock.
        lock (_gate) if (!IsRunning || !_attached.Add(session)) return;
        var sources = session.Sources;
        sources.EventObserved += OnEvent;
        sources.Observed += OnObservation;
        // The OCR fallback starts later, when the manager switches to it.
        sources.Switched += OnSwitched;
        // The OCR source may not exist yet; Hook ignores null, and OnSwitched tries again after
        // each switch.
        Hook(sources.Ocr);
    }

    private void OnSwitched(Sources.SourceSwitch _)
    {
        List<DubbingSession> sessions;
        lock (_gate) sessions = _attached.ToList();
        // The switch event does not say which session switched, so every attached session's OCR
        // source is hooked; Hook's set makes repeats harmless.
        foreach (var session in sessions) Hook(session.Sources.Ocr);
    }

    private void Hook(OcrSubtitleSource? ocr)
    {
        if (ocr is null) return;
        // Same guard as in Attach: nothing is hooked after Stop, and an OCR source is hooked only
        // once.
        lock (_gate) if (!IsRunning || !_ocrs.Add(ocr)) return;
        ocr.DiscoveryPass += OnDiscovery;
        if (_includeSamples)
        {
            // The OCR source calls this predicate to decide whether to offer frames. It turns
            // false once the recording stops or MaxSamples images are stored.
            ocr.KeepSamples = () => IsRunning && _samples.Count < MaxSamples;
            ocr.SampleAvailable += OnSample;
        }
    }

    private void Detach()
    {
        // The host event is dropped first, so no new session attaches while the existing
        // subscriptions are being removed.
        _host.SessionStarted -= Attach;
        lock (_gate)
        {
            foreach (var session in _attached)
            {
                session.Sources.EventObserved -= OnEvent;
                session.Sources.Observed -= OnObservation;
                session.Sources.Switched -= OnSwitched;
            }
            foreach (var ocr in _ocrs)
            {
                ocr.DiscoveryPass -= OnDiscovery;
                ocr.SampleAvailable -= OnSample;
                // Clearing the predicate leaves the OCR source without a reference back to this
                // recording.
                ocr.KeepSamples = null;
            }
        }
    }

    /// <summary>The images recorded so far, to be checked before the report is saved.</summary>
    public IReadOnlyList<VisualSample> Samples { get { lock (_gate) return _samples.ToList(); } }

    /// <summary>
    /// Seconds since start, rounded to milliseconds; for example, 12.3456 s is stored as 12.346.
    /// </summary>
    private double At => Math.Round(_clock.Elapsed.TotalSeconds, 3);

    internal void OnEvent(DialogueEvent e)
    {
        lock (_gate)
        {
            if (!IsRunning || _events.Count >= MaxEvents) return;
            // Only counts and flags are stored, plus the body itself when texts were chosen;
            // otherwise just its letter count.
            _events.Add(new
            {
                at = At, kind = e.Kind.ToString(), source = e.SourceId, sourceKind = e.SourceKind.ToString(), line = e.LineId,
                segment = e.SegmentIndex, final = e.IsFinalSegment, letters = TextNorm.CountLetters(e.Body),
                category = e.Filter?.Category.ToString(), speakerLabel = e.Label.HasSpeaker, typewriter = e.Typewriter, reason = e.Reason,
                text = _includeTexts ? e.Body : null,
            });
        }
    }

    internal void OnObservation(TextObservation o)
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            // A source seen for the first time yields (0, 0), so its first observation stores (1,
            // its block count).
            var (n, blocks) = _observations.GetValueOrDefault(o.SourceId);
            _observations[o.SourceId] = (n + 1, blocks + o.Blocks.Count);
        }
    }

    private void OnDiscovery(IReadOnlyList<TextBlock> blocks, bool emitted)
    {
        lock (_gate)
        {
            // At most 500 discovery passes are kept.
            if (!IsRunning || _discovery.Count >= 500) return;
            _discovery.Add(new
            {
                at = At, emitted,
                blocks = blocks.Select(b => new { letters = TextNorm.CountLetters(b.Text), box = b.Bounds?.ToString(), color = b.Color?.Hex, text = _includeTexts ? b.Text : null }).ToList(),
            });
        }
    }

    private void OnSample(CapturedImage image, RectF region, IReadOnlyList<OcrWord> words)
    {
        // A quick check so full or stopped recordings skip the copy. The expensive copy, masking
        // and encoding then run outside the lock.
        lock (_gate) if (!IsRunning || _samples.Count >= MaxSamples) return;
        // A copy is masked: the source keeps reading its own frame.
        var copy = ImageOps.FromBgra((byte[])image.Pixels.Clone(), image.Width, image.Height, image.Timestamp, image.Source, image.ClientWidth, image.ClientHeight);
        var masked = SampleImages.MaskPersonal(copy, words);
        byte[] png;
        // If PNG encoding fails, the sample is dropped; only out-of-memory propagates.
        try { png = SampleImages.ToPng(copy); }
        catch (Exception e) when (e is not OutOfMemoryException) { return; }
        // Checked again because another sample may have taken the last slot during encoding. Ids
        // are 1-based positions, which Save turns into file names.
        lock (_gate)
            if (_samples.Count < MaxSamples)
                _samples.Add(new VisualSample(_samples.Count + 1, DateTimeOffset.Now, region, copy.Width, copy.Height, masked, png));
    }

    /// <summary>
    /// Only the first call records a reason; later calls return at once.
    /// </summary>
    public void Stop(RecordingStopReason reason)
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            _stoppedAt = _clock.Elapsed;
            StopReason = reason;
        }
        // The timer is disposed, handlers are detached and Stopped is raised after the lock is
        // released, so subscribers do not run while _gate is held.
        _limit.Dispose();
        Detach();
        Stopped?.Invoke(reason);
    }

    /// <summary>Stops a running recording and writes the report; its path.</summary>
    public string Save(string folder)
    {
        // Stopping first means no handler adds to the collections while they are written out.
        if (IsRunning) Stop(RecordingStopReason.UserStop);
        // Falls back to the last session, so a report saved after the game closed still describes
        // it.
        var session = _host.Session ?? _host.LastSession;
        var w = new ReportWriter("extended");
        w.Recording["seconds"] = Math.Round(Elapsed.TotalSeconds, 1);
        w.Recording["maxMinutes"] = _maxDuration.TotalMinutes;
        w.Recording["stopReason"] = StopReason?.ToString();
        w.Recording["includesTexts"] = _includeTexts;
        w.Recording["includesSamples"] = _includeSamples;
        ReportSections.AddState(w, _host, session, _traceStart, "no game was dubbed during the recording");
        if (session is not null)
        {
            // The second argument is true when the profile names no anti-cheat. A failure to
            // describe the process adds a note to Limits instead of aborting the save.
            try { w.AddJson("game-process.json", "quavefen.game-process/1", ProcessInspector.Fingerprint(session.Window, session.Profile.Identity.AntiCheat is null)); }
            catch (Exception e) when (e is not OutOfMemoryException) { w.Limits.Add("The game's process could not be described: " + e.GetType().Name); }
        }
        // Held while writing, so the collections are read consistently even against a late
        // handler.
        lock (_gate)
        {
            w.AddJsonLines("events.jsonl", "quavefen.events/1", _events);
            w.AddJson("observations.json", "quavefen.observations/1", _observations.ToDictionary(o => o.Key, o => new { observations = o.Value.Observations, blocks = o.Value.Blocks }));
            w.AddJsonLines("ocr-discovery.jsonl", "quavefen.ocr-discovery/1", _discovery);
            // D2 pads the id, so sample 3 becomes samples/sample-03.png.
            foreach (var s in _samples) w.AddSample($"samples/sample-{s.Id:D2}.png", s.Png);
        }
        w.Limits.Add("Extended recording: what the subtitle sources saw while it ran" + (_includeTexts ? ", with the dialogue text." : ", without the dialogue text (only counts, lengths and categories)."));
        if (_includeSamples) w.Limits.Add("Samples show the subtitle region; words that looked personal are masked, but the images are not guaranteed anonymous.");
        // The file name carries the diagnostics prefix and a local timestamp in yyyyMMdd-HHmmss
        // form; the writer's Save supplies the returned path.
        return w.Save(folder, $"{DiagnosticsService.Prefix}-extended-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
    }

    /// <summary>
    /// If the recording already stopped, the earlier reason stays in StopReason.
    /// </summary>
    public void Dispose() => Stop(RecordingStopReason.Disposed);
}
