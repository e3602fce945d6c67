/*
 * Defines an immutable JSON transfer record for one task–resource assignment. It carries a fixed
 * core of identifiers, names, units and work, plus many optional figures and lists. Those optional
 * members are nullable, and the serializer leaves each one out of the output while it is null.
 * ActualsBy is left out while it holds its default value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Being a sealed record with init-only properties, variants are made with `with` expressions.
/// Generated equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record AssignmentDto
{
    public int AssignmentUid { get; init; }
    /// <summary>
    /// Leaving this null drops the property from the JSON, while an empty list is still written as
    /// [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BaselineDto>? Baselines { get; init; } // null/empty unless requested

    public int TaskUid { get; init; }
    /// <summary>
    /// The "" initializers mean these names are always written. If deserialized JSON lacks them,
    /// they stay "" rather than null.
    /// </summary>
    public string TaskName { get; init; } = "";
    public int ResourceUid { get; init; }
    public string ResourceName { get; init; } = "";
    /// <summary>
    /// No range is checked here, so any double, including negatives or values above 100, passes
    /// through unchanged.
    /// </summary>
    public double UnitsPercent { get; init; }
    public int WorkMinutes { get; init; }

    // Populated by REAnalysis; null if this assignment has no ACWP.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ActualWorkMinutes { get; init; }       // ≤ WorkMinutes (regular time)

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OvertimeWorkMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RemainingWorkMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RateTable { get; init; }

    /// <summary>
    /// The explicit null initializer equals the default, so the property is omitted unless a caller
    /// sets a value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CostPerUnit { get; init; } = null;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CostsFromUnits { get; init; } = null;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Cost { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ActualCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ActualCostEntered { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ActualWorkEntered { get; init; }

    /// <summary>
    /// Cost can aggregate up from remaing work or blank cost cells in that case we emit the blank-cost cell's cost
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BudgetCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? BudgetEntered { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BudgetWorkMinutes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PercentComplete { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RemainingCost { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? JoinedAtPercent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FieldValue>? Fields { get; init; }

    /// <summary>
    /// Nothing in this record ties WorkPeriods to PeriodsTaskStart and PeriodsTaskFinish, so
    /// whoever builds it must set them together.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<WorkPeriod>? WorkPeriods { get; init; }

    /// <summary>Slice anchor: the current baseline's true task window, echoed so a
    /// caller can lay out a unit-resource's period points before its first
    /// journal-overlapped display row exists. Set only when WorkPeriods is.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PeriodsTaskStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PeriodsTaskFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccrueAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LinePartDto>? PlanParts { get; init; }

    /// <summary>
    /// Like the Periods pair, these dates are omitted while null, so a reader cannot tell unset
    /// from unknown.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PlanTaskStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PlanTaskFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LinePartDto>? DoneParts { get; init; }

    /// <summary>
    /// WhenWritingDefault drops this member when it equals default(ActualsBy). A reader that finds
    /// it missing therefore gets that same default back.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ActualsBy ActualsBy { get; init; } = default;
}
