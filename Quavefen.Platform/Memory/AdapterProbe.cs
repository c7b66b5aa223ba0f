/*
 * Records whether a memory adapter applies, with an optional explanatory reason.
 */
namespace Quavefen.Platform.Memory;

public sealed record AdapterProbe(bool Applicable, string? Reason)
{
	public static AdapterProbe No(string? reason) => new(false, reason);

	public static AdapterProbe Yes(string? reason) => new(true, reason);
}
