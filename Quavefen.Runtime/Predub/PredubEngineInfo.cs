using Quavefen.Tts.Models;

namespace Quavefen.Runtime.Predub;

/// <summary>
/// One predub voice the catalog offers. Everything the catalog shows for it - name, summary, quality,
/// licence, the model to download and what hardware it needs - sits next to the model so adding an
/// engine is one list entry, not a new screen.
/// </summary>
public sealed record PredubEngineInfo(
    string Id, string Name, string Summary, int Quality, string License,
    PinnedModel Model, bool CanUseGpu, int MinMemoryGb)
{
    /// <summary>
    /// Zero when no download size is known.
    /// </summary>
    public long DownloadBytes => Model?.DownloadSize ?? 0;
}
