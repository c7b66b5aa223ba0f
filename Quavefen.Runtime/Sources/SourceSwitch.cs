namespace Quavefen.Runtime.Sources;

/// <summary>One automatic source change, for diagnostics and history.</summary>
public sealed record SourceSwitch(long Timestamp, string From, string To, string Reason);
