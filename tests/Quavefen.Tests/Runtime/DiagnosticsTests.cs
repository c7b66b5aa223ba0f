/*
 * Checks the diagnostics side of the shared running host. It saves a basic report, reads the
 * archive back entry by entry, and checks the version, the settings and the redacted trace. It
 * lists, deletes and prunes report files in the diagnostics folder, runs an extended recording
 * that stops itself at a time limit and is saved, and checks how Redactor strips personal details
 * from text and paths. The pruning test sets the report limit back to 20 at its end, because the
 * other host tests share the same host.
 */
using System.Text.Json;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;
using Quavefen.Runtime.Diagnostics;
using Quavefen.Tests.Core;

namespace Quavefen.Tests.Runtime;

/// <summary>
/// Joining the "host" collection makes xUnit run these tests one at a time with the other host test
/// classes, all sharing the single RunningHost fixture passed to the primary constructor.
/// </summary>
[Collection("host")]
public class DiagnosticsTests(RunningHost fixture)
{
    [Fact]
    public void ABasicReportHoldsVersionSettingsAndARedactedTrace()
    {
        var host = fixture.Host;
        var diagnostics = new DiagnosticsService(host);
        // The dropped trace entry's message holds a user-profile path and an email address. The
        // report must keep the path's shape but replace the user folder name and the address, and
        // the count 1 must come out as droppedInterruptions in errors.json.
        host.Trace.Add(TraceStage.Dropped, 1, "ocr", null, @"zu alt: C:\Users\Maximilian\Spiele\save.dat an max@example.org");

        // SaveBasicReport returns the path of the archive it wrote. Read gives its entries in
        // archive order, so index 0 shows that manifest.json is written first.
        var path = diagnostics.SaveBasicReport();

        var entries = DiagnosticsService.Read(path).ToDictionary(e => e.Name);
        Assert.Equal("manifest.json", DiagnosticsService.Read(path)[0].Name);
        using var manifest = JsonDocument.Parse(entries["manifest.json"].Text!);
        Assert.Equal(ReportWriter.AppVersion, manifest.RootElement.GetProperty("appVersion").GetString());
        Assert.Contains("\"scheduling\"", entries["system.json"].Text);
        var errors = entries["errors.json"].Text!;
        // The redacted path sits inside a JSON string, so each backslash appears escaped as two.
        Assert.Contains(@"C:\\Users\\<user>\\Spiele", errors);
        Assert.DoesNotContain("Maximilian", errors);
        Assert.Contains("<email>", errors);
        // Replace turns the compact form into the spaced one, so the check passes whether or not
        // the writer indents its JSON.
        Assert.Contains("\"droppedInterruptions\": 1", errors.Replace("\"droppedInterruptions\":1", "\"droppedInterruptions\": 1"));
        Assert.Equal("Basic", diagnostics.List().First(r => r.Path == path).Type);
    }

    [Fact]
    public void ReportsAreListedDeletedAndPrunedByCount()
    {
        var host = fixture.Host;
        var diagnostics = new DiagnosticsService(host);
        // Reports left by earlier tests on the shared host are deleted first, so the counts below
        // are exact.
        foreach (var old in diagnostics.List()) diagnostics.Delete(old.Path);
        for (var i = 0; i < 4; i++)
        {
            // Four dummy archives carry the service prefix. Their write times are one minute
            // apart, so i = 0 is the oldest and their age order is fixed for Prune.
            var file = Path.Combine(diagnostics.Folder, $"{DiagnosticsService.Prefix}-2026010{i}-120000.zip");
            File.WriteAllBytes(file, [0]);
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(i));
        }
        // Neither the .partial file nor the unprefixed text file counts as a report; List finds
        // only the four .zip files.
        File.WriteAllBytes(Path.Combine(diagnostics.Folder, DiagnosticsService.Prefix + "-x.zip.partial"), [0]);
        File.WriteAllBytes(Path.Combine(diagnostics.Folder, "notes.txt"), [0]);
        Assert.Equal(4, diagnostics.List().Count);

        // With the limit at 2, Prune leaves two of the four reports and also removes the leftover
        // .partial file.
        host.Settings.Update(s => s.DiagnosticsMaxReports = 2);
        diagnostics.Prune();
        Assert.Equal(2, diagnostics.List().Count);
        Assert.False(File.Exists(Path.Combine(diagnostics.Folder, DiagnosticsService.Prefix + "-x.zip.partial")));

        // Delete removes a listed report. It throws InvalidOperationException both for a file in
        // the folder that isn't a report and for a path that leaves the folder through "..".
        diagnostics.Delete(diagnostics.List()[0].Path);
        Assert.Single(diagnostics.List());
        Assert.Throws<InvalidOperationException>(() => diagnostics.Delete(Path.Combine(diagnostics.Folder, "notes.txt")));
        Assert.Throws<InvalidOperationException>(() => diagnostics.Delete(Path.Combine(diagnostics.Folder, "..", "settings.json")));
        // The limit goes back up so that later reports on the shared host aren't pruned down to
        // two.
        host.Settings.Update(s => s.DiagnosticsMaxReports = 20);
    }

    [Fact]
    public async Task AnExtendedRecordingCollectsUntilItsTimeLimitAndIsSaved()
    {
        using var dir = new TempDir();
        // The recording keeps texts but no audio samples and stops on its own after 400 ms.
        using var recording = new ExtendedRecording(fixture.Host, includeSamples: false, includeTexts: true, TimeSpan.FromMilliseconds(400));
        var stopped = new TaskCompletionSource<RecordingStopReason>();
        // TrySetResult keeps a second Stopped raise from throwing on the already completed source.
        recording.Stopped += r => stopped.TrySetResult(r);
        // The parsed label splits the speaker name from the body; the observation carries only the
        // body, while the event carries both.
        var label = SpeakerLabelParser.Parse("Anna: Der Zug fährt gleich ab.");
        recording.OnObservation(new TextObservation { SourceId = "ocr", Kind = SourceKind.Ocr, Timestamp = 1, Blocks = [new TextBlock { Text = label.Body }] });
        recording.OnEvent(new DialogueEvent
        {
            Kind = DialogueEventKind.Committed, LineId = 9, SourceId = "ocr", SourceKind = SourceKind.Ocr, Channel = "main",
            Text = "Anna: Der Zug fährt gleich ab.", Body = label.Body, Label = label, Block = new TextBlock { Text = label.Body }, Timeline = new LineTimeline(),
        });

        Assert.True(recording.IsRunning);
        // The wait is capped at 10 s, and the recording must have stopped because of its time
        // limit, not for another reason.
        Assert.Equal(RecordingStopReason.TimeLimit, await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(recording.IsRunning);
        // An event that arrives after the stop must not be recorded, which is why events.jsonl
        // below has exactly one line.
        recording.OnEvent(new DialogueEvent
        {
            Kind = DialogueEventKind.Committed, LineId = 10, SourceId = "ocr", SourceKind = SourceKind.Ocr, Channel = "main",
            Text = "zu spät", Body = "zu spät", Label = default, Block = new TextBlock { Text = "zu spät" }, Timeline = new LineTimeline(),
        });

        var entries = DiagnosticsService.Read(recording.Save(dir.Path)).ToDictionary(e => e.Name);
        // events.jsonl holds one JSON object per line; Trim drops the final newline so Split
        // yields no empty last element.
        var events = entries["events.jsonl"].Text!.Trim().Split('\n');
        Assert.Contains("Der Zug fährt gleich ab.", Assert.Single(events));
        // Each observation is recorded with its block count, which is 1 here.
        Assert.Contains("\"blocks\": 1", entries["observations.json"].Text!.Replace("\"blocks\":1", "\"blocks\": 1"));
        Assert.Contains("TimeLimit", entries["manifest.json"].Text);
    }

    [Fact]
    public void RedactionRemovesWhatIdentifiesAPerson()
    {
        // Text replaces the user folder name, the UNC host and share, email addresses, IPv4
        // addresses, GUIDs and the value after token=. A 64-character hex string, shaped like a
        // SHA-256 hash, is left as it is.
        Assert.Equal(@"C:\Users\<user>\Documents", Redactor.Text(@"C:\Users\Erika.Mustermann\Documents"));
        Assert.Equal(@"\\<host>\<share>\x", Redactor.Text(@"\\nas01\private\x"));
        Assert.Equal("mail <email>, ip <ip>, id <guid>", Redactor.Text("mail erika@example.org, ip 192.168.1.20, id 3f2504e0-4f89-11d3-9a0c-0305e82c3301"));
        Assert.Equal("token=<redacted>", Redactor.Text("token=abc123"));
        var sha = new string('a', 64);
        Assert.Equal(sha, Redactor.Text(sha));
        // GamePath replaces everything in front of the library folder with <library> and keeps the
        // rest of the path.
        Assert.Equal(@"<library>\steamapps\common\Game\game.exe", Redactor.GamePath(@"D:\Steam\steamapps\common\Game\game.exe"));
        Assert.True(Redactor.LooksPersonal("write to erika@example.org"));
        // A four-part dotted version number inside JSON must not be flagged as personal.
        Assert.False(Redactor.LooksPersonal("{\"fileVersion\": \"1.2.3.4\"}"));
    }
}
