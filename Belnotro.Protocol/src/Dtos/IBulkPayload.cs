using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Interface implemented by every bulk payload.
/// <para>
/// <c>ItemCount</c> is <c>[JsonIgnore]</c> on every payload — it is derivable
/// from the payload's item list and never part of the wire shape.
/// </para>
/// </summary>
public interface IBulkPayload
{
    /// <summary>
    /// Attributes on interface members are not applied to implementing properties, so each payload
    /// repeats [JsonIgnore].
    /// </summary>
    [JsonIgnore]
    int ItemCount { get; }
}
