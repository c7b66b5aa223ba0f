using System.Security.Cryptography;
using System.Text;
using Quavefen.Core.Text;

namespace Quavefen.Core.Cache;

/// <summary>
/// Stable cache identity: a hex SHA-256 over the game, character, normalized text,
/// language, voice fingerprint, model, synthesis version and delivery. The text is
/// normalized first, so the same line reached by a different path is the same clip.
/// <see cref="SynthesisVersion"/> exists so changing the text pipeline can retire old
/// audio without touching the schema version.
/// </summary>
public sealed record AudioCacheKey
{
    public required string GameId { get; init; }
    public required string CharacterId { get; init; }
    public required string Text { get; init; }
    public required string Language { get; init; }
    public required string VoiceFingerprint { get; init; }
    public required string ModelKey { get; init; }
    /// <summary>
    /// Changing this default retires every cached clip at once.
    /// </summary>
    public string SynthesisVersion { get; init; } = "s5";

    /// <summary>Delivery attributes that change the audible result. Empty for the
    /// default character profile, which keeps existing clips valid; a non-default
    /// delivery therefore never collides with a default clip.</summary>
    public string Delivery { get; init; } = "";

    /// <summary>
    /// Hash uses this cleaned form, so texts that differ only in what TextNorm.Clean removes share
    /// one clip.
    /// </summary>
    public string NormalizedText => TextNorm.Clean(Text);

    public string Hash
    {
        get
        {
            // Fields are joined with newlines so adjacent values cannot run together; a field that
            // itself contains a newline could still shift the boundary.
            var source = $"{GameId}\n{CharacterId}\n{NormalizedText}\n{Language}\n{VoiceFingerprint}\n{ModelKey}\n{SynthesisVersion}\n{Delivery}";
            // Lowercase hex keeps the key identical across platforms and comparisons that are case
            // sensitive.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        }
    }
}
