using System.Text.RegularExpressions;
using Quavefen.Core.Timing;

namespace Quavefen.Core.Diagnostics;

/// <summary>One point on the audio timeline.</summary>
public readonly record struct TraceEvent(
    long Timestamp, TraceStage Stage, long LineId, string? Source, double? Value, string? Detail);

/// <summary>Bounded, lock-protected buffer of pipeline events. Adding is a handful
/// of field writes; there is no I/O on the hot path. The ring indexes by count
/// modulo capacity.</summary>
public sealed class PipelineTrace
{
    private readonly TraceEvent[] _ring;
    private long _count;
    private readonly object _gate = new();

    /// <summary>
    /// Capacity must be at least one; a zero-length ring makes every Add divide by zero.
    /// </summary>
    public PipelineTrace(int capacity = 20000) { _ring = new TraceEvent[capacity]; }

    public long Total => Interlocked.Read(ref _count);
    public int Capacity => _ring.Length;

    public void Add(TraceStage stage, long lineId = 0, string? source = null,
        double? value = null, string? detail = null, long? timestamp = null)
    {
        var ev = new TraceEvent(timestamp ?? MonoClock.Now, stage, lineId, source, value, detail);
        lock (_gate)
        {
            // The slot is count modulo capacity, so once count passes capacity each write
            // overwrites the oldest event; count itself keeps growing and doubles as the absolute
            // sequence number ReadFrom works with.
            _ring[_count % _ring.Length] = ev;
            _count++;
        }
    }

    /// <summary>Events at or after <paramref name="since"/>, oldest first.</summary>
    public List<TraceEvent> Snapshot(long since = 0)
    {
        lock (_gate)
        {
            // Only the last min(count, capacity) events are still in the ring; with capacity 20000
            // and 25000 adds, sequence numbers 5000 to 24999 remain.
            var total = Math.Min(_count, _ring.Length);
            var list = new List<TraceEvent>((int)total);
            for (long i = _count - total; i < _count; i++)
            {
                var ev = _ring[i % _ring.Length];
                // Filtering is by timestamp, not sequence, so events stamped out of order through
                // an explicit timestamp can be skipped or kept regardless of their position.
                if (ev.Timestamp >= since) list.Add(ev);
            }
            return list;
        }
    }

    /// <summary>Read everything recorded since <paramref name="from"/>. If the ring
    /// has wrapped past it, the oldest events are gone; the shortfall is reported as
    /// <paramref name="lost"/> so a capture can say it is a range rather than the
    /// whole session. <paramref name="next"/> is the value to pass on the next call.</summary>
    public List<TraceEvent> ReadFrom(long from, out long next, out long lost)
    {
        lock (_gate)
        {
            // Sequence number of the oldest event still held; anything below it has been
            // overwritten.
            var oldest = Math.Max(0, _count - _ring.Length);
            // Example: capacity 100, count 250, from 120 gives oldest 150, lost 30, and events 150
            // to 249 are returned.
            lost = Math.Max(0, oldest - from);
            // A caller already ahead of the oldest event loses nothing and resumes exactly where
            // it stopped.
            var start = Math.Max(from, oldest);
            var list = new List<TraceEvent>((int)(_count - start));
            for (long i = start; i < _count; i++) list.Add(_ring[i % _ring.Length]);
            // Returning count lets consecutive calls tile the sequence with no gaps or repeats
            // apart from overwritten events.
            next = _count;
            return list;
        }
    }
}

/// <summary>Bounded rolling statistics for one metric: count, mean, median, p95,
/// min and max over the most recent <see cref="Window"/> observations. A per-metric
/// lock keeps reads consistent.</summary>
public sealed class Stat
{
    private readonly double[] _window;
    private int _n, _pos;
    private long _count;
    private double _sum;
    private readonly object _gate = new();

    public Stat(int window = 512) { _window = new double[window]; }

    public void Add(double v)
    {
        // NaN or infinity would poison the sum and the sort order, so such samples are dropped and
        // not counted.
        if (double.IsNaN(v) || double.IsInfinity(v)) return;
        lock (_gate)
        {
            _window[_pos] = v;
            _pos = (_pos + 1) % _window.Length;
            // _n saturates at the window size while _pos wraps; together they mark which slots
            // hold real samples.
            _n = Math.Min(_n + 1, _window.Length);
            // Count and sum cover every sample ever added, while median, p95, min and max cover
            // only the last window; the mean is therefore lifetime, not windowed.
            _count++;
            _sum += v;
        }
    }

    public long Count => Interlocked.Read(ref _count);

    public StatSummary Summary()
    {
        lock (_gate)
        {
            if (_n == 0) return new StatSummary(0, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
            // Slot order does not matter once sorted, so taking the first _n slots is correct both
            // before and after the window wraps.
            var sorted = _window.Take(_n).OrderBy(x => x).ToArray();
            return new StatSummary(_count, _sum / _count, Q(sorted, 0.5), Q(sorted, 0.95),
                sorted[0], sorted[^1]);
        }
    }

    private static double Q(double[] a, double q)
    {
        // Linear interpolation between ranks: with 5 samples, q 0.95 gives pos 3.8, so the result
        // is a[3] plus 0.8 of the gap to a[4].
        var pos = (a.Length - 1) * q;
        var lo = (int)Math.Floor(pos);
        var hi = (int)Math.Ceiling(pos);
        return a[lo] + (a[hi] - a[lo]) * (pos - lo);
    }
}

public readonly record struct StatSummary(long Count,
    double Mean, double Median, double P95, double Min, double Max)
{
    /// <summary>
    /// An empty summary prints a dash rather than NaN values.
    /// </summary>
    public override string ToString() =>
        Count == 0 ? "-" : $"median {Median:0} ms, p95 {P95:0} ms (n={Count})";
}

/// <summary>Named metrics and counters for the pipeline. Durations are milliseconds.</summary>
public sealed class PipelineMetrics
{
    public Stat Detection { get; } = new() { };
    public Stat Stabilization { get; } = new() { };
    public Stat FullTextToStable { get; } = new() { };
    public Stat SpeakerAssignment { get; } = new() { };
    public Stat QueueWait { get; } = new() { };
    public Stat TtsFirstAudio { get; } = new() { };
    public Stat Handoff { get; } = new() { };
    public Stat DeviceLatency { get; } = new() { };
    public Stat StableToPlayback { get; } = new() { };
    public Stat VisibleToPlayback { get; } = new() { };
    public Stat CacheHitToPlayback { get; } = new() { };
    public Stat CaptureMs { get; } = new() { };
    public Stat OcrMs { get; } = new() { };
    public Stat RealTimeFactor { get; } = new() { };

    public long Observations, LinesCommitted, LinesFiltered, LinesDropped;
    public long Duplicates, CacheHits, CacheMisses, Interruptions;
    public long PlaybackDrops, SourceSwitches, OcrRuns, OcrSkipped;
    public long Errors, Warnings, PrefetchHits, PredubHits, PackHits;

    /// <summary>
    /// Counters are public fields so callers can pass them by reference here and increment
    /// atomically.
    /// </summary>
    public void Inc(ref long field) => Interlocked.Increment(ref field);
    /// <summary>
    /// NaN rather than zero when nothing has been looked up, so an unused cache is not reported as
    /// all misses.
    /// </summary>
    public double CacheHitRate => CacheHits + CacheMisses == 0
        ? double.NaN
        : (double)CacheHits / (CacheHits + CacheMisses);
}

/// <summary>Removes personal data before a trace is written anywhere: the game
/// line itself often carries the player's name. Paths, names, addresses, account
/// identifiers and tokens are replaced with fixed placeholders.</summary>
public static partial class Redactor
{
    private static readonly string UserName = Environment.UserName;
    private static readonly string Machine = Environment.MachineName;
    private static readonly string Profile =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")] private static partial Regex EmailRx();
    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b")] private static partial Regex Ipv4Rx();
    [GeneratedRegex(@"\b(?:[0-9a-fA-F]{1,4}:){4,7}[0-9a-fA-F]{1,4}\b")] private static partial Regex Ipv6Rx();
    [GeneratedRegex(@"\bS-1-\d+(?:-\d+){2,}\b")] private static partial Regex SidRx();
    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b")] private static partial Regex GuidRx();
    [GeneratedRegex(@"\b(?:[A-Za-z0-9+/_\-]{32,}={0,2})\b")] private static partial Regex TokenRx();
    [GeneratedRegex(@"(?i)(password|passwd|pwd|token|secret|apikey|api_key|auth|bearer|session)\s*[=:]\s*\S+")] private static partial Regex KeyValueRx();
    [GeneratedRegex(@"(?i)\b[A-Z]:\\Users\\[^\\/:*?""<>|\r\n]+")] private static partial Regex UsersPathRx();
    [GeneratedRegex(@"(?i)\\\\[^\\\s]+\\[^\\\s]+")] private static partial Regex UncRx();

    public static string Text(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var output = s;

        // The concrete profile path first, then the generic pattern.
        if (Profile.Length > 3)
            output = output.Replace(Profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        // Keeps the drive and Users segment and replaces only the folder name, for example
        // C:\Users\someone\x becomes C:\Users\<user>\x.
        output = UsersPathRx().Replace(output, m =>
            m.Value[..(m.Value.IndexOf("Users", StringComparison.OrdinalIgnoreCase) + 5)] + "\\<user>");
        output = UncRx().Replace(output, "\\\\<host>\\<share>");
        // Runs before the email and token patterns so the whole value after the key is removed,
        // not only the part those patterns recognise.
        output = KeyValueRx().Replace(output, m => m.Groups[1].Value + "=<redacted>");
        output = EmailRx().Replace(output, "<email>");
        output = SidRx().Replace(output, "<sid>");
        // GUIDs are replaced before the IPv6 and token patterns, which could otherwise match
        // pieces of them.
        output = GuidRx().Replace(output, "<guid>");
        // IPv4 must run after the version-like GUID and SID forms have been consumed, since those
        // contain digit runs too.
        output = Ipv4Rx().Replace(output, "<ip>");
        output = Ipv6Rx().Replace(output, "<ip>");
        output = TokenRx().Replace(output, m =>
            // 64-character hex strings (SHA-256 hashes) are kept; other long
            // base64-looking strings are removed.
            m.Value.All(Uri.IsHexDigit) && m.Value.Length == 64 ? m.Value : "<token>");

        // Name and machine last. Word boundaries rather than plain Contains: a
        // three-letter user name otherwise mangles every ordinary word that
        // happens to contain it.
        if (!string.IsNullOrEmpty(UserName) && UserName.Length >= 3)
            output = Regex.Replace(output,
                "(?<![\\p{L}\\d])" + Regex.Escape(UserName) + "(?![\\p{L}\\d])",
                "<user>", RegexOptions.IgnoreCase);
        // Names shorter than three characters are skipped because they would match too much
        // ordinary text.
        if (!string.IsNullOrEmpty(Machine) && Machine.Length >= 3)
            output = Regex.Replace(output,
                "(?<![\\p{L}\\d])" + Regex.Escape(Machine) + "(?![\\p{L}\\d])",
                "<machine>", RegexOptions.IgnoreCase);
        return output;
    }

    /// <summary>JSON version fields are removed before the checks: a four-part
    /// version number has the shape of an IPv4 address.</summary>
    [GeneratedRegex("\"[A-Za-z]*[Vv]ersion[A-Za-z]*\"\\s*:\\s*\"v?[\\d.]+[^\"]*\"")] private static partial Regex VersionFieldRx();

    /// <summary>True when the text still appears to carry something personal after
    /// redaction. Used to decide whether a line is safe to include raw.</summary>
    public static bool LooksPersonal(string? s)
    {
        // Null is treated as empty text, which never looks personal.
        s = VersionFieldRx().Replace(s ?? "", "");
        if (!string.IsNullOrEmpty(UserName) && UserName.Length >= 3 &&
            Regex.IsMatch(s,
                "(?<![\\p{L}\\d])" + Regex.Escape(UserName) + "(?![\\p{L}\\d])",
                RegexOptions.IgnoreCase))
            return true;
        // Only a subset of the redaction patterns is checked; tokens, GUIDs and IPv6 do not make
        // text count as personal.
        if (EmailRx().IsMatch(s) || Ipv4Rx().IsMatch(s) || SidRx().IsMatch(s)) return true;
        return Profile.Length > 3 &&
            s.Contains(Profile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Collapses a game path so a report never carries the user's folder
    /// layout: for Steam, Epic, GOG, Xbox and itch libraries the path from the
    /// library segment on is kept; anything else becomes a placeholder plus the
    /// last path segment.</summary>
    public static string GamePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        // Forward slashes are normalised so the backslash markers match paths written either way.
        var norm = path.Replace('/', '\\');
        // The first marker found in this list wins when several appear in one path.
        foreach (var marker in new[] { @"\steamapps\common\", @"\Epic Games\", @"\GOG Games\", @"\XboxGames\", @"\itch\apps\" })
        {
            var i = norm.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) return "<library>" + norm[i..];
        }
        // Path.GetFileName returns the last segment, so a path ending in a separator yields just
        // the placeholder.
        return "<dir>\\" + Path.GetFileName(norm);
    }
}
