/*
 * Queues utterances in submission order and plays at most one at a time through an IPlaybackPort.
 * The SchedulingMode decides whether stale or replaced utterances are dropped and whether the
 * playing one is interrupted. Callers Submit, mark an utterance Ready once it can play, report
 * LineCleared and Cover as lines disappear or merge, and report Finished when playback ends. Tick
 * drives aging between those events. Each public entry point takes one lock, and most end in
 * Advance, which drops over-age items and then starts the oldest pending item only if it is Ready.
 */
using Quavefen.Core.Timing;

namespace Quavefen.Core.Scheduling;

/// <summary>Der Player des gesamten Spiels: genau eine Sprachausgabe, jederzeit.</summary>
public sealed class DialogueScheduler
{
    private readonly IPlaybackPort _port;
    private readonly IClock _clock;
    private readonly SchedulerOptions _o;
    /// <summary>
    /// Holds the pending items plus the playing one until Finished, Interrupt or Drop removes it.
    /// </summary>
    private readonly List<Utterance> _items = new();
    private readonly object _gate = new();

    /// <summary>Diagnoseereignis: jede Entscheidung mit der betroffenen Rede.</summary>
    public event Action<Utterance, string>? Decision;
    public SchedulingMode Mode { get; set; } = SchedulingMode.Smart;
    public bool Paused { get; set; }

    public DialogueScheduler(IPlaybackPort port, IClock? clock = null, SchedulerOptions? options = null)
    {
        _port = port;
        _clock = clock ?? SystemClock.Instance;
        _o = options ?? new SchedulerOptions();
    }

    /// <summary>
    /// A snapshot copy taken under the lock, leaving out Current.
    /// </summary>
    public IReadOnlyList<Utterance> Pending { get { lock (_gate) return _items.Where(i => i != Current).ToList(); } }
    public Utterance? Current { get; private set; }

    public void Submit(Utterance u)
    {
        lock (_gate)
        {
            _items.Add(u);
            var live = Current;
            // In Responsive mode, while a different line is playing, every unfinished pending
            // utterance for another line committed before the new one is dropped. The playing
            // utterance is left for Advance to decide.
            if (live is not null && live.LineId != u.LineId && Mode == SchedulingMode.Responsive)
                foreach (var old in _items.Where(i => i != live && i.LineId != u.LineId && !i.IsDone && i.CommittedAt < u.CommittedAt).ToList())
                    Drop(old, "durch eine neuere Zeile ersetzt");
            // Submit does not call Advance, so the new item starts only after Ready or a later
            // Tick.
            EnforceBacklog();
        }
    }

    public void Ready(Utterance u)
    {
        lock (_gate)
        {
            // An utterance that has already ended stays ended; a late Ready cannot revive it.
            if (u.IsDone) return;
            u.State = UtteranceState.Ready;
            u.ReadyAt = _clock.Now;
            Advance();
        }
    }

    /// <summary>Die Zeile ist nicht mehr sichtbar. Je nach Modus werden wartende Reden zu ihr verworfen oder die laufende unterbrochen.</summary>
    public void LineCleared(long lineId)
    {
        lock (_gate)
        {
            var now = _clock.Now;
            // Includes the playing utterance, so Skipped and AdvancedByGame later see it as
            // cleared.
            foreach (var i in _items.Where(i => i.Speaks(lineId)))
            {
                i.LineVisible = false;
                i.LineClearedAt = now;
            }
            // Natürlich: nur den Zeitpunkt merken, nichts verwerfen oder unterbrechen.
            if (Mode == SchedulingMode.Natural) return;
            // Smart drops only pending items judged Skipped, while Responsive drops every pending
            // item for the line.
            foreach (var u in _items.Where(i => i.Speaks(lineId) && i != Current && !i.IsDone && (Mode == SchedulingMode.Responsive || Skipped(i))).ToList())
                Drop(u, "Zeile war schon weg, bevor sie gesprochen wurde");
            var cur = Current;
            // Cut only when more than ResponsiveTailMs remains, so a nearly finished sentence
            // completes.
            if (cur is not null && cur.Speaks(lineId) && Mode == SchedulingMode.Responsive && _port.RemainingMs(cur) > _o.ResponsiveTailMs)
                Interrupt(cur, "Zeile nicht mehr sichtbar");
            Advance();
        }
    }

    /// <summary>Die Rede spricht auch die angegebene Zeile und gilt damit wieder als sichtbar.</summary>
    public void Cover(Utterance u, long lineId)
    {
        lock (_gate)
        {
            if (u.IsDone) return;
            u.Covered.Add(lineId);
            u.LineVisible = true;
            Decision?.Invoke(u, $"speaks line {lineId} too");
        }
    }

    public void Finished(Utterance u)
    {
        lock (_gate)
        {
            // Only a Playing utterance becomes Finished. One already interrupted or dropped keeps
            // its state and outcome but is still removed.
            if (u.State == UtteranceState.Playing) { u.State = UtteranceState.Finished; u.Outcome ??= "finished"; }
            u.EndedAt = _clock.Now;
            _items.Remove(u);
            if (Current == u) Current = null;
            Advance();
        }
    }

    /// <summary>Gibt eine Rede auf: die laufende wird unterbrochen, eine wartende verworfen.</summary>
    public void Abandon(Utterance u, string reason)
    {
        lock (_gate)
        {
            if (u.IsDone) return;
            if (u == Current) Interrupt(u, reason); else Drop(u, reason);
            Advance();
        }
    }

    /// <summary>Regelmäßig rufen, damit veraltete Reden verworfen und bereite gestartet werden.</summary>
    public void Tick() { lock (_gate) Advance(); }

    /// <summary>Beendet jede Rede.</summary>
    public void StopAll(string reason)
    {
        lock (_gate)
        {
            // No Advance follows, so nothing starts until the next call that advances.
            foreach (var u in _items.ToList()) { if (u == Current) Interrupt(u, reason); else Drop(u, reason); }
            Current = null;
        }
    }

    private void Advance()
    {
        var now = _clock.Now;
        foreach (var u in _items.Where(i => i != Current && !i.IsDone).ToList())
        {
            // Natural mode, and Smart items the game advanced itself, get NaturalMaxLagMs;
            // everything else, including all of Responsive, gets SmartMaxLagMs. Age counts from
            // CommittedAt, not from ReadyAt.
            double max = Mode == SchedulingMode.Natural || (Mode == SchedulingMode.Smart && AdvancedByGame(u))
                ? _o.NaturalMaxLagMs : _o.SmartMaxLagMs;
            if (MonoClock.ToMs(now - u.CommittedAt) > max) Drop(u, "zu alt");
        }
        // While paused, items still age out, but nothing starts.
        if (Paused) return;
        var next = _items.FirstOrDefault(i => i != Current && !i.IsDone);
        // Strictly head-of-line: if the oldest pending item is not Ready, newer ready ones wait
        // behind it.
        if (next is null || next.State != UtteranceState.Ready) return;
        var cur = Current;
        if (cur is not null)
        {
            // A pending utterance for the same line never interrupts; it waits for the current one
            // to finish.
            if (cur.LineId == next.LineId) return;
            // Smart switches only when the current line was skipped and more than SmartTailMs of
            // it remains.
            bool switches = Mode switch
            {
                SchedulingMode.Natural => false,
                SchedulingMode.Responsive => true,
                _ => Skipped(cur) && _port.RemainingMs(cur) > _o.SmartTailMs
            };
            if (!switches) return;
            Interrupt(cur, Mode == SchedulingMode.Responsive ? "neuere Zeile" : "Zeile nicht mehr sichtbar, neuere Zeile bereit");
        }
        Start(next);
    }

    // Übersprungen ist eine Zeile, die nicht mehr sichtbar ist und kürzer stand als erwartet; ohne erwartete Dauer gilt sie immer als übersprungen.
    private bool Skipped(Utterance u) => !u.LineVisible && (u.ExpectedShownMs is not double exp
        || MonoClock.ToMs(u.LineClearedAt - u.CommittedAt) < exp * (u.ExpectedShownEstimated ? _o.SkippedBeforeEstimate : _o.SkippedBefore));
    /// <summary>
    /// With ExpectedShownMs 4000 and a factor of 0.5, clearing after 2500 ms counts as advanced by
    /// the game and clearing after 1500 ms as skipped. A still-visible line with an expectation
    /// also counts as advanced.
    /// </summary>
    private bool AdvancedByGame(Utterance u) => u.ExpectedShownMs.HasValue && !Skipped(u);

    private void Start(Utterance u)
    {
        u.State = UtteranceState.Playing;
        u.StartedAt = _clock.Now;
        Current = u;
        Decision?.Invoke(u, "play");
        // Decision fires before the port is asked to play.
        _port.Play(u);
    }

    private void Interrupt(Utterance u, string reason)
    {
        u.State = UtteranceState.Interrupted;
        u.Outcome = "interrupted: " + reason;
        u.EndedAt = _clock.Now;
        _items.Remove(u);
        if (Current == u) Current = null;
        Decision?.Invoke(u, u.Outcome);
        // An interrupt fades out over InterruptFadeMs, whereas Drop stops with 0 and only when a
        // Handle exists.
        _port.Stop(u, _o.InterruptFadeMs);
    }

    private void Drop(Utterance u, string reason)
    {
        u.State = UtteranceState.Dropped;
        u.Outcome = "dropped: " + reason;
        u.EndedAt = _clock.Now;
        _items.Remove(u);
        Decision?.Invoke(u, u.Outcome);
        if (u.Handle is not null) _port.Stop(u, 0);
    }

    /// <summary>Hält die Zahl wartender Reden im Limit; die ältesten werden verworfen.</summary>
    private void EnforceBacklog()
    {
        // Counts only pending, unfinished items and drops from the front, which holds the oldest
        // submitted.
        while (_items.Count(i => i != Current && !i.IsDone) > _o.MaxBacklog)
        {
            var drop = _items.First(i => i != Current && !i.IsDone);
            Drop(drop, "zu viele wartende Zeilen");
        }
    }
}
