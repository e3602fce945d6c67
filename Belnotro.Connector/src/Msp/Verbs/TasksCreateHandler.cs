using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>tasks.create</c>. An item is placed as the last child of <c>childOfUid</c> (after its whole
/// subtree, one level deeper), as the first child of <c>firstChildOfUid</c> (right after that row,
/// one level deeper), after the whole subtree of <c>afterUid</c> at that task's level, or appended
/// when none of them is given.
/// </summary>
internal sealed class TasksCreateHandler : VerbHandler<TasksCreatePayload, TasksCreateResult>
{
    protected override TasksCreateResult Run(MspSession session, TasksCreatePayload payload)
    {
        var project = session.RequireProject();

        var warnings = new List<string>();
        // Indexed by input position. A refused or failed item leaves its slot null, so Created
        // stays aligned with payload.Items.
        var slots = new CreatedTask?[payload.Items.Count];
        var positioned = new List<(int Index, int Row, int? Level)>();
        var appended = new List<int>();
        var failed = new List<ItemError>();

        for (int i = 0; i < payload.Items.Count; i++)
        {
            var item = payload.Items[i];
            // Refused before any lookup. Uid is 0 because no task exists yet to point at.
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                failed.Add(new ItemError { Uid = 0, Code = "refused", Message = "task name is required" });
                continue;
            }

            // Only the first placement field that is set is used: childOfUid, then
            // firstChildOfUid, then afterUid. Any others on the item are ignored.
            if (item.ChildOfUid is int childOfUid)
            {
                if (!WriteSupport.TryLocate(session, project, childOfUid, out int targetRow, out int targetOutline))
                {
                    failed.Add(WriteSupport.NotFoundError(childOfUid, "childOfUid task"));
                    continue;
                }
                // Position after the WHOLE subtree of the target, one level deeper, so the new task
                // becomes its last child (never its sibling).
                int lastSubtreeRow = WriteSupport.LastSubtreeRow(session, project, targetRow, targetOutline);
                // For example, a target on row 5 at level 2 whose subtree ends on row 8 gives an
                // insert at row 9, level 3.
                positioned.Add((i, lastSubtreeRow + 1, targetOutline + 1));
                continue;
            }

            if (item.FirstChildOfUid is int firstChildOfUid)
            {
                // The target's own children are not looked at, so the new row goes in above any
                // existing ones.
                if (!WriteSupport.TryLocate(session, project, firstChildOfUid, out int parentRowNoChildren, out int targetOutlineNoChildren))
                {
                    failed.Add(WriteSupport.NotFoundError(firstChildOfUid, "firstChildOfUid task"));
                    continue;
                }
                // Right after the container's own row, one level deeper.
                positioned.Add((i, parentRowNoChildren + 1, targetOutlineNoChildren + 1));
                continue;
            }

            if (item.AfterUid is int afterUid)
            {
                if (!WriteSupport.TryLocate(session, project, afterUid, out int afterRow, out int afterOutline))
                {
                    failed.Add(WriteSupport.NotFoundError(afterUid, "afterUid task"));
                    continue;
                }
                int lastSubtreeRow = WriteSupport.LastSubtreeRow(session, project, afterRow, afterOutline);
                // Same level as the anchor. An anchor on row 4 at level 2 whose subtree ends on
                // row 7 gives an insert at row 8, level 2.
                positioned.Add((i, lastSubtreeRow + 1, afterOutline));
                continue;
            }

            appended.Add(i);
        }

        int succeeded = 0;
        // All positioned inserts run FIRST, in descending row order. Inserting at row N only shifts
        // rows after N, so no insertion ever targets a row number invalidated by a previous
        // insertion, regardless of the order callers listed the items in.
        // One bracketed write region for the whole batch, labeled with payload.UndoLabel; disposed
        // even when an exception escapes partway through.
        using var writeScope = WriteSupport.OpenScope(session, payload.UndoLabel);

        // Items that share a row are inserted from the highest input index down. Each later insert
        // pushes the earlier one down, so they end up in input order. For example, items 1 and 3
        // both at row 9: 3 goes in first, then 1 takes row 9 and 3 moves to 10.
        var ordered = positioned.OrderByDescending(p => p.Row).ThenByDescending(p => p.Index);
        foreach (var (index, row, outlineLevel) in ordered)
        {
            var item = payload.Items[index];
            try
            {
                slots[index] = InsertOne(project, item, row, outlineLevel);
                succeeded++;
                // Every positioned entry carries a level, so the fallback of 1 never applies here.
                WriteSupport.Inserted(session, slots[index]!.Id, slots[index]!.Uid, outlineLevel ?? 1);
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(new ItemError { Uid = (item.ChildOfUid ?? item.AfterUid) ?? 0, Code = "com-error", Message = $"creating \"{item.Name}\": {ex.Message}" }); }
        }

        // Plain appends ride the SAME region, after the positioned ones.
        foreach (int index in appended)
        {
            var item = payload.Items[index];
            try
            {
                // Appends go to the end of the schedule in input order. They shift no row that a
                // positioned insert used.
                slots[index] = InsertOne(project, item, row: null, outlineLevel: 1);
                succeeded++;
                WriteSupport.Inserted(session, slots[index]!.Id, slots[index]!.Uid, 1);
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { failed.Add(new ItemError { Uid = 0, Code = "com-error", Message = $"creating \"{item.Name}\": {ex.Message}" }); }
        }

        return new TasksCreateResult
        {
            Created = slots,
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
        };
    }

    /// <summary>
    /// Inserts at <paramref name="row"/> or appends when it is null, sets the outline level when given,
    /// then applies the overrides in order: manual → duration → milestone → notes → text[].
    /// Returns the new task's identity.
    /// </summary>
    private static CreatedTask InsertOne(Project project, TaskCreateItem item, int? row, int? outlineLevel)
    {
        // Adding at a row pushes that row and everything below it down by one.
        Task task = row.HasValue
            ? project.Tasks.Add(item.Name, row.Value)
            : project.Tasks.Add(item.Name);

        if (outlineLevel.HasValue)
        {
            // Set right after insertion, before any field override is written.
            task.OutlineLevel = (short)outlineLevel.Value;
        }

        // The order matters. Manual is set first so the duration below is applied under the task's
        // final scheduling mode.
        if (!Object.ReferenceEquals(item.Manual, null))
        {
            task.Manual = item.Manual.Value;
        }
        if (!Object.ReferenceEquals(item.DurationMinutes, null))
        {
            // When DurationElapsed is absent, the duration is set as non-elapsed.
            TaskFields.SetDuration(task, item.DurationMinutes.Value, item.DurationElapsed ?? false);
        }
        if (!Object.ReferenceEquals(item.Milestone, null))
        {
            task.Milestone = item.Milestone.Value;
        }
        if (!Object.ReferenceEquals(item.Notes, null))
        {
            task.Notes = item.Notes;
        }
        if (!Object.ReferenceEquals(item.Text, null))
        {
            foreach (var tv in item.Text)
            {
                TaskFields.SetText(task, tv.Index, tv.Value);
            }
        }

        // The ID is read after every write, so it is the row the task occupies once this item has
        // finished.
        return new CreatedTask { Name = item.Name, Uid = task.UniqueID, Id = task.ID };
    }
}
