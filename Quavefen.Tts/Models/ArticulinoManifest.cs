namespace Quavefen.Tts.Models;

/// <summary>One file requested individually; the model pack is never downloaded as a whole repo.</summary>
public sealed record ModelFile(string Path, long Size, string Sha256);

/// <summary>
/// The models we are allowed to download and run. The CPU profile is int8; the GPU profile is fp16 and is run under
/// DirectML after ModelInstaller has patched it.
///
/// Sizes and hashes are pinned to the revision below, so a file that does not match is treated as
/// corrupt and re-downloaded rather than loaded.
/// </summary>
public static class ArticulinoManifest
{
    public const string Repository = "eigenhand/Articulino-DE-EN-Realtime-Stream-TTS-ONNX";
    // Pinned revision: a new commit upstream must not change what this installer downloads, or what its checksums promise.
    public const string Revision = "a760ce8d513534111c7679751869fa4c45ef0e54";
    public const string License = "Apache-2.0 (code and weights); NOTICE lists CC BY 4.0 training corpora";

    /// <summary>
    /// The URL resolves files at the commit, not at a branch, so the pinned sizes and hashes stay
    /// valid.
    /// </summary>
    public static string BaseUrl => $"https://huggingface.co/{Repository}/resolve/{Revision}/";

    /// <summary>Files both profiles need: configuration and the license texts.</summary>
    public static readonly ModelFile[] Common =
    [
        new("config.json", 780, "407b7553796634d21367546508755763349cf7ee6561842f07bc9d18f7b3ce44"),
        new("LICENSE",     11_358, "cfc7749b96f63bd31c3c42b5c471bf756814053e847c10f3eb003417bc523d30"),
        new("NOTICE",      2_155, "ab6b0eea89750bed940a4d278cd2906235323cb563bb49adf0388361815d5a60"),
    ];

    /// <summary>CPU profile: pre-quantized int8.</summary>
    public static readonly ModelFile[] Cpu =
    [
        new("int8/encoder.onnx",   47_485_426, "2376a28f9ece446c233c83ce8e9227d65ccfa1280f021ebd9dd05c63dd18be10"),
        new("int8/voice.onnx",     85_184_398, "bd674879e826b0e45a3771184153c8b7bfa4c8964fe53c258eb6d0679e7633a9"),
        new("int8/text.onnx",      27_059_849, "8794188f5c093f55f617bd79d5882e39da918852a2bfe10e16684b257e8cae29"),
        new("int8/dit_step.onnx",  29_418_605, "19717038305529f9462814929b1ce191e0d4542d1bb0ba68cb2f247dd5179cea"),
        new("int8/decoder.onnx",   34_280_933, "38226532081f6ab1548e243fd5e83943ef0de60a9bbc266f6c48fe972a066685"),
    ];

    /// <summary>GPU profile: fp16 graphs, patched for DirectML by ModelInstaller.</summary>
    public static readonly ModelFile[] Gpu =
    [
        new("fp16/dit_step.onnx",  50_221_606, "e8942c0f9a789e27706dc9110e84742098ceca625858f1ce0519bcda3e2b4faf"),
        new("fp16/decoder.onnx",   48_133_671, "59005a4c3c5b349bf5146fd6bbefa2412dd88bf830d566207b276aab53b0f9c0"),
    ];

    /// <summary>The files a given profile needs.</summary>
    public static IEnumerable<ModelFile> FilesFor(ModelSet set)
        => set is ModelSet.Gpu ? Common.Concat(Gpu) : Common.Concat(Cpu);

    /// <summary>Total bytes to download for a profile.</summary>
    public static long DownloadSize(ModelSet set) => FilesFor(set).Sum(f => f.Size);
}

/// <summary>
/// A model pack pinned to a repository revision, with every file pinned by size and SHA-256.
/// The URL is built from the revision, so the two cannot drift apart.
/// </summary>
public sealed record PinnedModel(string Id, string Repository, string Revision, string License, params ModelFile[] Files)
{
    public string BaseUrl => $"https://huggingface.co/{Repository}/resolve/{Revision}/";

    /// <summary>Bytes transferred to install it: files with identical content are counted once.</summary>
    public long DownloadSize => Files.DistinctBy(f => f.Sha256).Sum(f => f.Size);

    /// <summary>Bytes on disk once installed.</summary>
    public long InstalledSize => Files.Sum(f => f.Size);
}
