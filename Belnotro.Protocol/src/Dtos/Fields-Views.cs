using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Payload for <c>fields.define</c>: create or update a project field.</summary>
public sealed record FieldsDefinePayload : IUndoLabeled
{
    /// <summary>The host-surfaced undo history entry label.</summary>
    public string UndoLabel { get; init; } = "";

    /// <summary>The entity to define the field on (e.g. <c>task</c>); defaults to <c>task</c>.</summary>
    public string Entity { get; init; } = "task";

    /// <summary>Field name (slug).</summary>
    public string Field { get; init; } = "";

    /// <summary>
    /// The field value type: <c>numeric</c>, <c>link</c>, <c>text</c>, <c>memo</c>,
    /// <c>list</c>, <c>logical</c>, <c>set</c> or <c>choice</c>.
    /// </summary>
    public string? Type { get; init; }

    /// <summary>The display title.</summary>
    public string? Title { get; init; }

    /// <summary>For choices of values - possible values.</summary>
    public IReadOnlyList<string>? Values { get; init; }

    /// <summary>For choices of values - whether to allow not from the list of possible values.</summary>
    public bool? AllowOtherValues { get; init; }

    /// <summary>Formula computing a read-only calculated field.</summary>
    public string? Formula { get; init; }

    /// <summary>Rollup expression for aggregating a link field.</summary>
    public string? Rollup { get; init; }

    /// <summary>Description for documentation and field hints.</summary>
    public string? Description { get; init; }

    /// <summary>Display unit.</summary>
    public string? Unit { get; init; }

    /// <summary>Number of decimals for number formatting.</summary>
    public int? Decimals { get; init; }

    /// <summary>Round type for numbers.</summary>
    public string? Round { get; init; }

    /// <summary>Project phase that introduces this field.</summary>
    public string? Phase { get; init; }

    /// <summary>Whether to overwrite an existing definition of the field.</summary>
    public bool? OverwriteExisting { get; init; }

    /// <summary>Whether need to remove a field.</summary>
    public bool? Remove { get; init; }
}

/// <summary>Result of <c>fields.define</c>.</summary>
public sealed record FieldsDefineResult
{
    /// <summary>The defined field.</summary>
    public string Field { get; init; } = "";

    /// <summary>The display title.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    /// <summary>The previous display title.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousTitle { get; init; }

    /// <summary>The applied definition(s).</summary>
    public IReadOnlyList<string> Applied { get; init; } = [];

    /// <summary>Non-fatal warnings (<c>warnings</c> omitted when null).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>Payload for <c>views.list</c>: read-only view listing.</summary>
public sealed record ViewsListPayload;

/// <summary>A view definition.</summary>
public sealed record ViewInfo
{
    /// <summary>The view name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Whether this is a combination view.</summary>
    public bool Combination { get; init; }

    /// <summary>Whether the view is global.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Global { get; init; }

    /// <summary>Screen view name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Screen { get; init; }

    /// <summary>Table view name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Table { get; init; }

    /// <summary>Filter expression.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Filter { get; init; }

    /// <summary>Group expression.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Group { get; init; }

    /// <summary>Whether to highlight matched records by the filter.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HighlightFilter { get; init; }

    /// <summary>The top view.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TopView { get; init; }

    /// <summary>The bottom view.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BottomView { get; init; }

    /// <summary>Whether to show it in the menu.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ShowInMenu { get; init; }
}
