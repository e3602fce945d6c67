using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>A declared custom field: its id, name, entity, value type, and — for a categorical
/// field — its code values. Built by <see cref="FieldDefs"/>, the MSPDI reader and the P6 model builder.</summary>
public sealed record FieldDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public FieldEntity Entity { get; init; }
    public FieldType Type { get; init; }
    public bool Categorical { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CodeValue>? Values { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Sequence { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Scope { get; init; }

    /// <summary>Where the field lives.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FieldSource? Source { get; init; }

    /// <summary>Where the field came from.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FieldSource? Origin { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Formula { get; init; }
}

/// <summary>One value of a categorical field. <c>Parent</c> is the parent value's dotted path.</summary>
public sealed record CodeValue
{
    public string Code { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Parent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Sequence { get; init; }
}
