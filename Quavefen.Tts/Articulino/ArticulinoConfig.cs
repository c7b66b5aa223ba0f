/*
 * Holds the model's fixed numbers: audio rate and frame size, latent and attention shapes,
 * duration limits, the flow time schedule and post-processing levels. The initialisers apply when
 * the class is built directly. Load overwrites every property from a JSON file, taking the last
 * three audio settings from a nested postprocess object. ArticulinoEngine reads these values to
 * size tensors, cap durations and shape its output.
 */
using System.Text.Json;

namespace Quavefen.Tts.Articulino;

public sealed class ArticulinoConfig
{
    public int SampleRate { get; init; } = 24000;
    public int LatentDim { get; init; } = 96;
    public int SamplesPerFrame { get; init; } = 960;
    public int DurationUnitsPerFrame { get; init; } = 4;
    public int PrefixFrames { get; init; } = 125;
    public int DecoderLeadInFrames { get; init; } = 12;
    public double MaxVoiceSeconds { get; init; } = 8;
    public float MaxDurationUnits { get; init; } = 400f;
    /// <summary>
    /// Flow times, one velocity pass each; ArticulinoEngine.Generate advances by (1 - t) per pass
    /// and mixes fresh noise toward the next time.
    /// </summary>
    public float[] Times { get; init; } = [0f, 0.25f, 0.5f, 0.75f];
    public int Layers { get; init; } = 8;
    public int Heads { get; init; } = 6;
    public int HeadDim { get; init; } = 64;
    public double LowShelfDb { get; init; } = 2.0;
    public double LowShelfHz { get; init; } = 180.0;
    public float Peak { get; init; } = 0.95f;
    public string ModelName { get; init; } = "Articulino-DE-EN-Realtime-Stream-TTS";

    /// <summary>
    /// Whole frames of the voice limit, in samples: 8 s × 24000 = 192000, divided by 960 gives 200
    /// frames, times 960 gives 192000 again; a remainder below one frame is dropped.
    /// </summary>
    public int MaxVoiceSamples => (int)(MaxVoiceSeconds * SampleRate) / SamplesPerFrame * SamplesPerFrame;

    public static ArticulinoConfig Load(string path)
    {
        // GetProperty throws on any missing key, including the postprocess object, so the file
        // must name every setting.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var post = root.GetProperty("postprocess");
        return new ArticulinoConfig
        {
            SampleRate = root.GetProperty("sample_rate").GetInt32(),
            LatentDim = root.GetProperty("latent_dim").GetInt32(),
            SamplesPerFrame = root.GetProperty("samples_per_frame").GetInt32(),
            DurationUnitsPerFrame = root.GetProperty("duration_units_per_frame").GetInt32(),
            PrefixFrames = root.GetProperty("prefix_frames").GetInt32(),
            DecoderLeadInFrames = root.GetProperty("decoder_lead_in_frames").GetInt32(),
            MaxVoiceSeconds = root.GetProperty("max_voice_seconds").GetDouble(),
            MaxDurationUnits = (float)root.GetProperty("max_duration_units").GetDouble(),
            Times = root.GetProperty("times").EnumerateArray().Select(x => (float)x.GetDouble()).ToArray(),
            Layers = root.GetProperty("layers").GetInt32(),
            Heads = root.GetProperty("heads").GetInt32(),
            HeadDim = root.GetProperty("head_dim").GetInt32(),
            LowShelfDb = post.GetProperty("low_shelf_db").GetDouble(),
            LowShelfHz = post.GetProperty("low_shelf_hz").GetDouble(),
            Peak = (float)post.GetProperty("peak").GetDouble(),
            ModelName = root.GetProperty("model").GetString() ?? "Articulino",
        };
    }
}
