namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Result of a `resources.delete` call. `Deleted` is the count removed; `Rejected` the
/// count turned away (a stale id whose positional ID now names a different resource, or
/// one already gone). `AssignmentsRemoved` is the sum across the deleted resources — the
/// figure the confirmation ceremony specced, and the post-execute count.
/// </summary>
public sealed record ResourcesDeleteResult : BulkWriteResult
{
    /// <summary>The assignments removed alongside their resources — the figure the confirmation specced.</summary>
    public required int AssignmentsRemoved { get; init; }
}
