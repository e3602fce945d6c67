using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// tasks.select — replace (default) or extend the active view's selection with the rows of the given task
/// UIDs. Collapsed ancestors are expanded first so the rows exist on screen (see ViewNav), then consecutive
/// row ids are selected as ranges.
internal sealed class TasksSelectHandler : VerbHandler<TasksSelectPayload, TasksSelectResult>
{
    protected override TasksSelectResult Run(MspSession session, TasksSelectPayload payload)
    {
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project proj = session.RequireProject();

        // 1. resolve uids → tasks (drop misses — cross-client races)
        var tasks = new System.Collections.Generic.List<Microsoft.Office.Interop.MSProject.Task>();
        // A sorted set drops duplicate IDs and keeps them ascending, so consecutive rows can merge
        // into ranges.
        var rowIds = new System.Collections.Generic.SortedSet<int>();
        foreach (int uid in payload.Uids)
        {
            Microsoft.Office.Interop.MSProject.Task? t = WriteSupport.TryTask(proj, uid);
            if (t is null) { session.LogMessage($"select: task uid {uid} not found - skipped."); continue; }
            try
            {
                // If reading ID throws, the task goes into neither list.
                rowIds.Add(t.ID);
                tasks.Add(t);
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            { throw; }
            catch (System.Exception ex)
            {
                session.LogMessage($"select: reading task uid {uid} failed ({ex.Message}) - skipped.");
            }
        }
        // Nothing resolved, so no COM call is made and the current selection stays, even in
        // replace mode.
        if (rowIds.Count == 0) return new TasksSelectResult { Selected = 0 };

        // 2. expand collapsed ancestors so the rows exist on screen
        ViewNav.ExpandAncestors(session, tasks);

        // 3. select consecutive id runs of rows; a range that fails is logged and left unselected
        var ranges = new System.Collections.Generic.List<(int start, int count)>();
        foreach (int id in rowIds)
        {
            // Example: IDs 3, 4, 5, 9 give ranges (3, 3) and (9, 1).
            if (ranges.Count > 0 && id == ranges[^1].start + ranges[^1].count)
                ranges[^1] = (ranges[^1].start, ranges[^1].count + 1);
            else ranges.Add((id, 1));
        }

        int selected = 0;
        bool sU = false;
        // sU records whether updating was really switched off, so finally restores only what was
        // changed.
        try { app.ScreenUpdating = false; sU = true; } catch { }
        try
        {
            bool first = true;
            foreach ((int start, int count) in ranges)
            {
                try
                {
                    // The height is the number of extra rows: (3, 3) selects rows 3 to 5. The
                    // first range replaces the selection unless Add is true; every later range
                    // extends it.
                    app.SelectRow(start, false, count - 1, System.Type.Missing, (payload.Add == true) || !first);
                    selected += count;
                }
                catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
                { throw; }
                catch (System.Exception ex)
                {
                    session.LogMessage(
                        $"select: SelectRow({start}, height {count - 1}) failed (0x{ex.HResult:X8} {ex.Message}).");
                }
                first = false;
            }
        }
        finally
        {
            if (sU) { try { app.ScreenUpdating = true; } catch { } }
        }

        // The denominator counts every requested uid, duplicates and misses included.
        session.LogMessage($"select: {selected}/{payload.Uids.Count} row(s) selected.");
        return new TasksSelectResult { Selected = selected };
    }
}
