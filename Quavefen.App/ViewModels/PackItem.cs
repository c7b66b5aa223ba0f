namespace Quavefen.App.ViewModels;

/// <summary>One shareable pack of a game, shaped for the view: its id, name and detail text.</summary>
public sealed record PackItem(string Id, string Name, string Detail);
