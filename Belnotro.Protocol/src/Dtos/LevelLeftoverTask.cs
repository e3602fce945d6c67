// -----------------------------------------------------------------------------
// <summary>
//  One entry in the `plan_set_level` leftover report.
// </summary>
// <remarks>
//  - The executor reports rows it could not place (no engine move, no capacity to
//    shift) here rather than erroring; the model must re-place them.
// </remarks>
// -----------------------------------------------------------------------------

namespace Belnotro.Protocol.Dtos;

using System.Text.Json.Serialization;

/// <summary>
///  One entry in the `plan_set_level` leftover report.
/// </summary>
/// <remarks>
///  - The executor reports rows it could not place (no engine move, no capacity to
///    shift) here rather than erroring; the model must re-place them.
/// </remarks>
public sealed record LevelLeftoverTask
{
    /// <summary>
    ///  Task row key.
    /// </summary>
    public int Uid { get; init; }

    /// <summary>
    ///  Row name, when known.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    ///  Why the row could not be placed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}
