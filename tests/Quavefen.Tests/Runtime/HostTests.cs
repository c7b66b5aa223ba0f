/*
 * Runs the started host end to end and tests the speaker logic it uses. HostTests checks the state
 * the host passed through at start and plays a voice preview through the mixer. It runs a session
 * against a fixture window, including pause, resume and settings changes, and edits characters
 * both through a live session and on a stored profile with no session. SpeakerTests builds
 * committed dialogue events by hand and checks how SpeakerResolver maps labels, text colours and
 * unlabelled lines to characters in a CharacterRegistry, and how VoiceAssigner picks voices from
 * the voice catalog.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Core.Profiles;
using Quavefen.Core.Scheduling;
using Quavefen.Core.Speakers;
using Quavefen.Core.Text;
using Quavefen.Core.Voices;
using Quavefen.Runtime;
using Quavefen.Tts.Articulino;

namespace Quavefen.Tests.Runtime;

[Collection("host")]
public class HostTests(RunningHost fixture)
{
    /// <summary>
    /// Every test works on the one host the fixture has already started.
    /// </summary>
    private QuavefenHost Host => fixture.Host;

    [Fact]
    public async Task TheEngineStartsOnTheInstalledGraphsAndAPreviewReachesTheMixer()
    {
        // Without models the host has to be set up first; with them it waits for a game.
        Assert.False(fixture.InstalledBeforeStart);
        // The fixture records the state from before the start; by now the host is Ready and
        // synthesises on the CPU.
        Assert.Equal(HostState.Starting, fixture.StateBeforeStart);
        Assert.Equal(HostState.Ready, Host.State);
        Assert.Equal(InferenceDevice.Cpu, Host.Synth!.Device);

        var voice = Host.Synth.Catalog.Voices[0];
        // Completion of the preview job only means synthesis has finished; the audio can reach the
        // mixer later.
        var job = Host.PreviewVoice(voice, new VoiceSettings { VoiceId = voice.Id }, "Hallo, ich bin eine Stimme.")!;
        await job.Completion.WaitAsync(TimeSpan.FromSeconds(60));
        var buffer = new float[2 * 48000];
        // Render is polled up to 20 times, 50 ms apart, stopping as soon as any sample is nonzero;
        // after that, one sample must exceed 0.01 in magnitude.
        for (var i = 0; i < 20 && buffer.All(s => s == 0); i++) { await Task.Delay(50); Host.Audio.Mixer.Render(buffer); }
        Assert.Contains(buffer, s => Math.Abs(s) > 0.01f);
    }

    [Fact]
    public async Task ASessionPausesResumesAndFollowsTheSettings()
    {
        // A session started on a window the user picked marks the profile's game as confirmed and
        // puts the host into Dubbing.
        var session = Host.StartSession(fixture.Window(), userSelected: true);
        try
        {
            Assert.Equal(HostState.Dubbing, Host.State);
            Assert.True(session.Profile.ConfirmedGame);

            Host.SetPaused(true);
            // An empty InvokeAsync is awaited as a barrier, so the pause has been applied on the
            // session's thread before the asserts read it.
            await session.InvokeAsync(() => { });
            Assert.True(session.Scheduler.Paused);
            Assert.Equal(HostState.Paused, Host.State);
            Host.SetPaused(false);
            await session.InvokeAsync(() => { });
            Assert.False(session.Scheduler.Paused);

            // One settings update must reach both the scheduler mode and the mixer's master
            // volume, which is compared to three decimal places.
            Host.Settings.Update(s => { s.Scheduling = SchedulingMode.Natural; s.Volume = 0.4; });
            await session.InvokeAsync(() => { });
            Assert.Equal(SchedulingMode.Natural, session.Scheduler.Mode);
            Assert.Equal(0.4f, Host.Audio.Mixer.MasterVolume, 3);
            // The game's own timing mode, set as the Games page does, outlasts a settings save.
            await session.InvokeAsync(() => { session.Profile.SchedulingMode = "Responsive"; session.Scheduler.Mode = SchedulingMode.Responsive; });
            // This update changes only the volume; the session must keep the game's Responsive
            // mode instead of falling back to the global Natural.
            Host.Settings.Update(s => s.Volume = 0.5);
            await session.InvokeAsync(() => { });
            Assert.Equal(SchedulingMode.Responsive, session.Scheduler.Mode);

            // The editor of a running game changes its registry on the session's own thread.
            var anna = session.Characters.Add(new Character { Name = "Anna", Origin = CharacterOrigin.Detected });
            // An editor for the profile of the running session is live, and ApplyAsync changes the
            // session's own registry, so the same Character object is then found under its new
            // name.
            var editor = Host.EditCharacters(session.Profile);
            Assert.True(editor.IsLive);
            await editor.ApplyAsync(r => r.Rename(anna.Id, "Anna Petersen"));
            Assert.Same(anna, session.Characters.FindByName("Anna Petersen"));
        }
        finally { Host.StopSession(); }
        // After StopSession the host is back to Idle, even if an assert inside the try failed.
        Assert.Equal(HostState.Idle, Host.State);
    }

    [Fact]
    public async Task OfflineTheEditorRenamesAndRevoicesAndTheProfileKeepsIt()
    {
        // This game has no session; the character is added to a registry built over the profile's
        // character list, so the editor works offline.
        var profile = Host.Profiles.GetOrCreate(new GameIdentity { GameId = "offline-game", DisplayName = "Offline", ExeName = "offline.exe" });
        var fiete = new CharacterRegistry(profile.Characters).Add(new Character { Name = "Fiete", Origin = CharacterOrigin.Detected });
        var editor = Host.EditCharacters(profile);
        Assert.False(editor.IsLive);

        // The offline editor applies the rename and the voice change to the profile and saves it.
        await editor.ApplyAsync(r =>
        {
            r.Rename(fiete.Id, "Fiete Jansen");
            r.SetVoice(fiete.Id, new VoiceSettings { VoiceId = "de-male-1", Speed = 1.1, UserChosen = true });
        });

        // A fresh GameProfileStore reads the profiles folder, so the checks see what was written
        // to disk rather than the in-memory profile.
        var stored = new GameProfileStore(Host.Paths.Profiles).Find("offline-game")!;
        var saved = Assert.Single(stored.Characters.Characters);
        Assert.Equal("Fiete Jansen", saved.Name);
        // An editor rename turns a Detected character into a Manual one and keeps the old name as
        // an alias.
        Assert.Equal(CharacterOrigin.Manual, saved.Origin);
        Assert.Equal("de-male-1", saved.Voice.VoiceId);
        Assert.Contains("Fiete", saved.Aliases);
    }
}

/// <summary>
/// This class isn't in the host collection and needs no fixture; each test builds its own registry.
/// </summary>
public class SpeakerTests
{
    /// <summary>
    /// Builds a committed OCR line whose label is parsed from the text, with an optional speaker
    /// and text colour on its block.
    /// </summary>
    private static DialogueEvent Line(string text, string? speaker = null, TextColor? color = null) => new()
    {
        Kind = DialogueEventKind.Committed, LineId = 1, SourceId = "ocr", SourceKind = SourceKind.Ocr, Channel = "main",
        Text = text, Body = SpeakerLabelParser.Parse(text).Body, Label = SpeakerLabelParser.Parse(text),
        Block = new TextBlock { Text = text, Speaker = speaker, Color = color }, Timeline = new LineTimeline(),
    };

    [Fact]
    public void SpeakersAreResolvedByNameColourOrAsTheNarrator()
    {
        var registry = new CharacterRegistry();
        var resolver = new SpeakerResolver(registry);
        var yellow = new TextColor(250, 220, 20);

        // A label with a new name creates a character with Named confidence, and a presentation is
        // set for it. The upper-case label below resolves to the same object, so name matching
        // ignores case.
        var first = resolver.Resolve(Line("Maria: Wo warst du?", color: yellow));
        Assert.True(first.IsNew);
        Assert.Equal("Maria", first.Character.Name);
        Assert.Equal(Presentation.Female, first.Character.Presentation);
        Assert.Equal(SpeakerResolver.Named, first.Confidence);
        Assert.Same(first.Character, resolver.Resolve(Line("MARIA: Antworte mir!")).Character);

        // Her colour without her name is still her.
        var byColour = resolver.Resolve(Line("Ich warte schon lange.", color: new TextColor(245, 215, 25)));
        Assert.Same(first.Character, byColour.Character);
        Assert.Equal(SpeakerResolver.ByColor, byColour.Confidence);
        // The character learned exactly one colour, and its centre lies within ΔE 3 of the first
        // yellow.
        Assert.InRange(Assert.Single(first.Character.Colors).Center.FadeDeltaE(Lab.FromColor(yellow)), 0, 3);   // she learned it: the Home list shows it

        // An unknown colour is a new colour character, the same one the next time.
        var blue = resolver.Resolve(Line("Wer ist da?", color: new TextColor(40, 90, 240)));
        Assert.True(blue.IsNew);
        Assert.Equal(CharacterOrigin.Color, blue.Character.Origin);
        Assert.Same(blue.Character, resolver.Resolve(Line("Antworte!", color: new TextColor(40, 90, 240))).Character);

        // A narrator label, or no clue at all, is the narrator.
        Assert.True(resolver.Resolve(Line("Erzähler: Es war Nacht.")).Character.IsDefault);
        var plain = resolver.Resolve(Line("Es regnete."));
        Assert.True(plain.Character.IsDefault);
        Assert.Equal(SpeakerResolver.Fallback, plain.Confidence);
        // The count of 3 covers the labelled line, the upper-case line and the colour-only line.
        Assert.Equal(3, first.Character.LineCount);

        // ForUpcoming only looks up characters: a known name finds its character, an unknown name
        // gives null, and null gives the default character.
        Assert.Same(first.Character, resolver.ForUpcoming("Maria"));
        Assert.Null(resolver.ForUpcoming("Unbekannt"));
        Assert.True(resolver.ForUpcoming(null)!.IsDefault);
    }

    [Fact]
    public void ResolvedCharactersGetVoicesThatFitThem()
    {
        // The voice catalog is loaded from the app's shipped voices folder.
        var catalog = VoiceCatalog.Load(Path.Combine(Quavefen.Core.Storage.AppPaths.VoicesDirectory, "voices.json"));
        var registry = new CharacterRegistry();
        var resolver = new SpeakerResolver(registry);
        var assigner = new VoiceAssigner(catalog);
        foreach (var text in new[] { "Herr Meier: Guten Tag.", "Frau Schulz: Hallo.", "Erzähler: Es begann." })
        {
            var c = resolver.Resolve(Line(text)).Character;
            // Only characters without a voice id get one. Choose receives the character, the
            // current registry snapshot and the game id "g", and with this catalog the male label,
            // the female label and the narrator each get the voice id asserted below.
            if (string.IsNullOrEmpty(c.Voice.VoiceId)) registry.SetVoice(c.Id, c.Voice with { VoiceId = assigner.Choose(c, registry.Snapshot(), "g").VoiceId });
        }
        var voices = registry.Snapshot().ToDictionary(c => c.Name, c => c.Voice.VoiceId);
        Assert.Equal("de-male-1", voices["Herr Meier"]);
        Assert.Equal("female-de-1", voices["Frau Schulz"]);
        Assert.Equal("de-narrator-deep-1", voices[CharacterRegistry.DefaultName]);
    }
}
