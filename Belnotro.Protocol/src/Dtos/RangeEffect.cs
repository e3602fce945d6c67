/*
 * Immutable value record that pairs an integer factor with its minutes, days and cost.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record RangeEffect(int Factor, int Minutes, double Days, double Cost);
