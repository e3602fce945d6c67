using System;
using System.Collections.Generic;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// One resource-day from Left whose DemandHours stays above the calendar-adjusted CapacityHours.
/// Tasks may account for only part of that demand.
/// </summary>
public sealed record LevelLeftover
{
    public required int ResourceUid { get; init; }
    public string Resource { get; init; } = "";
    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
    public required double DemandHours { get; init; }
    public required double CapacityHours { get; init; }

    /// <summary>Which requested tasks own the demand on this resource-day.
    /// Empty when no requested task touches the day.</summary>
    public IReadOnlyList<LevelLeftoverTask> Tasks { get; init; } = Array.Empty<LevelLeftoverTask>();
}
