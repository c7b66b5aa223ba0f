/*
 * Tests the cross-source deduplicator's ledger, the speaker-label parser and the dialogue filter.
 * Each test feeds hand-built committed events through a manual clock, so the deduplication window
 * only moves when a test advances it. The Line helper parses the speaker label first, so every
 * event carries the label and the label-free body alongside the raw text.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;

namespace Quavefen.Tests.Core;

public class DialogueTests
{
    /// <summary>
    /// Builds a Committed event on channel main. Body and SegmentText are the text with any speaker
    /// label removed, while Text and the block keep the raw text, so a labelled line and an
    /// unlabelled line can share a body.
    /// </summary>
    internal static DialogueEvent Line(string source, SourceKind kind, long id, string text)
    {
        var label = SpeakerLabelParser.Parse(text);
        return new DialogueEvent
        {
            Kind = DialogueEventKind.Committed, LineId = id, SourceId = source, SourceKind = kind, Channel = "main",
            Text = text, Body = label.Body, SegmentText = label.Body, Label = label,
            Block = new TextBlock { Text = text }, Timeline = new LineTimeline(),
        };
    }

    [Fact]
    public void TheSameLineFromTwoSourcesIsOneLine()
    {
        var clock = new ManualClock();
        // The 5000 passed here is the window in milliseconds that the ledger test later steps past
        // with AdvanceMs.
        var dedup = new CrossSourceDeduplicator(5000, clock);
        Assert.False(dedup.Check(Line("memory", SourceKind.Memory, 1, "Wir sehen uns morgen am Hafen.")).IsDuplicate);

        var twin = dedup.Check(Line("ocr", SourceKind.Ocr, 7, "Wir sehen uns morgen am Hafen"));
        Assert.True(twin.IsDuplicate);
        Assert.Equal("memory", twin.OriginalSource);
        Assert.Equal(1, twin.OriginalLine);
    }

    [Fact]
    public void LedgerRules()
    {
        var clock = new ManualClock();
        var dedup = new CrossSourceDeduplicator(5000, clock);
        var first = Line("ocr", SourceKind.Ocr, 1, "Der Schlüssel liegt unter der Matte.");
        dedup.Check(first);

        // The same source never twins itself; Peek records nothing.
        Assert.False(dedup.Check(Line("ocr", SourceKind.Ocr, 2, "Der Schlüssel liegt unter der Matte.")).IsDuplicate);
        // Peek reports without recording anything, which is why the memory line with the same
        // words right after it is still unique.
        Assert.False(dedup.Peek(Line("uia", SourceKind.Uia, 3, "Ganz andere Worte hier drin.")).IsDuplicate);
        Assert.False(dedup.Check(Line("memory", SourceKind.Memory, 4, "Ganz andere Worte hier drin.")).IsDuplicate);

        // A labelled twin from an earlier kind asks for the speaker to be rewritten.
        Assert.True(dedup.Check(Line("memory", SourceKind.Memory, 5, "Anna: Der Schlüssel liegt unter der Matte.")).Rewrite);

        // Forget drops the claim; a cleared line ages out after the window.
        dedup.Forget("memory", 4);
        Assert.False(dedup.Check(Line("uia", SourceKind.Uia, 6, "Ganz andere Worte hier drin.")).IsDuplicate);
        // Both OCR claims are cleared and the clock moves one millisecond past the 5000 ms window,
        // after which the old text from memory is unique.
        dedup.Cleared("ocr", 1);
        dedup.Cleared("ocr", 2);
        clock.AdvanceMs(5001);
        Assert.False(dedup.Check(Line("memory", SourceKind.Memory, 8, "Der Schlüssel liegt unter der Matte.")).IsDuplicate);

        // Text that normalizes to nothing is unique and never recorded.
        Assert.Equal(DedupDecision.Unique, dedup.Check(Line("ocr", SourceKind.Ocr, 9, "...")));
    }

    [Fact]
    public void SpeakerLabelsAreParsedAndNonDialogueIsFiltered()
    {
        // The name before the colon becomes Speaker and the rest becomes Body. Bracketed names are
        // read too, but a clock time such as 12:30 is not taken as a label.
        var p = SpeakerLabelParser.Parse("Fiona: Wir müssen los, bevor es dunkel wird.");
        Assert.Equal("Fiona", p.Speaker);
        Assert.Equal("Wir müssen los, bevor es dunkel wird.", p.Body);
        Assert.Equal("Kapitän", SpeakerLabelParser.Parse("[Kapitän] Alle Mann an Deck!").Speaker);
        Assert.False(SpeakerLabelParser.Parse("Es ist 12:30 Uhr.").HasSpeaker);
        Assert.True(SpeakerLabelParser.LooksLikeName("Fiona", out var name));
        Assert.Equal("Fiona", name);

        // Sentences count as dialogue, stat readouts such as HP or GPU figures as HUD, and a bare
        // fraction as garbage. A key prompt is not dialogue, and a default FilterResult reports
        // Unknown.
        Assert.True(DialogueFilter.Classify("Wir müssen los, bevor es dunkel wird.").IsDialogue);
        Assert.Equal(TextCategory.Hud, DialogueFilter.Classify("HP: 100/100").Category);
        Assert.Equal(TextCategory.Garbage, DialogueFilter.Classify("12 / 40").Category);
        Assert.Equal(TextCategory.Hud, DialogueFilter.Classify("GPU 65 °C 1800 MHz").Category);
        Assert.False(DialogueFilter.Classify("Drücke E zum Öffnen").IsDialogue);
        Assert.Equal(TextCategory.Unknown, default(FilterResult).Category);
    }
}
