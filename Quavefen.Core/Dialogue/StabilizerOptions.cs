using System.Diagnostics.CodeAnalysis;
using Quavefen.Core.Text;

namespace Quavefen.Core.Dialogue;

/// <summary>The stabilizer's full runtime knob set. Every timing, debounce, and confirmation knob in the voice
/// pipeline lives here rather than as a hard-coded constant, so a test, the capture harness, or the desktop engine
/// can each pick a preset (<see cref="ForExact"/> or <see cref="ForOcr"/>) and fine-tune it without touching the
/// stabilizer code. Construct it with an object initializer (<c>new StabilizerOptions { ... }</c>).</summary>
/// <param name="ExactSource">True when the observation text is authoritative game text rather than OCR — skips the
/// misfire guards and lets visible source lines speak directly.</param>
/// <param name="ClearAfterMs">How long (ms) the hold lingers after the line was last seen, before a break may be revoked.</param>
/// <param name="MissesToClear">Consecutive clean misses required before the hold is revoked (0/1/2 are distinct levels).</param>
/// <param name="ReappearDebounceMs">How long (ms) a revoked line must stay absent before a reappearance may speak again.</param>
/// <param name="RepeatWindowMs">The window (ms) within which a repeat of a recently-sent line (the same line re-appearing) is debounced.</param>
/// <param name="RepeatMinLetters">The shortest line (in letters) the repeat-debounce applies to — short lines may legitimately recur.</param>
/// <param name="MinSettleMs">The minimum pre-speak settle time (ms) a resolved line must wait for before being sent.</param>
/// <param name="OpenEndedSettleMs">The settle extension (ms) added when the line does not end in terminal punctuation (an open phrase in an RPG awaiting a definite beat).</param>
/// <param name="TypewriterMinSettleMs">The minimum settle time (ms) for a still-typing fragment.</param>
/// <param name="TypewriterMaxSettleMs">The cap on how long (ms) the typewriter settle may extend the wait while the reveal keeps growing.</param>
/// <param name="TypewriterOpenEndedSettleMs">The typewriter settle extension (ms) when the revealed text does not end a phrase.</param>
/// <param name="OcrConfirmations">The number of matching frames a read must appear in before OCR trusts it (noise filter).</param>
/// <param name="EarlySegmentMinLetters">The shortest early segment (letters) a window must reveal before an early release commits it.</param>
/// <param name="EarlySegmentMaxWaitMs">The deadline (ms) by which a released early segment must still arrive, or the cast is abandoned.</param>
/// <param name="ClauseSegmentMinLetters">The shortest clause segment (letters) a window must reveal before the clause early release commits.</param>
/// <param name="SpeechLettersPerSecond">The assumed narration rate (letters/sec) used to time a released segment's deadline.</param>
/// <param name="SpeakAllText">Every new surface this window observes is approved for narration (the window carries only
/// dialogue), so it is read whether or not a text-export observation corroborates it — subtitle-mode or otherwise a
/// screen-only game.</param>
/// <param name="Rules">The filter rule set used to normalize/classify an observation.</param>
/// <param name="Voiced">Returns true when the speaker's own voice already covers the speaker-name prefix (so the
/// host strips the prefix before speaking and the speaker isn't dropped as a dialogue prefix/UI echo).</param>
public sealed record StabilizerOptions
{
    /// <summary>
    /// ExactSource defaults to false, so a bare new StabilizerOptions() carries the same values as
    /// ForOcr(). Every OCR guard below is on unless a caller or ForExact turns it off. Setting
    /// ExactSource alone does not zero the debounce or confirmation values; ForExact sets those
    /// explicitly alongside it.
    /// </summary>
    public bool ExactSource { get; init; }
    /// <summary>
    /// ForExact sets this to 0, leaving no linger once a line is gone. Under OCR, the 220 ms
    /// default works together with MissesToClear: a brief flicker shorter than this window should
    /// not revoke a break.
    /// </summary>
    public double ClearAfterMs { get; init; } = 220;
    /// <summary>
    /// ForExact lowers this from 2 to 1, so exact text is revoked on the first clean miss. The
    /// default of 2 lets one dropped OCR frame pass without revoking the hold. Per the class
    /// comment, 0, 1 and 2 are distinct levels, so 0 is not the same as 1.
    /// </summary>
    public int MissesToClear { get; init; } = 2;
    /// <summary>
    /// ForExact sets this to 0, so a revoked exact line may speak again as soon as it reappears.
    /// With the OCR default, a line that vanished and returned within 450 ms is treated as the same
    /// appearance and stays silent.
    /// </summary>
    public double ReappearDebounceMs { get; init; } = 450;
    /// <summary>
    /// At 3000 ms, the same line re-read within three seconds of being sent is debounced. ForExact
    /// sets this to 0, a window of no width, so exact repeats are never suppressed by it.
    /// </summary>
    public double RepeatWindowMs { get; init; } = 3000;
    /// <summary>
    /// Lines shorter than this many letters are exempt from the repeat debounce, so a 9-letter line
    /// can repeat immediately while a 10-letter one cannot. ForExact leaves this at 10, but with
    /// RepeatWindowMs at 0 it has no effect there.
    /// </summary>
    public int RepeatMinLetters { get; init; } = 10;
    /// <summary>
    /// Both OpenEndedSettleMs and this minimum default to 320, so with default values a line
    /// lacking terminal punctuation waits no longer than a finished one. Only raising
    /// OpenEndedSettleMs creates the extra wait. The ordering rules in the comments on the
    /// typewriter knobs are relative to this value: raising it past TypewriterMaxSettleMs (600)
    /// breaks the documented ordering unless that cap is raised as well.
    /// </summary>
    public double MinSettleMs { get; init; } = 320;

    /// <summary>
    /// Total time (ms) a line that appears to end without terminal punctuation must stay
    /// continuously present before we'll speak it, instead of the much shorter
    /// <see cref="MinSettleMs"/>. Catches the synthesis cutting a still-typing line (e.g.
    /// "Oh no, your face just" with the rest still inside the box) — boiled down, terminal
    /// punctuation is a strong "the line is done" signal, and its absence is a strong "wait"
    /// signal. Must be &gt;= <see cref="MinSettleMs"/>; ignored when <see cref="ExactSource"/>.
    /// </summary>
    public double OpenEndedSettleMs { get; init; } = 320;

    /// <summary>
    /// Minimum settle time (ms) for a line that's still typing in — i.e. whose OCR'd text grew
    /// since the previous observation of the same source. A genuinely complete sentence doesn't
    /// grow between observations; only a typewriter-animated line still has more to reveal, so
    /// this is the signal that separates the two. It bounds how soon the FIRST spoken segment can
    /// start (a decode-chunked bubble drip also satisfies it trivially, since the next chunk
    /// lands more than this long after the previous one), while
    /// <see cref="TypewriterMaxSettleMs"/> bounds how long a typewriter line end can hide behind
    /// it — a segment is always spoken by the time it's been idle that long, regardless of how
    /// long the typewriter is still going. Must be &lt;= <see cref="MinSettleMs"/>, both &lt;=
    /// <see cref="TypewriterMaxSettleMs"/>; ignored when <see cref="ExactSource"/>.
    /// </summary>
    public double TypewriterMinSettleMs { get; init; } = 90;

    /// <summary>Cap (ms) on how long the typewriter settle may keep extending the wait while the
    /// reveal keeps growing. Default 600.</summary>
    public double TypewriterMaxSettleMs { get; init; } = 600;

    /// <summary>Typewriter settle (ms) used when the revealed text does not yet end a phrase.
    /// Default 900.</summary>
    public double TypewriterOpenEndedSettleMs { get; init; } = 900;

    /// <summary>Number of OCR observations a candidate line must appear in before we trust the
    /// read. Default 2: the engine OCRs once, and the stabilizer holds a line until the next
    /// (stabilizing) read agrees — so the guarantee holds and the value is ignored. Raise it (e.g.
    /// 3) to wait for an extra independent read and suppress misfires at the cost of a second of
    /// typewriter-open silence + extra CPU.</summary>
    public int OcrConfirmations { get; init; } = 2;

    /// <summary>Shortest early-segment (letters) an early release commits when a window reveals it near a
    /// scan advance, pulling the next window's first words forward so the read sounds
    /// uninterrupted. Default 16.</summary>
    public int EarlySegmentMinLetters { get; init; } = 16;

    /// <summary>
    /// How long (ms) the line's incremental segment extraction (a completed sentence or clause of
    /// a still-typing line, via <see cref="SpeechCandidate.TryExtractSpeakableSegment"/>) may wait
    /// for a clean (un-pinned) window before giving up and releasing a pinned one as-is. The fresh
    /// window only becomes the one speaking once its text is clean ("does not mesh") — the signal
    /// that its scan left the old window frozen and clicked forward, a settled marker — so this
    /// caps the stall behind an advance, and a clean window releases on arrival. Not a deadline
    /// from the segment first qualifying: a segment that qualifies after ≥ this elapses is still
    /// waiting for the clean window.
    /// </summary>
    public double EarlySegmentMaxWaitMs { get; init; } = 300;

    /// <summary>
    /// Minimum length (letters) of a clause added early from a still-typing line by
    /// <see cref="SpeechCandidate.TryExtractSpeakableSegment"/>, so a fast click can still release
    /// text before the line ends without producing a micro-chip from a stray comma far inside a
    /// short phrase. Unused (the 16-letter sentence gate applies) when
    /// <see cref="SpeechCandidate.SplitAtClauses"/> is off — still called via
    /// <see cref="StabilizerOptions.ForOcr"/> callers that don't set its sibling
    /// <see cref="EarlySegmentMinLetters"/>.
    /// </summary>
    public int ClauseSegmentMinLetters { get; init; } = 28;

    /// <summary>
    /// Speaking pace (letters per second) assumed by
    /// <see cref="DialogueStabilizer.ProcessRecognition"/> when a typewriter-animated line is
    /// released incrementally: how long a segment's release window waits for the on-screen reveal
    /// to line up before it's spoken anyway, mirroring the playback queue's own overflow deadline
    /// formula. Only controls the deadline wait; speeding up the displayed text itself is the host
    /// toolkit's job (a caption's <c>text-transition</c>, a terminal's typing animation, etc.).
    /// Ignored when <see cref="ExactSource"/> is set (whole lines speak directly).
    /// </summary>
    public double SpeechLettersPerSecond { get; init; } = 16;

    /// <summary>Every new surface this window observes is approved for narration (the window
    /// carries only dialogue): read each instance once, in the order it resolves. Off (the default
    /// OCR shape) the stabilizer waits for a clean, settled card it can corroborate against the
    /// game's text export and hunts that line's yet-unspoken portion, catching up across
    /// consecutive lines — the subtitle-window path. On, every dialogue surface is narrated once
    /// shortly after it appears, whether or not the export ever gets a matching entry (it often
    /// doesn't for a standalone screen-only game). Trades semantic segmentation for dropped
    /// reinforcement on such games.</summary>
    public bool SpeakAllText { get; init; }

    /// <summary>
    /// Both presets keep this default. Because this is a record, a with-expression copies the
    /// reference to the rule set rather than cloning the rules. Assign a new FilterRules to change
    /// filtering for one instance, instead of altering the shared default.
    /// </summary>
    public FilterRules Rules { get; init; } = FilterRules.Default;

    /// <summary>
    /// Returns true when the speaker's own voice already covers the speaker-name prefix,
    /// so the host strips the prefix before speaking and the speaker isn't dropped as a
    /// dialogue prefix. Preset matching (better OCR tolerance, tighter unit-suffix logic) lives
    /// host-side behind this delegate.
    /// </summary>
    public Func<string, string, bool>? Voiced { get; init; }

    /// <summary>Settings used for exact game text (the native bridge, DummyHook). The OCR-noise
    /// guards — the debounces, the revoke limiter, the extra confirmations — turn off.</summary>
    public static StabilizerOptions ForExact() => new()
    {
        ExactSource = true,
        ClearAfterMs = 0,
        MissesToClear = 1,
        ReappearDebounceMs = 0,
        RepeatWindowMs = 0,
        OcrConfirmations = 1,
        OpenEndedSettleMs = 260,
    };

    /// <summary>The full OCR guard set — what the overlay's own engine uses when it's reading
    /// pixels formation by formation. A caller who has an exact-export observer wired alongside
    /// OCR may still pick <see cref="ForExact"/> when that observer is the one producing the
    /// actual lines; the stabilizer treats each <see cref="RecognitionObservation"/> by what it
    /// carries, not by which toolkit produced it.</summary>
    public static StabilizerOptions ForOcr() => new() { ExactSource = false };
}
