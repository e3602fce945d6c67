using System;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.MSProject;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp;

/// <summary>Reads and writes task FIELDS (as distinct from the task tree itself) by slot number, and task
/// durations.</summary>
internal static class TaskFields
{
    /// <summary>
    /// Spaces are stripped before matching, so "3 ehrs" is seen as "3ehrs", and case is ignored.
    /// Only the digit right before the e matters, so "2.5 edays" matches on "5edays". The trailing
    /// \b rejects a unit that runs on into more letters, such as "3edaysx".
    /// </summary>
    private static readonly Regex ElapsedRx = new(@"\de(min|mins|m|h|hr|hrs|d|day|days|w|wk|wks|mo|mon|mons)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True for MSP's ELAPSED duration literals (`3 ehrs`, `5edays`): a number followed by `e` and a unit,
    /// spaces ignored.</summary>
    public static bool IsElapsed(string? durationText) => durationText is not null && ElapsedRx.IsMatch(durationText.Replace(" ", ""));

    /// <summary>Writes a duration of `minutes`. With `elapsed` it is written as an elapsed literal (`edays`, `ehrs`,
    /// `emins`); otherwise as working time.</summary>
    public static void SetDuration(Task task, int minutes, bool elapsed)
    {
        // Examples: 4320 minutes gives "3 edays", 120 gives "2 ehrs", 90 gives "90 emins". Zero
        // divides evenly by 1440 and is written as "0 edays".
        if (elapsed)
        {
            // Elapsed duration literals: `Nedays` assumes 24h days (1440 min), `Nehrs` 60. Round to the largest unit that divides evenly,
            // so a whole-day client estimate stays readable as `3edays` and sub-unit work as `45emins`.
            task.DurationText = minutes % (24 * 60) == 0 ? $"{minutes / (24 * 60)} edays"
                              : minutes % 60 == 0   ? $"{minutes / 60} ehrs"
                              :                       $"{minutes} emins";
        }
        else
        {
            // A task whose current duration is not an elapsed literal takes the minutes as they are; one that is gets
            // a working-time literal, converted at the parent project's hours-per-day.
            string? existing = null;
            // Only a gone server is rethrown here. A busy fault, like any other read fault, leaves
            // existing null, so the minutes go straight to Duration.
            try { existing = task.DurationText; }
            // A dead connection must reach the caller's recovery; any other read fault just means no display text.
            catch (System.Runtime.InteropServices.COMException fault) when (ComErrors.IsServerGone(fault)) { throw; }
            catch { /* no display text → not an elapsed literal either */ }
            if (!IsElapsed(existing)) { task.Duration = minutes; return; }

            // 480 is an 8-hour day in minutes, used when HoursPerDay can't be read. Math.Max keeps
            // the day at 1 minute or more, so a zero HoursPerDay can't make days infinite.
            double oneDay = 480;
            try { oneDay = Math.Max(1, ((Project)task.Parent).HoursPerDay * 60); }
            catch (System.Runtime.InteropServices.COMException fault) when (ComErrors.IsServerGone(fault)) { throw; }
            catch { /* falls back to an 8-hour day */ }
            // Example at 7.5 hours per day: oneDay is 450, so 675 minutes gives days = 1.5.
            double days = minutes / oneDay;

            // Whole and half days are written in days; anything else in hours or minutes.
            bool whole = Math.Abs(days * 2 - Math.Round(days * 2)) < 1e-9;
            // A day count within 1e-9 of a multiple of 0.5 counts as whole, which absorbs
            // floating-point error. At 480 per day, 720 gives "1.5 days". 600 is 1.25 days, which
            // is not whole, so it gives "10 hrs". 500 gives "500 mins". "0.#" drops a trailing .0,
            // so 960 gives "2 days".
            task.DurationText = whole ? $"{days:0.#} days"
                              : minutes % 60 == 0 ? $"{minutes / 60} hrs"
                              :                     $"{minutes} mins";
        }
    }

    /// <summary>The field NUMBER a `TextN` name refers to, or 0 when it isn't a valid one.</summary>
    public static int TextFieldNumber(string fieldName) => FieldNumber(fieldName, "Text", 30);

    /// <summary>The field NUMBER a `FlagN` name refers to, or 0.</summary>
    public static int FlagFieldNumber(string fieldName) => FieldNumber(fieldName, "Flag", 20);

    /// <summary>
    /// The prefix match ignores case, and the rest must parse as a whole number in range. "text7"
    /// and "Text07" both give 7. "Text", "Text0", "Text31" and null give 0.
    /// </summary>
    private static int FieldNumber(string fieldName, string prefix, int max)
        => fieldName is not null && fieldName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
           && int.TryParse(fieldName.AsSpan(prefix.Length), out var n) && n is >= 1 && n <= max ? n : 0;

    /// <summary>One Text slot by NUMBER, or null when it is blank or can't be read. The numbered property surface is
    /// the whole reason this is a switch — there is no `task["Text24"]` to index.</summary>
    public static string? GetText(Task task, int fieldNumber)
    {
        if (fieldNumber is < 1 or > 30) return null;
        // A busy or dead connection is rethrown so the caller's recovery handles it; any other read fault reads as null.
        try
        {
            // Only COM faults are caught below, and only when the connection is neither busy nor
            // gone. Every other exception reaches the caller.
            var raw = fieldNumber switch
            {
                1 => task.Text1, 2 => task.Text2, 3 => task.Text3, 4 => task.Text4, 5 => task.Text5, 6 => task.Text6,
                7 => task.Text7, 8 => task.Text8, 9 => task.Text9, 10 => task.Text10, 11 => task.Text11, 12 => task.Text12,
                13 => task.Text13, 14 => task.Text14, 15 => task.Text15, 16 => task.Text16, 17 => task.Text17, 18 => task.Text18,
                19 => task.Text19, 20 => task.Text20, 21 => task.Text21, 22 => task.Text22, 23 => task.Text23, 24 => task.Text24,
                25 => task.Text25, 26 => task.Text26, 27 => task.Text27, 28 => task.Text28, 29 => task.Text29, 30 => task.Text30,
                _ => null,
            };
            // Whitespace-only reads as null and values come back trimmed, so "  x " written by
            // SetText reads back as "x".
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
        catch (System.Runtime.InteropServices.COMException fault) when (!ComErrors.IsServerGone(fault) && !ComErrors.IsBusy(fault)) { return null; }
    }

    /// <summary>One Flag slot by NUMBER, or null when it can't be read.</summary>
    public static bool? GetFlag(Task task, int fieldNumber)
    {
        if (fieldNumber is < 1 or > 20) return null;
        try
        {
            // dynamic defers the conversion to bool? until the return, at run time.
            dynamic? raw = fieldNumber switch
            {
                1 => task.Flag1, 2 => task.Flag2, 3 => task.Flag3, 4 => task.Flag4, 5 => task.Flag5, 6 => task.Flag6,
                7 => task.Flag7, 8 => task.Flag8, 9 => task.Flag9, 10 => task.Flag10, 11 => task.Flag11, 12 => task.Flag12,
                13 => task.Flag13, 14 => task.Flag14, 15 => task.Flag15, 16 => task.Flag16, 17 => task.Flag17, 18 => task.Flag18,
                19 => task.Flag19, 20 => task.Flag20, _ => null,
            };
            return raw;
        }
        catch (System.Runtime.InteropServices.COMException fault) when (!ComErrors.IsServerGone(fault) && !ComErrors.IsBusy(fault)) { return null; }
    }

    /// <summary>One Date slot by NUMBER, or null when it can't be read, is unset (<c>DateTime.MinValue</c>) or lies
    /// before 1900.</summary>
    public static DateTime? GetDate(Task task, int fieldNumber)
    {
        if (fieldNumber is < 1 or > 10) return null;
        try
        {
            object? raw = fieldNumber switch
            {
                1 => task.Date1, 2 => task.Date2, 3 => task.Date3, 4 => task.Date4, 5 => task.Date5,
                6 => task.Date6, 7 => task.Date7, 8 => task.Date8, 9 => task.Date9, 10 => task.Date10, _ => null,
            };
            // Only a boxed DateTime counts; any other value reads as null.
            return raw is DateTime d && d != DateTime.MinValue && d.Year >= 1900 ? d : null;
        }
        catch (System.Runtime.InteropServices.COMException fault) when (!ComErrors.IsServerGone(fault) && !ComErrors.IsBusy(fault)) { return null; }
    }

    /// <summary>One Number slot by NUMBER, or null when it can't be read.</summary>
    public static double? GetNumber(Task task, int fieldNumber)
    {
        if (fieldNumber is < 1 or > 20) return null;
        try
        {
            object? raw = fieldNumber switch
            {
                1 => task.Number1, 2 => task.Number2, 3 => task.Number3, 4 => task.Number4, 5 => task.Number5,
                6 => task.Number6, 7 => task.Number7, 8 => task.Number8, 9 => task.Number9, 10 => task.Number10,
                11 => task.Number11, 12 => task.Number12, 13 => task.Number13, 14 => task.Number14, 15 => task.Number15,
                16 => task.Number16, 17 => task.Number17, 18 => task.Number18, 19 => task.Number19, 20 => task.Number20,
                _ => null,
            };
            return raw is null ? null : Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (System.Runtime.InteropServices.COMException fault) when (!ComErrors.IsServerGone(fault) && !ComErrors.IsBusy(fault)) { return null; }
    }

    /// <summary>Flag slots are states, not entries: `false` is a value to set, not an empty one.</summary>
    public static void SetFlag(Task task, int fieldNumber, bool value)
    {
        // Unlike the getters, the setters throw for a slot out of range instead of returning null.
        // They catch no COM fault, so a busy or dead connection reaches the caller.
        switch (fieldNumber)
        {
            case 1: task.Flag1 = value; break;
            case 2: task.Flag2 = value; break;
            case 3: task.Flag3 = value; break;
            case 4: task.Flag4 = value; break;
            case 5: task.Flag5 = value; break;
            case 6: task.Flag6 = value; break;
            case 7: task.Flag7 = value; break;
            case 8: task.Flag8 = value; break;
            case 9: task.Flag9 = value; break;
            case 10: task.Flag10 = value; break;
            case 11: task.Flag11 = value; break;
            case 12: task.Flag12 = value; break;
            case 13: task.Flag13 = value; break;
            case 14: task.Flag14 = value; break;
            case 15: task.Flag15 = value; break;
            case 16: task.Flag16 = value; break;
            case 17: task.Flag17 = value; break;
            case 18: task.Flag18 = value; break;
            case 19: task.Flag19 = value; break;
            case 20: task.Flag20 = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(fieldNumber), fieldNumber, "Flag fields are 1-20.");
        }
    }

    /// <summary>Writes one Text slot by NUMBER.</summary>
    public static void SetText(Task task, int fieldNumber, string value)
    {
        // Written untrimmed. GetText trims on read and turns an empty or whitespace value into
        // null.
        switch (fieldNumber)
        {
            case 1: task.Text1 = value; break;
            case 2: task.Text2 = value; break;
            case 3: task.Text3 = value; break;
            case 4: task.Text4 = value; break;
            case 5: task.Text5 = value; break;
            case 6: task.Text6 = value; break;
            case 7: task.Text7 = value; break;
            case 8: task.Text8 = value; break;
            case 9: task.Text9 = value; break;
            case 10: task.Text10 = value; break;
            case 11: task.Text11 = value; break;
            case 12: task.Text12 = value; break;
            case 13: task.Text13 = value; break;
            case 14: task.Text14 = value; break;
            case 15: task.Text15 = value; break;
            case 16: task.Text16 = value; break;
            case 17: task.Text17 = value; break;
            case 18: task.Text18 = value; break;
            case 19: task.Text19 = value; break;
            case 20: task.Text20 = value; break;
            case 21: task.Text21 = value; break;
            case 22: task.Text22 = value; break;
            case 23: task.Text23 = value; break;
            case 24: task.Text24 = value; break;
            case 25: task.Text25 = value; break;
            case 26: task.Text26 = value; break;
            case 27: task.Text27 = value; break;
            case 28: task.Text28 = value; break;
            case 29: task.Text29 = value; break;
            case 30: task.Text30 = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(fieldNumber), fieldNumber, "Text fields are 1-30.");
        }
    }

    /// <summary>
    /// Writes one Number slot by NUMBER, 1-20; any other number throws.
    /// </summary>
    public static void SetNumber(Task task, int fieldNumber, double value)
    {
        switch (fieldNumber)
        {
            case 1: task.Number1 = value; break;
            case 2: task.Number2 = value; break;
            case 3: task.Number3 = value; break;
            case 4: task.Number4 = value; break;
            case 5: task.Number5 = value; break;
            case 6: task.Number6 = value; break;
            case 7: task.Number7 = value; break;
            case 8: task.Number8 = value; break;
            case 9: task.Number9 = value; break;
            case 10: task.Number10 = value; break;
            case 11: task.Number11 = value; break;
            case 12: task.Number12 = value; break;
            case 13: task.Number13 = value; break;
            case 14: task.Number14 = value; break;
            case 15: task.Number15 = value; break;
            case 16: task.Number16 = value; break;
            case 17: task.Number17 = value; break;
            case 18: task.Number18 = value; break;
            case 19: task.Number19 = value; break;
            case 20: task.Number20 = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(fieldNumber), fieldNumber, "Number fields are 1-20.");
        }
    }

    /// <summary>Writes one Date slot by NUMBER.</summary>
    public static void SetDate(Task task, int fieldNumber, DateTime value)
    {
        // GetDate reads MinValue, or a year before 1900, back as null, so such a value doesn't
        // round-trip.
        switch (fieldNumber)
        {
            case 1: task.Date1 = value; break;
            case 2: task.Date2 = value; break;
            case 3: task.Date3 = value; break;
            case 4: task.Date4 = value; break;
            case 5: task.Date5 = value; break;
            case 6: task.Date6 = value; break;
            case 7: task.Date7 = value; break;
            case 8: task.Date8 = value; break;
            case 9: task.Date9 = value; break;
            case 10: task.Date10 = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(fieldNumber), fieldNumber, "Date fields are 1-10.");
        }
    }
}
