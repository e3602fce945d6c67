
/*
 * Lists the projects in a parsed XER database, newest data date first. Live task counts and root
 * WBS names are first grouped by project id, then each live PROJECT row without an orig_proj_id
 * becomes a P6ProjectInfo.
 */
namespace Belnotro.Protocol.P6;

/// <summary>
/// Builds belnotro <see cref="ProjectModel"/> instances from a parsed P6 XER database.
/// </summary>
public static partial class P6ModelBuilder {
    /// <summary>Base for the UIDs of WBS and expense nodes.</summary>
    public const int WbsUidBase = 1000000000;
    public const int ExpenseUidBase = 1000000000;

    /// <summary>FieldId grouping WBS nodes.</summary>
    public const string WbsFieldId = "p6-wbs";

    /// <summary>P6 <c>cost_type</c>. <see cref="CostAccountFieldId"/> is the cost account.</summary>
    public const string ExpenseCategoryFieldId = "p6-costtype";
    public const string CostAccountFieldId = "p6-account";

    /// <summary>P6 <c>rsrc_type</c>.</summary>
    public const string ResourceTypeFieldId = "p6-rsrc-type";

    public static IReadOnlyList<P6ProjectInfo> Projects(P6Rows rows) {
        // Tasks with a null project id are counted under the empty key, which is also the id given
        // to a project whose proj_id is null.
        var taskCounts = rows.Table("TASK")
            .Where(Live)
            .GroupBy(r => S(r, "proj_id"))
            .ToDictionary(g => g.Key ?? "", g => g.Count());

        // If a project has several flagged nodes, only the first row's name is kept.
        var nodeNames = rows.Table("PROJWBS")
            .Where(r => S(r, "proj_node_flag") == "Y")
            .GroupBy(r => S(r, "proj_id"))
            .ToDictionary(g => g.Key ?? "", g => S(g.First(), "wbs_name"));

        return rows.Table("PROJECT")
            .Where(Live)
            .Where(p => string.IsNullOrEmpty(S(p, "orig_proj_id")))
            .Select(p => {
                var id = S(p, "proj_id") ?? "";
                var shortName = S(p, "proj_short_name") ?? id;
                // Falls back to the short name when the root node name is missing or empty, and
                // the short name itself falls back to the id. For example, id "12" with neither a
                // short name nor a root node gives Name "12".
                var rootName = nodeNames.TryGetValue(id, out var n) && !string.IsNullOrEmpty(n) ? n : shortName;
                return new P6ProjectInfo(
                    ProjIdKey: id,
                    ShortName: shortName,
                    Name: rootName,
                    Guid: S(p, "guid"),
                    DataDate: D(p, "last_recalc_date"),
                    PlanStart: D(p, "plan_start_date"),
                    ScheduledEnd: D(p, "scd_end_date"),
                    TaskCount: taskCounts.GetValueOrDefault(id));
            })
            .OrderByDescending(p => p.DataDate ?? DateTime.MinValue)
            .ToList();
    }
}
