namespace Belnotro.Protocol.Dtos;

/// <summary>Minutes after this project finishes that still carry leftover
/// demand, for one item.</summary>
public sealed record LevelDelay
{
    public required int Uid { get; init; }
    /// <summary>
    /// Required and never ignored, so the key is written even when zero.
    /// </summary>
    public required int Minutes { get; init; }
}
