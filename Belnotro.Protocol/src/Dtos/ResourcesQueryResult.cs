namespace Belnotro.Protocol.Dtos;

public sealed record ResourcesQueryResult
{
    /// <summary>Number of resources matching the filter, before the Limit cap is applied.</summary>
    public int TotalMatched { get; init; }

    /// <summary>
    /// Count of entries in Resources. It drops below TotalMatched when the Limit cap trims the
    /// list.
    /// </summary>
    public int Returned { get; init; }

    public IReadOnlyList<ResourceDto> Resources { get; init; } = [];
}
