namespace Quavefen.App.ViewModels;

/// <summary>A value/label pair for combo boxes.</summary>
public sealed record Choice(string Value, string Label)
{
    /// <summary>
    /// Returns the label so a combo box that shows items as text displays it rather than the
    /// record.
    /// </summary>
    public override string ToString() => Label;
}
