using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Quavefen.Core.Cache;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Packs;
using Quavefen.Core.Profiles;
using Quavefen.Core.Scheduling;
using Quavefen.Core.Script;
using Quavefen.Core.Settings;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;
using Quavefen.Core.Voices;
using Quavefen.Platform.Audio;
using Quavefen.Platform.Games;
using Quavefen.Platform.Memory;
using Quavefen.Platform.Native;
using Quavefen.Runtime.Predub;
using Quavefen.Runtime.Sources;
using Quavefen.Runtime.Sources.Ocr;
using Quavefen.Tts;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Audio;

namespace Quavefen.Runtime;

/// <summary>
/// Everything that happens while Quavefen dubs one game. Its OWN worker thread runs source
/// events, scheduling, cache bookkeeping and housekeeping in order. Another game is another
/// session – nothing here is shared or process-global, which is how several games can be
/// dubbed at once.
/// </summary>
public sealed class DubbingSession : IDisposable, IPlaybackPort
{
    private readonly GameWindow _window;
    private readonly GameProfile _profile;
    private readonly GameProfileStore _profiles;
    private readonly QuavefenSettings _settings;
    private readonly SpeechSynthesizer _synth;
    private readonly AudioOutput _audio;
    private readonly AudioCache _cache;
    private readonly VoicePackLookup _packs;
    private readonly BlockingCollection<Action> _work = new(new ConcurrentQueue<Action>());
    private readonly Thread _thread;
    private readonly System.Threading.Timer _housekeeping;
    private readonly ConcurrentDictionary<long, Utterance> _byItem = new();
    private readonly GameAudioDucker _ducker;
    private volatile bool _disposed;
    private DateTime _saveDue = DateTime.MaxValue;
    private bool _paused;
    private bool _gameMinimized;
    private readonly VoiceAssigner _assigner;
    private readonly SpeakerResolver _resolver;
    private readonly SceneMood _mood = new(null);
    private readonly SpeechPacing _pacing;
    private readonly HashSet<long> _committedLines = new();
    private readonly List<SpokenLine> _recent = new();
    private readonly PredubService? _predub;
    private ScriptMatcher? _script;
    private SpokenUnitIndex? _units;
    private ScriptMatcher? _unitsOf;
    private readonly Dictionary<string, Utterance> _unitParts = new(StringComparer.Ordinal);
    public const float LoudGameVoices = 0.25f;
    private bool _voiceHintShown;
    private readonly Dictionary<long, List<Utterance>> _byLine = new();
    private readonly Dictionary<long, SpeakerDecision> _lineSpeakers = new();
    private readonly Dictionary<long, ScriptLine> _lineOriginals = new();

    public CharacterRegistry Characters { get; }
    public SourceManager Sources { get; }
    public DialogueScheduler Scheduler { get; }
    public PipelineTrace Trace { get; }
    public PipelineMetrics Metrics { get; }
    public GameProfile Profile => _profile;
    public GameWindow Window => _window;
    public Quavefen.Core.Voices.VoiceCatalog Catalog => _synth.Catalog;
    public DateTimeOffset Started { get; } = DateTimeOffset.Now;
    public bool IsPaused => _paused;

    /// <summary>Every line state change, for subtitle mirrors UI.</summary>
    public event Action<SpokenLine>? LineUpdated;
    /// <summary>
    /// Fires once a line's speaker is decided. <b>Every decided speaker is reported</b>,
    /// continuation segments included.
    /// </summary>
    public event Action<DialogueEvent, SpeakerDecision>? SpeakerResolved;
    public event Action<string>? Notice;
    public event Action? Ended;
    public IReadOnlyList<SpokenLine> Recent { get { lock (_recent) return _recent.ToList(); } }

    /// <param name="predub">
    /// The shared pre-dub store, or <c>null</c> for a game nobody pre-rendered – then
    /// lines are synthesised live exactly as before.
    /// </param>
    public DubbingSession(GameWindow window, GameProfile profile, GameProfileStore profiles,
        QuavefenSettings settings, SpeechSynthesizer synth, AudioOutput audio, AudioCache cache,
        VoicePackLookup packs, PipelineTrace trace, PipelineMetrics metrics, string stateDir,
        PredubService? predub = null)
    {
        _predub = predub;
        _window = window;
        _profile = profile;
        _profiles = profiles;
        _settings = settings;
        _synth = synth;
        _audio = audio;
        _cache = cache;
        _packs = packs;
        Trace = trace;
        Metrics = metrics;
        Characters = new CharacterRegistry(profile.Characters);
        // Faded color = antialiased edge of the other color: one character wearing two
        // names. Merge once, before any line is voiced.
        if (Characters.MergeFadedColorDuplicates() > 0) ScheduleSave();
        _resolver = new SpeakerResolver(Characters);
        _assigner = new VoiceAssigner(synth.Catalog);
        _pacing = new SpeechPacing(profile.Pacing) { BaseTempo = settings.SpeechTempo };
        Scheduler = new DialogueScheduler(this)
        {
            Mode = Enum.TryParse<SchedulingMode>(profile.SchedulingMode, out var m) ? m : settings.Scheduling,
        };
        Scheduler.Decision += OnDecision;
        // Voice packs look up a character's name in this game's registry.
        _packs.CharacterName = id => Characters.Get(id)?.Name;
        Characters.VoiceChanged += (c, _) =>
        {
            // Cached audio is keyed by character and would otherwise keep the old voice.
            var n = _cache.InvalidateCharacter(profile.Identity.GameId, c.Id);
            Trace.Add(TraceStage.Warning, 0, null, null, $"voice changed for a character: {n} cached lines invalidated");
            ScheduleSave();
        };
        Characters.CharacterAdded += _ => ScheduleSave();
        Characters.CharacterChanged += _ => ScheduleSave();
        Characters.CharacterRemoved += id => { _cache.InvalidateCharacter(profile.Identity.GameId, id); ScheduleSave(); };
        _ducker = new GameAudioDucker(window.ProcessId, Path.Combine(stateDir, "ducking.json"))
        {
            Enabled = settings.DuckGameAudio,
            Amount = settings.DuckAmount,
        };
        _audio.Mixer.Started += OnPlaybackStarted;
        _audio.Mixer.Ended += OnPlaybackEnded;
        _audio.Mixer.ActivityChanged += _ducker.SetSpeaking;
        // Learned regions that no longer look plausible are dropped; user regions stay.
        if (profile.Regions.RemoveAll(x => !x.UserDefined && !RegionDetector.IsPlausibleLearned(x.Rect)) > 0) ScheduleSave();

        Sources = new SourceManager(window, profile.Identity, profile, settings, trace, metrics);
        // Source events arrive on other threads and are posted to the worker so they are handled
        // in order.
        Sources.Dialogue += e => _work.Add(() => OnDialogue(e));
        Sources.RegionLearned += r => _work.Add(() => LearnRegion(r));
        Sources.RegionForgotten += (extent, area) => _work.Add(() =>
        {
            // A forgotten area removes learned regions overlapping it by more than 0.3 IoU; user
            // regions are kept.
            if (profile.Regions.RemoveAll(x => !x.UserDefined &&
                (x.Rect.IntersectionOverUnion(extent) > 0.3f || x.Rect.IntersectionOverUnion(area) > 0.3f)) > 0) ScheduleSave();
        });
        Sources.Upcoming += list => _work.Add(() => Prefetch(list));
        // Predub reaches the source manager's OWN matcher, or a transcript line that
        // arrived with no voice or no speaker could never find the audio that exists for it.
        if (predub != null && predub.Scripts.Find(profile.Identity.GameId) is { } gs)
        {
            // The source manager and the session share one matcher instance, and both fields are
            // replaced together.
            Sources.Script = _script = new ScriptMatcher(gs);
            // Original lengths are looked up only when the stored script has none yet.
            if (gs.VoiceLengthsAt == null) LookUpVoiceLengths();
        }
        Sources.ScriptRead += (source, lines, language) => _work.Add(() => OnScriptRead(source, lines, language));
        Sources.Voiced = (speaker, text) =>
        {
            // A matched script line checks the pack under its own speaker and text, otherwise
            // under what the subtitle showed.
            var line = _script?.Find(text, speaker);
            return line == null
                ? _packs.Contains(_profile.Identity.GameId, speaker, text)
                : _packs.Contains(_profile.Identity.GameId, line.Speaker, line.Text);
        };
        Sources.GameVoiceVolume += (volume, setting) => _work.Add(() => OnGameVoiceVolume(volume, setting));
        Sources.Switched += s => Notice?.Invoke($"Untertitel-Quelle: {s.To} ({s.Reason})");
        Sources.SourceDisabled += (id, why) =>
        {
            Notice?.Invoke($"{id} ist für dieses Spiel deaktiviert: {why}");
            ScheduleSave();
        };

        _thread = new Thread(Loop) { IsBackground = true, Name = "Quavefen session", };
        // Housekeeping is queued every 250 ms rather than run on the timer thread, so it is
        // ordered with all other work.
        _housekeeping = new System.Threading.Timer(_ => _work.Add(Housekeeping), null, 250, 250);
    }

    public void Start()
    {
        _profile.LastPlayed = DateTimeOffset.UtcNow;
        _thread.Start();
        Sources.Start();
        // Known characters have first-line voices: warm them up now so the first
        // utterance does not pay the graph warm-up.
        foreach (var c in Characters.Snapshot().Where(c => !string.IsNullOrEmpty(c.Voice.VoiceId)))
        {
            var v = _synth.Catalog.Get(c.Voice.VoiceId!);
            if (v is not null) _synth.PrepareVoiceAsync(v, c.Voice.PitchSemitones);
        }
    }

    /// <summary>
    /// Sequential event processing. One bad event never kills the game's dubbing.
    /// Play and Stop requests from the scheduler are executed right here, in order.
    /// </summary>
    private void Loop()
    {
        foreach (var action in _work.GetConsumingEnumerable())
        {
            // Each action is isolated; an exception is traced and counted, and the loop goes on.
            try { action(); }
            catch (Exception ex)
            {
                Metrics.Inc(ref Metrics.Errors);
                Trace.Add(TraceStage.Error, 0, null, null, Redactor.Text($"{ex.GetType().Name}: {ex.Message}"));
            }
        }
    }

    public void Pause(bool paused)
    {
        // Applied on the worker thread: anything that is already playing is cancelled there.
        _work.Add(() =>
        {
            _paused = paused;
            if (paused) Scheduler.StopAll("pausiert");
            // The scheduler stays paused while the game is minimized with pause-when-minimized on,
            // even after the user resumes.
            Scheduler.Paused = paused || (_gameMinimized && _settings.PauseWhenMinimized);
        });
    }

    public void SetSchedulingMode(Quavefen.Core.Scheduling.SchedulingMode mode) => _work.Add(() => Scheduler.Mode = mode);

    public void SetUserRegion(RectF r) => _work.Add(() =>
    {
        // Only one user region is kept; it goes first and replaces the earlier one.
        _profile.Regions.RemoveAll(x => x.UserDefined);
        _profile.Regions.Insert(0, new SubtitleRegion(r, true, DateTimeOffset.UtcNow, 0));
        Sources.SetUserRegion(r);
        ScheduleSave();
    });

    /// <summary>
    /// Runs an action on the session's own worker, after everything queued so far,
    /// and completes when it has run. If the action throws, the task carries the
    /// exception. When the worker no longer accepts work, the action runs right here.
    /// </summary>
    public Task InvokeAsync(System.Action action)
    {
        // Continuations run asynchronously so an awaiting caller never continues on the worker
        // thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception ex) { tcs.SetException(ex); }
        }
        try
        {
            _work.Add(Run);
        }
        catch (InvalidOperationException) { Run(); } // worker gone
        return tcs.Task;
    }

    public void ExcludeText(string text) => _work.Add(() =>
    {
        Sources.ExcludeText(text);
        ScheduleSave();
    });

    // ------------------------------------------------------------------ dialogue

    /// <summary>
    /// The game is caught reading its own script: everything it says now belongs to a
    /// named line. The sentences are stored and the matcher is rebuilt from the stored
    /// dialogue database.
    /// </summary>
    private void OnScriptRead(string source, IReadOnlyList<ScriptLine> lines, string language)
    {
        if (_predub == null) return;
        var gameId = _profile.Identity.GameId;
        var incoming = new GameScript { GameId = gameId, Source = source, Language = language, Lines = lines };

        // Re-reading must not drop the measured lengths of the stored script.
        var existing = _predub.Scripts.Find(gameId);
        // Lengths are carried over from the stored script so a new read does not lose them.
        if (existing != null) incoming = incoming.WithLengthsFrom(existing);
        var saved = _predub.Scripts.Save(incoming);
        // Falls back to the incoming script when the store returns nothing after saving.
        var stored = _predub.Scripts.Find(gameId) ?? incoming;

        Sources.Script = _script = new ScriptMatcher(stored);
        Trace.Add(TraceStage.Info, 0, source, lines.Count, saved ? "dialogue database stored" : "dialogue database unchanged");
        if (saved) Notice?.Invoke($"{_profile.Identity.DisplayName}: {lines.Count:N0} " +
            $"Sätze von {stored.SpeakerCount:N0} Sprechern gefunden. Unter „Spiele“ kannst du das Spiel " +
            "jetzt vorab vertonen – dann wird jeder Satz sofort gesprochen.");

        // Without measured lengths, the game's original recordings are looked up.
        if (stored.VoiceLengthsAt == null) LookUpVoiceLengths();
    }

    /// <summary>
    /// Ask the install for the original recordings, on a pool thread so the session
    /// worker is not held up while the files are indexed.
    /// </summary>
    private void LookUpVoiceLengths()
    {
        var predub = _predub;
        if (predub == null) return;
        var game = _profile.Identity.GameId;
        var exe = _window.ExePath;
        // Runs on a pool thread; results come back through the work queue because the matcher is
        // shared with the reader.
        _ = Task.Run(() =>
        {
            try
            {
                var match = predub.FindVoiceLengths(game, exe);
                if (match == null || match.Matched <= 0) return;

                // Back on the session thread: the database and the matcher are shared with
                // the reader.
                _work.Add(() =>
                {
                    var gs = predub.Scripts.Find(game);
                    if (gs != null) Sources.Script = _script = new ScriptMatcher(gs);
                    Notice?.Invoke($"Originalaufnahmen gefunden: {match.Matched:N0} von " +
                        $"{match.Lines:N0} Sätzen haben jetzt ihre Originallänge. Die Vorab-Vertonung macht " +
                        "jeden dieser Sätze genauso lang.");
                });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Trace.Add(TraceStage.Warning, 0, null, null, "voice length lookup failed: " + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// The game plays its own voice recordings loudly: the user is told once per session
    /// to turn the game's speech volume down.
    /// </summary>
    private void OnGameVoiceVolume(float volume, string? setting)
    {
        // At most one notice per session, and only from 0.25 volume upward.
        if (_voiceHintShown || volume < LoudGameVoices) return;
        _voiceHintShown = true;
        Notice?.Invoke($"{_profile.Identity.DisplayName} spielt seine eigenen Sprachaufnahmen ab " +
            $"({volume * 100f:0} % laut). Dreh im Spiel die Lautstärke der Sprache herunter" +
            (setting == null ? "" : $" ({setting})") + ", dann hörst du nur die Vertonung – " +
            "Musik und Geräusche bleiben.");
    }

    /// <summary>
    /// A detected subtitle box becomes a learned region, replacing learned regions that
    /// overlap it. Nothing is learned while the user has drawn a region of their own,
    /// and implausible boxes are ignored.
    /// </summary>
    private void LearnRegion(RectF r)
    {
        // A user region blocks all learning.
        if (_profile.Regions.Any(x => x.UserDefined)) return;
        if (!RegionDetector.IsPlausibleLearned(r)) return;
        // Learned regions overlapping by more than 0.3 IoU are replaced by the new one.
        _profile.Regions.RemoveAll(x => !x.UserDefined && x.Rect.IntersectionOverUnion(r) > 0.3f);
        _profile.Regions.Add(new SubtitleRegion(r, false, DateTimeOffset.UtcNow, 1));
        ScheduleSave();
    }

    private void RememberSpeaker(long lineId, SpeakerDecision d)
    {
        _lineSpeakers[lineId] = d;
        // Lines stay readable for a while after the bubble is gone; not forever.
        if (_lineSpeakers.Count > 200)
            foreach (var k in _lineSpeakers.Keys.OrderBy(k => k).Take(_lineSpeakers.Count - 150).ToList())
                _lineSpeakers.Remove(k);
    }

    private void OnDialogue(DialogueEvent e)
    {
        switch (e.Kind)
        {
            case DialogueEventKind.LineCommitted:
                if (_paused) break;
                Commit(e);
                break;

            case DialogueEventKind.LineCleared:
                // The subtitle is gone: the scheduler learns of it, and a committed line
                // of the primary source tells the pacing how long the game showed it.
                Scheduler.LineCleared(e.LineId);
                _lineOriginals.Remove(e.LineId, out var orig);
                // Pacing learns only from primary-source lines that were committed and have a
                // first-visible time; Remove also keeps each line from being recorded twice.
                if (_committedLines.Remove(e.LineId) && e.SourceId == Sources.PrimaryId && e.Timeline.FirstVisible > 0)
                {
                    var ms = MonoClock.ToMs(MonoClock.Now - e.Timeline.FirstVisible);
                    _pacing.RecordDisplayed(TextNorm.CountLetters(e.Body), ms);
                    if (orig?.Original is { } original)
                        _pacing.RecordOriginal(TextNorm.CountLetters(original), ms);
                    ScheduleSave();
                }
                break;
        }
    }

    private void Commit(DialogueEvent e)
    {
        var tCommit = MonoClock.Now;

        // A continuation segment keeps the speaker of its opening segment, unless it
        // names another speaker and the earlier decision was not confident.
        SpeakerDecision decision;
        // A continuation reuses the earlier decision when it names no speaker or the earlier one
        // was at least 0.9 confident; IsNew is cleared so a character is reported as new only
        // once.
        if (e.SegmentIndex > 0 && _lineSpeakers.TryGetValue(e.LineId, out var earlier) &&
            (string.IsNullOrWhiteSpace(e.Block.Speaker) || earlier.Confidence >= 0.9))
        {
            decision = earlier with { IsNew = false };
        }
        else
        {
            decision = _resolver.Resolve(e);
        }
        RememberSpeaker(e.LineId, decision);
        var character = decision.Character;
        EnsureVoice(character, e.LineId);
        var tSpeaker = MonoClock.Now;
        Metrics.SpeakerAssignment.Add(MonoClock.ToMs(tSpeaker - tCommit));
        Trace.Add(TraceStage.SpeakerResolved, e.LineId, e.SourceId,
            decision.Confidence, decision.IsNew ? "new character" : null);

        SpeakerResolved?.Invoke(e, decision);
        _profile.Compatibility.DialogueLines++;
        // A voice id that is no longer in the catalog falls back to its first voice, so the line
        // is still spoken.
        var voice = _synth.Catalog.Get(character.Voice.VoiceId!) ?? _synth.Catalog.Voices[0];
        var language = LanguageFor(e.Body);
        var text = e.SegmentText;

        // With speaker names read aloud, the first segment is spoken with its nameplate.
        if ((_profile.ReadSpeakerNames || _settings.ReadSpeakerNames) && e.SegmentIndex == 0 &&
            e.Label.HasSpeaker)
            text = e.Label.Speaker + ": " + text;
        _committedLines.Add(e.LineId);

        // Every subtitle is matched against the line the game read: a hit supplies its
        // text, its speaker and its original length.
        var line = _script?.Find(e.Body, e.Block.Speaker ?? (e.Label.HasSpeaker ? e.Label.Speaker : null));
        var speaker = line != null ? line.Speaker : character.Name;
        var original = line?.OriginalMs
            ?? _packs.OriginalMs(_profile.Identity.GameId, speaker, line?.Text ?? e.Body);
        // The game's own pace for a line is what the player's eye is used to.
        double? expected = line != null ? _pacing.ExpectedMs(original, line.Original) : null;
        if (expected is not null && e.SegmentIndex == 0)
        {
            // Only first segments with an expected time are kept, for the pace update when the
            // line clears; the map is trimmed like the speaker map.
            _lineOriginals[e.LineId] = line;
            if (_lineOriginals.Count > 200)
                foreach (var k in _lineOriginals.Keys.OrderBy(k => k).Take(_lineOriginals.Count - 150).ToList())
                    _lineOriginals.Remove(k);
        }
        var delivery = _settings.ExpressiveDelivery ? _mood.Resolve(character.Id, DeliveryAnalyzer.Analyze(text)) : Delivery.Neutral;

        var lastState = Scheduler.Current;
        // Overlap is the previous speech still playing, counted only when it is another line or an
        // earlier segment of this one, capped at 8000 ms so the pacing never waits on an unbounded
        // value.
        var overlap = lastState is not null && (lastState.LineId != e.LineId || lastState.SegmentIndex < e.SegmentIndex)
            ? Math.Min(((IPlaybackPort)this).RemainingMs(lastState), 8000) : 0;

        // The pace measurement only uses an utterance that stayed in one piece from
        // the first word to the last.
        var whole = e.SegmentIndex > 0 && e.IsFinalSegment && e.Timeline.FirstVisible > 0;
        var lineLetters = whole ? TextNorm.CountLetters(e.Body) : 0;
        var elapsedMs = whole ? MonoClock.ToMs(MonoClock.Now - e.Timeline.FirstVisible) : 0;

        var key = KeyFor(character, voice, text, language, delivery, overlap, out var tempo, lineLetters, elapsedMs, expected);
        var prefetchKey = PrefetchKey(character.Id, text);

        _prefetch.TryGetValue(prefetchKey, out var prefetched);
        var spoken = new SpokenLine
        {
            LineId = e.LineId,
            CharacterId = character.Id,
            CharacterName = character.Name,
            Text = SpeechText.StripStageDirections(text),
            VoiceName = voice.Name,
            Source = e.SourceId,
            SpeakerConfidence = decision.Confidence,
            Prefetched = prefetched is { FromCache: false },
            Style = prefetched?.Delivery.Style ?? delivery.Style,
            Tempo = (prefetched?.Tempo ?? tempo) * character.Voice.Speed,
        };

        // This line was already joined onto an earlier clip of the same spoken unit:
        // it is covered by that utterance instead of being voiced again.
        if (e.SegmentIndex == 0 && _unitParts.Remove(UnitKey(speaker, line?.Text ?? e.Body), out var head) &&
            head.State is not (UtteranceState.Finished or UtteranceState.Abandoned))
        {
            Scheduler.Cover(head, e.LineId);
            spoken.Outcome = "mit der vorigen Zeile in einem Stück";
            AddRecent(spoken);
            Trace.Add(TraceStage.CacheHit, e.LineId, "spoken unit", null, $"spoken with line {head.LineId}");
            return;
        }

        var ctx = new UtteranceContext
        {
            Event = e, Character = character, Key = prefetched?.Key ?? key, Line = spoken,
            SpeakerAssignedAt = tSpeaker,
        };

        var u = new Utterance
        {
            LineId = e.LineId,
            CharacterId = character.Id,
            Text = text,
            SegmentIndex = e.SegmentIndex,
            CommittedAt = e.Timeline.Stable,
            ExpectedShownMs = expected is { } exp
                ? exp - MonoClock.ToMs(e.Timeline.Stable - (e.Timeline.FirstVisible > 0 ? e.Timeline.FirstVisible : e.Timeline.Stable))
                : null,
            ExpectedShownEstimated = !(original is { } o2 && o2 > 200 && o2 < 120_000),
            Tag = ctx,
        };

        // Utterances are kept per line id until all are done; Housekeeping drops finished lines.
        if (!_byLine.TryGetValue(e.LineId, out var list)) _byLine[e.LineId] = list = new();
        list.Add(u);

        // Submit comes before any audio is attached, so every path below can call Ready or Abandon
        // on an utterance the scheduler already knows.
        Scheduler.Submit(u);

        AddRecent(spoken);

        // A curated pack line is chosen before anything else: it was timed to its
        // subtitle, which no synthesized voice is.
        if (e.SegmentIndex == 0 && e.IsFinalSegment &&
            _packs.Find(_profile.Identity.GameId, speaker, line?.Text ?? e.Body) is { } pack)
        {
            var stored = JoinUnit(u, pack.Audio, PackRest(pack, speaker));
            // The pack was rendered at its own speed; the character's speed setting
            // rescales it.
            var want = Math.Clamp(character.Voice.Speed, 0.5, 2.0) / Math.Max(0.1, pack.Speed);
            // Deviations of 2 % or less are played as rendered to avoid a needless resample.
            if (Math.Abs(want - 1) > 0.02)
                stored = stored with
                {
                    Samples = DurationFit.Fit(stored.Samples, stored.SampleRate,
                             stored.Samples.Length * 1000.0 / stored.SampleRate / want),
                };
            Metrics.Inc(ref Metrics.CacheHits);
            Metrics.Inc(ref Metrics.PackHits);
            Trace.Add(TraceStage.CacheHit, e.LineId, "voice pack", null, pack.PackId);
            PlayStored(u, ctx, stored);
            return;
        }

        // The same applies to pre-dubbing: the voice was rendered for this exact
        // sentence of this game's script.
        if (e.SegmentIndex == 0 && e.IsFinalSegment && _predub is { } predub && line is not null)
        {
            var pre = predub.Find(_profile, Characters, character, line);
            // A pre-rendered clip of another sample rate is skipped, since it would need a mixer
            // item at a different rate than synthesis.
            if (pre != null && pre.SampleRate == _synth.SampleRate)
            {
                Metrics.Inc(ref Metrics.CacheHits);
                Metrics.Inc(ref Metrics.PredubHits);
                Trace.Add(TraceStage.CacheHit, e.LineId, "predub", null);
                // A split bubble is one spoken unit: the clips after the first are
                // joined onto it.
                PlayStored(u, ctx, IsUnitClip(pre) ? JoinUnit(u, pre, PredubRest(predub, character, line)) : pre);
                return;
            }
        }

        // A completed prefetch is a cache in RAM: 0 ms instead of waiting for the
        // actual scene change.
        if (prefetched != null)
        {
            _prefetch.Remove(prefetchKey);
            if (prefetched.FromCache) Metrics.Inc(ref Metrics.CacheHits); else Metrics.Inc(ref Metrics.PrefetchHits);
            Trace.Add(TraceStage.CacheHit, e.LineId, prefetched.FromCache ? "cache (prefetch)" : "prefetch", null);
            // Marked as from cache even for a fresh prefetch, so its playback lag is reported
            // under cache hits.
            ctx.FromCache = true;
            AttachPrefetched(u, ctx, prefetched);
            return;
        }

        // Pack audio takes precedence over the general cache for the same key.
        if ((_packs.TryGet(key) ?? _cache.TryGet(key)) is { } cached)
        {
            Metrics.Inc(ref Metrics.CacheHits);
            Trace.Add(TraceStage.CacheHit, e.LineId, cached.Origin, null);
            PlayStored(u, ctx, cached);
            return;
        }
        Metrics.Inc(ref Metrics.CacheMisses);
        Trace.Add(TraceStage.CacheMiss, e.LineId);

        var job = _synth.Enqueue(new SpeechRequest
        {
            Text = text, Language = language, Voice = voice, Settings = character.Voice,
            Priority = SpeechPriority.CurrentLine, TraceId = e.LineId,
            Tempo = tempo, Style = delivery.Style, PauseScale = delivery.PauseScale,
            Expressiveness = _settings.ExpressiveDelivery ? delivery.Expressiveness : 0,
        });
        ctx.Job = job;
        Trace.Add(TraceStage.TtsEnqueue, e.LineId, _synth.DeviceLabel, null, delivery.Style == SpeechStyle.Neutral ? null : delivery.Key);

        // The task is not awaited; PumpAsync catches everything and turns failure into Abandon.
        PumpAsync(u, ctx, job); // fire and forget, exceptions are handled inside
    }

    /// <summary>
    /// The key of a clip within a spoken unit: the same function the voice packs use.
    /// </summary>
    private string UnitKey(string? speaker, string text) =>
        VoicePackKeys.For(_profile.Identity.GameId, speaker, text);

    /// <summary>
    /// Joins the clips of <paramref name="rest"/> onto <paramref name="first"/> as long as
    /// they share its sample rate, and remembers each joined clip's key so its own
    /// subtitle is later covered by <paramref name="u"/>.
    /// </summary>
    private CachedAudio JoinUnit(Utterance u, CachedAudio first, IEnumerable<(string Key, CachedAudio Audio)> rest)
    {
        var parts = new List<float[]> { first.Samples };
        foreach (var (key, audio) in rest)
        {
            // The join stops at the first clip of another sample rate; later clips are left to be
            // voiced on their own subtitle.
            if (audio.SampleRate != first.SampleRate) break;
            parts.Add(audio.Samples);
            _unitParts[key] = u;
        }
        // A single clip joins nothing and registers no unit parts, so the original is returned
        // unchanged.
        if (parts.Count == 1) return first;
        // Above 200 entries only parts whose utterance is done are removed; live parts stay
        // however many there are.
        if (_unitParts.Count > 200)
            foreach (var k in _unitParts.Where(p => p.Value.IsDone).Select(p => p.Key).ToList())
                _unitParts.Remove(k);
        return first with { Samples = parts.SelectMany(p => p).ToArray() };
    }

    /// <summary>The continuation clips of <paramref name="hit"/>, in unit order.</summary>
    private IEnumerable<(string Key, CachedAudio Audio)> PackRest(PackHit hit, string? speaker)
    {
        // Guarded against a malformed pack pointing in a circle.
        var n = 0; var key = hit.Next;
        // At most 16 continuation clips are followed, so a cycle of Next keys ends.
        while (key != null && n++ < 16)
        {
            var more = _packs.FindKey(_profile.Identity.GameId, key, speaker);
            if (more == null) yield break;
            yield return (key, more.Audio);
            key = more.Next;
        }
    }

    /// <summary>
    /// The continuation clips of a pre-dubbed unit: the script lines after
    /// <paramref name="line"/> in its spoken unit, as long as each has a pre-dubbed
    /// unit clip.
    /// </summary>
    private IEnumerable<(string Key, CachedAudio Audio)> PredubRest(PredubService predub, Character character, ScriptLine line)
    {
        if (_script == null) yield break;
        // The unit index is rebuilt only when the matcher instance changed, since each script read
        // or length lookup replaces it.
        if (!ReferenceEquals(_unitsOf, _script)) { _units = new SpokenUnitIndex(_script.Script.Lines); _unitsOf = _script; }
        var unit = _units!.UnitOf(line);
        if (unit == null) yield break;
        var idx = 0;
        while (idx < unit.Count && !ReferenceEquals(unit[idx], line)) idx++;
        for (var k = idx + 1; k < unit.Count; k++)
        {
            var clip = predub.Find(_profile, Characters, character, unit[k]);
            // A unit stops at its first line without a pre-dubbed unit clip, so only a gap-free
            // prefix is joined.
            if (clip == null || !IsUnitClip(clip)) yield break;
            yield return (UnitKey(unit[k].Speaker, unit[k].Text), clip);
        }
    }

    /// <summary>Whether a pre-dubbed clip belongs to a spoken unit.</summary>
    private static bool IsUnitClip(CachedAudio a) => a.Origin.StartsWith("predub-unit:", StringComparison.Ordinal);

    private void PlayStored(Utterance u, UtteranceContext ctx, CachedAudio audio)
    {
        ctx.FromCache = true;
        var item = _audio.Mixer.Create(audio.SampleRate, u);
        // Held keeps the item silent until the scheduler plays it.
        item.Held = true;
        item.Gain = (float)ctx.Character.Voice.Gain;
        item.Append(audio.Samples);
        item.Complete();
        ctx.Item = item; u.Handle = item;
        _byItem[item.Id] = u;
        Scheduler.Ready(u);
    }

    /// <summary>The language this line is voiced in, recognised from its own letters.</summary>
    private string LanguageFor(string body) => PredubService.LanguageFor(_profile, _settings, body);

    private void EnsureVoice(Character character, long lineId)
    {
        if (!string.IsNullOrEmpty(character.Voice.VoiceId)) return;
        var choice = _assigner.Choose(character, Characters.Snapshot(), _profile.Identity.GameId);
        Characters.SetVoice(character.Id, character.Voice with { VoiceId = choice.VoiceId, UserChosen = false });
        Trace.Add(TraceStage.SpeakerResolved, lineId, null, null,
            $"new voice {choice.VoiceId} for a {character.Origin} character ({string.Join(", ", choice.Reasons)})");
    }

    /// <summary>
    /// The cache identity of one utterance. Everything that changes the rendered
    /// audio is in it: character, voice fingerprint, the active voice model (so a
    /// backend update can never serve stale audio), the <b>resolved</b> delivery key,
    /// and the speaking rate of this very utterance.
    /// </summary>
    private AudioCacheKey KeyFor(Character character, VoiceProfile voice, string text, string language,
        Delivery delivery, double waitingMs, out double lineTempo, int lineLetters = 0, double elapsedMs = 0,
        double? expectedMs = null)
    {
        // Base tempo is reread on each call so a changed setting takes effect on the next line.
        _pacing.BaseTempo = _settings.SpeechTempo;
        var spoken = SpeechText.StripStageDirections(text);
        var letters = TextNorm.CountLetters(spoken);
        // At least one beat, so a line without sentence punctuation still counts as one sentence.
        var beats = Math.Max(1, spoken.Count(c => c is '.' or '!' or '?' or '…'));
        var letterRate = _synth.LetterRate(voice, character.Voice.PitchSemitones, delivery.Style);
        var voiceSpeed = Math.Max(0.1, character.Voice.Speed);
        var wanted = _pacing.Choose(letters, beats, letterRate, voiceSpeed, delivery, waitingMs,
            lineLetters, elapsedMs, expectedMs);
        // Tempo rounded to steps of 0.05, e.g. 1.137 becomes 1.15, so nearly equal rates share one
        // cache key.
        lineTempo = Math.Round(wanted / voiceSpeed * 20) / 20;
        return new AudioCacheKey
        {
            GameId = _profile.Identity.GameId,
            CharacterId = character.Id,
            Text = text,
            Language = language,
            VoiceFingerprint = character.Voice.CacheFingerprint,
            ModelKey = _synth.ModelKey,
            Delivery = FormattableString.Invariant($"{delivery.Style.ToString().ToLowerInvariant()}@{lineTempo:0.00}/{delivery.PauseScale:0.00}"),
        };
    }

    /// <summary>Prefetch usefulness gets its own entry for each character.</summary>
    private static string PrefetchKey(string characterId, string text) => characterId + "\n" + TextNorm.Key(text);

    // ------------------------------------------------------------------ prefetch

    private readonly Dictionary<string, PrefetchEntry> _prefetch = new();

    private void Prefetch(IReadOnlyList<UpcomingLine> upcoming)
    {
        // Prefetch stops while paused or disposed and looks only three lines ahead.
        if (!_settings.PrefetchUpcoming || _paused || _disposed) return;
        foreach (var next in upcoming.Take(3))
        {
            var character = _resolver.ForUpcoming(next.Speaker);
            if (character is null) continue;
            EnsureVoice(character, 0);
            var voice = _synth.Catalog.Get(character.Voice.VoiceId!) ?? _synth.Catalog.Voices[0];

            var l = SpeakerLabelParser.Parse(TextNorm.Clean(next.Text));
            // The body without nameplate picks the language; the nameplate is added only for the
            // spoken text, matching the commit path.
            var body = l.Body; // the name is added below, as the commit path does
            if (TextNorm.CountLetters(body) == 0 ||
                (!DialogueFilter.Classify(body).IsDialogue && !_settings.SpeakAllText && !_profile.SpeakAllText)) continue;
            if (_profile.ReadSpeakerNames || _settings.ReadSpeakerNames)
                if (l.HasSpeaker) body = l.Speaker + ": " + body;
            var k = PrefetchKey(character.Id, body);
            // A line already prefetched or in flight is not enqueued again.
            if (_prefetch.ContainsKey(k)) continue;

            var language = LanguageFor(l.Body);
            var delivery = _settings.ExpressiveDelivery ? DeliveryAnalyzer.Analyze(body) : Delivery.Neutral;
            var key = KeyFor(character, voice, body, language, delivery, 0, out var tempo);

            // A cached clip of another sample rate is not used as a prefetch, because
            // AttachPrefetched creates its item at the synthesizer's rate.
            if (_cache.TryGet(key) is { } cached && cached.SampleRate == _synth.SampleRate)
            {
                var hit = new PrefetchEntry { Key = key, Delivery = delivery, Tempo = tempo, Done = true, FromCache = true };
                hit.Samples.AddRange(cached.Samples);
                _prefetch[k] = hit;
                continue;
            }

            var job = _synth.Enqueue(new SpeechRequest
            {
                Text = body, Language = language, Voice = voice, Settings = character.Voice,
                Priority = SpeechPriority.Prefetch,
                Tempo = tempo, Style = delivery.Style, PauseScale = delivery.PauseScale,
                Expressiveness = _settings.ExpressiveDelivery ? delivery.Expressiveness : 0,
            });
            var entry = new PrefetchEntry { Key = key, Delivery = delivery, Tempo = tempo, Job = job };
            _prefetch[k] = entry;
            Trace.Add(TraceStage.TtsEnqueue, 0, "prefetch");
            CollectPrefetchAsync(entry);
        }

        // Old prefetches free their memory. 120 s, after that the prediction probably failed.
        foreach (var (k, entry) in _prefetch.Where(kv => MonoClock.ToMs(MonoClock.Now - kv.Value.CreatedAt) > 120_000).ToList())
        {
            entry.Job?.Cancel();
            _prefetch.Remove(k);
        }
    }

    /// <summary>
    /// Collects the audio of a prefetch job. Once a playback item is attached, chunks also
    /// flow into it; a line that was attached but never got audio is abandoned.
    /// </summary>
    private async Task CollectPrefetchAsync(PrefetchEntry entry)
    {
        var job = entry.Job;
        Utterance? orphan = null;
        try
        {
            await foreach (var chunk in job!.Chunks.ReadAllAsync())
            {
                Utterance? signal = null;
                // Gate orders this against AttachPrefetched: a chunk either lands in Samples
                // before the item copies them, or is appended to the item afterwards, never both
                // or neither.
                lock (entry.Gate)
                {
                    entry.Samples.AddRange(chunk.Samples);
                    if (entry.Item is { } item)
                    {
                        item.Append(chunk.Samples);
                        if (!entry.Signalled)
                        {
                            entry.Signalled = true;
                            signal = entry.AttachedTo;
                        }
                    }
                }
                // Ready is posted to the worker rather than called here, because the scheduler is
                // only touched on the session thread.
                if (signal is not null)
                    _work.Add(() => Scheduler.Ready(signal));
            }
            await job.Completion;

            float[] all;
            lock (entry.Gate)
            {
                entry.Done = true;
                entry.Item?.Complete();
                all = entry.Samples.ToArray();
                // A job that completes with no samples counts as failed, so an attached line
                // waiting for audio is abandoned instead of hanging.
                if (all.Length == 0) entry.Failed = true;
            }
            // Only a complete, uncancelled, non-empty render goes into the cache, so partial audio
            // is never served later.
            if (job.Error == null && !job.IsCancelled && all.Length > 0)
                _cache.Put(entry.Key, all, _synth.SampleRate);

            // Abandon only an attached line that never got a Ready signal; a signalled line is
            // already playing or queued and ends through the mixer.
            lock (entry.Gate)
                orphan = entry.Failed && entry.AttachedTo is { } a && !entry.Signalled ? a : null;
            if (orphan is not null)
                _work.Add(() => Scheduler.Abandon(orphan, "Sprachausgabe fehlgeschlagen"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Utterance? o;
            lock (entry.Gate) { entry.Failed = true; entry.Item?.Complete(); o = entry.AttachedTo is { } a && !entry.Signalled ? a : null; }
            if (o is not null) _work.Add(() => Scheduler.Abandon(o, "Fehler bei der Sprachausgabe"));
        }
    }

    /// <summary>
    /// Called on the work thread: gives a prefetched line its playback item, with
    /// everything collected so far, and raises a still running job to the current
    /// line's priority.
    /// </summary>
    private void AttachPrefetched(Utterance u, UtteranceContext ctx, PrefetchEntry entry)
    {
        bool hasAudio, failed;
        lock (entry.Gate)
        {
            // Item creation, sample copy and attach happen under Gate so the collector cannot
            // append a chunk between the copy and the attach.
            var item = _audio.Mixer.Create(_synth.SampleRate, u);
            item.Held = true;
            item.Gain = (float)ctx.Character.Voice.Gain;
            if (entry.Samples.Count > 0) item.Append(entry.Samples.ToArray());
            if (entry.Done) item.Complete();
            entry.Item = item;
            entry.AttachedTo = u;
            ctx.Item = item;
            u.Handle = item;
            _byItem[item.Id] = u;
            hasAudio = entry.Samples.Count > 0;
            // Signalled already true means the collector must not send a second Ready; false means
            // the first later chunk sends it.
            entry.Signalled = hasAudio; // later chunks find the item
            // Failed only matters with no audio at all; a job that produced some samples before
            // failing still plays what it has.
            failed = entry.Failed && !hasAudio;
        }
        var job = entry.Job;
        // A job that is still running is raised to current-line priority now that its subtitle is
        // shown.
        if (job is not null && !entry.Done) _synth.Raise(job, SpeechPriority.CurrentLine);
        if (failed) Scheduler.Abandon(u, "Sprachausgabe fehlgeschlagen");
        else if (hasAudio) Scheduler.Ready(u);
    }

    // ------------------------------------------------------------------ synthesis

    private async Task PumpAsync(Utterance u, UtteranceContext ctx, SpeechJob job)
    {
        // The first chunk creates the playback item and signals the scheduler; a job
        // that ends without any audio abandons its line.
        try
        {
            await foreach (var chunk in job.Chunks.ReadAllAsync())
            {
                // Item is null only before the first chunk, so the playback item, its map entry
                // and the Ready signal are set up exactly once.
                if (ctx.Item is null)
                {
                    var first = chunk;
                    Trace.Add(TraceStage.TtsFirstAudio, u.LineId, null, null, null, job.StartedAt);
                    Trace.Add(TraceStage.AudioReady, u.LineId, null, first.Timings?.TotalMs, first.Timings?.Device, first.ReadyAt);
                    Metrics.QueueWait.Add(MonoClock.ToMs(job.StartedAt - ctx.SpeakerAssignedAt));
                    Metrics.TtsFirstAudio.Add(MonoClock.ToMs(first.ReadyAt - job.StartedAt));
                    ctx.Line.TtsFirstAudioMs = MonoClock.ToMs(first.ReadyAt - job.StartedAt);

                    var item = _audio.Mixer.Create(_synth.SampleRate, u);
                    item.Held = true;
                    item.Gain = (float)ctx.Character.Voice.Gain;
                    item.Append(first.Samples);
                    ctx.Item = item;
                    u.Handle = item;
                    _byItem[item.Id] = u;
                    // Ready goes through the work queue because this loop runs on a pool thread;
                    // the scheduler's Play then unholds the item there.
                    _work.Add(() => Scheduler.Ready(u));
                }
                else
                {
                    ctx.Item.Append(chunk.Samples);
                }
                lock (ctx.Collected) ctx.Collected.AddRange(chunk.Samples);

                if (chunk.Timings is { AudioMs: > 0 } t)
                    Metrics.RealTimeFactor.Add(t.AudioMs / Math.Max(1.0, t.TotalMs));
            }
            await job.Completion;
            ctx.Item?.Complete();

            // Count is read outside the lock; no chunk can arrive after Completion, so no writer
            // is left to race it.
            if (job.Error == null && !job.IsCancelled && ctx.Collected.Count > 0)
            {
                float[] all;
                lock (ctx.Collected) all = ctx.Collected.ToArray();
                _cache.Put(ctx.Key, all, _synth.SampleRate);
            }
            // No item after the job ends means not a single chunk arrived, so the line is
            // abandoned with the job's error if there is one.
            if (ctx.Item is null) _work.Add(() => Scheduler.Abandon(u, job.Error != null ? "Sprachausgabe fehlgeschlagen: " + job.Error.Message : "kein Audio"));
        }
        catch (Exception ex)
        {
            Metrics.Inc(ref Metrics.Errors);
            Trace.Add(TraceStage.Error, u.LineId, null, null, "synthesis: " + Redactor.Text(ex.Message));
            ctx.Item?.Complete();
            _work.Add(() => Scheduler.Abandon(u, "Fehler bei der Sprachausgabe"));
        }
    }

    /// <summary>Dropped and interrupted utterances cancel their synthesis and report the outcome.</summary>
    private void OnDecision(Utterance u, string decision)
    {
        if (u.Tag is not UtteranceContext ctx) return;
        if (decision.StartsWith("dropped", StringComparison.Ordinal))
        {
            Metrics.Inc(ref Metrics.PlaybackDrops);
            Trace.Add(TraceStage.Dropped, u.LineId, null, null, decision);
            ctx.Job?.Cancel();
            ctx.Line.Outcome = decision;
            LineUpdated?.Invoke(ctx.Line);
            return;
        }
        if (decision.StartsWith("interrupted", StringComparison.Ordinal))
        {
            Metrics.Inc(ref Metrics.Interruptions);
            Trace.Add(TraceStage.Interrupted, u.LineId, null, null, decision);
            ctx.Job?.Cancel();
            ctx.Line.Outcome = decision;
            LineUpdated?.Invoke(ctx.Line);
        }
    }

    // ------------------------------------------------------------------ IPlaybackPort

    /// <summary>Called from the ready signal, i.e. synchronously on the work thread.</summary>
    void IPlaybackPort.Play(Utterance u)
    {
        if (u.Handle is PlaybackItem item)
        {
            item.Gain = (float)((u.Tag as UtteranceContext)?.Character.Voice.Gain ?? 1.0);
            item.Held = false;
        }
    }

    void IPlaybackPort.Stop(Utterance u, double fadeMs)
    {
        if (u.Handle is PlaybackItem item) _audio.Mixer.Stop(item, fadeMs);
    }

    /// <summary>
    /// How long this line's speech likely keeps playing. Without a playback item the
    /// value is infinite – the barging-in check must then not cut speech before the
    /// first audio exists.
    /// </summary>
    double IPlaybackPort.RemainingMs(Utterance u)
    {
        // Infinity keeps the barging-in check from cutting a line whose audio has not started yet.
        if (u.Handle is not PlaybackItem item) return double.PositiveInfinity;
        var rest = item.DurationMs - item.PlayedMs;
        // Still synthesizing: assume at least a second more, otherwise a
        // half-synthesized item would look like short audio.
        return item.IsComplete ? Math.Max(0, rest) : Math.Max(rest, 1000);
    }

    // ------------------------------------------------------------------ device events

    private void OnPlaybackStarted(PlaybackItem item)
    {
        if (!_byItem.TryGetValue(item.Id, out var u) || u.Tag is not UtteranceContext ctx) return;
        var t = item.Timings;
        var tl = ctx.Event.Timeline;
        Trace.Add(TraceStage.AudioHandedToDevice, u.LineId, null, null, null, t.HandedToDevice);
        Trace.Add(TraceStage.AudioPlaybackStart, u.LineId, null, null, null, t.PlaybackStart);

        // Detection timings are measured for the first segment, or for every segment
        // when the line was not typed out.
        if (u.SegmentIndex == 0 || !ctx.Event.Typewriter)
        {
            if (tl.FirstVisible > 0) Metrics.Detection.Add(MonoClock.ToMs(tl.FirstDetected - tl.FirstVisible));
            Metrics.Stabilization.Add(MonoClock.ToMs(tl.Stable - tl.FirstDetected));
            Metrics.FullTextToStable.Add(MonoClock.ToMs(tl.Stable - tl.FullTextSeen));
        }
        if (t.FirstSamplesQueued > 0) Metrics.Handoff.Add(MonoClock.ToMs(t.HandedToDevice - t.FirstSamplesQueued));
        Metrics.DeviceLatency.Add(MonoClock.ToMs(t.PlaybackStart - t.HandedToDevice));
        var stableLag = MonoClock.ToMs(t.PlaybackStart - tl.Stable);
        // Waiting for previous speech is reported, never charged as latency.
        var queued = u.ReadyAt > 0 && MonoClock.ToMs(u.StartedAt - u.ReadyAt) > 30;
        if (!queued)
        {
            if (ctx.FromCache) Metrics.CacheHitToPlayback.Add(stableLag); else Metrics.StableToPlayback.Add(stableLag);
            if (tl.FirstVisible > 0 && u.SegmentIndex == 0)
                Metrics.VisibleToPlayback.Add(MonoClock.ToMs(t.PlaybackStart - tl.FirstVisible));
        }

        ctx.Line.StableToPlaybackMs = stableLag;
        ctx.Line.VisibleToPlaybackMs = tl.FirstVisible > 0 ? MonoClock.ToMs(t.PlaybackStart - tl.FirstVisible) : null;
        ctx.Line.Outcome = queued ? "playing (after previous line)" : "playing";
        LineUpdated?.Invoke(ctx.Line);
    }

    private void OnPlaybackEnded(PlaybackItem item)
    {
        if (!_byItem.TryRemove(item.Id, out var u)) return;
        Trace.Add(TraceStage.AudioPlaybackEnd, u.LineId, null, item.PlayedMs);
        // Only a line still marked playing gets a final outcome, so a dropped or interrupted
        // outcome is kept.
        if (u.Tag is UtteranceContext ctx && ctx.Line.Outcome.StartsWith("playing", StringComparison.Ordinal))
        {
            ctx.Line.Outcome = item.State == PlaybackState.Completed ? "spoken" : "stopped";
            LineUpdated?.Invoke(ctx.Line);
        }
        // TryRemove at the top makes Finished run at most once per item.
        _work.Add(() => Scheduler.Finished(u));
    }

    // ------------------------------------------------------------------ housekeeping

    private void Housekeeping()
    {
        if (_disposed) return;
        // Game minimized: pause the speech and let the scheduler keep the queue
        // waiting (<see cref="DialogueScheduler.Paused"/>), instead of dubbing blind.
        var minimized = Win32.IsWindow(_window.Hwnd) && Win32.IsIconic(_window.Hwnd);
        if (minimized != _gameMinimized)
        {
            _gameMinimized = minimized;
            if (_settings.PauseWhenMinimized)
            {
                _audio.Mixer.SetPaused(minimized);
                Scheduler.Paused = minimized || _paused;
                Notice?.Invoke(minimized
                    ? "Spiel minimiert: Sprachausgabe pausiert"
                    : "Spiel wiederhergestellt: Sprachausgabe läuft weiter");
            }
        }

        Scheduler.Tick();
        if (DateTime.UtcNow >= _saveDue) SaveNow();
        // Fully finished lines free their utterance references so the worker's memory stays small.
        foreach (var k in _byLine.Keys.Where(k => _byLine[k].All(u => u.IsDone)).Take(64).ToList())
            _byLine.Remove(k);
        // The game window is gone: the session ends.
        if (!Win32.IsWindow(_window.Hwnd)) End("game window closed");
    }

    private void AddRecent(SpokenLine l)
    {
        lock (_recent)
        {
            _recent.Add(l);
            if (_recent.Count > 200) _recent.RemoveRange(0, _recent.Count - 200);
        }
        LineUpdated?.Invoke(l);
    }

    private void ScheduleSave()
    {
        var due = DateTime.UtcNow.AddSeconds(2);
        // Only moves the deadline earlier, so a steady stream of changes cannot postpone saving
        // indefinitely.
        if (due < _saveDue) _saveDue = due;
    }

    public void SaveNow()
    {
        // The deadline is cleared before saving; a failed save is traced and is not retried until
        // something schedules one again.
        _saveDue = DateTime.MaxValue;
        try { _profiles.Save(_profile); }
        catch (IOException ex) { Trace.Add(TraceStage.Error, 0, null, null, "profile save failed: " + Redactor.Text(ex.Message)); }
    }

    private void End(string reason)
    {
        // Once disposed, no end is reported; Ended may fire on every tick until then.
        if (_disposed) return;
        Trace.Add(TraceStage.Info, 0, null, null, "session ended: " + reason);
        Ended?.Invoke();
    }

    /// <summary>
    /// Voice preview for the settings (not part of the game pipeline, not cached).
    /// Returns the job so the user interface can cancel a preview that arrives late.
    /// </summary>
    public SpeechJob Preview(VoiceProfile voice, Quavefen.Core.Speakers.VoiceSettings settings, string text, string language = "de")
    {
        var job = _synth.Enqueue(new SpeechRequest { Text = text, Language = language, Voice = voice, Settings = settings, Priority = SpeechPriority.Preview });
        _ = Task.Run(async () =>
        {
            PlaybackItem? item = null;
            await foreach (var chunk in job.Chunks.ReadAllAsync())
            {
                // The preview item has no utterance and is not held, so it plays as soon as
                // samples arrive.
                item ??= _audio.Mixer.Create(_synth.SampleRate, null);
                item.Gain = (float)settings.Gain;
                item.Append(chunk.Samples);
            }
            item?.Complete();
        });
        return job;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so Housekeeping and Prefetch already queued return early.
        _disposed = true;
        _housekeeping.Dispose();
        Sources.Dispose();
        // Game is closed / the session is over: don't let sound come out afterwards.
        Scheduler.StopAll("Vertonung beendet");
        _audio.Mixer.Started -= OnPlaybackStarted;
        _audio.Mixer.Ended -= OnPlaybackEnded;
        _audio.Mixer.ActivityChanged -= _ducker.SetSpeaking;
        _ducker.Dispose();
        // Closing the queue ends Loop; InvokeAsync then runs its action inline.
        _work.CompleteAdding();
        // The join is capped at 2 s; the profile is saved even when the worker has not finished.
        _thread.Join(2000);
        // Saved last, after the worker is stopped or timed out, so the latest changes are
        // included.
        SaveNow();
    }

    /// <summary>
    /// One pre-rendered line. Samples are collected until a playback item is attached;
    /// afterwards they also flow into that item. A synthesis that yields no audio sets
    /// <see cref="Failed"/>.
    /// </summary>
    private sealed class PrefetchEntry
    {
        public readonly object Gate = new();
        /// <summary>
        /// Set under Gate together with Item and Signalled; a line that is attached but never
        /// signalled is the one a late failure must abandon.
        /// </summary>
        public Utterance? AttachedTo; // lock:Gate – set when the subtitle arrives, so a late failure can still abandon its line
        public required AudioCacheKey Key { get; init; }
        public required Delivery Delivery { get; init; }
        public required double Tempo { get; init; }
        public SpeechJob? Job { get; init; }
        public bool Done, Failed, Signalled, FromCache;
        public readonly List<float> Samples = new();
        public PlaybackItem? Item;
        public long CreatedAt { get; } = MonoClock.Now;
    }
}
