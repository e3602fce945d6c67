/*
 * Converts between the MSPDI repeating-task fields and the neutral RecurrenceDto in both
 * directions. Read switches on the numeric Type and fills the kind, interval and day, month,
 * position or item fields. Write switches on Kind and builds a positional Fields record. Each
 * direction uses its own helpers, and weekly day sets go through a Sunday-first bitmask. The same
 * monthFromZero flag must be passed both ways for months to round-trip.
 */
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

/// <summary>MSPDI repeating-task payload versus the neutral <see cref="RecurrenceDto"/> (kind, interval, targets, termination).</summary>
public static class MspRecurrence
{
    /// <summary>
    /// Reads an MSPDI repeating-task payload into the neutral rule, or null
    /// when the type isn't handled (a daily rule repeating every single day included).
    /// occurrences is null for an end-date rule or unlimited.
    /// </summary>
    public static RecurrenceDto Read(Fields f, bool monthFromZero)
    {
        // A Period of 0 or less counts as 1.
        var interval = Math.Max(1, f.Period);
        // A flagged count of 0 is dropped, so EnteredByOccurrences true with Occurrences 0 gives
        // null.
        int? occurrences = f.EnteredByOccurrences && f.Occurrences > 0 ? f.Occurrences : null;
        // With monthFromZero a stored 0 becomes 1 (January). Valid later turns anything outside
        // 1–12 into null.
        var monthFields = monthFromZero ? f.Month + 1 : f.Month;
        // A Daily payload with Period 1 fails the guard and returns null. Yearly kinds leave Every
        // unset.
        return f.Type switch
        {
            (int)MspTaskRecurrenceType.Daily when interval > 1 =>
                new RecurrenceDto { Kind = "daily", Every = interval, Occurrences = occurrences },
            (int)MspTaskRecurrenceType.Monthly =>
                new RecurrenceDto { Kind = "monthly", Every = interval,
                    Day = Valid(f.MonthDay, 1, 31), Occurrences = occurrences },
            (int)MspTaskRecurrenceType.RelativeMonthly =>
                new RecurrenceDto { Kind = "monthly", Every = interval,
                    Position = Position(f.MonthPosition),
                    Item = Item(f.MonthItem), Occurrences = occurrences },
            (int)MspTaskRecurrenceType.Yearly =>
                new RecurrenceDto { Kind = "yearly",
                    Month = Valid(monthFields, 1, 12),
                    Day = Valid(f.MonthDay, 1, 31), Occurrences = occurrences },
            (int)MspTaskRecurrenceType.RelativeYearly =>
                new RecurrenceDto { Kind = "yearly",
                    Month = Valid(monthFields, 1, 12),
                    Position = Position(f.MonthPosition),
                    Item = Item(f.MonthItem), Occurrences = occurrences },
            (int)MspTaskRecurrenceType.Weekly =>
                new RecurrenceDto { Kind = "weekly", Every = interval,
                    Days = DaysOf(f.DaysOfWeek), Occurrences = occurrences },
            _ => null
        };
    }

    /// <summary>
    /// Writes the neutral rule to the MSPDI repeating-task payload shape
    /// (occurrences 0 = the end-date/unlimited termination).
    /// </summary>
    public static Fields Write(RecurrenceDto r, bool monthFromZero = false)
    {
        // months are 1-based; with monthFromZero they are written as 0 = January
        int Mo(int? m) => m is >= 1 and <= 12 ? monthFromZero ? m.Value - 1 : m.Value : 0;
        // A null rule becomes a daily rule with period 1, and Read maps that back to null because
        // its interval is not above 1.
        if (r == null)
        {
            return new Fields((int)MspTaskRecurrenceType.Daily, 1, 0, 0, 0, 0, 0, 1, false);
        }

        // A missing count is written as 0 with EnteredByOccurrences false, which Read turns back
        // into null.
        var occurrences = r.Occurrences ?? 0;
        // Positions 1–4 are written as 0–3, and 5 or more as 4; Read's Position maps 4 back to 5,
        // so 2 → 1 → 2. Yearly kinds always write Period 1, and any unrecognised Kind is written
        // as a plain yearly rule.
        return r.Kind switch
        {
            "daily" => new Fields((int)MspTaskRecurrenceType.Daily, r.Every, 0, 0, 0, 0, 0,
                occurrences, occurrences > 0),
            "weekly" => new Fields((int)MspTaskRecurrenceType.Weekly, r.Every,
                MaskOf(r.Days), 0, 0, 0, 0, occurrences, occurrences > 0),
            "monthly" when r.Position.HasValue => new Fields(
                (int)MspTaskRecurrenceType.RelativeMonthly, r.Every, 0, ItemCode(r.Item),
                r.Position.Value < 5 ? r.Position.Value - 1 : 4, 0, 0, occurrences, occurrences > 0),
            "monthly" => new Fields((int)MspTaskRecurrenceType.Monthly, r.Every, 0, 0, 0, 0,
                r.Day ?? 1, occurrences, occurrences > 0),
            "yearly" when r.Position.HasValue => new Fields(
                (int)MspTaskRecurrenceType.RelativeYearly, 1, 0, ItemCode(r.Item),
                r.Position.Value < 5 ? r.Position.Value - 1 : 4, Mo(r.Month), 0,
                occurrences, occurrences > 0),
            _ => new Fields((int)MspTaskRecurrenceType.Yearly, 1, 0, 0, 0, Mo(r.Month),
                r.Day ?? 1, occurrences, occurrences > 0)
        };
    }

    /// <summary>
    /// Write calls this constructor positionally, so reordering these parameters silently shifts
    /// the values it writes.
    /// </summary>
    public sealed record Fields(int Type, int Period, int DaysOfWeek, int MonthItem,
        int MonthPosition, int Month, int MonthDay, int Occurrences, bool EnteredByOccurrences);

    /// <summary>bitmask to day names (bit0=Sunday).</summary>
    public static IReadOnlyList<string> DaysOf(int mask) =>
        Enumerable.Range(0, 7).Where(i => (mask & (1 << i)) != 0)
                  .Select(i => CalendarRecurrence.DayNames[i]).ToList();

    /// <summary>day names to bitmask (bit0=Sunday).</summary>
    public static int MaskOf(IReadOnlyList<string> days) =>
        (days ?? []).Select(CalendarRecurrence.DayIndex).Where(i => i >= 0)
                    .Aggregate(0, (m, i) => m | (1 << i));

    /// <summary>
    /// Out-of-range values become null instead of being clamped; for example, MonthDay 0 leaves Day
    /// null.
    /// </summary>
    private static int? Valid(int v, int lo, int hi) => v >= lo && v <= hi ? v : null;
    /// <summary>
    /// Codes 0–3 become 1–4, for example 3 → 4.
    /// </summary>
    private static int Position(int p) => p is < 0 or > 3 ? 5 : p + 1;   // last=5, "undefined"=0 -> 5

    /// <summary>
    /// Day codes are offset by 3 from the DayNames indexes, the inverse of ItemCode's d + 3.
    /// Unrecognised codes read as "day".
    /// </summary>
    private static string Item(int code) => code switch
    {
        >= (int)MspTaskRecurrenceItem.Sunday and <= (int)MspTaskRecurrenceItem.Saturday
            => CalendarRecurrence.DayNames[code - 3],
        (int)MspTaskRecurrenceItem.Weekday => "weekday",
        (int)MspTaskRecurrenceItem.Weekend => "weekend",
        _ => "day"
    };

    /// <summary>
    /// Matching ignores case. A name that is not a known day gives 0.
    /// </summary>
    private static int ItemCode(string item) => item?.ToLowerInvariant() switch
    {
        null or "day" => (int)MspTaskRecurrenceItem.Day,
        "weekday" => (int)MspTaskRecurrenceItem.Weekday,
        "weekend" => (int)MspTaskRecurrenceItem.Weekend,
        var lower => CalendarRecurrence.DayIndex(lower) is var d and >= 0 ? d + 3 : 0
    };
}
