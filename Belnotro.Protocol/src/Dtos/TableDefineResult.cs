using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Machine-readable summary returned by the <c>TableDefine</c> handler.
/// On validation failure the handler returns <see cref="ProtocolResult.Fail(string)"/>
/// with the verdict instead of a result.
/// </summary>
public sealed record TableDefineResult
{
    /// <summary>Name the table is now referenced as (post rename, if any).</summary>
    public string Applied { get; init; } = "";

    /// <summary>Number of columns the table now has (0 on a delete).</summary>
    public int Columns { get; init; }

    /// <summary>
    /// Validator soft warnings (suspicious formula shapes that the M15
    /// profile did not reject as errors). Omitted when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
