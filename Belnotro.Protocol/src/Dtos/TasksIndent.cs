using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// =====================================================================
// tasks.indent — payload types (request side)
// =====================================================================

/// <summary>
/// Payload for <c>tasks.indent</c>. <see cref="Uids"/> lists the Unique IDs of
/// the tasks to move. <see cref="Levels"/> gives the number of levels.
/// </summary>
public sealed record TasksIndentPayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    public IReadOnlyList<int> Uids { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Nullable so an omitted level count is distinct from an explicit 0.
    /// </summary>
    public int? Levels { get; init; }

    /// <summary>
    /// Counts tasks, not levels. Three Unique IDs moved 2 levels give ItemCount 3.
    /// </summary>
    [JsonIgnore]
    public int ItemCount => Uids.Count;
}

// =====================================================================
// tasks.indent — result types (response side)
// =====================================================================

/// <summary>
/// Result for <c>tasks.indent</c>. It adds nothing to
/// <see cref="BulkWriteResult"/>.
/// </summary>
public sealed record TasksIndentResult : BulkWriteResult
{
}
