namespace Belnotro.Protocol.Dtos;

/// <summary>An error reported for one item.</summary>
public sealed record ItemError {
	public int Uid { get; init; }

	/// <summary>
	/// Code and message are empty, never null, when not set.
	/// </summary>
	public string Code { get; init; } = "";

	public string Message { get; init; } = "";
}
