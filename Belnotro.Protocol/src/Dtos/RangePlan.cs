using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Monte Carlo remaining-work estimate, computed by <see cref="Services.RangeFinisher"/>
/// from the project's open schedule health job. Surfaced on
/// <see cref="ScheduleHealth.Range"/> alongside the ASAP / ALAP / TF bands.
/// </summary>
/// <remarks>
/// Method: longest-remaining-path. Each iteration samples every remaining
/// activity's duration from a ±<c>BandPct</c> triangular distribution centred on
/// its remaining duration, runs a forward pass over the open FS/FF/SS/SF links,
/// and records the project's final finish (max EF across sinks). After
/// <c>Iterations</c> samples, the result is sorted and read at the 50 / 80 / 90
/// percentile cuts. No time-padding assumptions are made — the chosen method
/// directly weights the critical chain.
///
/// Nulls mean either there is no open schedule, the schedule has no remaining
/// work, or the activity graph has a cycle (a dependency check should have
/// surfaced that cycle separately — see <see cref="ReadinessSeverity"/>).
///
/// Setting <see cref="Seed"/> makes the sample stream deterministic — useful for
/// regression tests and for the reproducibility audit trail. Omit it for fresh
/// samples on every <c>--range</c> call.
/// </remarks>
public sealed record RangePlan
{
    /// <summary>
    /// Estimating method. v0.1: <c>"longest"</c> (longest-remaining-path
    /// Monte Carlo). Reserved for future expansion to PERT — the field exists
    /// so consumers switching on it stay forward-compatible.
    /// </summary>
    public required string Method { get; init; } = "longest";

    /// <summary>
    /// Half-width of the triangular duration distribution as a percentage of the
    /// remaining duration. <c>5</c> = each activity may finish ±5% off its
    /// current forecast. Default 5% — tight enough that near-complete work
    /// barely moves, loose enough to surface the tail on long chains.
    /// </summary>
    public double BandPct { get; init; } = 5d;

    /// <summary>How many Monte Carlo samples to draw.</summary>
    public required int Iterations { get; init; }

    /// <summary>
    /// Optional RNG seed for deterministic replay. Null = entropy-seeded.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Seed { get; init; }

    /// <summary>
    /// Soft-logic-weighted iteration count — populated when the open schedule
    /// contains Soft Logic relationships. Each iteration samples every Soft
    /// Logic edge as a Bernoulli trial (truecert probability × staff-supply
    /// coverage); iterations where every Soft Logic edge happens to fire are
    /// <strong>weighted up</strong>, iterations where any Soft Logic edge is
    /// <strong>blocked down</strong>.
    /// </summary>
    /// <remarks>
    /// Null when no Soft Logic relationships are in scope — the Range band
    /// then reads identically to v0.1. Iterations don't replicate cost; they
    /// flip the forward-pass dependency graph and run the same critical-path
    /// calculation. Cost is bounded by Iterations × activity count.
    /// </remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? WeighedIterations { get; init; }

    /// <summary>Factors that contributed to this Range.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RangeFactor>? Factors { get; init; }

    /// <summary>
    /// UTC timestamp when this Range was computed. MC fan-out is the
    /// dominant cost on schedule health (compared to the deterministic
    /// engines, which are cheap O(V+E)).
    /// The stored value lets a health consumer tell whether the cached
    /// Range is stale relative to the schedule's last-updated timestamp.
    /// Null on legacy rows produced before this field shipped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? AppliedAt { get; init; }

    /// <summary>
    /// Forward-pass EF on the deterministic dep graph — what the schedule
    /// looks like when you skip the MC entirely. The Range bands (P50 /
    /// P80 / P90) describe the spread above this number; readers comparing
    /// "25d vs Range" need this anchor. Null when there is no open
    /// schedule, no remaining work, or the dep graph has a cycle (the
    /// dependency check has already pinpointed the cycle in that case).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? DeterministicFinish { get; init; }

    /// <summary>MC sample = this percentile or better (≥ 50 % of samples finish by then).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P50Finish { get; init; }

    /// <summary>MC sample = this percentile or better (≥ 80 % of samples finish by then).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P80Finish { get; init; }

    /// <summary>MC sample = this percentile or better (≥ 90 % of samples finish by then).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? P90Finish { get; init; }

    /// <summary>
    /// Human-readable label for which family produced
    /// <see cref="PickFinish"/> — one of <c>"P80"</c> or
    /// <c>"P90 (Soft Logic-weighted)"</c>. Mirrors the machine-readable
    /// <c>pickLabel</c> on the <c>finish</c> command to keep CLI text
    /// and JSON consumers aligned.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PickLabel { get; init; }

    /// <summary>
    /// Finish date the deterministic engine actually returns when callers
    /// opt into Range (<c>score finish --range</c>). Selected by
    /// <c>pickFinishFromRange</c>: Soft Logic-weighted P90 when SoftLogic
    /// evidence applies, else P80. Null when Range itself is null. Useful
    /// for a single-source display read that doesn't require the consumer
    /// to know the P80-vs-P90 selection rule.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? PickFinish { get; init; }
}
