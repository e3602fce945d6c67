namespace Belnotro.Protocol.Dtos;

/// <summary>
/// TotalMatched counts tasks before paging. For example, 250 matches with offset 200 and limit 100
/// give Returned 50.
/// </summary>
public sealed record TasksQueryResult
{
    /// <summary>How many tasks matched the filter post-filtering, before paging / limiting.</summary>
    public int TotalMatched { get; init; }

    /// <summary>How many tasks were returned after offset + limit were applied.</summary>
    public int Returned { get; init; }

    public IReadOnlyList<TaskDto> Tasks { get; init; } = Array.Empty<TaskDto>();
}
