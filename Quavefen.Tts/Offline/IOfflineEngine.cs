namespace Quavefen.Tts.Offline;

/// <summary>A pre-dubbing engine: slower and better than the live one, speaking one line a take.</summary>
public interface IOfflineEngine : IDisposable
{
    string Id { get; }
    /// <summary>The model and its pinned revision: part of every cache and library key.</summary>
    string ModelKey { get; }
    /// <summary>"cpu" or "directml".</summary>
    string Device { get; }
    int SampleRate { get; }
    /// <summary>True when another take of the same line comes out differently.</summary>
    bool Varies { get; }
    OfflineTake Synthesize(OfflineRequest request, int take, CancellationToken ct);
}
