using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

/// <summary>One user field of the plan to write into a P6 export: its entity, the P6 type it came from
/// (if any), its name and type, and its values by uid.</summary>
public sealed record P6UdfColumn
{
    public FieldEntity Entity { get; init; }
    public string? P6TypeId { get; init; }
    public string Name { get; init; } = "";
    public bool Categorical { get; init; }
    public FieldType Type { get; init; }
    public IEnumerable<KeyValuePair<int, FieldValue?>> Values { get; init; } = [];
}

/// <summary>How plan uids reach the export's rows: the P6 id of a uid's activity, WBS band or resource
/// (null when it has none), and the ids each table holds.</summary>
public sealed record P6UdfKeys(
    Func<int, string?> UidTaskId, Func<int, string?> UidWbsId, Func<int, string?> UidRsrcId,
    HashSet<string> KnownTaskIds, HashSet<string> KnownWbsIds, HashSet<string> KnownRsrcIds);
