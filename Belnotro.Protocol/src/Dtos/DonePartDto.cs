/*
 * Describes the finished part of an operation as a JSON record, with completion details that are
 * dropped from output when null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Completed portion of an operation.</summary>
public sealed record DonePartDto
{
    /// <summary>
    /// Start, Finish and Percent are not nullable, so a value missing from input reads as
    /// DateTime.MinValue or 0.
    /// </summary>
    public DateTime Start  { get; init; }
    public DateTime Finish { get; init; }

    public int Percent     { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? At     { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?  Source  { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?  By      { get; init; }

    /// <summary>
    /// MovedAt and MovedBy are each left out when null, so one can appear without the other.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? MovedAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?  MovedBy { get; init; }
}
