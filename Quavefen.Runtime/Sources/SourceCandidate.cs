namespace Quavefen.Runtime.Sources;

using Quavefen.Core.Dialogue;

/// <summary>A way to read dialogue the picker could use, with why it is (un)available.</summary>
public sealed record SourceCandidate(
    string Id, SourceKind Kind, string Name, bool Available, string Reason);
