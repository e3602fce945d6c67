/*
 * Reads and writes MS Project task fields by their property names through late-bound reflection,
 * so a field that a given MS Project version lacks is skipped instead of breaking the call.
 * ReadScalars fills a copy of a TaskDto from the flags of a TaskReadSet. It uses Get and the small
 * converters to turn COM values into nullable numbers, booleans, strings and dates, and the Read
 * helpers for the indexed families. Write walks a TaskSetFields in a fixed order and sends each
 * non-null member through Ks, which turns a failed field into a warning in the caller's list,
 * tagged with the task's uid. A lost server connection is rethrown on both paths, and the timeline
 * flag takes its own route through the application object.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Belnotro.Protocol.Dtos;
using MSP = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp;

/// <summary>
/// The wider task field surface — late dates, performance, accounting, references,
/// environment, earned value, and the indexed families. Every member behind a request
/// flag, all by their MS Project property names, every write and every read
/// individually guarded so a version without one reports it instead of failing.
/// </summary>
internal static class TaskFieldsExtra
{
    /// <summary>
    /// Looks up a property by name on the COM object. Any failure other than a lost server becomes
    /// null, so callers cannot tell a missing member apart from a value that is really absent.
    /// </summary>
    public static object? Get(object task, string property)
    {
        try
        {
            return task.GetType().InvokeMember(
                property, System.Reflection.BindingFlags.GetProperty, null, task, null);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        {
            // Rethrown so that a dead MS Project process surfaces as an error instead of being
            // reported as an empty field.
            throw;
        }
        catch
        {
            return null; // this MS Project version does not have the member
        }
    }

    /// <summary>
    /// Unguarded, unlike Get: any failure propagates, and the callers in this class wrap it in Ks
    /// to turn it into a warning. The value travels as the single argument of the property setter.
    /// </summary>
    public static void Set(object task, string property, object? value) =>
        task.GetType().InvokeMember(
            property, System.Reflection.BindingFlags.SetProperty, null, task, [value]);

    /// <summary>
    /// Rounds to the nearest whole minute with Math.Round's default to-even rule, so 90.4 gives 90,
    /// 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    static int? Minutes(object? v) =>
        v == null ? null : (int)Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture));
    /// <summary>
    /// Uses the same rounding as Minutes, for plain counts such as percentages and enum codes.
    /// </summary>
    static int? Int(object? v) =>
        v == null ? null : (int)Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture));
    static double? Dbl(object? v) =>
        v == null ? null : Convert.ToDouble(v, CultureInfo.InvariantCulture);
    static bool? Bool(object? v) =>
        v == null ? null : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
    static string? Str(object? v)
    {
        // An empty string maps to null, so blank text fields are left out of the result instead of
        // being sent as "".
        string? s = v?.ToString();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// Unset dates have no full-fidelity empty answer through cached COM (FINDINGS).
    /// A value that does not arrive as a date is parsed as a string with the host's
    /// current culture; "NA" is unset. Years before 1900 are the placeholder sentinel,
    /// and read as unset.
    static DateTime? Date(object? v)
    {
        if (v == null)
        {
            return null;
        }
        if (v is DateTime dt)
        {
            // A real DateTime is accepted only from year 1900 on; a value dated 1899 reads as
            // unset.
            return dt.Year >= 1900 ? dt : null;
        }
        string s = v.ToString() ?? "";
        if (string.IsNullOrEmpty(s) || s.Equals("NA", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The pre-1900 rule also applies to a string that parses as a date, so both paths treat
        // the placeholder the same way.
        return DateTime.TryParse(s, CultureInfo.CurrentCulture,
                   DateTimeStyles.None, out var p) && p.Year >= 1900 ? p : null;
    }

    /// Task.FixedCostAccrual's enum as the protocol's word for it.
    public static string? AccrualText(object? v) => Int(v) switch
    {
        1 => "start",
        2 => "prorated",
        3 => "end",
        _ => null,
    };

    /// The asked-for scalar families of a task, each behind its request flag.
    public static TaskDto ReadScalars(MSP.Task task, TaskReadSet read, TaskDto dto)
    {
        // The task is typed as object so that every read goes through Get's lookup by name, not
        // the typed interop members.
        object t = task;
        // The with expression returns a modified copy, so the dto passed in is left as it was.
        // Each field whose flag is off is set to null, even if the incoming dto had a value there.
        // Some flags cover several fields: Cost covers Cost and ActualCost, FixedCost covers the
        // accrual, Hyperlink and Leveling each cover two fields, and EarlyLate covers four.
        return dto with
        {
            PercentWorkComplete = read.PercentWorkComplete ? Int(Get(t, "PercentWorkComplete")) : null,
            PhysicalPercentComplete = read.PhysicalPercentComplete ? Int(Get(t, "PhysicalPercentComplete")) : null,
            RemainingDurationMinutes = read.RemainingDuration ? Minutes(Get(t, "RemainingDuration")) : null,
            ActualDurationMinutes = read.ActualDuration ? Minutes(Get(t, "ActualDuration")) : null,
            ActualWorkMinutes = read.ActualWork ? Minutes(Get(t, "ActualWork")) : null,
            RemainingWorkMinutes = read.RemainingWork ? Minutes(Get(t, "RemainingWork")) : null,
            Cost = read.Cost ? Dbl(Get(t, "Cost")) : null,
            FixedCost = read.FixedCost ? Dbl(Get(t, "FixedCost")) : null,
            FixedCostAccrual = read.FixedCost ? AccrualText(Get(t, "FixedCostAccrual")) : null,
            ActualCost = read.Cost ? Dbl(Get(t, "ActualCost")) : null,
            Hyperlink = read.Hyperlink ? Str(Get(t, "Hyperlink")) : null,
            HyperlinkAddress = read.Hyperlink ? Str(Get(t, "HyperlinkAddress")) : null,
            Contact = read.Contact ? Str(Get(t, "Contact")) : null,
            Marked = read.Marked ? Bool(Get(t, "Marked")) : null,
            HideBar = read.HideBar ? Bool(Get(t, "HideBar")) : null,
            Rollup = read.Rollup ? Bool(Get(t, "Rollup")) : null,
            // Task.TimelineShowInTimeline is a write-only setter — reading it
            // throws COMException 0x80131509.
            DisplayOnTimeline = null,
            IgnoreResourceCalendar = read.IgnoreResourceCalendar ? Bool(Get(t, "IgnoreResourceCalendar")) : null,
            LevelingCanSplit = read.Leveling ? Bool(Get(t, "LevelingCanSplit")) : null,
            LevelAssignments = read.Leveling ? Bool(Get(t, "LevelAssignments")) : null,
            EarlyStart = read.EarlyLate ? Date(Get(t, "EarlyStart")) : null,
            EarlyFinish = read.EarlyLate ? Date(Get(t, "EarlyFinish")) : null,
            LateStart = read.EarlyLate ? Date(Get(t, "LateStart")) : null,
            LateFinish = read.EarlyLate ? Date(Get(t, "LateFinish")) : null,
            Created = read.Created ? Date(Get(t, "Created")) : null,
            Guid = read.Guid ? Str(Get(t, "Guid")) : null,
            OutlineNumber = read.OutlineNumber ? Str(Get(t, "OutlineNumber")) : null,
            Cost1To10 = ReadCosts(t, read.CostN),
            Duration1To10 = ReadDurations(t, read.DurationN),
            Start1To10 = ReadDates(t, "Start", read.StartN),
            Finish1To10 = ReadDates(t, "Finish", read.FinishN),
            OutlineCode1To10 = ReadOutlineCodes(t, read.OutlineCodeN),
        };
    }

    /// <summary>
    /// The indexes are read in ascending order, and a zero or unreadable cost is dropped. For
    /// example, idx {3, 1} with Cost1 = 0 and Cost3 = 12.5 yields [{3, 12.5}]. There is no range
    /// check here: an index the task does not have makes Get return null, and it is skipped.
    /// </summary>
    static IReadOnlyList<CostFieldValue>? ReadCosts(object t, HashSet<int> idx)
    {
        // An empty request and an all-empty result both return null, so the field is left out of
        // the DTO instead of appearing as an empty list.
        if (idx.Count == 0)
        {
            return null;
        }
        var list = new List<CostFieldValue>();
        foreach (int n in idx.OrderBy(x => x))
        {
            if (Dbl(Get(t, "Cost" + n)) is { } v && v != 0)
            {
                list.Add(new CostFieldValue { Index = n, Value = v });
            }
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Works like ReadCosts, with whole minutes: a duration of 0 minutes is treated as not set and
    /// omitted.
    /// </summary>
    static IReadOnlyList<DurationFieldValue>? ReadDurations(object t, HashSet<int> idx)
    {
        if (idx.Count == 0)
        {
            return null;
        }
        var list = new List<DurationFieldValue>();
        foreach (int n in idx.OrderBy(x => x))
        {
            if (Minutes(Get(t, "Duration" + n)) is { } v && v != 0)
            {
                list.Add(new DurationFieldValue { Index = n, Value = v });
            }
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Shared by the Start and Finish families through the prefix. Unlike costs and durations, any
    /// date that Date accepts is kept, since there is no zero to skip.
    /// </summary>
    static IReadOnlyList<DateFieldValue>? ReadDates(object t, string prefix, HashSet<int> idx)
    {
        if (idx.Count == 0)
        {
            return null;
        }
        var list = new List<DateFieldValue>();
        foreach (int n in idx.OrderBy(x => x))
        {
            if (Date(Get(t, prefix + n)) is { } v)
            {
                list.Add(new DateFieldValue { Index = n, Value = v });
            }
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Outline codes are kept when they are non-empty text, so a blank code is omitted.
    /// </summary>
    static IReadOnlyList<TextFieldValue>? ReadOutlineCodes(object t, HashSet<int> idx)
    {
        if (idx.Count == 0)
        {
            return null;
        }
        var list = new List<TextFieldValue>();
        foreach (int n in idx.OrderBy(x => x))
        {
            if (Str(Get(t, "OutlineCode" + n)) is { } v)
            {
                list.Add(new TextFieldValue { Index = n, Value = v });
            }
        }
        return list.Count > 0 ? list : null;
    }

    /// Apply the sticky and indexed members of a field set to one task.
    public static void Write(MspSession session, MSP.Task task, TaskSetFields set,
                             List<string> warnings, int uid)
    {
        // Each member is applied only when it is non-null, so a null means leave the field as it
        // is. The fields are written one by one in this order, so a value written earlier stays
        // written even if a later step throws.
        if (set.Manual is { } man)
        {
            Ks("manual", "Manual", man, task, warnings, uid);
        }
        if (set.PercentWorkComplete is { } pwc)
        {
            // Percentages are clamped before writing, so 120 is sent as 100 and -5 as 0.
            Ks("percentWorkComplete", "PercentWorkComplete", Math.Clamp(pwc, 0, 100), task, warnings, uid);
        }
        if (set.PhysicalPercentComplete is { } ppc)
        {
            Ks("physicalPercentComplete", "PhysicalPercentComplete", Math.Clamp(ppc, 0, 100), task, warnings, uid);
        }
        if (set.RemainingDurationMinutes is { } rd)
        {
            Ks("remainingDuration", "RemainingDuration", rd, task, warnings, uid);
        }
        if (set.ActualDurationMinutes is { } ad)
        {
            Ks("actualDuration", "ActualDuration", ad, task, warnings, uid);
        }
        if (set.ActualWorkMinutes is { } aw)
        {
            Ks("actualWork", "ActualWork", aw, task, warnings, uid);
        }
        if (set.RemainingWorkMinutes is { } rw)
        {
            Ks("remainingWork", "RemainingWork", rw, task, warnings, uid);
        }
        if (set.Wbs is { } wbs)
        {
            Ks("wbs", "WBS", wbs, task, warnings, uid);
        }
        if (set.Hyperlink is { } hl)
        {
            Ks("hyperlink", "Hyperlink", hl, task, warnings, uid);
        }
        if (set.HyperlinkAddress is { } ha)
        {
            Ks("hyperlinkAddress", "HyperlinkAddress", ha, task, warnings, uid);
        }
        if (set.Contact is { } c)
        {
            Ks("contact", "Contact", c, task, warnings, uid);
        }
        if (set.Marked is { } mk)
        {
            Ks("marked", "Marked", mk, task, warnings, uid);
        }
        if (set.HideBar is { } hb)
        {
            Ks("hideBar", "HideBar", hb, task, warnings, uid);
        }
        if (set.Rollup is { } ru)
        {
            Ks("rollup", "Rollup", ru, task, warnings, uid);
        }
        if (set.DisplayOnTimeline is { } tl)
        {
            // The timeline flag does not go through Ks, because it uses the application object
            // instead of a task property.
            OnTimeline(session, task, tl, warnings, uid);
        }
        if (set.IgnoreResourceCalendar is { } irc)
        {
            Ks("ignoreResourceCalendar", "IgnoreResourceCalendar", irc, task, warnings, uid);
        }
        if (set.LevelingCanSplit is { } ls)
        {
            Ks("levelingCanSplit", "LevelingCanSplit", ls, task, warnings, uid);
        }
        if (set.LevelAssignments is { } la)
        {
            Ks("levelAssignments", "LevelAssignments", la, task, warnings, uid);
        }

        if (set.Cost is not null)
        {
            foreach (var f in set.Cost)
            {
                // Range is evaluated before Ks is called, so an index outside 1-10 throws
                // ArgumentOutOfRangeException out of Write instead of adding a warning.
                Ks("Cost" + f.Index, "Cost" + Range(f.Index, 10, "Cost"), f.Value, task, warnings, uid);
            }
        }
        if (set.Duration is not null)
        {
            foreach (var f in set.Duration)
            {
                Ks("Duration" + f.Index, "Duration" + Range(f.Index, 10, "Duration"), f.Value, task, warnings, uid);
            }
        }
        if (set.StartCustom is not null)
        {
            foreach (var f in set.StartCustom)
            {
                // MinValue is "clear this stored date" — assigning the
                // never-set placeholder instead turns a scheduled task
                // manual (the read-back round trip proves it).
                Ks("Start" + f.Index, "Start" + Range(f.Index, 10, "Start"),
                                  f.Value == DateTime.MinValue ? "NA" : f.Value, task, warnings, uid);
            }
        }
        if (set.FinishCustom is not null)
        {
            foreach (var f in set.FinishCustom)
            {
                // Finish dates follow the same MinValue-to-"NA" rule as the custom Start dates
                // above.
                Ks("Finish" + f.Index, "Finish" + Range(f.Index, 10, "Finish"),
                                  f.Value == DateTime.MinValue ? "NA" : f.Value, task, warnings, uid);
            }
        }
        if (set.OutlineCode is not null)
        {
            foreach (var f in set.OutlineCode)
            {
                Ks("OutlineCode" + f.Index, "OutlineCode" + Range(f.Index, 10, "OutlineCode"),
                                  f.Value, task, warnings, uid);
            }
        }
    }

    static void OnTimeline(MspSession s, MSP.Task task, bool on, List<string> warnings, int uid)
    {
        // Task.TimelineShowInTimeline's setter throws 0x80070057 when the task's own project
        // window is not the focused one. The Timeline is independent of which window is
        // focused, so displayOnTimeline goes through Application.TaskOnTimeline, which works
        // on any task of any open project — but acts on that project's focused window, so it
        // is only applied when the task's file is the focused one.
        if (!s.IsActive(s.RequireProject()))
        {
            warnings.Add($"#{uid} timeline: not applied - the file is not focused in MS Project, and the Timeline is the focused window's");
            return;
        }
        try
        {
            // The second argument of TaskOnTimeline is the remove flag, so on = true passes false
            // and adds the task to the timeline.
            s.TypedApp.TaskOnTimeline(task.UniqueID, !on);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only the first line of the inner message, when there is one, goes into the warning,
            // which keeps each entry to a single line.
            warnings.Add($"#{uid} timeline: not applied ({(ex.InnerException ?? ex).Message.Split('\n')[0]})");
        }
    }

    /// <summary>
    /// Both bounds are inclusive: Range(10, 10, "Cost") returns 10, and Range(11, 10, "Cost")
    /// throws with the message "Cost fields are 1-10.".
    /// </summary>
    static int Range(int index, int max, string family) =>
        index >= 1 && index <= max
            ? index
            : throw new ArgumentOutOfRangeException(nameof(index), index, $"{family} fields are 1-{max}.");

    /// Set one field; an API that does not have it is a warning, not a failure.
    static void Ks(string label, string prop, object? value, object task,
        List<string> warnings, int uid)
    {
        try
        {
            Set(task, prop, value);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            string m = (ex.InnerException ?? ex).Message;
            // A message containing "Unknown name" is taken to mean that this API lacks the
            // property, and is reported as unsupported. Any other failure is reported as not
            // applied, with the first line of the message.
            warnings.Add(m.Contains("Unknown name", StringComparison.OrdinalIgnoreCase)
                ? $"#{uid} {label}: not supported by this MS Project version — skipped"
                : $"#{uid} {label}: not applied ({m.Split('\n')[0]})");
        }
    }
}
