using Quavefen.Core.Text;
using Quavefen.Core.Timing;

namespace Quavefen.Core.Dialogue;

/// <summary>
/// The subtitle core. Turns a stream of noisy <see cref="TextObservation"/>s into
/// <see cref="DialogueEvent"/>s: OCR flicker in, clean sentences out. One instance per source.
///
/// Typewriter mode:
///   A line grows by appending: "Hallo" → "Hallo wie" → "Hallo wie geht". While the text keeps
///   growing it is a *candidate*; finished sentences may be released early as segments, and the
///   rest is committed once the text has been quiet for its settle time.
/// </summary>
public sealed partial class SubtitleStabilizer
{
    private readonly string _sourceId;
    private readonly SourceKind _kind;
    private readonly StabilizerOptions _o;
    private readonly IClock _clock;
    /// <summary>
    /// Static and incremented with Interlocked, so line ids stay unique across all stabilizer
    /// instances in the process.
    /// </summary>
    private static long s_nextLineId;

    // Channels are disjoint screen regions, so lines in different channels never merge.
    private readonly Dictionary<string, Channel> _channels = new();
    private readonly List<Recent> _recent = new();
    private long _lastTraceId;
    private long _commits;
    private readonly HashSet<string> _typewriterChannels = new();

    /// <summary>Absence after which a channel clears even without enough fresh misses.</summary>
    private const double SilentSourceClearMs = 1500.0;

    public SubtitleStabilizer(string sourceId, SourceKind kind, StabilizerOptions options, IClock? clock = null)
    {
        _sourceId = sourceId;
        _kind = kind;
        _o = options;
        _clock = clock ?? SystemClock.Instance;
    }

    /// <summary>LineIds of everything still on screen.</summary>
    public IEnumerable<long> VisibleLineIds =>
        _channels.Values.Where(c => c.AbsentSince is null && c.Key.Length > 0).Select(c => c.LineId);

    public bool IsVisible(long lineId) => _channels.Values.Any(c =>
        c.LineId == lineId && c.Key.Length > 0 && c.AbsentSince is null);

    /// <summary>Visible subtitle text keys.</summary>
    public IReadOnlyList<string> VisibleKeys() =>
        _channels.Values
            .Where(c => c.Key.Length > 0 && c.AbsentSince is null)
            .Select(c => c.Key)
            .ToList();

    /// <summary>
    /// Feed one observation. Returns the events it produced, in order.
    /// </summary>
    public List<DialogueEvent> Process(TextObservation obs)
    {
        var events = new List<DialogueEvent>();
        var now = obs.Timestamp;
        _lastTraceId = obs.TraceId;

        // 1. Collapse this snapshot per channel. OCR often reads the same box in two pieces;
        //    joining lets a continuation line compare against itself, not against its own half.
        var blocks = new Dictionary<string, TextBlock>();
        foreach (var b in obs.Blocks)
            if (!string.IsNullOrWhiteSpace(b.Text))
                blocks[b.Channel] = blocks.TryGetValue(b.Channel, out var prev) ? Join(prev, b) : b;

        // 2. Channels that are absent right now.
        foreach (var (name, ch) in _channels.ToList())
        {
            if (blocks.ContainsKey(name)) continue;
            // Only the first absent snapshot sets the time, so the clear is timed from when the
            // line actually vanished.
            ch.AbsentSince ??= now;
            // Only an OCR snapshot that genuinely read the screen builds towards a clear;
            // rescanning an unchanged frame proves nothing about the subtitle being gone.
            if (obs.Fresh) ch.Misses++;
            if (Gone(ch, now))
                Clear(name, ch, ch.AbsentSince!.Value, events);
        }

        // 3. Present channels.
        foreach (var (name, block) in blocks)
            Observe(name, block, now, obs.ChangeTimestamp ?? now, obs.Fresh, events);

        // 4. Drive timers — a quiet period only settles when something checks it.
        Tick(now, events);

        return events;
    }

    private static TextBlock Join(TextBlock prev, TextBlock b)
    {
        var pk = TextNorm.Key(prev.Text);
        var bk = TextNorm.Key(b.Text);
        var bounds = prev.Bounds is { } pb && b.Bounds is { } bb ? pb.Union(bb) : prev.Bounds ?? b.Bounds;
        // Normalised keys decide the join. A piece already contained in the earlier reading is
        // dropped, and a reading that contains the earlier one replaces it.
        if (bk.Length == 0 || pk.Contains(bk, StringComparison.Ordinal)) return prev;
        if (bk.Contains(pk, StringComparison.Ordinal)) return b with { Bounds = bounds };   // newer reading wins
        // A genuine two-piece read: join both pieces.
        return prev with { Text = prev.Text + " " + b.Text, Bounds = bounds };
    }

    /// <summary>Re-evaluate timers without new input.</summary>
    public List<DialogueEvent> Tick(long now)
    {
        var events = new List<DialogueEvent>();
        Tick(now, events);
        return events;
    }

    private void Tick(long now, List<DialogueEvent> events)
    {
        foreach (var (name, ch) in _channels.ToList())
        {
            if (Gone(ch, now)) Clear(name, ch, ch.AbsentSince!.Value, events);
            else if (!ch.Finished && ch.AbsentSince is null) TryCommit(name, ch, now, events);
        }

        // Recent entries are kept long enough for both reappear checks in StartLine. For example,
        // with a debounce of 250 and a repeat window of 3000, keep = max(1000, 3000) = 3000 ms.
        // The inner Max keeps the window at least 4 ms when the debounce is zero.
        var keep = Math.Max(Math.Max(_o.ReappearDebounceMs, 1) * 4, _o.RepeatWindowMs);
        _recent.RemoveAll(r => MonoClock.ToMs(now - r.ClearedAt) > keep);
    }

    /// <summary>
    /// A channel clears only once it has been absent for ClearAfterMs and has either collected
    /// MissesToClear fresh misses or stayed absent for max(ClearAfterMs, 1500 ms). For example,
    /// with ClearAfterMs 300 and MissesToClear 3, a source that delivers only one fresh miss still
    /// clears at 1500 ms.
    /// </summary>
    private bool Gone(Channel ch, long now) =>
        ch.AbsentSince is { } since && (MonoClock.ToMs(now - since) is var ms
            && ms >= _o.ClearAfterMs && (ch.Misses >= _o.MissesToClear || ms >= Math.Max(_o.ClearAfterMs, SilentSourceClearMs)));

    // --- per-channel state machine ---

    private Channel StartLine(string name, TextBlock block, string text, string key, long now, long changeTs)
    {
        // A line that went absent in another channel and shows up here is re-adopted rather
        // than emitted again, keeping its committed progress.
        foreach (var (otherName, reappear) in _channels)
        {
            // Removing from _channels is only possible here because the method returns right away,
            // so the enumeration never continues over the changed dictionary.
            if (otherName != name && reappear.AbsentSince is not null && TextNorm.SameLine(reappear.Key, key, 0.88))
            {
                _channels.Remove(otherName);
                reappear.Text = text; reappear.Key = key; reappear.Block = block;
                reappear.LastSeen = now; reappear.AbsentSince = null; reappear.Misses = 0;
                reappear.Confirmations++;
                return reappear;
            }
        }

        // Did this same line clear a moment ago and come back untouched? Adopt its id and
        // committed progress instead of committing it again.
        // Repeat window: the same line reappears after a fadeout. Only when that line was
        // replaced without new dialogue being committed since, and has real text.
        var repeatable = _o.RepeatWindowMs > 0
            && TextNorm.CountLetters(key) >= _o.RepeatMinLetters;
        // A recent line is adopted if it cleared within ReappearDebounceMs. It is also adopted
        // within RepeatWindowMs if it was replaced, has at least RepeatMinLetters letters, and no
        // Committed event has been made since it ended (_commits unchanged). When several match,
        // the most recently cleared one wins.
        var old = _recent
            .Where(x => TextNorm.SameLine(x.Key, key, 0.88) && (MonoClock.ToMs(now - x.ClearedAt) is var dt
                && (dt < _o.ReappearDebounceMs || (repeatable && x.Replaced && x.CommitsAtEnd == _commits
                    && dt < _o.RepeatWindowMs))))
            .OrderByDescending(x => x.ClearedAt)
            .FirstOrDefault();
        if (old is not null)
        {
            _recent.Remove(old);
            // A re-adopted line keeps its id, timeline and committed progress. Starting with 2
            // confirmations lets it pass the OCR confirmation check sooner than a new line.
            return new Channel
            {
                LineId = old.LineId, Text = text, Key = key, Block = block,
                Timeline = old.Timeline,
                LastChange = now, LastSeen = now, Confirmations = 2, // it proved itself once already
                Finished = old.Finished, Segments = old.Segments, CommittedKey = old.CommittedKey,
                CandidateSent = true, // it returned, it was not "gone"
                // Growth cadence is not inherited; typewriter mode is remembered per channel.
                TypewriterChannel = _typewriterChannels.Contains(name),
                BestConfidence = block.Confidence,
            };
        }
        return new Channel
        {
            LineId = Interlocked.Increment(ref s_nextLineId),
            Text = text, Key = key, Block = block,
            Timeline = new LineTimeline { FirstVisible = Math.Min(changeTs, now), FirstDetected = _clock.Now, FullTextSeen = now },
            LastChange = now, LastSeen = now, Confirmations = 1,
            TypewriterChannel = _typewriterChannels.Contains(name),
            BestConfidence = block.Confidence,
        };
    }


    /// <summary>
    /// One channel's reading. A new text starts (or re-adopts) a line; a reading that extends the
    /// line is growth and measures the typewriter cadence; OCR jitter of the same line and partial
    /// re-reads keep the line; anything else replaces it. Commits are left to the timers.
    /// </summary>
    private void Observe(string name, TextBlock block, long now, long changeTs, bool fresh, List<DialogueEvent> events)
    {
        var text = TextNorm.Clean(block.Text);
        var key = TextNorm.Key(text);
        // Punctuation or markup alone is no line, and no proof that the current one is gone.
        if (key.Length == 0) return;
        var changedAt = Math.Min(changeTs, now);

        if (!_channels.TryGetValue(name, out var ch))
        {
            ch = StartLine(name, block, text, key, now, changeTs);
            _channels[name] = ch;
            EmitCandidate(name, ch, events);
            return;
        }

        ch.LastSeen = now;
        ch.AbsentSince = null;
        ch.Misses = 0;

        if (key == ch.Key || (!_o.ExactSource && key.Length < ch.Key.Length && ch.Key.StartsWith(key, StringComparison.Ordinal)))
        {
            // The same line again, or (OCR only) a partial re-read of it: the longer reading stays. Only a
            // fresh read of the screen confirms it.
            if (key == ch.Key) { ch.Text = text; ch.Block = block; }
            if (fresh) ch.Confirmations++;
            ch.BestConfidence = Math.Max(ch.BestConfidence, block.Confidence);
            return;
        }

        if (TextNorm.IsGrowth(ch.Key, key))
        {
            // Typewriter growth: the cadence of the reveal sets the settle time.
            var interval = Math.Max(0, MonoClock.ToMs(changedAt - ch.LastChange));
            var added = key.Length - ch.Key.Length;
            ch.GrowthIntervalMs = ch.GrowthSteps == 0 ? interval : 0.5 * ch.GrowthIntervalMs + 0.5 * interval;
            ch.GrowthCharsPerStep = ch.GrowthSteps == 0 ? added : 0.5 * ch.GrowthCharsPerStep + 0.5 * added;
            ch.GrowthSteps++;
            ch.TypewriterChannel = true;
            _typewriterChannels.Add(name);
            ch.Text = text; ch.Key = key; ch.Block = block;
            ch.LastChange = changedAt;
            ch.Timeline.FullTextSeen = now;
            // A grown reading is a new read that needs its own confirmation.
            ch.Confirmations = 1;
            ch.BestConfidence = Math.Max(ch.BestConfidence, block.Confidence);
            // A line that was committed and grows again has an uncommitted remainder now.
            ch.Finished = false;
            EmitCandidate(name, ch, events);
            return;
        }

        if (!_o.ExactSource && TextNorm.SameLine(ch.Key, key))
        {
            // OCR jitter of the same line: the more confident reading wins, and it confirms.
            if (block.Confidence >= ch.BestConfidence)
            {
                ch.Text = text; ch.Key = key; ch.Block = block;
                ch.BestConfidence = block.Confidence;
            }
            if (fresh) ch.Confirmations++;
            return;
        }

        // Another line replaced this one in the same channel.
        EndLine(name, ch, now, events, replaced: true);
        Remember(name, ch, now, replaced: true);
        _channels.Remove(name);
        var next = StartLine(name, block, text, key, now, changeTs);
        _channels[name] = next;
        EmitCandidate(name, next, events);
    }


    private void EmitCandidate(string name, Channel ch, List<DialogueEvent> events)
    {
        if (ch.CandidateSent) return;
        ch.CandidateSent = true;
        // A candidate is sent at most once per line.
        events.Add(Make(DialogueEventKind.Candidate, name, ch, final: true));
    }

    /// <summary>Adaptive settle requirement for the line's current state.</summary>
    private double SettleMs(Channel ch, string body)
    {
        // A brief pause at a clause break is a breath, not the end of the text — sentence
        // punctuation (or a long, finished read) is.
        var finished = TextNorm.EndsWithTerminal(body);
        // A typewriter channel that shows a whole sentence of at least 12 letters at once, with no
        // growth, falls back to the normal settle time.
        var earlyFinished = ch.GrowthSteps == 0 && finished && TextNorm.CountLetters(body) >= 12;
        var max = _o.MinSettleMs;
        if ((ch.TypewriterChannel && !earlyFinished) || ch.GrowthSteps > 0)
        {
            var basis = ch.GrowthSteps > 0 ? ch.GrowthIntervalMs : 60.0;
            // The settle time is 2.5 growth intervals, clamped to the typewriter bounds. For
            // example, a 120 ms cadence gives 300 ms. Before any growth is measured, a 60 ms basis
            // is assumed.
            max = Math.Clamp(2.5 * basis, _o.TypewriterMinSettleMs, _o.TypewriterMaxSettleMs);
            if (!finished) max = Math.Max(max, _o.ExactSource ? _o.OpenEndedSettleMs : _o.TypewriterOpenEndedSettleMs);
        }
        else if (!finished)
            max = Math.Max(max, _o.OpenEndedSettleMs);
        return max;
    }

    /// <summary>True when <see cref="StabilizerOptions.Voiced"/> reports this block as spoken
    /// dialogue. Does not change the filter result; only lets the line through.</summary>
    private bool IsVoiced(Channel ch, LabelParse label) =>
        _o.Voiced?.Invoke(ch.Block.Speaker ?? (label.HasSpeaker ? label.Speaker : null), label.Body) == true;

    private void TryCommit(string name, Channel ch, long now, List<DialogueEvent> events)
    {
        // Exact text: the source's own full line. No growth, no settle — committed in one go,
        // as long as it continues what is on screen.
        if ((_o.ExactSource || (ch.Block.FromScript && ch.Confirmations >= _o.OcrConfirmations))
            && ch.Segments == 0 && ch.CommittedKey.Length == 0)
        {
            var full = ch.Block.FullText;
            if (full is { Length: > 0 })
            {
                var cleaned = TextNorm.Clean(full);
                var lab = SpeakerLabelParser.Parse(cleaned);
                // The source's full text is used only when it has content and its key extends what
                // OCR currently shows. Otherwise the line falls through to the normal settle path.
                if ((TextNorm.CountLetters(lab.Body) > 0 || lab.Body.Any(char.IsDigit))
                    && TextNorm.Key(cleaned).StartsWith(TextNorm.Key(TextNorm.Clean(ch.Text)), StringComparison.Ordinal))
                {
                    var filter = DialogueFilter.Classify(lab.Body, _o.Rules);
                    // A hidden balloon / nameplate / scenery line is not dialogue: report it as a
                    // candidate and stop.
                    if (!filter.IsDialogue && !_o.SpeakAllText && !IsVoiced(ch, lab))
                    {
                        events.Add(Make(DialogueEventKind.Candidate, name, ch, filter: filter, reason: filter.Reason,
                            textOverride: cleaned));
                        ch.Finished = true;
                        ch.CommittedKey = TextNorm.Key(lab.Body);
                        return;
                    }
                    ch.Finished = true;
                    ch.Timeline.Stable = now;
                    events.Add(Make(DialogueEventKind.Committed, name, ch,
                        segment: lab.Body, segmentIndex: 0, filter: default,
                        textOverride: cleaned, typewriter: ch.Block.Complete == false || ch.GrowthSteps > 0));
                    ch.Segments = 1;
                    ch.CommittedKey = TextNorm.Key(lab.Body);
                    ch.PendingSentenceSince = null;
                    return;
                }
            }
        }

        var label = SpeakerLabelParser.Parse(ch.Text);   // speaker goes to the label, not the body
        var body = label.Body;
        var complete = ch.Block.Complete == true;
        var sinceGrowth = MonoClock.ToMs(now - ch.LastChange);
        // Exact sources are trusted immediately; OCR lines need OcrConfirmations readings.
        var trusted = _o.ExactSource || ch.Confirmations >= _o.OcrConfirmations;
        // A line the source reports as still typing keeps waiting.
        var settling = ch.Block.Complete == false && sinceGrowth < _o.TypewriterMaxSettleMs * 2.5;
        // A line the source marks Complete skips all waiting. Otherwise it waits while the source
        // reports it still typing, while OCR confirmations are too few, or until the adaptive
        // settle time has passed. During the wait, finished sentences may still leave early.
        if (!complete && (settling || !trusted || sinceGrowth < SettleMs(ch, body)))
        {
            TryEarlySegment(name, ch, body, now, events);
            return;
        }

        // Settled: commit only the part that has not been committed yet.
        var from = CommittedIndex(body, ch.CommittedKey);
        // An empty remainder means everything up to the end has been committed already.
        var remainder = from < body.Length ? body[from..].Trim() : string.Empty;

        // The line is marked Finished before filtering, so a filtered or letterless line is not
        // re-checked on every Tick.
        ch.Finished = true;

        // Hidden balloons / dash rows / scenery otherwise "settle" and show stray letters.
        if (ch.Segments == 0)
        {
            var filter = DialogueFilter.Classify(body, _o.Rules);
            if (!filter.IsDialogue && !_o.SpeakAllText && !IsVoiced(ch, label))
            {
                events.Add(Make(DialogueEventKind.Candidate, name, ch, filter: filter, reason: filter.Reason));
                ch.CommittedKey = TextNorm.Key(body);
                return;
            }
        }

        // A remainder without letters or digits (markup, punctuation) is not committed.
        if (TextNorm.CountLetters(remainder) == 0 && !remainder.Any(char.IsDigit))
        {
            ch.CommittedKey = TextNorm.Key(body);
            return;
        }

        ch.Timeline.Stable = now;
        events.Add(Make(DialogueEventKind.Committed, name, ch, segment: remainder, segmentIndex: ch.Segments));
        ch.Segments++;
        ch.CommittedKey = TextNorm.Key(body);
        ch.PendingSentenceSince = null;
    }

    /// <summary>
    /// While a line is still growing, release a finished sentence (or, failing that, a long
    /// enough clause) as a non-final segment.
    /// </summary>
    private void TryEarlySegment(string name, Channel ch, string body, long now, List<DialogueEvent> events)
    {
        if (ch.GrowthSteps == 0 && !ch.TypewriterChannel) return;
        var from = CommittedIndex(body, ch.CommittedKey);
        var sentenceEnd = LastConfirmedSentenceEnd(body, from);
        var clauseSegment = false;
        if (sentenceEnd <= from)
        {
            var needed = _o.ClauseSegmentMinLetters;
            if (ch.Segments > 0)
            {
                // Catch-up clause cards: only when the previous segment's hold is nearly over.
                var holdMs = ch.LastSegmentLetters * 1000.0 / _o.SpeechLettersPerSecond;
                var sincePrev = MonoClock.ToMs(now - ch.LastSegmentAt);
                // Within 400 ms of the hold ending, a 12-letter clause is enough. Before that,
                // twice the usual minimum is required, so clause cards do not pile up.
                needed = sincePrev >= holdMs - 400 ? 12 : _o.ClauseSegmentMinLetters * 2;
            }
            sentenceEnd = LastConfirmedClauseEnd(body, from, needed);
            if (sentenceEnd <= from) return;
            clauseSegment = true;
        }
        var candidate = body[from..sentenceEnd].Trim();
        var letters = TextNorm.CountLetters(candidate);
        ch.PendingSentenceSince ??= now;
        var needsSentenceSecondLook = !clauseSegment && letters < _o.EarlySegmentMinLetters;
        // A short sentence waits; once it has been pending long enough it is released anyway.
        var staleFragment = MonoClock.ToMs(now - ch.PendingSentenceSince.Value) >= _o.EarlySegmentMaxWaitMs
                            && letters >= 2;
        if (!clauseSegment && needsSentenceSecondLook && !staleFragment) return;

        if (ch.Segments == 0)
        {
            var filter = DialogueFilter.Classify(body, _o.Rules);
            if (!filter.IsDialogue && !_o.SpeakAllText && !IsVoiced(ch, SpeakerLabelParser.Parse(TextNorm.Clean(ch.Text))))
                return;
        }

        ch.Timeline.Stable = now;
        events.Add(Make(DialogueEventKind.Committed, name, ch, segment: candidate, segmentIndex: ch.Segments, final: false));
        ch.Segments++;
        // Only the text up to the boundary counts as committed. The rest of the body stays open
        // for the next segment or the final commit.
        ch.CommittedKey = TextNorm.Key(body[..sentenceEnd]);
        ch.PendingSentenceSince = null;
        // The next pacing point is the later of now and the previous segment's scheduled end. This
        // keeps segment holds from overlapping when segments are released close together.
        ch.LastSegmentAt = Math.Max(now, ch.LastSegmentAt + MonoClock.FromMs(ch.LastSegmentLetters * 1000.0 / _o.SpeechLettersPerSecond));
        ch.LastSegmentLetters = letters;
    }

    /// <summary>
    /// Normalised-key prefix ends at <c>committedKey.Length</c>; map that to an index in
    /// the raw body, then extend past the word and punctuation a line is still mid-way through.
    /// </summary>
    internal static int CommittedIndex(string body, string committedKey)
    {
        // Walks the raw body, adding up how many key characters each raw character yields, until
        // the committed key length is reached. For example, if the committed key covers "hallo
        // wie", the cut lands just after "wie" in "Hallo, wie geht's?", even though the raw text
        // has extra punctuation.
        if (committedKey.Length == 0) return 0;

        var idx = 0;
        var end = body.Length;
        for (var i = 0; i < body.Length; i++)
        {
            idx += TextNorm.Key(body[i].ToString()).Length;
            if (idx >= committedKey.Length) { end = i + 1; break; }
        }
        // Extends the cut when it falls inside a word, so a segment never ends mid-word. The end >
        // 0 check guards the body[end - 1] read.
        while (end < body.Length && end > 0 && char.IsLetterOrDigit(body[end]) && char.IsLetterOrDigit(body[end - 1]))
            end++;   // finish the word
        while (end < body.Length && body[end] is ',' or '.' or ';' or ':' or '!' or '?' or '…' or '»' or '“' or '"' or '\'' or ')')
            end++;   // and its punctuation

        // A following dash that opens the next speaker's part still belongs to this segment.
        if (end + 1 < body.Length && body[end] == ' ' && body[end + 1] is '—' or '–')
            end += 2;
        return end;
    }

    /// <summary>
    /// Clause boundary (comma, colon, semicolon or spaced dash) followed by a space and a letter
    /// or digit, with at least <paramref name="minLetters"/> letters read since <paramref name="from"/>.
    /// </summary>
    internal static int LastConfirmedClauseEnd(string body, int from, int minLetters)
    {
        int cut = -1;
        var letters = 0;
        // The loop stops two characters early so that body[i + 2] is always in range. The cut is i
        // + 1, so the break character stays with the clause it closes.
        for (var i = Math.Max(0, from); i < body.Length - 2; i++)
        {
            var c = body[i];
            if (char.IsLetter(c)) letters++;
            var isBreak = c is ',' or ':' or ';'
                          || (c is '–' or '—' && i > 0 && body[i - 1] == ' ');
            if (!isBreak || body[i + 1] != ' ' || !char.IsLetterOrDigit(body[i + 2])) continue;
            // Letters are counted from `from`, not from the previous break. A later break only
            // replaces an earlier cut, so the last qualifying boundary is returned.
            if (letters >= minLetters) cut = i + 1;
        }
        return cut;
    }

    /// <summary>
    /// End index of a sentence that is definitely over: terminator, possible closing quote/bracket,
    /// then whitespace and a letter, digit or opening quote. Abbreviations and numbers are filtered.
    /// </summary>
    internal static int LastConfirmedSentenceEnd(string body, int from)
    {
        int cut = -1;
        // The loop stops one character early because a sentence end needs at least a following
        // character. A terminator at the very end of the body is never confirmed here; it is left
        // to the settle commit.
        for (var i = Math.Max(0, from); i < body.Length - 1; i++)
        {
            var c = body[i];
            if (c is not ('!' or '?' or '…' or '.')) continue;
            var j = i + 1;
            while (j < body.Length && body[j] is '"' or '\'' or ')' or '»' or '“' or '”' or '.' or '!' or '?' or '…') j++;
            if (j >= body.Length || body[j] != ' ') continue;
            // collapse spaces
            var k = j;
            while (k < body.Length && body[k] == ' ') k++;
            if (k >= body.Length || !char.IsLetterOrDigit(body[k]) && body[k] is not ('"' or '\'' or '(' or '„' or '-')) continue;
            if (c == '.')
            {
                // When no space comes before the period, LastIndexOf returns -1 and the word
                // starts at index 0.
                var ws = body.LastIndexOf(' ', i) + 1;
                var word = body[ws..(i + 1)].ToLowerInvariant();
                if (Abbreviations.Contains(word)) continue;
                // A period after a one- or two-digit number, as in "3.", is taken as an ordinal or
                // list number, not a sentence end.
                if (word.Length <= 3 && word.Length >= 2 && char.IsDigit(word[0])) continue;      // 3.
                // A single letter with a period, as in "J.", is taken as an initial.
                if (word.Length == 2 && char.IsLetter(word[0])) continue;                           // initials
            }
            cut = j;
        }
        return cut;
    }

    private static readonly string[] Abbreviations =
        { "dr.", "mr.", "mrs.", "ms.", "st.", "prof.", "z.", "b.", "d.", "h.", "u.", "a.",
          "bzw.", "ca.", "evtl.", "usw.", "etc.", "vs.", "nr.", "sgt.", "lt.", "capt.", "jr.",
          "sr.", "hr.", "fr." };

    private void EndLine(string name, Channel ch, long now, List<DialogueEvent> events, bool replaced)
    {
        if (!ch.Finished)
        {
            // The commit is evaluated as if 10 s had passed, so that every settle timer has
            // expired and an exact, complete line is committed instead of abandoned.
            if (ch.Block.Complete == true && _o.ExactSource)
                TryCommit(name, ch, now + MonoClock.FromMs(10_000), events);
            else if (ch.Segments <= 0)
                events.Add(Make(DialogueEventKind.Abandoned, name, ch,
                    reason: replaced ? "replaced before stable" : "cleared before stable"));
        }
        events.Add(Make(DialogueEventKind.LineEnded, name, ch, reason: replaced ? "replaced" : "cleared"));
    }

    private void Clear(string name, Channel ch, long clearedAt, List<DialogueEvent> events)
    {
        EndLine(name, ch, clearedAt, events, replaced: false);
        Remember(name, ch, clearedAt, replaced: false);
        _channels.Remove(name);
    }

    private void Remember(string name, Channel ch, long endedAt, bool replaced = false) =>
        _recent.Add(new Recent(name, ch.Key, ch.LineId, endedAt, ch.Finished, ch.Segments,
            ch.CommittedKey, ch.Timeline, replaced, _commits));

    private DialogueEvent Make(DialogueEventKind kind, string name, Channel ch,
        string segment = "", int segmentIndex = 0, bool final = true,
        FilterResult filter = default, string? reason = null,
        string? textOverride = null, bool? typewriter = null)
    {
        var text = textOverride ?? ch.Text;
        var label = SpeakerLabelParser.Parse(text);
        // Counting commits here lets Recent.CommitsAtEnd tell whether any dialogue was committed
        // after a line ended.
        if (kind == DialogueEventKind.Committed) _commits++;
        return new DialogueEvent
        {
            TraceId = _lastTraceId,
            Kind = kind, LineId = ch.LineId, SourceId = _sourceId, SourceKind = _kind,
            Channel = name, Text = text, Body = label.Body, SegmentText = segment,
            SegmentIndex = segmentIndex, IsFinalSegment = final,
            Filter = filter.Category == TextCategory.Unknown && filter.DialogueScore == 0 && filter.Reason is null
                ? DialogueFilter.Classify(label.Body, _o.Rules) : filter,
            Label = label, Typewriter = typewriter ?? ch.GrowthSteps > 0,
            Timeline = ch.Timeline.Clone(), Block = ch.Block, Reason = reason,
        };
    }

    private sealed class Channel
    {
        public string Text = string.Empty, Key = string.Empty;
        public long LineId;
        public TextBlock Block = null!;
        public LineTimeline Timeline = new();
        public long LastChange, LastSeen;
        public long? AbsentSince;
        public int Misses, Confirmations;
        // Adaptive typewriter cadence.
        public int GrowthSteps;
        public double GrowthIntervalMs, GrowthCharsPerStep;
        public bool CandidateSent, Finished;
        public int Segments;
        public string CommittedKey = ""; // normalised prefix already committed as segments
        public long? PendingSentenceSince; // when the current segment boundary was first seen
        // When and how long the last early segment was, to pace the next clause segment.
        public long LastSegmentAt;
        public int LastSegmentLetters;
        public bool TypewriterChannel;
        public float BestConfidence;
    }

    private sealed record Recent(string Channel, string Key, long LineId, long ClearedAt,
        bool Finished, int Segments, string CommittedKey,
        LineTimeline Timeline, bool Replaced, long CommitsAtEnd);
}
