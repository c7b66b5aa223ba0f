/*
 * Tests for speech synthesis: end-to-end jobs on the shared tiny models, German and English text
 * normalization, sentence splitting, prosody planning, WAV I/O and duration fitting. The
 * synthesizer tests share one TinyModels fixture through an xUnit collection. Each test gets a
 * fresh temporary voice cache. Jobs stream audio chunks through a channel that the helper drains
 * until it completes.
 */
using Quavefen.Core.Speakers;
using Quavefen.Tests.Core;
using Quavefen.Tts;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Audio;
using Quavefen.Tts.Frontend;

namespace Quavefen.Tests.Tts;

/// <summary>
/// The collection fixture creates TinyModels once and shares it across every test in the
/// collection.
/// </summary>
[CollectionDefinition("tiny models")]
public class TinyModelsCollection : ICollectionFixture<TinyModels>;

[Collection("tiny models")]
public class SynthesizerTests(TinyModels models)
{
    /// <summary>
    /// Reads chunks until the job's channel is completed, then concatenates them.
    /// </summary>
    private static async Task<float[]> Audio(SpeechJob job)
    {
        var all = new List<float>();
        await foreach (var chunk in job.Chunks.ReadAllAsync()) all.AddRange(chunk.Samples);
        return all.ToArray();
    }

    [Fact]
    public async Task AGermanLineWithNumbersAndAnAbbreviationBecomesAudio()
    {
        using var cache = new TempDir();
        using var synth = models.Synthesizer(cache.Path);
        var voice = synth.Catalog.Get("de-male-1")!;

        var job = synth.Enqueue(new SpeechRequest { Text = "Wir treffen uns um 3 Uhr, z. B. am Hafen.", Voice = voice, Settings = new VoiceSettings { VoiceId = voice.Id } });
        var audio = await Audio(job).WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Null(job.Error);
        Assert.Equal(24000, synth.SampleRate);
        // More than half a second of audio at 24 kHz, over 12000 samples, with a peak above 0.05
        // so it isn't near-silent.
        Assert.True(audio.Length > synth.SampleRate / 2, $"only {audio.Length} samples");
        Assert.True(audio.Max(MathF.Abs) > 0.05f);
        Assert.Equal("cpu", job.Device);
        // Synthesizing writes at least one .voice file into the cache folder.
        Assert.NotEmpty(Directory.GetFiles(cache.Path, "*.voice"));
    }

    [Fact]
    public async Task AHigherPriorityLineInterruptsABackgroundOne()
    {
        using var cache = new TempDir();
        using var synth = models.Synthesizer(cache.Path);
        var voice = synth.Catalog.Voices[0];
        var settings = new VoiceSettings { VoiceId = voice.Id };
        var long_ = string.Join(" ", Enumerable.Repeat("Dies ist ein langer Satz im Hintergrund, der lange dauert.", 80));
        var background = synth.Enqueue(new SpeechRequest { Text = long_, Voice = voice, Settings = settings, Priority = SpeechPriority.Background });
        // The first chunk shows the background job is already speaking before the urgent line
        // arrives.
        await background.Chunks.WaitToReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(60));

        var now = synth.Enqueue(new SpeechRequest { Text = "Achtung!", Voice = voice, Settings = settings, Priority = SpeechPriority.CurrentLine });
        await now.Completion.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.False(background.Completion.IsCompleted);
        // A FinishedAt of 0 means the background job had not finished yet.
        Assert.True(now.FinishedAt < background.FinishedAt || background.FinishedAt == 0);
        // The interrupted job still runs to the end without error once the urgent line is done.
        await background.Completion.WaitAsync(TimeSpan.FromSeconds(120));
        Assert.Null(background.Error);
    }
}

public class FrontendTests
{
    [Theory]
    [InlineData("Ich habe 21 Äpfel.", "Ich habe einundzwanzig Äpfel.")]
    [InlineData("Das kostet 1.000 €.", "Das kostet eintausend Euro.")]
    [InlineData("Er lief 10 km.", "Er lief zehn Kilometer.")]
    [InlineData("mit 1 l Wasser", "mit einem Liter Wasser")]
    [InlineData("Am 3. Mai 1984 war es.", "Am dritten Mai neunzehnhundertvierundachtzig war es.")]
    [InlineData("Das ist z. B. gut.", "Das ist zum Beispiel gut.")]
    [InlineData("Kapitel 1/4 usw.", "Kapitel ein Viertel und so weiter.")]
    [InlineData("Es ist 19,95 % teurer.", "Es ist neunzehn Komma, neun fünf Prozent teurer.")]
    [InlineData("Im Maßstab 1:50 gebaut, um 1:05 Uhr.", "Im Maßstab eins zu fünfzig gebaut, um ein Uhr fünf.")]
    public void GermanIsWrittenOutAsItIsRead(string text, string spoken) => Assert.Equal(spoken, GermanFrontend.Normalize(text));

    [Fact]
    public void NumberWords()
    {
        Assert.Equal("eins", GermanNumbers.Cardinal(1));
        Assert.Equal("einhunderteins", GermanNumbers.Cardinal(101));
        Assert.Equal("zweitausenddreihundertfünfundvierzig", GermanNumbers.Cardinal(2345));
        Assert.Equal("eine Million zweihunderttausend", GermanNumbers.Cardinal(1_200_000));
        Assert.Equal("siebte", GermanNumbers.Ordinal(7));
        Assert.Equal("zwanzigste", GermanNumbers.Ordinal(20));
        Assert.Equal("einhundertdritte", GermanNumbers.Ordinal(103));
        Assert.Equal("elfhundert", GermanNumbers.Year(1100));
        Assert.Equal("Meet Doctor Who at three point five, for example at two thousand one hundred and five.",
            EnglishFrontend.Normalize("Meet Dr. Who at 3.5, e.g. at 2,105."));
    }

    [Fact]
    public void SentencesSplitAtTheirEnds()
    {
        // With final false, the unfinished tail "Noch" comes back as the rest instead of as a
        // sentence.
        var (sentences, rest) = SentenceSplitter.Split("Das ist der erste Satz hier. Und das ist der zweite Satz dort! Noch", final: false);
        Assert.Equal(["Das ist der erste Satz hier.", "Und das ist der zweite Satz dort!"], sentences);
        Assert.Equal("Noch", rest.Trim());
    }

    [Fact]
    public void AQuestionIsPlannedWithItsRiseAndAccents()
    {
        var plan = ProsodyPlanner.Plan("Wo ist der Schlüssel? Kommst du morgen mit?")!;
        Assert.Equal(SentenceKind.Question, plan.Kind);
        // Words are numbered across both sentences: "Schlüssel" is word 3, ending the wh-question,
        // and "mit" is word 7.
        Assert.Equal([(3, SentenceKind.WhQuestion), (7, SentenceKind.Question)], plan.Endings);
        Assert.Equal(6, plan.Main);               // "morgen": the last content word
        Assert.Contains(3, plan.Accents);         // "Schlüssel"
        Assert.DoesNotContain(2, plan.Accents);   // "der"
        // Input with only punctuation and digits yields no plan.
        Assert.Null(ProsodyPlanner.Plan("... 123 !"));
        Assert.Equal(SentenceKind.Exclamation, ProsodyPlanner.Plan("Lauf!")!.Kind);
    }
}

public class AudioTests
{
    [Fact]
    public void WavRoundTripAndDurationFit()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "a.wav");
        var tone = Enumerable.Range(0, 24000).Select(i => 0.5f * MathF.Sin(i * 2 * MathF.PI * 220 / 24000)).ToArray();
        WavIo.WritePcm16(path, tone, 24000);
        var (samples, rate) = WavIo.ReadMono(path);
        Assert.Equal(24000, rate);
        Assert.Equal(tone.Length, samples.Length);
        // A 16-bit quantization step is about 3e-5, well inside the 1e-4 tolerance.
        Assert.InRange(samples[1234] - tone[1234], -1e-4f, 1e-4f);
        // A streamed WAV leaves its data length unknown (all ones): the samples present are read.
        var streamed = File.ReadAllBytes(path);
        // This overwrites the 4-byte data size that follows the "data" tag.
        streamed.AsSpan(streamed.AsSpan().IndexOf("data"u8) + 4, 4).Fill(0xFF);
        File.WriteAllBytes(path, streamed);
        Assert.Equal(tone.Length, WavIo.ReadMono(path).Samples.Length);

        // One second at 24 kHz stretched to 1500 ms gives 36000 samples.
        Assert.Equal(36000, DurationFit.Fit(tone, 24000, 1500).Length);
        var shorter = DurationFit.Fit(tone, 24000, 600);
        // 600 ms is 14400 samples; up to 20 ms (480 samples) plus one more is tolerated.
        Assert.InRange(shorter.Length, 14400, 14400 + 24000 / 50 + 1);
        // A target of 0 returns the input array itself.
        Assert.Same(tone, DurationFit.Fit(tone, 24000, 0));
    }
}
