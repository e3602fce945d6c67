/*
 * Holds the reply to calendars-update as an immutable record; Calendar and Warnings are left out
 * of JSON output when null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Result of <c>calendars-update</c>.
/// </summary>
public sealed record CalendarsUpdateResult
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CalendarDto? Calendar { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a result built without it still holds an array rather than
    /// null.
    /// </summary>
    public IReadOnlyList<string> Changed { get; init; } = [];
    public bool Created { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
