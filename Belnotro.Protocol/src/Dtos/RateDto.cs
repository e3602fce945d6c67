using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>A rate as one string with its unit (<c>Raw</c>, e.g. <c>"20.5/h"</c>), and its split:
/// the amount and the period it is per (<c>min</c>, <c>h</c>, <c>d</c>, <c>w</c>, <c>mo</c>, <c>y</c>;
/// null = per unit).</summary>
public sealed record RateDto
{
    public string Raw { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Amount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Per { get; init; }
}
