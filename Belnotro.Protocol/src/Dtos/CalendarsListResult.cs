using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos
{
    /// <summary><c>CalendarsList*</c> (ListCalendars) response: the project's calendar + base calendars (+ resource calendars), in Microsoft Project vocabulary.</summary>
    public sealed record CalendarsListResult
    {
        /// <summary>
        /// A missing property keeps these empty defaults when read, so an absent calendar name or
        /// list comes back empty rather than null.
        /// </summary>
        public string ProjectCalendar { get; init; } = "";                     // project's BaseCalendarName
        public IReadOnlyList<CalendarDto> BaseCalendars { get; init; } = System.Array.Empty<CalendarDto>();
        /// <summary>Per-resource calendars (MS Project "resource calendars" — the per-resource <c>.mpx</c>).</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<CalendarDto>? ResourceCalendars { get; init; }
    }

    /// <summary>
    /// The same shape serves base and resource calendars; each optional field below is omitted when
    /// null.
    /// </summary>
    public sealed record CalendarDto
    {
        public string Name { get; init; } = "";
        public IReadOnlyList<string> WorkingDays { get; init; } = System.Array.Empty<string>();   // BCWD: ["MON","TUE","WED","THU","FRI"]
        /// <summary>
        /// A null Days is omitted, while an empty list is written as [], so readers can tell the
        /// two apart.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<CalendarDayDto>? Days { get; init; }                      // BCW — working week (shifts); null in a resource calendar or in the round-trip (default weekly schedule)
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<CalendarExceptionDto>? Exceptions { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BaseCalendar { get; init; }                            // name of one of BaseCalendars (resource calendars / MS Project derived base calendars)
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ResourceUid { get; init; }                        // for resource calendars: the UID of the MS Project resource that owns it
    }

    public sealed record CalendarDayDto
    {
        public string Day { get; init; } = "";                // MON..SUN (StandardDayToString)
        /// <summary>
        /// Always serialized, including false for a non-working day.
        /// </summary>
        public bool Working { get; init; }
        public IReadOnlyList<string> Shifts { get; init; } = System.Array.Empty<string>();    // "HH:MM-HH:MM" big segments (inclusive); a minute 1439 ⇒ finish 00:00
    }
}
