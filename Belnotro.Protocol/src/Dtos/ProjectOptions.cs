using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Provenance metadata for a produced document.
///
/// Records what the caller configured: scheduling rules, the
/// earned-value synthesis and reporting settings, and the handling
/// of new tasks.
///
/// A field is present only when the caller sets it, so a document
/// without synthesized performance data carries no performance
/// options. Each property is nullable for that reason: absence means
/// the document was produced without that option, which is reported
/// as unset rather than guessed.
/// </summary>
public sealed record ProjectOptions
{
    /// <summary>
    /// Rules version the engine currently applies. A recorded value of
    /// anything else means scheduling used the rules of another release.
    /// </summary>
    public const int CurrentRulesVersion = 4;

    /// <summary>
    /// Reading a document that lacks a field leaves it null, so unset options stay unset through a
    /// write and read cycle.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DataDateScheduling { get; init; }

    /// <summary>
    /// Compare this with CurrentRulesVersion to tell which rules scheduled the document. Null means
    /// the version was not recorded, which is not the same as a mismatch.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CpmRulesVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LagCalendar { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProgressLogic { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FloatType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LatestDates { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CriticalPath { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CriticalFloatMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartLagFrom { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DurationUnits { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkUnits { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AssignmentUnits { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskType? DefaultTaskType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DefaultEffortDriven { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NewTasksEstimated { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NewTasksManual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AutoCalculate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HoursPerDay { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HoursPerWeek { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DaysPerMonth { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Durations { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RangePlan? RangePlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CurrentBaseline { get; init; }

    /// <summary>
    /// ReportsApart treats material as separate only when this is exactly "separate", compared
    /// ordinally and case-sensitively. Null or any other value folds material into the work
    /// difference.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MaterialProgress { get; init; }

    /// <summary>
    /// This default is the reverse of MaterialProgress: expense resources report apart unless this
    /// is exactly "work", so a null value counts as separate. Changing either rule changes how
    /// stored documents that lack the field are read.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpenseProgress { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EvBasis { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EarningMethod { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DayBasis { get; init; }

    /// <summary>
    /// Whether resources of the type report progress separately rather
    /// than folding into the work difference.
    /// </summary>
    public bool ReportsApart(ResourceType type) => type switch
    {
        ResourceType.Material => MaterialProgress == "separate",
        ResourceType.Cost => ExpenseProgress != "work",
        _ => false,
    };
}
