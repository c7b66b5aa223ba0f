using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Quavefen.Tts.Onnx;

namespace Quavefen.Tts.Models;

/// <summary>
/// Downloads, verifies, patches and installs model packs. Idempotent: running it again on a complete install does nothing,
/// on a partial install it continues where it stopped, and a changed manifest re-fetches only the files that changed.
/// </summary>
public sealed class ModelInstaller
{
    private const int PatcherVersion = 2;

    private readonly string _root;
    private readonly HttpClient _http;

    public ModelInstaller(string modelsRoot, HttpClient? http = null)
    {
        // The folder carries the first 12 hex characters of the pinned revision, so a new revision
        // installs beside the old one rather than over it.
        _root = Path.Combine(modelsRoot, "articulino", ArticulinoManifest.Revision[..12]);
        _http = http ?? CreateClient();
    }

    public string ModelRoot => _root;
    /// <summary>Directory holding the graphs the CPU set uses.</summary>
    public string CpuGraphs => Path.Combine(_root, "int8");
    /// <summary>Directory holding the patched graphs the GPU set uses.</summary>
    public string GpuGraphs => Path.Combine(_root, "fp16-dml");

    public static HttpClient CreateClient() => new HttpClient(new SocketsHttpHandler
    {
        // Compression off: Content-Length is then the file's real size.
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(20),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan, // a large graph over a slow uplink would trip the default 100 seconds
    }.With(c => c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Quavefen", "0.9")));

    private string StatePath => Path.Combine(_root, "installed.json");

    // ---------- state: what we have already downloaded, hashed and verified ----------

    private sealed record Verified(string Path, long Size, string Sha256, DateTime ModifiedUtc);

    private Dictionary<string, Verified> LoadState()
    {
        try
        {
            // An unreadable or missing state file just means every file gets re-hashed or
            // re-downloaded. It never stops the install.
            if (!File.Exists(StatePath)) return new();
            var v = JsonSerializer.Deserialize<List<Verified>>(File.ReadAllText(StatePath));
            return v?.ToDictionary(v => v.Path) ?? new();
        }
        catch (Exception) { return new(); }
    }

    private void SaveState(Dictionary<string, Verified> state)
    {
        // Writing to a temporary file and then moving it means a crash never leaves a half-written
        // installed.json.
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state.Values.ToList()));
        File.Move(tmp, StatePath, overwrite: true);
    }

    // ---------- what is installed ----------

    /// <summary>True when every file the profile needs exists and matches its pinned SHA-256.</summary>
    public bool IsInstalled(ModelSet set)
    {
        var state = LoadState();
        // The GPU profile checks only the common files here, since its fp16 originals are gone
        // after patching. The patched copies are checked by IsGpuPrepared.
        foreach (var f in set is ModelSet.Gpu ? ArticulinoManifest.Common : ArticulinoManifest.FilesFor(ModelSet.Cpu))
            if (!IsStillValid(state, f)) return false;
        return set is not ModelSet.Gpu || IsGpuPrepared();
    }

    // To decide we would need the SHA-256 of the whole file, which is slow for large graphs.
    // We do not — the installed.json written when the file was verified holds it, together with the size and timestamp it was
    // verified at, so anything that still matches has not changed under us. Whatever does not match is re-hashed in full.
    private bool IsStillValid(Dictionary<string, Verified> state, ModelFile f)
    {
        var path = Path.Combine(_root, f.Path);
        if (!state.TryGetValue(f.Path, out var s) || s.Sha256 != f.Sha256 || !File.Exists(path)) return false;
        var info = new FileInfo(path);
        // A size or timestamp change makes the file count as not installed, even if its content
        // would still hash correctly.
        return info.Length == f.Size && info.LastWriteTimeUtc == s.ModifiedUtc;
    }

    private string PatchMarker => Path.Combine(GpuGraphs, "patched.json");

    /// <summary>The GPU graphs are only usable if a patch run of the current version finished for them.</summary>
    public bool IsGpuPrepared()
    {
        try
        {
            if (!File.Exists(PatchMarker)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(PatchMarker));
            // Raising PatcherVersion invalidates every existing marker, so the next install
            // patches again.
            return doc.RootElement.GetProperty("patcherVersion").GetInt32() == PatcherVersion
                && ArticulinoManifest.Gpu.All(f => File.Exists(Path.Combine(GpuGraphs, Path.GetFileName(f.Path))));
        }
        catch (Exception) { return false; }
    }

    /// <summary>Removes older builds' model folders (`fp32-dml`, `fp32`) from a previous installer build, so they do not sit around wasting disk space forever.</summary>
    public void RemoveObsolete()
    {
        foreach (var dir in new[] { "fp32-dml", "fp32" })
        {
            var path = Path.Combine(_root, dir);
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
            catch (IOException) { }
        }
    }

    // ---------- install ----------

    /// <summary>Downloads anything missing or damaged, patches the GPU graphs, writes the state file. Safe to cancel and to re-run.</summary>
    /// <remarks>
    /// Anything that cannot be downloaded, written or verified is an <see cref="ModelInstallException"/> — nothing the network or the
    /// disk does may escape as some other type, because the caller only gets to give the user a reason when it is this one.
    /// </remarks>
    public async Task InstallAsync(ModelSet set, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        RemoveObsolete();
        var state = LoadState();
        // A file counts as pending unless its recorded size, timestamp and hash still match. The
        // cheap check decides this, and the full hash is only computed further down.
        var pending = ArticulinoManifest.FilesFor(set).Where(f => !IsStillValid(state, f)).ToList();
        // Once the patch marker is valid, the fp16 originals have been deleted on purpose and must
        // not be fetched again.
        if (set is ModelSet.Gpu && IsGpuPrepared())          // already patched: the original GPU graphs are not needed any more
            pending.RemoveAll(f => ArticulinoManifest.Gpu.Contains(f));
        long total = pending.Sum(f => f.Size);
        long doneBefore = 0;

        foreach (var f in pending)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(_root, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // A file of the right size may be left over from a run that stopped after the move but
            // before the state was saved. Hashing it here avoids downloading it again.
            if (File.Exists(target) && new FileInfo(target).Length == f.Size)
            {
                progress?.Report(new InstallProgress("Verifying", f.Path, doneBefore, total));
                if (await Sha256Async(target, ct) == f.Sha256)
                {
                    state[f.Path] = new Verified(f.Path, f.Size, f.Sha256, File.GetLastWriteTimeUtc(target));
                    SaveState(state);
                    doneBefore += f.Size;
                    continue;
                }
                File.Delete(target);            // right size, wrong content: throw away and download again
            }

            // There are at most three attempts. The first two failures wait 2 and then 4 seconds,
            // and the third failure falls through to the second catch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    long before = doneBefore;
                    await DownloadAsync(f, target + ".partial", p => progress?.Report(new InstallProgress("Downloading", f.Path, before + p, total)), ct);
                    progress?.Report(new InstallProgress("Verifying", f.Path, doneBefore + f.Size, total));
                    var hash = await Sha256Async(target + ".partial", ct);
                    if (hash != f.Sha256)
                    {
                        File.Delete(target + ".partial");
                        throw new ModelInstallException($"Checksum mismatch for {f.Path} (expected {f.Sha256[..12]}…, got {hash[..12]}…)", null);
                    }
                    // The content is hashed under the .partial name first, so the real name only
                    // ever holds a verified file.
                    File.Move(target + ".partial", target, overwrite: true);
                    // The timestamp is read after the move because IsStillValid compares it
                    // exactly. Any later touch of the file forces a re-hash.
                    state[f.Path] = new Verified(f.Path, f.Size, f.Sha256, File.GetLastWriteTimeUtc(target));
                    SaveState(state);
                    break;
                }
                catch (Exception e) when ((e is HttpRequestException or IOException or ModelInstallException) && attempt < 3 && !ct.IsCancellationRequested)
                {
                    // Cancellation during the back-off throws OperationCanceledException instead
                    // of a ModelInstallException.
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
                }
                catch (Exception e) when (e is HttpRequestException or IOException)
                {
                    throw new ModelInstallException($"Download of {f.Path} failed: {e.Message}", e);
                }
            }
            // This is only reached after a successful break, so progress counts each file exactly
            // once.
            doneBefore += f.Size;
        }

        // Patching runs after every download, because it reads the fp16 originals from _root.
        if (set is ModelSet.Gpu && !IsGpuPrepared())
        {
            progress?.Report(new InstallProgress("Preparing GPU graphs", "", total, total));
            try
            {
                await Task.Run(() => PrepareDirectMl(progress, ct), ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new ModelInstallException($"Preparing GPU graphs failed: {e.Message}", e);
            }
        }
    }

    private Task DownloadAsync(ModelFile f, string partial, Action<long> onProgress, CancellationToken ct)
        => PinnedModelStore.DownloadAsync(_http, ArticulinoManifest.BaseUrl + f.Path, f.Size, partial, onProgress, ct);

    /// <summary>
    /// Writes the DirectML-ready copies of the GPU graphs.
    /// </summary>
    private void PrepareDirectMl(IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(GpuGraphs);
        var stats = new List<object>();
        foreach (var f in ArticulinoManifest.Gpu)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(_root, f.Path);
            var dst = Path.Combine(GpuGraphs, Path.GetFileName(f.Path));
            progress?.Report(new InstallProgress("Preparing GPU graphs", f.Path, 0, 0));
            var s = DirectMlGraphPatcher.Patch(src, dst);
            stats.Add(new { f.Path, Sha256 = f.Sha256, Stats = s.ToString() });
        }
        // The marker is written only after every graph is patched. A run cancelled midway leaves
        // no marker, and IsGpuPrepared stays false.
        File.WriteAllText(PatchMarker, JsonSerializer.Serialize(new { patcherVersion = PatcherVersion, manifestRevision = ArticulinoManifest.Revision, stats }, new JsonSerializerOptions { WriteIndented = true }));

        // The originals have no further use once their patched copies are in place.
        var state = LoadState();
        foreach (var f in ArticulinoManifest.Gpu)
        {
            // The originals are dropped from the state even when deleting them fails, so a later
            // check does not count them as installed.
            try { File.Delete(Path.Combine(_root, f.Path)); } catch (IOException) { }
            state.Remove(f.Path);
        }
        SaveState(state);
    }

    // ---------- verification ----------

    public async Task<List<string>> VerifyAsync(ModelSet set, CancellationToken ct)
    {
        var problems = new List<string>();
        // The GPU profile is verified the same way as IsInstalled, with the patched graphs checked
        // through the marker only.
        foreach (var f in set is ModelSet.Gpu ? ArticulinoManifest.Common : ArticulinoManifest.FilesFor(ModelSet.Cpu))
        {
            var path = Path.Combine(_root, f.Path);
            if (!File.Exists(path)) { problems.Add($"{f.Path}: missing"); continue; }
            if (await Sha256Async(path, ct) != f.Sha256) problems.Add($"{f.Path}: checksum mismatch");
        }
        if (set is ModelSet.Gpu && !IsGpuPrepared()) problems.Add("GPU graphs: not prepared");
        return problems;
    }

    public static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        // The 1 MiB buffer keeps hashing graphs of tens of megabytes from making many small reads.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct);
        // The hash is written in lowercase hex to match the manifest's pinned values, which are
        // compared as plain strings.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>How much space the install takes on disk.</summary>
    public long InstalledBytes()
        => Directory.Exists(_root) ? new DirectoryInfo(_root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
}

file static class HttpClientExtensions
{
    public static HttpClient With(this HttpClient c, Action<HttpClient> f) { f(c); return c; }
}
