using Quavefen.Core.Dialogue;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;
using Quavefen.Platform.Capture;
using Quavefen.Platform.Games;
using Quavefen.Platform.Native;
using Quavefen.Platform.Ocr;

namespace Quavefen.Runtime.Sources.Ocr;

/// <summary>Finds the dialogue area, then keeps reading it with Windows OCR.</summary>
public sealed class OcrSubtitleSource : SubtitleSourceBase
{
    private readonly GameWindow _window;
    private readonly OcrSourceOptions _o;
    private ICaptureBackend? _capture;
    private IOcrBackend? _ocr;

    /// <summary>Fired after each discovery read with its blocks and whether they
    /// were emitted as an observation.</summary>
    public event Action<IReadOnlyList<TextBlock>, bool>? DiscoveryPass;
    public event Action<RectF>? RegionConfirmed;
    public event Action<RectF, RectF>? RegionDropped;

    private readonly RegionDetector _regions = new();
    private readonly ChannelTracker _channels = new();
    private readonly List<string> _backendErrors = [];

    private int _blackFrames;
    private long _ocrRuns, _ocrSkips, _captureCount;
    private double _lastOcrMs, _lastCaptureMs;

    /// <summary>Per-region read state: skip unchanged frames, throttle re-OCR, and
    /// remember the last result.</summary>
    private sealed class RegionState
    {
        public float[]? Thumb;
        public long LastOcr;
        public long ChangeSince;
        public List<TextBlock> Blocks = [];
        /// <summary>Current upscale factor: the read area is resampled until its text
        /// is about the size the OCR reads reliably.</summary>
        public double Scale = 1;
    }

    private readonly Dictionary<int, RegionState> _state = [];
    private RegionState _fullState = new();
    private long _lastRediscovery;
    private int _discoveries, _discoverySkips;

    /// <summary>Where bright on-screen content was last seen, as the union of the two
    /// most recent periods. Discovery reads that area at a higher resolution.</summary>
    private RectF _pictureNow, _picturePrev;
    private long _pictureSince;
    private const double PicturePeriodMs = 20_000;
    private List<TextBlock> _outside = [];

    private IReadOnlyList<OcrWord> _lastWords = [];

    /// <summary>Decides whether captured samples are handed out via
    /// <see cref="SampleAvailable"/>.</summary>
    public Func<bool>? KeepSamples { get; set; }

    /// <summary>Captured frame plus the region read (screen fractions) and OCR words, for
    /// debugging -- what a user needs to see when they report a misread.</summary>
    public event Action<CapturedImage, RectF, IReadOnlyList<OcrWord>>? SampleAvailable;

    /// <summary>Set when a new frame arrived since the last discovery pass; without one,
    /// discovery is not repeated.</summary>
    private bool _dirtySinceDiscovery = true;
    private readonly HashSet<string> _usedChannels = new();

    public OcrSubtitleSource(GameWindow window, OcrSourceOptions options,
        PipelineTrace trace, PipelineMetrics metrics) : base(trace, metrics)
    {
        _window = window;
        _o = options;
        foreach (var (r, user) in options.KnownRegions)
            if (user) _regions.AddUserRegion(r); else _regions.AddKnownRegion(r);
    }

    public override string Id => "ocr";
    public override SourceKind Kind => SourceKind.Ocr;
    public override string DisplayName => "Bildschirm-Texterkennung";
    public string CaptureBackend => _capture?.Name ?? "-";
    public string OcrEngine => _ocr is null ? "-" : $"{_ocr.Name} ({_ocr.Language})";
    public IReadOnlyList<RegionCandidate> Regions => _regions.Candidates;
    public IReadOnlyList<string> BackendErrors => _backendErrors;
    public bool CaptureBlocked { get; private set; }

    /// <summary>The user's answer on a line, consulted before any rule. Assign to
    /// <see cref="RegionDetector.IsScriptLine"/>.</summary>
    public Func<string, bool>? IsScriptLine
    {
        get { lock (_regions) return _regions.IsScriptLine; }
        set { lock (_regions) _regions.IsScriptLine = value; }
    }

    /// <summary>True when a block sits on a confirmed subtitle area.</summary>
    public bool InSubtitleRegion(RectF box)
    {
        lock (_regions)
            return _regions.Confirmed.Any(r =>
                Contains(r.UserDefined ? r.ReadArea
                    : r.MaxExtent.Inflate(0.02f, 0.03f), box));
    }

    /// <summary>User-defined area (screen fractions), applied by the UI.</summary>
    public void SetUserRegion(RectF r)
    {
        lock (_regions) _regions.AddUserRegion(r);
        // Per-region state is keyed by index into the confirmed list, which a new region may
        // reorder.
        lock (_state) _state.Clear();
    }

    protected override void Run()
    {
        _ocr = WindowsOcr.Create(_o.Language);
        if (_ocr is null)
        {
            SetHealth(SourceHealth.Failed, "keine Windows-Texterkennungssprache installiert",
                "Installiere eine Sprache mit Texterkennung (Einstellungen > Zeit und Sprache > Sprache und Region).");
            return;
        }
        if (_window.CaptureExcluded)
        {
            CaptureBlocked = true;
            SetHealth(SourceHealth.Failed, "Aufnahme vom Spiel blockiert", "Das Fenster schließt sich von Bildschirmaufnahmen aus (geschützter Inhalt).");
            return;
        }
        if (!StartCapture()) return;

        SetHealth(SourceHealth.Healthy, _regions.HasConfirmed ? "liest den Untertitelbereich" : "sucht Untertitel");
        long lastFrame = 0;

        while (!Stopping)
        {
            var now = MonoClock.Now;
            if (!Win32.IsWindow(_window.Hwnd))
            {
                SetHealth(SourceHealth.Stopped, StatusWindowClosed);
                return;
            }
            if (Win32.IsIconic(_window.Hwnd))
            {
                if (Health == SourceHealth.Healthy) SetHealth(SourceHealth.Degraded, "Spiel minimiert");
                Sleep(250);
                continue;
            }

            // GDI returns the same LatestFrameTime until asked, so a region read is
            // never gated on it.
            var changed = _capture!.LatestFrameTime != lastFrame
                || _capture is GdiRegionCapture;
            lastFrame = _capture.LatestFrameTime;

            try
            {
                if (changed) _dirtySinceDiscovery = true;
                if (_regions.HasConfirmed)
                {
                    // Discovery here only finds new areas and collects outside lines; it does not
                    // emit its own observation.
                    ReadRegions(now, changed);
                    // Text outside the known areas is still looked for, at a slower rate.
                    if (_dirtySinceDiscovery && MonoClock.ToMs(now - _lastRediscovery) > _o.RediscoverIntervalMs)
                        Discover(now, emit: false);
                }
                else
                {
                    // Discovery runs at most once per interval, and only when a frame arrived
                    // since the last pass or none has been read yet; otherwise the cached blocks
                    // are re-sent.
                    if (MonoClock.ToMs(now - _fullState.LastOcr) >= _o.DiscoveryIntervalMs
                        && (_dirtySinceDiscovery || _fullState.LastOcr == 0))
                        Discover(now, emit: true);
                    else EmitCached(now, checkedFrame: !_dirtySinceDiscovery);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                LastError = ex.Message;
                Metrics.Inc(ref Metrics.Warnings);
                Sleep(200);
            }

            // The screen is only sampled, so the sampling rate is the whole cost.
            Thread.Sleep(_o.IdleIntervalMs);
        }
    }

    /// <summary>Tries the configured backends in order; an unknown name means WGC.</summary>
    private bool StartCapture()
    {
        foreach (var name in _o.Backends)
        {
            ICaptureBackend backend = name switch
            {
                "dxgi" => new DxgiDuplicationCapture(),
                "gdi" => new GdiRegionCapture(),
                _ => new WgcCapture()
            };
            try
            {
                backend.Start(_window.Hwnd);
                _capture = backend;
                Trace.Add(TraceStage.Capture, 0, Id, null, $"capture backend {backend.Name}");
                // WGC delivers its first frame asynchronously.
                for (var i = 0; i < 40 && backend.LatestFrameTime == 0 && backend is not GdiRegionCapture; i++)
                    Thread.Sleep(25);
                return true;
            }
            catch (CaptureUnavailableException ex)
            {
                _backendErrors.Add($"{backend.Name}: {ex.Message}");
                backend.Dispose();
            }
        }
        SetHealth(SourceHealth.Failed, "keine Aufnahmemethode funktioniert für dieses Fenster",
            string.Join(" | ", _backendErrors));
        return false;
    }

    // ----------------------------------------------------------- discovery

    private void Discover(long now, bool emit)
    {
        _lastRediscovery = now;
        _dirtySinceDiscovery = false;
        _discoveries++;
        _usedChannels.Clear();
        var (cw, ch) = _capture!.ClientSize;
        if (cw == 0)
        {
            // A zero client size means no frame has set it yet; a small capture fills it in before
            // the size is used.
            _capture.TryGetRegion(new CaptureRect(0, 0, 0, 0), out _, 0.25);
            (cw, ch) = _capture.ClientSize;
        }
        // Downscaling large frames speeds up OCR considerably for no loss that
        // matters to sweep-line grouping.
        var discoveryScale = cw > 1400 ? 1400.0 / Math.Max(1, cw) : 1.0;

        // Capture at a whole-number downscale step.
        var step = (int)Math.Round(1.0 / discoveryScale);
        var st = _capture.TryGetRegion(new CaptureRect(0, 0, 0, 0), out var img, step > 1 ? 1.0 / step : 1.0);
        if (!HandleStatus(st) || img is null) return;
        _captureCount++;
        if (CheckBlack(img)) return;

        // An unchanged frame reuses the last discovery result.
        var thumbStep = 96;
        var thumb = ImageOps.Thumbnail(img, thumbStep, out var tw, out var th);
        NotePicture(thumb, tw, th, now);
        // Thumbnails differing by less than 14 count as the same frame. LastOcr 0 forces the first
        // read even if a thumbnail matches.
        if (ImageOps.MaxDifference(_fullState.Thumb, thumb) < 14
            && _fullState.LastOcr != 0)
        {
            _discoverySkips++;
            _ocrSkips++;
            Metrics.Inc(ref Metrics.OcrSkipped);
            // Skipped frames still count as checked, so the discovery interval restarts and an
            // unchanged screen is not re-examined every loop.
            _fullState.LastOcr = now;
            if (emit) EmitCached(now, checkedFrame: true);
            return;
        }
        _fullState.Thumb = thumb;

        // Where content has been, read it at a higher resolution so small glyphs survive.
        var pictureImg = img;
        if (PictureArea(cw, ch) is { } area)
        {
            // Downscale step keeping the focused read within about 1400 px wide. Example: a 2000
            // px wide area uses 1/2.
            var dpl = Math.Max(1, (int)Math.Ceiling(area.Width / 1400.0));
            if (_capture.TryGetRegion(area, out var focused, 1.0 / dpl) == CaptureStatus.Ok && focused is not null)
                pictureImg = focused;
        }

        var blocks = RunOcr(pictureImg, _fullState, now);
        _fullState.LastOcr = now;
        DiscoveryPass?.Invoke(blocks, emit);

        List<RegionCandidate> discovered, dropped = [];
        lock (_regions) discovered = _regions.Update(blocks, now, dropped);
        foreach (var c in dropped)
        {
            Trace.Add(TraceStage.Capture, 0, Id, null, $"region dropped (not subtitles) {c.ReadArea}");
            RegionDropped?.Invoke(c.MaxExtent, c.ReadArea);
        }
        foreach (var c in discovered)
        {
            Trace.Add(TraceStage.Capture, 0, Id, null, $"subtitle region found {c.ReadArea}");
            RegionConfirmed?.Invoke(c.ReadArea);
            SetHealth(SourceHealth.Healthy, "liest den Untertitelbereich");
        }

        if (emit)
        {
            _fullState.Blocks = blocks;
            Emit(new TextObservation
            {
                SourceId = Id,
                Kind = SourceKind.Ocr,
                Timestamp = img.Timestamp,
                ChangeTimestamp = img.Timestamp,
                Blocks = blocks,
                TraceId = NextTraceId()
            });
        }
        else
        {
            // Keep the dialogue lines found outside the confirmed areas; region reads
            // add them to their observations.
            List<RectF> areas;
            lock (_regions) areas = _regions.Confirmed.Select(r => r.ReadArea).ToList();
            Func<string, bool> dialogue;
            lock (_regions)
                dialogue = _regions.IsScriptLine ??
                    (body => DialogueFilter.Classify(body).IsDialogue);
            // Only blocks whose centre lies outside every confirmed area and whose body, with any
            // speaker label removed, counts as dialogue are kept.
            _outside = blocks.Where(b =>
                    b.Bounds is { } bb && !areas.Any(a => Contains(a, bb))
                    && dialogue(SpeakerLabelParser.Parse(b.Text).Body))
                .ToList();
        }
        // Any change to the confirmed set can shift region indices, so per-region state keyed by
        // index is dropped.
        if (discovered.Count > 0 || dropped.Count > 0) lock (_state) _state.Clear();
    }

    /// <summary>Tracks the bounding box of bright content in the coarse thumbnail,
    /// collected per period.</summary>
    private void NotePicture(float[] thumb, int tw, int th, long now)
    {
        var cols = new int[tw];
        var rows = new int[th];
        for (var y = 0; y < th; y++)
            for (var x = 0; x < tw; x++)
                if (thumb[y * tw + x] > 12) { cols[x]++; rows[y]++; }
        // A column counts as content when at least 8% of the rows are bright there, at least 2.
        // Example: a 96x54 thumbnail needs 4 bright cells per column and 7 per row.
        var minCol = Math.Max(2, th * 8 / 100);
        var minRow = Math.Max(2, tw * 8 / 100);
        var x0 = Array.FindIndex(cols, c => c >= minCol);
        var x1 = Array.FindLastIndex(cols, c => c >= minCol);
        var y0 = Array.FindIndex(rows, r => r >= minRow);
        var y1 = Array.FindLastIndex(rows, r => r >= minRow);
        // With no content column or row, x1 is forced negative so the period roll-over still runs
        // but no box is added.
        if (x0 < 0 || y0 < 0) x1 = -1;

        // Every 20 s the current box becomes the previous one, so content that has gone fades out
        // after at most two periods.
        if (MonoClock.ToMs(now - _pictureSince) > PicturePeriodMs)
        {
            _picturePrev = _pictureNow;
            _pictureNow = default;
            _pictureSince = now;
        }
        if (x1 < 0) return;

        var box = new RectF((float)x0 / tw, (float)y0 / th, (float)(x1 - x0 + 1) / tw, (float)(y1 - y0 + 1) / th);
        _pictureNow = _pictureNow.IsEmpty ? box : _pictureNow.Union(box);
    }

    private CaptureRect? PictureArea(int cw, int ch)
    {
        var area = _picturePrev.IsEmpty ? _pictureNow
            : _pictureNow.IsEmpty ? _picturePrev : _pictureNow.Union(_picturePrev);
        // Only a focused area is worth a second capture: not empty, under 75% of the screen, and
        // at least 20% wide and high. Otherwise discovery reads the whole frame.
        if (area.IsEmpty || area.Width * area.Height > 0.75f || area.Width < 0.2f || area.Height < 0.2f)
            return null;
        // A 2% margin keeps glyphs at the edge of the content box whole; the result is then
        // clipped to the client area.
        area = area.Inflate(0.02f, 0.02f);
        var l = Math.Max(0f, area.X); var t = Math.Max(0f, area.Y);
        var r = Math.Min(1f, area.Right); var b = Math.Min(1f, area.Bottom);
        return new CaptureRect((int)(l * cw), (int)(t * ch), (int)((r - l) * cw), (int)((b - t) * ch));
    }

    // ----------------------------------------------------------- per-region reads

    private void ReadRegions(long now, bool newFrame)
    {
        _usedChannels.Clear();
        List<RegionCandidate> confirmed;
        lock (_regions) confirmed = _regions.Confirmed.ToList();
        var (cw, ch) = _capture!.ClientSize;
        if (cw == 0) { _capture.TryGetRegion(new CaptureRect(0, 0, 0, 0), out _, 0.25); (cw, ch) = _capture.ClientSize; if (cw == 0) return; }

        var blocks = new List<TextBlock>();
        var freshReads = new List<RegionState>();
        var fresh = false;
        var frameTime = now;

        for (var i = 0; i < confirmed.Count; i++)
        {
            var react = confirmed[i].ReadArea;
            var crect = new CaptureRect(
                (int)(react.X * cw), (int)(react.Y * ch),
                (int)(react.Width * cw), (int)(react.Height * ch));

            if (!_state.TryGetValue(i, out var rs)) lock (_state) _state[i] = rs = new();

            // A region never read yet (LastOcr 0) is read even without a new frame, so a newly
            // confirmed area gets blocks at once.
            if (!newFrame && rs.LastOcr != 0)
            {
                // No new frame: the last read still stands.
                fresh = true;
                blocks.AddRange(rs.Blocks);
                continue;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var st = _capture.TryGetRegion(crect, out var regionImg);
            _lastCaptureMs = sw.Elapsed.TotalMilliseconds;
            Metrics.CaptureMs.Add(_lastCaptureMs);
            if (!HandleStatus(st) || regionImg is null) { blocks.AddRange(rs.Blocks); continue; }
            _captureCount++;
            // The observation carries the capture time of the newest frame.
            frameTime = regionImg.Timestamp;
            // A black region ends the whole pass without emitting, so black frames never replace
            // the cached text with nothing.
            if (CheckBlack(regionImg)) return;

            var thumb = ImageOps.Thumbnail(regionImg, 128, out var tw, out var th);
            var diff = ImageOps.MaxDifference(rs.Thumb, thumb);
            if (diff < 14)
            {
                // Reset the per-line stability tracking so flicker between different lines
                // (A, B, A, B) never accumulates as one settled subtitle.
                fresh = true;
                rs.ChangeSince = 0;
                _ocrSkips++;
                Metrics.Inc(ref Metrics.OcrSkipped);
                blocks.AddRange(rs.Blocks);
                continue;
            }
            // The first changed frame fixes when this change began; later changed frames before a
            // read keep the earlier time.
            if (rs.ChangeSince == 0) rs.ChangeSince = regionImg.Timestamp;

            // Throttle re-reads of a region that keeps changing.
            if (MonoClock.ToMs(now - rs.LastOcr) < _o.ActiveIntervalMs)
            {
                blocks.AddRange(rs.Blocks);
                continue;
            }

            // The thumbnail only moves on with a read, so changes are measured against what was read.
            rs.Thumb = thumb;

            rs.Blocks = RunOcr(regionImg, rs, now);
            rs.LastOcr = now;
            fresh = true;
            freshReads.Add(rs);
            blocks.AddRange(rs.Blocks);
            if (KeepSamples?.Invoke() == true) SampleAvailable?.Invoke(regionImg, react, _lastWords);
        }

        blocks.AddRange(_outside);
        blocks = DedupeBlocks(blocks);
        // Earliest pending change among the regions; regions without one are left out.
        var changed = _state.Values.Where(s => s.ChangeSince != 0).Select(s => s.ChangeSince).DefaultIfEmpty(frameTime).Min();
        // Only regions just read have their change consumed; a region throttled this pass keeps
        // its start time so the next read still dates the change from when it began.
        foreach (var rs in freshReads) rs.ChangeSince = 0;
        Emit(new TextObservation
        {
            SourceId = Id,
            Kind = SourceKind.Ocr,
            Timestamp = frameTime,
            ChangeTimestamp = changed,
            Blocks = blocks,
            Fresh = fresh,
            TraceId = NextTraceId()
        });
    }

    private List<TextBlock> RunOcr(CapturedImage img, RegionState rs, long now)
    {
        var traceId = NextTraceId();
        Trace.Add(TraceStage.FrameCaptured, traceId, Id, null, null, img.Timestamp);
        Trace.Add(TraceStage.OcrStarted, traceId, Id);

        // Blocks the capture thread until recognition completes; the read loop is sequential.
        var output = _ocr!.RecognizeAsync(img, rs.Scale, CancellationToken.None).GetAwaiter().GetResult();
        _ocrRuns++;
        _lastOcrMs = output.ElapsedMs;
        Metrics.Inc(ref Metrics.OcrRuns);
        Metrics.OcrMs.Add(output.ElapsedMs);
        Trace.Add(TraceStage.OcrCompleted, traceId, Id, output.ElapsedMs, $"{output.Lines.Count} lines @ {rs.Scale:0.00}");
        _lastWords = [.. output.Lines.SelectMany(l => l.Words)];
        // Grouping lives in shared code so live runs and the fixture corpus always agree.
        var lines = OcrLayout.Build(output, img);
        if (lines.Count > 0)
        {
            // Steer toward a readable glyph height; the discovery read is never
            // scaled below full size.
            var height = lines.Max(b => b.LineHeight);
            // Lines of 4 px or less are too small to base a scale on and leave it unchanged.
            if (height is > 4)
                rs.Scale = Math.Clamp(_o.TargetLineHeight / height,
                    rs == _fullState ? 1.0 : 0.2, 2.0);
        }
        else if (rs.Scale < 1)
        {
            // Nothing was read; grow back toward full resolution.
            rs.Scale = Math.Min(1, rs.Scale * 1.15);
        }
        var blocks = new List<TextBlock>(lines.Count);
        // Shared with the other reads of the same pass, so the channel tracker can see which
        // channels are already taken this pass.
        var used = _usedChannels;
        // Factors from the image read back to the source rectangle, which may have been
        // downscaled; boxes end as fractions of the client area.
        var sx = (double)img.Source.Width / img.Width;
        var sy = (double)img.Source.Height / img.Height;
        foreach (var b in lines)
        {
            // Short reads with low confidence are dropped as noise.
            if (b.Confidence < 0.3 && b.Text.Length < 6) continue;
            var nb = new RectF(
                (float)((img.Source.X + b.Box.X * sx) / img.ClientWidth),
                (float)((img.Source.Y + b.Box.Y * sy) / img.ClientHeight),
                (float)(b.Box.W * sx / img.ClientWidth),
                (float)(b.Box.H * sy / img.ClientHeight));
            blocks.Add(new TextBlock
            {
                Text = b.Text,
                Bounds = nb,
                Color = b.Color,
                LabelColor = b.LabelColor,
                NamePlate = b.NamePlate,
                Confidence = b.Confidence,
                Channel = _channels.Assign(nb, now, used)
            });
        }
        return blocks;
    }

    private void EmitCached(long now, bool checkedFrame = false)
    {
        var blocks = _regions.HasConfirmed
            ? DedupeBlocks(_state.Values.SelectMany(s => s.Blocks).Concat(_outside).ToList())
            : _fullState.Blocks;
        Emit(new TextObservation
        {
            SourceId = Id,
            Kind = SourceKind.Ocr,
            Timestamp = now,
            Blocks = blocks,
            Fresh = checkedFrame,
            TraceId = NextTraceId()
        });
    }

    /// <summary>Multiple candidate regions can cover the same dialogue area, and the same
    /// line gets read both from a confirmed region and from the discovery pass. Keeps
    /// one copy per line: longest text wins, and only blocks in the same place count as
    /// duplicates.</summary>
    internal static List<TextBlock> DedupeBlocks(List<TextBlock> blocks)
    {
        if (blocks.Count < 2) return blocks;
        var kept = new List<TextBlock>(blocks.Count);
        // Longest first, so a shorter read is checked against the longer one that contains it, not
        // the other way round.
        foreach (var b in blocks.OrderByDescending(x => x.Text.Length))
        {
            var key = TextNorm.Key(b.Text);
            // A read contained in a kept one at the same place, or nearly the same
            // line there, is a repeat.
            bool Same(TextBlock o)
            {
                if (!SamePlace(o.Bounds, b.Bounds)) return false;
                var ok = TextNorm.Key(o.Text);
                return ok.Contains(key, StringComparison.Ordinal) || TextNorm.SameLine(ok, key, 0.85);
            }
            // Blocks with an empty key are always kept; they cannot be compared by text.
            if (key.Length == 0 || !kept.Any(Same))
                kept.Add(b);
        }
        // Filters the original list so kept blocks stay in their input order; the input itself is
        // returned when nothing was removed.
        return kept.Count == blocks.Count ? blocks : blocks.Where(kept.Contains).ToList();
    }

    private static bool SamePlace(RectF? a, RectF? b)
    {
        if (a is not { } ra || b is not { } rb) return false;
        float h = Math.Max(0, Math.Min(ra.Bottom, rb.Bottom) - Math.Max(ra.Y, rb.Y));
        float w = Math.Max(0, Math.Min(ra.Right, rb.Right) - Math.Max(ra.X, rb.X));
        // Genuine duplicates overlap by most of their height and a good part of
        // their width; adjacent lines do not.
        return h > 0.5f * Math.Min(ra.Height, rb.Height)
            && w > 0.3f * Math.Min(ra.Width, rb.Width);
    }

    /// <summary>
    /// Only the centre of the box is tested, so a block jutting past the area still counts as
    /// inside.
    /// </summary>
    private static bool Contains(RectF area, RectF box)
        => box.CenterX >= area.X && box.CenterX <= area.Right
        && box.CenterY >= area.Y && box.CenterY <= area.Bottom;

    /// <summary>
    /// Maps a capture status to health and says whether the frame may be used. Only Ok returns
    /// true; a transient failure changes nothing, so brief hiccups do not flicker the status. A
    /// degraded source recovers to healthy on the first good capture.
    /// </summary>
    private bool HandleStatus(CaptureStatus st)
    {
        switch (st)
        {
            case CaptureStatus.Ok:
                if (Health == SourceHealth.Degraded) SetHealth(SourceHealth.Healthy, _regions.HasConfirmed ? "liest den Untertitelbereich" : "sucht Untertitel");
                return true;
            case CaptureStatus.Minimized:
                SetHealth(SourceHealth.Degraded, "Spiel minimiert");
                return false;
            case CaptureStatus.WindowGone:
                SetHealth(SourceHealth.Stopped, StatusWindowClosed);
                return false;
            case CaptureStatus.TransientFailure:
                return false;
            default:
                SetHealth(SourceHealth.Degraded, $"Aufnahme fehlgeschlagen: {st}");
                return false;
        }
    }

    private bool CheckBlack(CapturedImage img)
    {
        if (!ImageOps.IsBlack(img)) { _blackFrames = 0; CaptureBlocked = false; return false; }
        // After 40 black frames in a row the capture is reported as blocked, once; any non-black
        // frame clears the count and the flag.
        if (++_blackFrames >= 40 && !CaptureBlocked)
        {
            CaptureBlocked = true;
            SetHealth(SourceHealth.Degraded, "Aufnahme zeigt nur Schwarz (geschützter Inhalt oder exklusiver Vollbildmodus)",
                "Windows liefert für dieses Fenster nur schwarze Bilder.");
        }
        return true;
    }

    public override IReadOnlyDictionary<string, string> Diagnostics()
    {
        // The capture thread changes the regions and the per-region state while the debug view
        // reads them.
        lock (_regions) lock (_state) return CollectDiagnostics();
    }

    private Dictionary<string, string> CollectDiagnostics()
    {
        var d = new Dictionary<string, string>
        {
            ["captureBackend"] = CaptureBackend,
            ["ocrEngine"] = OcrEngine,
            ["captures"] = _captureCount.ToString(),
            ["framesArrived"] = (_capture?.FramesArrived ?? 0).ToString(),
            ["ocrRuns"] = _ocrRuns.ToString(),
            ["ocrSkippedUnchanged"] = _ocrSkips.ToString(),
            ["lastOcrMs"] = _lastOcrMs.ToString("0.0"),
            ["lastCaptureMs"] = _lastCaptureMs.ToString("0.0"),
            ["regionsConfirmed"] = _regions.Confirmed.Count().ToString(),
            ["discoveryPasses"] = _discoveries.ToString(),
            ["discoveryUnchanged"] = _discoverySkips.ToString(),
            ["outsideBlocks"] = _outside.Count.ToString(),
            ["regionCandidates"] = _regions.Candidates.Count.ToString(),
            ["captureBlocked"] = CaptureBlocked.ToString(),
            ["clientSize"] = $"{_capture?.ClientSize.Item1}x{_capture?.ClientSize.Item2}",
            ["dpi"] = _window.Dpi.ToString(),
            ["windowMode"] = _window.Mode.ToString()
        };
        var i = 0;
        foreach (var c in _regions.Candidates.Take(8))
        {
            d[$"region{i}.box"] = c.Box.ToString();
            d[$"region{i}.distinctTexts"] = c.DistinctTexts.Count.ToString();
            d[$"region{i}.dialogueTexts"] = c.DialogueTexts.ToString();
            d[$"region{i}.confirmed"] = c.Confirmed.ToString();
            d[$"region{i}.userDefined"] = c.UserDefined.ToString();
            i++;
        }
        // Error texts are redacted before they reach diagnostics.
        for (var e = 0; e < _backendErrors.Count; e++)
            d[$"backendError{e}"] = Redactor.Text(_backendErrors[e]);
        // Per-region read scale.
        foreach (var (k, rs) in _state) d[$"regionScale{k}"] = rs.Scale.ToString("0.00");
        return d;
    }

    public override void Dispose()
    {
        // The capture backend is disposed only after the base class has shut down.
        base.Dispose();
        _capture?.Dispose();
    }
}
