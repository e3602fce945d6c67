using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Payload of a <c>links.add</c> bulk apply.</summary>
public sealed record LinksAddPayload : IBulkPayload, IUndoLabeled
{
	public string UndoLabel { get; init; } = "";
	/// <summary>
	/// Defaults to empty, so ItemCount is 0 when Links is absent from the input.
	/// </summary>
	public IReadOnlyList<LinkSpec> Links { get; init; } = [];

	/// <summary>
	/// Derived from Links, so it is kept off the wire.
	/// </summary>
	[JsonIgnore]
	public int ItemCount => Links.Count;
}

/// <summary>One link to add, by the two tasks' stable UIDs.</summary>
public sealed record LinkSpec
{
	public int PredUid { get; init; }
	public int SuccUid { get; init; }

	/// <summary>Omit for the writer's default.</summary>
	public LinkType? Type { get; init; }

	/// <summary>Positive lag, in minutes; a negative value is lead. Omit for zero.</summary>
	public int? LagMinutes { get; init; }

	/// <summary>Whether <see cref="LagMinutes"/> is elapsed (wall-clock) rather than working
	/// time. Omit for working time.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? LagElapsed { get; init; }
}

/// <summary>Outcome of a <c>links.add</c> apply.</summary>
public sealed record LinksAddResult : BulkWriteResult
{
	/// <summary>Rows that were not applied.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyList<string>? Rejected { get; init; }
}

/// <summary>Payload of a <c>links.remove</c> bulk apply, by <see cref="Pairs"/> and/or
/// <see cref="AllOnUids"/>.</summary>
public sealed record LinksRemovePayload : IBulkPayload, IUndoLabeled
{
	public string UndoLabel { get; init; } = "";

	/// <summary>Remove exactly these dependencies.</summary>
	public IReadOnlyList<LinkPair>? Pairs { get; init; }

	/// <summary>Remove the dependencies of these tasks.</summary>
	public IReadOnlyList<int>? AllOnUids { get; init; }

	/// <summary>
	/// Both lists add up, so 2 pairs and 3 UIDs give 5. Both null gives 0.
	/// </summary>
	[JsonIgnore]
	public int ItemCount => (Pairs?.Count ?? 0) + (AllOnUids?.Count ?? 0);
}

/// <summary>An ordered dependency pair, by task UIDs.</summary>
public sealed record LinkPair
{
	/// <summary>
	/// The order is meaningful, so (1, 2) and (2, 1) are different dependencies.
	/// </summary>
	public int PredUid { get; init; }
	public int SuccUid { get; init; }
}
