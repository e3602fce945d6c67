// Belnotro.Connector.Msp.Verbs.CalendarRead — mspdi-schedule-calendar.md. The
// working time of a calendar (7 weekdays with their shifts, and its
// exceptions). The base calendar's name is null when it is the calendar's own.

using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Reads an MS Project calendar through late-bound COM access into a CalendarDto. Read walks the
/// seven weekdays in Days order, taking each day's working flag and its shifts from ReadShifts,
/// then adds the exceptions, each with its recurrence fields, and the base calendar name. Each COM
/// read goes through ProjectDataReader.Safe or SafeText with a fallback value. Time turns each raw
/// shift start and finish into HH:mm text, and both shift readers write "00:00" to "00:00" as the
/// whole day. DayIndex maps typed day names to the same MSPDI numbers that Days holds.
/// </summary>
internal static class CalendarRead
{
    /// <summary>Day name to MSPDI WeekDay number, Sunday=1..Saturday=7.</summary>
    public static int DayIndex(string day) => day.Trim().ToLowerInvariant() switch
    {
        "mon" or "monday" => 2,
        "tue" or "tues" or "tuesday" => 3,
        "wed" or "wednesday" => 4,
        "thu" or "thur" or "thurs" or "thursday" => 5,
        "fri" or "friday" => 6,
        "sat" or "saturday" => 7,
        "sun" or "sunday" => 1,
        _ => throw new VerbException("bad-payload", "day '" + day + "': use Mon..Sun"),
    };

    /// <summary>Day name to MSPDI WeekDay number, Sunday=1..Saturday=7.</summary>
    public static readonly (int Number, string Name)[] Days =
    {
        (2, "Mon"), (3, "Tue"), (4, "Wed"), (5, "Thu"), (6, "Fri"), (7, "Sat"), (1, "Sun"),
    };

    /// <summary>Read the calendar. resourceUid is null for a base calendar.</summary>
    public static CalendarDto Read(Microsoft.Office.Interop.MSProject.Calendar calendar, string name, int? resourceUid = null)
    {
        // Dynamic lets the interop calendar's WeekDays, Exceptions and BaseCalendar members be
        // resolved at run time.
        dynamic cal = calendar;
        var dayDtos = new List<CalendarDayDto>();
        var workingDays = new List<string>();
        // Days lists Monday first and Sunday last, so dayDtos and workingDays follow that order,
        // while index is the MSPDI number in which Sunday is 1.
        foreach (var (index, day) in Days)
        {
            var working = ProjectDataReader.Safe<bool>(() => (bool)cal.WeekDays[index].Working, false);
            // A non-working day gets an empty shift list without reading any shifts, and a failed
            // read on a working day also yields an empty list.
            dynamic shifts = working
                ? ProjectDataReader.Safe<dynamic>(() => ReadShifts(cal.WeekDays[index]), new List<string>())
                : new List<string>();
            dayDtos.Add(new CalendarDayDto { Day = day, Working = working, Shifts = shifts });
            if (working)
            {
                workingDays.Add(day);
            }
        }
        // Null here means that the calendar has no exceptions, or that the whole read failed.
        var exceptions = ProjectDataReader.Safe<dynamic?>(() => ReadExceptions(cal), null);
        var baseCalendar = ProjectDataReader.SafeText(() => (string?)cal.BaseCalendar?.Name);
        // A base name equal to the calendar's own name is sent as null, so a calendar "Standard"
        // that reports "Standard" as its base has no base calendar.
        return new CalendarDto
        {
            Name = name,
            BaseCalendar = baseCalendar == name ? null : baseCalendar,
            ResourceUid = resourceUid,
            WorkingDays = workingDays,
            Days = dayDtos,
            Exceptions = exceptions,
        };
    }

    /// <summary>The first shift of a WeekDay or Exception object, or null for
    /// a non-working (or shiftless) day.</summary>
    public static string? FirstShift(dynamic? weekDayOrException)
    {
        // Any failure, such as a null object or a missing Shift1, gives null.
        try
        {
            dynamic? s1 = weekDayOrException!.Shift1;
            var start = Time(s1!.Start);
            var finish = Time(s1!.Finish);
            if (start == null || finish == null)
            {
                return null;
            }
            // Equal times mean an empty shift, except "00:00" to "00:00", which means the full
            // day. So 08:00 and 17:00 give "08:00-17:00", and 08:00 and 08:00 give null.
            return start == finish ? (start == "00:00" ? "00:00-24:00" : null)
                                   : start + "-" + finish;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A day's shifts, up to MS Project's five, in order.
    /// Stops at the first shift MS Project does not hold.</summary>
    public static List<string> ReadShifts(dynamic? weekDayOrException)
    {
        var shifts = new List<string>();
        // Shift1 to Shift5 are read in turn, and the switch default covers Shift5.
        for (var shiftNo = 1; shiftNo <= 5; shiftNo++)
        {
            try
            {
                dynamic? shift = shiftNo switch
                {
                    1 => weekDayOrException!.Shift1,
                    2 => weekDayOrException!.Shift2,
                    3 => weekDayOrException!.Shift3,
                    4 => weekDayOrException!.Shift4,
                    _ => weekDayOrException!.Shift5,
                };
                dynamic? start = shift!.Start;
                dynamic? finish = shift!.Finish;
                var startText = Time(start);
                var finishText = Time(finish);
                if (startText == null || finishText == null)
                {
                    // A shift without a readable start or finish is skipped, but the later shifts
                    // are still read.
                    continue;
                }
                // A zero-length shift is dropped unless it runs from midnight to midnight, which
                // is kept as "00:00-24:00".
                if (startText == finishText)
                {
                    if (startText == "00:00")
                    {
                        shifts.Add("00:00-24:00");
                    }
                    continue;
                }
                shifts.Add(startText + "-" + finishText);
            }
            catch
            {
                // The first shift that throws ends the list, and the shifts already read are kept.
                break;
            }
        }
        return shifts;
    }

    /// <summary>
    /// DateTime values become 24-hour HH:mm, so 1:30 PM gives "13:30". Other values are parsed as
    /// text in the current culture, and text that does not parse is returned unchanged. Null or
    /// blank input gives null.
    /// </summary>
    private static string? Time(object? v)
    {
        if (v == null)
        {
            return null;
        }
        if (v is DateTime dt)
        {
            return dt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
        var text = v.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        return DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : text;
    }

    /// <summary>The working-time exceptions of a calendar, or null when it
    /// has none.</summary>
    private static List<CalendarExceptionDto>? ReadExceptions(dynamic cal)
    {
        dynamic? exceptions = cal.Exceptions;
        var result = new List<CalendarExceptionDto>();
        // An unreadable field becomes 0, so one bad field does not drop the whole exception.
        int Num(Func<object?> read)
        {
            try { return Convert.ToInt32(read()); } catch { return 0; }
        }
        // The COM collection is indexed from 1, so the loop runs from 1 to Count inclusive.
        int n = exceptions!.Count;
        for (var i = 1; i <= n; i++)
        {
            // A failure on one exception, for example a Start that is not a DateTime, skips only
            // that exception.
            try
            {
                dynamic? e = exceptions.Item(i);
                dynamic? shifts = ReadShifts(e);
                var recurrence = Belnotro.Protocol.Mspdi.MspRecurrence.Read(
                    new Belnotro.Protocol.Mspdi.MspRecurrence.Fields(
                        Num(() => e!.Type),
                        Num(() => e!.Period),
                        Num(() => e!.DaysOfWeek),
                        Num(() => e!.MonthItem),
                        Num(() => e!.MonthPosition),
                        Num(() => e!.Month),
                        Num(() => e!.MonthDay),
                        Num(() => e!.Occurrences),
                        false),
                    false);
                // An exception with no shifts is marked non-working, and its Shifts is null rather
                // than empty.
                result.Add(new CalendarExceptionDto
                {
                    Name = (string?)e!.Name ?? "",
                    Start = (DateTime)e!.Start,
                    Finish = (DateTime)e!.Finish,
                    Working = shifts!.Count > 0,
                    Shifts = shifts!.Count > 0 ? shifts : null,
                    Recurrence = recurrence,
                });
            }
            catch
            {
            }
        }
        // An empty result becomes null, which matches a calendar that has no exceptions.
        return result.Count > 0 ? result : null;
    }
}
