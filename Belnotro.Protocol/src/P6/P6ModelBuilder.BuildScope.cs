using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

public static partial class P6ModelBuilder
{
    /// <summary>The state of one <see cref="Build"/>: the chosen project, the lookups built from the export,
    /// and what the walks have produced so far.</summary>
    private sealed partial class BuildScope
    {
        internal P6Rows rows;
        internal DateTime today;
        internal string projIdKey;
        internal Dictionary<string, string> proj;
        internal string pid;
        internal List<string> warnings;

        internal Dictionary<string, Dictionary<string, string>> calById;
        internal Dictionary<string, string> calNames;
        internal string defaultCalId;
        internal double defaultDayHours;

        internal string? projectNodeId;
        internal Dictionary<string, List<Dictionary<string, string>>> childrenOf;
        internal Dictionary<string, string> wbsPath;
        internal List<CodeValue> wbsValues;
        internal List<FieldDef> defs;

        internal Dictionary<string, string> codeById, rcatById, pcatById, costTypeById;
        internal Dictionary<string, Dictionary<string, string>> taskCodes;
        internal Dictionary<(FieldEntity, string), List<FieldValue>> udfValues;
        internal Dictionary<string, string> acctPath;
        internal List<CodeValue> acctValues;

        internal string basisId;
        internal Dictionary<string, (DateTime?, DateTime?, int?)> baselineByCode;
        internal Dictionary<string, List<Dictionary<string, string>>> tasksByWbs;
        internal List<TaskDto> tasks;
        internal int id, loeCount, mandatoryCount, secondConstraints, unknownConstraints;
        /// <summary>Task uid folded into a WBS summary → the summary's uid; the complete ones.</summary>
        internal Dictionary<int, int> folded;
        internal HashSet<int> foldedDone;
        internal HashSet<string> assigned;
        internal HashSet<int> seen;
        internal HashSet<string> usedRsrc;
        internal Dictionary<int, int> pctByTask;
        internal HashSet<string> usedCals;

        internal bool MatchesProjectKey(Dictionary<string, string> p) => S(p, "proj_id") == projIdKey;

        internal bool IsThisProject(P6ProjectInfo p) => p.ProjIdKey == pid;

        /// <summary>Every WBS row but the project node itself.</summary>
        internal bool IsChildWbs(Dictionary<string, string> r) => S(r, "proj_node_flag") != "Y";

        internal static string CodeTypeKey(Dictionary<string, string> r) => S(r, "actv_code_type_id") ?? "";

        internal static bool HasText(FieldValue v) => !string.IsNullOrEmpty(v.Text);

        /// <summary>
        /// A code table as values: per code type, its values in sequence order, each named by its dotted path
        /// of short names through its parents ("A.B" for B under A); and each value id's path.
        /// </summary>
        internal (Dictionary<string, List<CodeValue>> ValuesByType, Dictionary<string, string> PathById) CodeTree(
            string table, string idCol, string typeCol, string shortCol, string nameCol, string parentCol)
        {
            var live = rows.Table(table).Where(Live).ToList();
            var byId = new Dictionary<string, Dictionary<string, string>>();
            foreach (var r in live)
                if (S(r, idCol) is { Length: > 0 } key)
                    byId[key] = r;
            var paths = new Dictionary<string, string>();
            var values = new Dictionary<string, List<CodeValue>>();
            foreach (var r in live.OrderBy(r => Num(r, "seq_num") ?? 0))
            {
                if (S(r, idCol) is not { Length: > 0 } key)
                    continue;
                var path = Path(key);
                var parent = S(r, parentCol) is { Length: > 0 } p && p != key && byId.ContainsKey(p) ? Path(p) : null;
                var type = S(r, typeCol) ?? "";
                if (!values.TryGetValue(type, out var list))
                    values[type] = list = [];
                list.Add(new CodeValue { Code = path, Description = S(r, nameCol), Parent = parent, Sequence = Num(r, "seq_num") is { } q ? (int)q : null });
            }
            return (values, paths);

            // The depth cap stops a parent cycle.
            string Path(string key, int depth = 0)
            {
                if (depth == 0 && paths.TryGetValue(key, out var known))
                    return known;
                var r = byId[key];
                var own = S(r, shortCol) ?? "";
                var path = S(r, parentCol) is { Length: > 0 } p && p != key && byId.ContainsKey(p) && depth < 32
                    ? Path(p, depth + 1) + "." + own
                    : own;
                if (depth == 0)
                    paths[key] = path;
                return path;
            }
        }

        /// <summary>A WBS node and its children as values of the WBS field, by dotted path of short names.</summary>
        internal void AddWbsValue(Dictionary<string, string> r, string? parentPath)
        {
            var wbsId = S(r, "wbs_id") ?? "";
            if (wbsId.Length == 0)
                return;
            var own = S(r, "wbs_short_name") ?? "";
            var path = parentPath == null ? own : parentPath + "." + own;
            wbsPath[wbsId] = path;
            wbsValues.Add(new CodeValue { Code = path, Description = S(r, "wbs_name"), Parent = parentPath, Sequence = Num(r, "seq_num") is { } q ? (int)q : null });
            foreach (var child in childrenOf.GetValueOrDefault(wbsId) ?? [])
                AddWbsValue(child, path);
        }
    }

    /// <summary>The expense being imported: its activity's uid.</summary>
    private struct ExpenseScope
    {
        public int tu;
    }

    /// <summary>The cost account tree walked into the cost account field's values.</summary>
    private sealed class AccountWalk
    {
        internal BuildScope state;
        internal Dictionary<string, List<Dictionary<string, string>>> acctChildren;
        internal HashSet<string> acctIds;

        /// <summary>An account with no parent, or whose parent is not in the file.</summary>
        internal bool IsRoot(Dictionary<string, string> r) =>
            S(r, "parent_acct_id") is not { Length: > 0 } p || !acctIds.Contains(p);

        internal void Add(Dictionary<string, string> r, string? parentPath)
        {
            var acctId = S(r, "acct_id") ?? "";
            if (acctId.Length == 0)
                return;
            var own = S(r, "acct_short_name") ?? "";
            var path = parentPath == null ? own : parentPath + "." + own;
            state.acctPath[acctId] = path;
            state.acctValues.Add(new CodeValue { Code = path, Description = S(r, "acct_name"), Parent = parentPath, Sequence = Num(r, "acct_seq_num") is { } q ? (int)q : null });
            foreach (var child in acctChildren.GetValueOrDefault(acctId) ?? [])
                Add(child, path);
        }
    }
}
