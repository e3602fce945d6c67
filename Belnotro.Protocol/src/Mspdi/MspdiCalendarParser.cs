/*
 * Turns MSPDI calendar XML into calendar catalog DTOs. Parse reads one Calendar element into a
 * ParsedCalendar, with its UID, name, base link, week days and dated exceptions; exception
 * recurrence is delegated to MspRecurrence.Read. ToDto maps a parsed base calendar directly.
 * Flatten overlays a resource calendar on its base calendar and fills all seven days. The
 * remaining helpers are pure functions.
 */
using System.Globalization;
using System.Xml.Linq;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

// MSPDI <Calendar> parsing: base-calendar code vs resource ceiling, calendar exceptions
// with recurrence (reused MspRecurrence.Read), resource flattening.

/// <summary>Parses MSPDI <c>&lt;Calendar&gt;</c> elements.</summary>
public static class MspdiCalendarParser
{
    /// <summary>Default workday hours when a calendar does not express them.</summary>
    public static readonly IReadOnlyList<string> DefaultShifts = ["08:00-12:00", "13:00-17:00"];

    /// <summary>
    /// Uses the Sunday-first MSPDI DayType numbering. Flatten walks this array, so its output
    /// always has seven days in Sun–Sat order, and it treats Type 2–6 as weekdays.
    /// </summary>
    private static readonly (int Type, string Day)[] DayOrder =
        [(1, "Sun"), (2, "Mon"), (3, "Tue"), (4, "Wed"), (5, "Thu"), (6, "Fri"), (7, "Sat")];

    /// <summary>Parsed view of one MSPDI <c>&lt;Calendar&gt;</c> element.</summary>
    public sealed record ParsedCalendar(
        int Uid,
        string Name,
        bool IsBase,
        int? BaseUid,
        List<CalendarDayDto> Days,
        List<CalendarExceptionDto>? Exceptions);

    /// <summary>
    /// Returns null when the element is null, the UID is absent or the name is blank. A non-numeric
    /// UID makes the explicit XElement cast throw rather than return null.
    /// </summary>
    public static ParsedCalendar? Parse(XElement el, XNamespace ns)
    {
        if (el is null) return null;

        int? uid = (int?)el.Element(ns + "UID");
        string? name = Blank((string?)el.Element(ns + "Name"));
        if (uid is null || name is null) return null;

        // IsBase is true only when the value is exactly 1. A missing element or any other number
        // gives false.
        bool isBase = (int?)el.Element(ns + "IsBaseCalendar") == 1;
        int? baseUid = (int?)el.Element(ns + "BaseCalendarUID");

        List<CalendarDayDto> days = [];
        XElement? week = el.Element(ns + "WeekDays");
        if (week is not null)
        {
            foreach (XElement wd in week.Elements(ns + "WeekDay"))
            {
                int? dayType = (int?)wd.Element(ns + "DayType");
                // Day types outside 1–7 are skipped, so DayName's fallback is never reached from
                // this loop.
                if (dayType is null || dayType is < 1 or > 7) continue;
                bool working = (int?)wd.Element(ns + "DayWorking") == 1;
                List<string> shifts = ReadShifts(wd, ns);
                days.Add(new CalendarDayDto
                {
                    Day = DayName(dayType.Value),
                    Working = working,
                    Shifts = working && shifts.Count == 0 ? DefaultShifts : shifts,
                });
            }
        }

        List<CalendarExceptionDto>? exceptions = null;
        XElement? exList = el.Element(ns + "Exceptions");
        if (exList is not null)
        {
            foreach (XElement ex in exList.Elements(ns + "Exception"))
            {
                // Reads an integer child of the current exception; a missing child yields 0.
                int I(string name) => (int?)ex.Element(ns + name) ?? 0;

                XElement? tp = ex.Element(ns + "TimePeriod");
                DateTime? from = Date((string?)tp?.Element(ns + "FromDate"));
                DateTime? to = Date((string?)tp?.Element(ns + "ToDate"));
                // An exception is dropped unless both dates parse and fall in 1900 or later.
                if (from is null || to is null) continue;

                bool working = (int?)ex.Element(ns + "DayWorking") == 1;
                List<string> shifts = ReadShifts(ex, ns);
                int type = I("Type");
                // A missing or zero Type is passed on as 1.
                RecurrenceDto? recurrence = MspRecurrence.Read(new MspRecurrence.Fields(
                    Type: type == 0 ? 1 : type,
                    Period: I("Period"),
                    DaysOfWeek: I("DaysOfWeek"),
                    MonthItem: I("MonthItem"),
                    MonthPosition: I("MonthPosition"),
                    Month: I("Month"),
                    MonthDay: I("MonthDay"),
                    Occurrences: I("Occurrences"),
                    EnteredByOccurrences: (int?)ex.Element(ns + "EnteredByOccurrences") == 1
                        || string.Equals((string?)ex.Element(ns + "EnteredByOccurrences"), "true", StringComparison.OrdinalIgnoreCase)),
                    monthFromZero: true);

                (exceptions ??= []).Add(new CalendarExceptionDto
                {
                    Name = Blank((string?)ex.Element(ns + "Name")) ?? "exception",
                    Start = from.Value,
                    Finish = to.Value,
                    Working = working,
                    Shifts = working ? shifts : null,
                    Recurrence = recurrence,
                });
            }
        }

        return new ParsedCalendar(uid.Value, name, isBase, baseUid, days, exceptions);
    }

    /// <summary>Shared/base calendar → catalog entry.</summary>
    public static CalendarDto ToDto(ParsedCalendar cal) => new()
    {
        Name = cal.Name,
        WorkingDays = cal.Days.Where(d => d.Working).Select(d => d.Day).ToList(),
        Days = cal.Days.Count > 0 ? cal.Days : null,
        Exceptions = cal.Exceptions,
    };

    /// <summary>
    /// Fold a resource calendar against its base calendar: per-day working flag / shifts,
    /// base and resource exceptions combined, tagged with the resource UID.
    /// </summary>
    public static CalendarDto Flatten(ParsedCalendar resource, ParsedCalendar? baseCal, int resourceUid)
    {
        // Each day is taken whole from the resource if it defines that day, otherwise from the
        // base calendar. Failing both, Mon–Fri are working with DefaultShifts and Sat/Sun are off.
        // Example: a resource that lists only Fri as non-working, over a base listing Mon–Fri,
        // gets Fri from the resource and Mon–Thu from the base.
        List<CalendarDayDto> days = [];
        foreach ((int dayType, string dayName) in DayOrder)
        {
            CalendarDayDto? cal = resource.Days.FirstOrDefault(d => d.Day == dayName);
            CalendarDayDto? baseDay = baseCal?.Days.FirstOrDefault(d => d.Day == dayName);
            bool weekday = dayType >= 2 && dayType <= 6;
            days.Add(cal ?? baseDay ?? new CalendarDayDto
            {
                Day = dayName,
                Working = weekday,
                Shifts = weekday ? DefaultShifts : Array.Empty<string>(),
            });
        }

        List<CalendarExceptionDto>? ceilingExceptions = null;
        // Exceptions stay null when both sides have none. Otherwise the base exceptions come
        // first, then the resource's, with no de-duplication.
        if ((baseCal?.Exceptions?.Count ?? 0) > 0 || (resource.Exceptions?.Count ?? 0) > 0)
        {
            List<CalendarExceptionDto> baseEx = baseCal?.Exceptions ?? [];
            List<CalendarExceptionDto> resEx = resource.Exceptions ?? [];
            ceilingExceptions = [.. baseEx, .. resEx];
        }

        return new CalendarDto
        {
            Name = resource.Name,
            WorkingDays = days.Where(d => d.Working).Select(d => d.Day).ToList(),
            Days = days,
            Exceptions = ceilingExceptions,
            BaseCalendar = baseCal?.Name,
            ResourceUid = resourceUid,
        };
    }

    // --- pure helpers ---------------------------------------------------------

    private static List<string> ReadShifts(XElement parent, XNamespace ns)
    {
        // A missing WorkingTimes element gives an empty list. Entries lacking either time are
        // dropped by Shift returning null.
        XElement? wts = parent.Element(ns + "WorkingTimes");
        return wts?.Elements(ns + "WorkingTime")
            .Select(wt => Shift((string?)wt.Element(ns + "FromTime"), (string?)wt.Element(ns + "ToTime")))
            .Where(s => s is not null)
            .Cast<string>()
            .ToList()
            ?? [];
    }

    /// <summary>
    /// Keeps the first five characters of each time, so "08:00:00" becomes "08:00". An end time of
    /// "00:00" is rewritten as "24:00", so a shift ending at midnight reads "17:00-24:00". Shorter
    /// text such as "8:00" passes through unchanged.
    /// </summary>
    private static string? Shift(string? from, string? to)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return null;
        string f = from.Length >= 5 ? from[..5] : from;
        string t = to.Length >= 5 ? to[..5] : to;
        if (t == "00:00") t = "24:00";
        return $"{f}-{t}";
    }

    /// <summary>
    /// Any value other than 1–6 maps to "Sat".
    /// </summary>
    private static string DayName(int dayType) => dayType switch
    {
        1 => "Sun",
        2 => "Mon",
        3 => "Tue",
        4 => "Wed",
        5 => "Thu",
        6 => "Fri",
        _ => "Sat",
    };

    /// <summary>
    /// Whitespace-only or null input gives null; other values are trimmed.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Parses with the invariant culture and rejects years before 1900. For example,
    /// "1899-12-30T00:00:00" returns null.
    /// </summary>
    private static DateTime? Date(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) && d.Year >= 1900
            ? d
            : null;
}
