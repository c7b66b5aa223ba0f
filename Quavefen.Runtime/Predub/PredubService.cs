/*
 * Plans and runs pre-dubbing of a game's script into a clip library. Plan casts the script's
 * speakers and turns each line into an item with character, voice, language, delivery and a cache
 * key. Summarize compares those keys with the Library to count finished lines and estimate time
 * and size. Start runs Run on a background task over the items still missing. Run renders each
 * through an offline engine or the live synthesizer, stores the clip, records a per-line report
 * and publishes progress, honouring pause, cancellation and a busy foreground. Find rebuilds the
 * same keys to look clips up.
 */
using System.Diagnostics;
using System.Text.Json;
using Quavefen.Core.Cache;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Profiles;
using Quavefen.Core.Script;
using Quavefen.Core.Settings;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;
using Quavefen.Core.Storage;
using Quavefen.Core.Text;
using Quavefen.Core.Voices;
using Quavefen.Platform.Games.UnityAudioClips;
using Quavefen.Tts;
using Quavefen.Tts.Audio;
using Quavefen.Tts.Offline;

namespace Quavefen.Runtime.Predub;

/// <summary>
/// Estimating is published at the start of a run and again after each of its first EstimatingLines
/// − 1 lines.
/// </summary>
public enum PredubState { Estimating, Running, Paused, Completed, Cancelled, Failed }

/// <summary>
/// Pre-dubbing: every line of a game's known script is spoken ahead of time with the chosen
/// engine into a library of clips, which the session plays instead of synthesizing. A run can be
/// paused, resumed and cancelled, and yields to live dubbing while the game talks.
/// </summary>
public sealed class PredubService : IDisposable
{
    /// <summary>Spoken letters a second, to estimate the audio a plan comes to.</summary>
    private const double LettersPerSecond = 15;
    /// <summary>The first lines of a run measure its speed.</summary>
    private const int EstimatingLines = 3;

    private readonly AppPaths _paths;
    private readonly SettingsStore _settings;
    private readonly GameProfileStore _profiles;
    /// <summary>
    /// A factory, called each time a synthesizer is needed; it yields null while no engine is
    /// running.
    /// </summary>
    private readonly Func<SpeechSynthesizer?> _synth;
    /// <summary>
    /// Gives the registry of a running session for a game id, or null when none runs.
    /// </summary>
    private readonly Func<string, CharacterRegistry?> _liveRegistry;
    private readonly PipelineTrace _trace;
    /// <summary>
    /// Polled by Run before every line; while it returns true, the run waits.
    /// </summary>
    private readonly Func<bool> _busyForeground;
    private readonly object _gate = new();
    /// <summary>
    /// Set means "go". Pause resets it, and Run blocks on it before the next line.
    /// </summary>
    private readonly ManualResetEventSlim _resume = new(true);
    /// <summary>
    /// Per-line reports per game id, loaded lazily. Access is guarded by locking this dictionary
    /// itself, not _gate.
    /// </summary>
    private readonly Dictionary<string, List<PredubLineReport>> _reports = new();
    private CancellationTokenSource? _cts;
    private Task? _run;

    public GameScriptStore Scripts { get; }
    public PredubEngines Engines { get; }
    /// <summary>The pre-dubbed clips, by the same cache keys the plan computes.</summary>
    public AudioCache Library { get; }
    public PredubProgress? Current { get; private set; }
    public event Action<PredubProgress>? Changed;
    /// <summary>
    /// True only while a started run's task has not completed.
    /// </summary>
    public bool IsBusy { get { lock (_gate) return _run is { IsCompleted: false }; } }

    public PredubService(AppPaths paths, SettingsStore settings, GameProfileStore profiles, Func<SpeechSynthesizer?> synth,
        Func<string, CharacterRegistry?> liveRegistry, PipelineTrace trace, PredubEngines engines, Func<bool> busyForeground)
    {
        _paths = paths;
        _settings = settings;
        _profiles = profiles;
        _synth = synth;
        _liveRegistry = liveRegistry;
        _trace = trace;
        _busyForeground = busyForeground;
        Engines = engines;
        Scripts = new GameScriptStore(paths.Scripts);
        Library = new AudioCache(paths.Predub, long.MaxValue);
    }

    /// <summary>The language of a line: the game's, else the settings', else guessed from the text.</summary>
    public static string LanguageFor(GameProfile profile, QuavefenSettings settings, string text) =>
        SpeechText.ResolveLanguage(text, profile.Language is "de" or "en" ? profile.Language : settings.DefaultLanguage);

    // ------------------------------------------------------------------ planning

    /// <summary>Every line of the game's script with its character, voice, delivery and clip key; null without a script or a running engine.</summary>
    public PredubPlan? Plan(GameProfile profile)
    {
        var gameId = profile.Identity.GameId;
        var script = Scripts.Find(gameId);
        // Read once, so the whole plan uses one synthesizer's catalogue, model key and sample
        // rate.
        var synth = _synth();
        if (script is null || synth is null) return null;
        var live = _liveRegistry(gameId);
        // A running session's registry is used directly, so characters and voices cast here are
        // the ones live dubbing sees. Otherwise a registry is built over the profile's characters.
        var registry = live ?? new CharacterRegistry(profile.Characters);
        // The count before casting, compared below to tell whether speakers were added.
        var before = registry.Snapshot().Count;
        var catalog = synth.Catalog;
        var engine = Engines.Selected;
        // The selected engine's model key, or the synthesizer's when the engine has none; it
        // becomes part of every clip key.
        var modelKey = Engines.ModelKeyFor(engine) ?? synth.ModelKey;

        // The script's speakers become characters, and each gets a voice; who speaks most is cast first.
        foreach (var speaker in script.Lines.Select(l => l.Speaker).Distinct()) CharacterFor(registry, speaker);
        // ScriptCast assigns voices from the script's lines; the loop that follows gives a voice
        // to any character still without one.
        var assigner = new VoiceAssigner(catalog);
        new ScriptCast(script.Lines).AssignVoices(name => registry.FindByName(name, tolerant: false), registry, assigner, gameId);
        foreach (var c in registry.Snapshot().Where(c => string.IsNullOrEmpty(c.Voice.VoiceId)))
            registry.SetVoice(c.Id, c.Voice with { VoiceId = assigner.Choose(c, registry.Snapshot(), gameId).VoiceId });
        // The profile is saved only when it supplied the registry and casting added characters; a
        // live registry is not saved here.
        if (live is null && registry.Snapshot().Count != before) _profiles.Save(profile);

        // CharacterFor now finds every speaker, since each was added above.
        var items = script.Lines.Select(l => Item(profile, catalog, CharacterFor(registry, l.Speaker), l, modelKey)).ToList();
        // Lines one character speaks as one thought are a unit: each of its items knows the others.
        var at = new Dictionary<ScriptLine, int>(ReferenceEqualityComparer.Instance);
        // Reference equality keeps two lines with equal content as separate entries.
        for (var i = 0; i < items.Count; i++) at[items[i].Line] = i;
        foreach (var unit in SpokenUnits.Group(script.Lines))
        {
            var unitItems = unit.Select(l => items[at[l]]).ToList();
            // unitItems was taken before this replacement, so the items inside a Unit list do not
            // carry a Unit themselves.
            foreach (var l in unit) items[at[l]] = items[at[l]] with { Unit = unitItems };
        }
        // Summarize receives the synthesizer's sample rate, which feeds the byte estimate.
        return Summarize(gameId, items, engine, synth.SampleRate);
    }

    /// <summary>The same plan, only the lines that pass.</summary>
    public PredubPlan Narrow(PredubPlan plan, Func<ScriptLine, bool> only) =>
        Summarize(plan.GameId, plan.Items.Where(i => only(i.Line)).ToList(), plan.Engine, _synth()?.SampleRate ?? 24000);

    /// <summary>
    /// Planning runs on a pool thread; the token only prevents a start, since Plan takes none.
    /// </summary>
    public Task<PredubPlan?> EstimateAsync(GameProfile profile, CancellationToken ct) => Task.Run(() => Plan(profile), ct);

    /// <summary>The character of a script speaker: the narrator for none, else the one of that name; null for a name not met yet.</summary>
    private static Character? Known(CharacterRegistry registry, string? speaker) =>
        string.IsNullOrWhiteSpace(speaker) || NameLexicon.IsNarrator(speaker) ? registry.GetDefault()
        : registry.FindByName(SpeakerLabelParser.NormalizeName(speaker.Trim()), tolerant: false);

    private static Character CharacterFor(CharacterRegistry registry, string? speaker)
    {
        // A known speaker, or the default character for a blank or narrator speaker, is reused as
        // is.
        if (Known(registry, speaker) is { } known) return known;
        var name = SpeakerLabelParser.NormalizeName(speaker!.Trim());
        // A name not met yet becomes a detected character whose presentation is guessed from the
        // name.
        return registry.Add(new Character
        {
            Name = name, Origin = CharacterOrigin.Detected, Presentation = NameLexicon.Guess(name).Presentation,
        });
    }

    private PredubItem Item(GameProfile profile, VoiceCatalog catalog, Character character, ScriptLine line, string modelKey)
    {
        // Stage directions are stripped from the spoken text, but delivery and language are
        // derived from the full line.
        var text = SpeechText.StripStageDirections(line.Text);
        var delivery = _settings.Current.ExpressiveDelivery ? DeliveryAnalyzer.Analyze(line.Text) : Delivery.Neutral;
        // A voice id the catalogue lacks falls back to the catalogue's first voice.
        var voice = catalog.Get(character.Voice.VoiceId) ?? catalog.Voices[0];
        var language = LanguageFor(profile, _settings.Current, line.Text);
        // Tempo is rounded to two decimals; for example, 1.234 becomes 1.23.
        return new PredubItem(line, character, voice, text, language, delivery,
            Math.Round(delivery.Tempo, 2), KeyOf(profile, character, text, language, modelKey));
    }

    /// <summary>
    /// Plan and Find both build keys here, so a clip stored by a run is found by the same fields.
    /// Delivery is always the constant "predub".
    /// </summary>
    private static AudioCacheKey KeyOf(GameProfile profile, Character character, string text, string language, string modelKey) => new()
    {
        GameId = profile.Identity.GameId, CharacterId = character.Id, Text = text,
        Language = language, VoiceFingerprint = character.Voice.CacheFingerprint,
        ModelKey = modelKey, Delivery = "predub",
    };

    private PredubPlan Summarize(string gameId, List<PredubItem> items, string engine, int rate)
    {
        // Items sharing a key hash count once, so identical lines spoken by the same character are
        // rendered and estimated once.
        var keys = items.DistinctBy(i => i.Key.Hash).ToList();
        var existing = Library.Existing(keys.Select(i => i.Key.Hash).ToList());
        var left = keys.Where(i => !existing.Contains(i.Key.Hash)).ToList();
        var letters = left.Sum(i => (long)TextNorm.CountLetters(i.Text));
        // Audio seconds at 15 letters a second: 3,000 letters give 200 s. With a benchmark RTF of
        // 0.5, the time estimate is 100 s.
        var seconds = letters / LettersPerSecond;
        // Without a benchmark for the engine, or one that errored or has no positive RTF, there is
        // no time estimate.
        TimeSpan? estimate = Engines.Best(engine) is { Error: null, Rtf: > 0 } bench ? TimeSpan.FromSeconds(seconds * bench.Rtf) : null;
        // Bytes assume 2 bytes a sample: 200 s at 24,000 Hz gives 9,600,000. Done counts keys
        // already in the Library. Speakers are counted case-insensitively, with a missing speaker
        // counted as "".
        return new PredubPlan(gameId, items, keys.Count - left.Count, letters, estimate, (long)(seconds * rate * 2),
            items.Select(i => i.Line.Speaker ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count(), engine);
    }

    /// <summary>The pre-dubbed clip of a script line, made by any of the engines: under the script speaker's character, else this one.</summary>
    public CachedAudio? Find(GameProfile profile, CharacterRegistry characters, Character character, ScriptLine line)
    {
        // Text and language are derived exactly as in Item, so the keys match the ones Plan made.
        var text = SpeechText.StripStageDirections(line.Text);
        var language = LanguageFor(profile, _settings.Current, line.Text);
        // The script speaker's character is tried first, then the given one (Distinct drops it
        // when they are the same). For each, every engine's model key is tried, and the first clip
        // found wins.
        foreach (var who in new[] { Known(characters, line.Speaker), character }.OfType<Character>().Distinct())
            foreach (var modelKey in Engines.ModelKeys())
                if (Library.TryGet(KeyOf(profile, who, text, language, modelKey)) is { } clip) return clip;
        return null;
    }

    // ------------------------------------------------------------------ running

    /// <summary>Starts a run over the lines not pre-dubbed yet; false when one is running or nothing is left.</summary>
    public bool Start(GameProfile profile)
    {
        // Planning runs under the lock, so two concurrent Start calls cannot both launch a run.
        lock (_gate)
        {
            if (_run is { IsCompleted: false }) return false;
            var plan = Plan(profile);
            // Returns false when there is no script, no running engine, or every line already has
            // a clip.
            if (plan is null || plan.Done >= plan.Total) return false;
            _cts = new CancellationTokenSource();
            // Clears a pause left over from an earlier run.
            _resume.Set();
            var ct = _cts.Token;
            // The run goes to a pool thread, and Start returns right away.
            _run = Task.Run(() => Run(plan, ct));
            return true;
        }
    }

    /// <summary>
    /// Only flips the gate; Run notices before its next line.
    /// </summary>
    public void Pause() => _resume.Reset();
    public void Resume() => _resume.Set();

    public void Cancel()
    {
        // _resume is set as well, so the gate is open for whatever runs next.
        _cts?.Cancel();
        _resume.Set();
    }

    private void Run(PredubPlan plan, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // The Library is queried again at run time. Add returns false for a hash already present,
        // which skips both stored clips and duplicates within the plan.
        var existing = Library.Existing(plan.Items.Select(i => i.Key.Hash).ToList());
        var todo = plan.Items.Where(i => existing.Add(i.Key.Hash)).ToList();
        // done starts at the plan's finished count, so progress covers the whole plan, not just
        // this run.
        int done = plan.Done, failed = 0, processed = 0;
        long bytes = 0;
        PredubProgress Progress(PredubState state, string? error = null)
        {
            // Average time per processed line times the lines left: 40 s for 10 of 50 lines gives
            // 160 s.
            TimeSpan? remaining = processed > 0 && state is PredubState.Running or PredubState.Paused
                ? sw.Elapsed / processed * (todo.Count - processed) : null;
            return new PredubProgress(plan.GameId, state, plan.Total, done, failed, sw.Elapsed, remaining, bytes, error, plan.Engine);
        }
        IOfflineEngine? offline = null;
        try
        {
            Publish(Progress(PredubState.Estimating));
            // Articulino uses the live synthesizer; any other engine is acquired here and released
            // in finally.
            if (plan.Engine != PredubEngines.Articulino) offline = Engines.Acquire(plan.Engine);
            foreach (var item in todo)
            {
                // Pausing is checked once per line, before it starts. Wait(ct) throws when the run
                // is cancelled during the pause.
                if (!_resume.IsSet)
                {
                    Publish(Progress(PredubState.Paused));
                    _resume.Wait(ct);
                }
                // Live dubbing comes first: the run waits while the game talks.
                while (_busyForeground()) { ct.ThrowIfCancellationRequested(); Thread.Sleep(250); }
                // Checked again after the waits, so a cancel that arrived during them stops before
                // rendering.
                ct.ThrowIfCancellationRequested();

                var (samples, rate, report) = Render(item, offline, ct);
                processed++;
                AddReport(plan.GameId, report);
                // An empty render is counted as failed and not stored, so the next run tries that
                // line again.
                if (samples.Length == 0) failed++;
                else
                {
                    // Clips of a spoken unit are tagged with the id of the unit's first line.
                    Library.Put(item.Key, samples, rate, item.Unit is null ? "predub" : "predub-unit:" + item.Unit[0].Line.Id);
                    // Counted at 2 bytes a sample, as in Summarize's estimate.
                    bytes += samples.Length * 2L;
                    done++;
                }
                // After the first and second lines the state is Estimating; from the third on it
                // is Running.
                Publish(Progress(processed < EstimatingLines ? PredubState.Estimating : PredubState.Running));
            }
            Publish(Progress(PredubState.Completed));
        }
        catch (OperationCanceledException) { Publish(Progress(PredubState.Cancelled)); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _trace.Add(TraceStage.Error, 0, "predub", detail: Redactor.Text(e.Message));
            Publish(Progress(PredubState.Failed, Redactor.Text(e.Message)));
        }
        finally
        {
            // Release is called only when an offline engine was acquired.
            if (offline is not null) Engines.Release();
            // Reports are written whether the run completed, was cancelled or failed.
            SaveReports(plan.GameId);
        }
    }

    /// <summary>One line with the plan's engine, fitted to the original recording's length where it is known.</summary>
    private (float[] Samples, int Rate, PredubLineReport Report) Render(PredubItem item, IOfflineEngine? offline, CancellationToken ct)
    {
        // Only original lengths strictly between 200 ms and 120 s are used; 150 ms, for example,
        // gives no target.
        var target = item.Line.OriginalMs is > 200 and < 120_000 ? item.Line.OriginalMs : null;
        var problems = new List<string>();
        float[] samples;
        int rate;
        if (offline is not null)
        {
            // The offline engine gets the target length itself, along with pitch, style and
            // intensity.
            var take = offline.Synthesize(new OfflineRequest(item.Text, item.Language, item.Voice, item.Character.Voice.PitchSemitones,
                item.Delivery.Style, item.Delivery.Intensity, target), 0, ct);
            samples = take.Samples;
            rate = offline.SampleRate;
            if (take.Problem is { } p) problems.Add(p);
        }
        else
        {
            // Without a running synthesizer this throws, and Run publishes the whole run as
            // Failed.
            var synth = _synth() ?? throw new InvalidOperationException("Sprach-Engine nicht gestartet");
            var job = synth.Enqueue(new SpeechRequest
            {
                Text = item.Text, Language = item.Language, Voice = item.Voice, Settings = item.Character.Voice,
                Priority = SpeechPriority.Background, Tempo = item.Tempo, Style = item.Delivery.Style,
                PauseScale = item.Delivery.PauseScale, Expressiveness = _settings.Current.ExpressiveDelivery ? item.Delivery.Expressiveness : 0,
            });
            // Cancelling the run cancels the job; the registration ends with this render.
            using var cancel = ct.Register(job.Cancel);
            var all = new List<float>();
            // A failed or evicted job rethrows its error here: the line fails, the run goes on.
            try
            {
                // Blocks this pool thread on the job's chunk channel until the job completes it.
                while (job.Chunks.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                    while (job.Chunks.TryRead(out var chunk)) all.AddRange(chunk.Samples);
            }
            catch (Exception) when (job.Error is not null) { all.Clear(); }
            // Cancellation takes precedence over a job error: the run stops instead of recording a
            // failed line.
            ct.ThrowIfCancellationRequested();
            if (job.Error is { } error) problems.Add(error.Message);
            samples = all.ToArray();
            rate = synth.SampleRate;
        }
        // Length before fitting: 36,000 samples at 24,000 Hz is 1,500 ms.
        var rawMs = samples.Length * 1000.0 / rate;
        // Fitting runs only when there is both a target and audio.
        if (target is { } ms && samples.Length > 0) samples = DurationFit.Fit(samples, rate, ms);
        if (samples.Length == 0) problems.Add("keine Sprache erzeugt");
        // The report records the target, the raw length and the fitted length, with the fitted
        // length coming from the samples after fitting.
        return (samples, rate, new PredubLineReport(item.Line.Id, target, rawMs, samples.Length * 1000.0 / rate, item.Tempo, 1, problems, 1.0));
    }

    private void Publish(PredubProgress p)
    {
        // Changed is raised on the caller's thread, which during a run is the background task.
        Current = p;
        Changed?.Invoke(p);
    }

    /// <summary>Deletes the game's clips and reports; the number of clips deleted.</summary>
    public int Delete(string gameId)
    {
        // Returns the number of clips removed from the Library.
        var n = Library.InvalidateGame(gameId);
        lock (_reports) _reports.Remove(gameId);
        // An IOException while deleting the reports file is ignored; the in-memory reports are
        // already gone.
        try { File.Delete(ReportsFile(gameId)); } catch (IOException) { }
        return n;
    }

    // ------------------------------------------------------------------ quality

    private string ReportsFile(string gameId) => Path.Combine(_paths.Predub, GameIdentity.Slug(gameId) + ".reports.json");

    /// <summary>The per-line reports of the game's pre-dub runs, the newest per line.</summary>
    public IReadOnlyList<PredubLineReport> Reports(string gameId)
    {
        lock (_reports)
        {
            // Loaded from disk once per game. A missing or unreadable file yields an empty list,
            // which is cached too.
            if (!_reports.TryGetValue(gameId, out var list))
            {
                try { list = File.Exists(ReportsFile(gameId)) ? JsonSerializer.Deserialize<List<PredubLineReport>>(File.ReadAllText(ReportsFile(gameId))) : null; }
                catch (Exception e) when (e is JsonException or IOException) { list = null; }
                _reports[gameId] = list ??= [];
            }
            // A copy is returned, so callers never hold the list that AddReport changes.
            return list.ToList();
        }
    }

    private void AddReport(string gameId, PredubLineReport report)
    {
        // Forces the lazy load first, so reports from disk are merged into instead of replaced by
        // a fresh list.
        Reports(gameId);
        lock (_reports)
        {
            var list = _reports[gameId];
            // A line keeps only its newest report.
            list.RemoveAll(r => r.LineId == report.LineId);
            list.Add(report);
        }
    }

    private void SaveReports(string gameId)
    {
        // Writes through AtomicFile, and only for a game whose reports are loaded.
        lock (_reports)
            if (_reports.TryGetValue(gameId, out var list))
                AtomicFile.WriteAllText(ReportsFile(gameId), JsonSerializer.Serialize(list));
    }

    /// <summary>Lines as long as the original recording (within 5 %), lines with a known original, lines with problems.</summary>
    public (int Native, int Measured, int Off) Quality(string gameId)
    {
        var reports = Reports(gameId);
        var measured = reports.Where(r => r.TargetMs is not null).ToList();
        // Native means within 5 % of the target: with a 2,000 ms target, lengths from 1,900 to
        // 2,100 ms count.
        return (measured.Count(r => Math.Abs(r.LengthMs - r.TargetMs!.Value) <= r.TargetMs.Value * 0.05), measured.Count,
            reports.Count(r => r.Problems.Count > 0));
    }

    // ------------------------------------------------------------------ original lengths

    /// <summary>Stamps the script with the lengths of the game's own voice clips; null without a script.</summary>
    public VoiceLengthMatch? FindVoiceLengths(string gameId, string exePath)
    {
        var script = Scripts.Find(gameId);
        if (script is null) return null;
        // Voice clips are read from the game located by exePath.
        var clips = UnityAudioClipReader.Find(exePath);
        var (stamped, stats) = VoiceLengths.Apply(script, clips);
        // A new script is saved with the stamped lines, the time of stamping and a note: no
        // recordings found, or how many lines were matched over how many clips.
        Scripts.Save(new GameScript
        {
            GameId = stamped.GameId, Source = stamped.Source, Language = stamped.Language, ReadAt = stamped.ReadAt,
            Lines = stamped.Lines, VoiceLengthsAt = DateTimeOffset.UtcNow,
            VoiceLengthsNote = clips.Count == 0 ? "keine Sprachaufnahmen im Spielordner gefunden"
                : $"{stats.Matched} von {stats.Lines} Sätzen über {stats.Clips} Aufnahmen zugeordnet",
        });
        return stats;
    }

    public void Dispose()
    {
        // Cancels, waits up to 3 s for the run, then disposes the Library. A run still going after
        // 3 s is not waited for, and an AggregateException from it is ignored.
        Cancel();
        try { _run?.Wait(3000); } catch (AggregateException) { }
        Library.Dispose();
    }
}
