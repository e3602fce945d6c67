using System.Text.Json.Serialization;
using Belnotro.Formulas.Calendars;

namespace Belnotro.Protocol.Dtos
{
    /// <summary>
    /// Has no members, so the calendar listing request serializes as an empty JSON object.
    /// </summary>
    public sealed record CalendarsListPayload;
}
