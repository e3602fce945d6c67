namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Payload of the links RPC: the task <c>Uid</c>s to fetch dependency
/// links for.
/// </summary>
public sealed record LinksQueryPayload
{
    /// <summary>
    /// Nullable, unlike the result's Links, so an absent list stays distinct from an empty one.
    /// </summary>
    public IReadOnlyList<int>? Uids { get; init; }
}

/// <summary>
/// Result of the links RPC. Flat, not a per-uid map — one
/// <see cref="LinkDto"/> row per link.
/// </summary>
public sealed record LinksQueryResult
{
    /// <summary>
    /// Defaults to empty, so a result with no links serializes as [].
    /// </summary>
    public IReadOnlyList<LinkDto> Links { get; init; } = [];
}

/// <summary>
/// One dependency link between a predecessor and a successor task, with
/// its <see cref="LinkType"/>, lag and optional lag and driving details.
/// <c>LagElapsed</c> and <c>LagPercent</c> are omitted from the serialized
/// output when null.
/// </summary>
public sealed record LinkDto
{
    public int PredUid { get; init; }
    public int SuccUid { get; init; }
    public LinkType Type { get; init; }

    /// <summary>Deviation from standard lag, in minutes.</summary>
    public int LagMinutes { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? LagElapsed { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? LagPercent { get; init; }

    /// <summary>
    /// Unlike the lag details, Driving has no ignore condition, so null is written as an explicit
    /// JSON null.
    /// </summary>
    public bool? Driving { get; init; }
}
