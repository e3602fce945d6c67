/*
 * Query body for tasks: optional filters, a field list and a paging window, all nullable.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record TasksQueryPayload
{
    public TaskFilters? Filters { get; init; }
    public IReadOnlyList<string>? Fields { get; init; }
    public int? Offset { get; init; }
    public int? Limit { get; init; }
}
