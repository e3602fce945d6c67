/*
 * Holds a recurrence rule as an immutable record for System.Text.Json: Kind and Every are always
 * written, while each optional field is dropped from output when null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Structured recurrence description sent over the wire.
/// </summary>
public sealed record RecurrenceDto
{
    /// <summary>
    /// If incoming JSON lacks Kind or Every, these initializer defaults remain, because
    /// deserialization sets only the properties that are present.
    /// </summary>
    public string Kind { get; init; } = "daily";

    public int Every { get; init; } = 1;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Days { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Day { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Month { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Position { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Item { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Occurrences { get; init; }
}
