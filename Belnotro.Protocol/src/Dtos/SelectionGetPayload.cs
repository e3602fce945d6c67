namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Payload of the selection request. Carries no fields.
/// </summary>
public sealed record SelectionGetPayload;
