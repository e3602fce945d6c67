using System.Collections.Generic;
using System.Linq;
using Belnotro.Connector.Dispatch;

namespace Belnotro.Connector.Msp.Verbs;

/// Bringing task rows of the active view on screen.
internal static class ViewNav
{
    /// Scroll the active view to the row with the given ID: EditGoTo by ID (then select the row it landed
    /// on), falling back to SelectRow by ID. False when both fail.
    public static bool GotoTaskRow(MspSession session, Microsoft.Office.Interop.MSProject.Application app, int id)
    {
        try
        {
            // Go to the task with this ID in the active view.
            app.EditGoTo(id, System.Type.Missing);
            // Select the row the cursor landed on (offset 0, relative). A failure here is ignored
            // because the scroll already succeeded.
            try { app.SelectRow(0, true, 0, System.Type.Missing, false); } catch { }
            return true;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        { throw; }
        catch (System.Exception ex)
        {
            // Only a lost server is rethrown; any other failure falls through to SelectRow.
            session.LogMessage($"view: EditGoTo(ID: {id}) failed (0x{ex.HResult:X8} {ex.Message}); trying SelectRow.");
        }

        try
        {
            // An absolute row, not relative to the cursor.
            app.SelectRow(id, false, System.Type.Missing, System.Type.Missing, System.Type.Missing);
            return true;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        { throw; }
        catch (System.Exception ex)
        {
            session.LogMessage($"view: SelectRow({id}) failed too (0x{ex.HResult:X8} {ex.Message}).");
            return false;
        }
    }

    /// Expand every summary task above the targets (outermost first, at most 32 levels up) so their rows
    /// exist on screen. Returns the number of summaries expanded.
    public static int ExpandAncestors(MspSession session, IEnumerable<Microsoft.Office.Interop.MSProject.Task> targets)
    {
        // Keyed by UniqueID, so an ancestor shared by several targets is expanded once.
        var summaries = new Dictionary<int, (Microsoft.Office.Interop.MSProject.Task task, int level)>();
        foreach (Microsoft.Office.Interop.MSProject.Task target in targets)
        {
            Microsoft.Office.Interop.MSProject.Task current = target;
            // Bounded at 32 levels. A parent that reports the child's own UniqueID also stops the
            // climb.
            for (int depth = 0; depth < 32; depth++)
            {
                Microsoft.Office.Interop.MSProject.Task parent;
                int uid, level;
                try
                {
                    parent = current.OutlineParent;
                    if (parent is null) break;
                    uid = parent.UniqueID;
                    if (uid == current.UniqueID) break;
                    level = parent.OutlineLevel;
                }
                catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
                { throw; }
                catch { break; }
                summaries[uid] = (parent, level);
                current = parent;
            }
        }

        int expanded = 0;
        // Ascending outline level opens outer summaries before the inner ones under them.
        foreach ((Microsoft.Office.Interop.MSProject.Task summary, int _) in summaries.Values.OrderBy(s => s.level))
        {
            try
            {
                summary.OutlineShowSubTasks();
                expanded++;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            { throw; }
            catch (System.Exception ex)
            {
                // Logged and skipped; the returned count excludes it.
                session.LogMessage($"view: expanding a summary failed (0x{ex.HResult:X8} {ex.Message}).");
            }
        }
        return expanded;
    }
}
