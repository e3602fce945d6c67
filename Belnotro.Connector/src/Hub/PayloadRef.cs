using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Belnotro.Connector.Hub;

/// <summary>
/// A payload sent by reference instead of inline: where to fetch it, how many bytes it is, their
/// SHA-256 (hex) and until when the reference holds. The fetched bytes are used only when they
/// match it. On the wire (camelCase): <c>{url, size, sha256, expiresAt}</c>.
/// </summary>
internal sealed record PayloadRef
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>The reference for <paramref name="bytes"/> stored at <paramref name="url"/>, valid
    /// for <paramref name="ttl"/> from now.</summary>
    public static PayloadRef For(byte[] bytes, string url, TimeSpan ttl) => new()
    {
        Url = url,
        Size = bytes.Length,
        Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        ExpiresAt = DateTimeOffset.UtcNow + ttl,
    };

    /// <summary>True when <paramref name="bytes"/> are the referenced payload: same size, same
    /// hash, and the reference has not expired.</summary>
    public bool Matches(byte[] bytes)
        => bytes.Length == Size
           && DateTimeOffset.UtcNow <= ExpiresAt
           && string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), Sha256, StringComparison.OrdinalIgnoreCase);
}
