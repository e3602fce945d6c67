using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// All Warnings collections are JsonIgnoreWhenNull so the wire format
// only carries the key when there is actually something to tell the caller.

/// <summary>
/// Args for <c>tasks_sort</c>. <c>Key1/2/3</c> name a field on the task row,
/// as the caller saw it on a <c>tasks_list</c> row. <c>Descending*</c> select
/// descending order for the matching key.
/// </summary>
public sealed record TasksSortPayload : IUndoLabeled
{
    /// <inheritdoc/>
    public string UndoLabel { get; init; } = "";

    /// <summary>Primary sort field name (any task field, e.g. Name, StartDate, DurationDays).</summary>
    public string Key1 { get; init; } = "";

    /// <summary>True = primary key descending. False/null = ascending.</summary>
    public bool? Descending1 { get; init; }

    /// <summary>Optional second sort field name (e.g. StartDate).</summary>
    public string? Key2 { get; init; }

    /// <summary>True = key2 descending. False/null = ascending.</summary>
    public bool? Descending2 { get; init; }

    /// <summary>Optional third sort field name (e.g. OutlineNumber for WBS order).</summary>
    public string? Key3 { get; init; }

    /// <summary>True = key3 descending. False/null = ascending.</summary>
    public bool? Descending3 { get; init; }

    /// <summary>After sorting, renumber IDs/UIDs 1..N in the new row order.
    /// Null/false = no renumber.</summary>
    public bool? Renumber { get; init; }

    /// <summary>Outline-structure guard: null/true keeps the hierarchy,
    /// false lets the sort flatten it.</summary>
    public bool? KeepOutline { get; init; }
}

/// <summary>Result shape for <c>tasks_sort</c>.</summary>
public sealed record TasksSortResult
{
    /// <summary>The keys actually folded into the sort.</summary>
    public string Applied { get; init; } = "";

    /// <summary>Whether renumbering ran.</summary>
    public bool Renumbered { get; init; }

    /// <summary>Non-fatal notes, e.g. skipped keys.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>Args for <c>baseline_clear</c>. Clears baseline and interim values,
/// optionally restricted to one baseline, one interim, or a set of task UIDs.</summary>
public sealed record BaselineClearPayload : IUndoLabeled
{
    /// <inheritdoc/>
    public string UndoLabel { get; init; } = "";

    /// <summary>Which baseline to clear; null = every baseline.</summary>
    public int? BaselineNumber { get; init; }

    /// <summary>Which interim to clear; null = every interim.</summary>
    public int? Interim { get; init; }

    /// <summary>Optional filter — empty/null clears the whole project.</summary>
    public IReadOnlyList<int>? Uids { get; init; }
}

/// <summary>Result shape for <c>baseline_clear</c>.</summary>
public sealed record BaselineClearResult
{
    /// <summary>Echoed back when the caller scoped the clear to one baseline;
    /// null on the default all-baselines pass.</summary>
    public int? BaselineNumber { get; init; }

    /// <summary>Echoed back when the caller scoped the clear to one interim;
    /// null on the default all-interims pass.</summary>
    public int? Interim { get; init; }

    /// <summary>True when no Uids filter was given.</summary>
    public bool WholeProject { get; init; }

    /// <summary>Non-fatal notes surfaced by the handler.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>Args for <c>wbs_renumber</c>. <c>Uids</c> empty = whole project;
/// <c>Prefix</c> = optional project code mask (e.g. "PROJ-").</summary>
public sealed record WbsRenumberPayload : IUndoLabeled
{
    /// <inheritdoc/>
    public string UndoLabel { get; init; } = "";

    /// <summary>Optional filter — empty/null renumbers the whole project.</summary>
    public IReadOnlyList<int>? Uids { get; init; }

    /// <summary>Optional project code mask applied before regeneration.</summary>
    public string? Prefix { get; init; }
}

/// <summary>Result shape for <c>wbs_renumber</c>.</summary>
public sealed record WbsRenumberResult
{
    /// <summary>True when the whole project was renumbered.</summary>
    public bool WholeProject { get; init; }

    /// <summary>Echoed back when a project code was applied; null otherwise.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Prefix { get; init; }

    /// <summary>Non-fatal notes surfaced by the handler.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}
