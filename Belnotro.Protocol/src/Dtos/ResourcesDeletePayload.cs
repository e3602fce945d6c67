using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Bulk delete of resources, by permanent unique ID. Deletion is destructive — it removes
/// the resource AND every assignment of it on every task — so the confirmation ceremony is
/// on the agent side, specced to name what is being removed ("Delete Resource 'Current
/// Guy'"). The shim receives exactly what the user confirmed.
///
/// `ExpectNames` is the id→name mapping the ceremony captured, index-aligned with
/// `Uids`, and it is REQUIRED. An id is positional — it shifts on every field edit — so a
/// confirmed list could otherwise silently name a different resource underneath the same
/// numbers. This is the destructive-correctness line: the post-execute adjustment
/// (resources above n-1 decrement) cannot be undone, so a stale delete must be rejected
/// whole and re-confirmed, not half-applied.
/// </summary>
public sealed record ResourcesDeletePayload : IBulkPayload, IUndoLabeled
{
    /// <summary>The undo-list label (for example, "Delete Resources"), supplied by the agent.</summary>
    public required string UndoLabel { get; init; }

    /// <summary>Permanent unique IDs of the victims — the whole list is the operation.</summary>
    public required IReadOnlyList<int> Uids { get; init; }

    /// <summary>Name per uid, index-aligned — the stale-batch guard, requiring the positional IDs to still point at the same resources.</summary>
    public required IReadOnlyList<string> ExpectNames { get; init; }

    /// <summary>The item count — the result's Deleted/Rejected are this partitioned.</summary>
    [JsonIgnore]
    public int ItemCount => Uids.Count;
}
