using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quavefen.Tts.Models;

/// <summary>
/// Installs one pinned model revision: download every file, verify checksums,
/// show progress, survive an interrupted download, install twice with zero
/// network. Files are stored under a per-revision root so two builds that both
/// want "QwenTTS 0.6B Base" can never overwrite each other's files.
/// </summary>
public sealed class PinnedModelStore
{
    private readonly PinnedModel _model;
    private readonly HttpClient _http;

    public PinnedModelStore(string modelsRoot, PinnedModel model, HttpClient? http = null)
    {
        _model = model;
        // The root takes only the first 12 characters of the revision, so Revision must be at
        // least 12 characters long or the slice throws; two revisions sharing that prefix would
        // share one directory.
        Root = Path.Combine(modelsRoot, model.Id, model.Revision[..12]);
        _http = http ?? ModelInstaller.CreateClient();
    }

    public PinnedModel Model => _model;
    public string Root { get; }

    /// <summary>
    /// True when every file exists with the right size and matches the checksum recorded for it. The
    /// recorded state is trusted as long as size and mtime are unchanged, so this is cheap enough to call
    /// from the UI. Any file changing — a partial download, a truncated disk, a user deleting a shard —
    /// flips this instantly.
    /// </summary>
    public bool IsInstalled()
    {
        var state = LoadState();
        return _model.Files.All(f => IsStillValid(state, f));
    }

    /// <summary>Bytes that will actually come off the network; files sharing a checksum count once.</summary>
    public long MissingBytes()
    {
        var state = LoadState();
        return _model.Files.Where(f => !IsStillValid(state, f))
            .DistinctBy(f => f.Sha256).Sum(f => f.Size);
    }

    public async Task InstallAsync(IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Root);
        var state = LoadState();

        var missing = _model.Files.Where(f => !IsStillValid(state, f)).ToList();
        // Total and the free-space check count each checksum once, because twins after the first
        // are linked or copied rather than downloaded.
        long total = missing.DistinctBy(f => f.Sha256).Sum(f => f.Size);
        EnsureFreeSpace(total);
        long doneBefore = 0;

        foreach (var f in missing)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(Root, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // A file with the same checksum in another component of the same revision builds by
            // hard-linking (instant, no space) and falls back to a copy.
            var twin = _model.Files.FirstOrDefault(g =>
                g.Sha256 == f.Sha256 && g.Path != f.Path && IsStillValid(state, g));
            if (twin is not null)
            {
                LinkOrCopy(Path.Combine(Root, twin.Path), target);
                // Linked twins are recorded without hashing and without advancing doneBefore,
                // since their bytes were never part of the deduplicated total.
                state[f.Path] = new Verified(f.Path, f.Size, f.Sha256, File.GetLastWriteTimeUtc(target));
                SaveState(state);
                continue;
            }

            // A leftover file of the right size is hashed before anything is fetched; a mismatch
            // deletes it so the download starts clean.
            if (File.Exists(target) && new FileInfo(target).Length == f.Size)
            {
                progress?.Report(new InstallProgress("Verifying", f.Path, doneBefore, total));
                if (await ModelInstaller.Sha256Async(target, ct) == f.Sha256)
                {
                    state[f.Path] = new Verified(f.Path, f.Size, f.Sha256, File.GetLastWriteTimeUtc(target));
                    SaveState(state);
                    doneBefore += f.Size; continue;
                }
                File.Delete(target);
            }

            // At most three attempts: the first filter retries on attempts 1 and 2, after waits of
            // 2 and 4 seconds; on the third a network or IO error is wrapped, while a checksum
            // error propagates unchanged.
            for (int attempt = 1;; attempt++)
            {
                try
                {
                    // Captured per attempt so the progress callback adds bytes for this file on
                    // top of everything finished before it, e.g. 3 GB done plus 200 MB read
                    // reports 3.2 GB.
                    long before = doneBefore;
                    await DownloadAsync(_http, _model.BaseUrl + f.Path, f.Size, target + ".partial",
                        p => progress?.Report(new InstallProgress("Downloading", f.Path,before + p, total)), ct);

                    progress?.Report(new InstallProgress("Verifying", f.Path, before + f.Size, total));
                    var hash = await ModelInstaller.Sha256Async(target + ".partial", ct);
                    // A bad checksum deletes the .partial, so the retry fetches the whole file
                    // again instead of resuming from corrupt bytes.
                    if (hash != f.Sha256)
                    {
                        File.Delete(target + ".partial");
                        throw new ModelInstallException(
                            $"Checksum mismatch for {f.Path} (expected {f.Sha256[..12]}…, got {hash[..12]}…)");
                    }
                    // The file only appears under its real name after its checksum matched, so a
                    // crash never leaves an unverified file at the target path.
                    File.Move(target + ".partial", target, overwrite: true);
                    state[f.Path] = new Verified(f.Path, f.Size, f.Sha256, File.GetLastWriteTimeUtc(target));
                    SaveState(state);
                    break;
                }
                catch (Exception ex) when (
                    ex is HttpRequestException or IOException or ModelInstallException
                    && attempt < 3 && !ct.IsCancellationRequested)
                {
                    // Transient network failure: keep the .partial and resume after a short pause.
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException)
                {
                    throw new ModelInstallException("Download of " + f.Path + " failed: " + ex.Message, ex);
                }
            }
            doneBefore += f.Size;
        }
    }

    /// <summary>Fail up front instead of minutes into a download once the disk is full: the files plus headroom.</summary>
    private void EnsureFreeSpace(long needed)
    {
        if (needed <= 0) return;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root))!);
            // Requires 512 MiB of headroom beyond the bytes to download, e.g. 2 GB needed means
            // about 2.54 GB free.
            if (drive.AvailableFreeSpace < needed + (512L << 20))
                throw new ModelInstallException(FormattableString.Invariant(
                    $"Nicht genug freier Speicher auf {drive.Name}: {needed / 1e9:0.0} GB nötig, {drive.AvailableFreeSpace / 1e9:0.0} GB frei"));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            /* space check unavailable (network share, …) — the download fails on its own if the disk is full */
        }
    }

    /// <summary>
    /// Re-verifies every file of the installed revision against the manifest —
    /// the "recheck" button. A full pass hashes every file, so this is only for
    /// explicit checks, never something a UI polls.
    /// </summary>
    public async Task<List<string>> VerifyAsync(CancellationToken ct)
    {
        var problems = new List<string>();
        foreach (var f in _model.Files)
        {
            var p = Path.Combine(Root, f.Path);
            if (!File.Exists(p)) { problems.Add($"{f.Path}: missing"); continue; }
            if (await ModelInstaller.Sha256Async(p, ct) != f.Sha256) problems.Add($"{f.Path}: checksum mismatch");
        }
        return problems;
    }

    public void Remove()
    {
        // Deletes only Root, i.e. this revision's directory; other revisions of this model id stay.
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }

    public long InstalledBytes()
    {
        if (!Directory.Exists(Root)) return 0;
        // hard-link twins are one copy on disk but two names in the listing: the inventory would list
        // the same GB twice. Count only the first file of each checksum.
        var twins = _model.Files.GroupBy(f => f.Sha256)
            .SelectMany(g => g.Skip(1))
            .Select(f => Path.GetFullPath(Path.Combine(Root, f.Path)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new DirectoryInfo(Root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => !twins.Contains(f.FullName)).Sum(f => f.Length);
    }

    /// <summary>
    /// Resume-aware streaming download: continues an existing .partial file with a range request when
    /// the server supports it and reports progress at most every 100 ms.
    /// </summary>
    public static async Task DownloadAsync(HttpClient http, string url, long size, string partial,
        Action<long> onProgress, CancellationToken ct)
    {
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial larger than the expected size cannot be resumed, so it is discarded.
        if (have > size) { File.Delete(partial); have = 0; }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 416 answer while the partial already holds every byte means the previous attempt
        // finished writing; the caller then verifies it.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have == size) return;
        resp.EnsureSuccessStatusCode();

        // Appending only on a 206 reply: a 200 reply carries the whole body, so the partial is
        // truncated and written from offset zero.
        bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
        if (!append) have = 0;        // server ignored the range → start over

        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(partial, append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
        var buf = new byte[1 << 20];
        long done = have;
        var last = DateTime.UtcNow;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            if ((DateTime.UtcNow - last).TotalMilliseconds > 100) { onProgress(done); last = DateTime.UtcNow; }
        }
        onProgress(done);
        // A stream ending short or long of the manifest size is an IOException, which the caller
        // treats as retryable and resumes.
        if (done != size) throw new IOException($"incomplete download ({done} of {size} bytes)");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    private static void LinkOrCopy(string existing, string target)
    {
        // The target is deleted first because CreateHardLink fails when the name already exists;
        // off Windows, or if linking fails, a plain copy is made.
        if (File.Exists(target)) File.Delete(target);
        if (OperatingSystem.IsWindows() && CreateHardLink(target, existing, IntPtr.Zero)) return;
        File.Copy(existing, target, overwrite: true);
    }

    /// <summary>
    /// Record of what the store verified last time: path, size and checksum of the file *content*
    /// plus mtime as a change detector. If the content is unchanged we trust the cache (no re-hash);
    /// if the file was modified (partial download, truncation, deliberate tampering) the size or mtime
    /// check trips and the file is re-verified.
    /// </summary>
    private sealed record Verified(string Path, long Size, string Sha256, DateTime ModifiedUtc);

    private string StatePath => Path.Combine(Root, "installed.json");

    private Dictionary<string, Verified> LoadState()
    {
        try
        {
            // A missing, unreadable or unparsable state file yields an empty state, which only
            // costs a re-hash of every file.
            return File.Exists(StatePath)
                ? (JsonSerializer.Deserialize<List<Verified>>(File.ReadAllText(StatePath)) ?? [])
                    .ToDictionary(v => v.Path)
                : [];
        }
        catch (Exception) { return []; }
    }

    private void SaveState(Dictionary<string, Verified> state)
    {
        // write-then-move: a crash mid-write must not leave truncated state (= everything re-hashed) or a
        // half-written cache entry that still matches size+mtime and is then trusted
        var tmp = StatePath + ".tmp";
        // Serialized as a list of records keyed back by Path on load, so a duplicate Path in the
        // file would make ToDictionary throw and fall back to empty state.
        File.WriteAllText(tmp, JsonSerializer.Serialize(state.Values.ToList()));
        File.Move(tmp, StatePath, overwrite: true);
    }

    private bool IsStillValid(Dictionary<string, Verified> state, ModelFile f)
    {
        var p = Path.Combine(Root, f.Path);
        // A recorded entry counts only while its checksum still equals the manifest's, the file
        // exists, and both size and mtime match what was stored; any mismatch sends the file back
        // through verification or download.
        if (!state.TryGetValue(f.Path, out var v) || v.Sha256 != f.Sha256 || !File.Exists(p)) return false;
        var info = new FileInfo(p); return info.Length == f.Size && info.LastWriteTimeUtc == v.ModifiedUtc;
    }
}
