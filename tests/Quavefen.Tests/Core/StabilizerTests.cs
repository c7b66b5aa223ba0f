/*
 * Drives the subtitle stabilizer one frame at a time and checks what it emits. Each Read advances
 * a manual clock, wraps the text (or nothing) in an OCR observation with at most one block, and
 * collects every event that Process returns. The tests then inspect commits, candidates, clears
 * and abandons. OCR options wait for text to settle, while exact-source options commit once a
 * block is marked complete.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;

namespace Quavefen.Tests.Core;

public class StabilizerTests
{
    /// <summary>
    /// The clock is shared by every Read in one test, so observation timestamps rise by exactly the
    /// advance given to each call.
    /// </summary>
    private readonly ManualClock _clock = new();
    private readonly List<DialogueEvent> _events = new();

    private SubtitleStabilizer Make(StabilizerOptions o) => new("ocr", SourceKind.Ocr, o, _clock);

    /// <summary>
    /// A null text sends an observation with no blocks, which the tests use for text that has left
    /// the screen. Complete stays null unless a test sets it.
    /// </summary>
    private void Read(SubtitleStabilizer s, string? text, double advanceMs = 100, bool? complete = null)
    {
        _clock.AdvanceMs(advanceMs);
        var blocks = text is null ? Array.Empty<TextBlock>() : new[] { new TextBlock { Text = text, Complete = complete } };
        _events.AddRange(s.Process(new TextObservation { SourceId = "ocr", Kind = SourceKind.Ocr, Timestamp = _clock.Now, Blocks = blocks }));
    }

    /// <summary>
    /// Filters to Committed events only; candidates, clears and abandons stay in the event list for
    /// other checks.
    /// </summary>
    private List<DialogueEvent> Committed => _events.Where(e => e.Kind == DialogueEventKind.Committed).ToList();

    [Fact]
    public void GrowingOcrTextCommitsOnceWhenSettledAndClearsWhenGone()
    {
        var s = Make(StabilizerOptions.ForOcr());
        Read(s, "Hallo");
        Read(s, "Hallo, wie");
        Read(s, "Hallo, wie geht es dir?");
        // Twelve identical frames at 100 ms each let the grown text settle, and twenty empty
        // frames then clear it. The expected result is a single commit marked Typewriter, one
        // candidate, and a LineCleared with the same line id as the last event.
        for (var i = 0; i < 12; i++) Read(s, "Hallo, wie geht es dir?");
        for (var i = 0; i < 20; i++) Read(s, null);

        var c = Assert.Single(Committed);
        Assert.Equal("Hallo, wie geht es dir?", c.SegmentText);
        Assert.True(c.Typewriter);
        var end = _events.Last();
        Assert.Equal(DialogueEventKind.LineCleared, end.Kind);
        Assert.Equal(c.LineId, end.LineId);
        Assert.Single(_events, e => e.Kind == DialogueEventKind.Candidate);
    }

    [Fact]
    public void TypewriterLineReleasesAFinishedSentenceBeforeTheRest()
    {
        var s = Make(StabilizerOptions.ForOcr());
        // Frames arrive 80 ms apart while the text grows. The first sentence is committed as
        // segment 0 and not final once more text follows it, and the rest is committed as final
        // segment 1 after settling.
        Read(s, "Wir müssen", 80);
        Read(s, "Wir müssen jetzt sofort los.", 80);
        Read(s, "Wir müssen jetzt sofort los. Der", 80);
        Read(s, "Wir müssen jetzt sofort los. Der Zug", 80);
        Read(s, "Wir müssen jetzt sofort los. Der Zug wartet nicht.", 80);
        for (var i = 0; i < 15; i++) Read(s, "Wir müssen jetzt sofort los. Der Zug wartet nicht.");

        Assert.Collection(Committed,
            first => { Assert.Equal("Wir müssen jetzt sofort los.", first.SegmentText); Assert.False(first.IsFinalSegment); Assert.Equal(0, first.SegmentIndex); },
            rest => { Assert.Equal("Der Zug wartet nicht.", rest.SegmentText); Assert.True(rest.IsFinalSegment); Assert.Equal(1, rest.SegmentIndex); });
    }

    [Fact]
    public void ExactSourceCommitsAsSoonAsTheSourceMarksTheLineComplete()
    {
        var s = Make(StabilizerOptions.ForExact());
        Read(s, "Ich komme", complete: false);
        Read(s, "Ich komme gleich zurück", complete: false);
        Assert.Empty(Committed);
        // Only the frame flagged complete commits, ten milliseconds after the previous frame. The
        // incomplete frames before it commit nothing.
        Read(s, "Ich komme gleich zurück", 10, complete: true);
        Assert.Equal("Ich komme gleich zurück", Assert.Single(Committed).SegmentText);
    }

    [Fact]
    public void AnExactSourcesNewLineThatBeginsLikeThePreviousOrNearlyMatchesItIsSpokenWhole()
    {
        var s = Make(StabilizerOptions.ForExact());
        // Each complete line commits whole, even when it is a shorter prefix of the previous line
        // or differs from it by one word.
        Read(s, "Ich warte am Hafen auf dich.", complete: true);
        Read(s, "Ich warte am Hafen.", complete: true);     // not a partial re-read: game text is exact
        Read(s, "Ich warte im Hafen.", complete: true);     // not OCR jitter
        Assert.Equal(["Ich warte am Hafen auf dich.", "Ich warte am Hafen.", "Ich warte im Hafen."], Committed.Select(c => c.SegmentText));
    }

    [Fact]
    public void ShortFlickerAndOcrJitterDoNotCommitTheLineAgain()
    {
        var s = Make(StabilizerOptions.ForOcr());
        for (var i = 0; i < 10; i++) Read(s, "Das ist ein sehr langer Satz.");
        Assert.Single(Committed);
        // A 50 ms frame with no text, followed by a one-letter misread, neither commits the line
        // again nor clears it.
        Read(s, null, 50);                              // one dropped frame
        Read(s, "Das ist ein sehr langer Satz.", 50);
        Read(s, "Das ist ein sehr Ianger Satz.");       // OCR misreads one letter
        for (var i = 0; i < 10; i++) Read(s, "Das ist ein sehr langer Satz.");
        Assert.Single(Committed);
        Assert.DoesNotContain(_events, e => e.Kind == DialogueEventKind.LineCleared);
    }

    [Fact]
    public void ALineReplacedBeforeItSettledIsAbandonedAndTheNewOneCommitted()
    {
        var s = Make(StabilizerOptions.ForOcr());
        // The first text is seen in a single frame and replaced before it settles. It is abandoned
        // with the reason asserted below, and only the second text commits.
        Read(s, "Erste Zeile, die gleich verschwindet.");
        Read(s, "Eine ganz andere Antwort kommt jetzt.");
        for (var i = 0; i < 10; i++) Read(s, "Eine ganz andere Antwort kommt jetzt.");

        Assert.Contains(_events, e => e.Kind == DialogueEventKind.Abandoned && e.Reason == "replaced before stable");
        Assert.Equal("Eine ganz andere Antwort kommt jetzt.", Assert.Single(Committed).SegmentText);
    }

    [Fact]
    public void MenuTextIsReportedAsAFilteredCandidateAndNeverCommitted()
    {
        var s = Make(StabilizerOptions.ForOcr());
        // A HUD readout only produces a candidate whose filter says it is not dialogue. With
        // SpeakAllText set, the same frames commit once.
        for (var i = 0; i < 12; i++) Read(s, "HP: 100/100");
        Assert.Empty(Committed);
        Assert.Contains(_events, e => e.Kind == DialogueEventKind.Candidate && e.Filter is { IsDialogue: false });

        var speakAll = Make(StabilizerOptions.ForOcr() with { SpeakAllText = true });
        _events.Clear();
        for (var i = 0; i < 12; i++) Read(speakAll, "HP: 100/100");
        Assert.Single(Committed);
    }

    [Fact]
    public void GameRulesExcludeATextEverySourceShares()
    {
        // Excluding the text in this FilterRules instance keeps it from committing, and
        // FilterRules.Default still has no excluded keys afterwards.
        var rules = new FilterRules();
        rules.Exclude("Drück mich nicht, ich bin nur ein Schild!");
        var s = Make(StabilizerOptions.ForOcr() with { Rules = rules });
        for (var i = 0; i < 12; i++) Read(s, "Drück mich nicht, ich bin nur ein Schild!");
        Assert.Empty(Committed);
        Assert.Empty(FilterRules.Default.ExcludedKeys);
    }

    [Fact]
    public void CommittedIndexStopsAfterTheWordAndItsPunctuation()
    {
        // The normalized key "Hallo wie" maps back to raw index 10, the length of "Hallo, wie", so
        // the comma is kept. The abbreviation "Dr." gives -1 as a sentence end, while "Ich bin
        // da." followed by more text ends after its period.
        Assert.Equal("Hallo, wie".Length, SubtitleStabilizer.CommittedIndex("Hallo, wie geht's?", TextNorm.Key("Hallo wie")));
        Assert.Equal(-1, SubtitleStabilizer.LastConfirmedSentenceEnd("Das ist Dr. Müller hier", 0));
        Assert.Equal("Ich bin da.".Length, SubtitleStabilizer.LastConfirmedSentenceEnd("Ich bin da. Du auch", 0));
    }
}
