/*
 * Turns a PMXML document into PMDB-style tables held in a P6Rows object, plus a list of warning
 * strings. Read first declares every table's columns, then walks the root element in a fixed
 * order. It takes the global calendars, resources and code, cost, rate and UDF-type libraries,
 * then each project that has a DataDate with its calendars, WBS tree, activities, relationships,
 * assignments and expenses, and last the baseline projects. Each source element becomes one row
 * through Add, with values read as text by the local V reader and recoded by switch mappings and
 * the date, percent, flag and clock helpers. Baselines are matched against the PROJECT rows
 * already written, so they must come after the projects.
 */
using System.Globalization;
using System.Xml.Linq;
namespace Belnotro.Protocol.P6;
/// <summary>P6 PMXML (APIBusinessObjects) → [Belnotro.Protocol.P6.P6Rows] tables, one per PMDB table name.</summary>
public static class PmxmlReader
{
	/// <summary>Whether the content is PMXML</summary>
	public static bool Looks(string content)
	{
		// Only the first 600 characters are checked, so the marker must sit near the start,
		// normally in the root element's tag or namespace.
		var head = content.Length > 600 ? content[..600] : content;
		// The match ignores case, and a document shorter than 600 characters is checked whole.
		return head.Contains("APIBusinessObjects", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Read the content into tables, with warnings</summary>
	public static PmxmlFile Read(string content, ImportLimits? limits = null)
	{
		// The optional limits are handed to the row store; a null value leaves them unset.
		var rows = new P6Rows { Limits = limits };
		// Warnings collect problems that skip data without aborting the read, and are returned
		// alongside the tables.
		var warnings = new List<string>();
		// Malformed XML makes Parse throw, so Read throws too rather than returning a partial
		// result.
		var xdoc = XDocument.Parse(content);
		var root = xdoc.Root ?? throw new InvalidOperationException("empty XML");
		// Every child name is built in the root's namespace, so lookups match whether or not the
		// export declares a default namespace, as long as children share it.
		XName N(string local) => root.Name.Namespace + local;
		// Returns a child's text, or null when the parent is null, the child is missing, or the
		// child carries a nil attribute set to "true". An empty child still returns an empty
		// string, which Add later treats as no value.
		string? V(XElement? e, string local) => e?.Element(N(local)) is { } t && !t.Attributes().Any(a => a.Name.LocalName == "nil" && a.Value == "true") ? t.Value : null;
		// UDFs live inside their owning element; the owner decides the table key
		void Udfs(XElement owner, string fkId, string? pid)
		{
			// Each UDF element directly under the owner yields one UDFVALUE row, keyed by the
			// owner's id in fk_id.
			foreach (var u in owner.Elements(N("UDF")))
			{
				// If a UDF holds several children of one kind, the last one seen wins.
				string? text = null, num = null, date = null;
				// The value child is sorted by its element name rather than by the UDF type's
				// declared data type.
				foreach (var c in u.Elements())
				{
					// Example: an element named like "StartDateValue" contains "Date" and lands in
					// udf_date with its 'T' replaced; "DoubleValue" lands in udf_number; any other
					// name lands in udf_text.
					var local = c.Name.LocalName;
					// The type reference is read separately below and must not be mistaken for a
					// text value.
					if (local == "TypeObjectId") continue;
					// Date matching uses a substring test, so any element name containing "Date"
					// counts, wherever "Date" appears in it.
					if (local.Contains("Date")) date = D(c.Value);
					else if (local == "IntegerValue" || local == "DoubleValue" || local == "CostValue") num = c.Value;
					else text = c.Value;
				}
				// proj_id is null for owners outside a project, such as resources, since Add drops
				// null values.
				Add(rows, "UDFVALUE", ("udf_type_id", V(u, "TypeObjectId")), ("fk_id", fkId), ("proj_id", pid), ("udf_text", text), ("udf_number", num), ("udf_date", date));
			}
		}

		// Columns must be declared before the first Add, because Add seeds each row from this
		// list. A name in this array with no case in the switch throws at once.
		foreach (var t in (string[])["PROJECT", "UDFTYPE", "UDFVALUE", "PROJWBS", "TASK", "TASKPRED", "RSRC", "RSRCRATE", "TASKRSRC", "CALENDAR",
			"ACTVTYPE", "ACTVCODE", "TASKACTV", "RCATTYPE", "RCATVAL", "RSRCRCAT", "PCATTYPE", "PCATVAL", "PROJPCAT", "COSTTYPE", "ACCOUNT", "PROJCOST"])
			rows.SetColumns(t, t switch
			{
				"PROJECT" => ["proj_id", "proj_short_name", "clndr_id", "plan_start_date", "plan_end_date", "scd_end_date", "last_recalc_date", "guid", "task_code_prefix", "orig_proj_id", "sum_base_proj_id"],
				"UDFTYPE" => ["udf_type_id", "table_name", "logical_data_type", "udf_type_label"],
				"UDFVALUE" => ["udf_type_id", "fk_id", "proj_id", "udf_date", "udf_number", "udf_text"],
				"PROJWBS" => ["wbs_id", "proj_id", "proj_node_flag", "parent_wbs_id", "seq_num", "wbs_short_name", "wbs_name", "guid"],
				"TASK" => ["task_id", "proj_id", "wbs_id", "clndr_id", "task_code", "task_name", "task_type", "status_code", "complete_pct_type", "duration_type",
					"target_drtn_hr_cnt", "remain_drtn_hr_cnt", "phys_complete_pct", "act_work_qty", "remain_work_qty", "early_start_date", "early_end_date",
					"late_start_date", "late_end_date", "act_start_date", "act_end_date", "target_start_date", "target_end_date", "cstr_type", "cstr_date", "guid"],
				"TASKPRED" => ["task_pred_id", "task_id", "pred_task_id", "proj_id", "pred_proj_id", "pred_type", "lag_hr_cnt"],
				"RSRC" => ["rsrc_id", "rsrc_name", "rsrc_short_name", "rsrc_type", "ot_flag", "ot_factor"],
				"RSRCRATE" => ["rsrc_rate_id", "rsrc_id", "max_qty_per_hr", "cost_per_qty", "cost_per_qty2", "cost_per_qty3", "cost_per_qty4", "cost_per_qty5", "start_date"],
				"TASKRSRC" => ["taskrsrc_id", "task_id", "proj_id", "rsrc_id", "target_qty", "target_qty_per_hr", "act_reg_qty", "act_ot_qty", "remain_qty", "cost_per_qty", "cost_qty_link_flag", "rate_type", "target_cost", "act_reg_cost", "act_ot_cost", "remain_cost", "acct_id", "act_start_date", "act_end_date", "restart_date", "reend_date", "target_start_date", "target_end_date"],
				"CALENDAR" => ["clndr_id", "clndr_name", "clndr_type", "day_hr_cnt", "week_hr_cnt", "base_clndr_id", "clndr_data"],
				"ACTVTYPE" => ["actv_code_type_id", "actv_code_type", "seq_num", "actv_code_type_scope", "proj_id"],
				"ACTVCODE" => ["actv_code_id", "actv_code_type_id", "short_name", "actv_code_name", "parent_actv_code_id", "seq_num"],
				"TASKACTV" => ["task_id", "actv_code_type_id", "actv_code_id", "proj_id"],
				"RCATTYPE" => ["rsrc_catg_type_id", "rsrc_catg_type", "seq_num"],
				"RCATVAL" => ["rsrc_catg_id", "rsrc_catg_type_id", "rsrc_catg_short_name", "rsrc_catg_name", "parent_rsrc_catg_id", "seq_num"],
				"RSRCRCAT" => ["rsrc_id", "rsrc_catg_type_id", "rsrc_catg_id"],
				"PCATTYPE" => ["proj_catg_type_id", "proj_catg_type", "seq_num"],
				"PCATVAL" => ["proj_catg_id", "proj_catg_type_id", "proj_catg_short_name", "proj_catg_name", "parent_proj_catg_id", "seq_num"],
				"PROJPCAT" => ["proj_id", "proj_catg_type_id", "proj_catg_id"],
				"COSTTYPE" => ["cost_type_id", "cost_type", "seq_num"],
				"ACCOUNT" => ["acct_id", "parent_acct_id", "acct_short_name", "acct_name", "acct_seq_num"],
				"PROJCOST" => ["cost_item_id", "proj_id", "task_id", "cost_name", "target_cost", "act_cost", "remain_cost", "cost_per_qty", "auto_compute_act_flag", "cost_type_id", "acct_id", "po_number", "vendor_name", "cost_descr"],
				_ => throw new InvalidOperationException("Unknown table: " + t),
			});

		// --------------------------------------------------------------------------------- the global libraries
		foreach (var c in root.Elements(N("Calendar")))
			AddCalendar(rows, c, N, V);

		// Only Resource elements directly under the root are read; nested elements of other types
		// are not searched.
		foreach (var r in root.Elements(N("Resource"))) // Resources, with their resource codes and UDFs
		{
			var resourceId = V(r, "ObjectId");
			// The resource type defaults to RT_Labor for a missing or unlisted value. The overtime
			// flag goes through gn, so "1", "true" or "True" gives Y, another value gives N, and a
			// missing value stays null.
			Add(rows, "RSRC",
				("rsrc_id", resourceId),
				("rsrc_name", V(r, "Name")),
				("rsrc_short_name", V(r, "Id")),
				("rsrc_type", V(r, "ResourceType") switch { "Material" => "RT_Mat", "Nonlabor" => "RT_Equip", _ => "RT_Labor" }),
				("ot_flag", gn(V(r, "OvertimeAllowed"))),
				("ot_factor", V(r, "OvertimeFactor")));
			// Each Code child links the resource to one code type and code value in RSRCRCAT.
			foreach (var rc in r.Elements(N("Code")))
				Add(rows, "RSRCRCAT", ("rsrc_id", V(r, "ObjectId")), ("rsrc_catg_type_id", V(rc, "TypeObjectId")), ("rsrc_catg_id", V(rc, "ValueObjectId")));
			// Resource UDFs get no project id because resources are global.
			Udfs(r, V(r, "ObjectId"), null);
		}
		// The code-type and code-value libraries are copied flat; the value hierarchy is kept only
		// through the parent id column.
		foreach (var t in root.Elements(N("ResourceCodeType")))
			Add(rows, "RCATTYPE", ("rsrc_catg_type_id", V(t, "ObjectId")), ("rsrc_catg_type", V(t, "Name")), ("seq_num", V(t, "SequenceNumber")));
		foreach (var c in root.Elements(N("ResourceCode")))
			Add(rows, "RCATVAL", ("rsrc_catg_id", V(c, "ObjectId")), ("rsrc_catg_type_id", V(c, "CodeTypeObjectId")),
				("rsrc_catg_short_name", V(c, "CodeValue")), ("rsrc_catg_name", V(c, "Description")),
				("parent_rsrc_catg_id", V(c, "ParentObjectId")), ("seq_num", V(c, "SequenceNumber")));
		// PMXML expense categories become the COSTTYPE table that PROJCOST rows point to through
		// cost_type_id.
		foreach (var t in root.Elements(N("ExpenseCategory")))
			Add(rows, "COSTTYPE", ("cost_type_id", V(t, "ObjectId")), ("cost_type", V(t, "Name")), ("seq_num", V(t, "SequenceNumber")));
		// Cost accounts keep their parent id, so the account tree can be rebuilt from ACCOUNT
		// alone.
		foreach (var a in root.Elements(N("CostAccount")))
			Add(rows, "ACCOUNT", ("acct_id", V(a, "ObjectId")), ("parent_acct_id", V(a, "ParentObjectId")),
				("acct_short_name", V(a, "Id")), ("acct_name", V(a, "Name")), ("acct_seq_num", V(a, "SequenceNumber")));
		foreach (var t in root.Elements(N("ProjectCodeType")))
			Add(rows, "PCATTYPE", ("proj_catg_type_id", V(t, "ObjectId")), ("proj_catg_type", V(t, "Name")), ("seq_num", V(t, "SequenceNumber")));
		foreach (var c in root.Elements(N("ProjectCode")))
			Add(rows, "PCATVAL", ("proj_catg_id", V(c, "ObjectId")), ("proj_catg_type_id", V(c, "CodeTypeObjectId")),
				("proj_catg_short_name", V(c, "CodeValue")), ("proj_catg_name", V(c, "Description")),
				("parent_proj_catg_id", V(c, "ParentObjectId")), ("seq_num", V(c, "SequenceNumber")));
		// Rates are global rows tied to a resource by ResourceObjectId, one row per effective
		// date; the date keeps its source text unchanged.
		foreach (var rate in root.Elements(N("ResourceRate")))
			Add(rows, "RSRCRATE", ("rsrc_rate_id", V(rate, "ObjectId")), ("rsrc_id", V(rate, "ResourceObjectId")), ("max_qty_per_hr", V(rate, "MaxUnitsPerTime")),
				("cost_per_qty", V(rate, "PricePerUnit")), ("cost_per_qty2", V(rate, "PricePerUnit2")), ("cost_per_qty3", V(rate, "PricePerUnit3")),
				("cost_per_qty4", V(rate, "PricePerUnit4")), ("cost_per_qty5", V(rate, "PricePerUnit5")), ("start_date", V(rate, "EffectiveDate")));
		// An unknown or missing scope word maps to null rather than to a default scope.
		foreach (var t in root.Elements(N("ActivityCodeType")))
			Add(rows, "ACTVTYPE", ("actv_code_type_id", V(t, "ObjectId")), ("actv_code_type", V(t, "Name")), ("seq_num", V(t, "SequenceNumber")),
				("actv_code_type_scope", V(t, "Scope") switch { "Global" => "AS_Global", "EPS" => "AS_EPS", "Project" => "AS_Project", _ => null }),
				("proj_id", V(t, "ProjectObjectId")));
		foreach (var c in root.Elements(N("ActivityCode")))
			Add(rows, "ACTVCODE", ("actv_code_id", V(c, "ObjectId")), ("actv_code_type_id", V(c, "CodeTypeObjectId")),
				("short_name", V(c, "CodeValue")), ("actv_code_name", V(c, "Description")),
				("parent_actv_code_id", V(c, "ParentObjectId")), ("seq_num", V(c, "SequenceNumber")));
		// An unlisted subject area passes through unchanged, and a missing one stays null. An
		// unlisted data type falls back to FT_TEXT.
		foreach (var ut in root.Elements(N("UDFType")))
			Add(rows, "UDFTYPE", ("udf_type_id", V(ut, "ObjectId")),
				("table_name", V(ut, "SubjectArea") switch { "Activity" => "TASK", "Resource" => "RSRC", "Resource Assignment" => "TASKRSRC", "Project" => "PROJECT", "WBS" => "PROJWBS", var x => x }),
				("logical_data_type", V(ut, "DataType") switch { "Integer" => "FT_INT", "Double" => "FT_FLOAT_2_DECIMALS", "Cost" => "FT_MONEY", "Start Date" => "FT_START_DATE", "Finish Date" => "FT_END_DATE", "Indicator" => "FT_STATICTYPE", _ => "FT_TEXT" }),
				("udf_type_label", V(ut, "Title")));

		// --------------------------------------------------------------------------------------------------- the projects, in full
		foreach (var m in root.Elements(N("Project"))) // Projects
		{
			// A skipped project contributes nothing: no calendars, WBS, activities or UDFs. It is
			// also absent from the snapshot later used to anchor baselines.
			if (V(m, "DataDate") == null) continue; // skip projects without a DataDate
			// A missing ObjectId gives an empty id, which Add then stores as null in every proj_id
			// cell.
			var pid = V(m, "ObjectId") ?? "";

			// plan_end_date and orig_proj_id are not filled for live projects, so they stay null.
			// Braces are trimmed from the GUID.
			Add(rows, "PROJECT", ("proj_id", pid), ("proj_short_name", V(m, "Id")), ("clndr_id", V(m, "ActivityDefaultCalendarObjectId")),
				("plan_start_date", D(V(m, "PlannedStartDate"))), ("scd_end_date", D(V(m, "ScheduledFinishDate"))),
				("last_recalc_date", D(V(m, "DataDate"))), ("guid", V(m, "GUID")?.Trim('{', '}')),
				("task_code_prefix", V(m, "ActivityIdPrefix")), ("sum_base_proj_id", V(m, "CurrentBaselineProjectObjectId")));

			// Project calendars go into the same CALENDAR table as the global ones.
			foreach (var c in m.Elements(N("Calendar")))
				AddCalendar(rows, c, N, V);
			// Project code assignments link this project to a code type and value.
			foreach (var pc in m.Elements(N("Code")))
				Add(rows, "PROJPCAT", ("proj_id", pid), ("proj_catg_type_id", V(pc, "TypeObjectId")), ("proj_catg_id", V(pc, "ValueObjectId")));
			Udfs(m, pid, pid);

			// ----------------------------------------------------------- the WBS tree, rooted at the project node
			// The project itself is the root WBS row (proj_node_flag Y, seq 0), keyed by its
			// WBSObjectId or "node-" + its id. Each WBS element keeps its parent when that
			// parent is another WBS element of this project; otherwise it hangs under the root.
			var WBSObjectId = V(m, "WBSObjectId") ?? "node-" + pid;
			// The root row has no parent_wbs_id, so it is the single top node of this project's
			// tree.
			Add(rows, "PROJWBS", ("wbs_id", WBSObjectId), ("proj_id", pid), ("proj_node_flag", "Y"),
				("wbs_short_name", V(m, "Id")), ("wbs_name", V(m, "Name")), ("seq_num", "0"));
			// Holds this project's WBS ids, so a parent is kept only when it belongs to the same
			// project.
			var wbsIds = m.Elements(N("WBS")).Select(w => V(w, "ObjectId")).Where(x => x != null).ToHashSet()!;
			foreach (var w in m.Elements(N("WBS")))
			{
				// Without this skip, a WBS element sharing the root's id would give a duplicate
				// row for the same node.
				if (V(w, "ObjectId") == WBSObjectId) continue; // the project root row already represents this node
				var parent = V(w, "ParentObjectId");
				// Example, with root R: an element whose parent is another element A of this
				// project gets parent A. One whose parent is R, an id from elsewhere, or missing
				// gets parent R.
				Add(rows, "PROJWBS", ("wbs_id", V(w, "ObjectId")), ("proj_id", pid), ("proj_node_flag", "N"),
					("parent_wbs_id", parent != null && wbsIds.Contains(parent) && parent != WBSObjectId ? parent : WBSObjectId),
					("seq_num", V(w, "SequenceNumber")),
					("wbs_short_name", V(w, "Code")), ("wbs_name", V(w, "Name")), ("guid", V(w, "GUID")?.Trim('{', '}')));
				// WBS UDFs are keyed by the WBS id and carry the owning project id.
				Udfs(w, V(w, "ObjectId"), pid);
			}

			// ----------------------------------------------------------------------------------------------- the activities
			foreach (var a in m.Elements(N("Activity")))
			{
				var taskId = V(a, "ObjectId");
				// Unlisted words fall back to TT_Task, TK_NotStart and CP_Drtn. Any duration type
				// starting with "Fixed Duration" gives DT_FixedDrtn and anything else, null
				// included, gives DT_FixedRate. Pct turns a fraction such as "0.5" into "50", and
				// an unparseable one into null. Constraint maps unknown words to null.
				Add(rows, "TASK", ("task_id", taskId), ("proj_id", pid), ("wbs_id", V(a, "WBSObjectId")), ("clndr_id", V(a, "CalendarObjectId")),
					("task_code", V(a, "Id")), ("task_name", V(a, "Name")),
					("task_type", V(a, "Type") switch { "Start Milestone" => "TT_Mile", "Finish Milestone" => "TT_FinMile", "Level of Effort" => "TT_LOE", "WBS Summary" => "TT_WBS", "Resource Dependent" => "TT_Rsrc", _ => "TT_Task" }),
					("status_code", V(a, "Status") switch { "Completed" => "TK_Complete", "In Progress" => "TK_Active", _ => "TK_NotStart" }),
					("complete_pct_type", V(a, "PercentCompleteType") switch { "Physical" => "CP_Phys", "Units" => "CP_Units", _ => "CP_Drtn" }),
					("duration_type", V(a, "DurationType") is { } dt && dt.StartsWith("Fixed Duration", StringComparison.OrdinalIgnoreCase) ? "DT_FixedDrtn" : "DT_FixedRate"),
					("target_drtn_hr_cnt", V(a, "PlannedDuration")), ("remain_drtn_hr_cnt", V(a, "RemainingDuration")),
					("phys_complete_pct", Pct(V(a, "PhysicalPercentComplete"))),
					("act_work_qty", V(a, "ActualLaborUnits")), ("remain_work_qty", V(a, "RemainingLaborUnits")),
					("early_start_date", D(V(a, "StartDate"))), ("early_end_date", D(V(a, "FinishDate"))),
					("late_start_date", D(V(a, "RemainingLateStartDate"))), ("late_end_date", D(V(a, "RemainingLateFinishDate"))),
					("act_start_date", D(V(a, "ActualStartDate"))), ("act_end_date", D(V(a, "ActualFinishDate"))),
					("target_start_date", D(V(a, "PlannedStartDate"))), ("target_end_date", D(V(a, "PlannedFinishDate"))),
					("cstr_type", Constraint(V(a, "PrimaryConstraintType"))), ("cstr_date", D(V(a, "PrimaryConstraintDate"))),
					("guid", V(a, "GUID")?.Trim('{', '}')));
				// Activity code assignments repeat the project id so TASKACTV rows can be filtered
				// per project.
				foreach (var ac in a.Elements(N("Code")))
					Add(rows, "TASKACTV", ("task_id", taskId), ("actv_code_type_id", V(ac, "TypeObjectId")), ("actv_code_id", V(ac, "ValueObjectId")), ("proj_id", pid));
				// Activity UDFs are keyed by the activity's ObjectId.
				Udfs(a, taskId, pid);
			}

			// ------------------------------------------------------------------------------------------------ relationships
			foreach (var r in m.Elements(N("Relationship")))
				Add(rows, "TASKPRED", ("task_pred_id", V(r, "ObjectId")), ("task_id", V(r, "SuccessorActivityObjectId")), ("pred_task_id", V(r, "PredecessorActivityObjectId")),
					("proj_id", V(r, "SuccessorProjectObjectId") ?? pid), ("pred_proj_id", V(r, "PredecessorProjectObjectId") ?? pid),
					("pred_type", V(r, "Type") switch { "Start to Start" => "PR_SS", "Finish to Finish" => "PR_FF", "Start to Finish" => "PR_SF", _ => "PR_FS" }),
					("lag_hr_cnt", V(r, "Lag")));

			// ------------------------------------------------------------------------------------------- resource assignments
			foreach (var x in m.Elements(N("ResourceAssignment")))
			{
				// The relationship rows above fall back to this project's id when a side's project
				// id is missing, and a missing or unlisted type becomes PR_FS. Here a missing rate
				// type stays null, while an unlisted one becomes COST_PER_QTY.
				Add(rows, "TASKRSRC", ("taskrsrc_id", V(x, "ObjectId")), ("task_id", V(x, "ActivityObjectId")), ("proj_id", pid), ("rsrc_id", V(x, "ResourceObjectId")),
					("target_qty", V(x, "PlannedUnits")), ("target_qty_per_hr", V(x, "PlannedUnitsPerTime")),
					("act_reg_qty", V(x, "ActualRegularUnits")), ("act_ot_qty", V(x, "ActualOvertimeUnits")), ("remain_qty", V(x, "RemainingUnits")),
					("cost_per_qty", V(x, "PricePerUnit")), ("cost_qty_link_flag", gn(V(x, "IsCostUnitsLinked"))),
					("rate_type", V(x, "RateType") switch { "Price / Unit 2" => "COST_PER_QTY2", "Price / Unit 3" => "COST_PER_QTY3", "Price / Unit 4" => "COST_PER_QTY4", "Price / Unit 5" => "COST_PER_QTY5", null => null, _ => "COST_PER_QTY" }),
					("target_cost", V(x, "PlannedCost")), ("act_reg_cost", V(x, "ActualRegularCost")), ("act_ot_cost", V(x, "ActualOvertimeCost")), ("remain_cost", V(x, "RemainingCost")),
					("acct_id", V(x, "CostAccountObjectId")), ("act_start_date", D(V(x, "ActualStartDate"))), ("act_end_date", D(V(x, "ActualFinishDate"))),
					("restart_date", D(V(x, "RemainingStartDate"))), ("reend_date", D(V(x, "RemainingFinishDate"))),
					("target_start_date", D(V(x, "PlannedStartDate"))), ("target_end_date", D(V(x, "PlannedFinishDate"))));
				// A missing assignment ObjectId still reaches Udfs, and Add then leaves fk_id
				// null.
				Udfs(x, V(x, "ObjectId")!, pid);
			}

			// ------------------------------------------------------------------------------------------------- non-labor costs
			foreach (var e in m.Elements(N("ActivityExpense")))
			{
				// Each activity expense becomes one PROJCOST row; its auto-compute flag goes
				// through gn.
				Add(rows, "PROJCOST", ("cost_item_id", V(e, "ObjectId")), ("proj_id", pid), ("task_id", V(e, "ActivityObjectId")), ("cost_name", V(e, "ExpenseItem")),
					("target_cost", V(e, "PlannedCost")), ("act_cost", V(e, "ActualCost")), ("remain_cost", V(e, "RemainingCost")), ("cost_per_qty", V(e, "PricePerUnit")),
					("auto_compute_act_flag", gn(V(e, "AutoComputeActuals"))), ("cost_type_id", V(e, "ExpenseCategoryObjectId")), ("acct_id", V(e, "CostAccountObjectId")),
					("po_number", V(e, "DocumentNumber")), ("vendor_name", V(e, "Vendor")), ("cost_descr", V(e, "ExpenseDescription")));
				// Expense UDFs are keyed by the expense's ObjectId.
				Udfs(e, V(e, "ObjectId")!, pid);
			}
		}

		// ----------------------------------------------------------------------------------------------- project baselines
		// A BaselineProject → a PROJECT row whose proj_id is the baseline id, linked to its project through orig_proj_id
		// (no WBS). Its activities → TASK rows under that id. A baseline with no anchor is skipped with a warning.
		var header = rows.Table("PROJECT").ToList();      // a snapshot of the live projects — their current-baseline pointers resolve targets
		// The snapshot is taken before this loop, so baseline rows added here never act as anchors
		// for later baselines.
		foreach (var bm in root.Elements(N("BaselineProject")))
		{
			// A baseline without an ObjectId can still be anchored through
			// OriginalProjectObjectId. It cannot match a current-baseline pointer, because Add
			// never stores an empty value.
			var bid = V(bm, "ObjectId") ?? "";
			// OriginalProjectObjectId first; else the project whose CurrentBaselineProjectObjectId
			// points to this baseline. An unmatched one is skipped.
			var orig = V(bm, "OriginalProjectObjectId") ?? header.FirstOrDefault(m => m.GetValueOrDefault("sum_base_proj_id") == bid)?.GetValueOrDefault("proj_id");
			// Example: baseline B has no OriginalProjectObjectId and live project P has
			// sum_base_proj_id B, so the anchor is P. With neither, the baseline and its
			// activities are dropped and a warning names it.
			if (orig is not { } anchor) { warnings.Add($"baseline \"{V(bm, "Id")}\" not linked to a project — skipped"); continue; }
			// The baseline's PROJECT row fills only four columns; every other column stays null.
			Add(rows, "PROJECT", ("proj_id", bid), ("proj_short_name", V(bm, "Id")), ("orig_proj_id", anchor), ("last_recalc_date", D(V(bm, "DataDate"))));
			// Baseline activities fill only ids, names, planned duration and dates. No WBS,
			// calendar, codes or UDFs are read for them.
			foreach (var ba in bm.Elements(N("Activity")))
				Add(rows, "TASK", ("task_id", V(ba, "ObjectId")), ("proj_id", bid), ("task_code", V(ba, "Id")), ("task_name", V(ba, "Name")),
					("target_drtn_hr_cnt", V(ba, "PlannedDuration")),
					("early_start_date", D(V(ba, "StartDate"))), ("early_end_date", D(V(ba, "FinishDate"))),
					("act_start_date", D(V(ba, "ActualStartDate"))), ("act_end_date", D(V(ba, "ActualFinishDate"))),
					("target_start_date", D(V(ba, "PlannedStartDate"))), ("target_end_date", D(V(ba, "PlannedFinishDate"))));
		}

		// The check counts every PROJECT row, so an anchored baseline also prevents the warning.
		if (rows.Table("PROJECT").Count == 0) warnings.Add("no full Project (with a DataDate) found — is this a P6 XML export?");
		return new PmxmlFile(rows, warnings);
	}

	// --------------------------------------------------------------------------------------------------- helpers
	static void Add(P6Rows rows, string table, params (string Col, string? Val)[] cells)
	{
		// Each row starts with every declared column set to null, so all rows of a table have the
		// same keys.
		var r = P6Rows.NewRow();
		// Relies on the columns having been declared for this table first.
		foreach (var c in rows.Columns(table)) r[c] = null;
		// Null or empty values are skipped, so such cells keep the null seeded above.
		foreach (var (col, val) in cells) if (val is { Length: > 0 }) r[col] = val;
		// Rows are appended in call order, so table order follows document order.
		rows.Add(table, r);
	}

	// ISO date-times: the 'T' separator becomes a space
	static string? D(string? iso) => iso is { Length: > 0 } ? iso.Replace('T', ' ') : null;
	// Pct-complete fraction → the 0-100 percent string, rounded to one decimal
	static string? Pct(string? fraction) => double.TryParse(fraction, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
		? Math.Round(d * 100, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) : null;
	// Constraint words → the PMDB cstr_type codes
	static string? Constraint(string? word) => word switch
	{
		"Start On" or "Mandatory Start" => "CS_MSO",
		"Finish On" or "Mandatory Finish" => "CS_MEO",
		"Start On or After" => "CS_MSOA",
		"Start On or Before" => "CS_MSOB",
		"Finish On or After" => "CS_MEOA",
		"Finish On or Before" => "CS_MEOB",
		"As Late As Possible" => "CS_ALAP",
		_ => null,
	};

	// P6 clock values → 'HH:MM'; an end that reaches the next day becomes 00:00
	static string? Hhmm(string? t, bool end = false)
	{
		// A missing or unparseable clock value gives null, and Hours then drops that whole work
		// period.
		if (t == null || !TimeSpan.TryParse(t, CultureInfo.InvariantCulture, out var span)) return null;
		// Only end times are rounded. Example: "16:59" becomes 17:00 and "12:29" becomes 12:30,
		// while "12:25" is left as is.
		if (end && span.Minutes % 10 == 9) span += TimeSpan.FromMinutes(1); // an end at :x9 is rounded up to the next 10-minute mark
		// Example: an end of "23:59" is rounded to one full day, so Days is 1 and the result is
		// "00:00".
		if (end && span.Days >= 1) return "00:00"; // the period end: midnight of the following day
		// Seconds are dropped, and hours and minutes are zero-padded to two digits.
		return $"{span.Hours:00}:{span.Minutes:00}";
	}

	// A calendar → a CALENDAR row, its clndr_data built by P6ClndrData
	static void AddCalendar(P6Rows rows, XElement cal, Func<string, XName> N, Func<XElement?, string, string?> V)
	{
		// The standard week's days and the dated exceptions, each with its work periods
		var week = (cal.Element(N("StandardWorkWeek"))?.Elements(N("StandardWorkHours")) ?? Array.Empty<XElement>()).Where(d => V(d, "DayOfWeek") is { Length: > 0 })
			.Select(d => (D: V(d, "DayOfWeek")!, H: Hours(d))).ToList();
		// Week entries without a DayOfWeek are dropped above. Here, exceptions whose Date does not
		// parse with the invariant culture are dropped too, so a bad date removes that exception
		// and its periods.
		var exceptions = (cal.Element(N("HolidayOrExceptions"))?.Elements(N("HolidayOrException")) ?? Array.Empty<XElement>())
							.Select(ex => (IsDay: DateTime.TryParse(V(ex, "Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d), D: d, H: Hours(ex)))
							.Where(x => x.IsDay).Select(x => (D: x.D, H: x.H)).ToList();
		// The week list and the dated exception list, each with its periods, are handed to
		// P6ClndrData.Write, and its string becomes clndr_data.
		var data = P6ClndrData.Write(week, exceptions);
		// Only the type "Resource" gives CA_Rsrc; any other or missing type gives CA_Base.
		Add(rows, "CALENDAR", ("clndr_id", V(cal, "ObjectId")), ("clndr_name", V(cal, "Name")), ("clndr_type", V(cal, "Type") == "Resource" ? "CA_Rsrc" : "CA_Base"),
			("day_hr_cnt", V(cal, "HoursPerDay")), ("week_hr_cnt", V(cal, "HoursPerWeek")), ("base_clndr_id", V(cal, "BaseCalendarObjectId")), ("clndr_data", data));

		// Each WorkTime becomes "HH:MM-HH:MM", and a finish of "00:00" is written as "24:00".
		// Example: start "08:00" with finish "23:59" gives "08:00-24:00", and with finish "16:59"
		// gives "08:00-17:00".
		IReadOnlyList<string> Hours(XElement e) => e.Elements(N("WorkTime"))
			.Select(w => (S: Hhmm(V(w, "Start")), F: Hhmm(V(w, "Finish"), end: true))).Where(x => x.S != null && x.F != null)
			.Select(x => x.S + "-" + (x.F == "00:00" ? "24:00" : x.F)).ToList();
	}

	// 1/true/True → Y, any other value → N
	internal static string? gn(string? v) => v == null ? null : (v == "1" || v == "true" || v == "True") ? "Y" : "N";

	/// <summary>The tables and any warnings of a PMXML read</summary>
	public sealed record PmxmlFile(P6Rows Rows, IReadOnlyList<string> Warnings);
}
