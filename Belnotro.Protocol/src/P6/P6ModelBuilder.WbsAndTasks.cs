/*
 * Turns P6 table rows, each a dictionary keyed by column name, into task DTOs and custom field
 * values for one project inside a shared build scope. AddWbs emits a summary task for a WBS node,
 * folds matching task rows into that summary, passes the other rows to AddTask, then recurses into
 * child WBS nodes. AddTask appends a leaf task and updates the scope's counters for LOE tasks,
 * mandatory constraints, unknown constraints and unsupported second constraints. Both methods
 * append to the shared tasks list and advance the shared id counter, so the order of calls fixes
 * each task's Id. The smaller predicates and field builders filter and decorate other P6 tables
 * using the same lookup dictionaries.
 */
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

public static partial class P6ModelBuilder
{
    private sealed partial class BuildScope
    {
        /// <summary>
        /// A WBS uid is this offset plus the numeric wbs_id, so summaries and tasks share one uid
        /// space; for example, wbs_id 42 becomes uid 1000000042. AddTask skips any task id at or
        /// above this value.
        /// </summary>
        private const int WbsUidOffset = 1_000_000_000;

        /// <summary>
        /// A row with no proj_id counts as a match, so rows that are not tied to a project pass the
        /// filter.
        /// </summary>
        internal bool MatchesProject(Dictionary<string, string> r) =>
            string.IsNullOrEmpty(S(r, "proj_id")) || S(r, "proj_id") == pid;

        /// <summary>
        /// If two rows in the group yield the same CodeTypeKey, ToDictionary throws
        /// ArgumentException.
        /// </summary>
        internal Dictionary<string, string> CodesByType(IGrouping<string, Dictionary<string, string>> g) =>
            g.ToDictionary(CodeTypeKey, CodeName);

        /// <summary>
        /// An unknown or missing code id maps to an empty string; AddWbs and AddTask drop empty
        /// values before building fields.
        /// </summary>
        internal string CodeName(Dictionary<string, string> r) =>
            codeById.GetValueOrDefault(S(r, "actv_code_id") ?? "", "");

        /// <summary>
        /// Each row is projected to a field value, and only the values that HasText accepts are
        /// kept.
        /// </summary>
        internal List<FieldValue> ResourceCodeFields(IGrouping<string, Dictionary<string, string>> g) =>
            g.Select(ResourceCodeField).Where(HasText).ToList();

        /// <summary>
        /// An unknown category id gives an empty Text rather than null.
        /// </summary>
        internal FieldValue ResourceCodeField(Dictionary<string, string> r) => new()
        {
            Field = ResourceCodeFieldId(S(r, "rsrc_catg_type_id") ?? ""),
            Text = rcatById.GetValueOrDefault(S(r, "rsrc_catg_id") ?? "", ""),
        };

        internal bool IsInProject(Dictionary<string, string> r) => S(r, "proj_id") == pid;

        internal FieldValue ProjectCodeField(Dictionary<string, string> r) => new()
        {
            Field = ProjectCodeFieldId(S(r, "proj_catg_type_id") ?? ""),
            Text = pcatById.GetValueOrDefault(S(r, "proj_catg_id") ?? "", ""),
        };

        /// <summary>
        /// The expense category is yielded only for a known cost type, and the account path only
        /// for a known account. Each of the three free-text columns is yielded, trimmed, only when
        /// defs holds a definition with its id. Empty or missing columns yield nothing.
        /// </summary>
        internal IEnumerable<FieldValue> ExpenseFields(Dictionary<string, string> e)
        {
            var costType = S(e, "cost_type_id");
            if (!string.IsNullOrEmpty(costType) && costTypeById.TryGetValue(costType, out var category))
                yield return new FieldValue { Field = ExpenseCategoryFieldId, Text = category };
            var acct = S(e, "acct_id");
            if (!string.IsNullOrEmpty(acct) && acctPath.TryGetValue(acct, out var path))
                yield return new FieldValue { Field = CostAccountFieldId, Text = path };
            foreach (var col in new[] { "po_number", "vendor_name", "cost_descr" })
            {
                var value = S(e, col);
                if (!string.IsNullOrEmpty(value) && defs.Any(d => d.Id == ExpenseFieldId(col)))
                    yield return new FieldValue { Field = ExpenseFieldId(col), Text = value.Trim() };
            }
        }

        /// <summary>
        /// Returns one cost account field, or none when the account is empty or has no path.
        /// </summary>
        internal IEnumerable<FieldValue> AccountFields(Dictionary<string, string> a) =>
            S(a, "acct_id") is { Length: > 0 } acct && acctPath.TryGetValue(acct, out var path)
                ? [new FieldValue { Field = CostAccountFieldId, Text = path }]
                : [];

        /// <summary>
        /// The given sequences are concatenated in order, then any UDF values stored under (entity,
        /// fk) are appended. It returns null instead of an empty list. WBS summaries pass "wbs:"
        /// plus the id as fk, which keeps their UDF keys apart from plain task ids.
        /// </summary>
        internal List<FieldValue>? FieldsFor(FieldEntity entity, string fk, params IEnumerable<FieldValue>[] more)
        {
            var all = new List<FieldValue>();
            foreach (var m in more)
                all.AddRange(m);
            if (udfValues.TryGetValue((entity, fk), out var udf))
                all.AddRange(udf);
            return all.Count > 0 ? all : null;
        }

        internal bool IsCopyOfProject(Dictionary<string, string> p) => S(p, "orig_proj_id") == pid;

        internal bool IsBasisProject(Dictionary<string, string> p) => S(p, "proj_id") == basisId;

        internal void AddWbs(Dictionary<string, string> wbs, int level, int? parentUid)
        {
            var wbsId = S(wbs, "wbs_id") ?? "";
            // Returning here also skips every task and child WBS under this node, because the
            // recursion below never runs.
            if (!int.TryParse(wbsId, out var n))
            {
                warnings.Add($"WBS \"{S(wbs, "wbs_name")}\": non-numeric id — skipped");
                return;
            }
            var uid = WbsUidOffset + n;
            // The index is kept because folded rows later replace this record with a modified
            // copy.
            var summaryIndex = tasks.Count;
            tasks.Add(new TaskDto
            {
                Uid = uid,
                Id = id++,
                Name = S(wbs, "wbs_name") ?? S(wbs, "wbs_short_name") ?? "WBS",
                Wbs = S(wbs, "wbs_short_name"),
                Summary = true,
                OutlineLevel = level,
                ParentUid = parentUid,
                Guid = S(wbs, "guid"),
                Fields = FieldsFor(FieldEntity.Task, "wbs:" + wbsId,
                    wbsPath.TryGetValue(wbsId, out var path) ? [new FieldValue { Field = WbsFieldId, Text = path }] : []),
            });

            var tasksHere = tasksByWbs.GetValueOrDefault(wbsId, new());
            // hasChildren is true when the node has more than one task row or any child WBS. A
            // lone task under a leaf WBS can therefore fold only when its type is TT_WBS.
            var hasChildren = tasksHere.Count > 1 || childrenOf.GetValueOrDefault(wbsId, new()).Count > 0;
            foreach (var t in tasksHere)
            {
                var type = S(t, "task_type") ?? "TT_Task";
                var taskId = S(t, "task_id") ?? "";
                // && binds tighter than ||. A row folds when it is TT_WBS, or when it is a TT_Task
                // whose WbsKey name equals the WBS name and the node has other content. In both
                // cases the row must also be absent from assigned and have a numeric id. Example:
                // WBS "Design" holds tasks "Design" and "Review"; "Design" folds into the summary
                // and "Review" becomes a child.
                if ((type == "TT_WBS" || type == "TT_Task" && hasChildren && WbsKey(S(t, "task_name")) == WbsKey(S(wbs, "wbs_name")))
                    && !assigned.Contains(taskId) && int.TryParse(taskId, out var taskUid))
                {
                    // folded maps the task uid to the summary uid. foldedDone records folded rows
                    // that are complete or have an actual finish.
                    folded[taskUid] = uid;
                    if (S(t, "status_code") == "TK_Complete" || D(t, "act_end_date").HasValue)
                        foldedDone.Add(taskUid);
                    var summary = tasks[summaryIndex];
                    var code = S(t, "task_code");
                    var baselines = !string.IsNullOrEmpty(code) && baselineByCode.TryGetValue(code, out var b)
                        ? new List<BaselineDto> { new() { Number = 0, Start = b.Item1, Finish = b.Item2, DurationMinutes = b.Item3 } }
                        : null;
                    var codeFields = taskCodes.GetValueOrDefault(taskId, new())
                        .Where(kv => kv.Value.Length > 0)
                        .Select(kv => new FieldValue { Field = CodeFieldId(kv.Key), Text = kv.Value })
                        .Where(v => summary.Fields == null || !summary.Fields.Any(f => f.Field == v.Field))
                        .ToList();
                    // Existing values win, so the first folded row supplies the baseline and code.
                    // Code fields whose id is already on the summary are dropped.
                    tasks[summaryIndex] = summary with
                    {
                        Baselines = summary.Baselines ?? baselines,
                        Fields = codeFields.Count > 0 ? [.. summary.Fields ?? [], .. codeFields] : summary.Fields,
                        Code = summary.Code ?? (!string.IsNullOrEmpty(code) ? code : null),
                    };
                }
                else
                {
                    AddTask(t, level + 1, uid);
                }
            }

            // Child WBS nodes are added after this node's tasks, so their Ids come after those
            // tasks.
            foreach (var child in childrenOf.GetValueOrDefault(wbsId, new()))
                AddWbs(child, level + 1, uid);
        }

        internal void AddTask(Dictionary<string, string> t, int level, int? parentUid)
        {
            // A non-numeric task id is skipped without a warning.
            if (!int.TryParse(S(t, "task_id"), out var uid))
                return;
            if (uid >= WbsUidOffset)
            {
                warnings.Add($"task {S(t, "task_code")}: TASK_ID ≥ {WbsUidOffset} collides with the WBS uid range — skipped");
                return;
            }
            var type = S(t, "task_type") ?? "TT_Task";
            if (type == "TT_LOE")
                loeCount++;
            var cstr = S(t, "cstr_type");
            if (cstr == "CS_MANDSTART" || cstr == "CS_MANDFIN")
                mandatoryCount++;
            else if (!string.IsNullOrEmpty(cstr) && Constraint(cstr) == null)
                unknownConstraints++;
            var cstr2 = S(t, "cstr_type2");
            // Only a CS_MEOB second constraint that has a date becomes a deadline. Any other
            // non-empty second constraint, or CS_MEOB without a date, is counted in
            // secondConstraints.
            var deadline = cstr2 == "CS_MEOB" ? D(t, "cstr_date2") : null;
            if (!string.IsNullOrEmpty(cstr2) && !deadline.HasValue)
                secondConstraints++;
            var status = S(t, "status_code");
            // A TT_Task with exactly zero planned hours is treated as a milestone; a missing value
            // is not zero.
            var milestone = type == "TT_Mile" || type == "TT_FinMile" || type == "TT_Task" && Num(t, "target_drtn_hr_cnt") == 0;
            var calId = S(t, "clndr_id") ?? defaultCalId;
            var duration = Num(t, "target_drtn_hr_cnt");
            var remaining = Num(t, "remain_drtn_hr_cnt");
            var actualStart = D(t, "act_start_date");
            var actualFinish = D(t, "act_end_date");
            var earlyStart = D(t, "early_start_date");
            var earlyFinish = D(t, "early_end_date");
            // Start prefers the actual date, then the early date, then the target date.
            var start = actualStart ?? earlyStart ?? D(t, "target_start_date");
            // An unstarted task uses early then target end. A started, unfinished task first tries
            // reend_date, then early end, then target end. Example: actual start present, no
            // actual finish, reend_date empty gives early_end_date.
            var finish = actualFinish
                ?? (actualStart.HasValue ? D(t, "reend_date") ?? earlyFinish : earlyFinish)
                ?? D(t, "target_end_date");
            var text = new List<TextFieldValue>();
            var code = S(t, "task_code");
            if (!string.IsNullOrEmpty(code))
                text.Add(new TextFieldValue { Index = 1, Value = code });
            var baselines = !string.IsNullOrEmpty(code) && baselineByCode.TryGetValue(code, out var b)
                ? new List<BaselineDto> { new() { Number = 0, Start = b.Item1, Finish = b.Item2, DurationMinutes = b.Item3 } }
                : null;
            // Resume and stop dates are kept only while the task has started and not finished.
            var inProgress = actualStart.HasValue && !actualFinish.HasValue;
            tasks.Add(new TaskDto
            {
                Uid = uid,
                Id = id++,
                Name = S(t, "task_name") ?? "",
                Summary = false,
                Milestone = milestone,
                StartMilestone = type switch { "TT_Mile" => true, "TT_FinMile" => false, _ => null },
                Deadline = deadline,
                OutlineLevel = level,
                ParentUid = parentUid,
                DurationMinutes = Minutes(duration),
                RemainingDurationMinutes = Minutes(remaining),
                Start = start,
                Finish = milestone ? start ?? finish : finish,
                ActualStart = actualStart,
                ActualFinish = actualFinish,
                ResumeDate = inProgress ? D(t, "restart_date") : null,
                StopDate = inProgress ? D(t, "suspend_date") : null,
                EarlyStart = earlyStart,
                EarlyFinish = earlyFinish,
                LateStart = D(t, "late_start_date"),
                LateFinish = D(t, "late_end_date"),
                TotalSlackMinutes = Minutes(Num(t, "total_float_hr_cnt")),
                FreeSlackMinutes = Minutes(Num(t, "free_float_hr_cnt")),
                Critical = Num(t, "total_float_hr_cnt") is double totalFloat ? totalFloat <= 0 : null,
                PercentComplete = Percent(t, status, duration, remaining),
                PhysicalPercentComplete = (int?)Num(t, "phys_complete_pct") is int phys && (phys > 0 || S(t, "complete_pct_type") == "CP_Phys")
                    ? phys
                    : null,
                PercentWorkComplete = UnitsPercent(t),
                EarningMethod = EarningMethods.Field(PercentType(S(t, "complete_pct_type")), PercentType(S(proj, "def_complete_pct_type"))),
                ConstraintType = Constraint(S(t, "cstr_type")),
                ConstraintDate = D(t, "cstr_date"),
                CalendarName = calNames.GetValueOrDefault(calId),
                TaskType = S(t, "duration_type") == "DT_FixedDrtn" ? TaskType.FixedDuration : TaskType.FixedUnits,
                Guid = S(t, "guid"),
                Code = !string.IsNullOrEmpty(code) ? code : null,
                Text = text.Count > 0 ? text : null,
                Baselines = baselines,
                Fields = FieldsFor(FieldEntity.Task, S(t, "task_id") ?? "",
                    wbsPath.TryGetValue(S(t, "wbs_id") ?? "", out var path) ? [new FieldValue { Field = WbsFieldId, Text = path }] : [],
                    taskCodes.GetValueOrDefault(S(t, "task_id") ?? "", new())
                        .Where(kv => kv.Value.Length > 0)
                        .Select(kv => new FieldValue { Field = CodeFieldId(kv.Key), Text = kv.Value })),
            });
        }

        /// <summary>
        /// A row whose id does not parse never counts as unseen.
        /// </summary>
        internal bool IsUnseenTask(Dictionary<string, string> r) =>
            int.TryParse(S(r, "task_id"), out var uid) && !seen.Contains(uid);

        /// <summary>
        /// A date on or before today beats a future date. Between two past dates the later one
        /// wins, and between two future dates the earlier one wins. Example: today is day 10,
        /// candidate is day 5, current is day 12; only the candidate is past, so the result is
        /// true.
        /// </summary>
        internal bool IsPreferredDate(DateTime candidate, DateTime current)
        {
            var candidatePast = candidate <= today;
            var currentPast = current <= today;
            if (candidatePast != currentPast)
                return candidatePast;
            return candidatePast ? candidate > current : candidate < current;
        }

        internal bool IsUsedResource(Dictionary<string, string> r) => usedRsrc.Contains(S(r, "rsrc_id") ?? "");

        internal double? ExpenseActualCost(Dictionary<string, string> x, int taskUid)
        {
            // An auto-computed actual cost is the target cost times the task percent over 100,
            // rounded to cents away from zero. Example: target 250 at 40 percent gives 100.00.
            // Otherwise act_cost is returned as stored.
            if (S(x, "auto_compute_act_flag") == "Y" && Num(x, "target_cost") is double target)
                return Math.Round(target * pctByTask.GetValueOrDefault(taskUid) / 100d, 2, MidpointRounding.AwayFromZero);
            return Num(x, "act_cost");
        }

        /// <summary>
        /// Used calendars are matched by name, not by clndr_id.
        /// </summary>
        internal bool IsUsedCalendar(Dictionary<string, string> c) => usedCals.Contains(S(c, "clndr_name") ?? "");
    }
}
