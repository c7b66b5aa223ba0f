/*
 * Serves model files from memory over HTTP so the installer tests can run offline. LocalFiles
 * matches each request's URL path against its dictionary keys, logs the request with any Range
 * header, and answers with the bytes from the range start onward. Each test builds a
 * PinnedModelStore or ModelInstaller on an HttpClient over LocalFiles. It then checks the files on
 * disk and the request log, which shows whether a file was fetched, copied, resumed or refused.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Quavefen.Tests.Core;
using Quavefen.Tts.Models;

namespace Quavefen.Tests.Tts;

/// <summary>Serves files by URL path from memory, honouring byte ranges: the local source the installers' HttpClient is pointed at.</summary>
public sealed class LocalFiles(Dictionary<string, byte[]> files) : HttpMessageHandler
{
    public List<string> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The key must follow a slash at the end of the path, so "b.json" matches ".../b.json" and
        // ".../copy/b.json" but not ".../xb.json".
        var name = files.Keys.FirstOrDefault(k => request.RequestUri!.AbsolutePath.EndsWith("/" + k, StringComparison.Ordinal));
        // The log is locked because requests may arrive concurrently. An entry reads as "/x.onnx
        // bytes=1000-", the exact form asserted in the resume test.
        lock (Requests) Requests.Add(request.RequestUri!.AbsolutePath + (request.Headers.Range is { } r ? " " + r : ""));
        // Unknown paths are logged before the 404 is returned, so they still count in Requests.
        if (name is null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var data = files[name];
        // Only the first range's start is used, and a missing Range header means 0. For example,
        // bytes=1000- on 4096 bytes sends 3096 bytes with Content-Range 1000-4095/4096.
        var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
        // A range that starts at 0 is answered as a plain 200 with the whole body.
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(data[from..]),
        };
        if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, data.Length - 1, data.Length);
        return Task.FromResult(response);
    }
}

public class InstallerTests
{
    /// <summary>
    /// The checksum is lowercase hex SHA-256, the form these ModelFile entries carry.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public async Task AModelIsInstalledFromALocalSourceAndVerified()
    {
        using var dir = new TempDir();
        var a = RandomNumberGenerator.GetBytes(5000);
        var b = RandomNumberGenerator.GetBytes(300);
        // The third file has the same size and hash as b.json, but LocalFiles serves no
        // "copy/b.json", so it can only be installed by copying.
        var model = new PinnedModel("tiny", "owner/tiny", "0123456789abcdef0123", "MIT",
            [new ModelFile("graphs/a.onnx", a.Length, Sha(a)), new ModelFile("b.json", b.Length, Sha(b)), new ModelFile("copy/b.json", b.Length, Sha(b))]);
        var source = new LocalFiles(new() { ["graphs/a.onnx"] = a, ["b.json"] = b });
        var store = new PinnedModelStore(dir.Path, model, new HttpClient(source));

        await store.InstallAsync(null, CancellationToken.None);

        Assert.True(store.IsInstalled());
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(store.Root, "graphs", "a.onnx")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(store.Root, "copy", "b.json")));
        Assert.Equal(2, source.Requests.Count);      // the twin is copied, not fetched
        Assert.Empty(await store.VerifyAsync(CancellationToken.None));
        await store.InstallAsync(null, CancellationToken.None);
        Assert.Equal(2, source.Requests.Count);      // installed: nothing fetched again

        // This sibling folder under "tiny" has a different revision name, so Remove must delete
        // only the pinned revision.
        var otherRevision = Directory.CreateDirectory(Path.Combine(dir.Path, "tiny", "fedcba987654")).FullName;
        store.Remove();
        Assert.False(store.IsInstalled());
        Assert.True(Directory.Exists(otherRevision)); // another build's revision stays
    }

    [Fact]
    public async Task APartialDownloadResumesWhereItStopped()
    {
        using var dir = new TempDir();
        var data = RandomNumberGenerator.GetBytes(4096);
        var partial = Path.Combine(dir.Path, "x.onnx.partial");
        // A 1000-byte partial file should make the download ask for bytes=1000-.
        File.WriteAllBytes(partial, data[..1000]);
        var source = new LocalFiles(new() { ["x.onnx"] = data });

        await PinnedModelStore.DownloadAsync(new HttpClient(source), "https://models.local/x.onnx", data.Length, partial, _ => { }, CancellationToken.None);

        Assert.Equal(data, File.ReadAllBytes(partial));
        Assert.Equal("/x.onnx bytes=1000-", Assert.Single(source.Requests));
        File.WriteAllBytes(partial, new byte[5000]);   // longer than the file: started over
        await PinnedModelStore.DownloadAsync(new HttpClient(source), "https://models.local/x.onnx", data.Length, partial, _ => { }, CancellationToken.None);
        Assert.Equal(data, File.ReadAllBytes(partial));
    }

    [Fact]
    public async Task AFileWhoseChecksumIsWrongIsRefused()
    {
        using var dir = new TempDir();
        // This is the first entry of the common manifest, which the assertions below expect to be
        // config.json.
        var config = ArticulinoManifest.Common[0];
        // The served config has the right size but is all zeros, so only the checksum can reject
        // it.
        var source = new LocalFiles(new() { [config.Path] = new byte[config.Size] });
        var installer = new ModelInstaller(dir.Path, new HttpClient(source));

        var error = await Assert.ThrowsAsync<ModelInstallException>(() => installer.InstallAsync(ModelSet.Cpu, null, CancellationToken.None));

        Assert.Contains("Checksum mismatch for config.json", error.Message);
        Assert.False(File.Exists(Path.Combine(installer.ModelRoot, "config.json")));
        // The failed CPU install leaves the core set uninstalled as well.
        Assert.False(installer.IsInstalled(ModelSet.Core));
        Assert.Equal(3, source.Requests.Count);
        // The rejected file is deleted rather than kept, so verification reports it missing
        // instead of mismatched.
        Assert.Contains("config.json: missing", await installer.VerifyAsync(ModelSet.Cpu, CancellationToken.None));
    }
}
