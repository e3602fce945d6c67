using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Shared reader of MS Project's TIMELINE view. The elements are reached by walking the strip with the selection cursor, which is what
/// <see cref="Walk"/> does; the Timeline object's BarCount is read by late binding.
/// </summary>
internal static class TimelineWalk
{
    public const string ViewName = "Timeline";

    /// <summary>
    /// Selects the Timeline as the active view (restored in the finally), moves to its first cell, and visits each selected element's ID in
    /// timeline move order (right first, then down a row at a time from the first row) until <paramref name="visit"/> returns false or the strip
    /// end is reached (the same selection twice, or four rows of nothing).
    /// </summary>
    /// <returns>The rows visited and the Timeline's bar count (null when BarCount is unavailable).</returns>
    public static (int Visited, int? BarCount) Walk(MspSession session, Func<int, bool> visit, List<string> warnings)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        string? restore = null;
        // If the view cannot be read, restore stays null and the finally leaves whatever view is
        // active.
        try { restore = project.CurrentView; } catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; } catch { }
        var visited = 0;
        int? bars = null;
        try
        {
            // When the Timeline is already active, it is neither applied here nor restored in the
            // finally.
            if (!string.Equals(restore, ViewName, StringComparison.OrdinalIgnoreCase))
                ((_MSProject)app).ViewApply(ViewName);
            // Read after the view switch. A failure yields null and a warning, and the walk
            // continues.
            bars = BarCount(project, warnings);
            ((_MSProject)app).SelectBeginning();
            var seenRow = new HashSet<int>();
            var emptyRows = 0;
            var more = true;
            // At most 24 rows are walked. Four consecutive rows with no selection end the walk.
            for (var row = 0; row < 24 && more && emptyRows < 4; row++)
            {
                ((_MSProject)app).SelectCellDown(); // lands on a row's first element after a SelectBeginning
                var rowUid = SelectedUid(app);
                if (rowUid == null) { emptyRows++; continue; }
                emptyRows = 0;
                if (!seenRow.Add(rowUid.Value))
                    break; // already visited rows ahead: SelectCellDown stopped moving
                visited++;
                var uid = rowUid;
                // Caps one row at 1000 elements in case the cursor keeps reporting new IDs.
                for (var col = 0; col < 1000; col++)
                {
                    // Each element is visited before the cursor moves on. Returning false stops
                    // both loops.
                    if (!visit(uid!.Value)) { more = false; break; }
                    var prevUid = uid;
                    ((_MSProject)app).SelectCellRight();
                    uid = SelectedUid(app);
                    if (uid == null || uid == rowUid || uid == prevUid) break; // off the row's right end (and no blind advance when the cursor did not move)
                }
            }
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (VerbException) { throw; }
        catch (Exception ex) { throw new VerbException("refused", $"walking the Timeline: {ex.Message.Split('\n')[0]}"); }
        finally
        {
            // Restores only a view this method replaced. A failure becomes a warning so it cannot
            // hide an exception from the walk.
            if (restore != null && !string.Equals(restore, ViewName, StringComparison.OrdinalIgnoreCase))
                try { ((_MSProject)app).ViewApply(restore); } catch { warnings.Add($"the view could not be put back to \"{restore}\""); }
        }
        return (visited, bars);
    }

    /// <summary>The Timeline object's BarCount, read by late binding; null (with a warning) when it is unavailable.</summary>
    public static int? BarCount(Microsoft.Office.Interop.MSProject.Project project, List<string> warnings)
    {
        try
        {
            object dp = project;
            // The project property read here has the same name as the view.
            object? timeline = dp.GetType().InvokeMember(ViewName, BindingFlags.GetProperty, null, dp, null);
            if (timeline == null) { warnings.Add("bar count: the project has no Timeline object"); return null; }
            var count = timeline.GetType().InvokeMember("BarCount", BindingFlags.GetProperty, null, timeline, null);
            return count == null ? null : Convert.ToInt32(count);
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception ex) { warnings.Add($"bar count: {(ex.InnerException ?? ex).Message.Split('\n')[0]}"); return null; }
    }

    private static int? SelectedUid(Microsoft.Office.Interop.MSProject.Application app)
    {
        try
        {
            var tasks = app.ActiveSelection?.Tasks;
            if (tasks == null || tasks.Count < 1) return null;
            // Tasks is 1-based. Only the first selected task's UniqueID is used.
            return tasks.get_Item(1)?.UniqueID;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }
    }
}
