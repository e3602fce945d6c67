using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>tasks.indent</c>/<c>tasks.outdent</c> — MS Project's outline indent/outdent on the named
/// tasks, repeated <c>levels</c> times (clamped to 1..20). <paramref name="outdent"/> selects which
/// direction this handler instance runs.
/// </summary>
internal sealed class TasksIndentHandler(bool outdent) : VerbHandler<TasksIndentPayload, TasksIndentResult>
{
    protected override TasksIndentResult Run(MspSession session, TasksIndentPayload payload)
    {
        var project = session.RequireProject();

        var failed = new List<ItemError>();
        var warnings = new List<string>();
        // A missing levels value means 1. Out-of-range values are pulled in, so 0 becomes 1 and 50
        // becomes 20.
        int levels = Math.Clamp(payload.Levels ?? 1, 1, 20);
        // Resolve every uid to its CURRENT ID up front, in input order.
        var rows = new List<(int Uid, Task Task, int Id)>();
        foreach (int uid in payload.Uids)
        {
            var task = WriteSupport.TryTask(project, uid);
            if (Object.ReferenceEquals(task, null)) { failed.Add(WriteSupport.NotFoundError(uid, "task")); continue; }
            try
            {
                // Reading ID can throw. That failure stays with this item and does not stop the
                // rest of the batch.
                rows.Add((uid, task, task.ID));
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(WriteSupport.ItemFailed(uid, ex)); }
        }

        int succeeded = 0;
        // ONE bracketed write region for the whole loop below, labeled with payload.UndoLabel;
        // disposed even when an exception escapes the loop.
        using var writeScope = WriteSupport.OpenScope(session, payload.UndoLabel);
        // Rows are processed in ascending current ID order.
        foreach (var (uid, task, id) in rows.OrderBy(t => t.Id))
        {
            // Each task is handled in order of the ID captured before the loop, not its ID after
            // earlier rows were moved.
            try
            {
                // For an indent, capture the row above's Summary flag before the operation, so a row
                // that the indent turned into a summary can be reported.
                bool? rowAboveBefore = outdent ? null : RowAboveSummary(project, id);

                // One call per level. If a later call throws, the levels already applied stay in
                // place, but the item is reported as failed.
                for (int i = 0; i < levels; i++)
                {
                    if (outdent) task.OutlineOutdent(); else task.OutlineIndent();
                }
                succeeded++;

                // Indenting does not reorder rows, so id still names this task's row. For example,
                // indenting row 7 under a plain row 6 turns row 6 into a summary and triggers this
                // warning.
                if (!outdent && rowAboveBefore == false && RowAboveSummary(project, id) == true)
                {
                    warnings.Add($"indenting uid {uid} made the row above (row {id - 1}) a summary");
                }
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(WriteSupport.ItemFailed(uid, ex)); }
        }

        return new TasksIndentResult
        {
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
        };
    }

    // Reads the Summary flag of the row directly above. Null (rather than guessing) when the row
    // above doesn't exist or can't be read.
    private static bool? RowAboveSummary(Project project, int id)
    {
        // Row 1, and any ID below it, has no row above.
        if (id <= 1) return null;
        try
        {
            Task? above = project.Tasks.get_Item(id - 1);
            // A row that can't be resolved gives null, so no warning is raised for it.
            return Object.ReferenceEquals(above, null) ? null : Convert.ToBoolean(above.Summary);
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }
    }
}
