/*
 * Describes one task as an immutable record that System.Text.Json writes to JSON and reads back.
 * Uid, Id, Wbs, Name, Summary and Milestone are always written. Every other member is nullable and
 * marked to be left out when null, so a producer can fill only the values it has, and a reader
 * gets null for any key that is absent. The record holds no logic: durations, work, slack and
 * delays are whole minutes, and money values are doubles. Because every member is init-only, a
 * changed copy is made with a with-expression.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Record equality compares each member with its default comparer, so the list-typed members
/// compare by reference. Two tasks holding equal but separately built lists are unequal unless the
/// list type defines value equality itself.
/// </summary>
public sealed record TaskDto
{
    /// <summary>
    /// These are plain ints, so an unset Uid or Id stays 0 and is still written; on the wire a 0
    /// cannot be told apart from a value that was never set.
    /// </summary>
    public int Uid { get; init; }
    public int Id { get; init; }
    /// <summary>
    /// Wbs and Name start as an empty string, so a record built without them still writes the key
    /// with "" instead of dropping it.
    /// </summary>
    public string Wbs { get; init; } = "";
    /// <summary>
    /// Only null is skipped, so a Code of "" is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Code { get; init; }
    public string Name { get; init; } = "";

    /// <summary>
    /// Plain bools are always written, false included.
    /// </summary>
    public bool Summary { get; init; }
    public bool Milestone { get; init; }

    /// <summary>
    /// The ignore condition gives three states: null drops the key, while false is written as
    /// false, so a reader can tell "not sent" from "not a start milestone".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? StartMilestone { get; init; }

    /// <summary>
    /// A null list drops the key, but an empty list is not null and is written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FieldValue>? Fields { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskRange? Range { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OutlineLevel { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentUid { get; init; }

    /// <summary>
    /// Whole minutes as int: 2.5 hours travels as 150, and the largest value int can hold is
    /// 2,147,483,647 minutes.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DurationMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? WorkMinutes { get; init; }

    /// <summary>
    /// System.Text.Json writes DateTime as ISO 8601 text, and the value's Kind decides whether a Z,
    /// an offset or neither is appended. Mixed kinds across these dates therefore produce
    /// differently shaped strings.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Start { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Finish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ActualStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ActualFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ResumeDate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? StopDate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DonePartDto>? DoneParts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PlannedDurationMinutes { get; init; }

    /// <summary>
    /// No range check is made here, so values such as 150 or -5 pass through unchanged.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PercentComplete { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Deadline { get; init; }

    /// <summary>
    /// The property shares its type's name, which C# resolves by context. Whether the enum is
    /// written as a number or as a name depends on the serializer options, not on this attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConstraintType? ConstraintType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ConstraintDate { get; init; }

    /// <summary>
    /// Like the other nullable flags, false is written and only null is dropped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Critical { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Active { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Estimated { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DurationElapsed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskType? TaskType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EffortDriven { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResourceNames { get; init; }

    /// <summary>
    /// Kept as free text; nothing here parses or checks the contents.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Predecessors { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Successors { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NotesPreview { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HasNotes { get; init; }

    /// <summary>
    /// Date uses the same element type as Start1To10 and Finish1To10 further down.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<TextFieldValue>? Text { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FlagFieldValue>? Flag { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NumberFieldValue>? Number { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DateFieldValue>? Date { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TotalSlackMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FreeSlackMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CalendarName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Priority { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Manual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BaselineDto>? Baselines { get; init; }

    // ---- Pass 7 ----
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PercentWorkComplete { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PhysicalPercentComplete { get; init; }

    /// <summary>
    /// Free text with no check of allowed values, as with FixedCostAccrual.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EarningMethod { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RemainingDurationMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ActualDurationMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ActualWorkMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RemainingWorkMinutes { get; init; }

    /// <summary>
    /// Money values are binary doubles, so sums can carry rounding error; for example 0.1 + 0.2 is
    /// not exactly 0.3.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Cost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BudgetCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FixedCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FixedCostAccrual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ActualCost { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Hyperlink { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HyperlinkAddress { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Contact { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Marked { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HideBar { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Rollup { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DisplayOnTimeline { get; init; }

    /// <summary>Skip the resource's calendar when scheduling this task — task
    /// occupies actual clock time regardless of resource work pattern.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IgnoreResourceCalendar { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LevelingCanSplit { get; init; }

    /// <summary>Per-task override for the project-level
    /// <c>leveling_shift_assignments</c>. When true, leveler may delay
    /// individual assignments within this task; when false, all
    /// assignments shift together as a block.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LevelAssignments { get; init; }

    /// <summary>
    /// LevelingDelayMinutes and LevelingDelayElapsed are independent nullables, so either one can
    /// be present without the other.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LevelingDelayMinutes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LevelingDelayElapsed { get; init; }

    // ---- Pass 8: Detail-view columns ----
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? EarlyStart { get; init; }

    /// <summary>
    /// The early, late and remaining dates are carried as given and are not derived here from
    /// Start, Finish or the slack values.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? EarlyFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? LateStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? LateFinish { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? RemainingStart { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Created { get; init; }

    /// <summary>
    /// Inside this record the simple name Guid finds this string property before the System.Guid
    /// type, so code added to the record that needs the type must qualify it. No format check is
    /// applied to the text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Guid { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OutlineNumber { get; init; }

    /// <summary>
    /// The ten-slot lists have no length check: a list of any size, including an empty one, is
    /// written as is.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CostFieldValue>? Cost1To10 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DurationFieldValue>? Duration1To10 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DateFieldValue>? Start1To10 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DateFieldValue>? Finish1To10 { get; init; }

    /// <summary>
    /// Outline codes reuse TextFieldValue as their element type.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<TextFieldValue>? OutlineCode1To10 { get; init; }
}
