/*
 * Holds a set of optional task field values as an immutable record that System.Text.Json can
 * serialize. Every member is nullable and init-only with no default, so null marks a value as not
 * given, and values are set only in an object initializer or a with-expression. Scalar fields sit
 * beside lists of typed custom-field values and a general Fields list, and the record holds no
 * logic tying members together.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Record equality compares each property by value, but the list properties compare by reference,
/// so two instances with equal list contents in separate list objects are not equal.
/// </summary>
public sealed record TaskSetFields
{
    public string? Name { get; init; }
    public int? DurationMinutes { get; init; }
    public int? WorkMinutes { get; init; }
    public DateTime? Start { get; init; }
    public DateTime? Finish { get; init; }
    public int? PercentComplete { get; init; }
    public DateTime? ActualStart { get; init; }
    public DateTime? ActualFinish { get; init; }
    public DateTime? Deadline { get; init; }
    public bool? Milestone { get; init; }
    public bool? Active { get; init; }
    public bool? Estimated { get; init; }
    public bool? DurationElapsed { get; init; }
    public int? Priority { get; init; }
    public ConstraintType? ConstraintType { get; init; }
    public DateTime? ConstraintDate { get; init; }
    public string? Notes { get; init; }
    public string? AppendNotes { get; init; }
    public bool? EffortDriven { get; init; }

    public TaskType? TaskType { get; init; }

    public string? CalendarName { get; init; }

    /// <summary>
    /// A null list means not given, while an empty list is a separate non-null value that
    /// serializes as an empty JSON array.
    /// </summary>
    public IReadOnlyList<TextFieldValue>? Text { get; init; }
    public IReadOnlyList<FlagFieldValue>? Flag { get; init; }
    public IReadOnlyList<NumberFieldValue>? Number { get; init; }
    public IReadOnlyList<DateFieldValue>? Date { get; init; }

    public bool? Manual { get; init; }
    public int? PercentWorkComplete { get; init; }
    public int? PhysicalPercentComplete { get; init; }

    public bool? ClearPhysicalPercent { get; init; }
    public string? EarningMethod { get; init; }
    public int? RemainingDurationMinutes { get; init; }

    /// <summary>
    /// These six attributed members are left out of written JSON when null, while the unattributed
    /// members follow the serializer options, which by default write them as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ForecastFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ProgressAsOf { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ProgressDoneAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<WorkedSpan>? WorkedAdd { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DateTime>? WorkedOff { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? By { get; init; }

    public int? ActualDurationMinutes { get; init; }
    public int? ActualWorkMinutes { get; init; }
    public int? RemainingWorkMinutes { get; init; }

    public string? Wbs { get; init; }
    public string? Hyperlink { get; init; }
    public string? HyperlinkAddress { get; init; }
    public string? Contact { get; init; }
    public bool? Marked { get; init; }
    public bool? HideBar { get; init; }
    public bool? Rollup { get; init; }
    public bool? DisplayOnTimeline { get; init; }
    public bool? IgnoreResourceCalendar { get; init; }
    public bool? LevelingCanSplit { get; init; }
    public bool? LevelAssignments { get; init; }

    public int? LevelingDelayMinutes { get; init; }

    public DateTime? ResumeDate { get; init; }

    public IReadOnlyList<CostFieldValue>? Cost { get; init; }
    public IReadOnlyList<DurationFieldValue>? Duration { get; init; }
    public IReadOnlyList<DateFieldValue>? StartCustom { get; init; }
    public IReadOnlyList<DateFieldValue>? FinishCustom { get; init; }
    public IReadOnlyList<TextFieldValue>? OutlineCode { get; init; }

    public IReadOnlyList<FieldValue>? Fields { get; init; }

    /// <summary>
    /// Nothing in the record stops Range and ClearRange from both being set at once.
    /// </summary>
    public TaskRange? Range { get; init; }

    public bool? ClearRange { get; init; }
}
