using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Implements IBulkPayload and IUndoLabeled; as a record with init-only properties, an instance is
/// fixed once built and compares to others by value.
/// </summary>
public sealed record ProjectUpdatePayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    public DateTime? Date { get; init; }
    public bool Reschedule { get; init; }
    public IReadOnlyList<int>? Uids { get; init; }
    /// <summary>
    /// FitWork is left out of the written JSON while it is false, the bool default, and SplitsOnly
    /// below works the same way, so a payload with neither flag set writes neither key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FitWork { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SplitsOnly { get; init; }

    // How many items the payload carries: the length of Uids, or one when no Uids are given.
    [JsonIgnore]
    public int ItemCount => Uids?.Count ?? 1;
}

public sealed record ProjectUpdateResult
{
    public DateTime Date { get; init; }
    public bool Reschedule { get; init; }
    public bool WholeProject { get; init; }
    /// <summary>
    /// Each nullable list here is dropped from the written JSON when null, so a result with none of
    /// them set writes only Date, Reschedule and WholeProject.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? Updated { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? Extended { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? Fitted { get; init; }
}

public sealed record FileExportPayload
{
    /// <summary>
    /// Path starts as an empty string, so it stays non-null when the incoming JSON leaves it out.
    /// </summary>
    public string Path { get; init; } = "";
    public string? Format { get; init; }
    public bool? Overwrite { get; init; }
}

public sealed record FileExportResult
{
    public string FullPath { get; init; } = "";
    public long Bytes { get; init; }
    public bool ProjectNowPointsAtExport { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

public sealed record CalendarsUpdatePayload : IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    public string? Name { get; init; }
    public int? ResourceUid { get; init; }
    public string? CreateFrom { get; init; }
    /// <summary>
    /// These nullable values carry no ignore condition, so unset ones are written as JSON null;
    /// only RenameTo is dropped when null.
    /// </summary>
    public bool? Reset { get; init; }
    public IReadOnlyList<CalendarDayDto>? Days { get; init; }
    public IReadOnlyList<CalendarExceptionDto>? Exceptions { get; init; }
    public IReadOnlyList<string>? RemoveExceptions { get; init; }
    public bool? ClearExceptions { get; init; }
    public bool? SetAsProjectCalendar { get; init; }
    public bool? Delete { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RenameTo { get; init; }
}
