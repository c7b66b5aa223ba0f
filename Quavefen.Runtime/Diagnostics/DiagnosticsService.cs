using System.IO.Compression;
using System.Text;
using Quavefen.Core.Settings;

namespace Quavefen.Runtime.Diagnostics;

public sealed record ReportInfo(string Path, string FileName, string Type, DateTime Created, long Bytes);

/// <summary>An entry read back from a report.</summary>
public sealed record ReportEntry(string Name, long Bytes, string? Text, byte[]? Image);

/// <summary>
/// Basic report and the extended recording, plus report-folder housekeeping.
/// </summary>
public sealed class DiagnosticsService : IDisposable
{
    public const string Prefix = "quavefen-diagnostics";

    private readonly QuavefenHost _host;
    /// <summary>
    /// Pruning at construction must not stop the service from starting when the folder is locked.
    /// </summary>
    public DiagnosticsService(QuavefenHost host) { _host = host; try { Prune(); } catch (IOException) { } }

    public string Folder => _host.Paths.Diagnostics;
    public ExtendedRecording? Recording { get; private set; }

    public event Action? ReportsChanged;
    /// <summary>Fires when a recording starts or stops. The new state is then read from 'Recording'.</summary>
    public event Action? RecordingChanged;

    /// <summary>Basic report: header, system, game, sources, latency and errors — no text, no screenshots.</summary>
    public string SaveBasicReport()
    {
        var w = new ReportWriter("basic");
        var session = _host.Session ?? _host.LastSession;   // what we know if no game was dubbed since start
        // Deliberately the live state: a session that ended still leaves LastSession set, but this
        // flag is false.
        var running = _host.Session is not null;            // not "did it ever run" — report the state as it is

        w.Recording["gameSessionActive"] = running;
        ReportSections.AddState(w, _host, session, 0, "no game was dubbed since Quavefen started");
        w.Limits.Add("Basic report: a snapshot of the current state. It contains no dialogue text, no screenshots and nothing read from the game's memory.");
        w.Limits.Add("Latency statistics cover the current dubbing session only (rolling window of the last 512 lines per measuring point).");
        if (session is null) w.Limits.Add("No game was dubbed since Quavefen started: game and source sections are empty.");
        else if (!running) w.Limits.Add("The game session had already ended when the report was saved: game and source sections describe that last session.");
        // Second resolution: two basic reports saved within the same second get the same name.
        var path = w.Save(Folder, $"{Prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        Prune();
        ReportsChanged?.Invoke();
        return path;
    }

    // --- Extended recording -------------------------------------------------

    /// <summary>Start capturing.</summary>
    public ExtendedRecording StartExtended(bool includeSamples)
    {
        // A running recording is returned as is, ignoring the new includeSamples flag.
        if (Recording is { IsRunning: true } running) return running;   // one recording at a time
        Recording?.Dispose();                 // a finished one from a previous start
        var s = _host.Settings.Current;
        var rec = new ExtendedRecording(_host, includeSamples, s.ExtendedRecordingIncludeTexts,
                                        TimeSpan.FromMinutes(Math.Clamp(s.ExtendedRecordingMaxMinutes, 1, 60)));
        // Stops from a timeout or the recording itself reach listeners through this handler, not
        // only StopExtended.
        rec.Stopped += _ => RecordingChanged?.Invoke();
        Recording = rec;
        RecordingChanged?.Invoke();
        return rec;
    }

    /// <summary>
    /// Does nothing when no recording exists; the recording stays held until saved or discarded.
    /// </summary>
    public void StopExtended(RecordingStopReason reason) => Recording?.Stop(reason);

    /// <summary>Freeze what was captured into the report.</summary>
    public string SaveExtended()
    {
        // Saving consumes the recording; a second call without a new start throws.
        var rec = Recording ?? throw new InvalidOperationException("no extended recording");
        var path = rec.Save(Folder);
        rec.Dispose();
        Recording = null;
        Prune();
        RecordingChanged?.Invoke();
        ReportsChanged?.Invoke();
        return path;
    }

    public void DiscardExtended()
    {
        Recording?.Dispose();
        Recording = null;
        RecordingChanged?.Invoke();
    }

    // --- Folder ------------------------------------------------------------

    public IReadOnlyList<ReportInfo> List()
    {
        if (!Directory.Exists(Folder)) return Array.Empty<ReportInfo>();
        return new DirectoryInfo(Folder).EnumerateFiles(Prefix + "*.zip")
            .Select(f => new ReportInfo(f.FullName, f.Name,
                f.Name.Contains("-extended-", StringComparison.Ordinal) ? "Extended" : "Basic",
                f.CreationTime, f.Length))
            .OrderByDescending(r => r.Created).ToList();
    }

    /// <summary>Only our own files in the report folder are ever touched, and a partial extended report left by a crash never counts.</summary>
    public void Delete(string path)
    {
        var full = Path.GetFullPath(path);
        // Path comparison after full normalisation rejects "..", other folders and files lacking
        // the prefix or .zip extension.
        if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(full).StartsWith(Prefix, StringComparison.Ordinal)
            || !full.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("not a Quavefen diagnostic report");
        File.Delete(full);
        ReportsChanged?.Invoke();
    }

    /// <summary>Retention: older than the days and above the newest N. Leftover partial recordings go too.</summary>
    public void Prune()
    {
        QuavefenSettings s = _host.Settings.Current;
        // Partial files are never listed, so they are removed here regardless of age or count.
        foreach (var p in Directory.EnumerateFiles(Folder, Prefix + "*.partial")) TryDelete(p);
        var all = List();
        // Both limits are floored at 1, so a zero setting keeps one day and one report rather than
        // deleting everything.
        var cutoff = DateTime.Now.AddDays(-Math.Max(1, s.DiagnosticsRetentionDays));
        foreach (var (r, i) in all.Select((r, i) => (r, i)))
            if (r.Created < cutoff || i >= Math.Max(1, s.DiagnosticsMaxReports)) TryDelete(r.Path);
    }

    /// <summary>
    /// Locked or protected files are skipped so one failure does not stop the rest of the pruning.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    // --- Read back for the viewer ------------------------------------------

    public static IReadOnlyList<ReportEntry> Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var list = new List<ReportEntry>();
        // The manifest maps to the empty key so it always sorts first; other entries follow in
        // ordinal name order.
        foreach (var e in zip.Entries.OrderBy(e => e.FullName == "manifest.json" ? "" : e.FullName, StringComparer.Ordinal))
        {
            using var stream = e.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            var isPng = e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
            // PNG entries are returned as bytes, everything else decoded as UTF-8 text.
            list.Add(new ReportEntry(e.FullName, e.Length, isPng ? null : Encoding.UTF8.GetString(bytes), isPng ? bytes : null));
        }
        return list;
    }

    public void Dispose() => Recording?.Dispose();
}

/// <summary>A visual detection sample.</summary>
public sealed record VisualSample(int Id, DateTimeOffset Time, Quavefen.Core.Dialogue.RectF? Region,
    int Width, int Height, int MaskedWords, byte[] Png);
