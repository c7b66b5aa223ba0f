using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;

namespace Quavefen.Runtime.Sources.Ocr;

/// <summary>
/// Where on screen the dialogue appears. Wide-angle titles run their subtitles near the very bottom of the
/// window; vivid-style games place them mid-screen. One detector covers any placement by learning the
/// areas that keep producing new dialogue text and treating those as the dialogue region itself.
/// </summary>
public sealed class RegionDetector
{
    public const int UnscriptedTexts = 6;
    private Func<string, bool>? _isScriptLine;

    /// <summary>
    /// Optional knowledge of the script at hand (Ren'Py .rpy): a line seen there is real dialogue, no
    /// matter how short. Without it, a repeated short greeting and an endlessly-changing subtitle look
    /// alike, and a lazily re-read caption could be promoted from the wrong end of its strip.
    /// </summary>
    public Func<string, bool>? IsScriptLine
    {
        get => _isScriptLine;
        set
        {
            _isScriptLine = value;
            if (value is null) return;
            // Counts gathered under the general classifier are recomputed by the script; user
            // areas are left alone since they are never promoted or demoted.
            foreach (var c in _candidates.Where(c => !c.UserDefined))
                c.DialogueTexts = c.DistinctTexts.Count(k => IsDialogueText(k));
        }
    }

    /// <summary>Dialogue by the script when a script is known; the general classifier otherwise.</summary>
    public bool IsDialogueText(string body)
    {
        // Fewer than eight letters is never dialogue, even when the script holds the line.
        if (TextNorm.CountLetters(body) < 8) return false;
        var known = IsScriptLine;
        return known?.Invoke(body) ?? DialogueFilter.Classify(body).IsDialogue;
    }

    private readonly List<RegionCandidate> _candidates = new();

    public IReadOnlyList<RegionCandidate> Candidates => _candidates;

    public IEnumerable<RegionCandidate> Confirmed => _candidates.Where(c => c.Confirmed);
    public bool HasConfirmed => _candidates.Any(c => c.Confirmed);

    /// <summary>
    /// A user-dragged rectangle is the dialogue area, full stop - nothing is promoted out of it and
    /// nothing inside it is filtered (chat, floating lyrics and all).
    /// </summary>
    public void AddUserRegion(RectF r)
    {
        // Only one user area exists at a time; drawing a new one replaces the old.
        _candidates.RemoveAll(c => c.UserDefined);
        _candidates.Add(new RegionCandidate { Box = r, MaxExtent = r, Confirmed = true, UserDefined = true });
    }

    /// <summary>
    /// A real dialogue box never spans the window; a strip that tall swallowed the game's whole bottom
    /// half along with the debug overlay, and everything between two large text changes got filtered.
    /// </summary>
    public static bool IsPlausibleLearned(RectF r) => r.Height <= 0.5f;

    /// <summary>
    /// A view built off the text layer (vn-osd feed edges) is already the dialogue body - it is not a
    /// place to discover, it IS the place.
    /// </summary>
    public void AddKnownRegion(RectF r)
    {
        // A box taller than half the window is ignored rather than clamped.
        if (!IsPlausibleLearned(r)) return;
        _candidates.Add(new RegionCandidate { Box = r, MaxExtent = r, Confirmed = true, Fixed = true });
        Consolidate();
    }

    /// <summary>
    /// Two areas overlap when they share more than three tenths of the smaller one's height and more
    /// than three tenths of the smaller one's width.
    /// </summary>
    private static bool AreasOverlap(RectF a, RectF b)
    {
        float vOverlap = MathF.Max(0, MathF.Min(a.Bottom, b.Bottom) - MathF.Max(a.Y, b.Y));
        float hOverlap = MathF.Max(0, MathF.Min(a.Right, b.Right) - MathF.Max(a.X, b.X));
        return vOverlap > 0.3f * MathF.Min(a.Height, b.Height) && hOverlap > 0.3f * MathF.Min(a.Width, b.Width);
    }

    /// <summary>
    /// Merge confirmed areas that overlap. A subtitle strip split in two - its top half catches the cut-off
    /// bottom of the line above - would otherwise drop whichever line lands between the two boxes, and one
    /// killed line makes the reader skip every following subtitle until new text happens to appear.
    /// </summary>
    public bool Consolidate()
    {
        bool changed = false;
        // User areas sort first so they absorb others and are never removed; among the rest, the
        // area with the most dialogue survives a merge.
        var confirmed = _candidates.Where(c => c.Confirmed).OrderByDescending(c => c.UserDefined)
            .ThenByDescending(c => c.DialogueTexts).ToList();
        for (int i = 0; i < confirmed.Count; i++)
        {
            var a = confirmed[i];
            // A candidate merged away earlier in this pass may still sit in the snapshot list, so
            // membership is checked again.
            if (!_candidates.Contains(a)) continue;
            for (int j = i + 1; j < confirmed.Count; j++)
            {
                var b = confirmed[j];
                if (!_candidates.Contains(b) || !AreasOverlap(a.MaxExtent, b.MaxExtent)) continue;
                // A user area keeps its drawn rectangle and counts unchanged, yet still swallows
                // overlapping learned areas.
                if (!a.UserDefined)
                {
                    a.MaxExtent = a.MaxExtent.Union(b.MaxExtent);
                    a.Fixed |= b.Fixed;
                    a.Observations += b.Observations;
                    a.DialogueTexts += b.DialogueTexts;
                    foreach (var k in b.DistinctTexts) a.DistinctTexts.Add(k);
                }
                if (!b.UserDefined) { _candidates.Remove(b); changed = true; }
            }
        }
        return changed;
    }

    /// <summary>
    /// Feed the dialogue line(s) found on screen. New areas are tracked; confirmed ones returned with
    /// newly-seen text so the caller can decide what to do with it (auto-queue, or "is that a character
    /// expression?" on a user-first-line setup).
    /// </summary>
    public List<RegionCandidate> Update(IReadOnlyList<TextBlock> blocks, long now,
                                        List<RegionCandidate>? demoted = null)
    {
        var fresh = new List<RegionCandidate>();
        foreach (var b in blocks)
        {
            if (b.Bounds is not RectF box || box.IsEmpty) continue;
            // Matched before the key check, so a too-short text neither creates nor updates an
            // area.
            var c = Match(box);
            string key = TextNorm.Key(b.Text);
            if (key.Length < 2) continue;
            if (c is null)
            {
                c = new RegionCandidate { Box = box, MaxExtent = box, FirstSeen = now, LastChanged = now, LastKey = key };
                _candidates.Add(c);
            }
            c.Observations++;
            c.LastSeen = now;
            c.Box = Blend(c.Box, box);
            c.MaxExtent = c.MaxExtent.Union(box);
            // A key that only grows from the last one, a line still typing out, does not count as
            // a change.
            if (key != c.LastKey && !TextNorm.IsGrowth(c.LastKey, key))
                c.LastChanged = now;
            c.LastKey = key;
            if (c.DistinctTexts.Add(key))
            {
                // Dialogue-likeness goes by the body alone: a labelled line in a maybe-region is what
                // later promotion keys off, so a lazy caption carrying a sticky name still counts as the
                // line it is. Judging "Alice  Walk away" overall would undercount its own prefix region.
                var body = SpeakerLabelParser.Parse(b.Text).Body;
                if (IsDialogueText(body))
                {
                    c.DialogueTexts++;
                    if (IsScriptLine is not null)
                    {
                        _scriptSeen.Add(box);
                        // Only the last eight script-line boxes are kept, so NeverScripted weighs
                        // recent placement only.
                        if (_scriptSeen.Count > 8) _scriptSeen.RemoveAt(0);
                    }
                }
            }
            if (!c.Confirmed && ShouldConfirm(c))
            {
                c.Confirmed = true;
                fresh.Add(c);
            }
        }
        // Confirming may merge two overlapping candidates into one; then drop whichever fresh area did
        // not survive, so the caller does not draw a box and learn text for a region already erased.
        if (fresh.Count > 0 && Consolidate())
            fresh.RemoveAll(p => !_candidates.Contains(p));
        // A region that has turned out to be mostly chatter - a lobby's name tags, a scrolling feed -
        // is not the dialogue box, confirmed though it was on an early luck.
        foreach (var c in _candidates.Where(c => c.Confirmed && !c.UserDefined && (c.DistinctTexts.Count >= 30 && !MostlyDialogue(c) || NeverScripted(c))).ToList())
        {
            c.Confirmed = false;
            demoted?.Add(c);
        }
        // Unconfirmed areas unseen for two minutes are dropped; demoted ones count as unconfirmed
        // and go too.
        _candidates.RemoveAll(c => !c.Confirmed && MonoClock.ToMs(now - c.LastSeen) > 120000);
        // Candidates accumulate as the same text is re-grouped across overlapping boxes. Everything seen
        // only once or twice is junk by definition, so drop it once the list gets long - this also
        // garbage-collects regions promoted out of a maybe-region that are not dialogue after all.
        if (_candidates.Count > 40)
            _candidates.RemoveAll(c => !c.Confirmed && c.DialogueTexts == 0);
        return fresh;
    }

    private readonly List<RectF> _scriptSeen = new();

    /// <summary>
    /// A place the script's dialogue never appears at, seen enough to be sure: it showed several distinct
    /// texts, none of them dialogue, while the script's lines were recently seen somewhere outside its
    /// read area. A fixed wide box the game keeps open for its own use would otherwise read the game's
    /// labels and its choice list as the story. This requires the script to be loaded.
    /// </summary>
    private bool NeverScripted(RegionCandidate c) =>
        IsScriptLine is not null && c.DialogueTexts == 0 && c.DistinctTexts.Count >= 6
        && _scriptSeen.Any(b => !(b.CenterX >= c.ReadArea.X && b.CenterX <= c.ReadArea.Right
                               && b.CenterY >= c.ReadArea.Y && b.CenterY <= c.ReadArea.Bottom));

    /// <summary>
    /// A place that keeps producing new text is the dialogue area - but a region with no actual dialogue
    /// among many distinct texts is a chat box or a feed, and confirming it would start reading that.
    /// Two dialogue texts confirm outright; one, a few times over, as long as it is a real sentence
    /// rather than a two-syllable response that OCR fragments produce.
    /// </summary>
    private static bool ShouldConfirm(RegionCandidate c) =>
        (c.DialogueTexts >= 2 || (c.DialogueTexts >= 1 && c.Observations >= 2 && c.LastKey.Length >= 18))
        && MostlyDialogue(c);

    /// <summary>
    /// A few spoken lines hand confirmation to a region that is mostly somewhere else - a lobby's name
    /// tags, a feed - and everything it finds is then bound as dialogue. Once a region has shown ten or
    /// more distinct texts, at least one in ten of them must be dialogue.
    /// </summary>
    private static bool MostlyDialogue(RegionCandidate c) =>
        c.DistinctTexts.Count < 10 || c.DialogueTexts * 10 >= c.DistinctTexts.Count;

    private RegionCandidate? Match(RectF box)
    {
        RegionCandidate? best = null;
        float bestScore = 0;
        foreach (var c in _candidates)
        {
            // The observed extent, widened a little on every side: matching against anything tighter is
            // how one dialogue area splits into two (both created for the very first line they each see)
            // instead of the second being recognized as part of the same area.
            var a = c.MaxExtent.Inflate(0.02f, 0.02f);
            float vOverlap = MathF.Max(0, MathF.Min(a.Bottom, box.Bottom) - MathF.Max(a.Y, box.Y)) /
                             MathF.Max(0.0001f, MathF.Min(a.Height, box.Height));
            float hOverlap = MathF.Max(0, MathF.Min(a.Right, box.Right) - MathF.Max(a.X, box.X)) /
                             MathF.Max(0.0001f, MathF.Min(a.Width, box.Width));
            // Boxes starting within 0.03 of the same left edge get a bonus of 0.5, so a shorter
            // line under a long one can still match.
            float hLocked = MathF.Abs(a.X - box.X) < 0.03f ? 0.5f : 0;
            float score = vOverlap * (hOverlap + hLocked);
            // Two boxes stacked at the same x are separate subtitle lines, not one area - horizontal
            // overlap alone isn't evidence they're the same dialogue area.
            if (vOverlap <= 0.4f || (hOverlap <= 0.3f && hLocked <= 0)) continue;
            if (score > bestScore) { best = c; bestScore = score; }
        }
        return best;
    }

    /// <summary>
    /// Box moves a fifth of the way toward each new sighting, so one odd OCR box barely shifts it;
    /// MaxExtent keeps the full range.
    /// </summary>
    private static RectF Blend(RectF a, RectF b) => new(
        a.X * 0.8f + b.X * 0.2f, a.Y * 0.8f + b.Y * 0.2f,
        a.Width * 0.8f + b.Width * 0.2f, a.Height * 0.8f + b.Height * 0.2f);
}
