using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// =====================================================================
// tasks.create — payload types (request side)
// =====================================================================

/// <summary>
/// Payload for <c>tasks.create</c>. It holds one <see cref="TaskCreateItem"/>
/// per task to create.
/// </summary>
public sealed record TasksCreatePayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";

    /// <summary>
    /// An omitted items field keeps this empty default, so ItemCount reads 0 rather than failing.
    /// </summary>
    public IReadOnlyList<TaskCreateItem> Items { get; init; } =
        Array.Empty<TaskCreateItem>();

    /// <summary>
    /// Repeated here because the interface's [JsonIgnore] does not carry over to this property.
    /// </summary>
    [JsonIgnore]
    public int ItemCount => Items.Count;
}

/// <summary>
/// One task to create. Its placement is given by <c>AfterUid</c>,
/// <c>FirstChildOfUid</c> or <c>ChildOfUid</c>.
/// </summary>
public sealed record TaskCreateItem
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Nullable so that an omitted placement is distinct from a Unique ID of 0.
    /// </summary>
    public int? AfterUid { get; init; }
    public int? FirstChildOfUid { get; init; }
    public int? ChildOfUid { get; init; }
    /// <summary>
    /// Nullable fields separate an omitted value from an explicit 0 or false.
    /// </summary>
    public int? DurationMinutes { get; init; }
    public bool? DurationElapsed { get; init; }
    public bool? Milestone { get; init; }
    public string? Notes { get; init; }
    public IReadOnlyList<TextFieldValue>? Text { get; init; }
    public bool? Manual { get; init; }
}

// =====================================================================
// tasks.create — result types (response side)
// =====================================================================

/// <summary>
/// Result for <c>tasks.create</c>. It extends <see cref="BulkWriteResult"/>
/// with a list of <see cref="CreatedTask"/> entries.
/// </summary>
public sealed record TasksCreateResult : BulkWriteResult
{
    /// <summary>
    /// Defaults to empty so a result with no created rows still has a list to enumerate.
    /// </summary>
    public IReadOnlyList<CreatedTask> Created { get; init; } =
        Array.Empty<CreatedTask>();
}

/// <summary>
/// One row in <see cref="TasksCreateResult.Created"/>. It pairs the new task's
/// name with its Unique ID and its Id.
/// </summary>
public sealed record CreatedTask
{
    public string Name { get; init; } = "";
    public int Uid { get; init; }
    public int Id { get; init; }
}
