/*
 * Holds one task's duration distribution at three levels plus a picked level, with plan and level
 * dates, costs and rates, for JSON exchange through System.Text.Json. Lookups take a level key of
 * "p50", "p80", "p90" or "pick" and return the matching duration, rate or cost difference, or null
 * for any other key. Snapshot copies only the date and cost columns into a new TaskRangeRun,
 * leaving durations, rates and nested objects behind. HasDates checks the same ten date columns.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// A task's distribution columns: durations per level, the plan and level dates and costs, the rates,
/// and the nested run and weighing.
/// </summary>
public sealed record TaskRange
{
    public required int PlanDurationMinutes { get; init; }

    /// <summary>
    /// A null value is left out of the written JSON instead of appearing as null; every nullable
    /// column in the record carries this same attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PlanRemainingMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PushedPlanMinutes { get; init; }

    /// <summary>
    /// These three required durations are what RemainingAt returns for "p50", "p80" and "p90", so
    /// those keys never yield null.
    /// </summary>
    public required int P50Minutes { get; init; }

    public required int P80Minutes { get; init; }

    public required int P90Minutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OwnP50Minutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OwnP80Minutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OwnP90Minutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Criticality { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Sensitivity { get; init; }

    /// <summary>
    /// HasDates turns true as soon as any one of the ten plan or level start/finish dates is set;
    /// costs do not count, so a range holding only costs reports false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PlanStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PlanFinish { get; init; }

    /// <summary>
    /// ExtraCostAt subtracts this from the chosen level's cost: with PlanCost 1000 and P80Cost
    /// 1250, "p80" gives 250. A null PlanCost makes every level's result null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PlanCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P50Start { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P50Finish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? P50Cost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P80Start { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P80Finish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? P80Cost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P90Start { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P90Finish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? P90Cost { get; init; }

    /// <summary>
    /// Unlike the three required durations this is optional, so RemainingAt("pick") returns null
    /// until it is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PickMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PickStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PickFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PickCost { get; init; }

    /// <summary>
    /// Snapshot builds a fresh TaskRangeRun from the flat columns and does not read this nested
    /// run.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskRangeRun? Run { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RangeWeighing? Weighed { get; init; }

    /// <summary>The plan and level dates and costs, copied into a run.</summary>
    public TaskRangeRun Snapshot() => new()
    {
        PlanStart = PlanStart, PlanFinish = PlanFinish, PlanCost = PlanCost,
        P50Start = P50Start, P50Finish = P50Finish, P50Cost = P50Cost,
        P80Start = P80Start, P80Finish = P80Finish, P80Cost = P80Cost,
        P90Start = P90Start, P90Finish = P90Finish, P90Cost = P90Cost,
        PickStart = PickStart, PickFinish = PickFinish, PickCost = PickCost,
    };

    /// <summary>Whether any plan or level start/finish date is set.</summary>
    public bool HasDates =>
        (PlanStart ?? PlanFinish ?? P50Start ?? P50Finish ?? P80Start ?? P80Finish ??
        P90Start ?? P90Finish ?? PickStart ?? PickFinish) is not null;

    /// <summary>The level's task duration.</summary>
    public int? RemainingAt(string level) => level switch
    {
        "p50" => P50Minutes,
        "p80" => P80Minutes,
        "p90" => P90Minutes,
        "pick" => PickMinutes,
        _ => null,
    };

    /// <summary>
    /// RateAt reads these flat columns directly; an unset rate and an unknown level key both give
    /// null, so the result alone cannot tell the two apart.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? P50Rate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? P80Rate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? P90Rate { get; init; }

    /// <summary>
    /// Level keys match exactly and case-sensitively, so "P80" falls to the null arm in every
    /// lookup.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PickRate { get; init; }

    /// <summary>The level's rate from the flat columns.</summary>
    public double? RateAt(string level) => level switch
    {
        "p50" => P50Rate,
        "p80" => P80Rate,
        "p90" => P90Rate,
        "pick" => PickRate,
        _ => null,
    };

    /// <summary>The level's extra cost — NULL where either column is unset.</summary>
    public double? ExtraCostAt(string level) => PlanCost is not { } plan
        ? null
        : level switch
        {
            "p50" => P50Cost,
            "p80" => P80Cost,
            "p90" => P90Cost,
            "pick" => PickCost,
            _ => null,
        } is not { } level_cost
            ? null
            : level_cost - plan;
}
