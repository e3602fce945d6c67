/*
 * Request body for resource queries: optional filters with optional paging offset and limit.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record ResourcesQueryPayload
{
  public ResourceFilters? Filters { get; init; }
  public int? Offset { get; init; }
  public int? Limit { get; init; }
}
