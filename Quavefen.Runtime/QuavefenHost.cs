/*
 * Wires together the app's stores, audio cache, voice pack lookup, predub and voice pack services
 * from one set of paths, and then runs the speech engine and the dubbing sessions. InitializeAsync
 * restores the ducking state, collects system info and starts audio output. It then either reports
 * that setup is needed or calls StartEngineAsync, which swaps the synthesizer under _gate, resumes
 * an interrupted session and starts periodic game detection. Detection, user selection and restart
 * all go through StartSession, which replaces any running session under the same lock. Settings
 * changes are pushed into the mixer volume, the cache limit, the detection timer and session
 * scheduling.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using Quavefen.Core.Cache;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Packs;
using Quavefen.Core.Profiles;
using Quavefen.Core.Settings;
using Quavefen.Core.Speakers;
using Quavefen.Core.Storage;
using Quavefen.Core.Timing;
using Quavefen.Core.Voices;
using Quavefen.Platform.Audio;
using Quavefen.Platform.Games;
using Quavefen.Platform.Hardware;
using Quavefen.Platform.Native;
using Quavefen.Runtime.Packs;
using Quavefen.Runtime.Predub;
using Quavefen.Tts;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Models;
using AppConfig = Quavefen.Core.Settings.QuavefenSettings;

namespace Quavefen.Runtime;

/// <summary>
/// Central service container and facade for the app.
/// Owns the synthesizer, audio output, detector and the active dubbing session.
/// </summary>
public sealed class QuavefenHost : IDisposable
{
    public AppPaths Paths { get; }
    public SettingsStore Settings { get; }
    public GameProfileStore Profiles { get; }
    public ModelInstaller Models { get; }
    public AudioCache Cache { get; }
    public VoicePackLookup Packs { get; }
    public PipelineTrace Trace { get; } = new(20_000);
    /// <summary>
    /// A new instance is created by each StartSession and handed to that session, so the metrics
    /// describe only the current or last session.
    /// </summary>
    public PipelineMetrics Metrics { get; private set; } = new();
    public SpeechSynthesizer? Synth { get; private set; }
    public VoiceBank? Voices { get; private set; }
    public SystemSnapshot? System { get; private set; }
    public GameDetector Detector { get; }
    public AudioOutput Audio { get; }
    public PredubService Predub { get; }
    public VoicePackService VoicePacks { get; }
    public HostState State { get; private set; } = HostState.Starting;
    public string? StateDetail { get; private set; }
    public DubbingSession? Session => _session;
    public DubbingSession? LastSession { get; private set; }
    public event Action<HostState>? StateChanged;
    public event Action<DubbingSession>? SessionStarted;
    public event Action? SessionEnded;
    public event Action<string>? Notice;
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;

    /// <summary>
    /// Held while the synthesizer is swapped and while sessions start or stop, so a session is
    /// never built around a synthesizer that is being replaced.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Window handles of sessions the user stopped. DetectOnce skips them, and SetPaused(false)
    /// clears the set when no session is running.
    /// </summary>
    private readonly HashSet<nint> _declined = new();
    /// <summary>
    /// The list object is also its own lock, kept apart from _gate so that notices raised during
    /// session work do not contend with it.
    /// </summary>
    private readonly List<(DateTimeOffset At, string Text)> _notices = new();
    private Timer? _detectTimer;
    private DubbingSession? _session;
    private bool _userPaused;
    private PlaybackItem? _preview;
    public IReadOnlyList<BackendBenchmark> LastBenchmarks { get; private set; } = Array.Empty<BackendBenchmark>();

    public IReadOnlyList<(DateTimeOffset At, string Text)> Notices
    {
        // Returns a copy made under the lock, so callers can enumerate it while new notices are
        // being added.
        get { lock (_notices) return _notices.ToList(); }
    }

    private void RaiseNotice(string text)
    {
        lock (_notices)
        {
            _notices.Add((DateTimeOffset.Now, text));
            // Keeps at most 200 entries, dropping the oldest first: adding the 201st removes the
            // entry at index 0.
            if (_notices.Count > 200) _notices.RemoveAt(0);
        }
        // Raised after the lock is released, so handlers do not block other threads that add
        // notices.
        Notice?.Invoke(text);
    }

    public QuavefenHost(AppPaths? paths = null)
    {
        Paths = paths ?? AppPaths.Default;
        Settings = new SettingsStore(Paths.SettingsFile);
        Profiles = new GameProfileStore(Paths.Profiles);
        Models = new ModelInstaller(Paths.Models);
        // Converts megabytes to bytes, for example 512 becomes 536,870,912. The long literal keeps
        // large limits from overflowing int.
        Cache = new AudioCache(Paths.AudioCache, Settings.Current.CacheLimitMb * 1024L * 1024L);
        Packs = new VoicePackLookup(Path.Combine(Paths.Root, "VoicePacks"));
        // Getters are passed instead of values, so these services always see the current Synth and
        // System after engine restarts rather than the nulls present during construction.
        var engines = new PredubEngines(Paths, Settings, () => Synth, () => System, Trace);
        Predub = new PredubService(Paths, Settings, Profiles, () => Synth,
            gameId => _session is { } s && s.Profile.Identity.GameId == gameId ? s.Characters : null,
            Trace, engines, () => _session is not null && (Synth?.ForegroundActive(4000) ?? false));
        VoicePacks = new VoicePackService(Packs, Settings, Profiles,
            gameId => _session is { } s && s.Profile.Identity.GameId == gameId ? s.Characters : null,
            Trace);
        VoicePacks.Editor = EditCharacters;
        Audio = new AudioOutput();
        // A game known to the profile store is accepted when the user confirmed it or its profile
        // has recorded dialogue lines.
        Detector = new GameDetector(id =>
        {
            var p = Profiles.Find(id);
            return p is not null && (p.ConfirmedGame || p.Compatibility.DialogueLines > 0);
        });
        Settings.Changed += OnSettingsChanged;
        // The trace gets a redacted copy of the message, while the notice carries the raw text.
        Audio.Error += m => { Trace.Add(TraceStage.Diagnostics, 0, detail: Redactor.Text(m)); RaiseNotice(m); };
    }

    private void SetState(HostState s, string? detail = null)
    {
        State = s;
        StateDetail = detail;
        StateChanged?.Invoke(s);
    }

    public async Task InitializeAsync()
    {
        GameAudioDucker.RestoreAfterCrash(Path.Combine(Paths.State, "ducking.json"));
        // Collected on the thread pool. BenchmarkBackendsAsync dereferences System with !, so it
        // requires this method to have run first.
        System = await Task.Run(SystemInfo.Collect);
        Audio.SetDevice(Settings.Current.OutputDeviceId);
        Audio.Mixer.MasterVolume = (float)Settings.Current.Volume;
        Audio.Start();
        // The engine starts only when the core models are installed and first-run setup is
        // complete. The detail text tells the two cases apart.
        if (!Models.IsInstalled(ModelSet.Core) || !Settings.Current.FirstRunCompleted)
        {
            SetState(HostState.NeedsSetup, Models.IsInstalled(ModelSet.Core) ? "erster Start" : "Sprachmodell nicht installiert");
            return;
        }
        await StartEngineAsync();
    }

    public InferenceDevice PreferredDevice()
    {
        var settings = Settings.Current;
        // FastCpu and BestGpu force a device. Any other mode uses the GPU only when the benchmark
        // chose "gpu" and the GPU models are installed.
        return settings.Quality switch
        {
            QualityMode.FastCpu => InferenceDevice.Cpu,
            QualityMode.BestGpu => InferenceDevice.Gpu,
            _ => settings.ChosenBackend == "gpu" && Models.IsInstalled(ModelSet.Gpu)
                ? InferenceDevice.Gpu : InferenceDevice.Cpu,
        };
    }

    public async Task StartEngineAsync()
    {
        // Created once and then reused, also by the benchmark.
        Voices ??= new VoiceBank(AppPaths.VoicesDirectory, Paths.VoiceCache);
        var device = PreferredDevice();
        // A running session still refers to the old synthesizer, so it is stopped and its window
        // remembered. endedByGame keeps that window out of _declined.
        var resume = _session?.Window;
        if (resume is not null) StopSession(endedByGame: true);
        SpeechSynthesizer? old;
        // Clearing Synth under the lock makes StartSession throw and DetectOnce return early while
        // the old engine is disposed and the new one is built.
        lock (_gate)
        {
            old = Synth;
            Synth = null;
        }
        old?.Dispose();
        Synth = await Task.Run(() => new SpeechSynthesizer(new SynthesizerOptions
        {
            Models = Models, Voices = Voices, Device = device,
            DeviceId = Settings.Current.GpuDeviceId, Threads = Settings.Current.Threads,
        }));
        Synth.BackendChanged += (d, why) => RaiseNotice("Sprach-Engine läuft jetzt auf der " +
            (d == InferenceDevice.Cpu ? "CPU" : "GPU") + ": " + why);
        if (Synth.FallbackReason is { } fb) RaiseNotice(fb);
        // Pre-materialize the default voices so the first line has no reference-code wait.
        foreach (var v in Synth.Catalog.Voices)
            Synth.PrepareVoiceAsync(v, 0, Quavefen.Core.Speech.SpeechStyle.Normal);
        Synth.WarmUpAsync();
        SetState(HostState.Idle, "wartet auf ein Spiel");
        // Resumes only if the window still exists. userSelected marks the profile as a confirmed
        // game.
        if (resume is not null && Win32.IsWindow(resume.Hwnd)) StartSession(resume, userSelected: true);
        if (Settings.Current.AutoDetectGames) StartDetection();
    }

    /// <summary>
    /// Measures first-chunk latency and CPU load on each available backend with a few
    /// sample lines, stores the chosen backend in the settings and returns it.
    /// </summary>
    public async Task<string> BenchmarkBackendsAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var results = new List<BackendBenchmark>();
        Voices ??= new VoiceBank(AppPaths.VoicesDirectory, Paths.VoiceCache);
        // Uses the first catalog voice and throws if the catalog is empty.
        var voice = Voices.Catalog.Voices[0];
        string[] lines = ["Wir müssen hier sofort raus, bevor die Wachen zurückkommen.",
            "Hast du den Schlüssel zum Leuchtturm gesehen?", "Keine Zeit zum Streiten!"];
        var candidates = new List<InferenceDevice> { InferenceDevice.Cpu };
        var gpu = SystemInfo.BestGpu(System!.Gpus);
        // The GPU is tried only when a GPU was found and the GPU models are installed.
        if (gpu is not null && Models.IsInstalled(ModelSet.Gpu)) candidates.Add(InferenceDevice.Gpu);
        foreach (var dev in candidates)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(dev == InferenceDevice.Cpu ? "CPU wird getestet…" : "GPU wird getestet (" + gpu!.Name + ")…");
            try
            {
                using var synth = await Task.Run(() => new SpeechSynthesizer(new SynthesizerOptions
                {
                    Models = Models, Voices = Voices, Device = dev,
                    DeviceId = gpu?.Index ?? 0, Threads = Settings.Current.Threads,
                }), ct);
                // The synthesizer may fall back to the CPU. That result is recorded as a failed
                // GPU run with its fallback reason instead of being measured as GPU.
                if (dev == InferenceDevice.Gpu && synth.Device != InferenceDevice.Gpu)
                {
                    results.Add(new BackendBenchmark("gpu", double.NaN, 0, synth.FallbackReason));
                    continue;
                }
                await synth.PrepareVoiceAsync(voice, 0, Quavefen.Core.Speech.SpeechStyle.Normal);
                // First synthesis includes graph capture: time it separately from steady state.
                var sw = Stopwatch.StartNew();
                // Waits in 50 ms steps, for at most 20 seconds, while the GPU status reports
                // outstanding work and no error.
                while (synth.GpuStatus is { Total: > 0, Error: null } st && st.Ready < st.Total && sw.Elapsed.TotalSeconds < 20)
                    await Task.Delay(50, ct);
                // This first run's timing is discarded because it includes one-time setup.
                await MeasureFirstChunkAsync(synth, voice, "Aufwärmen, bitte.");
                var proc = Process.GetCurrentProcess();
                var cpu0 = proc.TotalProcessorTime;
                var wall = Stopwatch.StartNew();
                var times = new List<double>();
                foreach (var t in lines) times.Add(await MeasureFirstChunkAsync(synth, voice, t));
                proc.Refresh();
                var cpuMs = (proc.TotalProcessorTime - cpu0).TotalMilliseconds;
                // CPU time divided by wall time: 1,500 ms of CPU over 1,000 ms of wall time gives
                // 1.5, meaning more than one core was busy on average.
                double rt = cpuMs / wall.Elapsed.TotalMilliseconds;
                times.Sort();
                // Median of the sorted times. With three lines this is index 1.
                results.Add(new BackendBenchmark(dev == InferenceDevice.Cpu ? "cpu" : "gpu", times[times.Count / 2], rt));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                results.Add(new BackendBenchmark(dev == InferenceDevice.Cpu ? "cpu" : "gpu", double.NaN, 0, ex.Message));
            }
        }
        LastBenchmarks = results;
        var cpuR = results.FirstOrDefault(r => r.Backend == "cpu");
        var gpuR = results.FirstOrDefault(r => r.Backend == "gpu" && r.Error is null);
        // The GPU wins if it succeeded and the CPU run is missing or failed, or if the GPU median
        // is at most CPU × 1.2 + 15 ms. With a CPU median of 200 the threshold is 255, so a GPU
        // median of 250 picks "gpu" and 260 picks "cpu".
        var choice = gpuR is not null && (cpuR is null || cpuR.Error is not null
            || gpuR.MedianMs <= cpuR.MedianMs * 1.2 + 15) ? "gpu" : "cpu";
        Settings.Update(s =>
        {
            s.ChosenBackend = choice;
            // The GPU index is stored whenever a GPU was found, even if the CPU was chosen.
            if (gpu is not null) s.GpuDeviceId = gpu.Index;
        });
        return choice;
    }

    internal static async Task<double> MeasureFirstChunkAsync(SpeechSynthesizer synth, VoiceProfile voice, string text)
    {
        var job = synth.Enqueue(new SpeechRequest
        {
            Text = text, Voice = voice, Settings = new VoiceSettings { VoiceId = voice.Id },
            Priority = SpeechPriority.Preview,
        });
        // The chunks are drained so the job can finish. Awaiting Completion surfaces synthesis
        // failures before the enqueue-to-first-chunk time is returned.
        await foreach (var _ in job.Chunks.ReadAllAsync()) { }
        await job.Completion;
        return MonoClock.ElapsedMs(job.EnqueuedAt, job.FirstChunkAt);
    }

    // ------------------------------------------------------------------
    // Discovery and session lifecycle
    // ------------------------------------------------------------------

    public void StartDetection()
    {
        // The first tick comes after 500 ms, then one every 2000 ms. ??= turns repeated calls into
        // no-ops.
        _detectTimer ??= new Timer(_ => DetectOnce(), null, 500, 2000);
    }

    public void StopDetection()
    {
        _detectTimer?.Dispose();
        _detectTimer = null;
    }

    private void DetectOnce()
    {
        // Skips detection while a session runs, while the engine is absent or swapping, or while
        // the user has paused.
        if (_session is not null || Synth is null || _userPaused) return;
        try
        {
            // Picks the first likely game whose window the user has not stopped.
            var game = Detector.Detect().FirstOrDefault(d => d.IsLikelyGame && !_declined.Contains(d.Window.Hwnd));
            if (game is not null) StartSession(game.Window, userSelected: false);
        }
        catch (Exception ex)
        {
            // Failures are traced rather than thrown, because this runs on a timer callback.
            Trace.Add(TraceStage.Diagnostics, 0, detail: "game detection: " + Redactor.Text(ex.Message));
        }
    }

    public DubbingSession StartSession(GameWindow window, bool userSelected = false)
    {
        lock (_gate)
        {
            if (Synth is null) throw new InvalidOperationException("speech engine not ready");
            // Any previous session is disposed here without adding its window to _declined and
            // without raising SessionEnded.
            StopSessionCore();
            var identity = GameDetector.Identify(window.ExePath, window.Title);
            var profile = Profiles.GetOrCreate(identity);
            if (userSelected) profile.ConfirmedGame = true;
            Metrics = new PipelineMetrics();
            var session = new DubbingSession(window, profile, Profiles, Settings.Current, Synth,
                Audio, Cache, Packs, Trace, Metrics, Paths.State, Predub);
            // The end of the game is handled on the thread pool as endedByGame, so that window
            // stays eligible for detection.
            session.Ended += () => Task.Run(() => StopSession(endedByGame: true));
            session.Notice += RaiseNotice;
            _session = session;
            LastSession = session;
            session.Start();
            SetState(HostState.Dubbing, profile.Identity.DisplayName);
            SessionStarted?.Invoke(session);
            if (Settings.Current.CheckVoicePacks)
                _ = Task.Run(() => VoicePacks.CheckAsync(profile));
            return session;
        }
    }

    public void StopSession(bool endedByGame = false)
    {
        lock (_gate)
        {
            // The handle is captured before StopSessionCore clears _session.
            var hwnd = _session?.Window.Hwnd;
            StopSessionCore();
            if (!endedByGame && hwnd is { } h) _declined.Add(h);
            // Only the Dubbing and Paused states fall back to Idle; states such as NeedsSetup are
            // left unchanged.
            if (State is HostState.Dubbing or HostState.Paused) SetState(HostState.Idle, endedByGame ? "Spiel beendet" : "gestoppt");
        }
        // Raised after the lock is released, even when no session was running.
        SessionEnded?.Invoke();
    }

    private void StopSessionCore()
    {
        // _session is cleared before disposal, so readers outside the lock stop seeing the session
        // before it is torn down.
        var s = _session;
        _session = null;
        s?.Dispose();
    }

    public void SetPaused(bool paused)
    {
        // The flag also blocks detection. Unpausing with no session clears the declined windows so
        // they can be detected again.
        _userPaused = paused;
        if (_session is { } s)
        {
            s.Pause(paused);
            SetState(paused ? HostState.Paused : HostState.Dubbing, s.Profile.Identity.DisplayName);
        }
        else if (!paused) _declined.Clear();
    }

    public bool IsPaused => _userPaused;

    private void OnSettingsChanged(AppConfig s)
    {
        Audio.Mixer.MasterVolume = (float)s.Volume;
        Cache.MaxBytes = s.CacheLimitMb * 1024L * 1024L;
        if (s.AutoDetectGames) StartDetection(); else StopDetection();
        // A game's own timing mode stays; the global one applies where the game has none.
        if (_session?.Profile.SchedulingMode is null) _session?.SetSchedulingMode(s.Scheduling);
    }

    public async Task<string> SwitchBackendAsync(InferenceDevice device)
    {
        if (Synth is null) return "engine not running";
        return await Synth.SwitchDeviceAsync(device);
    }

    public DubbingSession? RestartSession()
    {
        // Restarts on the same window as a user selection, which also disposes the current
        // session.
        var window = _session?.Window;
        return window is null ? null : StartSession(window, userSelected: true);
    }

    // ------------------------------------------------------------------
    // Preview and interactive features
    // ------------------------------------------------------------------

    public SpeechJob? PreviewVoice(VoiceProfile voice, VoiceSettings settings, string text, string language = "de")
    {
        var synth = Synth;
        if (synth is null) return null;
        // Stops any earlier preview before starting this one.
        StopPreview();
        var job = synth.Enqueue(new SpeechRequest
        {
            Text = text, Language = language, Voice = voice, Settings = settings,
            Priority = SpeechPriority.Preview,
        });
        // The mixer item is created on the first chunk at the synthesizer's sample rate, and
        // _preview is set only then. A StopPreview before that first chunk therefore finds nothing
        // to stop.
        _ = Task.Run(async () =>
        {
            PlaybackItem? item = null;
            try
            {
                await foreach (var ch in job.Chunks.ReadAllAsync())
                {
                    if (item is null)
                    {
                        item = Audio.Mixer.Create(synth.SampleRate);
                        item.Gain = (float)settings.Gain;
                        _preview = item;
                    }
                    item.Append(ch.Samples);
                }
            }
            catch (OperationCanceledException) { }
            catch (global::System.Threading.Channels.ChannelClosedException) { }
            // Completing the item after cancellation or channel closure lets whatever was already
            // appended finish playing.
            item?.Complete();
        });
        return job;
    }

    public void StopPreview()
    {
        if (_preview is { } p) Audio.Mixer.Stop(p, 40);
        _preview = null;
    }

    /// <summary>Opens a character editor, using the running session's registry when it belongs to the same game.</summary>
    public CharacterEditor EditCharacters(GameProfile profile)
    {
        var s = _session;
        // Uses the live registry of a running session for the same game, so edits reach the
        // session directly. Otherwise it builds a registry from the profile.
        if (s is not null && s.Profile.Identity.GameId == profile.Identity.GameId)
            return new CharacterEditor(profile, s.Characters, s, null);
        var registry = new CharacterRegistry(profile.Characters);
        // This callback subscribes the standalone registry so that voice changes and removals
        // invalidate cached audio and each change or removal saves the profile.
        return new CharacterEditor(profile, registry, null, () =>
        {
            registry.VoiceChanged += (c, _) => Cache.InvalidateCharacter(profile.Identity.GameId, c.Id);
            registry.CharacterRemoved += id => Cache.InvalidateCharacter(profile.Identity.GameId, id);
            registry.CharacterChanged += _ => SaveProfile(profile);
            registry.CharacterRemoved += _ => SaveProfile(profile);
        });
    }

    private void SaveProfile(GameProfile profile)
    {
        // Only IOException becomes a notice; other exceptions propagate to the caller.
        try { Profiles.Save(profile); }
        catch (IOException e) { RaiseNotice("Das Spielprofil konnte nicht gespeichert werden: " + Redactor.Text(e.Message)); }
    }

    public void Dispose()
    {
        // Detection is stopped first so the timer cannot start a session during teardown. The
        // session is disposed before the services and synthesizer it uses, and Predub before its
        // engines.
        StopDetection();
        StopSessionCore();
        Predub.Dispose();
        VoicePacks.Dispose();
        Predub.Engines.Dispose();
        Synth?.Dispose();
        Audio.Dispose();
        Cache.Dispose();
    }
}
