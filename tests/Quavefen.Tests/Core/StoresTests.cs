/*
 * Round-trips the core stores through temporary folders and exercises the in-memory services.
 * Settings, game profiles, scripts and the audio cache are written, then read back by fresh
 * instances and checked. The character registry and voice assigner run against a small catalog,
 * and the dialogue scheduler runs against a recording playback port and a manual clock. Each
 * file-backed test owns a TempDir that is removed when the test disposes it.
 */
using Quavefen.Core.Cache;
using Quavefen.Core.Profiles;
using Quavefen.Core.Scheduling;
using Quavefen.Core.Script;
using Quavefen.Core.Settings;
using Quavefen.Core.Speakers;
using Quavefen.Core.Voices;

namespace Quavefen.Tests.Core;

/// <summary>
/// Creates a unique folder under the system temp path on construction. Dispose deletes it
/// recursively and ignores an IOException, so a file still held open does not fail the test.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("quavefen-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

public class StoresTests
{
    [Fact]
    public void SettingsRoundTripThroughTheFileAndUpdateTheSameInstance()
    {
        using var dir = new TempDir();
        var file = System.IO.Path.Combine(dir.Path, "settings.json");
        var store = new SettingsStore(file);
        var held = store.Current;
        QuavefenSettings? seen = null;
        store.Changed += s => seen = s;

        // One update sets BestGpu, UiaOnly, half volume and a declined pack. Changed must hand out
        // the very object the caller held before the update.
        store.Update(s => { s.Quality = QualityMode.BestGpu; s.Sources = SourcePreference.UiaOnly; s.Volume = 0.5; s.DeclinedVoicePacks.Add("game/pack"); });

        Assert.Same(held, seen);
        Assert.Equal(0.5, held.Volume);
        // A fresh store reading the same file sees BestGpu as Gpu and UiaOnly as
        // AccessibilityOnly. The file text holds the camel-cased name accessibilityOnly.
        var again = new SettingsStore(file).Current;
        Assert.Equal(QualityMode.Gpu, again.Quality);
        Assert.Equal("AccessibilityOnly", again.Sources.ToString());
        Assert.Equal(["game/pack"], again.DeclinedVoicePacks);
        Assert.Contains("\"accessibilityOnly\"", File.ReadAllText(file));

        // A file that is not valid JSON yields default settings with Auto quality instead of
        // throwing.
        File.WriteAllText(file, "{ kaputt");
        Assert.Equal(QualityMode.Auto, new SettingsStore(file).Current.Quality);
    }

    [Fact]
    public void ProfilesAndScriptsAreSavedAndFoundAgain()
    {
        using var dir = new TempDir();
        var identity = new GameIdentity { GameId = "steam:Harbour Tales", DisplayName = "Harbour Tales", ExeName = "tales.exe", FileVersion = "1.0" };
        var profiles = new GameProfileStore(dir.Path);
        var p = profiles.GetOrCreate(identity);
        p.ExcludedTexts.Add("Weiter");
        profiles.Save(p);

        var loaded = new GameProfileStore(dir.Path).Find("steam:Harbour Tales");
        Assert.NotNull(loaded);
        Assert.Equal(["Weiter"], loaded.ExcludedTexts);
        // Asking again with a new file version for the same game id returns a profile whose memory
        // adapter status is set.
        var changed = new GameProfileStore(dir.Path).GetOrCreate(identity with { FileVersion = "1.1" });
        Assert.NotNull(changed.Compatibility.MemoryAdapterStatus);

        var scripts = new GameScriptStore(System.IO.Path.Combine(dir.Path, "scripts"));
        var script = new GameScript
        {
            GameId = "steam:Harbour Tales", Source = "memory",
            Lines = [new ScriptLine("1", "Anna", "Guten Morgen."), new ScriptLine("2", null, "Der Hafen liegt still.", 1800, "The harbour is quiet.")],
        };
        // Save returns true, and a new store finds the script by game id with equal lines.
        // WithOriginalLength counts 1, matching the one line built with the two extra arguments.
        Assert.True(scripts.Save(script));
        var found = new GameScriptStore(System.IO.Path.Combine(dir.Path, "scripts")).Find("steam:Harbour Tales");
        Assert.NotNull(found);
        Assert.Equal(script.Lines, found.Lines);
        Assert.Equal(1, found.WithOriginalLength);
    }

    [Fact]
    public void AudioCacheStoresAndReturnsAClip()
    {
        using var dir = new TempDir();
        using var cache = new AudioCache(dir.Path);
        var key = new AudioCacheKey { GameId = "g", CharacterId = "c1", Text = "Hallo Welt.", Language = "de", VoiceFingerprint = "v1|s1.00|p0.0", ModelKey = "m" };
        // The 2400 samples form a half-amplitude sine, one tenth of a second at 24000 Hz.
        var samples = Enumerable.Range(0, 2400).Select(i => (float)Math.Sin(i / 10.0) * 0.5f).ToArray();
        Assert.Null(cache.TryGet(key));

        cache.Put(key, samples, 24000);

        var hit = cache.TryGet(key);
        Assert.NotNull(hit);
        Assert.Equal(24000, hit.SampleRate);
        Assert.Equal(samples.Length, hit.Samples.Length);
        // Samples are compared within 1e-3 instead of exactly, so the stored clip need not be
        // bit-identical to the input.
        Assert.InRange(hit.Samples[100] - samples[100], -1e-3f, 1e-3f);
        // A different voice fingerprint misses the cache. InvalidateCharacter then removes the one
        // clip for game g and character c1 and reports that count.
        Assert.Null(cache.TryGet(key with { VoiceFingerprint = "v2|s1.00|p0.0" }));
        Assert.Equal(1, cache.InvalidateCharacter("g", "c1"));
        Assert.Null(cache.TryGet(key));
    }

    [Fact]
    public void RegistryAssignsDistinctVoicesThatFitTheCharacter()
    {
        var catalog = new VoiceCatalog
        {
            Voices =
            [
                new VoiceProfile { Id = "m1", Name = "Bernd", Description = "", Reference = "m1.wav", Presentation = Presentation.Male },
                new VoiceProfile { Id = "m2", Name = "Jonas", Description = "", Reference = "m2.wav", Presentation = Presentation.Male },
                new VoiceProfile { Id = "f1", Name = "Clara", Description = "", Reference = "f1.wav", Presentation = Presentation.Female },
            ],
        };
        var registry = new CharacterRegistry();
        var assigner = new VoiceAssigner(catalog);
        // Each character is added, then given the voice the assigner picks against the current
        // snapshot, so later picks see earlier ones. Both men get different male voices and the
        // woman gets the only female voice.
        var names = new[] { ("Hans", Presentation.Male), ("Peter", Presentation.Male), ("Marie", Presentation.Female) };
        foreach (var (name, presentation) in names)
        {
            var c = registry.Add(new Character { Name = name, Origin = CharacterOrigin.Detected, Presentation = presentation });
            var choice = assigner.Choose(c, registry.Snapshot(), "g");
            registry.SetVoice(c.Id, c.Voice with { VoiceId = choice.VoiceId });
        }

        var voices = registry.Snapshot().ToDictionary(c => c.Name, c => c.Voice.VoiceId);
        Assert.Equal("f1", voices["Marie"]);
        Assert.Equal(["m1", "m2"], new[] { voices["Hans"], voices["Peter"] }.Order());
        // Name lookup ignores case.
        Assert.Same(registry.FindByName("hans"), registry.FindByName("Hans"));

        // A user's rename keeps the old name as an alias and makes a detected character manual.
        var hans = registry.FindByName("Hans")!;
        // After the rename, the old name still finds the same object, and the character's origin
        // has become Manual.
        registry.Rename(hans.Id, "Hans der Fischer");
        Assert.Equal(CharacterOrigin.Manual, hans.Origin);
        Assert.Same(hans, registry.FindByName("Hans"));
    }

    /// <summary>
    /// Logs each Play and Stop in call order and reports a fixed 1000 ms remaining for any
    /// utterance.
    /// </summary>
    private sealed class Port : IPlaybackPort
    {
        public List<string> Log { get; } = new();
        public void Play(Utterance u) => Log.Add("play " + u.Text);
        public void Stop(Utterance u, double fadeMs) => Log.Add("stop " + u.Text);
        public double RemainingMs(Utterance u) => 1000;
    }

    [Fact]
    public void SchedulerPlaysLinesInTheirOrderOneAtATime()
    {
        var clock = new Quavefen.Core.Timing.ManualClock();
        var port = new Port();
        var scheduler = new DialogueScheduler(port, clock);
        var a = new Utterance { LineId = 1, CharacterId = "c", Text = "Eins", CommittedAt = clock.Now };
        var b = new Utterance { LineId = 2, CharacterId = "c", Text = "Zwei", CommittedAt = clock.Now };
        scheduler.Submit(a);
        scheduler.Submit(b);
        // Utterance b is ready first, but nothing plays until the earlier a is ready. Finishing a
        // then starts b, and a ends up Played and done.
        scheduler.Ready(b);                      // the later line waits behind the earlier one
        Assert.Empty(port.Log);
        scheduler.Ready(a);
        scheduler.Finished(a);

        Assert.Equal(["play Eins", "play Zwei"], port.Log);
        Assert.Equal(UtteranceState.Played, a.State);
        Assert.True(a.IsDone);
    }

    [Fact]
    public void SchedulerModesDecideWhatAClearedLineCosts()
    {
        var clock = new Quavefen.Core.Timing.ManualClock();
        var port = new Port();
        // In Responsive mode, clearing a line that has not played leaves it Skipped, while
        // clearing the playing line stops it and leaves it Interrupted.
        var scheduler = new DialogueScheduler(port, clock) { Mode = SchedulingMode.Responsive };
        var a = new Utterance { LineId = 1, CharacterId = "c", Text = "Eins", CommittedAt = clock.Now };
        var b = new Utterance { LineId = 2, CharacterId = "c", Text = "Zwei", CommittedAt = clock.Now };
        scheduler.Submit(a); scheduler.Ready(a);
        scheduler.Submit(b);
        scheduler.LineCleared(2);                  // gone before it was spoken
        scheduler.LineCleared(1);                  // the playing line is cut off
        Assert.Equal(UtteranceState.Skipped, b.State);
        Assert.Equal(UtteranceState.Interrupted, a.State);
        Assert.Equal(["play Eins", "stop Eins"], port.Log);

        // Stale lines are dropped even while paused.
        var natural = new DialogueScheduler(new Port(), clock) { Mode = SchedulingMode.Natural, Paused = true };
        var old = new Utterance { LineId = 3, CharacterId = "c", Text = "Drei", CommittedAt = clock.Now };
        natural.Submit(old);
        clock.AdvanceMs(60_000);
        natural.Tick();
        Assert.Equal(UtteranceState.Dropped, old.State);
    }
}
