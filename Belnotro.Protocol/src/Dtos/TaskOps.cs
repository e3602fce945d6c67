/*
 * Records for fetching one task by Uid and returning it with notes, hyperlink, links in both
 * directions and assignments.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

public sealed record TaskGetPayload
{
  public int Uid { get; init; }
}

public sealed record TaskGetResult
{
  /// <summary>
  /// Starts as a new TaskDto, and the three lists below start empty, so these members are non-null
  /// when not set.
  /// </summary>
  public TaskDto Task { get; init; } = new();
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? Notes { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? HyperlinkAddress { get; init; }
  public IReadOnlyList<LinkDto> Predecessors { get; init; } = [];
  public IReadOnlyList<LinkDto> Successors { get; init; } = [];
  public IReadOnlyList<AssignmentDto> Assignments { get; init; } = [];
}
