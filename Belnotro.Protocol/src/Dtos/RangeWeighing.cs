/*
 * Holds totals plus per-factor RangeEffect entries and derives what the entries leave over by
 * subtracting their sums; equality compares entries element by element.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record RangeWeighing {
    public int PlanMinutes { get; init; }
    public int MeanMinutes { get; init; }
    /// <summary>
    /// Example: MeanMinutes 300, PlanMinutes 100 and Minutes 120 give 80; the result can go
    /// negative.
    /// </summary>
    public int OwnMinutes => MeanMinutes - PlanMinutes - Minutes;
    public int RestMinutes => Minutes - Factors.Sum(f => f.Minutes);
    public double RestDays => Math.Round(Days - Factors.Sum(f => f.Days), 2, MidpointRounding.AwayFromZero);
    public double RestCost => Math.Round(Cost - Factors.Sum(f => f.Cost), 2, MidpointRounding.AwayFromZero);
    public int Minutes { get; init; }
    public double Days { get; init; }
    public double Cost { get; init; }
    public IReadOnlyList<RangeEffect> Factors { get; init; } = [];

    /// <summary>
    /// SequenceEqual matches entries by RangeEffect record equality rather than by list reference.
    /// </summary>
    public bool Equals(RangeWeighing? o)
        => o is not null
        && PlanMinutes == o.PlanMinutes
        && MeanMinutes == o.MeanMinutes
        && Minutes == o.Minutes
        && Days == o.Days
        && Cost == o.Cost
        && Factors.SequenceEqual(o.Factors);

    public override int GetHashCode() => HashCode.Combine(PlanMinutes, MeanMinutes, Minutes, Days, Cost, Factors.Count);
}
