using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// The taskbar-styling result actually applied.
/// </summary>
public sealed record ViewBarsResult
{
    /// <summary>
    /// Defaults to empty and, unlike Warnings, carries no ignore condition, so it is always
    /// serialized.
    /// </summary>
    public string Applied { get; init; } = "";

    /// <summary>
    /// Non-fatal notes (e.g. shadowed or contradicting baseline range-modifiers); omitted
    /// from the wire when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
