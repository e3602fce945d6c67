/*
 * Turns the rows of a P6 export into one MspdiDocument for a single project, working through a
 * fixed order of steps. It picks the project, then builds field definitions for WBS, activity
 * codes, resource and project codes, UDFs, expense category, cost account and expense text. Next
 * it lays out the task tree, widens summary dates and remaps relationships. It then builds
 * resources with rate periods, resource assignments, expense cost resources, cost roll-ups and
 * calendars. A BuildScope instance carries the lookup tables, counters and warning list between
 * these steps and the helper methods called on it, so later steps depend on earlier ones having
 * filled that state.
 */
using System.Globalization;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;

namespace Belnotro.Protocol.P6;

/// <summary>
/// Turns one project of a P6 export into an MspdiDocument: WBS and activity codes, resource, project and expense codes and UDFs become fields; relationships, resources, assignments, expenses and calendars are carried over, with a warning for whatever is simplified.
/// </summary>
public static partial class P6ModelBuilder
{
    /// <summary>
    /// When projIdKey is null or empty, the export must hold exactly one candidate project.
    /// Otherwise the first candidate that MatchesProjectKey accepts is used.
    /// </summary>
    public static MspdiDocument Build(P6Rows rows, DateTime today, string projIdKey = null)
    {
        // expense.tu holds the task uid of the expense row being handled in the expense loop near
        // the end.
        var expense = default(ExpenseScope);
        var state = new BuildScope();
        state.projIdKey = projIdKey;
        state.rows = rows;
        state.today = today;
        // Candidates are live PROJECT rows whose orig_proj_id is missing or empty, so a row with
        // that column filled is never chosen as the project itself.
        var candidates = state.rows.Table("PROJECT").Where(Live).Where(p =>
{
    var c = S(p, "orig_proj_id");
    return c == null || c == "";
}).ToList();
        // With a key, the first matching candidate wins. Without one, one candidate is taken as
        // is. Two candidates and no key give null, which leads to the exception below.
        state.proj = state.projIdKey != null && state.projIdKey.Length > 0 ? candidates.FirstOrDefault(state.MatchesProjectKey) : candidates.Count == 1 ? candidates[0] : null;
        if (state.proj == null)
            throw new InvalidOperationException(candidates.Count == 0 ? "no PROJECT rows — not a P6 export?" : $"which project? The file holds {candidates.Count}: {string.Join(", ", Projects(state.rows).Select(p => p.ShortName + " (\"" + p.Name + "\")"))}");
        // pid is compared with pred_proj_id when relationships are read and keys the project-level
        // fields at the end.
        state.pid = S(state.proj, "proj_id");
        state.warnings = [];
        var cals = state.rows.Table("CALENDAR").Where(Live).ToList();
        // Calendars are keyed by clndr_id, with a missing id stored under "". ToDictionary throws
        // if two live calendars share an id.
        state.calById = cals.ToDictionary(r => S(r, "clndr_id") ?? "", r => r);
        state.calNames = [];
        foreach (var r in cals)
            state.calNames[S(r, "clndr_id") ?? ""] = S(r, "clndr_name") ?? "Calendar";
        state.defaultCalId = S(state.proj, "clndr_id") ?? "";
        // Falls back to 8 hours when the project's calendar is unknown or lacks day_hr_cnt. A
        // value of 7.5 later gives HoursPerDay 7.5 and MinutesPerDay 450.
        state.defaultDayHours = !state.calById.TryGetValue(state.defaultCalId, out var defCal) ? 8 : Num(defCal, "day_hr_cnt") ?? 8;
        var wbs = state.rows.Table("PROJWBS").Where(state.IsInProject).ToList();
        _ = wbs.ToDictionary(r => S(r, "wbs_id") ?? "");
        // The WBS row flagged proj_node_flag "Y" stands for the project itself, and its children
        // are the top-level WBS nodes.
        var proj = wbs.FirstOrDefault(r => S(r, "proj_node_flag") == "Y");
        state.projectNodeId = proj == null ? null : S(proj, "wbs_id");
        // Children are grouped by parent_wbs_id and ordered by seq_num (missing counts as 0), then
        // by short name. Rows with no parent fall under the "" key.
        state.childrenOf = wbs.Where(state.IsChildWbs).GroupBy(r => S(r, "parent_wbs_id") ?? "").ToDictionary(g => g.Key, g => g.OrderBy(r => Num(r, "seq_num") ?? 0).ThenBy(r => S(r, "wbs_short_name")).ToList());
        state.wbsPath = [];
        state.wbsValues = [];
        // Fills wbsPath and wbsValues by descending from the top-level nodes. With no project
        // node, the "" key is used, so parentless rows act as roots.
        foreach (var r in state.childrenOf.GetValueOrDefault(state.projectNodeId ?? "") ?? [])
            state.AddWbsValue(r, null);
        // The WBS field is always the first definition, with sequence 0. Every later definition is
        // appended to state.defs after it.
        state.defs = [new() { Id = WbsFieldId, Name = "WBS", Entity = FieldEntity.Task, Type = FieldType.Text, Categorical = true, Values = state.wbsValues, Sequence = 0, Source = new() { Kind = WbsFieldId } }];
        // Activity code types for this project are ordered by seq_num, then by numeric type id.
        // Each becomes a tuple of id, name (default "Code"), sequence as int or null, and parsed
        // scope.
        var actvCodeTypes = state.rows.Table("ACTVTYPE").Where(Live).Where(state.MatchesProject).OrderBy(r => Num(r, "seq_num") ?? 0).ThenBy(r => Num(r, "actv_code_type_id") ?? 0).Select(r => (S(r, "actv_code_type_id") ?? "", S(r, "actv_code_type") ?? "Code", Num(r, "seq_num") is { } q ? (int)q : (int?)null, Scope(S(r, "actv_code_type_scope")))).ToList();
        (var codeValues, state.codeById) = state.CodeTree("ACTVCODE", "actv_code_id", "actv_code_type_id", "short_name", "actv_code_name", "parent_actv_code_id");
        // Per task_id, CodesByType turns that task's TASKACTV rows into its code values.
        state.taskCodes = state.rows.Table("TASKACTV").Where(state.IsInProject).GroupBy(r => S(r, "task_id") ?? "").ToDictionary(g => g.Key, state.CodesByType);
        // Text1 titled "Activity ID" is returned both as NamedCustomFields and as TaskFields.
        List<CustomFieldInfo> udfUses = [new() { Field = "Text1", Title = "Activity ID" }];
        // Each activity code type gets a categorical Task field. A type with no values in the code
        // tree gets an empty list.
        foreach (var (id, ctypeName, seq, ascope) in actvCodeTypes)
            state.defs.Add(new() { Id = CodeFieldId(id), Name = ctypeName, Entity = FieldEntity.Task, Type = FieldType.Text, Categorical = true, Values = codeValues.GetValueOrDefault(id, new List<CodeValue>()), Sequence = seq, Scope = ascope, Source = new() { Kind = "p6-code", Key = id } });
        (var rcatValues, state.rcatById) = state.CodeTree("RCATVAL", "rsrc_catg_id", "rsrc_catg_type_id", "rsrc_catg_short_name", "rsrc_catg_name", "parent_rsrc_catg_id");
        // Resource code types are not filtered by project, so every live type becomes a Resource
        // field.
        var rcatTypes = state.rows.Table("RCATTYPE").Where(Live).OrderBy(r => Num(r, "seq_num") ?? 0).ToList();
        foreach (var r in rcatTypes)
        {
            var t = S(r, "rsrc_catg_type_id") ?? "";
            state.defs.Add(new() { Id = ResourceCodeFieldId(t), Name = S(r, "rsrc_catg_type") ?? "Resource code", Entity = FieldEntity.Resource, Type = FieldType.Text, Categorical = true, Values = rcatValues.GetValueOrDefault(t, new()), Sequence = Num(r, "seq_num") is { } q ? (int)q : null, Source = new() { Kind = "p6-rcat", Key = t } });
        }
        // Added when any RSRC row, live or not, has a non-empty rsrc_type. The three fixed values
        // match the mapping used when resources are built: RT_Labor to Labor, RT_Equip to
        // Nonlabor, RT_Mat to Material.
        if (state.rows.Table("RSRC").Any(r => { var t = S(r, "rsrc_type"); return t != null && t.Length > 0; }))
            state.defs.Add(new() { Id = ResourceTypeFieldId, Name = "Resource Type", Entity = FieldEntity.Resource, Type = FieldType.Text, Categorical = true, Values = [new CodeValue { Code = "Labor", Sequence = 1 }, new CodeValue { Code = "Nonlabor", Sequence = 2 }, new CodeValue { Code = "Material", Sequence = 3 }], Source = new() { Kind = ResourceTypeFieldId } });
        // Resource code assignments are grouped per rsrc_id and turned into field values by
        // ResourceCodeFields.
        var resourceCodes = state.rows.Table("RSRCRCAT").Where(Live).GroupBy(r => S(r, "rsrc_id") ?? "").ToDictionary(g => g.Key, state.ResourceCodeFields);
        (var pcatValues, state.pcatById) = state.CodeTree("PCATVAL", "proj_catg_id", "proj_catg_type_id", "proj_catg_short_name", "proj_catg_name", "parent_proj_catg_id");
        // Project code types follow the same pattern as resource codes but target the Project
        // entity.
        var pcatTypes = state.rows.Table("PCATTYPE").Where(Live).OrderBy(r => Num(r, "seq_num") ?? 0).ToList();
        foreach (var r in pcatTypes)
        {
            var t = S(r, "proj_catg_type_id") ?? "";
            state.defs.Add(new() { Id = ProjectCodeFieldId(t), Name = S(r, "proj_catg_type") ?? "Project code", Entity = FieldEntity.Project, Type = FieldType.Text, Categorical = true, Values = pcatValues.GetValueOrDefault(t, new()), Sequence = Num(r, "seq_num") is { } q ? (int)q : null, Source = new() { Kind = "p6-pcat", Key = t } });
        }
        // Only this project's code assignments with non-empty text are kept. They are attached to
        // the project summary's fields at the end.
        var projectCodeValues = state.rows.Table("PROJPCAT").Where(Live).Where(state.IsInProject).Select(state.ProjectCodeField).Where(v => (v.Text?.Length ?? 0) > 0).ToList();
        // Definitions are keyed by udf_type_id so that value rows below can find their field.
        var udfDefs = new Dictionary<string, FieldDef>();
        // WBS and activity UDFs share the Task entity but not their ids: a WBS row's values are keyed "wbs:" + wbs_id.
        var wbsUdfs = new HashSet<string>();
        // UDF types whose table_name UdfEntity does not map are skipped, and their values are then
        // ignored because udfDefs lacks them.
        foreach (var t in state.rows.Table("UDFTYPE").Where(Live))
        {
            if (UdfEntity(S(t, "table_name")) is not { } entity)
                continue;
            var id = S(t, "udf_type_id") ?? "";
            var def = new FieldDef { Id = UdfFieldId(id), Name = S(t, "udf_type_label") ?? "UDF", Entity = entity, Type = UdfType(S(t, "logical_data_type")), Source = new() { Kind = "p6-udf", Key = id } };
            udfDefs[id] = def;
            // The table name is upper-cased first, so "projwbs" also counts as a WBS UDF.
            if ((S(t, "table_name") ?? "").ToUpperInvariant() == "PROJWBS") wbsUdfs.Add(id);
            state.defs.Add(def);
        }
        state.udfValues = [];
        // Value rows with an unknown type, or for which UdfValue returns null, are dropped.
        // Several values for the same key accumulate in one list.
        foreach (var r in state.rows.Table("UDFVALUE").Where(Live).Where(state.MatchesProject))
            if (udfDefs.TryGetValue(S(r, "udf_type_id") ?? "", out var def) && UdfValue(def, r) is { } fv)
            {
                // A WBS UDF on wbs_id 42 is keyed (Task, "wbs:42"), while an activity UDF on task
                // 42 is keyed (Task, "42"), so the two never mix.
                var key = (def.Entity, (wbsUdfs.Contains(S(r, "udf_type_id") ?? "") ? "wbs:" : "") + (S(r, "fk_id") ?? ""));
                if (!state.udfValues.TryGetValue(key, out var list))
                    state.udfValues[key] = list = [];
                list.Add(fv);
            }
        // These lists are reused for the expense and cost-account field checks and for building
        // expenses and assignments.
        var projectCosts = state.rows.Table("PROJCOST").Where(state.IsInProject).ToList();
        var taskResources = state.rows.Table("TASKRSRC").Where(state.IsInProject).ToList();
        (var costTypeValues, state.costTypeById) = state.CodeTree("COSTTYPE", "cost_type_id", "cost_type_id", "cost_type", "cost_type", "");
        // Cost type values of every type are flattened into one list ordered by sequence, with a
        // missing sequence counting as 0.
        var expenseCategories = costTypeValues.Values.SelectMany(v => v).OrderBy(v => v.Sequence ?? 0).ToList();
        // The category field appears only when some expense has a cost_type_id and at least one
        // cost type exists.
        if (AnyFiled(projectCosts, "cost_type_id") && state.costTypeById.Count > 0)
            state.defs.Add(new() { Id = ExpenseCategoryFieldId, Name = "Expense category", Entity = FieldEntity.Assignment, Type = FieldType.Text, Categorical = true, Values = expenseCategories, Source = new() { Kind = ExpenseCategoryFieldId } });
        // AccountWalk fills these as it descends the account tree from its roots.
        state.acctPath = [];
        state.acctValues = [];
        {
            var accounts = new AccountWalk();
            accounts.state = state;
            var acct = state.rows.Table("ACCOUNT").Where(Live).ToList();
            // Children are grouped by parent_acct_id and ordered by acct_seq_num, then short name.
            // acctIds holds every account id for the walk's use.
            accounts.acctChildren = acct.GroupBy(r => S(r, "parent_acct_id") ?? "").ToDictionary(g => g.Key, g => g.OrderBy(r => Num(r, "acct_seq_num") ?? 0).ThenBy(r => S(r, "acct_short_name")).ToList());
            accounts.acctIds = acct.Select(r => S(r, "acct_id") ?? "").ToHashSet();
            foreach (var r in acct.Where(accounts.IsRoot).OrderBy(r => Num(r, "acct_seq_num") ?? 0))
                accounts.Add(r, null);
            // The cost account field needs both an account reference on some expense or assignment
            // and at least one account value.
            if ((AnyFiled(projectCosts, "acct_id") || AnyFiled(taskResources, "acct_id")) && state.acctValues.Count > 0)
                state.defs.Add(new() { Id = CostAccountFieldId, Name = "Cost account", Entity = FieldEntity.Assignment, Type = FieldType.Text, Categorical = true, Values = state.acctValues, Source = new() { Kind = CostAccountFieldId } });
            // Each of the three expense text columns becomes an Assignment field only when some
            // expense fills it.
            foreach (var (c, nm) in new (string, string)[] { ("po_number", "PO number"), ("vendor_name", "Vendor"), ("cost_descr", "Expense description") })
                if (AnyFiled(projectCosts, c))
                    state.defs.Add(new() { Id = ExpenseFieldId(c), Name = nm, Entity = FieldEntity.Assignment, Type = FieldType.Text, Source = new() { Kind = "p6-expense", Key = c } });
            {
                // basisId is read by IsBasisProject. Because OrderByDescending puts true first,
                // the basis project is preferred among live copies of this project.
                state.basisId = S(state.proj, "sum_base_proj_id");
                var @base = state.rows.Table("PROJECT").Where(Live).Where(state.IsCopyOfProject).OrderByDescending(state.IsBasisProject).FirstOrDefault();
                state.baselineByCode = [];
                if (@base != null)
                {
                    var bpid = S(@base, "proj_id");
                    // For each baseline activity with a task_code, start is actual, else early,
                    // else target; finish follows the same order; duration comes from
                    // target_drtn_hr_cnt. A repeated code overwrites the earlier entry.
                    foreach (var r in state.rows.Table("TASK").Where(r => S(r, "proj_id") == bpid && Live(r)))
                    {
                        var code = S(r, "task_code");
                        if (code != null && code.Length > 0)
                            state.baselineByCode[code] = (D(r, "act_start_date") ?? D(r, "early_start_date") ?? D(r, "target_start_date"), D(r, "act_end_date") ?? D(r, "early_end_date") ?? D(r, "target_end_date"), Minutes(Num(r, "target_drtn_hr_cnt")));
                    }
                }
                var tasks = state.rows.Table("TASK").Where(state.IsInProject).ToList();
                // Activities are grouped by wbs_id and kept in task_code order within each group.
                state.tasksByWbs = tasks.GroupBy(r => S(r, "wbs_id") ?? "").ToDictionary(g => g.Key, g => g.OrderBy(r => S(r, "task_code")).ToList());
                state.tasks = [];
                // The uid counter starts at 1. The counters reset here are raised while tasks are
                // added and turned into warnings below.
                state.id = 1;
                state.loeCount = 0;
                state.mandatoryCount = 0;
                state.secondConstraints = 0;
                state.unknownConstraints = 0;
                state.folded = [];
                state.foldedDone = [];
                // Holds task ids that have a resource assignment in this project or any PROJCOST
                // row naming a task.
                state.assigned = state.rows.Table("TASKRSRC").Where(state.IsInProject).Where(r => S(r, "rsrc_id") != null).Select(r => S(r, "task_id") ?? "").Concat(state.rows.Table("PROJCOST").Where(r => { var t = S(r, "task_id"); return t != null && t.Length > 0; }).Select(r => S(r, "task_id") ?? "")).ToHashSet();
                // Activities attached directly to the project node are placed first at level 1,
                // and only when a project node exists.
                if (proj != null)
                    foreach (var r in state.tasksByWbs.GetValueOrDefault(state.projectNodeId ?? "") ?? new List<Dictionary<string, string>>())
                        state.AddTask(r, 1, null);
                // WBS nodes under the project node follow, each placed with its activities by
                // AddWbs.
                foreach (var r in state.childrenOf.GetValueOrDefault(state.projectNodeId ?? "") ?? new List<Dictionary<string, string>>())
                    state.AddWbs(r, 1, null);
                // seen collects uids of placed non-summary tasks and folded activities. Activities
                // that IsUnseenTask reports as missing from it are then added at level 1 with no
                // parent.
                state.seen = state.tasks.Where(x => !x.Summary).Select(x => x.Uid).Concat(state.folded.Keys).ToHashSet();
                foreach (var r in tasks.Where(state.IsUnseenTask))
                    state.AddTask(r, 1, null);
                // Each warning below appears only when its counter is non-zero.
                if (state.loeCount > 0)
                    state.warnings.Add($"{state.loeCount} level-of-effort activities imported as plain tasks with their own durations: P6 stretches a level-of-effort over the activities it links to, belnotro does not, so their dates and float will differ from P6's");
                if (state.mandatoryCount > 0)
                    state.warnings.Add($"{state.mandatoryCount} activities with a mandatory start or finish imported with a fixed pin on that date (the nearest pin: it holds the date whatever the logic says)");
                if (state.secondConstraints > 0)
                    state.warnings.Add($"{state.secondConstraints} activities carry a secondary constraint: only the primary one is imported, as the activity's pin date");
                if (state.unknownConstraints > 0)
                    state.warnings.Add($"{state.unknownConstraints} activities carry a constraint with no pin equivalent: imported without it");
                // Every non-summary task walks up through all its ancestors, widening each one's
                // earliest start and latest finish. Children spanning days 3 to 10 and days 5 to
                // 20 give their parent and grandparent days 3 to 20.
                var summaryDates = new Dictionary<int, (DateTime? S, DateTime? F)>();
                var parentOf = state.tasks.ToDictionary(t => t.Uid, t => t.ParentUid);
                foreach (var t in state.tasks.Where(t => !t.Summary))
                {
                    // GetValueOrDefault yields null for a root or an unknown uid, which ends the
                    // walk.
                    for (var p = t.ParentUid; p.HasValue; p = parentOf.GetValueOrDefault(p.Value))
                    {
                        var c = summaryDates.GetValueOrDefault(p.Value);
                        summaryDates[p.Value] = (t.Start is { } s && (c.S == null || s < c.S) ? s : c.S, t.Finish is { } f && (c.F == null || f > c.F) ? f : c.F);
                    }
                }
                // Summaries with at least one non-summary descendant take the widened dates, which
                // are null when no descendant has a date. Other summaries keep their own dates.
                for (var i = 0; i < state.tasks.Count; i++)
                    if (state.tasks[i].Summary && summaryDates.TryGetValue(state.tasks[i].Uid, out var d))
                        state.tasks[i] = state.tasks[i] with { Start = d.S, Finish = d.F };
                var links = new List<LinkDto>();
                var fromProject = 0;
                var intoComplete = 0;
                var intoFolded = 0;
                // Relationships are filtered to this project and then remapped around folded
                // activities.
                foreach (var r in state.rows.Table("TASKPRED").Where(state.IsInProject))
                {
                    var pp = S(r, "pred_proj_id");
                    // A predecessor in another project is counted for the warning and skipped.
                    if (pp != null && pp.Length > 0 && pp != state.pid)
                    {
                        fromProject++;
                        continue;
                    }
                    // Rows whose task ids are not integers are skipped without a warning.
                    if (!(int.TryParse(S(r, "pred_task_id"), out var pred) && int.TryParse(S(r, "task_id"), out var succ)))
                        continue;
                    // Any link touching a folded complete activity is dropped entirely.
                    if (state.foldedDone.Contains(pred) || state.foldedDone.Contains(succ))
                    {
                        intoComplete++;
                        continue;
                    }
                    // Each end on a folded open activity moves to its summary's uid, counted once
                    // per end moved.
                    if (state.folded.TryGetValue(pred, out var np))
                    {
                        pred = np;
                        intoFolded++;
                    }
                    if (state.folded.TryGetValue(succ, out var ns))
                    {
                        succ = ns;
                        intoFolded++;
                    }
                    // Drops a link whose ends folded into the same summary, as well as a
                    // self-link.
                    if (pred == succ)
                        continue;
                    // Any pred_type other than PR_SS, PR_FF or PR_SF becomes FS. A missing lag
                    // becomes 0.
                    links.Add(new() { PredUid = pred, SuccUid = succ, Type = S(r, "pred_type") switch { "PR_SS" => LinkType.SS, "PR_FF" => LinkType.FF, "PR_SF" => LinkType.SF, _ => LinkType.FS }, LagMinutes = Minutes(Num(r, "lag_hr_cnt")) ?? 0 });
                }
                if (fromProject > 0)
                    state.warnings.Add($"{fromProject} cross-project relationships dropped (single-project import)");
                if (state.folded.Count > 0)
                    state.warnings.Add($"{state.folded.Count} activities that were their own WBS node folded into the summary (an MS Project import's summary activities; {state.foldedDone.Count} of them complete){(intoComplete > 0 ? $"; {intoComplete} relationships of the complete ones dropped" : "")}{(intoFolded > 0 ? $"; {intoFolded} relationship ends of the open ones moved to the summary" : "")}");
                // Only assignments that name a resource count. IsUsedResource filters the resource
                // list against their ids.
                var usedRsrc = taskResources.Where(r => S(r, "rsrc_id") != null).ToList();
                state.usedRsrc = usedRsrc.Select(r => S(r, "rsrc_id") ?? "").ToHashSet();
                var effort = new Dictionary<string, double>();
                var cost = new Dictionary<string, (DateTime V, double C)>();
                var rates = new Dictionary<string, List<Dictionary<string, string>>>();
                // For each resource, effort keeps the largest max_qty_per_hr across its rate rows.
                // cost keeps whichever row IsPreferredDate favours, with a missing start date
                // counting as DateTime.MinValue. rates collects every row that has cost_per_qty.
                foreach (var r in state.rows.Table("RSRCRATE").Where(Live))
                {
                    var id = S(r, "rsrc_id") ?? "";
                    if (Num(r, "max_qty_per_hr") is { } u)
                        effort[id] = Math.Max(effort.GetValueOrDefault(id), u);
                    if (Num(r, "cost_per_qty") is { } v)
                    {
                        var d = D(r, "start_date") ?? DateTime.MinValue;
                        if (!cost.TryGetValue(id, out var cur) || state.IsPreferredDate(d, cur.V))
                            cost[id] = (d, v);
                        (rates.TryGetValue(id, out var l) ? l : rates[id] = []).Add(r);
                    }
                }
                List<ResourceDto> resources = [];
                var nextResource = 1;
                // Unit labels are keyed by unit_id. The first row of each id wins, using its
                // abbreviation, else its name.
                var byUid = state.rows.Table("UMEASURE").Where(u => S(u, "unit_id") != null).GroupBy(u => S(u, "unit_id")).ToDictionary(g => g.Key, g => S(g.First(), "unit_abbrev") ?? S(g.First(), "unit_name"));
                // Only live resources that are used in this project become resources. Rows with a
                // non-integer rsrc_id are skipped.
                foreach (var r in state.rows.Table("RSRC").Where(Live).Where(state.IsUsedResource))
                {
                    if (!(int.TryParse(S(r, "rsrc_id"), out var uid)))
                        continue;
                    // material is true only for RT_Mat rows. Those become Material resources and are
                    // the only ones given a unit.
                    var material = S(r, "rsrc_type") == "RT_Mat";
                    RateDto std = null, ovt = null;
                    // Overtime applies only when ot_flag is "Y" and the factor is positive. A
                    // standard price of 40 with factor 1.5 gives an overtime rate of 60, rounded
                    // to 4 places away from zero.
                    var ot = S(r, "ot_flag") == "Y" && Num(r, "ot_factor") is { } f && f > 0 ? f : (double?)null;
                    if (cost.TryGetValue(S(r, "rsrc_id") ?? "", out var standardPrice))
                    {
                        std = Rate(standardPrice.C, material);
                        if (ot is { } q)
                            ovt = Rate(Math.Round(standardPrice.C * q, 4, MidpointRounding.AwayFromZero), material);
                    }
                    List<RatePeriodDto> tableSet = null;
                    if (rates.TryGetValue(S(r, "rsrc_id") ?? "", out var sets))
                    {
                        var periods = new List<RatePeriodDto>();
                        foreach (var x in sets.OrderBy(x => D(x, "start_date") ?? DateTime.MinValue))
                            for (var t = 0; t < 5; t++)
                            {
                                var col = t == 0 ? "cost_per_qty" : $"cost_per_qty{t + 1}";
                                if (Num(x, col) is not { } v)
                                    continue;
                                if (t > 0 && v == 0)
                                    continue;
                                periods.Add(new RatePeriodDto
                                {
                                    Table = t,
                                    From = D(x, "start_date") is { Year: > 1984 } l ? l : null,
                                    StandardRate = Rate(v, material),
                                    OvertimeRate = ot is { } q ? Rate(Math.Round(v * q, 4, MidpointRounding.AwayFromZero), material) : null
                                });
                            }
                        // A single period is left out, so StandardRate alone carries that price.
                        if (periods.Count > 1)
                            tableSet = periods;
                    }
                    // Uid keeps the numeric rsrc_id while Id counts up from 1 in output order.
                    // max_qty_per_hr 1.25 gives MaxUnitsPercent 125, and 100 is used when there is
                    // none. Fields merge the resource's codes with its mapped resource type.
                    resources.Add(new ResourceDto
                    {
                        Uid = uid,
                        Id = nextResource++,
                        Name = S(r, "rsrc_name") ?? S(r, "rsrc_short_name") ?? "Resource",
                        Type = material ? ResourceType.Material : ResourceType.Work,
                        Unit = material && S(r, "unit_id") is { } u ? byUid.GetValueOrDefault(u) : null,
                        StandardRate = std,
                        OvertimeRate = ovt,
                        Rates = tableSet,
                        MaxUnitsPercent = effort.TryGetValue(S(r, "rsrc_id") ?? "", out var mx) ? Math.Round(mx * 100, 1, MidpointRounding.AwayFromZero) : 100,
                        Fields = state.FieldsFor(FieldEntity.Resource, S(r, "rsrc_id") ?? "", [resourceCodes.GetValueOrDefault(S(r, "rsrc_id") ?? "", new List<FieldValue>())
                            , S(r, "rsrc_type") switch { "RT_Labor" => new[] { new FieldValue { Field = ResourceTypeFieldId, Text = "Labor" } }, "RT_Equip" => new[] { new FieldValue { Field = ResourceTypeFieldId, Text = "Nonlabor" } }, "RT_Mat" => new[] { new FieldValue { Field = ResourceTypeFieldId, Text = "Material" } }, _ => Array.Empty<FieldValue>() }])
                    });
                }
                var resByUid = resources.ToDictionary(r => r.Uid, r => r.Name);
                // These lookups hold non-summary tasks only, so an assignment on a summary or an
                // unplaced activity is skipped below.
                var taskNames = state.tasks.Where(t => !t.Summary).ToDictionary(t => t.Uid, t => t.Name);
                var taskDates = state.tasks.Where(t => !t.Summary).ToDictionary(t => t.Uid, t => ((DateTime?)t.Start, (DateTime?)t.Finish));
                var taskActuals = state.tasks.Where(t => !t.Summary).ToDictionary(t => t.Uid, t => ((DateTime?)t.ActualStart, (DateTime?)t.ActualFinish));
                var assignments = new List<AssignmentDto>();
                var nextAssignment = 1;
                foreach (var r in usedRsrc)
                {
                    // Skips rows with non-integer ids, a task not placed as a non-summary, or a
                    // resource that was not imported.
                    if (!(int.TryParse(S(r, "task_id"), out var task) && int.TryParse(S(r, "rsrc_id"), out var res)) || !taskNames.ContainsKey(task) || !resByUid.ContainsKey(res))
                        continue;
                    var (ts, tf) = taskDates[task];
                    // Assignment periods are normalised against the task's dates. The task dates
                    // are recorded beside them only when periods remain.
                    var periods = Belnotro.Protocol.Dtos.WorkPeriodRules.Normalise(AssignmentPeriods(r), ts, tf);
                    // The uid falls back to the running counter when taskrsrc_id is not an
                    // integer. target_qty_per_hr 0.5 gives 50 percent. Actual work is regular plus
                    // overtime, or overtime alone when regular is missing. RateTable reads the
                    // number after the twelfth character of rate_type, mapping 2 to 5 onto tables
                    // 1 to 4 and anything else to null.
                    assignments.Add(new AssignmentDto
                    {
                        WorkPeriods = periods,
                        PeriodsTaskStart = periods == null ? (DateTime?)null : ts,
                        PeriodsTaskFinish = periods == null ? (DateTime?)null : tf,
                        AssignmentUid = int.TryParse(S(r, "taskrsrc_id"), out var au) ? au : nextAssignment,
                        TaskUid = task,
                        ResourceUid = res,
                        TaskName = taskNames[task],
                        ResourceName = resByUid[res],
                        UnitsPercent = Math.Round((Num(r, "target_qty_per_hr") ?? 0) * 100, 1, MidpointRounding.AwayFromZero),
                        WorkMinutes = Minutes(Num(r, "target_qty")) ?? 0,
                        ActualWorkMinutes = Num(r, "act_reg_qty") is { } reg ? Minutes(reg + (Num(r, "act_ot_qty") ?? 0)) : Minutes(Num(r, "act_ot_qty")),
                        OvertimeWorkMinutes = Num(r, "act_ot_qty") is { } o && o > 0 ? Minutes(o) : null,
                        RemainingWorkMinutes = Minutes(Num(r, "remain_qty")),
                        CostPerUnit = Num(r, "cost_per_qty"),
                        RateTable = S(r, "rate_type") is { } rt && rt.Length > 12 && int.TryParse(rt.AsSpan(12), out var priceNumber) && priceNumber is >= 2 and <= 5 ? priceNumber - 1 : (int?)null,
                        CostsFromUnits = S(r, "cost_qty_link_flag") switch { "Y" => true, "N" => false, _ => null },
                        Cost = AtCompletion(Num(r, "act_reg_cost") is { } ac ? ac + (Num(r, "act_ot_cost") ?? 0) : Num(r, "act_ot_cost"), Num(r, "remain_cost"), Num(r, "target_cost")),
                        BudgetCost = Num(r, "target_cost"),
                        BudgetEntered = Num(r, "target_cost") is { } ? true : null,
                        ActualCost = Num(r, "act_reg_cost") is { } ac2 ? ac2 + (Num(r, "act_ot_cost") ?? 0) : Num(r, "act_ot_cost"),
                        Fields = state.FieldsFor(FieldEntity.Assignment, S(r, "taskrsrc_id") ?? "", [state.AccountFields(r)]),
                        DoneParts = AssignmentDone(r, taskActuals[task])
                    });
                    // The counter advances for every assignment added, so a fallback uid matches
                    // the assignment's position.
                    nextAssignment++;
                }
                // Fills pctByTask from the placed non-summary tasks, with 0 where no percent is
                // set, before the expense loop calls ExpenseActualCost.
                state.pctByTask = state.tasks.Where(t => !t.Summary).ToDictionary(t => t.Uid, t => t.PercentComplete ?? 0);
                // Project expenses become cost resources, one per distinct expense name, each assigned to its activity with its budget, actual and remaining cost.
                var costResourceByName = new Dictionary<string, ResourceDto>(StringComparer.OrdinalIgnoreCase);
                // An expense needs an integer task id that names a placed non-summary task and an
                // integer cost_item_id. Other rows are skipped but still counted in the warning.
                foreach (var r in projectCosts)
                    if (int.TryParse(S(r, "task_id"), out expense.tu) && taskNames.ContainsKey(expense.tu) && int.TryParse(S(r, "cost_item_id"), out var costItem))
                    {
                        // Names are trimmed, and a blank name becomes "Expense".
                        var name = (S(r, "cost_name") ?? "").Trim();
                        if (name.Length == 0)
                            name = "Expense";
                        // Names compare case-insensitively, so "Freight" and "FREIGHT" share one
                        // cost resource whose uid is ExpenseUidBase plus the first such item's
                        // cost_item_id.
                        if (!costResourceByName.TryGetValue(name, out var resRef))
                        {
                            resRef = new() { Uid = ExpenseUidBase + costItem, Id = nextResource++, Name = name, Type = ResourceType.Cost };
                            costResourceByName[name] = resRef;
                            resources.Add(resRef);
                            resByUid[resRef.Uid] = resRef.Name;
                        }
                        // Each expense becomes its own assignment with zero units and work, and
                        // its uid is ExpenseUidBase plus cost_item_id. cost_load_type CL_Start or
                        // CL_End sets accrual, and other values leave it null.
                        assignments.Add(new AssignmentDto
                        {
                            AssignmentUid = ExpenseUidBase + costItem,
                            TaskUid = expense.tu,
                            ResourceUid = resRef.Uid,
                            TaskName = taskNames[expense.tu],
                            ResourceName = resRef.Name,
                            UnitsPercent = 0,
                            WorkMinutes = 0,
                            Cost = AtCompletion(state.ExpenseActualCost(r, expense.tu), Num(r, "remain_cost"), Num(r, "target_cost")),
                            BudgetCost = Num(r, "target_cost"),
                            BudgetEntered = Num(r, "target_cost") is { } ? true : null,
                            ActualCost = state.ExpenseActualCost(r, expense.tu),
                            CostPerUnit = Num(r, "cost_per_qty"),
                            CostsFromUnits = false,
                            AccrueAt = S(r, "cost_load_type") switch { "CL_Start" => "start", "CL_End" => "end", _ => null },
                            Fields = state.FieldsFor(FieldEntity.Assignment, S(r, "cost_item_id") ?? "", [state.ExpenseFields(r)])
                        });
                    }
                // The count covers every PROJCOST row of the project, including any skipped above.
                if (costResourceByName.Count > 0)
                    state.warnings.Add($"{projectCosts.Count} P6 expenses imported as {costResourceByName.Count} cost resources (one per expense name), each activity assigned its budget and actual cost");
                // Sums at-completion, actual and budget cost per task over assignments that carry
                // at least one of the three. Missing parts count as 0.
                var cplCostSum = new Dictionary<int, (double E, double A, double B)>();
                foreach (var h in assignments)
                {
                    if (h.Cost == null && h.ActualCost == null && h.BudgetCost == null)
                        continue;
                    var acc = cplCostSum.GetValueOrDefault(h.TaskUid);
                    cplCostSum[h.TaskUid] = (acc.E + (h.Cost ?? 0), acc.A + (h.ActualCost ?? 0), acc.B + (h.BudgetCost ?? 0));
                }
                // Iterating a snapshot lets ancestors be added to the dictionary during the loop
                // without being walked again. Cost 100 on task 10, under summary 2 under summary
                // 1, adds 100 to both 2 and 1.
                foreach (var (t, add) in cplCostSum.ToList())
                {
                    var p = parentOf.GetValueOrDefault(t);
                    while (p.HasValue)
                    {
                        var acc = cplCostSum.GetValueOrDefault(p.Value);
                        cplCostSum[p.Value] = (acc.E + add.E, acc.A + add.A, acc.B + add.B);
                        p = parentOf.GetValueOrDefault(p.Value);
                    }
                }
                // Tasks with rolled-up sums get the three costs rounded to 2 places away from
                // zero. Tasks without a sum keep their values.
                for (var i = 0; i < state.tasks.Count; i++)
                    if (cplCostSum.TryGetValue(state.tasks[i].Uid, out var cs))
                        state.tasks[i] = state.tasks[i] with { Cost = Math.Round(cs.E, 2, MidpointRounding.AwayFromZero), ActualCost = Math.Round(cs.A, 2, MidpointRounding.AwayFromZero), BudgetCost = Math.Round(cs.B, 2, MidpointRounding.AwayFromZero) };
                // A calendar counts as used when a task names it or when it is the project's
                // default calendar.
                state.usedCals = state.tasks.Where(t => t.CalendarName != null).Select(t => t.CalendarName).ToHashSet();
                if (state.calNames.TryGetValue(state.defaultCalId, out var pcNm))
                    state.usedCals.Add(pcNm);
                var calendars = new List<CalendarDto>();
                // Used calendars are parsed from clndr_data. An empty week or exception list
                // becomes null, and base_clndr_id is turned into its calendar's name.
                foreach (var r in cals.Where(state.IsUsedCalendar))
                {
                    var (week, exc) = P6ClndrData.Parse(S(r, "clndr_data"));
                    calendars.Add(new CalendarDto
                    {
                        Name = S(r, "clndr_name") ?? "Calendar",
                        WorkingDays = week.Where(d => d.Working).Select(d => d.Day).ToList(),
                        Days = week.Count > 0 ? week : null,
                        Exceptions = exc.Count > 0 ? exc : null,
                        BaseCalendar = S(r, "base_clndr_id") is { Length: > 0 } b ? state.calNames.GetValueOrDefault(b) : null
                    });
                }
                // Name, GUID, plan start, scheduled end and data date come from the Projects(rows)
                // entry for this project.
                var projInfo = Projects(state.rows).First(state.IsThisProject);
                // Percent earning is written as null. Any other method is written as its word.
                var earning = PercentType(S(state.proj, "def_complete_pct_type"));
                // Options always switch on data-date scheduling and use the default calendar's
                // hours per day. The default calendar name fills both CalendarName and
                // ProjectCalendar.
                return new MspdiDocument
                {
                    Project = new ProjectSummaryResult
                    {
                        Name = projInfo.Name,
                        Title = projInfo.Name != projInfo.ShortName ? projInfo.Name : null,
                        FullPath = null,
                        FileId = projInfo.Guid,
                        TaskCount = state.tasks.Count,
                        ResourceCount = resources.Count,
                        ProjectStart = projInfo.PlanStart,
                        ProjectFinish = projInfo.ScheduledEnd,
                        MustFinishBy = D(state.proj, "plan_end_date"),
                        StatusDate = projInfo.DataDate,
                        Options = ScheduleOptions(state.rows, state.proj, state.pid) with { DataDateScheduling = true, HoursPerDay = state.defaultDayHours, CpmRulesVersion = 4, EarningMethod = earning == EarningMethod.Percent ? null : EarningMethods.Word(earning) },
                        CalendarName = state.calNames.GetValueOrDefault(state.defaultCalId),
                        CurrentView = null,
                        Dirty = false,
                        MinutesPerDay = (int)Math.Round(state.defaultDayHours * 60, MidpointRounding.AwayFromZero),
                        NamedCustomFields = udfUses,
                        Fields = state.FieldsFor(FieldEntity.Project, state.pid ?? "", [projectCodeValues])
                    },
                    Tasks = state.tasks,
                    Links = links,
                    Resources = resources,
                    Assignments = assignments,
                    Calendars = calendars,
                    ProjectCalendar = state.calNames.GetValueOrDefault(state.defaultCalId),
                    TaskFields = udfUses,
                    Fields = state.defs,
                    Warnings = state.warnings
                };
            }
        }
    }
}
