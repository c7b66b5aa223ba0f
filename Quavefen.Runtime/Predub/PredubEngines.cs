/*
 * Manages the offline pre-dubbing engines: a fixed catalog, model downloads through pinned model
 * stores, one shared loaded engine, and device tests that measure speed. All mutable engine state
 * sits behind _gate: the loaded engine, its key, the lease count, the stored test results and the
 * queued tests. Callers pair Acquire with Release. A device test requested while a lease is held
 * is queued and runs after the last Release. Installs run in the background and report through
 * EngineInstallState, and Changed fires on every install update, each start and end of a device
 * test, and each removal.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Settings;
using Quavefen.Core.Speech;
using Quavefen.Core.Storage;
using Quavefen.Core.Voices;
using Quavefen.Platform.Hardware;
using Quavefen.Tts;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Models;
using Quavefen.Tts.Offline;
using Quavefen.Core.Timing;

namespace Quavefen.Runtime.Predub;

public sealed class PredubEngines : IDisposable
{
    public const string Articulino = "articulino";
    public const string Chatterbox = "chatterbox";
    public const string Qwen3Clone = "qwen3-clone";

    /// <summary>Above this speed ratio an engine is too slow for a pass that is only useful when it
    /// finishes while the person is still listening. Slower machines use Articulino.</summary>
    public const double AcceptableRtf = 8.0;

    /// <summary>
    /// Order matters: Selected and Recommendation walk this list front to back, Recommendation
    /// stops at Articulino, and Info falls back to the last entry, so Articulino must stay last.
    /// </summary>
    public static readonly IReadOnlyList<PredubEngineInfo> All =
    [
        new PredubEngineInfo(Qwen3Clone, "Qwen3-TTS Stimmklon",
            "Am natürlichsten. Klont die Stimme jeder Figur und spricht Deutsch ohne Akzent. Läuft nur auf dem Prozessor und ist am langsamsten.",
            3, "Apache-2.0 (Qwen3-TTS), MIT (ElBruno.QwenTTS)", OfflineManifests.Qwen3Clone, false, 16),
        new PredubEngineInfo(Chatterbox, "Chatterbox",
            "Ausdrucksstark und gut verständlich. Klont die Stimme jeder Figur. Das Sprachmodell läuft auf dem Prozessor, der Klang wahlweise auf der Grafikkarte.",
            2, "MIT (Resemble AI)", OfflineManifests.Chatterbox, true, 8),
        new PredubEngineInfo(Articulino, "Articulino",
            "Die Stimme der Live-Vertonung. Schnell und ohne Download, trifft die Originallänge über das Sprechtempo am genauesten.",
            1, "Apache-2.0", null, true, 0),
    ];

    private readonly AppPaths _paths;
    private readonly SettingsStore _settings;
    private readonly Func<SpeechSynthesizer?> _synth;
    private readonly Func<SystemSnapshot?> _system;
    private readonly PipelineTrace _trace;
    private readonly CloneReferences _references = new(AppPaths.VoicesDirectory, 24000);
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, EngineInstallState> _installs = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _installCts = new();
    private readonly string _benchFile;
    /// <summary>
    /// Device-test results keyed "engineId|device", for example "chatterbox|directml"; read and
    /// written under _gate and persisted by SaveBench.
    /// </summary>
    private Dictionary<string, EngineBenchResult> _bench = [];
    /// <summary>
    /// Short-lived cache of IsInstalled answers with a MonoClock timestamp, so repeated queries
    /// (Selected calls IsInstalled per engine) do not hit the disk each time.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool Installed, long At)> _installedCache = new();
    /// <summary>
    /// Engine ids whose device test was requested while a lease was held; drained by Release.
    /// </summary>
    private readonly HashSet<string> _pendingBench = [];
    /// <summary>
    /// At most one offline engine is loaded; _loadedKey is "id|device" for it and _leases counts
    /// callers currently using it.
    /// </summary>
    private IOfflineEngine? _loaded;
    private string? _loadedKey;
    private int _leases;

    /// <summary>
    /// Any unknown id yields the Articulino entry rather than null.
    /// </summary>
    public static PredubEngineInfo Info(string id) =>
        All.FirstOrDefault(e => e.Id == id) ?? All[^1];

    public event Action? Changed;

    public PredubEngines(AppPaths paths, SettingsStore settings,
        Func<SpeechSynthesizer?> synth, Func<SystemSnapshot?> system, PipelineTrace trace)
    {
        _paths = paths; _settings = settings; _synth = synth; _system = system; _trace = trace;
        _benchFile = Path.Combine(paths.State, "predub-engines.json");
        // A missing, unreadable or malformed results file starts with an empty table; other
        // exception types still propagate out of the constructor.
        try
        {
            if (File.Exists(_benchFile))
                _bench = JsonSerializer.Deserialize<Dictionary<string, EngineBenchResult>>(File.ReadAllText(_benchFile)) ?? [];
        }
        catch (Exception e) when (e is JsonException or IOException) { _bench = []; }
    }

    /// <summary>
    /// Returns null for engines without a downloadable model, which in this catalog is only
    /// Articulino.
    /// </summary>
    public PinnedModelStore? Store(string id)
        => Info(id).Model is { } model ? new PinnedModelStore(_paths.Models, model) : null;

    public bool IsInstalled(string id)
    {
        if (id == Articulino) return true;
        // A cached answer is reused for 10,000 ms; a call 12 s after the last disk check goes back
        // to the store.
        if (_installedCache.TryGetValue(id, out var c) && MonoClock.ElapsedMs(c.At) < 10_000)
            return c.Installed;
        // Ids without a store, such as unknown ids, count as not installed.
        var v = Store(id)?.IsInstalled() ?? false;
        _installedCache[id] = (v, MonoClock.Now);
        return v;
    }


    public EngineInstallState? InstallState(string id)
        => _installs.TryGetValue(id, out var s) ? s : null;

    public bool IsInstalling(string id)
        => InstallState(id) is { Running: true };

    public void StartInstall(string id)
    {
        var store = Store(id);
        // No-op for engines without a model or while an install of the same id is already running.
        if (store is null || IsInstalling(id)) return;
        var cts = new CancellationTokenSource();
        // Registered so CancelInstall and Dispose can stop this download.
        _installCts[id] = cts;
        SetInstall(new(id, true, 0, "Download wird vorbereitet…", null));
        _ = Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            long lastReport = 0;
            var ended = false;
            var reportGate = new object();
            try
            {
                await store.InstallAsync(new Progress<InstallProgress>(p =>
                {
                    // Throttles UI updates to one per 250 ms, but a report with Fraction 1 or more
                    // always gets through.
                    if (MonoClock.ElapsedMs(lastReport) < 250 && p.Fraction < 1) return;
                    lastReport = MonoClock.Now;
                    var s = sw.Elapsed.TotalSeconds;
                    // Speed is bytes per second over 1,048,576, shown only after 2 s; 314,572,800
                    // bytes after 10 s gives "30.0 MB/s". The size text below uses decimal
                    // gigabytes instead.
                    var speed = p.Stage == "Downloading" && s > 2 && p.Done > 0
                        ? FormattableString.Invariant($" · {p.Done / s / 1_048_576:0.0} MB/s") : "";
                    var msg = p.Stage switch
                    {
                        "Downloading" => FormattableString.Invariant($"Wird heruntergeladen: {p.Done / 1_000_000_000.0:0.00} von {p.Total / 1_000_000_000.0:0.00} GB{speed}"),
                        "Verifying" => "Wird geprüft (SHA-256)…",
                        _ => p.Stage,
                    };
                    // Progress<T> can deliver callbacks after InstallAsync has returned; the ended
                    // flag under reportGate stops a late report from overwriting the final state.
                    lock (reportGate) if (!ended) SetInstall(new(id, true, p.Fraction, msg, null));
                }), cts.Token);
                lock (reportGate) ended = true;
                // A non-running state also drops the cached installed flag, so the next
                // IsInstalled reads the store again.
                SetInstall(new(id, false, 1, "Installiert und geprüft", null));
                _trace.Add(TraceStage.System, 0, "predub", detail:
                    $"pre-dubbing model {id} installed in {sw.Elapsed.TotalSeconds:0} s");
                // Runs the device test right after install; it is queued instead if a pre-dubbing
                // pass holds a lease.
                await BenchAsync(id);
            }
            catch (OperationCanceledException)
            {
                lock (reportGate) ended = true;
                // Cancellation through CancelInstall is reported as a pause rather than a failure.
                SetInstall(new(id, false, 0, "Download pausiert – bereits geladene Teile bleiben erhalten", null));
            }
            catch (Exception e)
            {
                lock (reportGate) ended = true;
                SetInstall(new(id, false, 0, "Download fehlgeschlagen", Redactor.Text(e.Message)));
            }
            finally
            {
                // Removing the source lets a later StartInstall register a new one.
                _installCts.TryRemove(id, out _);
            }
        });
    }

    public void CancelInstall(string id)
    {
        // Does nothing when no install of this id is running.
        if (_installCts.TryGetValue(id, out var cts)) cts.Cancel();
    }

    /// <summary>
    /// Returns false and deletes nothing when this engine is loaded and leased; otherwise cancels
    /// any download, unloads, deletes the model and its test results.
    /// </summary>
    public bool Remove(string id)
    {
        CancelInstall(id);
        lock (_gate)
        {
            // Matching on "id|" ties the check to the exact engine id followed by its device part.
            if (_loadedKey?.StartsWith(id + "|", StringComparison.Ordinal) == true)
            {
                if (_leases > 0) return false;
                UnloadLocked();
            }
            Store(id)?.Remove();
            foreach (var k in _bench.Keys.Where(k => k.StartsWith(id + "|", StringComparison.Ordinal)).ToList())
                _bench.Remove(k);
            SaveBench();
        }
        _installs.TryRemove(id, out _);
        _installedCache.TryRemove(id, out _);
        Changed?.Invoke();
        return true;
    }

        /// <summary>
        /// Single point for install state updates; every call notifies listeners.
        /// </summary>
        private void SetInstall(EngineInstallState s)
    {
        _installs[s.EngineId] = s;
        if (!s.Running) _installedCache.TryRemove(s.EngineId, out _);
        Changed?.Invoke();
    }

    /// <summary>
    /// An explicit, known and installed setting wins even if its test was slow. On "auto", the
    /// first installed engine in catalog order is taken unless its best successful test exceeds
    /// AcceptableRtf; with Qwen3 at 12.0 and Chatterbox at 3.0, Chatterbox is chosen.
    /// </summary>
    public string Selected
    {
        get
        {
            var setting = _settings.Current.PredubEngine;
            if (setting != "auto" && All.Any(e => e.Id == setting) && IsInstalled(setting))
                return setting;
            foreach (var engine in All)
            {
                if (!IsInstalled(engine.Id)) continue;
                var bench = Best(engine.Id);
                // Untested engines and engines whose only tests failed are not excluded here.
                if (bench is { Error: null } && bench.Rtf > AcceptableRtf) continue;
                return engine.Id;
            }
            return Articulino;
        }
    }

        /// <summary>
        /// Articulino and any unknown id use the live synthesizer's key, which is null while no
        /// synthesizer is running.
        /// </summary>
        public string? ModelKeyFor(string id) => id switch
    {
        Chatterbox => ChatterboxEngine.Key,
        Qwen3Clone => QwenCloneEngine.Key,
        _ => _synth()?.ModelKey,
    };

    /// <summary>Modell-Schlüssel der Vorab-Vertonung: das gewählte Modell zuerst, danach alle
    /// anderen, jeder Schlüssel nur einmal.</summary>
    public IReadOnlyList<string> ModelKeys()
    {
        // Selected is listed again inside All; the Contains check keeps it only in first place,
        // and null keys are skipped.
        var keys = new List<string>();
        foreach (var id in new[] { Selected }.Concat(All.Select(e => e.Id)))
        {
            var key = ModelKeyFor(id);
            if (key is not null && !keys.Contains(key)) keys.Add(key);
        }
        return keys;
    }


    /// <summary>Which device a pre-dubbing engine runs on: the user's setting when there is one,
    /// otherwise the graphics card when the device test shows it works and is clearly faster.</summary>
    public bool UseGpu(string id)
    {
        // CPU whenever the engine cannot use a graphics card, is Articulino, or no suitable GPU is
        // present.
        if (!Info(id).CanUseGpu || id == Articulino || GpuIndex() is null) return false;
        var setting = _settings.Current.PredubDevice;
        // An explicit device setting overrides any measurement.
        if (setting is "cpu" or "gpu") return setting == "gpu";
        var gpu = Result(id, "directml");
        if (gpu is not { Error: null }) return false;
        var cpu = Result(id, "cpu");
        // GPU needs a successful GPU test and either no usable CPU test or at least 10% less time:
        // CPU 4.0 and GPU 3.5 (below 3.6) picks GPU, GPU 3.7 picks CPU.
        return cpu is not { Error: null } || gpu.Rtf < cpu.Rtf * 0.9;
    }

    /// <summary>
    /// The configured GPU device id, returned only when the system snapshot lists a GPU that
    /// SystemInfo.BestGpu accepts.
    /// </summary>
    private int? GpuIndex()
    {
        var snapshot = _system();
        return snapshot is not null && SystemInfo.BestGpu(snapshot.Gpus) is not null
            ? _settings.Current.GpuDeviceId : null;
    }

    /// <summary>
    /// Articulino reports the live synthesizer's device instead of the device test decision.
    /// </summary>
    public string DeviceFor(string id) => id == Articulino
        ? (_synth()?.Device == InferenceDevice.DirectMl ? "directml" : "cpu")
        : UseGpu(id) ? "directml" : "cpu";

    /// <summary>The currently loaded engine, loaded on demand. Callers that take a lease must use
    /// <see cref="Release"/> when their pass is finished.</summary>
    public IOfflineEngine Acquire(string id)
    {
        if (id == Articulino)
            throw new ArgumentException("Articulino runs through the live synthesizer");
        lock (_gate)
        {
            var gpu = UseGpu(id);
            // The device is part of the key, so changing the device setting forces a reload on the
            // next Acquire.
            var key = id + "|" + (gpu ? "directml" : "cpu");
            if (_loaded is null || _loadedKey != key)
            {
                // A different engine or device cannot be swapped in while anyone holds a lease on
                // the loaded one.
                if (_leases > 0) throw new InvalidOperationException("Ein anderes Modell vertont gerade");
                UnloadLocked();
                var store = Store(id);
                if (store is null || !store.IsInstalled())
                    throw new InvalidOperationException("Das Modell „" + Info(id).Name + "“ ist nicht installiert");
                var sw = Stopwatch.StartNew();
                _loaded = Create(id, store.Root, gpu);
                _loadedKey = key;
                _trace.Add(TraceStage.System, 0, "predub", detail:
                    $"pre-dubbing model {id} loaded on {_loaded.Device} in {sw.Elapsed.TotalSeconds:0.0} s");
            }
            // Every successful Acquire, including reuse of the already loaded engine, must be
            // matched by one Release.
            _leases++;
            return _loaded;
        }
    }

    /// <summary>
    /// Never drops the count below zero. The last Release unloads the engine and starts queued
    /// device tests outside the lock, because BenchAsync itself takes _gate.
    /// </summary>
    public void Release()
    {
        List<string> held;
        lock (_gate)
        {
            if (_leases > 0) _leases--;
            if (_leases > 0) return;
            UnloadLocked();   // free memory and graphics-card memory while pre-dubbing is not running
            held = [.. _pendingBench];
            _pendingBench.Clear();
        }
        // A measurement that waited for the pass now runs on its own, after the pass.
        foreach (var id in held) _ = BenchAsync(id);
    }

        /// <summary>
        /// Chatterbox receives the GPU index or 0 when there is none; Qwen3 is always built for the
        /// CPU with a work folder under the cache directory.
        /// </summary>
        private IOfflineEngine Create(string id, string root, bool gpu) => id switch
    {
        Chatterbox => new ChatterboxEngine(root, _references, gpu, GpuIndex() is { } g ? g : 0),
        Qwen3Clone => new QwenCloneEngine(root, _references,
            Path.Combine(_paths.Cache, "predub-work"), null, "cpu"),
        _ => throw new ArgumentException("unknown engine " + id),
    };

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private void UnloadLocked()
    {
        _loaded?.Dispose();
        _loaded = null;
        _loadedKey = null;
    }

    /// <summary>The stored device test of an engine on one device, if it has been measured.</summary>
    public EngineBenchResult? Result(string id, string device)
    { lock (_gate) return _bench.TryGetValue(id + "|" + device, out var r) ? r : null; }

    /// <summary>
    /// The fastest successful test across devices; if none succeeded, the first failed one; null
    /// when the engine was never tested.
    /// </summary>
    public EngineBenchResult? Best(string id)
    {
        lock (_gate)
        {
            var all = _bench.Values.Where(r => r.EngineId == id).ToList();
            return all.Where(r => r.Error is null).OrderBy(r => r.Rtf).FirstOrDefault() ?? all.FirstOrDefault();
        }
    }

    /// <summary>The fixed sentences the device test speaks, so results from different machines and
    /// different versions stay comparable.</summary>
    private static readonly string[] BenchLines =
    [
        "Hast du den Schlüssel zum Leuchtturm gesehen?",
        "Wir sollten uns beeilen, bevor es dunkel wird. Der Weg ist weit.",
    ];
    public bool IsBenchmarking { get; private set; }

    /// <summary>
    /// Returns an empty list when the engine is not installed or the test had to be queued;
    /// otherwise the stored results.
    /// </summary>
    public async Task<IReadOnlyList<EngineBenchResult>> BenchAsync(string id, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var results = new List<EngineBenchResult>();
        if (!IsInstalled(id)) return results;
        // A measurement must never load a model while pre-dubbing is using the memory or the
        // graphics card. Queued and runs once the pass finishes.
        lock (_gate)
            if (id != Articulino && _leases > 0)
            {
                _pendingBench.Add(id);
                progress?.Report("Der Gerätetest läuft, sobald die Vorab-Vertonung fertig ist.");
                return results;
            }
        IsBenchmarking = true;
        Changed?.Invoke();
        try
        {
            if (id == Articulino)
            {
                progress?.Report("Articulino wird gemessen…");
                results.Add(await BenchArticulinoAsync(ct));
            }
            else
            {
                // The CPU is always measured; the GPU is added only when the engine supports it
                // and a suitable GPU is present.
                var devices = new List<bool> { false };
                if (Info(id).CanUseGpu && GpuIndex() is not null) devices.Add(true);
                foreach (var gpu in devices)
                {
                    progress?.Report(Info(id).Name + " wird " + (gpu ? "auf der Grafikkarte" : "auf dem Prozessor") + " gemessen (das Modell wird geladen)…");
                    // Synthesis blocks, so it runs on the thread pool.
                    results.Add(await Task.Run(() => BenchOffline(id, gpu, ct), ct));
                }
            }
            lock (_gate)
            {
                // New results replace earlier ones for the same engine and device.
                foreach (var r in results) _bench[r.EngineId + "|" + r.Device] = r;
                SaveBench();
            }
            foreach (var r in results)
                _trace.Add(TraceStage.System, 0, "predub", detail: r.Error is null
                    ? FormattableString.Invariant($"device test {r.EngineId} on {r.Device}: RTF {r.Rtf:0.00}, loaded in {r.LoadSeconds:0} s")
                    : $"device test {r.EngineId} on {r.Device} failed: {r.Error}");
            return results;
        }
        finally
        {
            IsBenchmarking = false;
            Changed?.Invoke();
        }
    }

        /// <summary>
        /// Builds its own engine instance after unloading the shared one. If a lease appeared
        /// meanwhile, the thrown error is caught below and stored as a failed result.
        /// </summary>
        private EngineBenchResult BenchOffline(string id, bool gpu, CancellationToken ct)
    {
        var device = gpu ? "directml" : "cpu";
        var store = Store(id)!;
        // Uses the first voice of the running synthesizer, or the first entry of voices.json when
        // none is running.
        var voice = _synth()?.Catalog.Voices.FirstOrDefault()
            ?? VoiceCatalog.Load(Path.Combine(AppPaths.VoicesDirectory, "voices.json")).Voices[0];
        var sw = Stopwatch.StartNew();
        IOfflineEngine? engine = null;
        try
        {
            lock (_gate)
            {
                if (_leases > 0) throw new InvalidOperationException("Ein Modell vertont gerade");
                UnloadLocked();
                engine = Create(id, store.Root, gpu);
            }
            // The warm-up sentence is included in load time but not in the speed ratio.
            var warm = new OfflineRequest("Ja, gut.", "de", voice, 0, SpeechStyle.Speaking, 0);
            engine.Synthesize(warm, 0, ct);
            var load = sw.Elapsed.TotalSeconds;
            double ms = 0, samples = 0;
            foreach (var line in BenchLines)
            {
                var take = engine.Synthesize(new OfflineRequest(line, "de", voice, 0, SpeechStyle.Speaking, 0), 0, ct);
                ms += take.ComputeMs;
                samples += take.Samples.Length / (double)engine.SampleRate;
            }
            // The speed ratio is compute seconds per second of audio: 9,000 ms for 4.5 s of speech
            // gives 2.0. Less than 0.5 s of audio counts as a failure.
            return samples < 0.5
                ? new EngineBenchResult(id, device, 0, load, DateTimeOffset.UtcNow, "keine Sprache erzeugt")
                : new EngineBenchResult(id, device, Math.Round(ms / 1000 / samples, 2),
                    Math.Round(load, 1), DateTimeOffset.UtcNow, null);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // Other errors become a stored failed result; cancellation and out-of-memory propagate
            // to the caller.
            return new EngineBenchResult(id, device, 0, sw.Elapsed.TotalSeconds, DateTimeOffset.UtcNow, Redactor.Text(e.Message));
        }
        finally
        {
            // The test engine is always disposed and never becomes the shared loaded engine.
            engine?.Dispose();
        }
    }

    /// <summary>
    /// Measures the live synthesizer through its own queue at preview priority, timing each job
    /// from start to finish.
    /// </summary>
    private async Task<EngineBenchResult> BenchArticulinoAsync(CancellationToken ct)
    {
        var synth = _synth();
        var device = synth?.Device == InferenceDevice.DirectMl ? "directml" : "cpu";
        if (synth is null) return new EngineBenchResult(Articulino, device, 0, 0, DateTimeOffset.UtcNow, "Sprach-Engine nicht gestartet");
        var voice = synth.Catalog.Voices[0];
        double ms = 0, samples = 0;
        foreach (var line in BenchLines)
        {
            var job = synth.Enqueue(new() { Text = line, Voice = voice, Settings = new() { VoiceId = voice.Id }, Priority = SpeechPriority.Preview });
            using var reg = ct.Register(job.Cancel);
            long n = 0;
            await foreach (var c in job.Chunks.ReadAllAsync(ct)) n += c.Samples.Length;
            await job.Completion;
            // Adds each job's duration in seconds, so the ratio below is seconds per second of
            // audio.
            ms += job.FinishedAt > job.StartedAt ? MonoClock.ToMs(job.FinishedAt - job.StartedAt) / 1000 : 0;
            samples += n / (double)synth.SampleRate;
        }
        return new EngineBenchResult(Articulino, device, samples > 0 ? Math.Round(ms / samples, 2) : 0, 0,
            DateTimeOffset.UtcNow, samples > 0 ? null : "keine Sprache erzeugt");
    }

    /// <summary>
    /// Callers hold _gate; write errors are ignored, so results stay only in memory.
    /// </summary>
    private void SaveBench()
    {
        try { AtomicFile.WriteAllText(_benchFile, JsonSerializer.Serialize(_bench)); }
        catch (IOException) { }
    }

    /// <summary>The engine recommended for this machine and a plain explanation. Recommendations use
    /// the device test when there is one; otherwise memory and processor cores stand in.</summary>
    public (string EngineId, string Reason) Recommendation()
    {
        var snapshot = _system();
        // Memory in GB, or 0 when no snapshot exists, which disables the memory check below.
        var memory = snapshot is null ? 0 : snapshot.MemoryMb / 1024.0;
        // Without a snapshot, half the logical processors stand in for physical cores.
        var cores = snapshot?.PhysicalCores ?? Environment.ProcessorCount / 2;
        foreach (var engine in All)
        {
            if (engine.Id == Articulino) break;
            // Allows 0.5 GB of tolerance: 15.6 GB reported passes a 16 GB minimum, 15.4 GB does
            // not.
            if (memory > 0 && memory + 0.5 < engine.MinMemoryGb) continue;
            var bench = Best(engine.Id);
            if (bench is { Error: null })
            {
                if (bench.Rtf > AcceptableRtf) continue;
                return (engine.Id, FormattableString.Invariant($"Gerätetest: eine Stunde Dialog dauert hier etwa {Hours(bench.Rtf)}."));
            }
            // A failed test rules the engine out. An untested engine is judged by cores instead: 8
            // for Qwen3, 4 for the others.
            if (bench?.Error is not null) continue;
            var needed = engine.Id == Qwen3Clone ? 8 : 4;
            if (cores >= needed)
                return (engine.Id, FormattableString.Invariant($"Passt zu diesem PC ({memory:0} GB RAM, {cores} Kerne). Der Gerätetest nach dem Download misst die genaue Dauer."));
        }
        return (Articulino, "Die Klon-Modelle wären auf diesem PC zu langsam oder bräuchten mehr Arbeitsspeicher.");
    }

        /// <summary>
        /// Turns a speed ratio into the time for one hour of dialog: 2.34 gives "2,3 Stunden", 1.2
        /// gives "eine Stunde", and 0.4 gives "24 Minuten" with at least one minute shown.
        /// </summary>
        public static string Hours(double rtf)
        => !(rtf < 1.5) ? FormattableString.Invariant($"{rtf:0.#} Stunden").Replace('.', ',')
            : !(rtf < 1) ? "eine Stunde"
            : FormattableString.Invariant($"{Math.Max(1, rtf * 60):0} Minuten");

    /// <summary>
    /// Cancels all running downloads and unloads the engine regardless of outstanding leases.
    /// </summary>
    public void Dispose()
    {
        foreach (var c in _installCts.Values) c.Cancel();
        lock (_gate) UnloadLocked();
    }
}
