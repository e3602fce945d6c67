using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

// calendars-list: the project's work-time calendars.
//
// The base calendars come from one COM walk. Resource calendars come from the MSPDI XML export when it is
// available, with a bounded per-resource COM read as the fallback. Read-only throughout: no Project-model write,
// no persist.
internal sealed class CalendarsListHandler
    : VerbHandler<CalendarsListPayload, CalendarsListResult>
{
    // Above this many resources the per-resource COM fallback is skipped.
    private const int MaxProbedResources = 100;

    protected override CalendarsListResult Run(MspSession session, CalendarsListPayload payload)
    {
        var project = session.RequireProject();

        // Bulk base-calendar walk — one COM traversal (`CalendarRead.Read`).
        var baseCalendars = new List<CalendarDto>();
        try
        {
            if (project.BaseCalendars != null)
            {
                foreach (Microsoft.Office.Interop.MSProject.Calendar bc in project.BaseCalendars)
                {
                    if (bc == null) continue;
                    string? name = ProjectDataReader.SafeText(() => bc.Name);
                    if (name != null) baseCalendars.Add(CalendarRead.Read(bc, name, null));
                }
            }
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw; // the session is gone.
        }
        catch
        {
            // An unreadable base-calendar walk is just an empty list.
        }

        var resourceCalendars = ReadResourceCalendars(session, project, baseCalendars);

        return new CalendarsListResult
        {
            ProjectCalendar = ProjectDataReader.SafeText(() => project.Calendar?.Name) ?? "",
            BaseCalendars = baseCalendars,
            ResourceCalendars = resourceCalendars is { Count: > 0 } ? resourceCalendars : null,
        };
    }

    private static List<CalendarDto>? ReadResourceCalendars(
        MspSession session, Microsoft.Office.Interop.MSProject.Project project, List<CalendarDto> baseCalendars)
    {
        // Primary: the MSPDI XML export carries resource calendars as XML (`MspdiExport.ReadResourceCalendars`),
        // when `MspdiExport.Serves` says it is available; on failure it logs and falls back below.
        if (MspdiExport.Serves(session, project))
        {
            try
            {
                using var _ = ComMessageFilter.RetryScope(TasksQueryHandler.ExportRetryWindowMs);
                return MspdiExport.ReadResourceCalendars(session, project,
                    msg => session.LogMessage(msg));
            }
            catch (Exception ex) when (ex is not COMException c || !ComErrors.IsServerGone(c))
            {
                session.LogMessage($"calendars: XML export failed ({ex.Message}); probing resource calendars over COM.");
                // fall through to the per-resource COM probe
            }
        }

        // Fallback: small resource counts only, so this stays bounded.
        try
        {
            var resources = project.Resources;
            int count = ProjectDataReader.Safe(() => resources.Count, 0);
            if (count > MaxProbedResources)
            {
                session.LogMessage($"calendars: {count} resources - skipping resource calendars on the per-field path (the bulk read path returns them).");
                return null;
            }
            // Two base calendars whose names differ only in case make ToDictionary throw; the
            // catch below then returns null and no resource calendars are listed.
            var byName = baseCalendars.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
            var list = new List<CalendarDto>();
            foreach (Microsoft.Office.Interop.MSProject.Resource res in resources)
            {
                if (res is null) continue;
                // An unreadable type defaults to Work, so the resource is still included.
                if (ProjectDataReader.Safe(() => (ResourceType)res.Type, ResourceType.Work) != ResourceType.Work) continue;
                int uid;
                // A resource without a readable UniqueID is skipped, since every entry carries
                // one.
                try { uid = res.UniqueID; } catch { continue; }
                Microsoft.Office.Interop.MSProject.Calendar? rcal = ProjectDataReader.Safe(() => res.Calendar, null);
                if (rcal is null) continue;
                string? baseName = ProjectDataReader.SafeText(() => rcal.BaseCalendar?.Name);
                CalendarDto? baseDto = baseName is not null ? byName.GetValueOrDefault(baseName) : null;
                // For example, an unreadable name with uid 42 becomes "resource 42".
                string name = ProjectDataReader.SafeText(() => res.Name) ?? $"resource {uid}";
                // An unedited resource calendar reuses its base calendar's DTO under the
                // resource's name, which saves a full COM read per resource.
                if (baseDto is not null && !ProbeSaysEdited(rcal, baseDto))
                {
                    list.Add(baseDto with { Name = name, BaseCalendar = baseDto.Name, ResourceUid = uid });
                }
                else
                {
                    var read = CalendarRead.Read(rcal, name, uid);
                    // When the full read reports no base calendar but one was matched by name, the
                    // matched name is filled in.
                    list.Add(baseDto is not null && read.BaseCalendar is null ? read with { BaseCalendar = baseName } : read);
                }
            }
            return list;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw; // the COM server is gone; retrying would not help
        }
        catch (Exception ex)
        {
            session.LogMessage($"calendars: resource calendars unreadable ({ex.Message}) - returning base calendars only.");
            return null;
        }
    }

    /// <summary>
    /// Tells whether a resource calendar differs from its base calendar: any calendar exception, or a weekday whose
    /// working flag or first shift differs from the base, means it was edited and needs the full COM read.
    /// </summary>
    private static bool ProbeSaysEdited(Microsoft.Office.Interop.MSProject.Calendar calendar, CalendarDto baseDto)
    {
        dynamic cal = calendar;
        // An unreadable exception count reads as zero, not as an edit.
        if (ProjectDataReader.Safe(() => (int)cal.Exceptions.Count, 0) > 0) return true; // any exception is an override
        foreach (var (index, dayName) in CalendarRead.Days)
        {
            var baseDay = baseDto.Days?.FirstOrDefault(d => d.Day == dayName);
            // The per-day entry wins; the WorkingDays list is used only when the base has no entry
            // for that day.
            bool baseWorking = baseDay?.Working
                ?? baseDto.WorkingDays.Contains(dayName, StringComparer.OrdinalIgnoreCase);
            // An unreadable weekday flag falls back to the base value, so it never counts as an
            // edit on its own.
            bool working = ProjectDataReader.Safe(() => (bool)cal.WeekDays[index].Working, baseWorking);
            if (working != baseWorking) return true;
            if (working)
            {
                string? shift = ProjectDataReader.SafeText(() => CalendarRead.FirstShift(cal.WeekDays[index]));
                string? baseShift = baseDay != null ? baseDay.Shifts.FirstOrDefault() : null;
                // An unreadable shift on either side is not counted as an edit; only two known,
                // differing first shifts are.
                if (shift != null && baseShift != null && shift != baseShift) return true;
            }
        }
        return false;
    }
}
