/*
 * Records in this file carry assignment add and update requests and their results, serialized with
 * System.Text.Json. Update items travel inside a payload that also holds an undo label. Both
 * result records reuse the BulkWriteResult shape.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Links a task and a resource by uid. UnitsPercent, Cost and ActualCost are written as JSON null
/// when unset, while the WhenWritingNull fields are left out of the output entirely.
/// </summary>
public sealed record AssignmentAddItem {
    public int TaskUid { get; init; }
    public int ResourceUid { get; init; }
    public double? UnitsPercent { get; init; }
    public double? Cost { get; init; }
    public double? ActualCost { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? BudgetCost { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AccrueAt { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LinePartDto>? PlanParts { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ActualsBy? ActualsBy { get; init; }
}

// Result record is the bulk-write tally for AssignmentsAdd.
public sealed record AssignmentsAddResult : BulkWriteResult;

/// <summary>
/// Both properties have defaults, an empty label and an empty list, so a payload built with neither
/// still serializes and reports an ItemCount of 0.
/// </summary>
public sealed record AssignmentsUpdatePayload : IBulkPayload, IUndoLabeled {
    public string UndoLabel { get; init; } = "";
    public IReadOnlyList<AssignmentUpdateItem> Items { get; init; } = [];
    /// <summary>
    /// Computed from Items on each read and kept out of JSON, so it is never sent.
    /// </summary>
    [JsonIgnore] public int ItemCount => Items.Count;
}

/// <summary>
/// AssignmentUid is the only non-nullable field. Work amounts are whole minutes stored as int.
/// </summary>
public sealed record AssignmentUpdateItem {
    public int AssignmentUid { get; init; }
    public double? UnitsPercent { get; init; }
    public int? WorkMinutes { get; init; }
    public double? Cost { get; init; }
    public double? ActualCost { get; init; }
    public double? PercentComplete { get; init; }
    public double? RemainingCost { get; init; }
    public double? BudgetCost { get; init; }
    public int? ActualWorkMinutes { get; init; }
    public int? RemainingWorkMinutes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AccrueAt { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LinePartDto>? PlanParts { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LinePartDto>? DoneParts { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ActualsBy? ActualsBy { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LinePartDto>? Pay { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? DoneAt { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? By { get; init; }
}

public sealed record AssignmentsUpdateResult : BulkWriteResult;
