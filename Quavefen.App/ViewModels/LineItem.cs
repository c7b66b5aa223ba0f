using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Quavefen.App.ViewModels;

/// <summary>
/// Eine einzelne Zeile im Dashboard: wer spricht, mit welcher Stimme.
/// Ausgang, Latenz und Uebergabeweg melden sich live nach.
/// </summary>
public sealed partial class LineItem : ObservableObject {
    /// <summary>Zaehlerwort: diese Zeile wird gerade gesprochen.</summary>
    public const string Speaking = "spricht";

    /// <summary>Logische LineId der Zeile.</summary>
    public required long LineId { get; init; }

    /// <summary>
    /// Identity fields are init-only and raise no change notifications. Only Outcome, Latency and
    /// Delivery notify the view after creation, so anything shown that must update later belongs
    /// among those.
    /// </summary>
    public required string Character { get; init; }
    public required string Text      { get; init; }

    /// <summary>Stimmen-ID der Zeile.</summary>
    public required string Voice { get; init; }

    /// <summary>Farbe des zugewiesenen Profils als Hex.</summary>
    public string ColorHex { get; init; } = "";

    /// <summary>
    /// Time is not required, so an initializer that omits it leaves default(DateTimeOffset), which
    /// is MinValue with zero offset.
    /// </summary>
    public DateTimeOffset Time { get; init; }

    /// <summary>Ausgang der Zeile, z. B. "spricht"; leer, solange nichts gemeldet ist.</summary>
    [ObservableProperty] private string _outcome = "";

    /// <summary>Latenz bis zur ersten Tonausgabe.</summary>
    [ObservableProperty] private string _latency = "";

    /// <summary>Wie die Zeile hereinkam.</summary>
    [ObservableProperty] private string _delivery = "";
}
