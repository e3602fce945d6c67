/*
 * Runs the app's project update up to a date, either across the whole project or only on chosen
 * tasks. The date is the payload's, else the project's status date, else the call is refused. When
 * task uids are given, each is looked up; missing ones become warnings, and the found tasks' row
 * IDs are selected in ascending order. The update then runs with All off, so it acts on that
 * selection. The selection and the update both happen inside a write scope opened with the
 * payload's undo label.
 */
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>project:update — update tasks as scheduled through a date (status data date by default).</summary>
internal sealed class ProjectUpdateHandler : VerbHandler<ProjectUpdatePayload, ProjectUpdateResult>
{
    protected override ProjectUpdateResult Run(MspSession session, ProjectUpdatePayload payload)
    {
        dynamic app = session.TypedApp;
        Project project = session.RequireProject();

        var warnings = new List<string>();
        DateTime date = payload.Date ?? ProjectDataReader.SafeDate(() => project.StatusDate)
            ?? throw new VerbException("refused",
                "no date given and the project has no status date — pass date or set one with project:info");

        // A null Uids list and an empty one both mean the whole project.
        bool whole = payload.Uids is null || payload.Uids.Count == 0;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            if (!whole)
            {
                var ids = new List<int>();            // ID, not UniqueID — the selection is ID-based
                foreach (int uid in payload.Uids!)
                {
                    Microsoft.Office.Interop.MSProject.Task task = WriteSupport.TryTask(project, uid);
                    if (task is null) { warnings.Add($"uid {uid}: not found — skipped"); continue; }
                    ids.Add(task.ID);
                }
                // Refused only when every uid is missing; if some are missing, the rest still go
                // ahead and the misses are listed as warnings.
                if (ids.Count == 0) throw new VerbException("refused", "none of the given uids exist");
                // The first SelectRow passes Add false and every later one passes Add true, so all
                // the rows end up in one selection.
                ids.Sort();
                for (int i = 0; i < ids.Count; i++)
                    app.SelectRow(Row: ids[i], RowRelative: false, Add: i > 0);
            }
            // Action is 1 unless Reschedule is explicitly false.
            app.UpdateProject(All: whole, UpdateDate: date,
                Action: payload.Reschedule != false ? 1 : 0);
        }

        // The task count logged is the number of uids given, skipped ones included.
        session.LogMessage($"update project: {(payload.Reschedule ? "reschedule uncompleted work after" : "update as scheduled through")} {date:yyyy-MM-dd HH:mm} ({(whole ? "whole project" : payload.Uids!.Count + " task(s)")}).");

        return new ProjectUpdateResult
        {
            Date = date,
            Reschedule = payload.Reschedule,
            WholeProject = whole,
            Warnings = warnings.Count > 0 ? warnings : null
        };
    }
}
