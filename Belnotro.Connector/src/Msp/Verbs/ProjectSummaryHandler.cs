/*
 * Answers project.summary by reading the active project's identity, counts, dates, current view,
 * unsaved-changes state, named task fields, options and scheduling defaults from the Project COM
 * objects into one result. Each value is read through its own ProjectDataReader call with its own
 * fallback argument, so the reads are independent of one another. The session supplies both the
 * application and the required project, and the file id is copied straight from the session.
 */
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>project.summary</c> — identity, counts and dates of the active project, the
/// current view, the dirty flag, plus the project-level named task fields / options.
/// </summary>
internal sealed class ProjectSummaryHandler : VerbHandler<ProjectSummaryPayload, ProjectSummaryResult>
{
    protected override ProjectSummaryResult Run(
        MspSession session, ProjectSummaryPayload payload)
    {
        // The application object is needed as well as the project, for the active window's view
        // and for the named task fields and options.
        dynamic app = session.TypedApp;
        dynamic project = session.RequireProject();

        // The view name is tried first. When that read yields null, the top pane caption is used
        // instead, and the current view is null only if both reads yield null.
        string? currentView = ProjectDataReader.SafeText(() => app.ActiveWindow.TopPane.View.Name)
                              ?? ProjectDataReader.SafeText(() =>
                                  app.ActiveWindow.TopPane.Caption);

        // Missing Tasks or Resources collections count as 0. Working hours are turned into whole
        // minutes with Math.Round: HoursPerDay 7.5 gives 450 and HoursPerWeek 37.5 gives 2250. If
        // Safe returns its fallback of true for Saved, Dirty reports false.
        return new ProjectSummaryResult
        {
            Name = ProjectDataReader.Safe(() => (string)(project.Name ?? ""), "")!,
            FullPath = ProjectDataReader.SafeText(() => project.FullName),
            FileId = session.FileId,
            TaskCount = ProjectDataReader.Safe(() => (int)(project.Tasks?.Count ?? 0), 0),
            ResourceCount = ProjectDataReader.Safe(() =>
                (int)(project.Resources?.Count ?? 0), 0),
            ProjectStart = ProjectDataReader.SafeDate(() => project.ProjectStart),
            ProjectFinish = ProjectDataReader.SafeDate(() => project.ProjectFinish),
            StatusDate = ProjectDataReader.SafeDate(() => project.StatusDate),
            CalendarName = ProjectDataReader.SafeText(() => project.Calendar?.Name),
            CurrentView = currentView,
            // `project.Saved` is true when there are no unsaved changes.
            Dirty = !ProjectDataReader.Safe(() => (bool)project.Saved, true),
            NamedCustomFields = NullIfEmpty(CustomFields.ReadNamedTaskFields(app)),
            Options = ProjectDataReader.Safe(() =>
                ProjectOptionsHandler.Read(project, app), null),
            Title = ProjectDataReader.SafeText(() => project.Title),
            Manager = ProjectDataReader.SafeText(() => project.Manager),
            Company = ProjectDataReader.SafeText(() => project.Company),
            // Scheduling defaults: direction, and daily/weekly working hours as
            // MINUTES.
            ScheduleFromStart = ProjectDataReader.Safe(() =>
                (bool?)project.ScheduleFromStart, null),
            MinutesPerDay = ProjectDataReader.Safe(() =>
                (int?)Math.Round((double)project.HoursPerDay * 60.0), null),
            MinutesPerWeek = ProjectDataReader.Safe(() =>
                (int?)Math.Round((double)project.HoursPerWeek * 60.0), null),
        };
    }

    /// <summary>
    /// An empty custom field list is reported as null rather than as an empty list.
    /// </summary>
    private static IReadOnlyList<CustomFieldInfo>? NullIfEmpty(
        System.Collections.Generic.List<CustomFieldInfo> fields) =>
        fields.Count > 0 ? fields : null;
}
