using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>tasks.delete</c>: deletes each targeted uid, highest current ID first. A summary row counts
/// the row itself plus its subtree rows in <see cref="TasksDeleteResult.DeletedCount"/>.
/// </summary>
internal sealed class TasksDeleteHandler : VerbHandler<TasksDeletePayload, TasksDeleteResult>
{
    /// <summary>
    /// Lookups, name checks and row counts all happen before the write region opens. Only tasks
    /// that pass every check are deleted.
    /// </summary>
    protected override TasksDeleteResult Run(MspSession session, TasksDeletePayload payload)
    {
        var project = session.RequireProject();

        var failed = new List<ItemError>();
        var valid = new List<(int Uid, Task Task, int Id, int RowCount)>();
        for (int i = 0; i < payload.Uids.Count; i++)
        {
            int uid = payload.Uids[i];
            var task = WriteSupport.TryTask(project, uid);
            if (Object.ReferenceEquals(task, null))
            {
                failed.Add(WriteSupport.NotFoundError(uid, "task"));
                continue;
            }
            // expectName, when present, must equal the task's current name.
            string? expect = payload.ExpectNames is null || i >= payload.ExpectNames.Count ? null : payload.ExpectNames[i];
            // ExpectNames lines up with Uids by index. A null list, or one shorter than Uids,
            // means the remaining uids are deleted without a name check.
            var mismatch = WriteSupport.CheckExpectName(uid, expect, () => task.Name);
            if (!Object.ReferenceEquals(mismatch, null))
            {
                failed.Add(mismatch);
                continue;
            }
            try
            {
                // The ID is captured before anything is deleted. It drives the delete order below.
                int id = task.ID;
                int rowCount = 1;
                if (ProjectDataReader.Safe(() => Convert.ToBoolean(task.Summary), false))
                {
                    short level = task.OutlineLevel;
                    // The subtree span is added on top of the row itself. For example, a summary
                    // at ID 10 whose subtree ends on row 14 counts 1 + 4 = 5 rows.
                    rowCount += WriteSupport.LastSubtreeRow(project, id, level) - id;
                }
                valid.Add((uid, task, id, rowCount));
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(WriteSupport.ItemFailed(uid, ex)); }
        }

        // Highest ID first, so deleting a row never shifts a row still waiting to be deleted.
        int succeeded = 0;
        int deletedCount = 0;
        // One bracketed write region, labeled with payload.UndoLabel; disposed even when an
        // exception escapes the loop.
        using var writeScope = WriteSupport.OpenScope(session, payload.UndoLabel);
        foreach (var (uid, task, _, rowCount) in valid.OrderByDescending(t => t.Id))
        {
            try
            {
                task.Delete();
                // Succeeded counts deleted uids. DeletedCount counts rows, including the subtrees
                // of summaries.
                succeeded++;
                deletedCount += rowCount;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(WriteSupport.ItemFailed(uid, ex)); }
        }

        return new TasksDeleteResult
        {
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            DeletedCount = deletedCount,
        };
    }

}
