using Quavefen.Core.Dialogue;

namespace Quavefen.Runtime.Sources;

/// <summary>
/// How a source is doing. A source that fails sets Failed; SourceManager reads that as Failing
/// (and a source that is not there at all as Unavailable) and falls back: one value each.
/// </summary>
public enum SourceHealth { Stopped, Starting, Healthy, Degraded, Failed, Failing = Failed, Unavailable = Failed }

/// <summary>A producer of on-screen text: game memory, UI Automation or screen OCR.</summary>
public interface ISubtitleSource : IDisposable
{
    string Id { get; }
    SourceKind Kind { get; }
    string DisplayName { get; }
    SourceHealth Health { get; }
    string Status { get; }
    string? LastError { get; }
    event Action<ISubtitleSource, TextObservation>? Observed;
    event Action<ISubtitleSource>? HealthChanged;
    void Start();
    void Stop();
    IReadOnlyDictionary<string, string> Diagnostics();
}
