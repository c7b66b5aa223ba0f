/*
 * Exercises the offline speech parts on tiny generated graphs and the shipped voice files. The
 * tests cover the Chatterbox engine's output length and problem texts, the tokenizer's markers and
 * merges, pitch-shifted clone references with their caching, and refusal of a pinned model with a
 * wrong hash. Each scratch folder comes from TempDir, and the hash test reuses LocalFiles from the
 * installer tests.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Quavefen.Core.Speech;
using Quavefen.Core.Storage;
using Quavefen.Core.Voices;
using Quavefen.Tests.Core;
using Quavefen.Tts.Models;
using Quavefen.Tts.Offline;

namespace Quavefen.Tests.Tts;

public class OfflineTests
{
    /// <summary>
    /// This expression-bodied property reloads voices.json on every access.
    /// </summary>
    private static VoiceCatalog Voices => VoiceCatalog.Load(Path.Combine(AppPaths.VoicesDirectory, "voices.json"));

    [Fact]
    public void ChatterboxSpeaksAGermanLineOnTinyGraphs()
    {
        using var dir = new TempDir();
        TinyModels.Write(dir.Path, "chatterbox");
        using var engine = new ChatterboxEngine(dir.Path, new CloneReferences(AppPaths.VoicesDirectory), gpu: false);
        var voice = Voices.Voices[0];

        var take = engine.Synthesize(new OfflineRequest("Guten Tag, wie geht es dir?", "de", voice, 0, SpeechStyle.Neutral, 0), 0, CancellationToken.None);

        // The tiny model never stops by itself: the take runs to its token budget.
        var tokens = ChatterboxEngine.MaxTokens("Guten Tag, wie geht es dir", null);
        // The expected length is budget tokens at TokensPerSecond, sampled at Rate. For example,
        // 50 tokens at 25 tokens per second is two seconds, or 2 × Rate samples.
        Assert.Equal(tokens * ChatterboxEngine.Rate / ChatterboxEngine.TokensPerSecond, take.Samples.Length);
        // A peak above 0.05 shows the take is not silence.
        Assert.True(take.Samples.Max(MathF.Abs) > 0.05f);
        Assert.Contains("abgebrochen", take.Problem);
        Assert.Equal("cpu", engine.Device);
        // A line of only asterisks yields no audio, just the problem text.
        Assert.Equal("kein sprechbarer Text", engine.Synthesize(new OfflineRequest("* *", "de", voice, 0, SpeechStyle.Neutral, 0), 0, CancellationToken.None).Problem);
        // Excited style at intensity 2 must map to an exaggeration of 0.9, to three decimals.
        Assert.Equal(0.9f, ChatterboxEngine.ExaggerationFor(SpeechStyle.Excited, 2), 3);
    }

    [Fact]
    public void TheTokenizerEncodesALineBetweenItsMarkers()
    {
        var tokenizer = ChatterboxTokenizer.Embedded();
        var ids = tokenizer.Encode("[de]Wir sind da!");
        // Two markers lead, then id 3 for the start of the text.
        Assert.Equal([ChatterboxTokenizer.Exaggeration, ChatterboxTokenizer.Bos, 3], ids[..3]);
        Assert.Equal([ChatterboxTokenizer.Eos, ChatterboxTokenizer.StartSpeech, ChatterboxTokenizer.StartSpeech], ids[^3..]);
        Assert.Equal(2, ids.Count(i => i == 2));                 // the two spaces
        Assert.DoesNotContain(ChatterboxTokenizer.Unknown, ids);
        // "wir" is one merged token; an unknown character is UNK.
        Assert.Equal(ids.Length - 1, tokenizer.Encode("[de]W i r sind da!").Length - 2 - 1);
        Assert.Contains(ChatterboxTokenizer.Unknown, tokenizer.Encode("✓"));
    }

    [Fact]
    public void ReferencesAreShiftedInPitchByResampling()
    {
        using var dir = new TempDir();
        var refs = new CloneReferences(AppPaths.VoicesDirectory);
        var voice = Voices.Voices[0];
        var plain = refs.Get(voice, 0);
        var up = refs.Get(voice, 12);

        // Twelve semitones is one octave, a factor of 2.
        Assert.Equal(2.0, CloneReferences.Factor(voice, 12), 6);
        // Resampling by 2 halves the length, with two samples of slack for rounding.
        Assert.InRange(up.Length, plain.Length / 2 - 2, plain.Length / 2 + 2);
        // A shift differing only by 0.00001 must hit the same cached array.
        Assert.Same(up, refs.Get(voice, 12.00001));
        var file = refs.File(voice, 12, dir.Path);
        // A second call for the same shift returns the same file path.
        Assert.Equal(file, refs.File(voice, 12, dir.Path));
        Assert.Equal(up.Length, Quavefen.Tts.Audio.WavIo.ReadMono(file).Samples.Length);
    }

    [Fact]
    public async Task APinnedModelWithAWrongHashIsRefused()
    {
        using var dir = new TempDir();
        var good = RandomNumberGenerator.GetBytes(100);
        // The pinned hash is taken from "good", but the source serves different random bytes of
        // the same length.
        var model = new PinnedModel("m", "o/m", "0123456789abcdef", "MIT",
            new ModelFile("a.bin", good.Length, Convert.ToHexString(SHA256.HashData(good)).ToLowerInvariant()));
        var source = new LocalFiles(new() { ["a.bin"] = RandomNumberGenerator.GetBytes(100) });
        var store = new PinnedModelStore(dir.Path, model, new HttpClient(source));

        await Assert.ThrowsAsync<ModelInstallException>(() => store.InstallAsync(null, CancellationToken.None));

        Assert.False(store.IsInstalled());
        Assert.False(File.Exists(Path.Combine(store.Root, "a.bin")));
        // The mismatching file is removed, so verification lists it as missing.
        Assert.Equal(["a.bin: missing"], await store.VerifyAsync(CancellationToken.None));
    }
}
