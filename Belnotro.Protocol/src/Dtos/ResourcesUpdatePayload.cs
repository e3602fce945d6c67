using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Bulk update of resources. Each item carries the resource's UID and exactly the fields
/// to set on it — `Set` affords the partial updates the transaction layer demands, since an
/// unmodified field stays unmodified.
///
/// Rename: `Set.Name` with `ExpectName` as the guard. A rename that lands on an existing
/// resource's name is REJECTED, never silently merged — merging can mean losing data, and
/// nothing here ever loses data without the user asking.
/// </summary>
public sealed record ResourcesUpdatePayload : IBulkPayload, IUndoLabeled
{
    /// <summary>The undo-list label (for example, "Edit Resources"), supplied by the agent.</summary>
    public required string UndoLabel { get; init; }

    /// <summary>The per-resource rows, each reported individually in the result.</summary>
    public required IReadOnlyList<ResourceUpdateItem> Items { get; init; }

    /// <summary>The item count — the result's Update/Rejected are this partitioned.</summary>
    [JsonIgnore]
    public int ItemCount => Items.Count;
}
