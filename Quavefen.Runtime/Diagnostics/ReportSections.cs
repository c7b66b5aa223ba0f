/*
 * Builds the anonymous objects for each section of a diagnostic report: system and settings,
 * speech engine, cache, game session, detection sources, pipeline latency and errors. AddState
 * passes them to ReportWriter.AddJson, which serializes, redacts and stores each one as a named
 * JSON entry. The game, detection-source and error-source parts depend on a DubbingSession; Game
 * and Sources return null without one, and AddState then writes a status object instead. Numbers
 * are rounded through R and Box. Trace and switch times are turned into seconds relative to the
 * first event kept, so no absolute clock values appear.
 */
using Quavefen.Core.Cache;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Profiles;
using Quavefen.Core.Scheduling;
using Quavefen.Core.Settings;
using Quavefen.Core.Timing;
using Quavefen.Platform.Games;
using Quavefen.Platform.Hardware;
using Quavefen.Platform.Ocr;
using Quavefen.Runtime.Sources;
using Quavefen.Runtime.Sources.Ocr;
using Quavefen.Tts;
using Quavefen.Tts.Articulino;

namespace Quavefen.Runtime.Diagnostics;

/// <summary>Builds the individual JSON documents collected in a diagnostic report.</summary>
internal static class ReportSections
{
    /// <summary>
    /// Adds the state every report carries: system, game, sources, performance and the errors since
    /// trace entry traceStart. noGame is the status of the game sections when no game was dubbed.
    /// </summary>
    public static void AddState(ReportWriter w, QuavefenHost host, DubbingSession? session, long traceStart, string noGame)
    {
        w.AddJson("system.json", "quavefen.system/1", System(host));
        w.AddJson("game.json", "quavefen.game/1", Game(session) ?? new { status = noGame });
        w.AddJson("detection-sources.json", "quavefen.detection-sources/1", Sources(session) ?? new { status = noGame });
        // Engine is built here a second time as well as inside system.json, so both entries show
        // the engine state as it was when each was serialized.
        w.AddJson("performance.json", "quavefen.performance/1", new { latency = Performance(host.Metrics), engine = Engine(host) });
        // traceStart limits the error trace to entries from that point on, so a report covers only
        // its own recording window.
        w.AddJson("errors.json", "quavefen.errors/1", Errors(host.Trace, host.Notices, session, traceStart));
    }

    /// <summary>
    /// Any field that needs the SystemSnapshot becomes null when the snapshot is absent. Runtime,
    /// process and settings data are still filled in, and the .NET version falls back to the
    /// version of the running runtime.
    /// </summary>
    public static object System(QuavefenHost host)
    {
        // The snapshot is taken during start-up; a report saved before then has no hardware section.
        SystemSnapshot? sys = host.System;
        QuavefenSettings s = host.Settings.Current;
        using var self = global::System.Diagnostics.Process.GetCurrentProcess();
        // Working-set and private memory use integer division, so they truncate: 157,286,399 bytes
        // reports 149 MB. Only whether an output device was chosen is reported, never its id.
        return new
        {
            windows = sys is null ? null : new { version = sys.WindowsVersion, build = sys.WindowsBuild, remoteSession = sys.IsRemoteSession, is64Bit = Environment.Is64BitOperatingSystem },
            cpu = sys is null ? null : new { name = sys.CpuName, logicalCores = sys.LogicalCores, physicalCores = sys.PhysicalCores },
            memoryMb = sys?.MemoryMb,
            gpus = sys?.Gpus.Select(g => new { index = g.Index, name = g.Name, vendor = g.Vendor, dedicatedMb = g.DedicatedMemoryMb, sharedMb = g.SharedMemoryMb, software = g.IsSoftware, driver = g.DriverVersion }).ToList(),
            runtime = new
            {
                dotnetVersion = sys?.DotNetVersion ?? Environment.Version.ToString(),
                onnxRuntimeVersion = typeof(Microsoft.ML.OnnxRuntime.InferenceSession).Assembly.GetName().Version?.ToString(),
            },
            app = new
            {
                version = ReportWriter.AppVersion,
                uptimeMinutes = Math.Round((DateTimeOffset.Now - host.StartedAt).TotalMinutes, 1),
                state = host.State.ToString(),
                workingSetMb = self.WorkingSet64 / (1024 * 1024),
                privateMemoryMb = self.PrivateMemorySize64 / (1024 * 1024),
                threadCount = self.Threads.Count,
            },
            settings = new
            {
                quality = s.Quality,
                backend = s.ChosenBackend,
                performance = s.Performance,
                threads = s.Threads,
                scheduling = s.Scheduling,
                sources = s.Sources,
                speakAllText = s.SpeakAllText,
                readSpeakerNames = s.ReadSpeakerNames,
                duckGameAudio = s.DuckGameAudio,
                pauseWhenMinimized = s.PauseWhenMinimized,
                language = s.DefaultLanguage,
                cacheLimitMb = s.CacheLimitMb,
                autoDetectGames = s.AutoDetectGames,
                overlay = s.ShowOverlay,
                rate = s.SpeechTempo,
                prefetch = s.PrefetchUpcoming,
                expressive = s.ExpressiveDelivery,
            },
            engine = Engine(host),
            audioHandoff = new
            {
                running = host.Audio.IsRunning,
                deviceSelected = s.OutputDeviceId is null ? "Windows default" : "selected device",
                latencyMs = Math.Round(host.Audio.LatencyMs, 1),
                starvations = host.Audio.Starvations,
                format = "48 kHz float stereo (shared mode)",
            },
            cache = Cache(host),
            benchmarks = host.LastBenchmarks,
        };
    }

    /// <summary>
    /// When no synthesizer exists, only backendAvailable = false and the host's state detail are
    /// returned. Otherwise the GPU block is null when the GPU status reports a total of zero.
    /// </summary>
    public static object Engine(QuavefenHost host)
    {
        SpeechSynthesizer? synth = host.Synth;
        if (synth is null)
            return new { backendAvailable = false, reason = host.StateDetail };
        var gpu = synth.GpuStatus;
        return new
        {
            backendAvailable = true,
            model = synth.ModelKey,
            device = synth.Device.ToString(),
            deviceLabel = synth.DeviceLabel,
            processThreads = ArticulinoEngine.ProcessThreads,
            gpu = gpu.Total == 0 ? null : new { active = gpu.Ready, nominal = gpu.Total, device = synth.DeviceLabel, error = gpu.Error },
            fallbackReason = synth.FallbackReason,
            preparedVoices = synth.PreparedVoices,
            knownVoices = synth.Catalog.Voices.Count,
            queued = synth.QueueLength,
        };
    }

    /// <summary>
    /// Any exception from the cache statistics becomes an object holding only the exception's type
    /// name, so a failing cache cannot stop the report. The size uses floating division: 5,242,880
    /// bytes gives 5.0 MB.
    /// </summary>
    private static object Cache(QuavefenHost host)
    {
        try
        {
            CacheStats stats = host.Cache.Stats();
            return new { entries = stats.Entries, sizeMb = Math.Round(stats.Bytes / (1024.0 * 1024.0), 1), limitMb = host.Settings.Current.CacheLimitMb };
        }
        catch (Exception ex) { return new { error = ex.GetType().Name }; }
    }

    /// <summary>
    /// Returns null without a session so AddState can write its status object. The executable path
    /// goes through Redactor.GamePath. Exclusions and characters are reported only as counts, not
    /// their contents.
    /// </summary>
    public static object? Game(DubbingSession? s)
    {
        if (s is null) return null;
        GameIdentity id = s.Profile.Identity;
        GameWindow w = s.Window;
        GameProfile p = s.Profile;
        return new
        {
            game = new { id = id.GameId, name = id.DisplayName, exe = id.ExeName, product = id.ProductName, company = id.CompanyName, fileVersion = id.FileVersion, productVersion = id.ProductVersion, exeSize = id.ExeSize, fingerprint = id.ExeFingerprint, engine = id.Engine, architecture = id.Architecture, antiCheat = id.AntiCheat, store = id.Store },
            exePath = Redactor.GamePath(w.ExePath),
            window = new { mode = w.Mode, resolution = w.ResolutionText, monitor = $"{w.MonitorRect.Width}x{w.MonitorRect.Height}", dpi = w.Dpi, dpiScale = w.DpiScale, captureExcluded = w.CaptureExcluded, className = w.ClassName },
            profile = new
            {
                language = p.Language,
                confidence = p.ConfirmedGame,
                regions = p.Regions.Select(r => new { box = Box(r.Rect), manual = r.UserDefined, confidence = r.Confidence }).ToList(),
                disabledSources = p.DisabledSources,
                speakAllText = p.SpeakAllText,
                readSpeakerNames = p.ReadSpeakerNames,
                scheduling = p.SchedulingMode,
                excludedTexts = p.ExcludedTexts.Count,
                excludedPatterns = p.ExcludedPatterns.Count,
                characters = p.Characters.Characters.Count,
            },
            compatibility = p.Compatibility,
            sessionMinutes = Math.Round((DateTimeOffset.Now - s.Started).TotalMinutes, 1),
        };
    }

    /// <summary>
    /// Switch times are seconds since the first recorded switch, rounded to 0.1 s, so a switch
    /// 2,360 ms after the first gives 2.4. With no switches, t0 is 0 and the list is empty. The ocr
    /// block is null when the manager has no OCR component.
    /// </summary>
    public static object? Sources(DubbingSession? s)
    {
        if (s is null) return null;
        SourceManager m = s.Sources;
        long t0 = m.Switches.FirstOrDefault()?.Timestamp ?? 0;
        return new
        {
            active = m.PrimaryId,
            candidates = m.Candidates,
            health = m.Describe(),
            switches = m.Switches.Select(x => new { at = Math.Round(MonoClock.ToMs(x.Timestamp - t0) / 1000.0, 1), from = x.From, to = x.To, reason = x.Reason }).ToList(),
            watchdogConfirmations = m.WatchdogConfirmations,
            ocr = m.Ocr is { } ocr ? new { backend = ocr.CaptureBackend, engine = ocr.OcrEngine, capturePrivacyBlocked = ocr.CaptureBlocked, backendErrors = ocr.BackendErrors, ocrLanguages = WindowsOcr.AvailableLanguages } : null,
        };
    }

    /// <summary>
    /// A Dictionary is used for the durations because the writer's options leave dictionary keys
    /// unchanged, so these exact key names appear in the JSON.
    /// </summary>
    public static object Performance(PipelineMetrics m)
    {
        // Summarises one Stat. An empty stat yields only a count of 0, so no NaN median or mean is
        // written for stages that never ran.
        object S(Stat s)
        {
            StatSummary v = s.Summary();
            return v.Count == 0 ? new { count = 0 } : new { count = v.Count, median = R(v.Median), p95 = R(v.P95), mean = R(v.Mean), min = R(v.Min), max = R(v.Max) };
        }
        return new
        {
            note = "see PERFORMANCE.md: all timestamps from the monotonic QueryPerformanceCounter clock",
            durationsMs = new Dictionary<string, object>
            {
                ["firstVisibleToDetected"] = S(m.Detection),
                ["detectedToStable"] = S(m.Stabilization),
                ["fullTextToStable"] = S(m.FullTextToStable),
                ["stableToSpeakerAssigned"] = S(m.SpeakerAssignment),
                ["speakerToSynthesisStart"] = S(m.QueueWait),
                ["synthesisStartToFirstAudio"] = S(m.TtsFirstAudio),
                ["firstAudioToDeviceHandoff"] = S(m.Handoff),
                ["handoffToPlaybackStart"] = S(m.DeviceLatency),
                ["stableToPlaybackStart"] = S(m.StableToPlayback),
                ["firstVisibleToPlaybackStart"] = S(m.VisibleToPlayback),
                ["cacheHitStableToPlayback"] = S(m.CacheHitToPlayback),
            },
            ocrTimingMs = new { capture = S(m.CaptureMs), recognition = S(m.OcrMs) },
            synthesis = new
            {
                realtimeFactor = m.RealTimeFactor.Summary() is { Count: > 0 } rtf ? new { median = R(rtf.Median), p95 = R(rtf.P95), min = R(rtf.Min) } : null,
            },
            counters = new
            {
                observations = m.Observations,
                linesCommitted = m.LinesCommitted,
                linesFiltered = m.LinesFiltered,
                linesDropped = m.LinesDropped,
                duplicates = m.Duplicates,
                cacheHits = m.CacheHits,
                cacheMisses = m.CacheMisses,
                cacheHitRate = double.IsNaN(m.CacheHitRate) ? (double?)null : R(m.CacheHitRate),
                prefetchHits = m.PrefetchHits,
                interruptions = m.Interruptions,
                playbackDrops = m.PlaybackDrops,
                sourceSwitches = m.SourceSwitches,
                ocrRuns = m.OcrRuns,
                ocrSkipped = m.OcrSkipped,
                errors = m.Errors,
                warnings = m.Warnings,
            },
        };
    }

    public static object Errors(PipelineTrace trace, IEnumerable<(DateTimeOffset At, string Text)> notices, DubbingSession? s, long since = 0)
    {
        // Keeps only Interrupted and Dropped events from the snapshot taken at since, and of those
        // only the last 200.
        List<TraceEvent> interesting = trace.Snapshot(since).Where(e => e.Stage is TraceStage.Interrupted or TraceStage.Dropped).TakeLast(200).ToList();
        // Trace times below are seconds relative to this first kept event, rounded to 0.01 s.
        long t0 = interesting.FirstOrDefault().Timestamp;
        // Notices keep only the last 100 and show wall-clock time as HH:mm:ss. Sources lists only
        // sources with a LastError, and it is null when there is no session.
        return new
        {
            droppedInterruptions = interesting.Count(e => e.Stage == TraceStage.Dropped),
            pausedInterruptions = interesting.Count(e => e.Stage == TraceStage.Interrupted),
            trace = interesting.Select(e => new { stage = e.Stage, at = Math.Round(MonoClock.ToMs(e.Timestamp - t0) / 1000.0, 2), source = e.Source, detail = e.Detail }).ToList(),
            notices = notices.TakeLast(100).Select(n => new { at = n.At.ToString("HH:mm:ss"), text = n.Text }).ToList(),
            sources = s?.Sources.Sources.Where(x => x.LastError is not null).Select(x => new { id = x.Id, health = x.Health, status = x.Status, error = x.LastError }).ToList(),
            sourceLastError = s?.Profile.Compatibility.LastError,
        };
    }

    /// <summary>
    /// NaN and infinity both become NaN, which the writer's options can serialize as a named
    /// literal. Other values round to one decimal: 12.349 gives 12.3.
    /// </summary>
    public static double R(double v) => double.IsNaN(v) || double.IsInfinity(v) ? double.NaN : Math.Round(v, 1);
    /// <summary>
    /// Keeps three decimals for each edge of a region, so 0.12345 is written as 0.123.
    /// </summary>
    public static object Box(RectF r) => new { x = Math.Round(r.X, 3), y = Math.Round(r.Y, 3), width = Math.Round(r.Width, 3), height = Math.Round(r.Height, 3) };
}
