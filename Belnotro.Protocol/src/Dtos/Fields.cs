using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Payload of the field-listing RPC: which schema scope to list.
/// <c>Entity</c> is the scope key and defaults to <c>"task"</c>.
/// <c>IncludeUsage</c> optionally asks for usage counts.
/// </summary>
public sealed record FieldsListPayload
{
    public string Entity { get; init; } = "task";
    /// <summary>
    /// Nullable so an omitted flag stays distinct from an explicit false.
    /// </summary>
    public bool? IncludeUsage { get; init; }
}

/// <summary>
/// Result of the field-listing RPC: the scope's field schema, one row per
/// field.
/// </summary>
public sealed record FieldsListResult
{
    /// <summary>
    /// Defaults to an empty list, so a result with no fields serializes as [] rather than null.
    /// </summary>
    public IReadOnlyList<CustomFieldInfo> Fields { get; init; } = [];
}

/// <summary>
/// One row of <see cref="FieldsListResult.Fields"/>. <c>Field</c> is the
/// schema key, <c>Title</c> the human label, and <c>UsedBySampled</c> an
/// optional usage count. The optional members are omitted from the
/// serialized result when null.
/// </summary>
public sealed record CustomFieldInfo
{
    public string Field { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    /// <summary>
    /// Only null is omitted; a count of zero is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? UsedBySampled { get; init; }
}
