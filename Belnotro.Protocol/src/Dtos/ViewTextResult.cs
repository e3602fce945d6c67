/*
 * Result of applying view text settings, with optional warnings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

public sealed record ViewTextResult
{
    public string Applied { get; init; } = "";

    /// <summary>
    /// Left out of the serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
