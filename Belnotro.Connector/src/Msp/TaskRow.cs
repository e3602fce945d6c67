using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp;

/// <summary>One task as read from the project, with the resource names of its assignments when
/// they were asked for (null otherwise).</summary>
internal sealed record TaskRow(TaskDto Dto, IReadOnlyList<string>? AssignmentResourceNames);
