using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// What one resource could level down to: the crew to get onto the jobsite,
/// totalled from the planner's own profile over what the trimmed project
/// still occupies.
/// </summary>
public sealed record LevelCrew
{
    /// <summary>
    /// OutsideHours is omitted from the JSON when it is 0, so a missing key means 0. Sized is
    /// always written, even at its default of true.
    /// </summary>
    public required int ResourceUid { get; init; }
    /// <summary>
    /// Defaults to empty, so the key is always present.
    /// </summary>
    public string Resource { get; init; } = "";

    /// <summary>Peak daily load across the whole profile, before.</summary>
    public required double PeakBefore { get; init; }

    /// <summary>Peak across the trimmed span - what the project needs.</summary>
    public required double PeakAfter { get; init; }

    /// <summary>The crew to get onto the jobsite: flat over the trimmed
    /// project's span.</summary>
    public required double FlatMinimum { get; init; }

    /// <summary>Work this resource carried outside its working hours - demand
    /// the calendar never admits. Left out of FlatMinimum.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double OutsideHours { get; init; }

    /// <summary>True when FlatMinimum is a usable crew size for this
    /// resource.</summary>
    public bool Sized { get; init; } = true;
}
