/*
 * Applies one edit request to a Microsoft Project calendar, picked either by a resource UID or by
 * a base calendar name. The calendar is looked up first. Then, inside one write scope, the code
 * may create it from another base calendar, delete it and return early, or run these edits in
 * order: reset, clear or remove exceptions, set week days, add exceptions, and make it the project
 * calendar. Each step adds a label to `changed`. Most step failures become text in `warnings`
 * instead of stopping the request, while explicit refusals and payload errors throw
 * `VerbException`. The result reads the edited calendar back together with both lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;
using Project = Microsoft.Office.Interop.MSProject.Project;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>calendars.update — edits an existing calendar: the base calendar <c>name</c> (created if it is
/// missing and <c>createFrom</c> names a base calendar) or the calendar of resource <c>resourceUid</c>
/// (no delete). It can delete, reset, clear/remove/add exceptions, set week days (shifts apply only
/// to a working day) and optionally make the calendar the project calendar.</summary>
internal sealed class CalendarsUpdateHandler : VerbHandler<CalendarsUpdatePayload, CalendarsUpdateResult>
{
    protected override CalendarsUpdateResult Run(MspSession session, CalendarsUpdatePayload payload)
    {
        // Application-level methods such as BaseCalendarCreate, BaseCalendarReset and
        // ProjectSummaryInfo are called on this late-bound object. Calendars are referred to by
        // name there, so `name` must match the calendar being edited.
        dynamic target = session.TypedApp;
        Project project = session.RequireProject();
        List<string> changed = new();
        List<string> warnings = new();
        bool created = false;

        Microsoft.Office.Interop.MSProject.Calendar? calendar;
        string name;
        if (payload.ResourceUid is int uid)
        {
            Microsoft.Office.Interop.MSProject.Resource? resource = null;
            // A lookup that throws is treated the same as a missing resource, and both produce
            // not-found.
            try { resource = project.Resources[uid]; } catch { /* not found */ }
            if (resource == null)
                throw new VerbException("not-found", $"resource uid {uid} not found");
            calendar = resource.Calendar;
            name = ProjectDataReader.SafeText(() => resource.Name) ?? $"resource {uid}";
        }
        else
        {
            name = (payload.Name ?? "").Trim();
            if (name.Length == 0)
                throw new VerbException("bad-payload", "name (base calendar) or resourceUid is required");
            // A null result here is not an error yet. The create branch inside the scope decides
            // whether a missing base calendar can be created.
            calendar = FindBase(project, name);
        }

        // Creation and every later edit run inside this scope. The early return after a delete
        // also leaves through the using, which disposes the scope.
        using (WriteSupport.OpenScope(session, payload.UndoLabel, null))
        {
            if (calendar == null)
            {
                if (payload.ResourceUid != null)
                    throw new VerbException("refused", "resource has no calendar");
                if (string.IsNullOrWhiteSpace(payload.CreateFrom))
                    throw new VerbException("not-found",
                        $"base calendar \"{name}\" not found — pass createFrom:\"Standard\" to create it (existing: {string.Join(", ", ListBaseNames(project))})");
                // A missing calendar is created only as a copy of an existing base calendar.
                // Without `createFrom`, the error lists the existing names, for example
                // "Standard", "Night Shift", so the caller can choose one.
                Microsoft.Office.Interop.MSProject.Calendar baseCalendar = FindBase(project, payload.CreateFrom!)
                    ?? throw new VerbException("not-found", $"createFrom calendar \"{payload.CreateFrom}\" not found");
                // Tries the collection's Add first, through late binding. If the binder or COM
                // rejects the call, the calendar stays null and the application command below is
                // used instead.
                try { calendar = (Microsoft.Office.Interop.MSProject.Calendar)((dynamic)project.BaseCalendars).Add(name, baseCalendar); }
                catch (Exception ex) when (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or System.Runtime.InteropServices.COMException)
                { calendar = null; }
                if (calendar == null)
                {
                    target.BaseCalendarCreate(Name: name, FromName: payload.CreateFrom!);
                    // The application command returns no calendar object, so the new calendar is
                    // found again by name.
                    calendar = FindBase(project, name)
                        ?? throw new VerbException("connector-error", $"created \"{name}\" but cannot find it afterwards");
                }
                created = true;
                changed.Add("created");
            }

            if (payload.Delete == true)
            {
                if (payload.ResourceUid != null)
                    throw new VerbException("refused", "resource calendars cannot be deleted (reset instead)");
                // The name is compared case-insensitively with the current project calendar, so
                // "standard" also blocks deleting "Standard".
                if (string.Equals(ProjectDataReader.SafeText(() => project.Calendar?.Name), name, StringComparison.OrdinalIgnoreCase))
                    throw new VerbException("refused", "cannot delete the project calendar — switch the project to another calendar first");
                target.BaseCalendarDelete(Name: name);
                session.LogMessage($"calendar: deleted \"{name}\".");
                // Returns before any other requested edit is applied, and the result carries no
                // calendar.
                return new CalendarsUpdateResult { Calendar = null, Changed = new[] { "deleted" }, Created = false };
            }

            dynamic c = calendar;
            if (payload.Reset == true)
            {
                try
                {
                    // Resource and base calendars are reset through different application
                    // commands, both keyed by `name`.
                    if (payload.ResourceUid != null) target.ResourceCalendarReset(Name: name);
                    else target.BaseCalendarReset(Name: name);
                    changed.Add("reset");
                }
                catch (Exception ex) { warnings.Add("reset: " + ex.Message); }
            }
            if (payload.ClearExceptions == true)
            {
                try
                {
                    dynamic exceptions = c.Exceptions;
                    // Walks the 1-based collection from the end, so deleting an item never shifts
                    // the positions still to be visited.
                    for (int n = (int)exceptions.Count; n >= 1; n--) exceptions.Item(n).Delete();
                    changed.Add("clearedExceptions");
                }
                catch (Exception ex) { warnings.Add("clear exceptions: " + ex.Message); }
            }
            foreach (string exceptionName in payload.RemoveExceptions ?? Array.Empty<string>())
            {
                try
                {
                    bool removed = false;
                    dynamic exceptions = c.Exceptions;
                    for (int n = (int)exceptions.Count; n >= 1; n--)
                    {
                        dynamic existing = exceptions.Item(n);
                        // Deletes every exception whose name matches case-insensitively, not only
                        // the first match. A name with no match adds a warning instead of a
                        // change.
                        if (string.Equals((string)existing.Name, exceptionName, StringComparison.OrdinalIgnoreCase))
                        {
                            existing.Delete();
                            removed = true;
                        }
                    }
                    if (removed) changed.Add("removed:" + exceptionName);
                    else warnings.Add($"exception \"{exceptionName}\" not found");
                }
                catch (Exception ex) { warnings.Add($"remove exception \"{exceptionName}\": " + ex.Message); }
            }

            foreach (CalendarDayDto day in payload.Days ?? Array.Empty<CalendarDayDto>())
            {
                try
                {
                    // Setting Working on its own keeps the day's existing shift times. Shifts are
                    // written only for a working day that lists some.
                    int weekDay = CalendarRead.DayIndex(day.Day);
                    dynamic weekDayItem = c.WeekDays[weekDay];
                    weekDayItem.Working = day.Working;
                    if (day.Working && day.Shifts.Count > 0) ApplyShifts(weekDayItem, day.Shifts);
                    // Records, for example, "monday:08:00-12:00,13:00-17:00" for a working day
                    // with shifts, "monday:(kept)" for a working day without shifts, and
                    // "monday:off" for a non-working day.
                    changed.Add($"{day.Day.ToLowerInvariant()}:{(day.Working ? string.Join(",", day.Shifts.Count > 0 ? day.Shifts : (IReadOnlyList<string>)new[] { "(kept)" }) : "off")}");
                }
                catch (VerbException) { throw; }
                catch (Exception ex) { warnings.Add($"{day.Day}: " + ex.Message); }
            }

            foreach (CalendarExceptionDto requested in payload.Exceptions ?? Array.Empty<CalendarExceptionDto>())
            {
                try
                {
                    dynamic exceptions = c.Exceptions;
                    for (int n = (int)exceptions.Count; n >= 1; n--)
                    {
                        dynamic existing = exceptions.Item(n);
                        // Deleting existing exceptions with the same name first makes a repeated
                        // request replace the exception rather than duplicate it. An unnamed
                        // request deletes nothing.
                        if (!string.IsNullOrEmpty(requested.Name) && string.Equals((string)existing.Name, requested.Name, StringComparison.OrdinalIgnoreCase))
                            existing.Delete();
                    }
                    // A default Finish means a one-day exception on Start. Both dates are passed
                    // with their time part dropped.
                    DateTime end = requested.Finish == default ? requested.Start : requested.Finish;
                    // Type.Missing makes COM treat the argument as omitted, so an unnamed
                    // exception gets whatever name Project assigns.
                    object exName = string.IsNullOrEmpty(requested.Name) ? Type.Missing : requested.Name;
                    dynamic added;
                    if (requested.Recurrence == null)
                        added = exceptions.Add(Type: 1, Start: requested.Start.Date, Finish: end.Date, Name: exName);
                    else
                    {
                        // Each Opt call passes its value only for the recurrence type codes
                        // listed. For other types that argument is sent as omitted. Finish is also
                        // omitted when the recurrence is given by occurrence count.
                        MspRecurrence.Fields fields = MspRecurrence.Write(requested.Recurrence);
                        added = exceptions.Add(
                            Type: fields.Type,
                            Start: requested.Start.Date,
                            Finish: fields.EnteredByOccurrences ? Type.Missing : end.Date,
                            Occurrences: Opt(fields.EnteredByOccurrences, fields.Occurrences),
                            Name: exName,
                            Period: Opt(fields.Type is 1 or 4 or 5 or 6, fields.Period),
                            DaysOfWeek: Opt(fields.Type == 6, fields.DaysOfWeek),
                            MonthPosition: Opt(fields.Type is 3 or 5, fields.MonthPosition),
                            MonthItem: Opt(fields.Type is 3 or 5, fields.MonthItem),
                            Month: Opt(fields.Type is 2 or 3, fields.Month),
                            MonthDay: Opt(fields.Type is 2 or 4, fields.MonthDay));
                    }
                    // a working exception's hours go on the exception itself
                    if (requested.Working && requested.Shifts is { Count: > 0 })
                        ApplyShifts(added, requested.Shifts!);
                    else if (requested.Working)
                        warnings.Add($"exception \"{requested.Name}\": working exception without shifts — treated as non-working (give shifts, e.g. 08:00-16:00)");
                    // The label is the exception name, or the start date such as "2025-01-01" when
                    // no name is given. Here a shift `VerbException` is caught by the general
                    // catch and becomes a warning.
                    changed.Add("exception:" + (string.IsNullOrEmpty(requested.Name) ? requested.Start.ToString("yyyy-MM-dd") : requested.Name));
                }
                catch (Exception ex) { warnings.Add($"exception \"{requested.Name}\": " + ex.Message); }
            }

            if (payload.SetAsProjectCalendar == true)
            {
                if (payload.ResourceUid != null) throw new VerbException("refused", "a resource calendar cannot be the project calendar");
                try
                {
                    // Tries the application command first, then direct assignment. Only if both
                    // fail is a warning added, and it carries the first error's message.
                    target.ProjectSummaryInfo(Calendar: name);
                    changed.Add("projectCalendar");
                }
                catch (Exception ex)
                {
                    try { ((dynamic)project).Calendar = calendar; changed.Add("projectCalendar"); }
                    catch { warnings.Add("set as project calendar: " + ex.Message); }
                }
            }
        }

        // Type.Missing lets an optional COM parameter be left out while still using named
        // arguments.
        static object Opt(bool use, int v) => use ? v : Type.Missing;

        session.LogMessage($"calendar: \"{name}\" {string.Join(", ", changed)}.");
        // The calendar is read back after all edits, so the result shows the state Project ended
        // with rather than the request. `calendar` cannot be null here because the missing case
        // either created it or threw.
        return new CalendarsUpdateResult
        {
            Calendar = CalendarRead.Read(calendar!, name, payload.ResourceUid),
            Changed = changed,
            Created = created,
            Warnings = warnings.Count > 0 ? warnings : null
        };
    }

    /// <summary>
    /// Writes shifts into slots Shift1 to Shift5 of a week day or an exception. Any slot past the
    /// given count is cleared, so two shifts sent to a day that had three leave only two. A Clear
    /// that throws on an empty slot is ignored.
    /// </summary>
    private static void ApplyShifts(dynamic target, IReadOnlyList<string> shifts)
    {
        if (shifts.Count > 5) throw new VerbException("bad-payload", "at most 5 shifts per day");
        for (int n = 1; n <= 5; n++)
        {
            dynamic shift = n switch { 1 => target.Shift1, 2 => target.Shift2, 3 => target.Shift3, 4 => target.Shift4, _ => target.Shift5 };
            if (n <= shifts.Count)
            {
                var (start, finish) = ParseShift(shifts[n - 1]);
                shift.Start = start;
                shift.Finish = finish;
            }
            else
            {
                try { shift.Clear(); } catch { /* already empty */ }
            }
        }
    }

    /// <summary>"08:00-17:00" → MS Project's "8:00 AM" / "5:00 PM" literals; 24:00 = midnight.</summary>
    private static (string, string) ParseShift(string text)
    {
        // Examples: 8 hours becomes "8:00 AM", 17 hours becomes "5:00 PM", and 24 hours or more
        // becomes "12:00 AM". The `is var d` pattern always matches, so the empty-string branch is
        // not reached.
        string Fmt(TimeSpan ts) => ts.TotalHours >= 24
            ? "12:00 AM" : new DateTime(2000, 1, 1) + ts is var d ? d.ToString("h:mm tt", CultureInfo.InvariantCulture) : "";
        // Splits only at the first hyphen and trims both sides, so "08:00 - 17:00" is accepted.
        string[] parts = text.Split('-', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !TryTime(parts[0], out TimeSpan a) || !TryTime(parts[1], out TimeSpan b))
            throw new VerbException("bad-payload", $"shift '{text}': use HH:mm-HH:mm, e.g. 06:00-18:00 (24:00 for midnight)");
        return (Fmt(a), Fmt(b));
    }

    private static bool TryTime(string text, out TimeSpan time)
    {
        // "24:00" is mapped to 24 hours directly. Any other text goes to invariant-culture
        // TimeSpan parsing.
        if (text.Trim() == "24:00") { time = TimeSpan.FromHours(24); return true; }
        return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out time);
    }

    private static Microsoft.Office.Interop.MSProject.Calendar? FindBase(Project project, string name)
    {
        try
        {
            // Matches names case-insensitively and returns the first match. A COM error showing
            // that the server is gone is rethrown. Any other error ends the search with null.
            foreach (Microsoft.Office.Interop.MSProject.Calendar c in project.BaseCalendars)
                if (c != null && string.Equals(ProjectDataReader.SafeText(() => c.Name), name, StringComparison.OrdinalIgnoreCase))
                    return c;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { }
        return null;
    }

    private static List<string> ListBaseNames(Project project)
    {
        var names = new List<string>();
        try
        {
            foreach (Microsoft.Office.Interop.MSProject.Calendar c in project.BaseCalendars)
            {
                if (c == null) continue;
                string? n = ProjectDataReader.SafeText(() => c.Name);
                // Names are quoted so the not-found message can join them as "A", "B". If reading
                // the collection fails, the names gathered so far are returned.
                if (n != null) names.Add("\"" + n + "\"");
            }
        }
        catch { /* unreadable */ }
        return names;
    }
}
