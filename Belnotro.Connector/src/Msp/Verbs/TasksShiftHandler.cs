/*
 * Shifts a set of tasks by a signed number of days using MS Project's TaskMove, which acts on the
 * current row selection. It first snapshots each known task's name and start, and it refuses the
 * whole request if any task already has an actual start. Inside an undo scope, RowSelect.Select
 * selects the rows and returns the uids it used, and TaskMove then moves them. Afterwards it
 * compares each returned uid's start with the snapshot. Tasks that did not move become warnings
 * rather than results. Tasks that moved but now carry constraint type 4 while not manually
 * scheduled get a warning too.
 */
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>tasks.shift</c> — move tasks earlier or later by a number of days.
/// </summary>
internal sealed class TasksShiftHandler
    : VerbHandler<TasksShiftPayload, TasksShiftResult>
{
    protected override TasksShiftResult Run(MspSession session, TasksShiftPayload payload)
    {
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project project = session.RequireProject();

        // An empty uid list or a zero day count is rejected before anything is read or written.
        if (payload.Uids.Count == 0)
            throw new VerbException("bad-payload", "uids is required");
        if (payload.Days == 0)
            throw new VerbException("bad-payload", "days must be non-zero");

        var warnings = new List<string>();
        // Working days are used unless the payload explicitly sends false.
        bool workingDays = payload.WorkingDays ?? true;

        // What each task looked like before. MS Project's own shift can leave a task untouched
        // without saying so, and it leaves any task whose actual work has begun alone. Both are
        // checked here rather than reported as an apparent success.
        var before = new Dictionary<int, (string Name, DateTime? Start)>();
        var started = new List<string>();
        foreach (int uid in payload.Uids)
        {
            // Uids that resolve to no task are skipped silently here and get no snapshot entry.
            if (WriteSupport.TryTask(project, uid) is not { } t) continue;
            before[uid] = (ProjectDataReader.Safe(() => t.Name, "") ?? "", ProjectDataReader.SafeDate(() => t.Start));
            if (ProjectDataReader.SafeDate(() => t.ActualStart) is not null)
                started.Add($"uid {uid} \"{before[uid].Name}\"");
        }

        // The refusal comes before any write scope opens, so nothing changes. The message names at
        // most ten tasks; with 13 started tasks it lists ten and then " and 3 more".
        if (started.Count > 0)
            throw new VerbException("refused",
                "MS Project does not move a task that has started, so nothing was moved. " +
                $"Started: {string.Join(", ", started.Take(10))}" +
                (started.Count > 10 ? $" and {started.Count - 10} more" : "") +
                ". Leave these out of the move.");

        List<int> realUids;
        using (WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            // TaskMove acts on the selection, so selecting must happen inside the scope and before
            // the move. The uids returned here, not payload.Uids, drive the read-back below.
            realUids = RowSelect.Select(app, project, payload.Uids, warnings, "shift");
            bool moved;
            try
            {
                // The sign of Days becomes the direction and its magnitude the distance. For
                // example, Days = -3 passes false and 3.
                object result = app.TaskMove(payload.Days > 0, workingDays, Math.Abs(payload.Days));
                moved = result is not bool b || b;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new VerbException("connector-error",
                    "MS Project refused the move: " + ex.Message.Split('\n')[0] +
                    " A move needs a task view in front, such as the Gantt Chart.");
            }

            if (!moved)
                throw new VerbException("connector-error",
                    "MS Project reported the move did not complete.");
        }

        // The new starts are read back after the scope has closed.
        var rows = new List<ShiftedTask>();
        foreach (int uid in realUids)
        {
            if (WriteSupport.TryTask(project, uid) is not { } task) continue;
            (string Name, DateTime? Start) was = before.GetValueOrDefault(uid);
            DateTime? start = ProjectDataReader.SafeDate(() => task.Start);

            // An unchanged start, including null before and after, is reported as not moved and
            // left out of the rows.
            if (start == was.Start)
            {
                warnings.Add($"uid {uid}: MS Project left it where it was");
                continue;
            }

            rows.Add(new ShiftedTask
            {
                Uid = uid,
                Name = was.Name ?? "",
                StartBefore = was.Start,
                StartAfter = start,
            });

            // Fallbacks of -1 and false mean an unreadable constraint type or Manual flag
            // suppresses the warning. Manual is read through dynamic and converted with
            // Convert.ToBoolean.
            if (ProjectDataReader.Safe(() => (int)task.ConstraintType, -1) == 4 &&
                !ProjectDataReader.Safe(() => Convert.ToBoolean((object)((dynamic)task).Manual), false))
                warnings.Add($"uid {uid}: now has a start-no-earlier-than constraint");
        }

        session.LogMessage($"shift: {rows.Count} of {realUids.Count} task(s) " +
            $"{(payload.Days > 0 ? "forward" : "back")} {Math.Abs(payload.Days)} " +
            $"{(workingDays ? "working" : "calendar")} day(s).");

        // Succeeded counts only tasks whose start actually changed, which can be fewer than the
        // uids selected.
        return new TasksShiftResult
        {
            Succeeded = rows.Count,
            Days = payload.Days,
            WorkingDays = workingDays,
            Moved = rows,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }
}
