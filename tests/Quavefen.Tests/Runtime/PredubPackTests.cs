/*
 * Pre-dubs a saved game script on the shared host and builds a voice pack from the result. A
 * script is planned and dubbed in the background with a pause and a resume, and its clips are then
 * found the way a session would look them up. The dubbed profile is built into a pack and served
 * with a catalog by LocalServer over HTTP; the pack is then offered, installed, compared with a
 * damaged entry and removed. Another test checks that a repeated line is dubbed once and that a
 * fast character's clip matches live speech, and the last checks how VoiceLengths matches clip
 * names to script ids.
 */
using System.Net;
using System.Text.Json;
using Quavefen.Core.Profiles;
using Quavefen.Core.Script;
using Quavefen.Core.Speakers;
using Quavefen.Platform.Games.UnityAudioClips;
using Quavefen.Runtime.Packs;
using Quavefen.Runtime.Predub;
using Quavefen.Tests.Core;
using Quavefen.Tts;

namespace Quavefen.Tests.Runtime;

/// <summary>Serves a folder on 127.0.0.1 for as long as it lives.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public LocalServer(string folder)
    {
        // Binding starts at a random port between 47000 and 48999 and moves upward until one
        // works. A failed Start leaves the prefix registered, so it is cleared before the next
        // port; the loop has no upper bound.
        for (var port = 47_000 + Random.Shared.Next(2000); ; port++)
        {
            try
            {
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                Url = $"http://127.0.0.1:{port}/";
                break;
            }
            catch (HttpListenerException) { _listener.Prefixes.Clear(); }
        }
        // The serving loop runs in the background, unawaited. Once Close is called,
        // GetContextAsync throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                // The URL path is unescaped and joined to the folder; a file that is there is sent
                // with its length, and anything else gets 404.
                var path = Path.Combine(folder, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/')));
                if (File.Exists(path)) { var data = File.ReadAllBytes(path); ctx.Response.ContentLength64 = data.Length; ctx.Response.OutputStream.Write(data); }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener also ends the serving loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

[Collection("host")]
public class PredubPackTests(RunningHost fixture)
{
    private static readonly GameIdentity Identity = new() { GameId = "harbour-tales", DisplayName = "Harbour Tales", ExeName = "Harbour Tales.exe" };
    /// <summary>
    /// Only the captain's line carries an original length, 2200 ms, which the fitting checks below
    /// rely on.
    /// </summary>
    private static readonly ScriptLine[] Lines =
    [
        new("1", "Anna", "Guten Morgen, Kapitän."),
        new("2", "Kapitän", "Wir legen um zehn Uhr ab.", 2200),
        new("3", null, "Der Nebel lag schwer über dem Hafen."),
    ];

    /// <summary>
    /// Saves the script to the host's pre-dub store before getting the profile, so that Plan can
    /// find the script for this game.
    /// </summary>
    private GameProfile Prepared()
    {
        fixture.Host.Predub.Scripts.Save(new GameScript { GameId = Identity.GameId, Source = "memory", Language = "de", Lines = Lines });
        return fixture.Host.Profiles.GetOrCreate(Identity);
    }

    /// <summary>
    /// Polls Current every 50 ms, up to 600 times (about 30 s), and throws with the last progress
    /// if the condition never holds.
    /// </summary>
    private static async Task<PredubProgress> Until(PredubService predub, Func<PredubProgress, bool> done)
    {
        for (var i = 0; i < 600; i++)
        {
            if (predub.Current is { } p && done(p)) return p;
            await Task.Delay(50);
        }
        throw new TimeoutException("pre-dub did not get there: " + predub.Current);
    }

    [Fact]
    public async Task AScriptIsPreDubbedPausedResumedAndFoundByTheSession()
    {
        var predub = fixture.Host.Predub;
        var profile = Prepared();
        // The plan covers three lines and three speakers, counting the narrator line with no
        // speaker, and a voice is already assigned to each item.
        var plan = predub.Plan(profile)!;
        Assert.Equal(3, plan.Total);
        Assert.Equal(PredubEngines.Articulino, plan.Engine);
        Assert.Equal(3, plan.Speakers);
        Assert.All(plan.Items, i => Assert.False(string.IsNullOrEmpty(i.Character.Voice.VoiceId)));

        // Paused after its first line, from inside the run.
        void PauseOnce(PredubProgress p) { if (p.Done == 1) { predub.Changed -= PauseOnce; predub.Pause(); } }
        predub.Changed += PauseOnce;
        Assert.True(predub.Start(profile));
        // A second Start for a profile whose run is active returns false; once every line is done
        // it stays false, because nothing is left to dub.
        Assert.False(predub.Start(profile));
        var paused = await Until(predub, p => p.State == PredubState.Paused);
        Assert.Equal(1, paused.Done);
        predub.Resume();
        var finished = await Until(predub, p => p.State == PredubState.Completed);
        Assert.Equal(3, finished.Done);
        Assert.Equal(0, finished.Failed);
        Assert.Equal(3, predub.Plan(profile)!.Done);
        Assert.False(predub.Start(profile));

        // The captain's line was fitted to its original length.
        var (native, measured, off) = predub.Quality(Identity.GameId);
        Assert.Equal((1, 1), (native, measured));
        Assert.Equal(0, off);

        var registry = new CharacterRegistry(profile.Characters);
        var captain = registry.FindByName("Kapitän")!;
        var clip = predub.Find(profile, registry, captain, Lines[1]);
        Assert.NotNull(clip);
        Assert.Equal(fixture.Host.Synth!.SampleRate, clip.SampleRate);
        // The captain's clip must be within 50 ms of the script's 2200 ms.
        Assert.InRange(clip.Samples.Length * 1000.0 / clip.SampleRate, 2150, 2250);
        // Asking for the default character still finds the clip for the first line.
        Assert.NotNull(predub.Find(profile, registry, registry.GetDefault(), Lines[0]));   // Anna's line, though no name plate showed

        await PackIsBuiltOfferedInstalledAndServed(profile);
    }

    [Fact]
    public async Task ARepeatedLineIsOneClipAndAFastCharacterIsPreDubbedAtTheSpeedOfLiveSpeech()
    {
        var predub = fixture.Host.Predub;
        var quay = new GameIdentity { GameId = "quay-nights", DisplayName = "Quay Nights", ExeName = "Quay Nights.exe" };
        // Two identical lines from the same speaker make one plan item, so the total is 2.
        ScriptLine[] lines = [new("1", "Mara", "Wir legen um zehn Uhr ab."), new("2", "Mara", "Wir legen um zehn Uhr ab."), new("3", "Mara", "Gute Nacht.")];
        predub.Scripts.Save(new GameScript { GameId = quay.GameId, Source = "memory", Language = "de", Lines = lines });
        var profile = fixture.Host.Profiles.GetOrCreate(quay);
        var registry = new CharacterRegistry(profile.Characters);
        // The character with speed 1.2 is added before planning, so the plan and the clip use that
        // speed.
        registry.Add(new Character { Name = "Mara", Voice = new VoiceSettings { Speed = 1.2 } });

        var plan = predub.Plan(profile)!;
        Assert.Equal(2, plan.Total);
        Assert.True(predub.Start(profile));
        // Progress is filtered by game id, because Current on the shared host may still describe
        // another run.
        var finished = await Until(predub, p => p.GameId == quay.GameId && p.State == PredubState.Completed);
        Assert.Equal(finished.Total, finished.Done);
        Assert.False(predub.Start(profile));

        var mara = registry.FindByName("Mara")!;
        var clip = predub.Find(profile, registry, mara, lines[1])!;
        var synth = fixture.Host.Synth!;
        // A live request with the same text, voice, settings, style and pause scale must produce a
        // sample count within 1% of the clip.
        var live = synth.Enqueue(new SpeechRequest { Text = lines[1].Text, Voice = plan.Items[1].Voice, Settings = mara.Voice,
            Priority = SpeechPriority.CurrentLine, Style = plan.Items[1].Delivery.Style, PauseScale = plan.Items[1].Delivery.PauseScale });
        Assert.True(synth.ForegroundActive());   // a live line holds the pre-dub run back
        var samples = 0;
        await foreach (var chunk in live.Chunks.ReadAllAsync()) samples += chunk.Samples.Length;
        Assert.InRange(clip.Samples.Length, samples * 0.99, samples * 1.01);
    }

    private async Task PackIsBuiltOfferedInstalledAndServed(GameProfile profile)
    {
        using var dir = new TempDir();
        var site = Path.Combine(dir.Path, "site");
        // Builds the pack into site/<gameId>; all three lines must be present, none missing.
        var build = await VoicePackBuilder.BuildAsync(fixture.Host.Predub, profile, new VoicePackInfo("harbour-de", "Hafenstimmen"), Path.Combine(site, Identity.GameId));
        Assert.Equal(0, build.Missing);
        Assert.Equal(3, build.Entry.Lines);
        // The copy keeps the built archive but replaces its hash and id, so installing it must
        // fail with the earlier pack still in place.
        var damaged = build.Entry with { Id = "harbour-damaged", Sha256 = new string('0', 64) };
        // The catalog lists only the valid entry; the damaged one is installed directly below.
        File.WriteAllText(Path.Combine(site, "catalog.json"), JsonSerializer.Serialize(new VoicePackCatalog { Packs = [build.Entry] }, VoicePackService.Json));
        using var server = new LocalServer(site);
        // The catalog URL now points at the local server, and this setting stays on the shared
        // host.
        fixture.Host.Settings.Update(s => s.VoicePackCatalogUrl = server.Url + "catalog.json");
        var packs = fixture.Host.VoicePacks;

        var offer = await packs.CheckAsync(profile, CancellationToken.None, force: true);
        Assert.NotNull(offer);
        Assert.Equal("harbour-de", offer.Id);

        Assert.True(await packs.InstallAsync(offer));
        Assert.Equal(VoicePackState.Ready, packs.Current!.State);
        // Lookup finds a clip by game id, speaker name and text; its length must be 2100–2300 ms,
        // and OriginalMs must return the script's 2200.
        var hit = packs.Lookup.Find(Identity.GameId, "Kapitän", "Wir legen um zehn Uhr ab.");
        Assert.NotNull(hit);
        Assert.Equal("harbour-de", hit.PackId);
        Assert.InRange(hit.Audio.Samples.Length * 1000.0 / hit.Audio.SampleRate, 2100, 2300);
        Assert.Equal(2200, packs.Lookup.OriginalMs(Identity.GameId, "Kapitän", "Wir legen um zehn Uhr ab."));
        // Once the pack is installed, a forced check offers nothing.
        Assert.Null(await packs.CheckAsync(profile, CancellationToken.None, force: true));   // installed: nothing better
        // Installing tags every non-default character of the stored profile with the pack id.
        Assert.All(new CharacterRegistry(fixture.Host.Profiles.Find(Identity.GameId)!.Characters).Snapshot().Where(c => !c.IsDefault),
            c => Assert.Equal("harbour-de", c.VoicePack));

        // The failed install sets the state to Failed with an error text that names the checksum,
        // and it leaves exactly one pack installed.
        Assert.False(await packs.InstallAsync(damaged));
        Assert.Equal(VoicePackState.Failed, packs.Current.State);
        Assert.Contains("Prüfsumme", packs.Current.Error);
        Assert.Single(packs.Installed(Identity.GameId));

        // Remove returns true, after which Lookup no longer finds the line.
        Assert.True(packs.Remove(Identity.GameId, "harbour-de"));
        Assert.Null(packs.Lookup.Find(Identity.GameId, "Kapitän", "Wir legen um zehn Uhr ab."));
    }

    [Fact]
    public void VoiceLengthsMatchClipNamesToScriptIds()
    {
        var script = new GameScript
        {
            GameId = "g", Source = "memory",
            Lines = [new ScriptLine("7", "Old Man", "Hallo."), new ScriptLine("12", null, "Es war dunkel."), new ScriptLine("13", "Anna", "Ja.")],
        };
        Clip[] clips = [new("old_man_007", 1500), new("OldMan-7_en", 1600), new("narrator_12", 900), new("anna_13", 1000), new("anna_13_b", 1300), new("music_loop", 60000)];

        // Apply returns a copy of the script stamped with OriginalMs values, together with match
        // statistics.
        var (stamped, stats) = VoiceLengths.Apply(script, clips);

        // Both line-7 clips match despite zero padding, case, separators and a language suffix:
        // (1500 + 1600) / 2 = 1550.
        Assert.Equal(1550, stamped.Lines[0].OriginalMs);    // both takes of line 7, averaged
        Assert.Equal(900, stamped.Lines[1].OriginalMs);     // the narrator's line has no speaker
        Assert.Null(stamped.Lines[2].OriginalMs);           // 1000 and 1300 disagree: no measure is better than a wrong one
        Assert.Equal(new VoiceLengthMatch(3, 2, 6, 5, 1), stats);
    }
}
