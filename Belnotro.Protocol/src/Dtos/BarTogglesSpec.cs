using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Bar-geometry toggles in a <c>setBarStyles</c> request. <see cref="Baseline"/> selects
/// a baseline slot; each flag is independently nullable.
/// </summary>
public sealed record BarTogglesSpec
{
    /// <summary>
    /// Baseline picks the slot and BaselineShow toggles it; Slippage and SlippageShow pair the same
    /// way.
    /// </summary>
    public int? Baseline { get; init; }
    public bool? BaselineShow { get; init; }
    public bool? Slack { get; init; }
    public bool? Critical { get; init; }
    public bool? Late { get; init; }

    /// <summary>Finish-slippage bar selector.</summary>
    public int? Slippage { get; init; }
    public bool? SlippageShow { get; init; }
}
