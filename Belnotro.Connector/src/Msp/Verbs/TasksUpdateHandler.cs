using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>tasks.update</c> — patches fields on existing tasks by uid. Only the fields
/// named in each item's <c>set</c> are touched; per-item failures are collected, the rest still apply.
/// </summary>
internal sealed partial class TasksUpdateHandler : VerbHandler<TasksUpdatePayload, TasksUpdateResult>
{
    /// <summary>
    /// Runs in two passes. Lookups and name checks finish before the write region opens, so an item
    /// that fails them is never written and never enters the undo step.
    /// </summary>
    protected override TasksUpdateResult Run(MspSession session, TasksUpdatePayload payload)
    {
        var project = session.RequireProject();

        var failed = new List<ItemError>();
        var warnings = new List<string>();
        var valid = new List<(TaskUpdateItem Item, Task Task)>();

        // Resolve every uid and the expectName guard up-front: only those that pass the
        // check reach the write loop.
        foreach (var item in payload.Items)
        {
            var task = WriteSupport.TryTask(project, item.Uid);
            if (Object.ReferenceEquals(task, null)) { failed.Add(WriteSupport.NotFoundError(item.Uid, "task")); continue; }
            // The name is read through a delegate, so the task's Name is only fetched when the
            // item carries an expectName.
            var mismatch = WriteSupport.CheckExpectName(item.Uid, item.ExpectName, () => task.Name);
            if (!Object.ReferenceEquals(mismatch, null)) { failed.Add(mismatch); continue; }
            valid.Add((item, task));
        }

        int succeeded = 0;
        // One bracketed write region for the whole batch, labeled with payload.UndoLabel.
        // Disposed even when an exception escapes partway through.
        using var writeScope = WriteSupport.OpenScope(session, payload.UndoLabel);
        foreach (var (item, task) in valid)
        {
            try
            {
                // MS Project refuses to set these directly on a summary task; they roll up from
                // children. Refuse explicitly with a reason instead of reporting a success the
                // write didn't honour.
                if (ProjectDataReader.Safe(() => Convert.ToBoolean(task.Summary), false) && SetsSchedulingFields(item.Set))
                {
                    // The whole item is refused, so no other field in the same set is written
                    // either.
                    failed.Add(new ItemError
                    {
                        Uid = item.Uid, Code = "refused",
                        Message = "task is a summary - duration/work/start/finish/percent/actuals roll up from children and cannot be set",
                    });
                    continue;
                }

                // ApplyFields can add warnings and the item still counts as succeeded. Only an
                // exception turns it into a failure.
                ApplyFields(session, task, item.Uid, item.Set, warnings);
                succeeded++;
            }
            // The server being gone is a transport failure, never an item error: rethrow to the Dispatcher.
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(WriteSupport.ItemFailed(item.Uid, ex)); }
        }

        return new TasksUpdateResult
        {
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
        };
    }

    // The fields MS Project computes from the schedule and refuses to let us set on a task that has
    // children. Setting them on a summary must be refused up-front rather than half-applied.
    private static bool SetsSchedulingFields(TaskSetFields set) =>
        set.DurationMinutes.HasValue || set.WorkMinutes.HasValue || set.Start.HasValue ||
        set.Finish.HasValue || set.PercentComplete.HasValue || set.ActualStart.HasValue ||
        set.ActualFinish.HasValue;
}
