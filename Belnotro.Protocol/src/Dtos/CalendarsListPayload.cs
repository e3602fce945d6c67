/*
 * Declares a payload record with no members, which System.Text.Json serializes as an empty JSON
 * object.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos
{
    public sealed record CalendarsListPayload;
}
