using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// ─── Bulk-read / undo-stack payloads + results ──────────────────────────
//
// Pure value objects, no domain references, same shape-pin contract as
// the per-row DTOs.
//
// Both payloads carry an `UndoLabel` for the undo stack.

// ─── Assignments — RemoveSelected ───────────────────────────────────────

/// <summary>
/// One pair from a multi-select "Remove" gesture. The alternative to
/// <see cref="AssignmentsRemovePayload.AssignmentUids"/> when targets are
/// addressed by (TaskUid, ResourceUid).
/// </summary>
public sealed record AssignmentPair
{
    /// <summary>
    /// Required: deserialization fails if either id is missing from the JSON.
    /// </summary>
    public required int TaskUid { get; init; }
    public required int ResourceUid { get; init; }
}

/// <summary>
/// Wire payload for a bulk Assignments delete. Two shapes:
/// <list type="bullet">
/// <item><description>
/// <b><see cref="AssignmentUids"/></b> — assignment UIDs.
/// </description></item>
/// <item><description>
/// <b><see cref="Pairs"/></b> — explicit (TaskUid, ResourceUid) pairs.
/// </description></item>
/// </list>
/// </summary>
public sealed record AssignmentsRemovePayload : IBulkPayload, IUndoLabeled
{
    /// <summary>
    /// An omitted label stays the empty string, not null.
    /// </summary>
    public string UndoLabel { get; init; } = "";
    /// <summary>
    /// Both shapes may be sent together and are counted without de-duplication, so ItemCount is the
    /// sum of both lists; a null list counts as zero, e.g. 2 UIDs plus 3 pairs give 5.
    /// </summary>
    public IReadOnlyList<int>? AssignmentUids { get; init; }
    public IReadOnlyList<AssignmentPair>? Pairs { get; init; }

    /// <summary>
    /// Total targets across both shapes.
    /// </summary>
    [JsonIgnore]
    public int ItemCount => (AssignmentUids?.Count ?? 0) + (Pairs?.Count ?? 0);
}

/// <summary>
/// Bulk-write result variant for the Assignments delete. No additional
/// fields today; typed distinctly so a future per-kind shape lands
/// without a wire break.
/// </summary>
public sealed record AssignmentsRemoveResult : BulkWriteResult;

// ─── Tasks — Update (bulk per-row patch carrier) ────────────────────────

/// <summary>
/// Per-row update item: the task UID, the expected current name and the
/// <see cref="TaskSetFields"/> to apply.
///
/// ExpectName is the optimistic-concurrency token.
/// </summary>
public sealed record TaskUpdateItem
{
    public required int Uid { get; init; }
    /// <summary>
    /// Required but nullable: the JSON must contain the property or deserialization fails, yet an
    /// explicit null is accepted.
    /// </summary>
    public required string? ExpectName { get; init; }
    public required TaskSetFields Set { get; init; }
}

/// <summary>
/// Wire payload for a bulk Tasks update, one <see cref="TaskUpdateItem"/>
/// per row.
/// </summary>
public sealed record TasksUpdatePayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    /// <summary>
    /// An omitted Items property leaves this empty list, so ItemCount is 0.
    /// </summary>
    public IReadOnlyList<TaskUpdateItem> Items { get; init; } = [];

    /// <summary>
    /// Always <see cref="Items"/>.Count — bulk-update has exactly one
    /// target-slot list.
    /// </summary>
    [JsonIgnore]
    public int ItemCount => Items.Count;
}
