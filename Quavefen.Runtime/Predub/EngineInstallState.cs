namespace Quavefen.Runtime.Predub;

/// <summary>Install state of one engine.</summary>
public sealed record EngineInstallState(string EngineId, bool Running,
    double Fraction, string Text, string? Error = null);
