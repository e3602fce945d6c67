using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

/// <summary>
/// A parsed MSPDI file. Everything in here is plain data.
/// Records rather than classes on purpose: <c>doc with { … }</c> gives a document with one
/// piece of data edited.
/// </summary>
public sealed record MspdiDocument
{
    /// <summary>
    /// Defaults to an empty summary so code such as ImportedFields.WithData can read Project.Fields
    /// without a null check.
    /// </summary>
    public ProjectSummaryResult Project { get; init; } = new() { Name = "", FullPath = null, FileId = null, TaskCount = 0, ResourceCount = 0, ProjectStart = null, ProjectFinish = null, StatusDate = null, CalendarName = null, CurrentView = null, Dirty = false };

    /// <summary>
    /// Lists default to empty rather than null, so a document built with no data can be walked
    /// directly.
    /// </summary>
    public IReadOnlyList<TaskDto> Tasks { get; init; } = [];

    public IReadOnlyList<LinkDto> Links { get; init; } = [];
    public IReadOnlyList<ResourceDto> Resources { get; init; } = [];
    public IReadOnlyList<AssignmentDto> Assignments { get; init; } = [];
    public IReadOnlyList<CalendarDto> Calendars { get; init; } = [];

    public string? ProjectCalendar { get; init; }

    /// <summary>Task UID → note.</summary>
    public IReadOnlyDictionary<int, string> NotesByUid { get; init; } = new Dictionary<int, string>();

    /// <summary>The task fields the file declared.</summary>
    public IReadOnlyList<CustomFieldInfo> TaskFields { get; init; } = [];

    /// <summary>The file's declared custom fields, every entity.</summary>
    public IReadOnlyList<FieldDef> Fields { get; init; } = [];

    /// <summary>Problems that did not stop the read.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
