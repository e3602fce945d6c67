/*
 * An empty record with no members, for a payload that carries no parameters.
 */
namespace Belnotro.Protocol.Dtos;

public sealed record ProjectCalculatePayload
{
}
