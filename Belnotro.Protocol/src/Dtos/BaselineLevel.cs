namespace Belnotro.Protocol.Dtos;

/// <summary>Time interval of a baseline.</summary>
public sealed record BaselineSpan(DateTime Start, DateTime Finish);

/// <summary>Time-phased slice of a baseline: period bounds with cost and work inside.</summary>
public sealed record BaselineSegment(DateTime From, DateTime To, double Cost, int WorkMinutes);
