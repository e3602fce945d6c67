using Microsoft.Office.Interop.MSProject;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// An outline index: plain in-memory mirrors of the outline sequence (UniqueID and outline level
/// per task row) and a UniqueID→row map, so a verb resolves a task's row and "the subtree of this
/// task" without walking Task.OutlineLevel through COM per step.
///
/// Built lazily on first use and dropped by Invalidate; the next lookup rebuilds it. Builds and
/// BuildMs record how often it was built and how long the builds took in total.
/// </summary>
internal sealed class OutlineIndex
{
    // A plain in-memory snapshot: no COM object is retained, and Scope identifies what it was
    // built for.
    private string _scope;

    // Row r (1-based, as in the project) is stored at index r - 1.
    private List<(int Uid, int Level)>? _rows;
    /// <summary>
    /// Placeholder rows (0, 0) are only in _rows. If two rows report the same uid, the later row
    /// wins.
    /// </summary>
    private Dictionary<int, int>? _rowOfUid;

    public OutlineIndex(string scope) => _scope = scope;

    public string Scope => _scope;

    public int Builds { get; private set; }

    public long BuildMs { get; private set; }

    /// <summary>True when this index was built for the given scope (compared case-insensitively).</summary>
    public bool Owns(string forScope) => string.Equals(_scope, forScope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears only the snapshot. Builds and BuildMs keep counting across rebuilds.
    /// </summary>
    public void Invalidate()
    {
        _rows = null;
        _rowOfUid = null;
    }

    public bool TryLocate(Project project, int uid, out int row, out int level)
    {
        EnsureBuilt(project);
        if (_rowOfUid!.TryGetValue(uid, out row))
        {
            level = _rows![row - 1].Level;                      // safegate-allow: _rows built just above
            return true;
        }
        level = 0;
        return false;
    }

    /// <summary>Last row belonging to the task at <paramref name="row"/>'s collapsed-or-expanded
    /// subtree — the last following row whose level is deeper than the subject's, or the subject's own
    /// row for a leaf.</summary>
    public int LastSubtreeRow(Project project, int row, int level)
    {
        EnsureBuilt(project);
        // Placeholder rows have level 0, so the scan also stops at any blank row. For levels
        // [1,2,3,2,1], row 1 gives 4; a leaf returns its own row.
        int last = row;
        for (int r = row + 1; r <= _rows!.Count; r++)            // safegate-allow: built by EnsureBuilt
        {
            if (_rows[r - 1].Level <= level)                     // safegate-allow: built by EnsureBuilt
            {
                break;
            }
            last = r;
        }
        return last;
    }

    /// <summary>Account for a row/uid this verb just inserted or rebound, so its own re-find
    /// doesn't need a rebuild. The caller passes the 1-based row the new entry now occupies (or
    /// null to append it at the end) and the resolved uid. Does nothing when the index is not built.</summary>
    public void Inserted(int? row, int uid, int level)
    {
        if (_rows is null || _rowOfUid is null)
        {
            return;
        }
        // The row is clamped to 1..Count+1. With 10 rows, 15 appends at 11 and 0 inserts at 1.
        int at = row is { } given
            ? Math.Clamp(given, 1, _rows.Count + 1)
            : _rows.Count + 1;
        _rows.Insert(at - 1, (uid, level));
        // After the insert, at == Count means it was appended and no existing row moved, so only
        // the new uid needs mapping.
        if (at == _rows.Count)
        {
            _rowOfUid[uid] = at;
            return;
        }
        // An insert in the middle shifts the rows below it down; re-index every Uid > 0 at its
        // current position so the uid→row map matches the shifted rows.
        _rowOfUid.Clear();
        for (int r = 0; r < _rows.Count; r++)
        {
            if (_rows[r].Uid != 0)                               // safegate-allow: loop bound
            {
                _rowOfUid[_rows[r].Uid] = r + 1;
            }
        }
    }

    public int Count => _rows?.Count ?? 0;

    private void EnsureBuilt(Project project)
    {
        if (_rows is not null)
        {
            return;
        }
        long started = Environment.TickCount64;
        List<(int, int)> rows = new();
        Dictionary<int, int> rowOfUid = new();
        int count;
        try { count = project.Tasks.Count; }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { count = 0; }
        for (int row = 1; row <= count; row++)                   // safegate-allow: bounded by project.Tasks.Count
        {
            Task? task;
            try { task = project.Tasks.get_Item(row); }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch { task = null; }
            if (task is null)
            {
                rows.Add((0, 0));                                // blank or unreadable row keeps its position
                continue;
            }
            int uid;
            int level;
            try
            {
                uid = task.UniqueID;
                level = task.OutlineLevel;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch
            {
                // A task whose UniqueID or OutlineLevel cannot be read becomes a placeholder, so
                // later rows keep their positions.
                rows.Add((0, 0));
                continue;
            }
            rows.Add((uid, level));
            rowOfUid[uid] = row;
        }
        // Both fields are set only after the loop. A lost server mid-build leaves the index
        // unbuilt, and the next lookup retries.
        _rows = rows;
        _rowOfUid = rowOfUid;
        Builds++;
        BuildMs += Environment.TickCount64 - started;
    }
}
