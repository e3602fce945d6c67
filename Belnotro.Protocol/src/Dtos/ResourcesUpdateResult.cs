namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Result of a `resources.update` call. The per-resource feedback rides the base:
/// `Update` is the count applied, `Rejected` the count turned away (a rename onto an
/// existing name). `AssignmentsAffected` counts the assignments whose work, cost, or
/// duration could have moved with a rate or calendar change — the read model's
/// reassign-always rule, surfaced.
/// </summary>
public sealed record ResourcesUpdateResult : BulkWriteResult
{
    /// <summary>The assignments a rate or calendar change may have re-derived — the count shown in the apply toast.</summary>
    public required int AssignmentsAffected { get; init; }
}
