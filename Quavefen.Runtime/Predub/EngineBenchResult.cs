namespace Quavefen.Runtime.Predub;

/// <summary>One measured engine: its speed against realtime on THIS machine.</summary>
/// <param name="Rtf">Seconds of output per second of processing - higher is faster. 100x means ten seconds of book per tenth of a second.</param>
/// <param name="LoadSeconds">Cold start: how long until the voice is answering.</param>
public sealed record EngineBenchResult(
    string EngineId, string Device, double Rtf, double LoadSeconds, DateTimeOffset At, string? Error = null);
