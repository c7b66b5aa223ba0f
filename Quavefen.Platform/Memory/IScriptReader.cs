/*
 * Declares a source of script lines, cancellable, plus their language.
 */
using Quavefen.Core.Script;

namespace Quavefen.Platform.Memory;

public interface IScriptReader
{
    IReadOnlyList<ScriptLine> ReadScript(CancellationToken ct = default);
    string ScriptLanguage { get; }
}
