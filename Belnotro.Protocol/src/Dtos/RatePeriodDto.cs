using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>One entry in a resource's rate schedule — a (From, To, StandardRate, OvertimeRate, CostPerUse) tuple,
/// keyed by which RateTable it belongs to.</summary>
public sealed record RatePeriodDto
{
    /// <summary>Which rate-table the period belongs to.</summary>
    public int Table { get; init; }

    /// <summary>
    /// System.Text.Json writes DateTime as ISO 8601 and appends Z or an offset only for Utc or
    /// Local Kind. An Unspecified value carries no zone.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.DateTime? From { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.DateTime? To { get; init; }

    /// <summary>
    /// These rates are left out of the JSON when null, so a period may carry only some of its
    /// rates.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RateDto? StandardRate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RateDto? OvertimeRate { get; init; }

    /// <summary>Per-usage cost regardless of duration.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CostPerUse { get; init; }
}
