/*
 * Carries a project-level summary as an immutable record that System.Text.Json serializes. Core
 * members are required, so every object initializer must set them, and they are written to JSON
 * even when null. The optional metadata further down is left out of the output whenever it is
 * null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

public sealed record ProjectSummaryResult
{
    /// <summary>
    /// The empty-string initializer never survives construction, because required forces every
    /// object initializer to assign Name anyway.
    /// </summary>
    public required string Name { get; init; } = "";
    public required string FullPath { get; init; }
    public required string FileId { get; init; }
    public required int TaskCount { get; init; }
    public required int ResourceCount { get; init; }
    /// <summary>
    /// Required but nullable: a caller must still name ProjectStart in the initializer, passing
    /// null when no date is known, and that null is written as a JSON null rather than omitted.
    /// </summary>
    public required DateTime? ProjectStart { get; init; }
    public required DateTime? ProjectFinish { get; init; }
    public required DateTime? StatusDate { get; init; }
    public required string? CalendarName { get; init; }
    public required string? CurrentView { get; init; }
    public required bool Dirty { get; init; }

    // Extra project metadata (JsonIgnore when null)
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? MinutesPerDay { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? MinutesPerWeek { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? CurrentDate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<CustomFieldInfo>? NamedCustomFields { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<FieldValue>? Fields { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<FieldDef>? FieldDefinitions { get; init; }
    /// <summary>
    /// System.Text.Json writes these int keys as JSON property-name strings, for example 1 becomes
    /// "1", and parses them back into int when reading.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<int, string>? BaselineNames { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<int, List<string>>? BaselineFields { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<int, BaselineMeta>? BaselineInfo { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<EvSnapshot>? EvHistory { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Title { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Manager { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Company { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? ScheduleFromStart { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? MustFinishBy { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ProjectOptions? Options { get; init; }
}
