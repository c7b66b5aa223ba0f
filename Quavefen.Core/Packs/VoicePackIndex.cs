using System;
using System.Security.Cryptography;
using System.Text;
using Quavefen.Core.Cache;
using Quavefen.Core.Text;

namespace Quavefen.Core.Packs;

/// <summary>
/// Stable key for a compendium line (game + speaker + text) — the same computation as the pack key
/// in pack build tools, so pack lines and game events can be found by hash.
/// </summary>
public static class VoicePackKeys
{
    /// Key algorithm: SHA256(gameId+"\n"+TextNorm.Key(speaker)+"\n"+TextNorm.Key(text)),
    /// first 16 bytes as lowercase hex — stable across culture and whitespace in the text.
    public static string For(string gameId, string speaker, string text)
    {
        // The newline separators keep field boundaries unambiguous, so a speaker ending where the
        // text begins cannot collide with another split; a null speaker hashes the same as an
        // empty one.
        var seed = $"{gameId}\n{TextNorm.Key(speaker ?? "")}\n{TextNorm.Key(text)}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Only 16 of the 32 hash bytes are kept, giving 32 lowercase hex characters; pack tools
        // must truncate and lowercase the same way or no key will match.
        return Convert.ToHexString(bytes, 0, 16).ToLowerInvariant();
    }
}

/// <summary>
/// Result of a pack hit: audio + which pack delivered it + speed of the source voice.
/// </summary>
public sealed record PackHit(CachedAudio Audio, string PackId, double Speed, string? Next = null);
