/*
 * Data records for project commands: a recalculation result, moving the project start, shifting a
 * list of tasks by a number of days, and expanding or collapsing the Gantt outline. Move and shift
 * payloads carry an undo label. Their results echo the values used, and warnings appear in the
 * JSON only when they are not null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Projekt neu berechnen (Rückrechnung aller Start/Ende anhand Abhängigkeiten).</summary>
public sealed record ProjectCalculateResult
{
    public bool Calculated { get; init; }
    public bool? AutoCalculate { get; init; }
}

/// <summary>Projektstart verschieben (UNDO mit Label verfügbar).</summary>
public sealed record ProjectMovePayload : IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    public DateTime Date { get; init; }
    /// <summary>
    /// Nullable so a caller can leave it out, while the result reports a plain bool.
    /// </summary>
    public bool? MoveDeadlines { get; init; }
}

public sealed record ProjectMoveResult
{
    public DateTime? From { get; init; }
    public DateTime To { get; init; }
    public bool MoveDeadlines { get; init; }
    /// <summary>
    /// Null warnings are left out of the JSON entirely rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>Bulk-Verschiebung einer Tasksliste um N Tage (positiv = vorwärts, negativ = rückwärts).</summary>
public sealed record TasksShiftPayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    public IReadOnlyList<int> Uids { get; init; } = Array.Empty<int>();
    public double Days { get; init; }
    public bool? WorkingDays { get; init; }
    /// <summary>
    /// Derived from Uids and excluded from JSON, so three uids give a count of 3.
    /// </summary>
    [JsonIgnore] public int ItemCount => Uids.Count;
}

public sealed record ShiftedTask
{
    public int Uid { get; init; }
    public string Name { get; init; } = "";
    public DateTime? StartBefore { get; init; }
    public DateTime? StartAfter { get; init; }
}

public sealed record TasksShiftResult : BulkWriteResult
{
    public double Days { get; init; }
    public bool WorkingDays { get; init; }
    public IReadOnlyList<ShiftedTask> Moved { get; init; } = Array.Empty<ShiftedTask>();
}

/// <summary>Gantt-Gliederung ein-/ausblenden (view.outline).</summary>
public sealed record ViewOutlinePayload
{
    /// <summary>
    /// All fields are optional, so a caller sends only the way of selecting rows that it needs.
    /// </summary>
    public bool? All { get; init; }
    public int? Level { get; init; }
    public IReadOnlyList<int>? Uids { get; init; }
    public bool? Expand { get; init; }
}

public sealed record ViewOutlineResult
{
    public string Applied { get; init; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
