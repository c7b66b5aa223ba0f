/*
 * Turns a request's text into 24 kHz speech in a cloned voice by chaining four ONNX sessions.
 * Synthesize holds a lock for the whole call. It prepares the text, then fetches the conditioning
 * for the request's voice and pitch; the encoder runs only the first time a key is seen. Generate
 * picks speech tokens greedily from the language model, feeding its key/value cache back each
 * step. Decode turns the reference tokens plus the new tokens into a waveform and cuts off the
 * reference part, and the result is then peak-limited. Takes after the first use a fixed
 * exaggeration of 0.5 and a stronger repetition penalty.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Quavefen.Core.Speech;
using Quavefen.Core.Text;
using Quavefen.Tts.Articulino;

namespace Quavefen.Tts.Offline;

/// <summary>
/// Der Engine "chatterbox": lokal, klont eine Stimme aus Referenzaudio. Vier ONNX-Modelle
/// zusammengesetzt: Sprachencoder → Token-Einbettung → 30-Schichten-Sprachmodell →
/// Stimmen-Decoder. Der Decoder liefert fertige 24 kHz Samples, man muß nur noch den Peak
/// begrenzen. Greedy-Dekodierung; der Repetition-Penalty steigt je weiterem Take um 0.1.
/// </summary>
public sealed class ChatterboxEngine : IOfflineEngine
{
    public const int Rate = 24000;
    /// <summary>
    /// Used both in the token budget and in the samples-per-token trim: 24000 / 25 = 960 samples
    /// per token.
    /// </summary>
    public const int TokensPerSecond = 25;
    private const int Layers = 30;
    private const int Heads = 16;
    private const int HeadDim = 64;
    /// <summary>
    /// Width of one logits row, so the row for position p starts at p * Vocab.
    /// </summary>
    private const int Vocab = 8194;
    private const int Hidden = 1024;
    private const float RepetitionPenalty = 1.2f;

    private readonly InferenceSession _encoder, _embed, _lm, _decoder;
    private readonly ChatterboxTokenizer _tokenizer;
    private readonly CloneReferences _references;
    /// <summary>
    /// Keyed by voice and pitch, so the encoder runs once per pair and the result is reused by
    /// every later take.
    /// </summary>
    private readonly ConcurrentDictionary<string, Conditioning> _conditioning = new();
    /// <summary>
    /// Both lists are built in the same layer order (key, then value). Output i + 1 of the language
    /// model therefore feeds input name i on the next step.
    /// </summary>
    private readonly string[] _pastNames, _lmOutputs;
    /// <summary>
    /// Serialises Synthesize and Dispose, so the sessions are never disposed while a run is in
    /// progress.
    /// </summary>
    private readonly object _gate = new();

    public string Id => "chatterbox";
    public static string Key => "chatterbox-ml-q4@" + OfflineManifests.Chatterbox.Revision[..8];
    public string ModelKey => Key;
    public string Device { get; }
    public int SampleRate => Rate;
    public bool Varies => false;

    public ChatterboxEngine(string modelRoot, CloneReferences references, bool gpu, int deviceId = 0)
    {
        _references = references;
        _tokenizer = ChatterboxTokenizer.Embedded();
        var dir = Path.Combine(modelRoot, "onnx");
        // The options are disposed at the end of the constructor. The embedding and language-model
        // sessions always run on CPU; only the encoder and decoder move to DirectML.
        using var cpu = OfflineOnnx.Cpu();
        _embed = new InferenceSession(Path.Combine(dir, "embed_tokens.onnx"), cpu);
        _lm = new InferenceSession(Path.Combine(dir, "language_model_q4.onnx"), cpu);
        if (gpu)
        {
            using var opts = OfflineOnnx.DirectMl(deviceId);
            _encoder = new InferenceSession(Path.Combine(dir, "speech_encoder.onnx"), opts);
            _decoder = new InferenceSession(Path.Combine(dir, "conditional_decoder.onnx"), opts);
            Device = "directml";
        }
        else
        {
            _encoder = new InferenceSession(Path.Combine(dir, "speech_encoder.onnx"), cpu);
            _decoder = new InferenceSession(Path.Combine(dir, "conditional_decoder.onnx"), cpu);
            Device = "cpu";
        }
        _pastNames = Enumerable.Range(0, Layers).SelectMany(l =>
            new[] { $"past_key_values.{l}.key", $"past_key_values.{l}.value" }).ToArray();
        _lmOutputs = new[] { "logits" }.Concat(Enumerable.Range(0, Layers).SelectMany(l =>
            new[] { $"present.{l}.key", $"present.{l}.value" })).ToArray();
    }

    /// <summary>Betonung nach Sprechstil und Intensität, begrenzt auf 0.3 bis 0.9.</summary>
    public static float ExaggerationFor(SpeechStyle style, double intensity) => (float)Math.Clamp(style switch
    {
        SpeechStyle.Excited => 0.5 + 0.4 * intensity,
        SpeechStyle.Happy => 0.5 + 0.3 * intensity,
        SpeechStyle.Emphatic => 0.5 + 0.3 * intensity,
        SpeechStyle.Calm => 0.5 - 0.15 * intensity,
        SpeechStyle.Serious => 0.5 - 0.1 * intensity,
        SpeechStyle.Fearful => 0.4,
        _ => 0.5,
    }, 0.3, 0.9);

    /// <summary>Generierungs-Budget. 3.2 Token je Buchstabe plus 25, oder mit Ziel das 1.7-fache
    /// der Tokens der Zieldauer plus 15 — der größere Wert, Untergrenze 40, Obergrenze 1000.</summary>
    public static int MaxTokens(string text, double? targetMs)
    {
        // With 10 letters and a 2000 ms target, fromText is 57 and fromTarget is 2 * 25 * 1.7 + 15
        // = 100, so the budget is 100. With 3 letters and no target, 34.6 is raised to 40.
        var fromText = TextNorm.CountLetters(text) * 3.2 + 25;
        var fromTarget = targetMs is { } ms ? ms / 1000.0 * TokensPerSecond * 1.7 + 15 : 0;
        return (int)Math.Clamp(Math.Max(fromText, fromTarget), 40, 1000);
    }

    public OfflineTake Synthesize(OfflineRequest r, int take, CancellationToken ct)
    {
        lock (_gate)
        {
            var sw = Stopwatch.StartNew();
            // Any language other than "en" is treated as German.
            var lang = r.Language == "en" ? "en" : "de";
            var text = string.Join(" ", SpeechText.Prepare(r.Text, lang));
            // Returns without running a model and reports 0 ms.
            if (text.Length == 0)
                return new OfflineTake(Array.Empty<float>(), 0, "kein sprechbarer Text");

            var cond = ConditioningFor(r);
            // Take 0 follows the style; retries use a neutral 0.5 and a penalty of 1.2 + 0.1 *
            // take, so take 2 uses 1.4.
            var exaggeration = take == 0 ? ExaggerationFor(r.Style, r.Intensity) : 0.5f;
            var penalty = RepetitionPenalty + 0.1f * take;
            var tokens = Generate("[" + lang + "]" + text, cond, exaggeration, penalty,
                MaxTokens(text, r.TargetMs), ct);
            // Clean strips every id from 6561 upward, so a run that emits the stop token first
            // leaves nothing to decode.
            if (tokens.Generated.Count == 0)
                return new OfflineTake(Array.Empty<float>(), sw.Elapsed.TotalMilliseconds,
                    "keine Sprache erzeugt");

            var samples = Decode(cond, tokens.Generated);
            Dsp.LimitPeak(samples, 0.95f);
            // A note is set whenever generation stopped without the stop token, either because the
            // budget ran out or because Stuck fired.
            var note = tokens.Finished ? null
                : FormattableString.Invariant($"Generierung nach {tokens.Generated.Count} Tokens abgebrochen (läuft davon)");
            return new OfflineTake(samples, sw.Elapsed.TotalMilliseconds, note);
        }
    }

    private Conditioning ConditioningFor(OfflineRequest r) =>
        _conditioning.GetOrAdd(CloneReferences.Key(r.Voice, r.PitchSemitones), _ =>
        {
            var audio = _references.Get(r.Voice, r.PitchSemitones);
            using var input = OrtValue.CreateTensorValueFromMemory(audio, [1, audio.Length]);
            using var options = new RunOptions();
            using var run = _encoder.Run(options, ["audio_values"], [input],
                ["audio_features", "audio_tokens", "speaker_embeddings", "speaker_features"]);
            var features = run[0];
            // The frame count of the features. Generate needs it as the length of the prefix
            // placed before the text.
            var featureFrames = (int)features.GetTensorTypeAndShape().Shape[1];
            return new Conditioning(
                features.GetTensorDataAsSpan<float>().ToArray(), featureFrames,
                run[1].GetTensorDataAsSpan<long>().ToArray(),
                run[2].GetTensorDataAsSpan<float>().ToArray(),
                run[3].GetTensorDataAsSpan<float>().ToArray(),
                run[3].GetTensorTypeAndShape().Shape);
        });

    private (List<long> Generated, bool Finished) Generate(string taggedText, Conditioning cond,
        float exaggeration, float penalty, int maxTokens, CancellationToken ct)
    {
        var textIds = _tokenizer.Encode(taggedText);
        // Positionsids: Sondertokens auf 0, die übrigen ab dem Start-Token gezählt.
        var positions = new long[textIds.Length];
        // If id 0 is special, it gets position 0, id 1 gets 0 and id 2 gets 1. This count is
        // offset by one from the index.
        for (var i = 0; i < textIds.Length; i++) positions[i] = textIds[i] >= 6561 ? 0 : i - 1;

        // The start token counts as seen, so PickNext penalises it like any other token already
        // emitted.
        var generated = new List<long> { 6561 }; // Start der Sprache
        var seen = new HashSet<long> { 6561 };
        using var run = new RunOptions();
        // One tensor is shared by every Embed call of this generation.
        using var exag = OrtValue.CreateTensorValueFromMemory(new[] { exaggeration }, [1]);
        IDisposableReadOnlyCollection<OrtValue>? past = null;
        var initialPast = new List<OrtValue>();
        try
        {
            // Die Referenzmerkmale vor die Texteinbettung gesetzt.
            var startEmbeds = Embed(run, textIds, positions, exag);
            // The prefix is fed as [1, total, Hidden], so Features must hold exactly FeatureFrames
            // * Hidden floats.
            var embeds = new float[cond.Features.Length + startEmbeds.Length];
            cond.Features.CopyTo(embeds, 0);
            startEmbeds.CopyTo(embeds, cond.Features.Length);
            var total = cond.FeatureFrames + textIds.Length;
            // Cache tensors with sequence length 0 stand in for the missing cache on the first
            // pass.
            foreach (var _ in _pastNames)
                initialPast.Add(OrtValue.CreateAllocatedTensorValue(OrtAllocator.DefaultInstance,
                    TensorElementType.Float, [1, Heads, 0, HeadDim]));
            var embedding = embeds;

            // This is the number of embedding rows fed this step: the whole prefix first, then one
            // token each step.
            var consumed = total; // die initial verbrauchten Schritte
            for (var step = 0; step < maxTokens; step++)
            {
                ct.ThrowIfCancellationRequested();
                // The mask covers the cache plus the new rows and grows by one each step.
                var mask = new long[total];
                Array.Fill(mask, 1L);
                using var emb = OrtValue.CreateTensorValueFromMemory(embedding, [1, consumed, Hidden]);
                using var mask1 = OrtValue.CreateTensorValueFromMemory(mask, [1, total]);
                var inputs = new List<OrtValue>(2 + _pastNames.Length) { emb, mask1 };
                if (past is null) inputs.AddRange(initialPast);
                else for (var i = 1; i < past.Count; i++) inputs.Add(past[i]);
                var next = _lm.Run(run, ["inputs_embeds", "attention_mask", .. _pastNames],
                    inputs, _lmOutputs);
                // The old cache is disposed only after Run has used it as input.
                past?.Dispose();
                past = next;

                var logits = next[0].GetTensorDataAsSpan<float>();
                // Only the last fed position is scored: with consumed = 1 this is the slice
                // 0..8194.
                var token = PickNext(logits[((consumed - 1) * Vocab)..(consumed * Vocab)], seen, penalty);
                generated.Add(token);
                seen.Add(token);
                // 6562 ends generation and marks the result as finished.
                if (token == 6562) return (Clean(generated), true);
                if (Stuck(generated)) return (Clean(generated), false);

                // The first picked token gets position 1, the next 2, and so on.
                embedding = Embed(run, [token], [step + 1], exag);
                consumed = 1;
                total++;
            }
            return (Clean(generated), false);
        }
        finally
        {
            // Runs on cancellation and exceptions too, releasing the last cache and the empty
            // initial tensors.
            past?.Dispose();
            foreach (var o in initialPast) o.Dispose();
        }
    }

    private float[] Embed(RunOptions run, long[] ids, long[] positions, OrtValue exaggeration)
    {
        using var t = OrtValue.CreateTensorValueFromMemory(ids, [1, ids.Length]);
        using var p = OrtValue.CreateTensorValueFromMemory(positions, [1, positions.Length]);
        using var o = _embed.Run(run, ["input_ids", "position_ids", "exaggeration"], [t, p, exaggeration],
            ["inputs_embeds"]);
        return o[0].GetTensorDataAsSpan<float>().ToArray();
    }

    internal static long PickNext(ReadOnlySpan<float> logits, HashSet<long> seen, float penalty)
    {
        // Ties keep the lowest index because the comparison is strict; an empty span returns 0.
        var best = 0;
        var bestValue = float.NegativeInfinity;
        for (var i = 0; i < logits.Length; i++)
        {
            var v = logits[i];
            // The penalty always lowers a seen logit: with 1.2, 2.4 becomes 2.0 and -1 becomes
            // -1.2.
            if (seen.Contains(i)) v = v < 0 ? v * penalty : v / penalty;
            if (v > bestValue) { bestValue = v; best = i; }
        }
        return best;
    }

    internal static bool Stuck(List<long> generated) =>
        generated.Count >= 51 && generated[^1] is var last &&
        generated.Skip(generated.Count - 50).All(t => t == last);

    private static List<long> Clean(List<long> generated) =>
        generated.Where(t => t < 6561).ToList();

    private float[] Decode(Conditioning cond, List<long> tokens)
    {
        // The reference tokens go before the generated ones so the decoder continues in the
        // reference voice.
        var all = new long[cond.Tokens.Length + tokens.Count];
        cond.Tokens.CopyTo(all, 0);
        tokens.CopyTo(all, cond.Tokens.Length);
        using var speech = OrtValue.CreateTensorValueFromMemory(all, [1, all.Length]);
        using var embed = OrtValue.CreateTensorValueFromMemory(cond.SpeakerEmbedding,
            [1, cond.SpeakerEmbedding.Length]);
        using var features = OrtValue.CreateTensorValueFromMemory(cond.SpeakerFeatures, cond.SpeakerFeaturesShape);
        using var run = new RunOptions();
        using var o = _decoder.Run(run, ["speech_tokens", "speaker_embeddings", "speaker_features"],
            [speech, embed, features], ["waveform"]);
        var all32 = o[0].GetTensorDataAsSpan<float>();
        // Nur die Samples der erzeugten Tokens behalten, den Anteil der Referenz vorne abschneiden:
        // 25 Token je Sekunde, 24 kHz.
        var keep = (int)Math.Min(all32.Length, tokens.Count * 24000L / TokensPerSecond);
        return all32[^keep..].ToArray();
    }

    private sealed record Conditioning(float[] Features, int FeatureFrames, long[] Tokens,
        float[] SpeakerEmbedding, float[] SpeakerFeatures, long[] SpeakerFeaturesShape);

    public void Dispose()
    {
        // Waits for a running Synthesize before releasing the four sessions.
        lock (_gate)
        {
            _encoder.Dispose(); _embed.Dispose(); _lm.Dispose(); _decoder.Dispose();
        }
    }
}
