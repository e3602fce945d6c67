using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Record equality compares the list members by reference, so two DTOs with equal Rates contents
/// but separate lists are unequal.
/// </summary>
public sealed record ResourceDto
{
    /// <summary>The project's internal id for this resource. Stable across save/load round-trips.
    /// Distinct from <see cref="Id"/>, which is the user-facing display number (MSProject's
    /// renumberable ID column) — anything that needs a survivable handle should key on Uid.</summary>
    public int Uid { get; init; }

    public int Id { get; init; }

    public string Name { get; init; } = "";

    /// <summary>
    /// Each member marked WhenWritingNull is left out of the JSON when null, so readers must treat
    /// a missing key as unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Initials { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Group { get; init; }

    /// <summary>
    /// Type, Uid, Id, Name and AssignmentCount are always written, even when they hold 0 or "".
    /// </summary>
    public ResourceType Type { get; init; }

    /// <summary>Work-resource form of unit of measure. Almost always "%" today, but the schema
    /// supports any string — could be hours, FTE, etc. Null/absent for material.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Unit { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MaxUnitsPercent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RateDto? StandardRate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RateDto? OvertimeRate { get; init; }

    /// <summary>Cost applied once per usage rather than per hour, if set on the resource.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CostPerUse { get; init; }

    /// <summary>start | end | prorated</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccrueAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? VariesWithDuration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MspFixedCostOf { get; init; }

    public int AssignmentCount { get; init; }

    /// <summary>Resource-specific base calendar (by Name) if the resource overrides the project default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseCalendar { get; init; }

    /// <summary>
    /// A null list drops the key, but an empty list is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RatePeriodDto>? Rates { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FieldValue>? Fields { get; init; }
}
