using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// One move in a bulk task move (<c>tasks.move</c>). It has three shapes: list order only
/// (<see cref="AfterUid"/> not -1), outline demotion under a parent
/// (<see cref="AfterUid"/>=-1 plus <see cref="ChildOfUid"/> to append as the parent's last
/// child, or <see cref="FirstChildOfUid"/> to insert as its first child), or a
/// promotion/re-parent with explicit position. <see cref="ExpectName"/> guards against a
/// mixed-up uid list: it must match the resolved task's current name.
/// </summary>
public sealed record TaskMoveItem
{
    /// <summary>The task's 1-based permanent ordinal (projection uid).</summary>
    public required int Uid { get; init; }

    /// <summary>Guard name — must equal the resolved task's current name.</summary>
    public required string ExpectName { get; init; }

    /// <summary>
    /// New list predecessor uid; <c>-1</c> demotes (outline move under
    /// <see cref="ChildOfUid"/> or <see cref="FirstChildOfUid"/>).
    /// </summary>
    public int? AfterUid { get; init; }

    /// <summary>
    /// New parent uid when demoting under a parent (with <c>AfterUid=-1</c>); the task is
    /// appended as the parent's last child. Mutually exclusive with
    /// <see cref="FirstChildOfUid"/>.
    /// </summary>
    public int? ChildOfUid { get; init; }

    /// <summary>
    /// Demote into first-child position under this parent (with <c>AfterUid=-1</c>);
    /// mutually exclusive with <see cref="ChildOfUid"/>.
    /// </summary>
    public int? FirstChildOfUid { get; init; }

    /// <summary>Optional flag asking for placement at the end position.</summary>
    public bool? ToEnd { get; init; }
}

/// <summary>The bulk-move request payload.</summary>
public sealed record TasksMovePayload : IBulkPayload, IUndoLabeled
{
    /// <inheritdoc />
    public string UndoLabel { get; init; } = "";

    /// <summary>The moves, in item order.</summary>
    public IReadOnlyList<TaskMoveItem> Items { get; init; } = Array.Empty<TaskMoveItem>();

    /// <inheritdoc />
    public int ItemCount => Items.Count;
}

/// <summary>One task's resolved position after a bulk move.</summary>
public sealed record MovedTask
{
    /// <summary>The task's 1-based permanent ordinal (projection uid).</summary>
    public required int Uid { get; init; }

    /// <summary>The backend's <c>task.id</c>.</summary>
    public required int Id { get; init; }

    /// <summary><c>task.level</c> after the move (0 = root).</summary>
    public required int OutlineLevel { get; init; }

    /// <summary>
    /// Resulting outline ordinal when it differs from <see cref="Uid"/>.
    /// Omitted from the wire when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NewUid { get; init; }
}

/// <summary>The bulk-move result — per-item data for the undo-retarget writeback.</summary>
public sealed record TasksMoveResult : BulkWriteResult
{
    /// <summary>One entry per move, in item order.</summary>
    public required IReadOnlyList<MovedTask> Moved { get; init; }
}
