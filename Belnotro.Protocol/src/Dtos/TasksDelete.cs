using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// =====================================================================
// tasks.delete — payload types (request side)
// =====================================================================

/// <summary>
/// Payload for <c>tasks.delete</c>. <see cref="Uids"/> lists the Unique IDs of
/// the tasks to remove. <see cref="ExpectNames"/> optionally gives the expected
/// names of those tasks.
/// </summary>
public sealed record TasksDeletePayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    /// <summary>
    /// ItemCount counts entries here as given, so a repeated Unique ID is counted twice.
    /// </summary>
    public IReadOnlyList<int> Uids { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Nullable and optional. It is not part of ItemCount.
    /// </summary>
    public IReadOnlyList<string>? ExpectNames { get; init; }

    [JsonIgnore]
    public int ItemCount => Uids.Count;
}

// =====================================================================
// tasks.delete — result types (response side)
// =====================================================================

/// <summary>
/// Result for <c>tasks.delete</c>. It extends <see cref="BulkWriteResult"/>
/// with the count of tasks removed.
/// </summary>
public sealed record TasksDeleteResult : BulkWriteResult
{
    public int DeletedCount { get; init; }
}
