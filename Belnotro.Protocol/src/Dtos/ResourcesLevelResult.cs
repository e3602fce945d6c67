using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Everything the `resources_level` tool reports after running resource
/// leveling: how many activities got pushed out, by how much, and the
/// resources whose per-day load still exceeds their calendar-adjusted
/// capacity (leveling is best-effort - no feasible delay might exist).
/// </summary>
public sealed record ResourcesLevelResult
{
    /// <summary>
    /// Required, so every initializer must set this. FinishBefore is documented as meaningful only
    /// when Cleared is true.
    /// </summary>
    public required bool Cleared { get; init; }
    public required bool WholeProject { get; init; }

    /// <summary>
    /// Null drops the key from the JSON, while an empty list is written as []. Readers see these as
    /// two different outputs.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LeveledTask>? Moved { get; init; }

    /// <summary>
    /// Same rule as Moved: leave this null to keep the key out of the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }

    /// <summary>Load still above adjusted capacity on a resource-day after leveling.
    /// Tasks are the subset relevant to this project - totals can exceed them.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LevelLeftover>? Left { get; init; }

    /// <summary>Remaining work that no resource can absorb: its calendar adds no
    /// working hours before the project finishes, so stretching cannot advance
    /// it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LevelLeftoverTask>? Unplaced { get; init; }

    /// <summary>Minutes after this project finishes that still carry leftover
    /// demand.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LevelDelay>? DelaysBefore { get; init; }

    /// <summary>Crew down to a flat line over what the trimmed project still
    /// occupies, from the planner's own profile - the crew to get onto the
    /// site.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LevelCrew>? Crews { get; init; }

    /// <summary>The date (with time) the project may finish on and still place
    /// the work actually requested. Meaningful when Cleared; may fall before the
    /// original finish (pulled in).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? FinishBefore { get; init; }

    /// <summary>The date the project finishes after leveling. Optional like
    /// FinishBefore.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? FinishAfter { get; init; }
}
