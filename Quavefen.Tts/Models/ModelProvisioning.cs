namespace Quavefen.Tts.Models;

using System.Net.Http;
using System.Security.Cryptography;

/// <summary>Progress for the install window: the stage, the manifest path of
/// the file, and how much of its total is done.</summary>
public sealed record InstallProgress(
    string Stage, string File, long Done, long Total)
{
    /// <summary>
    /// A zero or negative Total reads as 0. A Done value beyond Total clamps to 1.
    /// </summary>
    public double Fraction =>
        Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}

public sealed class ModelInstallException(string message, Exception? inner = null) : Exception(message, inner);
