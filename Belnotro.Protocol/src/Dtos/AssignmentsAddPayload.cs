using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Bulk assign resources to tasks — one assignment each, in a single undo step, under the
/// modeless-by-architecture policy: a write touching one existing resource and one existing
/// task is SAFE and unconfirmed (the agent folds "assign X to Y" straight into a save — see
/// `feature.assignments.mutations` in [contracts](../../../docs/contracts.md)).
///
/// The write vocabulary here is deliberately small: no units-percent, work-per-day, or
/// roll-up-costs-only variants, and no batch "set ALL cost rates" — those are deferred
/// until a consumer earns them. Duration policy (per assignment, unit field for field):
/// work recomputes, the task's duration stays.
///
/// Each item's `Resource` is either a decimal resource ID (1-based) or — because duration
/// is the intent-level concept — resolved by NAME on the host, through the same project
/// resolver as the UID fields. Every item carries `ExpectTask` (and, by name, `ExpectResource`
/// — optional; enforced only when the resource is addressed by ID, where the name is the
/// plen/havr no-silent-wrong-target guard; with a name the resource addressing is exact).
/// </summary>
public sealed record AssignmentsAddPayload : IBulkPayload, IUndoLabeled
{
    /// <summary>The undo-list label (for example, "Add Assignments"), supplied by the agent.</summary>
    public required string UndoLabel { get; init; }

    /// <summary>The assignments to make, each in task-UID space — never positional task indexes.</summary>
    public required IReadOnlyList<AssignmentAddItem> Items { get; init; }

    /// <summary>Per-call override of the duration policy: false (the default) = Fixed Work, duration recomputes; true = Fixed Duration, the task's duration stays and a placeholder resource is removed instead of keeping its zero duration.</summary>
    public bool? PreserveDuration { get; init; }

    /// <summary>The item count — the result's Added/Rejected are this partitioned.</summary>
    [JsonIgnore]
    public int ItemCount => Items.Count;
}
