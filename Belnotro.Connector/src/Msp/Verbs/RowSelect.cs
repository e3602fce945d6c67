using System.Runtime.CompilerServices;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Selects the rows of the given task uids in the hosting application, in ascending row order,
/// via one <c>SelectRow</c> call per row: the first replaces the current selection, the rest add
/// to it. Unknown uids are skipped with a warning; returns the uids that were selected.
/// </summary>
internal static class RowSelect
{
    /// <summary>
    /// The app is late-bound, so SelectRow is resolved at run time, and its named arguments must
    /// match that method's parameter names.
    /// </summary>
    public static List<int> Select(dynamic app, Microsoft.Office.Interop.MSProject.Project project,
        IReadOnlyList<int> uids, List<string> warnings, string what)
    {
        var rows = new List<int>();
        var validUids = new List<int>();
        foreach (int uid in uids)
        {
            var task = WriteSupport.TryTask(project, uid);
            if (task is null)
            {
                warnings.Add($"uid {uid}: not found — skipped");
                continue;
            }
            rows.Add(task.ID);
            validUids.Add(uid);
        }
        // This throws only when every uid is missing, and in that case the current selection is
        // left untouched.
        if (rows.Count == 0)
            throw new Belnotro.Connector.Dispatch.VerbException("refused", $"{what}: none of the given uids exist");
        // Selection runs top to bottom, whatever order the uids arrived in.
        rows.Sort();
        // Absolute row numbers; Add=false for the first (replaces anything already selected),
        // true for the rest.
        for (int i = 0; i < rows.Count; i++)
        {
            app.SelectRow(Row: rows[i], RowRelative: false, Add: i > 0);
        }
        // These are the found uids in input order, not in row order.
        return validUids;
    }
}
