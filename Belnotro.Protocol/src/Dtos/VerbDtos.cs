using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// Payloads and results of the verbs the catalog names that had no record of their own. Shapes as
// the connector's handlers fill and read them; payloads have parameterless construction
// (VerbHandler needs new()).

/// <summary><c>assignments:query</c>: exactly one of the uid lists, non-empty.</summary>
public sealed record AssignmentsQueryPayload
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? TaskUids { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? ResourceUids { get; init; }
}

public sealed record AssignmentsQueryResult
{
    public IReadOnlyList<AssignmentDto> Assignments { get; init; } = [];
}

/// <summary><c>file:backups</c>: the backup copies of the open file, newest first, and the free space.</summary>
public sealed record FileBackupsResult
{
    public string Folder { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FreeBytes { get; init; }

    public IReadOnlyList<FileBackupInfo> Backups { get; init; } = [];
}

/// <summary>One backup copy as <c>file:backups</c> lists it.</summary>
public sealed record FileBackupInfo
{
    public string Path { get; init; } = "";
    public string Kind { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public long Bytes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Gesture { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}

/// <summary><c>file:restore</c>: a copy listed by <c>file:backups</c>.</summary>
public sealed record FileRestorePayload
{
    public string? Path { get; init; }
}

public sealed record FileRestoreResult
{
    public string FullPath { get; init; } = "";

    /// <summary>The copy kept of the file as it stood before the restore.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReplacedCopy { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary><c>filter:set</c>: show only these tasks (through the belnotro filter).</summary>
public sealed record FilterSetPayload : IUndoLabeled
{
    public IReadOnlyList<int> Uids { get; init; } = [];
    public string UndoLabel { get; init; } = "";
}

public sealed record FilterSetResult : BulkWriteResult
{
    /// <summary>Tasks marked by the filter flag.</summary>
    public int Flagged { get; init; }
}

/// <summary><c>filter:clear</c>: drop the belnotro filter.</summary>
public sealed record FilterClearPayload : IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
}

public sealed record FilterClearResult;

/// <summary>The Project Information values. On a write, a null member is left as it is.</summary>
public sealed record ProjectInfo
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? StatusDate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? ProjectStart { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? ProjectFinish { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTime? CurrentDate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? ScheduleFromStart { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Title { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Subject { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Manager { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Company { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Comments { get; init; }
}

/// <summary><c>project:info</c>: a read, or with <c>Set</c> a write of the given values.</summary>
public sealed record ProjectInfoPayload : IUndoLabeled
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectInfo? Set { get; init; }

    public string UndoLabel { get; init; } = "";
}

public sealed record ProjectInfoResult
{
    public ProjectInfo Info { get; init; } = new();

    /// <summary>The earlier values of the changed members only.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectInfo? Before { get; init; }

    public IReadOnlyList<string> Changed { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary><c>project:options</c>: a read, or with <c>Set</c> a write of the given options.</summary>
public sealed record ProjectOptionsPayload : IUndoLabeled
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectOptions? Set { get; init; }

    public string UndoLabel { get; init; } = "";
}

public sealed record ProjectOptionsResult
{
    public ProjectOptions Options { get; init; } = new();

    /// <summary>The earlier values of the changed options only.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectOptions? Before { get; init; }

    public IReadOnlyList<string> Changed { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary><c>tasks:select</c>: select these tasks' rows; <c>Add</c> keeps the current selection.</summary>
public sealed record TasksSelectPayload
{
    public IReadOnlyList<int> Uids { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Add { get; init; }
}

public sealed record TasksSelectResult
{
    public int Selected { get; init; }
}

/// <summary><c>view:apply</c>: a view, table, filter, group and zoom to apply, and columns to add or remove
/// in the active table (added after <c>After</c> or before <c>Before</c>).</summary>
public sealed record ViewApplyPayload
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? View { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Table { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Filter { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Highlight { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Group { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Zoom { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? AddColumns { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? RemoveColumns { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? After { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Before { get; init; }
}

public sealed record ViewApplyResult
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? View { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Table { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Filter { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Group { get; init; }

    /// <summary>The steps that took effect.</summary>
    public IReadOnlyList<string> Applied { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? Columns { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? Warnings { get; init; }
}
