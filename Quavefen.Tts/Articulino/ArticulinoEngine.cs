using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Quavefen.Tts.Audio;

namespace Quavefen.Tts.Articulino;

/// <summary>
/// ARTICULino text to speech: a text graph predicts letter durations, a flow-matching step
/// graph generates latent frames after the voice prefix and a decoder turns them into audio.
/// The reference voice is cloned zero shot from a 24 kHz sample. The ONNX sessions are
/// created once and reused.
/// </summary>
public sealed class ArticulinoEngine : IDisposable
{
    /// <summary>
    /// Bucketed DirectML graphs for 125 prefix frames: at most this many new audio frames are
    /// diffused per pass. Longer sentences run on the CPU.
    /// </summary>
    public static readonly int[] FrameBuckets = [48, 96, 160, 256, 400];

    /// <summary>
    /// Calibration sentences for cross-speaker letter timing: their letter rates are reduced
    /// to a single median rate that every voice scales to its own speed. Data only: no weights
    /// change, and the result depends only on the voice, never on the text being spoken.
    /// </summary>
    public static readonly string[] CalibrationSentences =
    [
        "Guten Morgen, die Systeme laufen stabil und es gibt nichts Dringendes.",
        "Ich habe die Unterlagen geprüft und fasse das Wichtigste kurz zusammen.",
        "Der Termin am Donnerstag wurde auf den Nachmittag verschoben.",
        "Soll ich die Nachricht jetzt abschicken oder noch einmal vorlesen?",
        "Das Training läuft seit gestern Abend ohne Unterbrechung weiter.",
        "Draußen sind es zwölf Grad, und am Abend soll es regnen.",
    ];

    private readonly ArticulinoOptions _o;
    private readonly ArticulinoConfig _c;
    private readonly GpuBuckets? _gpu;
    private readonly Dictionary<string, InferenceSession> _cpu = new();
    private readonly RunOptions _run = new();
    private bool _disposed;

    private const float FinalPauseUnits = 20f;

    private static readonly object EnvGate = new();
    private static bool s_envCreated;
    private static int s_envThreads;

    private static readonly int SpaceId = Letters.Charset.IndexOf(' ') + 1;

    public ArticulinoConfig Config => _c;

    public InferenceDevice Device => _o.Device;

    public string ModelKey { get; }

    /// <summary>Intra-op threads of the process-wide ONNX thread pool.</summary>
    public static int ProcessThreads => s_envThreads;

    public (int Ready, int Of) GpuBucketStatus => _gpu is { } g ? (g.ReadyCount, FrameBuckets.Length) : (0, 0);

    public string? GpuError => _gpu?.Error;

    /// <summary>
    /// Builds the process wide ONNX environment (thread pool) on the first call. Settings can
    /// only take effect then; later instances ignore the arguments.
    /// </summary>
    internal static void EnsureEnvironment(int threads, bool spin = false)
    {
        lock (EnvGate)
        {
            // Only the first call builds the environment. Thread count and spin setting are fixed
            // for the process from then on.
            if (s_envCreated)
                return;

            // QUAVEFEN_ORT_SPIN=0 releases the pool between runs so co-running models keep cores.
            var env = Environment.GetEnvironmentVariable("QUAVEFEN_ORT_SPIN");
            // Any value other than "1" turns spinning off.
            if (env is not null)
                spin = env == "1";

            var options = new EnvironmentCreationOptions
            {
                logId = "quavefen",
                logLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
                threadOptions = new OrtThreadingOptions
                {
                    GlobalIntraOpNumThreads = Math.Max(1, threads),
                    GlobalInterOpNumThreads = 1,
                    GlobalSpinControl = spin,
                },
            };

            OrtEnv.CreateInstanceWithOptions(ref options);
            OrtEnv.Instance().DisableTelemetryEvents();

            s_envCreated = true;
            s_envThreads = Math.Max(1, threads);
        }
    }

    /// <summary>
    /// Sequential, optimised graph on the shared process-wide thread pool.
    /// </summary>
    internal static SessionOptions CpuSessionOptions()
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        };

        // Sessions use the shared pool from EnsureEnvironment instead of spawning their own
        // threads.
        options.DisablePerSessionThreads();
        return options;
    }

    private static InferenceSession CreateCpuSession(string path)
    {
        using var options = CpuSessionOptions();
        return new InferenceSession(path, options);
    }

    public ArticulinoEngine(ArticulinoOptions options)
    {
        _o = options;
        _c = ArticulinoConfig.Load(Path.Combine(options.ModelRoot, "config.json"));

        EnsureEnvironment(options.Threads, options.SpinWait);

        // CPU graphs: text, dit_step, decoder. Voice cloning adds encoder and voice.
        foreach (var name in (string[])["text", "dit_step", "decoder"])
            _cpu[name] = CreateCpuSession(Path.Combine(_o.CpuGraphs, name + ".onnx"));

        if (_o.Device == InferenceDevice.DirectMl)
        {
            if (_o.GpuGraphs is null)
                throw new InvalidOperationException("DirectML graphs are not installed");

            ModelKey = "articulino-onnx/fp16-dml";
            _gpu = new GpuBuckets(_o.GpuGraphs, _o.DeviceId, _c);

            // The first graph is built synchronously: a machine without a working DirectML
            // stack fails here. Only the larger bucket graphs are compiled in the background,
            // so later sentences speed up by themselves.
            _gpu.ProbeFirstBucket();
            // Warm-up runs on a background thread below normal priority, so the engine is usable
            // right away.
            _gpu.StartWarmup();
        }
        else
        {
            ModelKey = "articulino-onnx/int8";
        }
    }

    /// <summary>Encodes a voice sample into the conditioning the synthesis continues from.</summary>
    public VoiceConditioning ComputeVoice(float[] wav24k, string key)
    {
        // Truncates to whole frames and to MaxVoiceSamples. Anything under 4 frames is rejected.
        var samples = Math.Min(wav24k.Length, _c.MaxVoiceSamples) / _c.SamplesPerFrame * _c.SamplesPerFrame;
        if (samples < 4 * _c.SamplesPerFrame)
            throw new ArgumentException("voice prompt too short (need at least 3 s of speech)");

        // Encoder and voice graphs are only needed while cloning, so they are loaded here and
        // disposed after each call.
        using (var encoder = CreateCpuSession(Path.Combine(_o.CpuGraphs, "encoder.onnx")))
        using (var voice = CreateCpuSession(Path.Combine(_o.CpuGraphs, "voice.onnx")))
        {
            using var run = new RunOptions();
            using var inWav = OrtValue.CreateTensorValueFromMemory(wav24k[..samples], [1, samples]);
            int frames;
            float[] latents;
            using (var outs = encoder.Run(run, ["waveform"], [inWav], ["latents"]))
            {
                frames = (int)outs[0].GetTensorTypeAndShape().Shape[1];
                latents = outs[0].GetTensorDataAsSpan<float>().ToArray();
            }

            using var inLatents = OrtValue.CreateTensorValueFromMemory(latents, [1, frames, _c.LatentDim]);
            using var outs2 = voice.Run(run, ["latents"], [inLatents],
                ["voice_tokens", "voice_vector", "voice_cache"]);

            var cacheFrames = (int)outs2[2].GetTensorTypeAndShape().Shape[4];
            var lead = Math.Min(cacheFrames, _c.DecoderLeadInFrames);

            return new VoiceConditioning
            {
                Key = key,
                Tokens = outs2[0].GetTensorDataAsSpan<float>().ToArray(),
                Vector = outs2[1].GetTensorDataAsSpan<float>().ToArray(),
                Cache = outs2[2].GetTensorDataAsSpan<float>().ToArray(),
                PrefixFrames = cacheFrames,
                LeadIn = latents[((cacheFrames - lead) * _c.LatentDim)..((cacheFrames) * _c.LatentDim)],
                Rate = BaseRate(outs2[1].GetTensorDataAsSpan<float>().ToArray(), run),
            };
        }
    }

    /// <summary>
    /// What this voice does with the calibration text at speed 1.0: the median of the
    /// sentences' letter rates, in letters per hundred duration units.
    /// </summary>
    private float BaseRate(float[] vector, RunOptions run)
    {
        var rates = new List<double>();
        foreach (var sentence in CalibrationSentences)
        {
            var (ids, lang) = Letters.Encode(sentence, language: 0);
            var n = ids.Count;

            using var inIds = OrtValue.CreateTensorValueFromMemory(ids.Select(x => (long)x).ToArray(), [1, n]);
            // All calibration runs use language 0, so the rate depends only on the voice vector.
            using var inLang = OrtValue.CreateTensorValueFromMemory(new long[n], [1, n]);
            using var inMask = OrtValue.CreateTensorValueFromMemory(Enumerable.Repeat(true, n).ToArray(), [1, n]);
            using var inVector = OrtValue.CreateTensorValueFromMemory(vector, [1, vector.Length]);

            using var outs = _cpu["text"].Run(run, ["text_ids", "language", "text_mask", "voice_vector"],
                [inIds, inLang, inMask, inVector], ["log_durations"]);

            var log = outs[0].GetTensorDataAsSpan<float>();
            var d = new float[n];
            for (var i = 0; i < n; i++)
                d[i] = MathF.Exp(log[i]);

            // Without the prefix slot, d lines up with ids directly, so the count starts at index
            // 0 and no target is given.
            rates.Add(LetterRate(d, ids, 0, null));
        }

        rates.Sort();
        // The median of the six sentence rates; with an even count it averages the two middle
        // values.
        return (float)(rates.Count % 2 == 1 ? rates[rates.Count / 2] : (rates[rates.Count / 2 - 1] + rates[rates.Count / 2]) / 2);
    }

    /// <summary>
    /// Spoken letters per hundred duration units for this voice at speed 1.0 over the
    /// calibration sentences, pauses left out.
    /// </summary>
    public double SpeakingRate(VoiceConditioning v)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var run = new RunOptions();

        long letters = 0;
        double seconds = 0;
        foreach (var sentence in CalibrationSentences)
        {
            var (ids, lang) = Letters.Encode(sentence, language: 0);
            // Uses its own run options, so a Cancel on the engine cannot end the calibration.
            var (_, d) = Durations(ids, lang, v, speed: 1.0, CancellationToken.None, run: run);
            letters += ids.Count(i => i < Letters.IsLetter.Length && Letters.IsLetter[i]);

            // d[i] is the duration of ids[i - 1], because slot 0 is the prefix. Pause tokens are
            // left out of the time sum.
            for (var i = 1; i < d.Length; i++)
                if (ids[i - 1] >= Letters.IsPause.Length || !Letters.IsPause[ids[i - 1]])
                    seconds += d[i];
        }

        // Returns 0 if the calibration produced no non-pause time, instead of dividing by zero.
        return seconds <= 0 ? 0 : letters / (seconds / 100.0);
    }

    /// <summary>
    /// Letters per hundred duration units from <paramref name="start"/> on, with letter
    /// durations floored at 0.5 and capped at three times their median. A positive
    /// <paramref name="target"/> rescales the letter durations to that rate instead; the
    /// pauses are left alone.
    /// </summary>
    internal static double LetterRate(float[] d, IReadOnlyList<int> ids, int start, double? target)
    {
        var letters = new List<int>();
        for (var i = start; i < ids.Count; i++)
            if (ids[i] < Letters.IsLetter.Length && Letters.IsLetter[ids[i]])
                letters.Add(i);

        // A span without letters yields rate 0 and leaves d unchanged, even when a target is
        // given.
        if (letters.Count == 0)
            return 0;

        // Durations are floored at 0.5 before the median, and any letter longer than 3× the median
        // is cut down to 3× the median. One stretched letter then barely moves the rate.
        var raw = letters.Select(i => Math.Max(d[i], 0.5f)).ToArray();
        var sorted = raw.OrderBy(v => v).ToArray();
        var median = sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
        for (var k = 0; k < raw.Length; k++)
            raw[k] = (float)Math.Min(raw[k], 3 * median);

        // Letters per hundred units. Ten letters lasting 250 units in total give 10 / 2.5 = 4.
        var rate = letters.Count / (raw.Sum(v => (double)v) / 100.0);
        if (target is > 0)
        {
            // Multiplies the floored and capped letter durations by rate / target. A target twice
            // the rate halves them. The pauses between letters keep their values.
            var s = (float)(rate / target.Value);
            for (var k = 0; k < letters.Count; k++)
                d[letters[k]] = raw[k] * s;
            rate = target.Value;
        }

        return rate;
    }

    /// <summary>
    /// Speaks one sentence. Language is the dataset code (0 German); speed is clamped to
    /// 0.7 to 1.6.
    /// </summary>
    public float[] Synthesize(string sentence, int language, VoiceConditioning v, double speed,
        int seed, CancellationToken ct, SentenceTimings? timings = null, double pauseScale = 1.0,
        double expressiveness = 1.0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var total = Stopwatch.StartNew();

        timings ??= new SentenceTimings();

        var (ids, lang) = Letters.Encode((_o.LeadingPause ? ". " : "") + sentence, language);
        var body = sentence;
        // Empty text or text without any letters yields empty audio before any model runs.
        if (ids.Count == 0 || !ids.Any(i => Letters.IsLetter[i]))
            return [];
        speed = Math.Clamp(speed, 0.7, 1.6);
        timings.Letters = ids.Count;

        var sw = Stopwatch.StartNew();
        var (tokens, seconds) = Durations(ids, lang, v, speed, ct, pauseScale);
        var plan = _o.Intonation && expressiveness > 0 ? ProsodyPlanner.Plan(body) : null;
        var words = plan is null ? null : MapWords(plan, ids);
        if (plan is not null && words is not null)
            Lengthen(seconds, ids, plan, words, expressiveness);
        timings.TextMs = sw.Elapsed.TotalMilliseconds;

        var first = v.PrefixFrames;
        // With RetryBroken a second attempt is made with seed + 1 when the first one is judged
        // broken. The last attempt is always kept.
        var attempts = _o.RetryBroken ? 2 : 1;
        var audio = Array.Empty<float>();
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            timings.Attempts = attempt + 1;

            sw.Restart();
            var (z, frames, keep, gpu) = Generate(tokens, seconds, v, seed + attempt, ct, timings);
            timings.DitMs += sw.Elapsed.TotalMilliseconds;

            sw.Restart();
            var wave = Decode(z, frames, v, gpu, ct);
            timings.DecoderMs += sw.Elapsed.TotalMilliseconds;

            // Decoded samples of the lead-in frames are dropped. End also stops before any padding
            // frames of a larger bucket.
            var lead = Math.Min(first, _c.DecoderLeadInFrames) * _c.SamplesPerFrame;
            var end = Math.Min(wave.Length, lead + keep * _c.SamplesPerFrame);
            if (attempt + 1 < attempts
                && Dsp.Broken(wave.AsSpan(lead, end - lead), z.AsSpan(0, keep * _c.LatentDim)) is var bad
                && bad.Length > 0)
                continue; // retry with another noise draw

            sw.Restart();
            Dsp.LowShelf(wave.AsSpan(0, end), _c.LowShelfDb, _c.LowShelfHz);

            var start = lead;
            if (_o.LeadingPause)
            {
                var onset = Dsp.FindOnset(wave.AsSpan(lead, end - lead), 0.01f);
                // Starts 15 ms before the detected speech onset, so the added leading pause is cut
                // away without clipping the first sound.
                start = lead + Math.Max(0, onset - _c.SampleRate * 15 / 1000);
            }

            audio = wave[start..end];
            if (plan is not null && words is not null)
                audio = Intonation.Apply(audio, _c.SampleRate, plan, Spans(seconds, ids, words, start - lead), expressiveness);
            if (_o.TightenSilence)
            {
                var terminal = sentence.Contains('…') || sentence.Contains("...", StringComparison.Ordinal);
                // The longest pause allowed is 240 units times pauseScale, times 1.7 after an
                // ellipsis, and is always kept between 150 and 650.
                audio = Dsp.TightenSilence(audio, _c.SampleRate, Math.Clamp(240 * pauseScale * (terminal ? 1.7 : 1.0), 150, 650));
            }
            Dsp.LimitPeak(audio, _c.Peak);

            // A 5 ms linear fade-in (SampleRate / 200 samples) takes the click off the cut.
            var fade = Math.Min(audio.Length, _c.SampleRate / 200);
            for (var i = 0; i < fade; i++)
                audio[i] *= i / (float)fade;

            timings.PostMs = sw.Elapsed.TotalMilliseconds;
            timings.Frames = keep;
            break;
        }

        timings.TotalMs = total.Elapsed.TotalMilliseconds;
        timings.AudioMs = audio.Length * 1000.0 / _c.SampleRate;
        return audio;
    }

    /// <summary>
    /// Words as backend tokens. Sentences may be spoken with a leading pause, so the tokens
    /// carry two tokens for it that the text itself never had; anything the tokenizer and the
    /// sentence fail to agree about disables the contour.
    /// </summary>
    private Dictionary<int, List<int>>? MapWords(ProsodyPlan plan, List<int> ids)
    {
        var groups = new List<List<int>>();
        var group = new List<int>();
        // Skips the two tokens of the leading ". " so groups line up with the words of the
        // sentence.
        for (var i = _o.LeadingPause ? 2 : 0; i < ids.Count; i++)
        {
            if (ids[i] == SpaceId)
            {
                if (group.Count > 0)
                {
                    groups.Add(group);
                    group = [];
                }
            }
            else
            {
                group.Add(i);
            }
        }
        if (group.Count > 0)
            groups.Add(group);

        var visible = Enumerable.Range(0, plan.Words.Length)
            .Where(i => Letters.Normalize(plan.Words[i]).Length > 0).ToList();
        // Any disagreement in word count turns the contour off for the whole sentence; it is never
        // applied in part.
        if (visible.Count != groups.Count)
            return null;

        var map = new Dictionary<int, List<int>>();
        for (var i = 0; i < visible.Count; i++)
            map[visible[i]] = groups[i];
        return map;
    }

    /// <summary>
    /// Where the word stresses: the first vowel (and a vowel right after it) past a German
    /// unstressed prefix, else the first vowel at all, else the whole word.
    /// </summary>
    private static (int First, int Last) StressTokens(List<int> tokens, List<int> ids)
    {
        const string letters = Letters.Charset;
        var word = new string(tokens.Select(t => ids[t] >= 1 && ids[t] <= letters.Length ? letters[ids[t] - 1] : '?').ToArray());
        static bool Vowel(char c) => "aeiouäöüy".IndexOf(c) >= 0;
        var skip = 0;
        foreach (var prefix in (string[])["zer", "ver", "emp", "ent", "be", "ge"])
            if (word.StartsWith(prefix, StringComparison.Ordinal) && word.Length >= prefix.Length + 3)
            {
                skip = prefix.Length;
                break;
            }

        // The second round searches from the start when no vowel follows the prefix.
        for (var round = 0; round < 2; round++)
        {
            for (var i = round == 0 ? skip : 0; i < word.Length; i++)
                if (Vowel(word[i]))
                {
                    var j = i + 1 < word.Length && Vowel(word[i + 1]) ? i + 1 : i;
                    return (tokens[i], tokens[j]);
                }
        }

        return (tokens[0], tokens[^1]);
    }

    /// <summary>
    /// The spoken correlates of stress: the tokens of the stressed syllable stretch.
    /// </summary>
    private static void Lengthen(float[] d, List<int> ids, ProsodyPlan plan, Dictionary<int, List<int>> words, double expressiveness)
    {
        // The main accent stretches by up to 35 %, other accents by 15 %, both scaled by the
        // expressiveness; a sentence with no accented word stays completely neutral.
        void Stretch(int word, double factor)
        {
            if (!words.TryGetValue(word, out var tokens))
                return;
            var (first, last) = StressTokens(tokens, ids);
            for (var t = first; t <= last; t++)
                d[t + 1] *= (float)factor;
        }

        // Expressiveness is clamped to 0 to 1.6, so the main accent stretches at most 1 + 0.35 ×
        // 1.6 = 1.56.
        var e = Math.Clamp(expressiveness, 0, 1.6);
        foreach (var accent in plan.Accents)
            Stretch(accent, accent == plan.Main ? 1 + 0.35 * e : 1 + 0.15 * e);

        switch (plan.Kind)
        {
            case SentenceKind.Question:
            case SentenceKind.Exclamation:
                // Questions and exclamations also stretch the last mapped word, but only when it
                // is not already accented.
                if (words.Count > 0 && !plan.Accents.Contains(words.Keys.Max()))
                    Stretch(words.Keys.Max(), 1 + 0.15 * e);
                break;
        }
    }

    /// <summary>
    /// Sample positions of each mapped word in the final audio: the word, its stressed
    /// syllable and its last vowel, relative to the cut at the start.
    /// </summary>
    private Dictionary<int, Intonation.WordSpan> Spans(float[] d, List<int> ids, Dictionary<int, List<int>> words, int cut)
    {
        var cum = new double[d.Length + 1];
        for (var i = 0; i < d.Length; i++)
            cum[i + 1] = cum[i] + d[i];
        var spu = (double)_c.SamplesPerFrame / _c.DurationUnitsPerFrame;
        // Converts a duration slot index into a sample offset in the trimmed audio. The prefix
        // slot d[0] is removed first, then the samples cut from the start. An index of token + 1
        // marks where the token begins, and token + 2 marks where it ends.
        int S(int dIndex) => (int)Math.Round((cum[Math.Min(dIndex, d.Length)] - d[0]) * spu) - cut;
        bool Core(int t) => ids[t] >= 1 && ids[t] <= Letters.Charset.Length && "aeiouäöüy".IndexOf(Letters.Charset[ids[t] - 1]) >= 0;

        var spans = new Dictionary<int, Intonation.WordSpan>();
        foreach (var (word, tokens) in words)
        {
            var (first, last) = StressTokens(tokens, ids);
            // The nucleus is the last vowel of the word. A word without vowels uses the end of its
            // stressed span instead.
            var nucleus = tokens.LastOrDefault(Core, last);
            spans[word] = new Intonation.WordSpan(
                S(tokens[0] + 1), S(tokens[^1] + 2), S(first + 1), S(last + 2), S(nucleus + 2));
        }
        return spans;
    }

    // --- duration predictor ---

    /// <param name="run">
    /// Run options passed to the session. Must not be the engine's own <c>_run</c> because
    /// cancellation terminates the engine's shared options.
    /// </param>
    private (float[] Tokens, float[] Seconds) Durations(List<int> ids, List<int> lang, VoiceConditioning v,
        double speed, CancellationToken ct, double pauseScale = 1.0, RunOptions? run = null)
    {
        var n = ids.Count + 1;
        var inIds = new long[n];
        var inLang = new long[n];
        var inMask = new bool[n];
        // Slot 0 has id 0 and mask false, so its duration is 0 until it is overwritten with the
        // prefix length. It only borrows the first token's language.
        inLang[0] = lang[0]; // the language of the first token
        for (var i = 0; i < ids.Count; i++)
        {
            inIds[i + 1] = ids[i];
            inLang[i + 1] = lang[i];
            inMask[i + 1] = true;
        }

        using var inIdsV = OrtValue.CreateTensorValueFromMemory(inIds, [1, n]);
        using var inLangV = OrtValue.CreateTensorValueFromMemory(inLang, [1, n]);
        using var inMaskV = OrtValue.CreateTensorValueFromMemory(inMask, [1, n]);
        using var inVectorV = OrtValue.CreateTensorValueFromMemory(v.Vector, [1, v.Vector.Length]);

        ct.ThrowIfCancellationRequested();
        using var outs = _cpu["text"].Run(run ?? _run, ["text_ids", "language", "text_mask", "voice_vector"],
            [inIdsV, inLangV, inMaskV, inVectorV], ["text_features", "log_durations"]);

        var tokens = outs[0].GetTensorDataAsSpan<float>().ToArray();
        var log = outs[1].GetTensorDataAsSpan<float>();
        var d = new float[n];
        for (var i = 0; i < n; i++)
            d[i] = (inMask[i] ? Math.Min(MathF.Exp(log[i]), _c.MaxDurationUnits) : 0) / (float)speed;

        // Rescales the letter durations to this voice's calibrated rate at this speed.
        if (_o.UniformRate && v.Rate > 0)
        {
            // Prepends a dummy id so the indices line up with d. Start 1 then skips the prefix
            // slot.
            var texts = new List<int>(n) { 0 };
            texts.AddRange(ids);
            LetterRate(d, texts, 1, v.Rate * speed);
        }

        // Scales only the pauses, clamped to 0.4 to 2.0; the leading pause stays untouched.
        if (Math.Abs(pauseScale - 1) > 0.01)
        {
            var scale = (float)Math.Clamp(pauseScale, 0.4, 2.0);
            // With a leading pause, slots 1 and 2 hold the ". " that was added in front, so pause
            // scaling starts at 3.
            for (var i = _o.LeadingPause ? 3 : 1; i < n; i++)
                if (inIds[i] < Letters.IsPause.Length && Letters.IsPause[inIds[i]])
                    d[i] *= scale;
        }

        if (_o.TightenSilence && n > 1 && inIds[n - 1] < Letters.IsPause.Length && Letters.IsPause[inIds[n - 1]])
            d[n - 1] = Math.Min(d[n - 1], FinalPauseUnits);

        // Caps the pause of the leading ". ".
        if (_o.LeadingPauseUnits > 0 && _o.LeadingPause && n > 2)
            d[2] = Math.Min(d[2], _o.LeadingPauseUnits);

        // The first slot covers the voice prefix frames.
        d[0] = _c.DurationUnitsPerFrame * v.PrefixFrames;
        return (tokens, d);
    }

    /// <summary>Spreads each token feature over its predicted duration, weighted by overlap per frame.</summary>
    internal static float[] Upsample(float[] h, float[] d, int first, int frames, int units, int dim = 512)
    {
        var count = d.Length;
        var cum = new float[count];
        var start = new float[count];
        var total = 0f;
        for (var t = 0; t < count; t++)
        {
            total += d[t];
            cum[t] = total;
            start[t] = total - d[t];
        }

        var rows = frames - first;
        var c = new float[rows * dim];
        var idx = 0;
        for (var k = 0; k < rows; k++)
        {
            var a = (first + k) * (float)units;
            var b = a + units;
            // Frames move forward, so idx never goes back. Tokens that ended before this frame are
            // skipped for good.
            while (idx < count && cum[idx] <= a)
                idx++;
            for (var t = idx; t < count && start[t] < b; t++)
            {
                var overlap = Math.Min(cum[t], b) - Math.Max(start[t], a);
                if (overlap <= 0)
                    continue;
                // The overlap is a fraction of one frame. A token fully inside the frame adds its
                // whole feature vector.
                overlap /= units;
                var source = h.AsSpan(t * dim, dim);
                var target = c.AsSpan(k * dim, dim);
                for (var f = 0; f < dim; f++)
                    target[f] += source[f] * overlap;
            }
        }

        return c;
    }

    /// <summary>
    /// Flow matching with the prefix KV cache: one velocity pass per step of the configured
    /// schedule, fresh noise mixed in between steps. Each sentence draws its noise from seed.
    /// </summary>
    private (float[] Z, int Frames, int Keep, bool Gpu) Generate(float[] h, float[] d0, VoiceConditioning v, int seed,
        CancellationToken ct, SentenceTimings timings)
    {
        var first = v.PrefixFrames;
        var unit = _c.DurationUnitsPerFrame;
        float total = 0;
        foreach (var value in d0)
            total += value;
        // Rounds up so the frames cover every duration unit. The first PrefixFrames of them belong
        // to the voice prefix, so only keep = frames - first are new.
        var frames = (int)Math.Ceiling(total / unit);
        var keep = frames - first;

        // A larger bucket pads the last duration so the frames fill it; keep marks the real ones.
        var d = d0;
        var dit = _cpu["dit_step"];
        var fast = false;
        timings.Device = "cpu";
        timings.Bucket = keep;
        // The DirectML graphs are built for exactly GpuBuckets.Prefix prefix frames, so a voice
        // with any other prefix length always runs on the CPU.
        if (_gpu is not null && first == GpuBuckets.Prefix)
        {
            // Picks the smallest bucket that holds keep. FirstOrDefault yields 0 past the largest
            // bucket (400), which falls back to the CPU.
            var bucket = FrameBuckets.FirstOrDefault(b => b >= keep);
            if (bucket > 0 && _gpu.TryGet("dit_step", bucket) is { } gpu && _gpu.TryGet("decoder", bucket) is not null)
            {
                if (bucket > keep)
                {
                    d = (float[])d0.Clone();
                    // Stretches the last duration so the padded total becomes unit * (first +
                    // bucket) - 0.5, whose ceiling is exactly first + bucket frames. With unit 10,
                    // first 125, bucket 96 and total 2000, the new total is 2209.5, and
                    // ceil(220.95) gives 221 = 125 + 96.
                    d[^1] += unit * (first + bucket) - 0.5f - total;
                    frames = first + bucket;
                }
                dit = gpu;
                fast = true;
                timings.Device = "directml";
                timings.Bucket = bucket;
            }
            else
            {
                timings.Device = _gpu.Error is null ? "cpu (gpu warming up)" : "cpu (gpu failed)";
            }
        }

        var n = frames - first;

        var cond = Upsample(h, d, first, frames, unit); // [n, 512]
        var rng = new GaussianRandom(seed);

        var size = n * _c.LatentDim;
        var z = rng.Next(size);
        var next = new float[size];
        var flow = new float[1];

        using var condV = OrtValue.CreateTensorValueFromMemory(cond, [1, n, 512]);
        using var tokensV = OrtValue.CreateTensorValueFromMemory(v.Tokens, [1, 32, 768]);
        using var vectorV = OrtValue.CreateTensorValueFromMemory(v.Vector, [1, 768]);
        using var cacheV = OrtValue.CreateTensorValueFromMemory(v.Cache, v.CacheShape(_c));

        for (var step = 0; step < _c.Times.Length; step++)
        {
            ct.ThrowIfCancellationRequested();
            var t = _c.Times[step];
            flow[0] = t;

            using var xV = OrtValue.CreateTensorValueFromMemory(z, [1, n, _c.LatentDim]);
            using var flowV = OrtValue.CreateTensorValueFromMemory(flow, [1]);
            using var outs = dit.Run(_run, ["x", "t", "frame_cond", "voice_tokens", "voice_vector", "voice_cache"],
                [xV, flowV, condV, tokensV, vectorV, cacheV], ["velocity"]);

            var dt = outs[0].GetTensorDataAsSpan<float>();
            // Extrapolates straight from t to 1 along the predicted velocity, giving a clean
            // estimate of the target latents.
            var step2 = 1f - t;
            for (var i = 0; i < size; i++)
                next[i] = z[i] + step2 * dt[i];

            // The last step adds no noise. Every earlier step draws fresh noise and blends it with
            // the estimate at the next time u, so larger u keeps more of the estimate.
            if (step + 1 < _c.Times.Length)
            {
                var u = _c.Times[step + 1];
                var noise = rng.Next(size);
                for (var i = 0; i < size; i++)
                    z[i] = (1 - u) * noise[i] + u * next[i];
            }
        }

        // Returns the last Euler estimate, not the re-noised z. Keep is capped at n so callers
        // only read the real frames, never the padding frames of a larger bucket.
        return (next, n, Math.Min(keep, n), fast);
    }

    // --- decoder ---

    private float[] Decode(float[] z, int newFrames, VoiceConditioning v, bool gpu, CancellationToken ct)
    {
        var lead = v.LeadIn.Length / _c.LatentDim;

        // The lead-in latents of the voice prompt go first so the decoder continues it.
        var frames = lead + newFrames;
        var latents = new float[frames * _c.LatentDim];
        v.LeadIn.CopyTo(latents, 0);
        z.AsSpan(0, newFrames * _c.LatentDim).CopyTo(latents.AsSpan(v.LeadIn.Length));

        // On the GPU path newFrames equals the chosen bucket, because Generate padded the frames
        // to it. The decoder graph of that same bucket was checked to exist before fast was set.
        var dec = gpu ? _gpu!.TryGet("decoder", newFrames)! : _cpu["decoder"];

        ct.ThrowIfCancellationRequested();
        using var inLatents = OrtValue.CreateTensorValueFromMemory(latents, [1, frames, _c.LatentDim]);
        using var outs = dec.Run(_run, ["latents"], [inLatents], ["waveform"]);
        return outs[0].GetTensorDataAsSpan<float>().ToArray();
    }

    // --- DirectML buckets ---

    /// <summary>
    /// Bucketed DirectML sessions of the dit_step and decoder graphs, with the prefix state
    /// fixed at <see cref="Prefix"/> frames. The first bucket is built synchronously by the
    /// engine; the others are compiled in the background, smallest first, so the next
    /// sentence already uses them.
    /// </summary>
    private sealed class GpuBuckets : IDisposable
    {
        public const int Prefix = 125;

        private readonly string _dir;
        private readonly int _deviceId;
        private readonly ArticulinoConfig _c;
        private Thread? _thread;
        private readonly ConcurrentDictionary<(string Graph, int Bucket), InferenceSession> _ready = new();
        private readonly CancellationTokenSource _cts = new();

        public GpuBuckets(string dir, int deviceId, ArticulinoConfig c) => (_dir, _deviceId, _c) = (dir, deviceId, c);

        public string? Error { get; private set; }

        /// <summary>
        /// A bucket only counts as ready when both its dit_step and its decoder graph exist.
        /// </summary>
        public int ReadyCount => ArticulinoEngine.FrameBuckets.Count(b => _ready.ContainsKey(("dit_step", b)) && _ready.ContainsKey(("decoder", b)));

        /// <summary>The graph for a bucket, or null while warming up and after a failure.</summary>
        public InferenceSession? TryGet(string graph, int bucket) =>
            Error is null && _ready.TryGetValue((graph, bucket), out var s) ? s : null;

        /// <summary>Builds the smallest bucket pair synchronously to prove the setup works.</summary>
        public void ProbeFirstBucket()
        {
            Build("dit_step", ArticulinoEngine.FrameBuckets[0]);
            Build("decoder", ArticulinoEngine.FrameBuckets[0]);
        }

        public void StartWarmup()
        {
            _thread = new Thread(() =>
            {
                try
                {
                    foreach (var bucket in ArticulinoEngine.FrameBuckets.Skip(1))
                    {
                        if (_cts.IsCancellationRequested)
                            return;

                        Build("dit_step", bucket);
                        Build("decoder", bucket);
                    }
                }
                catch (Exception e) when (!_cts.IsCancellationRequested)
                {
                    Error = e.Message;
                }
            }) { IsBackground = true, Name = "Quavefen DirectML warm-up", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        private void Build(string graph, int bucket)
        {
            using var opts = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                EnableMemoryPattern = false,
            };
            opts.DisablePerSessionThreads();
            opts.AppendExecutionProvider_DML(_deviceId);

            var session = new InferenceSession(Path.Combine(_dir, graph + ".onnx"), opts);
            using var run = new RunOptions();
            if (graph == "dit_step")
            {
                using var x = OrtValue.CreateTensorValueFromMemory(new float[bucket * 96], [1, bucket, 96]);
                using var flow = OrtValue.CreateTensorValueFromMemory(new float[1], [1]);
                using var cond = OrtValue.CreateTensorValueFromMemory(new float[bucket * 512], [1, bucket, 512]);
                using var tokens = OrtValue.CreateTensorValueFromMemory(new float[32 * 768], [1, 32, 768]);
                using var vector = OrtValue.CreateTensorValueFromMemory(new float[768], [1, 768]);
                using var cache = OrtValue.CreateTensorValueFromMemory(new float[_c.Layers * 2 * _c.Heads * Prefix * _c.HeadDim],
                    [_c.Layers, 2, 1, _c.Heads, Prefix, _c.HeadDim]);
                using var outs = session.Run(run, ["x", "t", "frame_cond", "voice_tokens", "voice_vector", "voice_cache"],
                    [x, flow, cond, tokens, vector, cache], ["velocity"]);
            }
            else
            {
                var frames = bucket + _c.DecoderLeadInFrames;
                using var latents = OrtValue.CreateTensorValueFromMemory(new float[frames * 96], [1, frames, 96]);
                using var outs = session.Run(run, ["latents"], [latents], ["waveform"]);
            }

            // A session is registered only after a warm run succeeds, so TryGet never hands out a
            // session that has not run.
            _ready[(graph, bucket)] = session;
        }

        public void Dispose()
        {
            _cts.Cancel();
            // Waits at most ten seconds for a compile in progress before the ready sessions are
            // disposed.
            _thread?.Join(10_000);
            foreach (var s in _ready.Values)
                s.Dispose();
            _ready.Clear();
        }
    }

    // --- engine controls ---

    public void Cancel() => _run.Terminate = true;

    public void ResetCancel() => _run.Terminate = false;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _gpu?.Dispose();
        foreach (var session in _cpu.Values)
            session.Dispose();
        _run.Dispose();
    }
}
