using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Quavefen.Core.Speech;
using Quavefen.Core.Voices;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Audio;

namespace Quavefen.Tts;

/// <summary>
/// The shipped voices (<c>voices.json</c> and a reference recording per voice) and their
/// conditioning: computed once per voice, pitch, style and graph set, then kept in memory and
/// in the cache folder.
/// </summary>
public sealed class VoiceBank
{
    private readonly string _voicesDir;
    private readonly string _cacheDir;
    private readonly ConcurrentDictionary<string, VoiceConditioning> _loaded = new();

    public VoiceCatalog Catalog { get; }

    public VoiceBank(string voicesDir, string cacheDir)
    {
        _voicesDir = voicesDir;
        _cacheDir = cacheDir;
        Catalog = VoiceCatalog.Load(Path.Combine(voicesDir, "voices.json"));
    }

    private static string KeyOf(VoiceProfile voice, double pitch, string graphsKey, SpeechStyle style) =>
        FormattableString.Invariant($"{voice.Id}|{voice.Reference}|p{pitch:0.0}|{style}|{graphsKey}");

    /// <summary>The conditioning if it is in memory already; never computes.</summary>
    public VoiceConditioning? TryGetLoaded(VoiceProfile voice, double pitch, string graphsKey, SpeechStyle style) =>
        _loaded.TryGetValue(KeyOf(voice, pitch, graphsKey, style), out var v) ? v : null;

    /// <summary>From memory, else from the cache folder, else computed by the engine from the
    /// voice's reference recording with the pitch and style applied, and cached.</summary>
    public VoiceConditioning Get(ArticulinoEngine engine, VoiceProfile voice, double pitch, string graphsKey, SpeechStyle style)
    {
        var key = KeyOf(voice, pitch, graphsKey, style);
        if (_loaded.TryGetValue(key, out var loaded)) return loaded;
        var file = Path.Combine(_cacheDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24].ToLowerInvariant() + ".voice");
        var vc = VoiceConditioning.TryLoad(file, key);
        if (vc is null)
        {
            var rate = engine.Config.SampleRate;
            var (samples, fileRate) = WavIo.ReadMono(Path.Combine(_voicesDir, voice.Reference));
            var wav = fileRate == rate ? samples : Dsp.Resample(samples, fileRate, rate);
            if (Math.Abs(pitch) > 0.01) wav = StylePrompt.Bend(wav, rate, pitch);
            vc = engine.ComputeVoice(StylePrompt.Apply(wav, rate, style), key);
            Directory.CreateDirectory(_cacheDir);
            vc.Save(file);
        }
        return _loaded.GetOrAdd(key, vc);
    }
}
