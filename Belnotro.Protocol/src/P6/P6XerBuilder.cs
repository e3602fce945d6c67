/*
 * Converts a parsed project document, plus an optional project summary and optional per-resource
 * cost totals, into the tables of a text schedule export and returns the serialized text. Build
 * fills a shared row store against the Schema column lists. It first adds fixed reference rows,
 * then project calendars, text UDFs, tasks, links, resources with one calendar each, cost items
 * and numeric UDFs, and hands the store to P6Rows.Emit last. Local functions inside Build share
 * its state: the calendar-name map, the resource calendar id counter and the set of emitted UDF
 * type ids. Project calendars must therefore be added before any task looks up its calendar.
 */
using System.Globalization;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;

namespace Belnotro.Protocol.P6;

/// <summary>
/// Builds an Oracle Primavera P6 XER file (Project Management TEXT export) from an MSPDI document.
/// </summary>
public static partial class P6XerBuilder
{
    /// <summary>
    /// Every number written by this class uses the invariant culture, so decimals always use '.'
    /// whatever the machine culture is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The export holds a single project, and every project-scoped column in every table refers to
    /// this id.
    /// </summary>
    const string ProjId = "1";

    /// <summary>
    /// A name that is null, empty or whitespace is replaced by the uid, so a resource with Uid 7
    /// and Name "  " becomes "Resource 7". RSRC names, resource calendar names and cost item names
    /// all use this.
    /// </summary>
    public static string NameOf(ResourceDto r) => string.IsNullOrWhiteSpace(r.Name) ? "Resource " + r.Uid.ToString(Inv) : r.Name!;

    // P6 column schemas. Only mapped columns carry a value; the rest
    // default to an empty field, which is the representation of an unset P6 value.
    static readonly (string Table, string[] Columns)[] Schema =
    {
        ("CURRTYPE", new[] { "curr_id", "decimal_digit_cnt", "curr_symbol", "decimal_symbol", "digit_group_symbol", "pos_curr_fmt_type", "neg_curr_fmt_type", "curr_type", "curr_short_name", "group_digit_cnt", "base_exch_rate" }),
        ("OBS", new[] { "obs_id", "parent_obs_id", "guid", "seq_num", "obs_name", "obs_descr" }),
        ("UDFTYPE", new[] { "udf_type_id", "table_name", "udf_type_name", "udf_type_label", "logical_data_type", "super_flag", "indicator_expression", "summary_indicator_expression", "export_flag" }),
        ("UMEASURE", new[] { "unit_id", "seq_num", "unit_abbrev", "unit_name" }),
        ("PROJECT", new[] { "proj_id", "fy_start_month_num", "rsrc_self_add_flag", "allow_complete_flag", "rsrc_multi_assign_flag", "checkout_flag", "project_flag", "step_complete_flag", "cost_qty_recalc_flag", "batch_sum_flag", "name_sep_char", "def_complete_pct_type", "proj_short_name", "acct_id", "orig_proj_id", "source_proj_id", "base_type_id", "clndr_id", "sum_base_proj_id", "task_code_base", "task_code_step", "priority_num", "wbs_max_sum_level", "strgy_priority_num", "last_checksum", "critical_drtn_hr_cnt", "def_cost_per_qty", "last_recalc_date", "plan_start_date", "plan_end_date", "scd_end_date", "add_date", "last_tasksum_date", "fcst_start_date", "def_duration_type", "task_code_prefix", "guid", "def_qty_type", "add_by_name", "web_local_root_path", "proj_url", "def_rate_type", "add_act_remain_flag", "act_this_per_link_flag", "def_task_type", "act_pct_link_flag", "critical_path_type", "task_code_prefix_flag", "def_rollup_dates_flag", "use_project_baseline_flag", "rem_target_link_flag", "reset_planned_flag", "allow_neg_act_flag", "sum_assign_level", "last_fin_dates_id", "fintmpl_id", "last_baseline_update_date", "cr_external_key", "apply_actuals_date", "location_id", "last_schedule_date", "loaded_scope_level", "export_flag", "new_fin_dates_id", "baselines_to_export", "baseline_names_to_export", "next_data_date", "close_period_flag", "sum_refresh_date", "trsrcsum_loaded", "sumtask_loaded" }),
        ("CALENDAR", new[] { "clndr_id", "default_flag", "clndr_name", "proj_id", "base_clndr_id", "last_chng_date", "clndr_type", "day_hr_cnt", "week_hr_cnt", "month_hr_cnt", "year_hr_cnt", "rsrc_private", "clndr_data" }),
        ("SCHEDOPTIONS", new[] { "schedoptions_id", "proj_id", "sched_outer_depend_type", "sched_open_critical_flag", "sched_lag_early_start_flag", "sched_retained_logic", "sched_setplantoforecast", "sched_float_type", "sched_calendar_on_relationship_lag", "sched_use_expect_end_flag", "sched_progress_override", "level_float_thrs_cnt", "level_outer_assign_flag", "level_outer_assign_priority", "level_over_alloc_pct", "level_within_float_flag", "level_keep_sched_date_flag", "level_all_rsrc_flag", "sched_use_project_end_date_for_float", "enable_multiple_longest_path_calc", "limit_multiple_longest_path_calc", "max_multiple_longest_path", "use_total_float_multiple_longest_paths", "key_activity_for_multiple_longest_paths", "LevelPriorityList" }),
        ("PROJWBS", new[] { "wbs_id", "proj_id", "obs_id", "seq_num", "est_wt", "proj_node_flag", "sum_data_flag", "status_code", "wbs_short_name", "wbs_name", "phase_id", "parent_wbs_id", "ev_user_pct", "ev_etc_user_value", "orig_cost", "indep_remain_total_cost", "ann_dscnt_rate_pct", "dscnt_period_type", "indep_remain_work_qty", "anticip_start_date", "anticip_end_date", "ev_compute_type", "ev_etc_compute_type", "guid", "tmpl_guid", "plan_open_state" }),
        ("RSRC", new[] { "rsrc_id", "parent_rsrc_id", "clndr_id", "role_id", "shift_id", "user_id", "pobs_id", "guid", "rsrc_seq_num", "email_addr", "employee_code", "office_phone", "other_phone", "rsrc_name", "rsrc_short_name", "rsrc_title_name", "def_qty_per_hr", "cost_qty_type", "ot_factor", "active_flag", "auto_compute_act_flag", "def_cost_qty_link_flag", "ot_flag", "curr_id", "unit_id", "rsrc_type", "location_id", "rsrc_notes", "load_tasks_flag", "level_flag", "last_checksum" }),
        ("RSRCRATE", new[] { "rsrc_rate_id", "rsrc_id", "max_qty_per_hr", "cost_per_qty", "start_date", "shift_period_id", "cost_per_qty2", "cost_per_qty3", "cost_per_qty4", "cost_per_qty5" }),
        ("TASK", new[] { "task_id", "proj_id", "wbs_id", "clndr_id", "phys_complete_pct", "rev_fdbk_flag", "est_wt", "lock_plan_flag", "auto_compute_act_flag", "complete_pct_type", "task_type", "duration_type", "status_code", "task_code", "task_name", "rsrc_id", "total_float_hr_cnt", "free_float_hr_cnt", "remain_drtn_hr_cnt", "act_work_qty", "remain_work_qty", "target_work_qty", "target_drtn_hr_cnt", "target_equip_qty", "act_equip_qty", "remain_equip_qty", "cstr_date", "act_start_date", "act_end_date", "late_start_date", "late_end_date", "expect_end_date", "early_start_date", "early_end_date", "restart_date", "reend_date", "target_start_date", "target_end_date", "rem_late_start_date", "rem_late_end_date", "cstr_type", "priority_type", "suspend_date", "resume_date", "float_path", "float_path_order", "guid", "tmpl_guid", "cstr_date2", "cstr_type2", "driving_path_flag", "act_this_per_work_qty", "act_this_per_equip_qty", "external_early_start_date", "external_late_end_date", "create_date", "update_date", "create_user", "update_user", "location_id", "crt_path_num" }),
        ("PROJCOST", new[] { "cost_item_id", "acct_id", "pobs_id", "cost_type_id", "proj_id", "task_id", "cost_name", "po_number", "vendor_name", "act_cost", "cost_per_qty", "remain_cost", "target_cost", "cost_load_type", "auto_compute_act_flag", "target_qty", "qty_name", "cost_descr", "contract_manager_import" }),
        ("TASKPRED", new[] { "task_pred_id", "task_id", "pred_task_id", "proj_id", "pred_proj_id", "pred_type", "lag_hr_cnt", "comments", "float_path", "aref", "arls" }),
        ("TASKRSRC", new[] { "taskrsrc_id", "task_id", "proj_id", "cost_qty_link_flag", "role_id", "acct_id", "rsrc_id", "pobs_id", "skill_level", "remain_qty", "target_qty", "remain_qty_per_hr", "target_lag_drtn_hr_cnt", "target_qty_per_hr", "act_ot_qty", "act_reg_qty", "relag_drtn_hr_cnt", "ot_factor", "cost_per_qty", "target_cost", "act_reg_cost", "act_ot_cost", "remain_cost", "act_start_date", "act_end_date", "restart_date", "reend_date", "target_start_date", "target_end_date", "rem_late_start_date", "rem_late_end_date", "rollup_dates_flag", "target_crv", "remain_crv", "actual_crv", "ts_pend_act_end_flag", "guid", "rate_type", "act_this_per_cost", "act_this_per_qty", "curv_id", "rsrc_type", "cost_per_qty_source_type", "create_user", "create_date", "has_rsrchours", "taskrsrc_sum_id" }),
        ("UDFVALUE", new[] { "udf_type_id", "fk_id", "proj_id", "udf_date", "udf_number", "udf_text", "udf_code_id" }),
    };

    /// <param name="p">Optional project summary for the target rollups (BAC, UptMainFinish).</param>
    /// <param name="cost">Optional per-resource cost totals (keyed by resource uid); only the PROJCOST act_cost uses them.</param>
    public static string Build(MspdiDocument doc, ProjectSummaryResult? p = null, IReadOnlyDictionary<int, double>? cost = null)
    {
        // The store gets the column list of every table, so Add can give each row the full set of
        // columns.
        var rows = new P6Rows(Schema);
        // The version string is passed unchanged to Emit at the end.
        const string ver = "24.9.1.0";
        Add(rows, "CURRTYPE", ("curr_id", "1"), ("decimal_digit_cnt", "2"), ("curr_symbol", "$"), ("decimal_symbol", "."), ("digit_group_symbol", ","), ("pos_curr_fmt_type", "$#,##0.00"), ("neg_curr_fmt_type", "($#,##0.00)"), ("curr_type", "USD"), ("curr_short_name", "USD"), ("group_digit_cnt", "3"), ("base_exch_rate", "1"));
        Add(rows, "OBS", ("obs_id", "1"), ("obs_name", "Enterprise"));
        // The plan dates fall back from the summary to the document and then to the earliest task
        // start or latest task finish. When no task has that date, DefaultIfEmpty yields the
        // default DateTime. scd_end_date prefers the summary's UptMainFinish. add_date,
        // last_recalc_date and the random guid make each run's output differ.
        Add(rows, "PROJECT", ("proj_id", ProjId), ("rsrc_self_add_flag", "N"), ("allow_complete_flag", "Y"), ("rsrc_multi_assign_flag", "N"), ("checkout_flag", "N"), ("project_flag", "Y"), ("step_complete_flag", "N"), ("cost_qty_recalc_flag", "N"), ("batch_sum_flag", "N"), ("name_sep_char", "."), ("def_complete_pct_type", "CP_Drtn" /* Duration % complete */), ("proj_short_name", ShortName(p?.Name ?? doc.Name ?? "BELNOTRO")), ("plan_start_date", P6Date.Format(p?.Start ?? doc.Start ?? doc.Tasks.Where(t => t.Start.HasValue).Select(t => t.Start!.Value).DefaultIfEmpty().Min())), ("plan_end_date", P6Date.Format(p?.Finish ?? doc.Finish ?? doc.Tasks.Where(t => t.Finish.HasValue).Select(t => t.Finish!.Value).DefaultIfEmpty().Max())), ("scd_end_date", P6Date.Format(p?.UptMainFinish ?? p?.Finish ?? doc.Finish ?? doc.Tasks.Where(t => t.Finish.HasValue).Select(t => t.Finish!.Value).DefaultIfEmpty().Max())), ("add_date", P6Date.Format(DateTime.UtcNow)), ("def_duration_type", "DT_FixedDUR2"), ("guid", Guid22()), ("def_qty_type", "QT_Hour"), ("add_by_name", "admin"), ("def_rate_type", "AT_No"), ("def_task_type", "TT_Task"), ("critical_path_type", "CP_Prog"), ("def_rollup_dates_flag", "Y"), ("rem_target_link_flag", "N"), ("reset_planned_flag", "N"), ("allow_neg_act_flag", "N"), ("last_recalc_date", P6Date.Format(DateTime.UtcNow)), ("def_cost_per_qty", F(p?.ResBudget ?? p?.ResActCost ?? 0)), ("loaded_scope_level", "1"), ("new_fin_dates_id", "1"), ("export_flag", "Y"), ("wbs_max_sum_level", "3"));
        // The scheduling options row is added with every column left unset.
        Add(rows, "SCHEDOPTIONS");
        // This is the only WBS node, and every TASK row points at wbs_id 1.
        Add(rows, "PROJWBS", ("wbs_id", "1"), ("proj_id", ProjId), ("obs_id", "1"), ("seq_num", "1"), ("est_wt", "1"), ("proj_node_flag", "Y"), ("sum_data_flag", "N"), ("status_code", "WS_Open"), ("wbs_short_name", ShortName(p?.Name ?? doc.Name ?? "BELNOTRO")), ("wbs_name", p?.Name ?? doc.Name ?? "BELNOTRO imported schedule"));
        // Units of Measure (P6 UMEASURE).
        Add(rows, "UMEASURE", ("unit_id", "1"), ("seq_num", "1"), ("unit_abbrev", "hr"), ("unit_name", "Hour"));
        // unit_id 1 (hours) is the unit that every RSRC row references.
        Add(rows, "UMEASURE", ("unit_id", "2"), ("seq_num", "2"), ("unit_abbrev", "$"), ("unit_name", "Currency"));
        Add(rows, "UMEASURE", ("unit_id", "3"), ("seq_num", "3"), ("unit_abbrev", "%"), ("unit_name", "Percent"));

        // These named calendars are templates only. Each reaches the output only as a copy made by
        // AddCal for the default project calendar or for a resource.
        var bases = new List<CalendarDto> {
            new CalendarDto { Name = "Standard" }, new CalendarDto { Name = "Standard 6 Day Work Week" },
            new CalendarDto { Name = "Standard Week (with Rain)" }, new CalendarDto { Name = "Straight 7 Day Week" },
            new CalendarDto { Name = "24 Hours Straight 7 Day Week" }, new CalendarDto { Name = "Nights - 3 work shifts" } };
        // The lookup is ordinal and exact, so only a name spelled exactly like one of the six
        // templates matches.
        var baseByName = bases.ToDictionary(c => c.Name!, c => c, StringComparer.Ordinal);
        // A resource with several calendars keeps only the first one in document order.
        var ownCal = doc.Calendars.Where(c => c.ResourceUid != null)
                                  .GroupBy(c => c.ResourceUid!.Value)
                                  .ToDictionary(g => g.Key, g => g.First());
        // These are fallbacks for a calendar that yields no working hours: 8 hours a day and 40 a
        // week.
        double hoursPerDay = 8, hoursPerWeek = 40;
        // These count recurring exceptions that were skipped and exception ranges that hit the
        // cap, but only for calls made with counted set.
        int recurring = 0, capped = 0;
        // AddCal turns one calendar into a CALENDAR row that carries a weekly pattern, expanded
        // exception days and hour totals.
        void AddCal(CalendarDto c, string id, string name, string? projId, string type, bool counted)
        {
            // When Days is null, the week is built from WorkingDays, with the default shifts on
            // each listed day.
            var days = c.Days ?? c.WorkingDays.Select(d => new CalendarDayDto { Day = d, Working = true, Shifts = MspdiCalendarParser.DefaultShifts }).ToList();
            // A working day with no shifts gets the default shifts, and a non-working day gets an
            // empty shift list.
            var rows2 = days.Select(d => (d.Day, d.Working ? (d.Shifts.Count > 0 ? d.Shifts : (IReadOnlyList<string>)MspdiCalendarParser.DefaultShifts) : (IReadOnlyList<string>)Array.Empty<string>())).ToList();
            var ex = new List<(DateTime Date, IReadOnlyList<string> Shift)>();
            foreach (var x in c.Exceptions ?? Array.Empty<CalendarExceptionDto>())
            {
                // Recurring exceptions are not expanded into days at all; they are only counted.
                if (x.Recurrence != null) { if (counted) recurring++; continue; }
                // Each exception is expanded one day at a time, including both end dates. When
                // Start falls after Finish, no days are added.
                for (var d = x.Start.Date; d <= x.Finish.Date; d = d.AddDays(1))
                {
                    // The 20,000-day cap is shared by all exceptions of the calendar. Once it is
                    // reached, each later exception breaks on its first day and adds to capped
                    // again.
                    if (ex.Count >= 20000) { if (counted) capped++; break; }
                    // A non-working exception day gets no shifts. A working one uses its own
                    // shifts, or the default shifts when it has none.
                    ex.Add((d, !x.Working ? Array.Empty<string>() : x.Shifts is { Count: > 0 } s ? s : MspdiCalendarParser.DefaultShifts));
                }
            }
            // Weekly hours are the sum of every shift of every day. Five days of 08:00-12:00 plus
            // 13:00-17:00 give 40.
            var wk = rows2.Sum(d => d.Item2.Sum(ShiftHours));
            var wd = rows2.Count(d => d.Item2.Count > 0);
            // Continuing that example: 40 hours over 5 working days gives 8 hours a day. With no
            // working days, the value falls back to 8.
            var dayHours = wd > 0 ? wk / wd : hoursPerDay;
            // Month and year totals scale the week by 52/12 and 52, so 40 hours gives 173.3333 and
            // 2080. default_flag is always N.
            Add(rows, "CALENDAR",
                ("clndr_id", id), ("default_flag", "N"), ("clndr_name", Clip(name, 255)), ("proj_id", projId), ("clndr_type", type),
                ("day_hr_cnt", F(dayHours)), ("week_hr_cnt", F(wk > 0 ? wk : hoursPerWeek)), ("month_hr_cnt", F((wk > 0 ? wk : hoursPerWeek) * 52.0 / 12)), ("year_hr_cnt", F((wk > 0 ? wk : hoursPerWeek) * 52)),
                ("rsrc_private", "N"), ("clndr_data", P6ClndrData.Write(rows2, ex)));
        }
        // This map links a project calendar's name to its emitted id, for task calendar lookup. An
        // unnamed calendar is emitted but cannot be found by name, and a repeated name keeps the
        // last id.
        var calIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Project-level calendars are grouped by Uid. The first of each group is emitted, and its
        // Uid becomes the clndr_id.
        if (doc.Calendars.Any(c => c.ResourceUid == null))
            foreach (var cg in doc.Calendars.Where(c => c.ResourceUid == null).GroupBy(c => c.Uid))
            { var c = cg.First(); var id = cg.Key.ToString(Inv); AddCal(c, id, c.Name ?? "Project Calendar", ProjId, "CA_Project", true); if (c.Name != null) calIds[c.Name] = id; }
        // Without any project-level calendar, a copy of the "Standard" template is emitted as
        // "Project Calendar" with id "2".
        if (!doc.Calendars.Any(c => c.ResourceUid == null)) AddCal(bases[0], "2", "Project Calendar", ProjId, "CA_Project", true);
        // The document's named project calendar is used when it was emitted. Otherwise the first
        // id in the name map is used, and when the map is empty the id is "2".
        var projectCal = doc.ProjectCalendar != null && calIds.TryGetValue(doc.ProjectCalendar, out var pc) ? pc : calIds.Values.FirstOrDefault() ?? "2";
        // Resource calendar ids are pre-incremented, so the first resource calendar gets 101, the
        // next 102, and so on.
        var nextCal = 100;
        // Each call emits a new calendar row, so every non-cost resource gets its own calendar
        // even when several share a template. The source is the resource's own calendar, then a
        // template named by the resource's base calendar, then the project calendar, then the
        // summary calendar name, and otherwise "Standard".
        string ResCal(ResourceDto r)
        {
            var base_ = ownCal.GetValueOrDefault(r.Uid)
                ?? baseByName.GetValueOrDefault(r.BaseCalendar ?? doc.ProjectCalendar ?? p?.CalendarName ?? "") ?? bases[0];
            var id = (++nextCal).ToString(Inv);
            // A null projId leaves the row's proj_id unset. counted is false, so resource
            // calendars never change the counters.
            AddCal(base_, id, NameOf(r), null, "CA_Rsrc", false);
            return id;
        }
        // A task whose calendar name is null or was not emitted falls back to the project calendar
        // id.
        string TaskCal(string? name) => name != null && calIds.TryGetValue(name, out var id) ? id : projectCal;
        // Each udf_type_id gets one UDFTYPE row, however many tasks carry a value of its field.
        var typed = new HashSet<string>();
        // Ids 1 and 2 are fixed types. Field-derived ids start from 100, 200 or 300 bases.
        Add(rows, "UDFTYPE", ("udf_type_id", "1"), ("table_name", "PROJECT"), ("udf_type_name", "code"), ("udf_type_label", "Code"), ("logical_data_type", "UDF_CODE"), ("super_flag", "N"), ("export_flag", "Y"));
        Add(rows, "UDFTYPE", ("udf_type_id", "2"), ("table_name", "TASK"), ("udf_type_name", "priority"), ("udf_type_label", "Priority"), ("logical_data_type", "UDF_CODE"), ("super_flag", "N"), ("export_flag", "Y"));

        foreach (var f in doc.Fields)
        {
            // This pass handles text fields only; duration and flag fields get number UDFs in the
            // later loop.
            if (f.Kind != P6FieldKind.Text) continue;
            var label = P6Udf.LabelOf(f.Field);
            // A field counts as project-level when some project field list has a value at Index 1
            // whose text is the field name.
            var lst = doc.ProjectFieldLists.FirstOrDefault(l => doc.ProjectFieldValues.Any(v => v.List == l.List && v.Index == 1 && v.Text == f.Field));
            var table = lst != null ? "PROJECT" : "TASK";
            var base_ = table == "PROJECT" ? 100 : 200;
            // The type id is the field's position among all Index 1 texts plus the base. With
            // texts ["Phase","Zone"], a task field "Zone" gets 1 + 200 = 201. A name not found
            // gives -1, so 199 for a task field.
            var typeId = Array.FindIndex(doc.ProjectFieldValues.Where(v => v.Index == 1).Select(v => v.Text).ToArray(),
                                         t => t == f.Field) + base_;
            // typed.Add returns false for an id already emitted, so the UDFTYPE row is written
            // once per id.
            if (typed.Add(typeId.ToString(Inv))) Add(rows, "UDFTYPE", ("udf_type_id", typeId.ToString(Inv)), ("table_name", table), ("udf_type_name", label), ("udf_type_label", label), ("logical_data_type", "UDF_TEXT"), ("super_flag", "N"), ("export_flag", "Y"));
            // udf_code_id numbering restarts at 1 for each field entry visited by the outer loop.
            var code = 1;
            // This emits a value row for every text entry with the same field and uid.
            // Project-level values attach to project 1, and task values attach to the entry's uid,
            // which must be non-null.
            foreach (var v in doc.Fields.Where(x => x.Field == f.Field && x.Uid == f.Uid && x.Kind == P6FieldKind.Text))
                Add(rows, "UDFVALUE", ("udf_type_id", typeId.ToString(Inv)), ("fk_id", (table == "PROJECT" ? "1" : v.Uid!.Value.ToString(Inv))), ("proj_id", ProjId), ("udf_date", P6Date.Format(v.Date)), ("udf_number", F(v.Number ?? 0)), ("udf_text", v.Text ?? ""), ("udf_code_id", (code++).ToString(Inv)));
        }

        foreach (var t in doc.Tasks)
        {
            // task_type checks milestone first, then summary, then manual method. A task at 100%
            // or more is TK_Complete whatever its Status. task_code prefixes the uid, so Uid 42
            // gives "A42". target_work_qty adds actual and remaining work. driving_path_flag is Y
            // when total slack is zero or negative.
            Add(rows, "TASK",
                ("task_id", t.Uid.ToString(Inv)), ("proj_id", ProjId), ("wbs_id", "1"), ("clndr_id", TaskCal(t.Calendar)), ("phys_complete_pct", F(t.PercentComplete)), ("rev_fdbk_flag", "N"), ("est_wt", F(t.Uid)), ("lock_plan_flag", "N"), ("auto_compute_act_flag", "N"),
                ("complete_pct_type", "CP_Drtn" /* Duration % complete */), ("task_type", t.Milestone ? "TT_FinMile" : t.Summary ? "TT_WBS" : t.Method == TaskMethod.Manual ? "TT_Rsrc" : "TT_Task"),
                ("duration_type", t.Summary ? "DT_FixedDUR2" : t.Method == TaskMethod.Manual ? "DT_FixedDRTN" : "DT_FixedDUR2"), ("status_code", t.PercentComplete >= 100 ? "TK_Complete" : t.Status == P6Status.InProgress ? "TK_Active" : "TK_NotStart"),
                ("task_code", "A" + t.Uid), ("task_name", t.Name ?? "Task " + t.Uid), ("rsrc_id", ""), ("total_float_hr_cnt", F(t.TotalSlackHours)), ("free_float_hr_cnt", F(t.FreeSlackHours)), ("remain_drtn_hr_cnt", F(t.Remaining.TotalHours)), ("act_work_qty", F(t.ActualWork?.TotalHours ?? 0)), ("remain_work_qty", F(t.RemainingWork?.TotalHours ?? 0)), ("target_work_qty", F((t.ActualWork?.TotalHours ?? 0) + (t.RemainingWork?.TotalHours ?? 0))), ("target_drtn_hr_cnt", F(t.Duration.TotalHours)), ("cstr_date", t.Constraint == null ? "" : P6Date.Format(t.ConstraintDate)), ("act_start_date", P6Date.Format(t.ActualStart)), ("act_end_date", P6Date.Format(t.ActualFinish)), ("late_start_date", P6Date.Format(t.LateStart)), ("late_end_date", P6Date.Format(t.LateFinish)), ("expect_end_date", P6Date.Format(t.ExpectedFinish)), ("early_start_date", P6Date.Format(t.EarlyStart)), ("early_end_date", P6Date.Format(t.EarlyFinish)), ("restart_date", P6Date.Format(t.ActualStart)), ("reend_date", P6Date.Format(t.EstimatedFinish)), ("target_start_date", P6Date.Format(t.Start)), ("target_end_date", P6Date.Format(t.Finish)), ("rem_late_start_date", P6Date.Format(t.RemainingEarlyStart)), ("rem_late_end_date", P6Date.Format(t.RemainingEarlyFinish)), ("cstr_type", ConstraintType(t.Constraint)), ("priority_type", "PT_Normal"), ("suspend_date", ""), ("guid", Guid22()), ("cstr_date2", t.Constraint2 == null ? "" : P6Date.Format(t.Constraint2Date)), ("cstr_type2", ConstraintType(t.Constraint2)), ("driving_path_flag", t.TotalSlackHours <= 0 ? "Y" : "N"), ("act_this_per_work_qty", F(t.ActualWork?.TotalHours ?? 0)), ("external_early_start_date", P6Date.Format(t.EarlyStart)), ("external_late_end_date", P6Date.Format(t.LateFinish)), ("create_date", P6Date.Format(DateTime.UtcNow)), ("update_date", P6Date.Format(DateTime.UtcNow)), ("create_user", "admin"), ("update_user", "admin"), ("location_id", "0"), ("crt_path_num", "0"));
        }
        // The id joins source uid, target uid and type, so source 3, target 7 and type 1 give
        // "D3.7.1". The link's target is the successor task_id, and its source is pred_task_id.
        foreach (var l in doc.Links)
            Add(rows, "TASKPRED", ("task_pred_id", $"D{l.SourceUid}.{l.TargetUid}.{l.Type:0}"), ("task_id", l.TargetUid.ToString(Inv)), ("pred_task_id", l.SourceUid.ToString(Inv)), ("proj_id", ProjId), ("pred_proj_id", ProjId), ("pred_type", LinkType(l.Type)), ("lag_hr_cnt", F(l.LagHours)), ("aref", ""), ("arls", ""));
        // ResCal runs while each row's arguments are built, so a calendar row is added per
        // resource in resource order. Units of 50 (percent) give 0.5 per hour, and units of zero
        // or less give 1. Work resources are labor and the other non-cost types are nonlabor.
        foreach (var r in doc.Resources.Where(r => r.Type != ResourceType.Cost))
            Add(rows, "RSRC", ("rsrc_id", r.Uid.ToString(Inv)), ("parent_rsrc_id", ""), ("shift_id", ""), ("user_id", ""), ("pobs_id", ""), ("guid", Guid22()), ("rsrc_name", NameOf(r)), ("email_addr", r.EmailAddress ?? ""), ("rsrc_short_name", ShortName(NameOf(r))), ("def_qty_per_hr", F(r.BaseCalendarUnits > 0 ? r.BaseCalendarUnits / 100.0 : 1)), ("clndr_id", ResCal(r)), ("cost_qty_type", "QT_Hour"), ("ot_factor", "1"), ("active_flag", "Y"), ("auto_compute_act_flag", "N"), ("def_cost_qty_link_flag", "Y"), ("ot_flag", "N"), ("curr_id", "1"), ("unit_id", "1"), ("rsrc_type", r.Type == ResourceType.Work ? "RT_Labor" : "RT_Nonlabor"), ("location_id", "0"), ("rsrc_notes", r.Notes ?? ""), ("load_tasks_flag", "N"), ("level_flag", r.Leveling == LevelingMode.Manual ? "N" : "Y"));
        // acct_id is the 1-based position of AccrueAt in CostAccounts. With
        // ["Start","Prorated","End"], "End" gives "3", and an unlisted value gives "1". A resource
        // with no assignments gets the default uid value as task_id. act_cost prefers the supplied
        // cost total for the uid and otherwise uses CostAmount.
        foreach (var r in doc.Resources.Where(r => r.Type == ResourceType.Cost))
            Add(rows, "PROJCOST", ("cost_item_id", r.Uid.ToString(Inv)), ("acct_id", doc.CostAccounts.IndexOf(r.AccrueAt) is var i && i >= 0 ? (i + 1).ToString(Inv) : "1"), ("pobs_id", ""), ("proj_id", ProjId), ("task_id", r.Assignments.Select(a => a.TaskUid).DefaultIfEmpty().First().ToString(Inv)), ("cost_name", Clip(NameOf(r), 400)), ("vendor_name", Clip(r.EmailAddress ?? "", 40)), ("act_cost", F(cost is not null && cost.TryGetValue(r.Uid, out var onC) ? onC : r.CostAmount)), ("remain_cost", F(r.CostAmount)), ("target_cost", F(r.CostAmount)), ("cost_load_type", "CLT_StTt"), ("auto_compute_act_flag", "Y"), ("target_qty", F(r.Assignments.FirstOrDefault()?.PlannedCost?.Amount ?? 0)), ("qty_name", r.AccrueAt == "Prorated" ? "Prorated" : "Total"), ("cost_descr", r.Code == "Calendar" ? "Calendar" : "Cost"));
        foreach (var f in doc.Fields.Where(f => f.Kind is P6FieldKind.Duration or P6FieldKind.Flag))
        {
            var label = P6Udf.LabelOf(f.Field);
            // The project-level test is the same one the text loop uses. Task-level number fields
            // use base 300, so their ids stay apart from task text ids at base 200.
            var proj = doc.ProjectFieldLists.Any(l => doc.ProjectFieldValues.Any(v => v.List == l.List && v.Index == 1 && v.Text == f.Field));
            var base_ = proj ? 100 : 300;
            var typeId = Array.FindIndex(doc.ProjectFieldValues.Where(v => v.Index == 1).Select(v => v.Text).ToArray(), t => t == f.Field) + base_;
            // A flag is stored as 1. A duration stores its hours, so DurationHours must be
            // present.
            var num = f.Kind == P6FieldKind.Flag ? 1 : f.DurationHours!.Value;
            if (typed.Add(typeId.ToString(Inv))) Add(rows, "UDFTYPE", ("udf_type_id", typeId.ToString(Inv)), ("table_name", proj ? "PROJECT" : "TASK"), ("udf_type_name", label), ("udf_type_label", label), ("logical_data_type", "UDF_NUMBER"), ("super_flag", "N"), ("export_flag", "Y"));
            Add(rows, "UDFVALUE", ("udf_type_id", typeId.ToString(Inv)), ("fk_id", (proj ? "1" : f.Uid!.Value.ToString(Inv))), ("proj_id", ProjId), ("udf_number", F(num)));
        }
        // The rows are serialized together with the version string.
        return P6Rows.Emit(rows, ver);
    }

    /// <summary>
    /// The result is a rate per hour. For example, 800 per "d" with an 8-hour day gives 100. "min"
    /// multiplies by 60, and "mo" and "y" use 52-week scaling. An unknown or null unit, or a
    /// material rate, keeps the amount, and a null rate gives 0.
    /// </summary>
    static double PerUnit(RateDto? rate, bool material, double hoursPerDay, double hoursPerWeek)
    {
        double a = rate?.Amount ?? 0;
        if (material) return a;
        return rate?.Per switch { "min" => a * 60, "d" => a / hoursPerDay, "w" => a / hoursPerWeek, "mo" => a / (hoursPerWeek * 52.0 / 12), "y" => a / (hoursPerWeek * 52), _ => a };
    }

    /// Hours of one "HH:mm-HH:mm" shift segment; "24:00" = 24.
    static double ShiftHours(string shift)
    {
        // The split yields at most two trimmed parts. A missing dash or an unreadable start time
        // gives 0 hours.
        var p = shift.Split('-', 2, StringSplitOptions.TrimEntries);
        if (p.Length != 2 || !TimeSpan.TryParse(p[0], Inv, out var s)) return 0;
        // An end time that cannot be read is treated as equal to the start, which yields 0 hours.
        var end = p[1] == "24:00" ? TimeSpan.FromHours(24) : TimeSpan.TryParse(p[1], Inv, out var e) ? e : s;
        // An end before the start, as in "22:00-06:00", is clamped to 0 rather than counted as
        // negative.
        return Math.Max(0, (end - s).TotalHours);
    }

    static string ShortName(string name)
    {
        // Keeps only letters, digits, '-' and '_', so "Bridge Deck 2" becomes "BridgeDeck2". A
        // name with none of these becomes "BELNOTRO". The result is cut to 20 characters.
        var s = new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return Clip(s.Length > 0 ? s : "BELNOTRO", 20);
    }
    /// <summary>
    /// The 16 Guid bytes encode to 24 Base64 characters ending in "==", and the first 22 keep all
    /// the data.
    /// </summary>
    static string Guid22() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 22);
    /// <summary>
    /// A string no longer than max is returned unchanged, and a longer one is cut to its first max
    /// characters.
    /// </summary>
    static string Clip(string s, int max) => s.Length > max ? s.Substring(0, max) : s;
    /// <summary>
    /// The value is rounded to four decimals and trailing zeros are dropped, so 40.0 gives "40",
    /// 0.5 gives "0.5" and 173.33333 gives "173.3333".
    /// </summary>
    static string F(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero).ToString("0.####", Inv);
    static void Add(P6Rows rows, string table, params (string, string)[] values)
    {
        var row = P6Rows.NewRow();
        // Every schema column is set to null first, so columns that are never mapped stay present
        // but empty.
        foreach (var c in rows.Columns(table)) row[c] = null;
        // The pairs are applied in order, so when a key repeats, the later value wins.
        foreach (var (k, v) in values) row[k] = v;
        rows.Add(table, row);
    }
}
