namespace Belnotro.Protocol.Dtos;

// =====================================================================
// tasks.update
// =====================================================================

/// <summary>
/// Result for <c>tasks.update</c>. It adds no per-item return payload to
/// <see cref="BulkWriteResult"/>.
/// </summary>
public sealed record TasksUpdateResult : BulkWriteResult
{
}
