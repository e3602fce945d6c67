/*
 * Immutable records holding a dated snapshot of cost figures with matching hour figures, and a
 * baseline level whose optional values are left out of System.Text.Json output when null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Measured and MeasuredWork are optional flags that stay null unless set.
/// </summary>
public sealed record EvSnapshot(
  DateTime StatusDate,
  int Baseline,
  double Bac,
  double Pv,
  double Ev,
  double Ac,
  double Forecast,
  double BacHours,
  double PvHours,
  double EvHours,
  double AcHours,
  DateTime RecordedAt,
  bool? Measured = null,
  bool? MeasuredWork = null
);

public sealed record BaselineLevel
{
  /// <summary>
  /// Level falls back to "det" when not supplied.
  /// </summary>
  public string Level { get; init; } = "det";

  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public DateTime? Start { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public DateTime? Finish { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public int? DurationMinutes { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public int? WorkMinutes { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public double? Cost { get; init; }
}
