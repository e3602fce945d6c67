using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Outcome of a multi-item write command: how many took effect, item-level errors and
/// warnings. Null lists are left out of the JSON.</summary>
public record BulkWriteResult
{
    public int Succeeded { get; init; }

    /// <summary>
    /// Only null lists are omitted; an empty list is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ItemError>? Failed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
