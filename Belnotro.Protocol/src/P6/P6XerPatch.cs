/*
 * Patches a single-project XER table set in place so that it matches an edited list of tasks and
 * links, and returns the same object along with a list of warnings. WBS bands are matched or
 * created first, so that activities can point at their final wbs_id. Activities are matched or
 * created next, and relationships after them, because both new activities and new relationships
 * need the uid-to-new-id maps built in the earlier passes. Resource assignments of removed
 * activities are then dropped, and UDFs are written last using those same maps. All edits go
 * through the lists that Table returns.
 */
using System.Globalization;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

/// <summary>
/// In-place writer for P6 XER exports. Reads the kept original's tables and rewrites
/// PROJECT/PROJWBS/TASK/TASKPRED rows in place, matching by the IDs the export carries:
/// PROJWBS.wbs_id, TASK.task_id and the TASKPRED pred_task_id/task_id pair. New rows get
/// ids from the table's own max + 1, new activities get "V…" task codes stepping by 10, and
/// MustFinishBy goes straight to plan_end_date. Assignments of removed activities are dropped.
/// </summary>
public static class P6XerPatch
{
    public static (P6Rows Model, IReadOnlyList<string> Warnings) Apply(
        P6Rows original, IReadOnlyList<TaskDto> tasks, IReadOnlyList<LinkDto> links,
        DateTime? mustFinishBy, IReadOnlyList<P6UdfColumn>? udfs = null, int minutesPerDay = 480,
        IReadOnlyCollection<int>? resources = null)
    {
        var warnings = new List<string>();

        // A PROJECT row counts as the project only when its orig_proj_id is null or empty; rows
        // with that field filled are ignored here.
        var projectRows = original.Table("PROJECT").Where(
            r => r.GetValueOrDefault("orig_proj_id") is null or "").ToList();
        if (projectRows.Count > 1)
            throw new InvalidOperationException("the kept original holds several projects — the patch writer works on single-project exports");
        var project = projectRows.FirstOrDefault()
                      ?? throw new InvalidOperationException("the kept original has no PROJECT row");
        var pid = project.GetValueOrDefault("proj_id") ?? "";

        // Missing columns are appended to the table header so that the new values are written out
        // at all.
        if (mustFinishBy.HasValue)
            RequireColumns("PROJECT", "plan_end_date");

        if (tasks.Any(t => t.Deadline.HasValue))
            RequireColumns("TASK", "cstr_type2", "cstr_date2");

        // When mustFinishBy is null, plan_end_date is set to null.
        project["plan_end_date"] = D(mustFinishBy);

        var wbsRows = original.Table("PROJWBS");
        var wbsColumns = original.Columns("PROJWBS");
        string? projectNodeId = wbsRows.FirstOrDefault(
            r => r.GetValueOrDefault("proj_node_flag") == "Y")?.GetValueOrDefault("wbs_id");
        var seenWbs = new HashSet<string>();
        // Non-numeric wbs_id values count as 0, and an empty table yields 0, so new bands are
        // numbered after the highest numeric id.
        var wbsNext = wbsRows.Select(r => int.TryParse(r.GetValueOrDefault("wbs_id"), out var n) ? n : 0).DefaultIfEmpty(0).Max();

        var newWbsIdByUid = new Dictionary<int, string>();
        foreach (var band in tasks.Where(t => t.Summary))
        {
            // A band's uid maps back to an existing wbs_id by subtracting WbsUidBase; uids below
            // the base always get a fresh row.
            var wid = band.Uid >= P6ModelBuilder.WbsUidBase ? (band.Uid - P6ModelBuilder.WbsUidBase).ToString(CultureInfo.InvariantCulture) : null;
            var wbsRow = wid == null ? null : wbsRows.FirstOrDefault(r => r.GetValueOrDefault("wbs_id") == wid);
            if (wbsRow == null)
            {
                wid = (++wbsNext).ToString(CultureInfo.InvariantCulture);
                newWbsIdByUid[band.Uid] = wid;
                wbsRow = NewRow(wbsColumns);
                wbsRow["wbs_id"] = wid;
                wbsRow["proj_id"] = pid;
                wbsRow["proj_node_flag"] = "N";
                // For example, a band with Id 4 gets seq_num "50".
                wbsRow["seq_num"] = ((band.Id + 1) * 10).ToString(CultureInfo.InvariantCulture);
                wbsRows.Add(wbsRow);
                warnings.Add($"new WBS band \"{band.Name}\"");
            }
            wbsRow["wbs_name"] = band.Name;
            if (wbsRow.GetValueOrDefault("wbs_short_name") is null or "")
                wbsRow["wbs_short_name"] = Short(band.Name);
            // Only bands created earlier in this loop resolve through newWbsIdByUid; other parents
            // go through BrokenParent, which applies the WbsUidBase offset. A band with no parent
            // hangs under the project node, or under "" when there is none.
            wbsRow["parent_wbs_id"] = band.ParentUid is int p
                ? (newWbsIdByUid.TryGetValue(p, out var parentNew) ? parentNew : BrokenParent(p))
                : projectNodeId ?? "";
            seenWbs.Add(wid);
        }
        // The project node is never matched by a band, so it is added here to keep it from being
        // removed.
        if (projectNodeId != null) seenWbs.Add(projectNodeId);
        // Only this project's bands are removed; rows of other projects stay as they are.
        var wbsRemoved = wbsRows.RemoveAll(r =>
            !seenWbs.Contains(r.GetValueOrDefault("wbs_id") ?? "") && r.GetValueOrDefault("proj_id") == pid);
        if (wbsRemoved > 0) warnings.Add($"{wbsRemoved} WBS bands removed");

        var taskRows = original.Table("TASK");
        var taskColumns = original.Columns("TASK");
        var byId = new Dictionary<int, Dictionary<string, string?>>();
        foreach (var row in taskRows)
        {
            if (int.TryParse(row.GetValueOrDefault("task_id"), out var id)) byId[id] = row;
        }
        // New task_ids continue after the highest parsed task_id, so a TASK table whose highest id
        // is 5120 hands out 5121 next.
        var taskIdNext = byId.Count == 0 ? 0 : byId.Keys.Max();
        // Leading 'A' and 'V' characters are stripped before parsing, so with "A1020" as the
        // highest code the first new activity gets "V1030", the next "V1040".
        var codeNext = taskRows.Select(r => int.TryParse(r.GetValueOrDefault("task_code")?.TrimStart('A', 'V'), out var c) ? c : 0).DefaultIfEmpty(0).Max();

        var newTaskIdByUid = new Dictionary<int, string>();
        var created = 0;
        foreach (var t in tasks.Where(t => !t.Summary))
        {
            if (!byId.TryGetValue(t.Uid, out var row))
            {
                row = NewRow(taskColumns);
                row["task_id"] = (++taskIdNext).ToString(CultureInfo.InvariantCulture);
                newTaskIdByUid[t.Uid] = row["task_id"]!;
                row["proj_id"] = pid;
                row["task_code"] = "V" + (codeNext += 10).ToString(CultureInfo.InvariantCulture);
                // A milestone whose StartMilestone is null counts as a start milestone; only an
                // explicit false gives TT_FinMile.
                row["task_type"] = !t.Milestone ? "TT_Task"
                    : (t.StartMilestone == false ? "TT_FinMile" : "TT_Mile");
                row["duration_type"] = "DT_FixedDrtn";
                row["complete_pct_type"] = "CP_Drtn";
                // A new activity takes its calendar from the project row.
                row["clndr_id"] = project.GetValueOrDefault("clndr_id");
                taskRows.Add(row);
                created++;
            }
            Fill(row, t);
        }
        if (created > 0) warnings.Add($"{created} new activities (task codes V…) — review their codes in P6");

        var liveIds = tasks.Where(t => !t.Summary).Select(t => t.Uid).ToHashSet();
        // A row stays when its id belongs to a live task or was handed out in this run; rows whose
        // task_id does not parse, or that belong to other projects, are also kept.
        var taskRemoved = taskRows.RemoveAll(r => int.TryParse(r.GetValueOrDefault("task_id"), out var id)
                                                  && !liveIds.Contains(id)
                                                  && !newTaskIdByUid.ContainsValue(r.GetValueOrDefault("task_id") ?? "")
                                                  && r.GetValueOrDefault("proj_id") == pid);
        if (taskRemoved > 0) warnings.Add($"{taskRemoved} activities removed");

        foreach (var t in tasks.Where(t => !t.Summary))
        {
            // Created activities are looked up by their new id, and matched ones by their uid,
            // which is their task_id.
            var id = newTaskIdByUid.TryGetValue(t.Uid, out var nid) ? nid : t.Uid.ToString(CultureInfo.InvariantCulture);
            var row = taskRows.FirstOrDefault(r => r.GetValueOrDefault("task_id") == id);
            if (row != null) row["wbs_id"] = WbsFor(t);
        }

        var predRows = original.Table("TASKPRED");
        var predColumns = original.Columns("TASKPRED");
        var byKey = new Dictionary<(string, string), LinkDto>();
        foreach (var link in links)
            byKey[(UidCode(link.PredUid), UidCode(link.SuccUid))] = link;
        var predNext = predRows.Select(r => int.TryParse(r.GetValueOrDefault("task_pred_id"), out var n) ? n : 0).DefaultIfEmpty(0).Max();

        var keptPred = new HashSet<(string, string)>();
        var predChanged = 0;
        foreach (var row in predRows.ToList())
        {
            var key = (row.GetValueOrDefault("pred_task_id") ?? "", row.GetValueOrDefault("task_id") ?? "");
            var predProject = row.GetValueOrDefault("pred_proj_id");
            // Relationships whose predecessor is in another project are left untouched and are
            // never matched or removed.
            if (predProject is not (null or "") && predProject != pid) continue;
            if (!byKey.TryGetValue(key, out var link))
            {
                predRows.Remove(row);
                predChanged++;
                continue;
            }
            var type = "PR_" + link.Type;
            var lagHr = link.LagMinutes / 60.0;
            // Lags count as the same when they differ by less than one minute, or when the stored
            // lag is empty and the link lag is zero. For example, 90 minutes is 1.5 h and matches
            // a stored "1.5".
            var same = double.TryParse(row.GetValueOrDefault("lag_hr_cnt"), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out var existingLag)
                       && Math.Abs(existingLag - lagHr) < 1.0 / 60
                       || row.GetValueOrDefault("lag_hr_cnt") is null or "" && link.LagMinutes == 0;
            // A pred_type change alone leaves lag_hr_cnt as stored.
            if (row.GetValueOrDefault("pred_type") != type || !same)
            {
                predChanged++;
                row["pred_type"] = type;
                if (!same) row["lag_hr_cnt"] = lagHr.ToString(CultureInfo.InvariantCulture);
            }
            keptPred.Add(key);
        }
        // Links that matched no kept row become new rows, numbered after the highest task_pred_id.
        foreach (var ((pred, succ), link) in byKey.Where(kv => !keptPred.Contains(kv.Key)))
        {
            var row = NewRow(predColumns);
            row["task_pred_id"] = (++predNext).ToString(CultureInfo.InvariantCulture);
            row["pred_task_id"] = pred;
            row["task_id"] = succ;
            row["proj_id"] = pid;
            row["pred_proj_id"] = pid;
            row["pred_type"] = "PR_" + link.Type;
            row["lag_hr_cnt"] = (link.LagMinutes / 60.0).ToString(CultureInfo.InvariantCulture);
            predRows.Add(row);
            predChanged++;
        }
        if (predChanged > 0) warnings.Add($"{predChanged} relationship changes");

        // The matches are copied into a list first, because removing from the table while
        // enumerating it would fail.
        var assignments = original.Table("TASKRSRC").Where(r =>
            r.GetValueOrDefault("proj_id") == pid
            && int.TryParse(r.GetValueOrDefault("task_id"), out var id)
            && !liveIds.Contains(id)
            && !newTaskIdByUid.ContainsValue(r.GetValueOrDefault("task_id") ?? "")).ToList();
        foreach (var row in assignments)
            original.Table("TASKRSRC").Remove(row);

        if (udfs != null && udfs.Count > 0)
        {
            var leaves = tasks.Where(t => !t.Summary).ToDictionary(t => t.Uid, t => TaskCode(t));
            var summaries = tasks.Where(t => t.Summary).Select(t => t.Uid).ToHashSet();
            var knownRsrcIds = original.Table("RSRC")
                .Select(r => r.GetValueOrDefault("rsrc_id"))
                .OfType<string>().ToHashSet();
            // Only resource ids that also appear in the RSRC table are passed on as UDF targets.
            var carried = (resources ?? [])
                .Select(u => u.ToString(CultureInfo.InvariantCulture))
                .Where(id => knownRsrcIds.Contains(id)).ToHashSet();
            // The key lambdas give null for unknown uids, which tells P6Udfs that a uid has no
            // row.
            P6Udfs.Write(original, pid, udfs, new P6UdfKeys(
                UidTaskId: uid => leaves.GetValueOrDefault(uid),
                UidWbsId: uid => summaries.Contains(uid) ? UidWbsId(uid) : null,
                UidRsrcId: uid => carried.Contains(uid.ToString(CultureInfo.InvariantCulture)) ? uid.ToString(CultureInfo.InvariantCulture) : null,
                KnownTaskIds: leaves.Values.ToHashSet(),
                KnownWbsIds: summaries.Select(UidWbsId).OfType<string>().ToHashSet(),
                KnownRsrcIds: carried), warnings, minutesPerDay);
        }

        warnings.Add("resource assignments, calendars and activity codes pass through from the original (not written back). Import with Update Existing, then reschedule (F9).");

        return (original, warnings);

        // Applies the WbsUidBase offset whether or not the parent band exists in the PROJWBS
        // table; uids below the base fall back to the project node.
        string BrokenParent(int? parentUid)
        {
            if (parentUid is int p && p >= P6ModelBuilder.WbsUidBase) return (p - P6ModelBuilder.WbsUidBase).ToString(CultureInfo.InvariantCulture);
            return projectNodeId ?? "";
        }

        string WbsFor(TaskDto t)
        {
            if (t.ParentUid is int p)
            {
                if (newWbsIdByUid.TryGetValue(p, out var fresh)) return fresh;
                return BrokenParent(p);
            }
            return projectNodeId ?? "";
        }

        // Activities created in this run map to their assigned task_id; all others use their uid
        // as the task_id.
        string UidCode(int uid) => newTaskIdByUid.TryGetValue(uid, out var c) ? c : uid.ToString(CultureInfo.InvariantCulture);

        string TaskCode(TaskDto t) => UidCode(t.Uid);

        // Bands created in this run take their new wbs_id; other uids at or above WbsUidBase map
        // by offset, and lower uids give null.
        string? UidWbsId(int uid) => newWbsIdByUid.TryGetValue(uid, out var c) ? c : (uid >= P6ModelBuilder.WbsUidBase ? (uid - P6ModelBuilder.WbsUidBase).ToString(CultureInfo.InvariantCulture) : null);

        void RequireColumns(string table, params string[] columns)
        {
            var have = original.Columns(table);
            // The check ignores case, and missing columns are appended after the existing ones.
            var missing = columns.Where(c => !have.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (missing.Length > 0) original.SetColumns(table, [..have, ..missing]);
        }
    }

    /// <summary>
    /// Writes a task's name, durations, progress, dates and constraints into one TASK row, whether
    /// the row is matched or new.
    /// </summary>
    internal static void Fill(Dictionary<string, string?> row, TaskDto t)
    {
        row["task_name"] = t.Name;
        if (t.DurationMinutes is int d) row["target_drtn_hr_cnt"] = H(d);
        var figures = ProgressFigures.Export(t);
        row["status_code"] = figures.Finished ? "TK_Complete" : figures.Begun ? "TK_Active" : "TK_NotStart";
        // When the task has neither a duration nor a remaining duration, the stored remaining
        // duration is kept.
        row["remain_drtn_hr_cnt"] = t.DurationMinutes is null && t.RemainingDurationMinutes is null
            ? row.GetValueOrDefault("remain_drtn_hr_cnt")
            : H(figures.Remaining);
        if (figures.Physical is int ph)
            row["phys_complete_pct"] = Math.Clamp(ph, 0, 100).ToString(CultureInfo.InvariantCulture);
        if (EarningMethods.Parse(t.EarningMethod) is { } method && P6ModelBuilder.TypeOf(method) is { } type)
            row["complete_pct_type"] = type;
        row["act_start_date"] = D(t.ActualStart);
        row["act_end_date"] = D(t.ActualFinish);
        row["early_start_date"] = D(t.Start);
        // A milestone's early finish is its start, or its finish when it has no start.
        row["early_end_date"] = D(t.Milestone ? t.Start ?? t.Finish : t.Finish);
        // Constraint types not listed here write null, which clears any stored primary constraint.
        row["cstr_type"] = t.ConstraintType switch
        {
            ConstraintType.MustStartOn => "CS_MSO",
            ConstraintType.MustFinishOn => "CS_MEO",
            ConstraintType.StartNoEarlierThan => "CS_MSOA",
            ConstraintType.StartNoLaterThan => "CS_MSOB",
            ConstraintType.FinishNoEarlierThan => "CS_MEOA",
            ConstraintType.FinishNoLaterThan => "CS_MEOB",
            ConstraintType.AsLateAsPossible => "CS_ALAP",
            _ => null
        };
        row["cstr_date"] = D(t.ConstraintDate);
        if (t.Deadline is { } dl)
        {
            row["cstr_type2"] = "CS_MEOB";
            row["cstr_date2"] = D(dl);
        }
        else if (row.GetValueOrDefault("cstr_type2") == "CS_MEOB")
        {
            row["cstr_type2"] = null;
            row["cstr_date2"] = null;
        }
    }

    /// <summary>
    /// Every column gets a key with a null value, so new rows carry the full set of table columns.
    /// </summary>
    static Dictionary<string, string?> NewRow(string[] cols)
    {
        var row = P6Rows.NewRow();
        foreach (var c in cols) row[c] = null;
        return row;
    }

    /// <summary>
    /// For example, 480 minutes becomes "8" and 90 becomes "1.5".
    /// </summary>
    internal static string H(int minutes) => (minutes / 60.0).ToString(CultureInfo.InvariantCulture);

    internal static string? D(DateTime? d) =>
        d?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps only letters and digits, up to 12 of them, so "Phase 2 - Site Works" becomes
    /// "Phase2SiteWo".
    /// </summary>
    static string Short(string name) => new string(name.Where(char.IsLetterOrDigit).Take(12).ToArray());
}
