namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Follow-up update and delete payloads address resources by Uid, so key later edits on Uid, not
/// Id.
/// </summary>
public sealed record CreatedResource
{
    /// <summary>The resource name as stored (after any applied uniquifying rename).</summary>
    public required string Name { get; init; }

    /// <summary>The new resource's permanent unique ID.</summary>
    public required int Uid { get; init; }

    /// <summary>The new resource's ID right now — this shifts when the view re-sorts.</summary>
    public required int Id { get; init; }
}
