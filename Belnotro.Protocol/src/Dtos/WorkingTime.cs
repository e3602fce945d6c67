using System.Linq;
using Belnotro.Protocol.Mspdi;

namespace Belnotro.Protocol.Dtos;

public static class WorkingTime
{
    private static readonly string[] Week = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    /// <summary>The week with its hours carried across: every day the edits names, and the rest as they were.
    /// A working day edited without its hours keeps the ones it had, or the default shifts.</summary>
    public static List<CalendarDayDto> WithDays(IReadOnlyList<CalendarDayDto> week, IEnumerable<CalendarDayDto> edits)
    {
        // A null week counts as empty, so every edit is appended.
        var result = (week ?? []).ToList();
        foreach (var d in edits)
        {
            var i = result.FindIndex(x => SameDay(x.Day, d.Day));
            // A non-working edit always drops its shifts. A working one with none keeps the day's
            // existing shifts, or the defaults when the day had none or was absent.
            IReadOnlyList<string> shifts = !d.Working ? []
                : d.Shifts.Count > 0 ? d.Shifts
                : i >= 0 && result[i].Shifts.Count > 0 ? result[i].Shifts
                : MspdiCalendarParser.DefaultShifts;
            var day = new CalendarDayDto { Day = d.Day, Working = d.Working, Shifts = shifts };
            // Days the edits don't name stay where they were; new days go to the end.
            if (i >= 0) result[i] = day; else result.Add(day);
        }
        return result;
    }

    public static bool CrossesMidnight(string shift)
    {
        var parts = shift.Split('-', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || Minutes(parts[0]) is not { } a || Minutes(parts[1]) is not { } b)
            return false;
        // An end of 00:00 or 24:00 means the shift ends at midnight, so "22:00-00:00" does not
        // cross.
        if (b == 0 || b == 24 * 60) return false;
        // An end equal to the start counts as crossing, so "08:00-08:00" is read as a full 24
        // hours.
        return b <= a;
    }

    public static string? FirstCrossing(CalendarDto c) =>
        (c.Days ?? []).SelectMany(d => d.Shifts).Concat((c.Exceptions ?? []).SelectMany(e => e.Shifts ?? []))
            .FirstOrDefault(CrossesMidnight);

    /// <summary>The same test over the strings alone, for a tool handed an edit rather than a calendar.</summary>
    public static string? FirstCrossing(IEnumerable<string> shifts) => shifts.FirstOrDefault(CrossesMidnight);

    /// <summary>The first two shifts of a day whose hours overlap, or null when none do.</summary>
    /// <remarks>Returns the pair so the message can say which parts collide.</remarks>
    public static (string Earlier, string Later)? FirstOverlap(IEnumerable<string> shifts)
    {
        var parsed = new List<(string Text, int From, int To)>();
        foreach (var shift in shifts)
        {
            var parts = shift.Split('-', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || Minutes(parts[0]) is not { } a || Minutes(parts[1]) is not { } b) continue;
            // A crossing shift is cut at 24:00 here, so its morning hours are never tested against
            // this day's other shifts.
            var end = b == 0 || CrossesMidnight(shift) ? 24 * 60 : b;
            // Shifts that are empty once cut, or don't parse, take no part in the test.
            if (end > a) parsed.Add((shift.Trim(), a, end));
        }
        var ordered = parsed.OrderBy(x => x.From).ThenBy(x => x.To).ToList();
        // Each shift is checked against every earlier one, because a long shift can reach past
        // several shorter ones that follow it.
        for (var i = 1; i < ordered.Count; i++)
            for (var j = 0; j < i; j++)
                if (ordered[i].From < ordered[j].To)
                    return (ordered[j].Text, ordered[i].Text);
        return null;
    }

    public static string OverlapText((string Earlier, string Later) o) =>
        $"The hours {o.Earlier} and {o.Later} overlap, so enter each hour of the day once.";

    public static string Problem(string shift) =>
        "The night shift " + shift + " crosses midnight, so its hours after 24:00 aren't counted.";

    /// <summary>The week with every shift that crosses midnight split into its evening part and the next
    /// day's morning part, overlapping hours merged. Null when nothing crosses midnight, so the common
    /// calendar is served as it was written.</summary>
    public static IReadOnlyList<CalendarDayDto>? SplitAtMidnight(CalendarDto c)
    {
        // Days match on their first three letters. A day missing from Days is working only if
        // WorkingDays names it, and then it has no shifts.
        var week = Week.Select(d => c.Days?.FirstOrDefault(x => x.Day.StartsWith(d, StringComparison.OrdinalIgnoreCase))
            ?? new CalendarDayDto { Day = d, Working = (c.WorkingDays ?? []).Any(w => w.StartsWith(d, StringComparison.OrdinalIgnoreCase)), Shifts = [] }).ToList();

        if (!week.Any(d => d.Working && d.Shifts.Any(CrossesMidnight))) return null;

        var spans = week.Select(a => new List<(int From, int To)>()).ToList();
        for (var i = 0; i < 7; i++)
        {
            if (!week[i].Working) continue;
            foreach (var shift in week[i].Shifts)
            {
                var parts = shift.Split('-', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || Minutes(parts[0]) is not { } a || Minutes(parts[1]) is not { } b) continue;
                // An end of 00:00 on a non-crossing shift is stored as 1440 so the span ends after
                // its start.
                if (!CrossesMidnight(shift)) { spans[i].Add((a, b == 0 ? 24 * 60 : b)); continue; }
                spans[i].Add((a, 24 * 60));
                // Sunday's morning part wraps to Monday, e.g. Sun "22:00-06:00" gives Sun
                // 22:00-24:00 and Mon 00:00-06:00.
                spans[(i + 1) % 7].Add((0, b));
            }
        }
        return week.Select((d, i) =>
        {
            var merged = Merge(spans[i]);
            // A working day left with no hours becomes non-working, and a non-working day that
            // receives a morning part becomes working.
            return merged.Count == 0
                ? d with { Day = Week[i], Working = false, Shifts = [] }
                : new CalendarDayDto { Day = Week[i], Working = true, Shifts = merged.Select(x => Hm(x.From) + "-" + Hm(x.To)).ToList() };
        }).ToList();
    }

    private static List<(int From, int To)> Merge(List<(int From, int To)> spans)
    {
        var merged = new List<(int From, int To)>();
        // Strict < keeps touching spans apart, so 08:00-12:00 and 12:00-13:00 stay two shifts.
        foreach (var s in spans.Where(x => x.To > x.From).OrderBy(x => x.From))
            if (merged.Count > 0 && s.From < merged[^1].To) merged[^1] = (merged[^1].From, Math.Max(merged[^1].To, s.To));
            else merged.Add(s);
        return merged;
    }

    /// <summary>
    /// 1440 formats as "24:00".
    /// </summary>
    private static string Hm(int m) => $"{m / 60:00}:{m % 60:00}";

    /// <summary>The pieces a shift that crosses midnight has to be entered as.</summary>
    public static (string Evening, string Morning) Pieces(string shift)
    {
        var p = shift.Split('-', 2, StringSplitOptions.TrimEntries);
        return (p[0] + "-24:00", "00:00-" + (p.Length > 1 ? p[1] : ""));
    }

    public static string Advice(string shift)
    {
        var (evening, morning) = Pieces(shift);
        var parts = shift.Split('-', 2, StringSplitOptions.TrimEntries);
        // For "22:00-06:00" the round-the-clock form is "00:00-06:00,06:00-22:00,22:00-24:00".
        return $"The shift {shift} runs past midnight, so enter it as {evening} and {morning} (round the clock: shifts=\"{morning},{parts[1]}-{parts[0]},{evening}\").";
    }

    private static int? Minutes(string hhmm)
    {
        var p = hhmm.Split(':');
        // Hours run from 0 to 24, so "24:00" parses to 1440.
        return p.Length == 2 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var m) && h is >= 0 and <= 24 && m is >= 0 and < 60
            ? h * 60 + m : null;
    }

    /// <summary>
    /// Names shorter than three letters never match, not even each other.
    /// </summary>
    internal static bool SameDay(string a, string b) =>
        a.Length >= 3 && b.Length >= 3 && string.Compare(a, 0, b, 0, 3, StringComparison.OrdinalIgnoreCase) == 0;
}
