using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;
using Quavefen.Core.Voices;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Frontend;

namespace Quavefen.Tts;

/// <summary>
/// TTS engine facade. Background thread handles inference in priority order; jobs are stored and
/// can be upgraded from background to foreground after a hover (speculative synthesis).
/// </summary>
public sealed class SpeechSynthesizer : IDisposable
{
    private readonly object _gate = new();
    private readonly List<SpeechJob> _queue = new();
    private readonly AutoResetEvent _signal = new(false);
    private readonly SynthesizerOptions _o;
    private readonly Thread _thread;
    private readonly BlockingCollection<(VoiceProfile Voice, double Pitch, SpeechStyle Style, TaskCompletionSource Done)> _prepare = new();
    private readonly ConcurrentDictionary<string, double> _speakingRates = new();
    private volatile bool _stop;
    private ArticulinoEngine _engine;
    /// <summary>Event-Timestamp of the last hover/click — not "now": under load the
    /// thread reads it after up to 4s, when "now" already lies beyond the window and the question sentence
    /// would be rendered acknowledgment-fast.</summary>
    private long _lastForegroundAt;
    private SpeechJob? _running;
    private Thread? _preparer;

    /// <summary>Key of the bundled voice graphs, passed to the voice bank.</summary>
    private readonly string _voiceGraphsKey;

    public event Action<InferenceDevice, string?>? BackendChanged;

    /// <summary>True if a foreground request (hover/click) was enqueued within the given time.</summary>
    public bool ForegroundActive(double withinMs = 4000)
    {
        var t = Interlocked.Read(ref _lastForegroundAt);
        return t != 0 && MonoClock.ElapsedMs(t) < withinMs;
    }

    public event Action<SpeechJob, string>? JobDropped;

    public SpeechSynthesizer(SynthesizerOptions options)
    {
        _o = options;
        _voiceGraphsKey = "int8-voice@" + "a760ce8d513534111c7679751869fa4c45ef0e54"[..12];
        _engine = CreateEngine(options.Device, out var reason);
        if (reason != null)
        {
            FallbackReason = reason;
        }
        _thread = new Thread(Run) { IsBackground = true, Name = "Quavefen TTS" };
        _thread.Start();
    }

    public InferenceDevice Device => _engine.Device;
    public string ModelKey => _engine.ModelKey;
    public string DeviceLabel => _engine.Device == InferenceDevice.DirectMl ? "GPU (DirectML)" : $"CPU ({ArticulinoEngine.ProcessThreads} Threads)";
    public string? FallbackReason { get; private set; }
    public (int Ready, int Total, string? Error) GpuStatus
    {
        get { var e = _engine; var (warm, eager) = e.GpuBucketStatus; return (warm, eager, e.GpuError); }
    }
    public int QueueLength { get { lock (_gate) { return _queue.Count; } } }
    public int SampleRate => _engine.Config.SampleRate;
    public VoiceCatalog Catalog => _o.Voices.Catalog;

    private ArticulinoEngine CreateEngine(InferenceDevice device, out string? fallbackReason)
    {
        fallbackReason = null;
        if (device == InferenceDevice.DirectMl)
        {
            try
            {
                if (!_o.Models.IsGpuPrepared())
                {
                    throw new InvalidOperationException("GPU model files are not installed");
                }
                return new ArticulinoEngine(new ArticulinoOptions
                {
                    ModelRoot = _o.Models.ModelRoot,
                    CpuGraphs = _o.Models.CpuGraphs,
                    GpuGraphs = _o.Models.GpuGraphs,
                    Device = InferenceDevice.DirectMl,
                    DeviceId = _o.DeviceId,
                    Threads = _o.Threads,
                    UniformRate = _o.UniformRate,
                    LeadingPauseUnits = _o.LeadingPauseUnits,
                    TightenSilence = _o.TightenSilence,
                    Intonation = _o.Intonation
                });
            }
            catch (Exception ex)
            {
                fallbackReason = "GPU nicht verfügbar: " + ex.Message;
            }
        }
        return new ArticulinoEngine(new ArticulinoOptions
        {
            ModelRoot = _o.Models.ModelRoot,
            CpuGraphs = _o.Models.CpuGraphs,
            Device = InferenceDevice.Cpu,
            Threads = _o.Threads,
            UniformRate = _o.UniformRate,
            LeadingPauseUnits = _o.LeadingPauseUnits,
            TightenSilence = _o.TightenSilence,
            Intonation = _o.Intonation
        });
    }

    public SpeechJob Enqueue(SpeechRequest request)
    {
        // Stamp foreground events
        if (request.Priority is SpeechPriority.Activity or SpeechPriority.Narration)
        {
            // The event's timestamp is stored, not the time the thread reads it, so
            // ForegroundActive measures from the hover or click.
            Interlocked.Exchange(ref _lastForegroundAt, MonoClock.Now);
        }
        var job = new SpeechJob(request);
        // Cancelling a queued job only removes it; cancelling the running job also stops the
        // engine mid-sentence.
        job.OnCancel = j =>
        {
            lock (_gate)
            {
                _queue.Remove(j);
                if (ReferenceEquals(_running, j))
                {
                    _engine.Cancel();
                }
            }
        };
        lock (_gate)
        {
            if (_queue.Count >= _o.MaxQueue)
            {
                // When full, the lowest-priority, oldest queued job is the candidate; it is
                // evicted only if its priority does not exceed the new request's, otherwise the
                // new job itself is completed as dropped and never queued.
                var drop = _queue.OrderBy(j => j.Priority).ThenBy(j => j.EnqueuedAt).First();
                if (drop.Priority <= request.Priority)
                {
                    _queue.Remove(drop);
                    JobDropped?.Invoke(drop, "queue full");
                    drop.Complete(new OperationCanceledException("verworfen: Warteschlange der Sprachausgabe voll"));
                }
                else
                {
                    JobDropped?.Invoke(job, "queue full");
                    job.Complete(new OperationCanceledException("verworfen: Warteschlange der Sprachausgabe voll"));
                    return job;
                }
            }
            _queue.Add(job);
            // A foreground request interrupts a running background sentence; the background job
            // goes back to the queue and resumes where it stopped.
            if (request.Priority >= SpeechPriority.Activity
                && _running is { Priority: SpeechPriority.Background, Preempted: false } cur)
            {
                cur.Preempted = true;
                _engine.Cancel();
            }
        }
        _signal.Set();
        return job;
    }

    /// <summary>One short, unheard sentence — inference is lazy per bucket, so
    /// this catches the one-off kernel compilation off the foreground path.</summary>
    public Task WarmUpAsync()
    {
        var voice = Catalog.Voices.FirstOrDefault();
        if (voice == null) return Task.CompletedTask;
        return Enqueue(new SpeechRequest
        {
            Text = "Ja, gut.",
            Voice = voice,
            Settings = new VoiceSettings { VoiceId = voice.Id },
            Priority = SpeechPriority.Background
        }).Completion;
    }

    /// <summary>Raises the priority of a queued job, e.g. a sentence synthesised ahead of time that the user now reads along.</summary>
    public void Raise(SpeechJob job, SpeechPriority priority)
    {
        lock (_gate)
        {
            if (job.Priority < priority)
            {
                job.Priority = priority;
            }
        }
        _signal.Set();
    }

    /// <summary>Prepares the voice conditioning in the background and measures its speaking rate.</summary>
    public Task PrepareVoiceAsync(VoiceProfile voice, double pitch,
        SpeechStyle style = SpeechStyle.Normal)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _prepare.Add((voice, pitch, style, done));
        lock (_gate)
        {
            if (_preparer == null)
            {
                _preparer = new Thread(PrepareLoop) { IsBackground = true, Name = "Quavefen voice preparation", Priority = ThreadPriority.BelowNormal };
                _preparer.Start();
            }
        }
        return done.Task;
    }

    /// <summary>Effective letters per second of the voice after rate normalisation.</summary>
    public double LetterRate(VoiceProfile voice, double pitch,
        SpeechStyle style = SpeechStyle.Normal) =>
        (RawSpeakingRate(voice, pitch, style) ?? _o.TargetLettersPerSecond) * RateNormalization(voice, pitch, style);

    /// <summary>The voice's speed compensation from its measured speaking rate.</summary>
    public double RateNormalization(VoiceProfile voice, double pitch,
        SpeechStyle style = SpeechStyle.Normal) =>
        RawSpeakingRate(voice, pitch, style) is > 1
            ? Math.Clamp(_o.TargetLettersPerSecond / RawSpeakingRate(voice, pitch, style)!.Value, 0.85, 1.3)
            : 1;

    // Nullable, so that both rate functions above can distinguish "unknown" from a measured rate.
    private double? RawSpeakingRate(VoiceProfile voice, double pitch, SpeechStyle style)
    {
        // Falls back to the normal style's rate when the styled graph is not loaded, matching the
        // voice Process then speaks with.
        var vc = _o.Voices.TryGetLoaded(voice, pitch, _voiceGraphsKey, style)
              ?? _o.Voices.TryGetLoaded(voice, pitch, _voiceGraphsKey, SpeechStyle.Normal);
        // Rates of 1 or less are treated as unmeasured, so a failed or degenerate measurement
        // never distorts normalisation.
        return vc != null && _speakingRates.TryGetValue(vc.Key, out var r) && r > 1 ? r : null;
    }

    public int PreparedVoices { get; private set; }

    private void PrepareLoop()
    {
        foreach (var (voice, pitch, style, done) in _prepare.GetConsumingEnumerable())
        {
            // Up to three attempts only for ObjectDisposedException, which occurs when the engine
            // is swapped during preparation; each retry rereads _engine. Any other error ends the
            // attempts.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    ArticulinoEngine engine;
                    lock (_gate)
                    {
                        engine = _engine;
                    }
                    var vc = _o.Voices.Get(engine, voice, pitch, _voiceGraphsKey, style);
                    // Speaking rate for sentence normalisation — measured in the same preparation pass.
                    if (!_speakingRates.ContainsKey(vc.Key))
                    {
                        // Measured once per voice key; later preparations of the same voice skip
                        // the measurement.
                        _speakingRates[vc.Key] = engine.SpeakingRate(vc);
                    }
                    if (style == SpeechStyle.Normal)
                    {
                        PreparedVoices++;
                    }
                    break;
                }
                catch (ObjectDisposedException)
                {
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Quavefen: voice preparation failed: " + ex.Message);
                    break;
                }
            }
            // The task always completes successfully, even when preparation failed; callers see
            // the failure only through a missing speaking rate.
            done.TrySetResult();
            if (_stop)
            {
                return;
            }
        }
    }

    private SpeechJob? Next()
    {
        lock (_gate)
        {
            if (_queue.Count == 0)
            {
                return null;
            }
            // Highest priority first, oldest first among equals; a re-queued preempted job keeps
            // its EnqueuedAt, so it goes ahead of newer background jobs.
            var job = _queue.OrderByDescending(j => j.Priority).ThenBy(j => j.EnqueuedAt).First();
            _queue.Remove(job);
            _running = job;
            // The cancel flag is reset under the lock together with _running, so a cancel from
            // OnCancel or Enqueue either targets this job or a later one, never a leftover state.
            _engine.ResetCancel();
            return job;
        }
    }

    private void Run()
    {
        while (!_stop)
        {
            // Device switches happen only between jobs on this thread, so the engine is never
            // replaced during a Synthesize call from here.
            ApplyPendingSwitch();
            var job = Next();
            if (job == null)
            {
                _signal.WaitOne(250);
                continue;
            }
            try
            {
                Process(job);
                job.Complete(null);
            }
            catch (Exception) when (job.Preempted && !job.IsCancelled)
            {
                // Foreground sentence interrupts the running background sentence: the processed part is
                // retained, the sentence returns to the queue and resumes at the break. Only in combination
                // with Preempted — unrelated engine exceptions go to the per-job error path.
                job.Preempted = false;
                lock (_gate)
                {
                    _queue.Add(job);
                }
            }
            catch (OperationCanceledException)
            {
                job.Complete(null);
            }
            catch (Microsoft.ML.OnnxRuntime.OnnxRuntimeException) when (job.IsCancelled)
            {
                job.Complete(null); // DirectML surfaces the cancel as a generic device error
            }
            catch (Exception ex) when (_engine.Device == InferenceDevice.DirectMl && !job.IsCancelled)
            {
                // Runtime DirectML error: retry once on the CPU.
                SwitchToCpu("GPU inference failed: " + ex.Message);
                try
                {
                    Process(job);
                    job.Complete(null);
                }
                catch (Exception ex2)
                {
                    job.Complete(ex2);
                }
            }
            catch (Exception ex)
            {
                job.Complete(ex);
            }
            finally
            {
                lock (_gate)
                {
                    _running = null;
                }
            }
        }
    }

    private void SwitchToCpu(string reason)
    {
        var cpu = CreateEngine(InferenceDevice.Cpu, out _);
        ArticulinoEngine old;
        lock (_gate)
        {
            old = _engine;
            _engine = cpu;
            FallbackReason = reason;
        }
        try
        {
            old.Dispose();
        }
        catch
        {
            // disposing the faulted GPU engine rarely throws — a switch must not abort the job over it
        }
        BackendChanged?.Invoke(InferenceDevice.Cpu, reason);
    }

    private (InferenceDevice Device, TaskCompletionSource<string?> Done)? _pendingSwitch;

    /// <summary>Requests a device switch at the next job break.</summary>
    public Task<string?> SwitchDeviceAsync(InferenceDevice device)
    {
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _pendingSwitch?.Done.TrySetCanceled();
            _pendingSwitch = (device, done);
        }
        _signal.Set();
        return done.Task;
    }

    private void ApplyPendingSwitch()
    {
        (InferenceDevice Device, TaskCompletionSource<string?> Done)? request;
        lock (_gate)
        {
            request = _pendingSwitch;
            _pendingSwitch = null;
        }
        if (request is null)
        {
            return;
        }
        // Same device requested: nothing is rebuilt and the task completes with no reason.
        if (_engine.Device == request.Value.Device)
        {
            request.Value.Done.TrySetResult(null);
            return;
        }
        try
        {
            // A failed GPU request still yields a CPU engine, with the reason returned to the
            // caller instead of an exception.
            var engine = CreateEngine(request.Value.Device, out var reason);
            ArticulinoEngine old;
            lock (_gate)
            {
                old = _engine;
                _engine = engine;
                FallbackReason = reason;
            }
            old.Dispose();
            BackendChanged?.Invoke(_engine.Device, reason ?? "umgeschaltet");
            request.Value.Done.TrySetResult(reason);
        }
        catch (Exception ex)
        {
            request.Value.Done.TrySetException(ex);
        }
    }

    private void Process(SpeechJob job)
    {
        // StartedAt of 0 marks a job that has never started.
        if (job.StartedAt == 0)
        {
            // First start of this job — a job resumed after a foreground interruption keeps
            // its timestamp (latency refers to the first start).
            job.StartedAt = MonoClock.Now;
        }
        job.Device = _engine.Device == InferenceDevice.DirectMl ? "directml" : "cpu";
        var req = job.Request;
        // Use a prepared style graph only when already loaded; otherwise speak with the normal
        // voice and prepare the style in the background.
        var styled = req.Style != SpeechStyle.Normal
            ? _o.Voices.TryGetLoaded(req.Voice, req.Settings.PitchSemitones, _voiceGraphsKey, req.Style)
            : null;
        // A missing styled graph never blocks the sentence: the normal voice speaks now and the
        // style is prepared for later requests.
        var voice = styled ?? _o.Voices.Get(_engine, req.Voice, req.Settings.PitchSemitones, _voiceGraphsKey, SpeechStyle.Normal);
        if (req.Style != SpeechStyle.Normal && styled is null)
        {
            _ = PrepareVoiceAsync(req.Voice, req.Settings.PitchSemitones, req.Style);
        }
        // Records the style actually used, which also selects which speaking rate normalises the
        // speed.
        job.Style = styled is null ? SpeechStyle.Normal : req.Style;
        if (string.IsNullOrWhiteSpace(req.Text))
        {
            return;
        }
        var language = SpeechText.ResolveLanguage(req.Text, req.Language);
        var sentences = SpeechText.Prepare(req.Text, language);
        // Requested speed and tempo, corrected by the voice's rate normalisation.
        var speed = req.Settings.Speed * req.Tempo
                    * RateNormalization(req.Voice, req.Settings.PitchSemitones, job.Style);

        // Pause between sentences in samples.
        var silenceSamples = (int)(req.PauseBetweenSentencesMs * req.PauseScale / 1000.0 * _engine.Config.SampleRate);
        // A clause split off at a comma gets a short 60 ms pause instead of the sentence pause.
        var shortPause = (int)(0.06 * _engine.Config.SampleRate);
        // Sentences that only exist because of a clause split must not be re-joined by the
        // continuation pass — the break is deliberate.
        var clauseSplit = new HashSet<int>();

        // The first chunk determines perceived latency: a first sentence of at least 90 characters
        // is split at its first comma before the continuation pass.
        if (sentences.Count > 0)
        {
            var split = SpeechText.SplitFirstClause(sentences[0]);
            if (split != null)
            {
                sentences[0] = split.Value.Head;
                sentences.Insert(1, split.Value.Tail);
                clauseSplit.Add(1);
            }
        }

        // Continuation pass: the sentences after the first are joined into chunks of up to
        // ContinuationChars characters.
        sentences = MergeContinuation(sentences, req.ContinuationChars, clauseSplit);

        for (var i = job.Written; i < sentences.Count; i++)
        {
            job.Token.ThrowIfCancellationRequested();
            var timings = new SentenceTimings();
            var samples = _engine.Synthesize(sentences[i], language == "en" ? 1 : 0, voice,
                speed, SpeechText.Seed(sentences[i]), job.Token, timings, req.PauseScale,
                req.Expressiveness);
            job.Timings.Add(timings);
            // An empty result still counts as unwritten; on resume the sentence would be
            // synthesised again.
            if (samples.Length == 0)
            {
                continue;
            }
            // A mid-sentence split is still one speaking: it gets the short clause pause
            // instead of the sentence pause.
            var gap = clauseSplit.Contains(i) ? shortPause : silenceSamples;
            // The first sentence never gets leading silence, so the first chunk starts without
            // delay.
            if (i > 0 && gap > 0)
            {
                var padded = new float[gap + samples.Length];
                samples.CopyTo(padded, gap);
                samples = padded;
            }
            var at = MonoClock.Now;
            if (job.FirstChunkAt == 0)
            {
                job.FirstChunkAt = at;
            }
            job.Write(new SpeechChunk { Samples = samples, Index = i, Sentence = sentences[i], Timings = timings, ReadyAt = at });
            // Advanced only after the chunk is written, so an interruption resumes at the first
            // unwritten sentence.
            job.Written = i + 1;
        }
    }

    /// <summary>Appends each sentence after the first to the previous chunk while it stays within
    /// <paramref name="maxChars"/>; the first sentence and a split-off clause tail stay separate.</summary>
    public static List<string> MergeContinuation(List<string> sentences, int maxChars,
        HashSet<int> clauseSplit)
    {
        // With two or fewer sentences there is nothing to join after the first, and a non-positive
        // limit disables merging; the input list is then returned unchanged.
        if (sentences.Count <= 2 || maxChars <= 0)
        {
            return sentences;
        }
        var merged = new List<string> { sentences[0] };
        // A split-off clause tail stays its own chunk.
        var keepFirst = clauseSplit.Contains(1);
        // The set is rebuilt against merged indices: after merging, only index 1 can still mark a
        // clause tail, and Process reads this set afterwards.
        clauseSplit.Clear();
        for (var i = 1; i < sentences.Count; i++)
        {
            // The first merged entry is never extended, and neither is the second when it is a
            // split-off clause tail; every later entry absorbs sentences while the joined length
            // with one space stays within maxChars.
            var attach = merged.Count > 1 && !(keepFirst && merged.Count == 2)
                         && merged[^1].Length + 1 + sentences[i].Length <= maxChars;
            if (attach)
            {
                merged[^1] = merged[^1] + " " + sentences[i];
            }
            else
            {
                merged.Add(sentences[i]);
                if (i == 1 && keepFirst)
                {
                    clauseSplit.Add(1);
                }
            }
        }
        return merged;
    }

    public void Dispose()
    {
        // The preparer is stopped and joined first, so it no longer touches the engine when it is
        // disposed below.
        _stop = true;
        _prepare.CompleteAdding();
        _preparer?.Join(3000);
        _signal.Set();
        lock (_gate)
        {
            foreach (var j in _queue)
            {
                j.Complete(new OperationCanceledException("shutting down"));
            }
            _queue.Clear();
            // The running job is only cancelled here; the worker thread completes it.
            _running?.Cancel();
        }
        _thread.Join(3000);
        _engine.Dispose();
    }
}

public static partial class SpeechText
{
    /// <summary>Language of the text: an explicit "de" or "en" wins, otherwise it is guessed, German by default.</summary>
    public static string ResolveLanguage(string text, string? language) =>
        language is "de" or "en" ? language : LanguageGuesser.Guess(text, "de");

    /// <summary>Removes short passages in asterisks, square brackets or braces — a stage direction or editorial
    /// note must not be spoken.</summary>
    public static string StripStageDirections(string text) =>
        SpacesRx().Replace(StageDirectionRx().Replace(text, " "), " ").Trim();

    [GeneratedRegex(@"\*[^*]{1,60}\*|\[[^\]]{1,60}\]|\{[^}]{1,60}\}")]
    private static partial Regex StageDirectionRx();

    [GeneratedRegex(@"\b[Oo][Kk]\b")]
    private static partial Regex OkRx();

    /// <summary>
    /// Text normalization for German and English, so that writings do not deviate from trained pronunciation.
    /// </summary>
    public static List<string> Prepare(string text, string language)
    {
        var t = StripStageDirections(TextNorm.Clean(text));
        if (t.Length == 0)
        {
            return new List<string>();
        }

        // "OK" is read as acronym "O K"; written out as "okay" it is spoken properly in both languages.
        t = OkRx().Replace(t, "okay");

        // Titles before a capitalised name are spoken out in full before normalisation; otherwise the
        // normaliser would read them as an abbreviation.
        if (language != "en")
        {
            // Applied only for German; English text goes to its own normaliser untouched.
            t = HonorificRx().Replace(t, Honorific);
        }
        t = language == "en" ? EnglishFrontend.Normalize(t) : GermanFrontend.Normalize(t);
        // A sentence must end somewhere, otherwise the model fades out into a glide.
        if (!TextNorm.EndsWithTerminal(t) && t.Length > 0)
        {
            t = t.TrimEnd(',', ';', ':', '-', ' ') + ".";
        }
        // Sentences whose encoding contains no letter id are dropped, so punctuation-only
        // fragments are never synthesised.
        return SentenceSplitter.Split(t, true).Sentences.Where(s => Letters.Encode(s, language == "en" ? 1 : 0).Ids.Any(id => Letters.IsLetter[id])).ToList();
    }

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex SpacesRx();

    /// <summary>
    /// Splits a sentence of at least <paramref name="minLength"/> characters at its first comma after position 35.
    /// The part must be long enough to speak on its own; otherwise the comma remains a
    /// normal pause within the sentence.
    /// </summary>
    public static (string Head, string Tail)? SplitFirstClause(string sentence, int minLength = 90)
    {
        if (sentence.Length < minLength)
        {
            return null;
        }
        // The search starts at index 35 and the comma must leave at least 25 characters after it,
        // so both parts stay long enough to speak alone.
        var idx = sentence.IndexOf(", ", 35, StringComparison.Ordinal);
        if (idx < 0 || idx > sentence.Length - 25)
        {
            return null;
        }
        // The head keeps its comma.
        return (sentence[..(idx + 1)].Trim(), sentence[(idx + 1)..].Trim());
    }

    public static int Seed(string sentence)
    {
        // Stable FNV-1a hash (string.GetHashCode is not guaranteed to be).
        var h = 2166136261u;
        foreach (var c in sentence)
        {
            h = (h ^ c) * 16777619u;
        }
        // Limited to [0, 32767].
        return unchecked((int)(h & 0x7FFF));
    }

    // Titles only when a capitalised name follows.
    [GeneratedRegex(@"\b(Mr|Mrs|Ms|Mme|Mlle)\.?(?=\s+\p{Lu})")]
    private static partial Regex HonorificRx();
    private static string Honorific(Match m) => m.Groups[1].Value switch
    {
        "Mr" => "Mister",
        "Mrs" => "Misses",
        "Ms" => "Miss",
        "Mme" => "Madame",
        _ => "Mademoiselle"
    };
}
