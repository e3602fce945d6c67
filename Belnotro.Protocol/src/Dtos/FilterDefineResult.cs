using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Machine-readable summary returned by the <c>FilterDefine</c> handler.
/// On validation failure the handler returns
/// <see cref="ProtocolResult.Fail(string)"/> with the verdict instead.
/// </summary>
public sealed record FilterDefineResult
{
    /// <summary>Name the filter is now referenced as (post rename, if any).</summary>
    public string Applied { get; init; } = "";

    /// <summary>Number of criteria the filter now has (0 on a delete).</summary>
    public int Lines { get; init; }

    /// <summary>
    /// Validator soft warnings (suspicious formula shapes that the M15
    /// profile did not reject as errors). Omitted when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
