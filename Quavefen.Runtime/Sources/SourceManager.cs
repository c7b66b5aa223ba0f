using System.Collections.Concurrent;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Profiles;
using Quavefen.Core.Script;
using Quavefen.Core.Settings;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;
using Quavefen.Platform.Games;
using Quavefen.Platform.Memory;
using Quavefen.Runtime.Sources.Ocr;

namespace Quavefen.Runtime.Sources;

/// <summary>
/// Owns the subtitle sources for one session: decides which one drives the
/// voice, keeps a watchdog source running against it, and deduplicates their
/// findings.
///
/// The primary source is chosen once, right after the game window appears, and
/// stays until it goes away or confirmed failures say otherwise — the screen
/// reader must never speak twice, so switching is rare and deliberate.
/// </summary>
public sealed class SourceManager : IDisposable
{
    private readonly GameWindow _window;
    private readonly GameIdentity _identity;
    private readonly GameProfile _profile;
    private readonly QuavefenSettings _settings;
    private readonly PipelineTrace _trace;
    private readonly PipelineMetrics _metrics;
    private readonly CrossSourceDeduplicator _dedup = new();
    private readonly Dictionary<string, (ISubtitleSource Source, SubtitleStabilizer Stabilizer)> _running = new();
    private readonly List<(DialogueEvent Event, long Deadline, long FirstDetected)> _held = [];
    private readonly HashSet<(string Source, long Line)> _forwarded = [];
    private readonly System.Threading.Timer _timer;
    private readonly List<SourceSwitch> _switches = [];
    private readonly object _gate = new();
    private readonly object _ocrStart = new();

    /// <summary>The available sources and why each was or was not chosen — for the settings page.</summary>
    public IReadOnlyList<SourceCandidate> Candidates { get; private set; } = [];
    private string? _primary;
    private int _strikes;
    private long _firstStrike;
    private int _confirmedByWatchdog;
    private bool _disposed;

    /// <summary>Whether OCR may be started later as a fallback.</summary>
    private bool _ocrAllowed;

    /// <summary>
    /// How long the route is held open for a second source to confirm a line the
    /// primary has not claimed.
    /// </summary>
    public const double GraceMs = 500;

    /// <summary>
    /// The script matcher. Unscripted games are free play: nothing is matched
    /// and every line is spoken. Setting it resets the judgement on whether the
    /// script still matches the game.
    /// </summary>
    public ScriptMatcher? Script
    {
        get => _script;
        set
        {
            _script = value;
            _unscripted = 0;
            _scriptStale = false;
            ShareScript();
        }
    }
    private ScriptMatcher? _script;

    /// <summary>Passed to each source's stabilizer as its voiced-line check.</summary>
    public Func<string, string, bool>? Voiced { get; set; }

    /// <summary>Shares the script with the OCR source, unless the game has contradicted it.</summary>
    private void ShareScript()
    {
        // Once the script is judged stale it is withheld from OCR entirely, so screen text is no
        // longer filtered against a script the game has contradicted.
        var stale = _scriptStale ? null : _script;
        if (Ocr is { } ocr)
            ocr.IsScriptLine = stale is null ? null : stale.Contains;
    }

    /// <summary>
    /// How many unscripted sentences mark the stored script as no longer
    /// matching the game.
    /// </summary>
    public const int StaleScriptLines = 6;

    private int _unscripted;
    private bool _scriptStale;

    /// <summary>
    /// How long a line both sources might have found waits before the watchdog
    /// voices it as missed anyway. It outlasts the held queue's deadline, so a
    /// primary still mid-audio releases the line as a duplicate instead.
    /// </summary>
    public const double MaxHoldMs = 6000;

    /// The fewest words a line needs before it can be what the primary source
    /// could have missed; a bare prompt and a name card are two or three.
    public const int MissedLineWords = 4;

    /// <summary>
    /// Whether a line is missing from the game's script. Also judges whether the
    /// script still matches the game at all.
    /// </summary>
    private bool NotInScript(DialogueEvent e)
    {
        var script = Script;
        // A stale script never filters again until Script is set anew, which resets both the
        // counter and the stale flag.
        if (script is null || _scriptStale) return false;
        var inScript = script.Contains(e.Body);
        // Only the first segment of a new line votes on staleness; later segments and corrections
        // would count the same sentence several times.
        if (e.Kind == DialogueEventKind.New && e.SegmentIndex == 0)
        {
            if (inScript)
            {
                // One scripted sentence restarts the count, so only an unbroken run of unscripted
                // sentences can mark the script stale.
                _unscripted = 0;
                lock (_unscriptedKeys) _unscriptedKeys.Clear();
            }
            else if (e.SourceKind == SourceKind.Memory)
            {
                // The memory source only ever reads the game's own lines; one
                // the script does not have counts double against the script.
                _unscripted += 2;
            }
            else if (e.Body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 6 && NewUnscripted(TextNorm.Key(e.Body)))
            {
                // Only sentences of six words or more count, each of them once.
                _unscripted++;
            }
            // With memory counting two and screen text one, three memory lines or six long screen
            // lines mark the script stale, e.g. 2+2+2 = 6.
            if (_unscripted >= StaleScriptLines)
            {
                _scriptStale = true;
                ShareScript();
                _trace.Add(TraceStage.CacheValidation, e.LineId, e.SourceId, null,
                    "the game says sentences its stored script does not have: the script no longer judges screen text");
                // The line that tips the count is not held back; from here on nothing is judged
                // against this script.
                return false;
            }
        }
        // Memory lines are never filtered here, even when the script lacks them; they only count
        // toward staleness.
        return !inScript && e.SourceKind != SourceKind.Memory;
    }

    /// <summary>
    /// Whether a sentence the script does not have is new, so one seen again, or
    /// nearly the same, counts once. The last sixteen are kept.
    /// </summary>
    private bool NewUnscripted(string key)
    {
        lock (_unscriptedKeys)
        {
            foreach (var heard in _unscriptedKeys)
            {
                // Compares only the first sixteen characters, and only when both keys have at
                // least eight, so two readings of one sentence that differ late still match.
                var k = Math.Min(Math.Min(heard.Length, key.Length), 16);
                if (k >= 8 && TextNorm.SameLine(heard[..k], key[..k], 0.7)
                    || TextNorm.SameLine(heard, key, 0.7))
                    return false;
            }
            _unscriptedKeys.Add(key);
            // Drops the oldest key, keeping a rolling window of sixteen; a sentence seen again
            // after sixteen newer ones counts once more.
            if (_unscriptedKeys.Count > 16) _unscriptedKeys.RemoveAt(0);
            return true;
        }
    }

    private readonly List<string> _unscriptedKeys = [];

    /// <summary>Dialogue ready to be spoken, after deduplication.</summary>
    public event Action<DialogueEvent>? Dialogue;
    /// <summary>Announced when the primary source changes, so the prompt can explain it.</summary>
    public event Action<SourceSwitch>? Switched;
    /// <summary>Announced when a source is disabled at runtime, so the settings page can reflect it.</summary>
    public event Action<string, string>? SourceDisabled;
    /// <summary>A new subtitle region was won; the caller saves it to the profile.</summary>
    public event Action<RectF>? RegionLearned;
    /// <summary>
    /// A remembered region turned out wrong and was dropped by the OCR source.
    /// </summary>
    public event Action<RectF, RectF>? RegionForgotten;
    /// <summary>The readable lines ahead of the game's position, for the lookup hotkey.</summary>
    public event Action<IReadOnlyList<UpcomingLine>>? Upcoming;
    /// <summary>The dialogue found in the game's memory: what the sound bank is keyed by.</summary>
    public event Action<string, IReadOnlyList<ScriptLine>, string>? ScriptRead;
    /// <summary>The game's own voice volume, where the memory source can read it.</summary>
    public event Action<float, string>? GameVoiceVolume;
    /// <summary>Every event before deduplication, for the debug overlay.</summary>
    public event Action<DialogueEvent>? EventObserved;
    /// <summary>Every raw observation before filtering, for the debug overlay.</summary>
    public event Action<TextObservation>? Observed;

    public string? PrimaryId => _primary;
    public IReadOnlyList<SourceSwitch> Switches { get { lock (_gate) return _switches.ToList(); } }
    public int WatchdogConfirmations => _confirmedByWatchdog;
    public IReadOnlyList<ISubtitleSource> Sources { get { lock (_gate) return _running.Values.Select(r => r.Source).ToList(); } }

    public SourceManager(GameWindow window, GameIdentity identity, GameProfile profile,
                         QuavefenSettings settings, PipelineTrace trace, PipelineMetrics metrics)
    {
        _window = window;
        _identity = identity;
        _profile = profile;
        _settings = settings;
        _trace = trace;
        _metrics = metrics;
        // Ticks every 50 ms after a 100 ms delay; the callback runs on pool threads and may
        // overlap itself, which is why each stabilizer is locked separately.
        _timer = new System.Threading.Timer(_ => OnTick(), null, 100, 50);
    }

    /// <summary>
    /// Chooses and starts the primary source. Called once the window exists;
    /// this is also when the OCR fallback becomes possible (screen capture and
    /// Windows.Media.Ocr need a real window).
    /// </summary>
    public void Start()
    {
        var candidates = new List<SourceCandidate>();

        // ---- Memory adapters, in preference order --------------------------
        var usedPreference = _settings.Sources;
        IMemoryAdapter? chosen = null;
        foreach (var adapter in MemoryAdapters.All)
        {
            var probe = adapter.Probe(_identity, _window);
            var applicable = probe.Applicable;
            var reason = probe.Reason;

            // Anti-cheat rules out every memory adapter, but each is still listed with its reason
            // for the settings page.
            if (applicable && _identity.AntiCheat is { } ac)
            {
                applicable = false;
                reason = $"deaktiviert: Anti-Cheat erkannt ({ac})";
            }
            if (applicable && _profile.DisabledSources.TryGetValue(adapter.Id, out var disabled))
            {
                applicable = false;
                reason = $"für dieses Spiel deaktiviert: {disabled}";
            }
            if (applicable && usedPreference is SourcePreference.UiaOnly or SourcePreference.OcrOnly)
            {
                applicable = false;
                reason = "in den Einstellungen ausgeschlossen";
            }

            candidates.Add(new SourceCandidate(adapter.Id, SourceKind.Memory, adapter.DisplayName, applicable, reason));
            // The first applicable adapter in MemoryAdapters.All order wins; later ones are only
            // recorded as candidates.
            if (applicable) chosen ??= adapter;
        }

        // ---- UI Automation --------------------------------------------------
        // Some games expose their subtitle text through UIA. Probe it now so the
        // profile records the result for the advisor and future launches.
        var uiaCandidate = false;
        string uiaReason;
        if (usedPreference is SourcePreference.MemoryOnly or SourcePreference.OcrOnly)
            uiaReason = "in den Einstellungen ausgeschlossen";
        else if (_profile.DisabledSources.TryGetValue("uia", out var uiaDisabled))
            uiaReason = $"für dieses Spiel deaktiviert: {uiaDisabled}";
        else
        {
            var probe = UiaSubtitleSource.Probe(_window.Hwnd);
            uiaCandidate = probe.Available;
            uiaReason = probe.Available
                ? $"{probe.Elements} Textelemente verfügbar ({probe.Ms:0} ms)"
                : $"kein Text über UI Automation verfügbar ({probe.Ms:0} ms)";
            // Recorded only when the probe actually ran, so an excluded or disabled UIA leaves the
            // earlier compatibility value in place.
            _profile.Compatibility.UiaTextAvailable = probe.Available;
        }
        candidates.Add(new SourceCandidate("uia", SourceKind.Uia, "Text über UI Automation", uiaCandidate, uiaReason));

        // ---- OCR ------------------------------------------------------------
        var ocrCandidate = usedPreference is not (SourcePreference.MemoryOnly or SourcePreference.UiaOnly);
        candidates.Add(new SourceCandidate("ocr", SourceKind.Ocr, "Bildschirm-Texterkennung", ocrCandidate,
            ocrCandidate ? "Bildschirmaufnahme + Windows-Texterkennung" : "in den Einstellungen ausgeschlossen"));
        Candidates = candidates;

        // ---- Pick and start ---------------------------------------------------
        string? primary = null;

        // OCR stays allowed as a later fallback even when another source became primary at start.
        _ocrAllowed = ocrCandidate;
        if (chosen is not null)
            primary = StartSource(new MemorySubtitleSource(chosen, _window, _trace, _metrics),
                StabilizerOptions.ForExact());

        if (primary is null && uiaCandidate)
            primary = StartSource(new UiaSubtitleSource(_window, _trace, _metrics), StabilizerOptions.ForExact());

        // OCR starts here only with no memory adapter at all; with one, it waits until a failure
        // calls StartOcr.
        if (ocrCandidate && chosen is null && primary is null)
            primary = StartOcr();

        // With no source, no primary is set and no watchdog runs; only a later health change could
        // start OCR, and no source exists to raise one.
        if (primary is null)
        {
            _trace.Add(TraceStage.Diagnostics, 0, null, null, "no subtitle source available");
            return;
        }

        SetPrimary(primary, "beste verfügbare Quelle beim Start");
    }

    /// <summary>
    /// Starts the OCR source on first use. Separate from <see cref="Start"/> so
    /// a memory-first game never captures the screen until it has to.
    /// Never more than one, even when called from both the capture source's
    /// restart path and the health watcher at once.
    /// </summary>
    private string? StartOcr()
    {
        lock (_ocrStart)
        {
            // A second caller waiting on the lock gets the id of the source the first one started
            // instead of a duplicate.
            if (Ocr is { } existing) return existing.Id;   // whichever engine registered the id won

            var options = new OcrSourceOptions
            {
                // The game's language where it is one the recognizer is given;
                // otherwise the screen decides.
                Language = _profile.Language is "de" or "en" ? _profile.Language : null,
                // Remembered subtitle strips, the ones the player drew first.
                KnownRegions = _profile.Regions.OrderByDescending(r => r.UserDefined).Select(r => (r.Rect, r.UserDefined)).ToList(),
                ActiveIntervalMs = _settings.Performance == PerformanceProfile.Battery ? 120
                    : _settings.Performance == PerformanceProfile.Responsive ? 40 : 60,
            };
            var ocr = new OcrSubtitleSource(_window, options, _trace, _metrics);
            ocr.RegionConfirmed += r => RegionLearned?.Invoke(r);
            ocr.RegionDropped += (extent, area) => RegionForgotten?.Invoke(extent, area);
            // The same rule as ShareScript, needed because the OCR source does not exist yet when
            // the script is set.
            if (!_scriptStale && Script is { } script)
                ocr.IsScriptLine = script.Contains;

            return StartSource(ocr,
                StabilizerOptions.ForOcr() with
                {
                    Rules = Rules(),
                    SpeakAllText = _profile.SpeakAllText || _settings.SpeakAllText,
                });
        }
    }

    /// <summary>
    /// Built once and shared by every stabilizer, so ExcludeText reaches all running sources
    /// through the same object.
    /// </summary>
    private FilterRules Rules() => _rules ??= new FilterRules
    {
        ExcludedKeys = _profile.ExcludedTexts.Select(TextNorm.Key).ToHashSet(),
        ExcludedPatterns = _profile.ExcludedPatterns.ToList(),
    };
    private FilterRules? _rules;

    /// <summary>Adds a text to the game's excluded texts and applies it to the running sources.</summary>
    public void ExcludeText(string text)
    {
        // Saves the text to the profile only once, but always applies it to the live rules.
        if (!_profile.ExcludedTexts.Contains(text)) _profile.ExcludedTexts.Add(text);
        Rules().Exclude(text);
    }

    private string StartSource(ISubtitleSource s, StabilizerOptions options)
    {
        // Any of the three SpeakAllText flags turns it on; options cannot turn it off when profile
        // or settings want it.
        var stab = new SubtitleStabilizer(s.Id, s.Kind, options with
        {
            // The presets carry the shared empty rule set: every source gets the game's own rules.
            Rules = ReferenceEquals(options.Rules, FilterRules.Default) ? Rules() : options.Rules,
            SpeakAllText = options.SpeakAllText || _profile.SpeakAllText || _settings.SpeakAllText,
            Voiced = (sp, t) => Voiced?.Invoke(sp, t) ?? false,
        });
        // The entry is registered before Start and before handlers could fire, so OnObserved's
        // lookup finds it for the first observation.
        lock (_gate) _running[s.Id] = (s, stab);
        s.Observed += OnObserved;
        s.HealthChanged += OnHealthChanged;
        if (s is MemorySubtitleSource m)
        {
            // Only the current primary's upcoming lines are forwarded; the check runs on each
            // change, so it follows a primary switch.
            m.UpcomingChanged += list => { if (m.Id == _primary) Upcoming?.Invoke(list); };
            m.ScriptRead += (lines, language) => ScriptRead?.Invoke(m.Id, lines, language);
            m.VoiceVolumeRead += (volume, setting) => GameVoiceVolume?.Invoke(volume, setting);
        }
        s.Start();
        return s.Id;
    }

    /// <summary>
    /// The player drew a reading area: use it until they change their mind.
    /// The overlay cannot reach into the source — it belongs to the runtime,
    /// which owns the source's whole lifecycle.
    /// </summary>
    public void SetUserRegion(RectF r)
    {
        lock (_gate)
            if (_running.TryGetValue("ocr", out var running) && running.Source is OcrSubtitleSource ocr)
                ocr.SetUserRegion(r);
    }

    /// <summary>The running OCR source, if any.</summary>
    public OcrSubtitleSource? Ocr
    {
        get { lock (_gate) return _running.TryGetValue("ocr", out var r) ? r.Source as OcrSubtitleSource : null; }
    }

    private void SetPrimary(string id, string reason)
    {
        SourceSwitch? sw = null;
        lock (_gate)
        {
            // Switching to the current primary is a no-op: no event, no metric, and the strike
            // count stays.
            if (_primary == id) return;
            sw = new SourceSwitch(MonoClock.Now, _primary, id, reason);
            // The first choice at start is not counted as a switch; only changes away from an
            // existing primary are.
            if (_primary is not null) _metrics.Inc(ref _metrics.SourceSwitches);
            _primary = id;
            _strikes = 0;
            _switches.Add(sw);
        }
        _trace.Add(TraceStage.Speech, 0, id, null, $"primary <- {sw.From ?? "-"}: {reason}");
        _profile.Compatibility.Fallbacks += sw.From is not null ? 1 : 0;
        Switched?.Invoke(sw);
    }

    private void OnHealthChanged(ISubtitleSource s)
    {
        // Health changes of the watchdog are ignored; only the primary's failure triggers a
        // fallback.
        if (s.Id != _primary || s.Health is not (SourceHealth.Failing or SourceHealth.Stopped))
            return;
        // A stop that names the game's end is the game's own decision, not a
        // health failure: restarting the source has nothing to restart and
        // leaves the next game announced under this one's name.
        if (s.Health == SourceHealth.Stopped && s.Status is "Spiel beendet" or "Fenster geschlossen") return;

        var why = $"{s.DisplayName}: {s.Status}{(s.LastError is { } e ? $" ({e})" : "")}";
        if (s.Kind == SourceKind.Memory)
        {
            _profile.Compatibility.MemoryAdapterStatus = Redactor.Text(why);
            // An incompatible adapter is recorded in the profile, so Start rules it out on the
            // next launch.
            if (s.Status == "Adapter nicht kompatibel")
                Disable(s.Id, Redactor.Text(s.LastError ?? s.Status));
        }

        // The next running source that still works, memory before UI Automation
        // before OCR.
        string? next;
        lock (_gate)
            next = _running.Values.Select(r => r.Source)
                .Where(x => x != s && x.Health is not (SourceHealth.Stopped or SourceHealth.Failing or SourceHealth.Unavailable))
                .OrderBy(x => x.Kind).Select(x => x.Id).FirstOrDefault();

        // OCR is started only when no other running source is usable, and never after disposal.
        if (next is null && _ocrAllowed && !_disposed)
        {
            next = StartOcr();
            _trace.Add(TraceStage.Speech, 0, next, null, "started because the memory source failed");
        }

        // With no working source left, the failing one stays primary.
        if (next is not null) SetPrimary(next, $"Ausweichquelle: {why}");
    }

    private void Disable(string id, string reason)
    {
        _profile.DisabledSources[id] = reason;
        SourceDisabled?.Invoke(id, reason);
    }

    private void OnObserved(ISubtitleSource s, TextObservation o)
    {
        SubtitleStabilizer stab;
        lock (_gate)
        {
            if (!_running.TryGetValue(s.Id, out var r)) return;
            stab = r.Stabilizer;
        }
        _trace.Add(TraceStage.RawText, o.TraceId, s.Id, o.Blocks.Count, null);

        // The screen wraps lines to fit its strip. Where the script has the
        // line, the observation carries the whole script line. Memory
        // observations already carry their script line.
        var script = Script;
        // Memory observations are skipped because they already carry their script line.
        if (script is not null && o.Kind != SourceKind.Memory) o = WithScript(o, script);
        Observed?.Invoke(o);

        List<DialogueEvent> events;
        lock (stab) events = stab.Process(o);
        foreach (var e in events) Route(e);
    }

    internal static TextObservation WithScript(TextObservation o, ScriptMatcher script)
    {
        List<TextBlock>? rebuilt = null;
        for (var i = 0; i < o.Blocks.Count; i++)
        {
            var b = o.Blocks[i];
            // Blocks already carrying full text are left as they are.
            if (b.FullText is not null) continue;
            var screen = TextNorm.Clean(b.Text);
            var heard = SpeakerLabelParser.Parse(screen);
            var line = script.Find(heard.Body, b.Speaker ?? heard.Speaker);
            // The script line is used only when it is at least as long as what was read, so a
            // shorter partial match never truncates the screen text.
            if (line is null || TextNorm.Key(line.Text).Length < TextNorm.Key(heard.Body).Length) continue;
            // Keeps any speaker label the screen shows before the body, e.g. "Anna: Hello there"
            // keeps "Anna: " in front of the script's text.
            var label = screen.EndsWith(heard.Body, StringComparison.Ordinal)
                ? screen[..^heard.Body.Length] : "";
            // The block list is copied only on the first replacement; an observation with no match
            // is returned unchanged.
            rebuilt ??= o.Blocks.ToList();
            rebuilt[i] = b with { FullText = label + line.Text, Speaker = b.Speaker ?? line.Speaker, FromScript = true };
        }
        return rebuilt is null ? o : o with { Blocks = rebuilt };
    }

    private void OnTick()
    {
        // The timer can still fire once after disposal starts; this stops that tick from routing
        // events.
        if (_disposed) return;
        List<(ISubtitleSource Source, SubtitleStabilizer Stabilizer)> srcs;
        lock (_gate) srcs = _running.Values.ToList();
        var now = MonoClock.Now;

        foreach (var (_, stab) in srcs)
        {
            List<DialogueEvent> events;
            lock (stab) events = stab.Tick(now);
            foreach (var e in events) Route(e);
        }

        ReleaseHeld(now);
    }

    // ---- Deduplication -------------------------------------------------------

    private void Route(DialogueEvent e)
    {
        EventObserved?.Invoke(e);
        // Read without the lock, so an event racing a switch may be judged against the old
        // primary.
        var isPrimary = e.SourceId == _primary;

        if (e.Kind is DialogueEventKind.New or DialogueEventKind.Changed && NotInScript(e))
        {
            // An unscripted correction is dropped outright, with no Filtered event, since its line
            // was filtered already.
            if (e.Kind == DialogueEventKind.Changed) return;
            e = e with { Kind = DialogueEventKind.Filtered, Reason = "nicht im Dialog des Spiels" };
        }
        else if (e.Kind == DialogueEventKind.New && ShortTextElsewhere(e))
        {
            // Short text outside the strip is somebody's name card; inside it,
            // somebody's answer.
            e = e with { Kind = DialogueEventKind.Filtered, Reason = "kurzer Text außerhalb des Untertitelbereichs" };
        }

        switch (e.Kind)
        {
            case DialogueEventKind.New:
                _metrics.Inc(ref _metrics.LinesCommitted);
                _trace.Add(TraceStage.DeduplicationPending, e.LineId, e.SourceId,
                    MonoClock.ToMs(e.Timeline.Stable - e.Timeline.FirstDetected),
                    $"segment {e.SegmentIndex}{(e.IsFinalSegment ? " final" : "")}{(e.Typewriter ? " typewriter" : "")}",
                    e.Timeline.Stable);

                if (isPrimary)
                {
                    // The primary source speaks immediately — unless the other
                    // source already did, or is in the middle of it.
                    var decision = _dedup.Check(e);
                    if (decision.IsDuplicate)
                    {
                        _metrics.Inc(ref _metrics.Duplicates);
                        _trace.Add(TraceStage.Duplicate, e.LineId, e.SourceId, null,
                            $"already from {decision.OriginalSource}");
                        // The line may already have left the dedup window while
                        // the other source was still reading it — Forget the
                        // claim in that case, not the window.
                        lock (_gate)
                            _dedup.Forget(decision.OriginalSource, decision.OriginalLine);
                        return;
                    }
                    lock (_gate) _forwarded.Add((e.SourceId, e.LineId));
                    Dialogue?.Invoke(e);
                }
                else
                {
                    // A line must not be claimed before it has finished being
                    // read on screen. The watchdog's early release needs its two
                    // reads to stop changing; its hold timeout does not.
                    var pending = e with { Early = e.Blocks.Count > 0 };
                    // Peek only looks without claiming, so holding a line leaves it free for the
                    // primary to take during the grace window.
                    if (_dedup.Peek(pending).IsDuplicate)
                    {
                        // Already spoken by the other source. The watchdog did its job.
                        Interlocked.Increment(ref _confirmedByWatchdog);
                        _metrics.Inc(ref _metrics.Duplicates);
                        _trace.Add(TraceStage.Duplicate, e.LineId, e.SourceId, null, "confirms primary");
                        lock (_gate)
                            _held.RemoveAll(h => h.Event.SourceId == e.SourceId && h.Event.LineId == e.LineId);
                        return;
                    }
                    // Held briefly: if the primary speaks within the grace window
                    // the watchdog copy is a duplicate and never produces audio.
                    lock (_gate)
                        _held.Add((pending, MonoClock.Now + MonoClock.FromMs(GraceMs), MonoClock.Now));
                }
                break;

            case DialogueEventKind.Filtered:
                _metrics.Inc(ref _metrics.LinesFiltered);
                _trace.Add(TraceStage.Filtering, e.LineId, e.SourceId, null, e.Reason);
                if (isPrimary) Dialogue?.Invoke(e);
                break;

            case DialogueEventKind.Dropped:
                _metrics.Inc(ref _metrics.LinesDropped);
                _trace.Add(TraceStage.Filtering, e.LineId, e.SourceId, null, e.Reason);
                if (isPrimary) Dialogue?.Invoke(e);
                break;

            case DialogueEventKind.Changed:
                _trace.Add(TraceStage.Speech, e.LineId, e.SourceId, null, "correction");
                if (isPrimary) Dialogue?.Invoke(e);
                break;

            default:
                bool wasForwarded;
                // Read before Cleared removes the entry, so the clear of a line the watchdog
                // voiced still reaches the speech side.
                lock (_gate) wasForwarded = _forwarded.Contains((e.SourceId, e.LineId));
                if (e.Kind == DialogueEventKind.Cleared)
                {
                    _trace.Add(TraceStage.LineCleared, e.LineId, e.SourceId, null);
                    _dedup.Cleared(e.SourceId, e.LineId);
                    lock (_gate)
                        _forwarded.RemoveWhere(f => f.Source == e.SourceId && f.Line == e.LineId);
                }
                // Watchdog lines that were never forwarded have nothing to clear downstream and
                // stay silent.
                if (isPrimary || wasForwarded) Dialogue?.Invoke(e);
                break;
        }
    }

    /// <summary>Releases watchdog lines the primary never blocked.</summary>
    private void ReleaseHeld(long now)
    {
        List<(DialogueEvent Event, long Deadline, long FirstDetected)> due;
        lock (_gate)
        {
            // Selected and removed under one lock, so a line added by Route between the two steps
            // can neither be lost nor released twice.
            due = _held.Where(h => h.Deadline <= now).ToList();
            _held.RemoveAll(h => h.Deadline <= now);
        }
        foreach (var (e, _, firstDetected) in due)
        {
            // Re-check: the primary may have claimed it while we were waiting.
            if (_dedup.Peek(e).IsDuplicate)
            {
                Interlocked.Increment(ref _confirmedByWatchdog);
                continue;
            }

            // The primary may still be showing the line without having voiced
            // it yet; hold it a little longer, up to MaxHoldMs.
            if (MonoClock.ToMs(now - firstDetected) < MaxHoldMs && PrimaryShows(e))
            {
                lock (_gate) _held.Add((e, now + MonoClock.FromMs(250), firstDetected));
                continue;
            }

            // Claimed only once it is no longer held, so the primary stays free to take it.
            if (_dedup.Check(e).IsDuplicate)
            {
                Interlocked.Increment(ref _confirmedByWatchdog);
                continue;
            }

            // With a memory primary, a short OCR line is on-screen text around
            // the subtitles rather than a line the primary missed.
            if (!CouldBeMissed(e))
            {
                _trace.Add(TraceStage.Filtering, e.LineId, e.SourceId, null,
                           "not taken as a line the primary missed: short text outside the subtitle region");
                continue;
            }
            lock (_gate)
                _forwarded.Add((e.SourceId, e.LineId));

            _trace.Add(TraceStage.CacheValidation, e.LineId, e.SourceId, null, $"line missed by primary {_primary}");
            Dialogue?.Invoke(e);
            // Every forwarded missed line counts a strike against the primary.
            Strike(e.SourceId, now);
        }
    }

    /// <summary>
    /// A short OCR line outside the subtitle strip is on-screen text around the
    /// subtitles — a name card or a prompt — and not dialogue while a script is in
    /// use. A line whose position or strip is not known counts as outside.
    /// </summary>
    private bool ShortTextElsewhere(DialogueEvent e)
        => e.SourceKind == SourceKind.Ocr && _script is not null && !_scriptStale
        && e.Body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < MissedLineWords
        && (e.Block.Bounds is not { } bounds || Ocr is not { } ocr || !ocr.InSubtitleRegion(bounds));

    /// <summary>
    /// Whether a line the watchdog heard could plausibly be one the primary
    /// source missed. With a memory primary, an OCR line needs at least
    /// <see cref="MissedLineWords"/> words, which leaves clear of prompts and
    /// name cards.
    /// </summary>
    private bool CouldBeMissed(DialogueEvent e)
    {
        bool memoryPrimary;
        lock (_gate)
            memoryPrimary = _primary is not null
                            && _running.TryGetValue(_primary, out var r) && r.Source.Kind == SourceKind.Memory;
        // Any line counts as possibly missed unless the primary is memory and the line is from
        // OCR.
        if (!memoryPrimary || e.SourceKind != SourceKind.Ocr) return true;
        return e.Body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= MissedLineWords;
    }

    /// <summary>
    /// Whether the primary source's current screen still contains this line's
    /// text — visible, just not yet voiced. Used to keep a line the watchdog
    /// heard away from the speech worker's queue while the game only continues.
    /// </summary>
    private bool PrimaryShows(DialogueEvent watchdogLine)
    {
        SubtitleStabilizer? stab;
        lock (_gate) stab = _primary is not null && _running.TryGetValue(_primary, out var r) ? r.Stabilizer : null;
        if (stab is null) return false;
        IReadOnlyList<string> visible;
        lock (stab) visible = stab.VisibleKeys();

        var key = TextNorm.Key(watchdogLine.Body);
        // Keys under eight characters are too short to tell screens apart, so they never extend a
        // hold.
        if (key.Length < 8) return false;
        foreach (var vk in visible)
        {
            // The near-equal test compares only the common prefix length, e.g. 20 characters of a
            // 20- and a 50-character key; the substring tests cover the tails.
            var n = Math.Min(vk.Length, key.Length);
            // Substring or near-equal is a strong same-screen signal; a
            // bounded prefix compare would miss two long lines that only
            // diverge at their tails.
            if (n >= 8 && (vk.Contains(key, StringComparison.Ordinal)
                || key.Contains(vk, StringComparison.Ordinal)
                || TextNorm.SameLine(vk[..n], key[..n], 0.8)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The primary repeatedly missing lines the watchdog source sees eventually
    /// loses its place. Two strikes inside a minute is conservative enough that
    /// one bad frame never causes a switch.
    /// </summary>
    private void Strike(string watchdogId, long now)
    {
        var primary = _primary;
        // A primary never strikes itself; that happens when the primary also released this line
        // from the held queue.
        if (primary is null || primary == watchdogId) return;
        lock (_gate)
        {
            // A strike over 60 s after the first one restarts the window instead of adding to it.
            if (_strikes == 0 || MonoClock.ToMs(now - _firstStrike) > 60_000) { _strikes = 0; _firstStrike = now; }
            _strikes++;
        }
        // Read outside the lock; SetPrimary resets the count to zero when the switch happens.
        if (_strikes >= 2)
        {
            // The watchdog that saw the missed lines becomes primary, not the next source by kind.
            var why = $"{primary} hat {_strikes} sichtbare Zeilen innerhalb einer Minute verpasst";
            _profile.Compatibility.LastError = why;
            SetPrimary(watchdogId, why);
        }
    }

    /// <summary>Status of every source, for the debug overlay.</summary>
    public List<Dictionary<string, string>> Describe()
    {
        var list = new List<Dictionary<string, string>>();
        foreach (var s in Sources)
        {
            var d = new Dictionary<string, string>(s.Diagnostics())
            {
                ["id"] = s.Id,
                ["kind"] = s.Kind.ToString(),
                ["name"] = s.DisplayName,
                ["health"] = s.Health.ToString(),
                ["status"] = Redactor.Text(s.Status),
                ["primary"] = (s.Id == _primary).ToString(),
            };
            if (s.LastError is { } err) d["lastError"] = Redactor.Text(err);
            list.Add(d);
        }
        return list;
    }

    public void Dispose()
    {
        // Set first so OnTick and OnHealthChanged stop before sources are torn down.
        _disposed = true;
        _timer.Dispose();
        List<ISubtitleSource> srcs;
        lock (_gate) srcs = _running.Values.Select(r => r.Source).ToList();
        foreach (var s in srcs)
        {
            // Detach before disposing, so no late observation or health change
            // reaches a manager that is being torn down.
            s.Observed -= OnObserved;
            s.HealthChanged -= OnHealthChanged;
            s.Dispose();
        }
    }
}
