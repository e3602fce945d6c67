// Stands in for Microsoft Project: the Application object (_MSProject and its events, _EProjectApp2_Event) over
// in-memory projects: the open projects and the active one, a window per project with its selection, options,
// undo transactions (each labelled transaction keeps a snapshot of the project from before it, so Undo really
// restores it), custom fields, baselines, cutting and pasting rows, sorting, moving tasks by days, WBS codes,
// files (the stand-in's own format: the project state as JSON; MSPDI for the XML format), and the
// events the add-in subscribes, raised when the state changes. Members whose verb work comes later throw
// NotSupportedException("stand-in: … not implemented yet").
namespace Belnotro.Stubs.MsProject;

using System.Globalization;
using System.Runtime.InteropServices;
using M = Microsoft.Office.Interop.MSProject;

public class StandInApp : M.Application
{
	internal readonly List<StandInProject> OpenProjects = new();
	private readonly Dictionary<StandInProject, StandInWindow> _windows = new();
	private StandInProject? _active;
	private int _untitled;

	public StandInApp() { }

	private static bool Given(object? value) => value is not null and not System.Reflection.Missing;

	private static NotSupportedException Later(string member) => new($"stand-in: {member} not implemented yet");

	/// <summary>The active project, else an error as MS Project gives with no project open.</summary>
	private StandInProject Active => _active ?? throw new COMException("No project is open.", unchecked((int)0x800A03EC));

	internal StandInWindow WindowOf(StandInProject project)
	{
		if (!_windows.TryGetValue(project, out var window)) _windows[project] = window = new StandInWindow(this, project);
		return window;
	}

	/// <summary>A new empty project ("Project1", "Project2", …), made active.</summary>
	public StandInProject NewProject()
	{
		var project = new StandInProject(this, new ProjectData(), "Project" + ++_untitled);
		OpenProjects.Add(project);
		ActivateProject(project);
		return project;
	}

	internal void ActivateProject(StandInProject project)
	{
		if (_active == project) return;
		_active = project;
		WindowActivate?.Invoke(WindowOf(project));
	}

	// ---- Events (_EProjectApp2_Event), raised by the model on its own changes.

	// The interface's vtable gaps: the compiler does not count them as members to implement, but Mono fills the
	// interface's slots by name from virtual methods, so each stand-in class with gaps declares them virtual (and is not sealed).
	public virtual void _VtblGap1_2() { }
	public virtual void _VtblGap2_16() { }
	public virtual void _VtblGap3_4() { }
	public virtual void _VtblGap4_12() { }
	public virtual void _VtblGap5_26() { }

	public event M._EProjectApp2_ProjectBeforeTaskDeleteEventHandler? ProjectBeforeTaskDelete;
	public event M._EProjectApp2_ProjectBeforeResourceDeleteEventHandler? ProjectBeforeResourceDelete;
	public event M._EProjectApp2_ProjectBeforeAssignmentDeleteEventHandler? ProjectBeforeAssignmentDelete;
	public event M._EProjectApp2_ProjectBeforeTaskChangeEventHandler? ProjectBeforeTaskChange;
	public event M._EProjectApp2_ProjectBeforeResourceChangeEventHandler? ProjectBeforeResourceChange;
	public event M._EProjectApp2_ProjectBeforeAssignmentChangeEventHandler? ProjectBeforeAssignmentChange;
	public event M._EProjectApp2_WindowSelectionChangeEventHandler? WindowSelectionChange;
	public event M._EProjectApp2_WindowActivateEventHandler? WindowActivate;
	public event M._EProjectApp2_ProjectTaskNewEventHandler? ProjectTaskNew;
	public event M._EProjectApp2_ProjectResourceNewEventHandler? ProjectResourceNew;
	public event M._EProjectApp2_ProjectAssignmentNewEventHandler? ProjectAssignmentNew;
	public event M._EProjectApp2_ProjectBeforeSaveBaselineEventHandler? ProjectBeforeSaveBaseline;
	public event M._EProjectApp2_ProjectBeforeClearBaselineEventHandler? ProjectBeforeClearBaseline;
	public event M._EProjectApp2_OnUndoOrRedoEventHandler? OnUndoOrRedo;

	/// <summary>Raises the change event; true when a handler cancels the change.</summary>
	internal bool BeforeTaskChange(StandInTask task, string field, object? value)
	{
		bool cancel = false;
		ProjectBeforeTaskChange?.Invoke(task, TaskFieldTable.Of(field), value!, ref cancel);
		return cancel;
	}

	internal bool BeforeTaskDelete(StandInTask task)
	{
		bool cancel = false;
		ProjectBeforeTaskDelete?.Invoke(task, ref cancel);
		return cancel;
	}

	internal bool BeforeResourceChange(StandInResource resource, string field, object? value)
	{
		bool cancel = false;
		ProjectBeforeResourceChange?.Invoke(resource, TaskFieldTable.Of(field), value!, ref cancel);
		return cancel;
	}

	internal bool BeforeResourceDelete(StandInResource resource)
	{
		bool cancel = false;
		ProjectBeforeResourceDelete?.Invoke(resource, ref cancel);
		return cancel;
	}

	internal bool BeforeAssignmentChange(StandInAssignment assignment, object? value)
	{
		bool cancel = false;
		ProjectBeforeAssignmentChange?.Invoke(assignment, default, value!, ref cancel);
		return cancel;
	}

	internal bool BeforeAssignmentDelete(StandInAssignment assignment)
	{
		bool cancel = false;
		ProjectBeforeAssignmentDelete?.Invoke(assignment, ref cancel);
		return cancel;
	}

	internal void TaskNew(StandInProject project, int id) => ProjectTaskNew?.Invoke(project, id);

	internal void ResourceNew(StandInProject project, int id) => ProjectResourceNew?.Invoke(project, id);

	internal void AssignmentNew(StandInProject project, int id) => ProjectAssignmentNew?.Invoke(project, id);

	internal void SelectionChanged(StandInWindow window) =>
		WindowSelectionChange?.Invoke(window, window.Selection, 0);

	// ---- The active project, window and selection.

	public M.Project ActiveProject => Active;

	public M.Selection ActiveSelection => WindowOf(Active).Selection;

	public M.Window ActiveWindow => _active is null ? null! : WindowOf(_active);

	public M.Projects Projects => new ProjectList(this);

	public bool DisplayAlerts { get; set; } = true;

	public bool ScreenUpdating { get; set; } = true;

	public string StatusBar { get; set; } = "";

	public M.PjCalculation Calculation { get; set; } = M.PjCalculation.pjAutomatic;

	public M.PjAssignmentUnits ShowAssignmentUnitsAs
	{
		get => Active.ShowAssignmentUnitsAs;
		set => Active.ShowAssignmentUnitsAs = value;
	}

	// ---- Leveling.

	public bool AutoClearLeveling { get; set; } = true;

	public bool LevelFreeformTasks { get; set; } = true;

	public M.PjLevelOrder LevelOrder { get; set; } = M.PjLevelOrder.pjLevelStandard;

	public M.PjLevelPeriodBasis LevelPeriodBasis { get; set; } = M.PjLevelPeriodBasis.pjDayByDay;

	public bool LevelWithinSlack { get; set; }

	public bool LevelingCanSplit { get; set; } = true;

	/// <summary>
	/// Levels by delaying whole tasks (their leveling delay, in working minutes). In the leveling order, each
	/// automatic leaf task with assignments (the selected ones unless All; within the leveling range) waits until
	/// each work resource's units, with those of the tasks already placed beside it (but for those that follow it by links), fit its Max Units. Within
	/// slack, a task that would need more delay than its total slack is left where it is. Manual tasks stay put.
	/// </summary>
	public bool LevelNow(bool All)
	{
		var project = Active;
		var data = project.Data;
		var chosen = TasksFor(All).Where(t => !t.Summary && !t.D.Manual && data.Assignments.Any(a => a.TaskUid == t.UniqueID)
			&& (data.LevelEntireProject || t.StartDate >= (data.LevelFromDate ?? DateTime.MinValue) && t.StartDate <= (data.LevelToDate ?? DateTime.MaxValue))).ToList();
		if (AutoClearLeveling) foreach (var t in chosen) t.D.LevelingDelay = 0;
		var placed = data.Tasks.Select(project.TaskOf).Where(t => !t.Summary && !chosen.Contains(t)).ToList();
		var order = LevelOrder switch
		{
			M.PjLevelOrder.pjLevelID => chosen.OrderBy(t => t.ID),
			M.PjLevelOrder.pjLevelPriority => chosen.OrderByDescending(t => t.Priority).ThenBy(t => t.ID),
			_ => chosen.OrderBy(t => t.StartDate).ThenByDescending(t => t.Priority).ThenBy(t => t.ID),
		};
		foreach (var task in order.ToList())
		{
			double was = task.D.LevelingDelay, slack = Convert.ToDouble(task.TotalSlack);
			// A placed task that follows this one by links moves with it, so no delay can clear it.
			var following = Dependencies.Following(data, task.UniqueID);
			var beside = placed.Where(o => !following.Contains(o.UniqueID)).ToList();
			while (Overload(project, task, beside) is { } until && WorkTime.Minutes(project.ProjectCalendar, task.StartDate, until) is var more && more > 0)
				task.D.LevelingDelay += more;
			if (LevelWithinSlack && task.D.LevelingDelay - was > slack) task.D.LevelingDelay = was;
			placed.Add(task);
		}
		project.Dirty();
		return true;
	}

	/// <summary>The earliest finish of a placed task beside <paramref name="task"/> that overloads a work resource they share, or null.</summary>
	private static DateTime? Overload(StandInProject project, StandInTask task, List<StandInTask> placed)
	{
		var data = project.Data;
		DateTime start = task.StartDate, finish = task.FinishDate, until = DateTime.MaxValue;
		foreach (var mine in data.Assignments.Where(a => a.TaskUid == task.UniqueID))
		{
			var resource = data.Resources.FirstOrDefault(r => r.Uid == mine.ResourceUid);
			if (resource is null || resource.Type != 0) continue;
			var beside = placed.Where(o => o.StartDate < finish && o.FinishDate > start)
				.SelectMany(o => data.Assignments.Where(a => a.TaskUid == o.UniqueID && a.ResourceUid == mine.ResourceUid).Select(a => (Task: o, a.Units))).ToList();
			if (beside.Count == 0 || mine.Units + beside.Sum(b => b.Units) <= resource.MaxUnits + 1e-9) continue;
			var end = beside.Min(b => b.Task.FinishDate);
			if (end < until) until = end;
		}
		return until == DateTime.MaxValue ? null : until;
	}

	/// <summary>Takes the leveling delay off every task (All) or the selected ones.</summary>
	public bool LevelingClear(bool All)
	{
		foreach (var task in TasksFor(All)) task.D.LevelingDelay = 0;
		Active.Dirty();
		return true;
	}

	// ---- Calendars.

	public void BaseCalendarCreate(string Name, [Optional] object FromName) =>
		Active.BaseCalendars.Add(Name, Given(FromName) ? FromName : Type.Missing);

	public void BaseCalendarDelete(string Name)
	{
		var cal = Active.FindCalendar(Name) ?? throw new ArgumentException($"no base calendar {Name}");
		if (string.Equals(Active.Data.CalendarName, Name, StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("the project calendar cannot be deleted");
		Active.Data.Calendars.Remove(cal);
		Active.Dirty();
	}

	/// <summary>Back to the standard working week, with no exceptions.</summary>
	public void BaseCalendarReset(string Name)
	{
		var cal = Active.FindCalendar(Name) ?? throw new ArgumentException($"no base calendar {Name}");
		var fresh = CalendarData.Standard(Name);
		cal.Days = fresh.Days;
		cal.Exceptions.Clear();
		Active.Dirty();
	}

	/// <summary>A resource's calendar back to its base calendar's working time.</summary>
	public void ResourceCalendarReset(string Name)
	{
		var cal = Active.Data.Calendars.FirstOrDefault(c => c.ResourceUid is not null && c.Name == Name)
			?? throw new ArgumentException($"no resource calendar {Name}");
		var from = Active.FindCalendar(cal.BaseName) ?? Active.ProjectCalendar;
		cal.Days = ProjectData.FromJson(new ProjectData { Calendars = { from } }.ToJson()).Calendars.Last().Days;
		cal.Exceptions.Clear();
		Active.Dirty();
	}

	/// <summary>Dates are worked out when read, so there is nothing left to calculate.</summary>
	public void CalculateProject() { }

	// ---- Baselines. Into/From: 0 the baseline, 1-10 interim plan N (StartN/FinishN), 11-20 baseline 1-10.

	private IEnumerable<StandInTask> TasksFor(bool all) =>
		all ? Active.Data.Tasks.Select(Active.TaskOf) : WindowOf(Active).SelectedTasks();

	public bool BaselineSave(bool All, [Optional] object Copy, [Optional] object Into, [Optional] object RollupToSummaryTasks, [Optional] object RollupFromSubtasks, [Optional] object SetInterim)
	{
		int into = Given(Into) ? Convert.ToInt32(Into) : 0;
		bool interim = into is >= 1 and <= 10;
		ProjectBeforeSaveBaseline?.Invoke(Active, interim, default, default, (M.PjSaveBaselineTo)into, All, false, false, null!);
		foreach (var task in TasksFor(All))
		{
			var d = task.D;
			if (interim)
			{
				Fields.Set(d, $"Start{into}", task.StartDate);
				Fields.Set(d, $"Finish{into}", task.FinishDate);
				continue;
			}
			string prefix = into == 0 ? "Baseline" : $"Baseline{into - 10}";
			Fields.Set(d, prefix + "Start", task.StartDate);
			Fields.Set(d, prefix + "Finish", task.FinishDate);
			Fields.Set(d, prefix + "Duration", task.DurationMinutes);
			Fields.Set(d, prefix + "Work", task.Work);
			Fields.Set(d, prefix + "Cost", task.Cost);
		}
		Active.Dirty();
		return true;
	}

	public object BaselineClear([Optional] object All, [Optional] object From)
	{
		bool all = !Given(All) || Convert.ToBoolean(All);
		int from = Given(From) ? Convert.ToInt32(From) : 0;
		bool interim = from is >= 1 and <= 10;
		ProjectBeforeClearBaseline?.Invoke(Active, interim, default, (M.PjSaveBaselineTo)from, all, null!);
		string[] names = interim ? new[] { $"Start{from}", $"Finish{from}" }
			: new[] { "Start", "Finish", "Duration", "Work", "Cost" }.Select(n => (from == 0 ? "Baseline" : $"Baseline{from - 10}") + n).ToArray();
		foreach (var task in TasksFor(all))
			foreach (var name in names)
			{
				task.D.Dates.Remove(name);
				task.D.Numbers.Remove(name);
			}
		Active.Dirty();
		return true;
	}

	// ---- Undo: a stack of labelled transactions, newest first, each with the project as it was before it.

	private sealed record UndoEntry(string Label, string Guid, StandInProject Project, string Before);

	private readonly List<UndoEntry> _undo = new();
	private int _transactionDepth;
	private (string Label, string Guid, StandInProject Project, string Before)? _open;

	public IReadOnlyList<string> UndoLabels => _undo.Select(e => e.Label).ToList();

	public void OpenUndoTransaction(string Label, [Optional] object Guid)
	{
		if (_transactionDepth++ > 0) return;
		_open = (Label, Given(Guid) ? Convert.ToString(Guid)! : System.Guid.NewGuid().ToString(), Active, Active.Data.ToJson());
	}

	/// <summary>Closes the transaction; it becomes an undo entry when it changed the project.</summary>
	public void CloseUndoTransaction()
	{
		if (_transactionDepth == 0) throw new InvalidOperationException("no undo transaction is open");
		if (--_transactionDepth > 0 || _open is not { } open) return;
		_open = null;
		if (open.Project.Data.ToJson() != open.Before)
			_undo.Insert(0, new UndoEntry(open.Label, open.Guid, open.Project, open.Before));
	}

	public int GetUndoListCount() => _undo.Count;

	/// <summary>Index 1 is the newest entry.</summary>
	public string GetUndoListItem(int Index) => _undo[Index - 1].Label;

	/// <summary>Undoes the newest Times entries: each project goes back to its state before the oldest of them.</summary>
	public bool Undo(int Times)
	{
		if (Times < 1 || _undo.Count < Times) return false;
		var undone = _undo.Take(Times).ToList();
		_undo.RemoveRange(0, Times);
		foreach (var entry in undone)
		{
			if (OpenProjects.Contains(entry.Project)) entry.Project.Restore(ProjectData.FromJson(entry.Before));
			OnUndoOrRedo?.Invoke(entry.Label, entry.Guid, true);
		}
		return true;
	}

	// ---- Custom fields, kept per project by the field's enum name.

	private CustomFieldData Custom(M.PjCustomField field)
	{
		var key = field.ToString();
		if (!Active.Data.CustomFields.TryGetValue(key, out var data)) Active.Data.CustomFields[key] = data = new CustomFieldData();
		return data;
	}

	public string CustomFieldGetName(M.PjCustomField FieldID) =>
		Active.Data.CustomFields.TryGetValue(FieldID.ToString(), out var data) ? data.Title ?? "" : "";

	public bool CustomFieldProperties(M.PjCustomField FieldID, M.PjCustomFieldAttribute Attribute, M.PjSummaryCalc SummaryCalc, bool Option4, bool Option5)
	{
		var data = Custom(FieldID);
		data.Attribute = (int)Attribute;
		data.SummaryCalc = (int)SummaryCalc;
		Active.Dirty();
		return true;
	}

	public void CustomFieldRename(M.PjCustomField FieldID, string NewName, [Optional] object Description)
	{
		Custom(FieldID).Title = NewName;
		Active.Dirty();
	}

	public void CustomFieldSetFormula(M.PjCustomField FieldID, string Formula)
	{
		Custom(FieldID).Formula = Formula;
		Active.Dirty();
	}

	public bool CustomFieldValueList(M.PjCustomField FieldID, [Optional] object Option2, [Optional] object Option3, bool RestrictToList, bool AllowOtherValues, bool Option6, M.PjListOrder ListOrder)
	{
		Custom(FieldID).RestrictToList = RestrictToList && !AllowOtherValues;
		Active.Dirty();
		return true;
	}

	public void CustomFieldValueListAdd(M.PjCustomField FieldID, string Value, [Optional] object Description)
	{
		Custom(FieldID).Values.Add(Value);
		Active.Dirty();
	}

	public void CustomFieldValueListDelete(M.PjCustomField FieldID, int Index)
	{
		Custom(FieldID).Values.RemoveAt(Index - 1);
		Active.Dirty();
	}

	public string FieldConstantToFieldName(M.PjField Field)
	{
		int i = (int)Field;
		return i >= 0 && i < TaskFieldTable.Fields.Length ? TaskFieldTable.Fields[i].Display : throw new ArgumentOutOfRangeException(nameof(Field));
	}

	/// <summary>Working minutes between the two dates on Calendar (a calendar or its name) or the project calendar.</summary>
	public object DateDifference(object StartDate, object FinishDate, [Optional] object Calendar)
	{
		var cal = Calendar switch
		{
			StandInCalendar c => c.D,
			string name => Active.FindCalendar(name) ?? throw new ArgumentException($"no calendar {name}"),
			_ => Active.ProjectCalendar,
		};
		DateTime a = Convert.ToDateTime(StartDate), b = Convert.ToDateTime(FinishDate);
		return b >= a ? WorkTime.Minutes(cal, a, b) : -WorkTime.Minutes(cal, b, a);
	}

	// ---- Editing and selection (rows are task IDs; every task row shows).

	/// <summary>The rows last cut (with their links and assignments), as a project state in JSON.</summary>
	private string? _clipboard;

	/// <summary>Cuts the selected rows with their subtasks, links and assignments to the clipboard.</summary>
	public void EditCut()
	{
		var project = Active;
		var d = project.Data;
		var selected = WindowOf(project).SelectedTasks();
		if (selected.Count == 0) throw new InvalidOperationException("no rows are selected");
		var gone = selected.SelectMany(t => t.Subtree().Append(t.D)).Select(t => t.Uid).ToHashSet();
		var rows = d.Tasks.Where(t => gone.Contains(t.Uid)).ToList();
		if (rows.Any(t => BeforeTaskDelete(project.TaskOf(t)))) return;
		_clipboard = new ProjectData
		{
			Tasks = rows,
			Links = d.Links.Where(l => gone.Contains(l.PredUid) || gone.Contains(l.SuccUid)).ToList(),
			Assignments = d.Assignments.Where(a => gone.Contains(a.TaskUid)).ToList(),
		}.ToJson();
		d.Tasks.RemoveAll(t => gone.Contains(t.Uid));
		d.Links.RemoveAll(l => gone.Contains(l.PredUid) || gone.Contains(l.SuccUid));
		d.Assignments.RemoveAll(a => gone.Contains(a.TaskUid));
		d.TimelineTasks.RemoveAll(gone.Contains);
		project.Dirty();
	}

	/// <summary>
	/// Pastes the cut rows at the cursor row as new tasks (new unique ids), keeping their outline shape from the
	/// level of the row they go in at; their links (to tasks still there) and assignments come with them.
	/// </summary>
	public void EditPaste()
	{
		if (_clipboard is null) throw new InvalidOperationException("the clipboard holds no rows");
		var project = Active;
		var d = project.Data;
		var window = WindowOf(project);
		var clip = ProjectData.FromJson(_clipboard);
		int at = Math.Max(0, Math.Min(d.Tasks.Count, window.CursorRow - 1));
		int level = at < d.Tasks.Count ? d.Tasks[at].OutlineLevel : at > 0 ? d.Tasks[at - 1].OutlineLevel : 1;
		int delta = level - clip.Tasks[0].OutlineLevel;
		var uids = new Dictionary<int, int>();
		foreach (var t in clip.Tasks)
		{
			uids[t.Uid] = t.Uid = d.NextTaskUid++;
			t.Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant();
			t.OutlineLevel += delta;
		}
		d.Tasks.InsertRange(at, clip.Tasks);
		int Map(int uid) => uids.TryGetValue(uid, out var n) ? n : uid;
		foreach (var l in clip.Links)
		{
			l.PredUid = Map(l.PredUid);
			l.SuccUid = Map(l.SuccUid);
			if (d.Tasks.Any(t => t.Uid == l.PredUid) && d.Tasks.Any(t => t.Uid == l.SuccUid)) d.Links.Add(l);
		}
		foreach (var a in clip.Assignments.Where(a => d.Resources.Any(r => r.Uid == a.ResourceUid)))
		{
			a.Uid = d.NextAssignmentUid++;
			a.TaskUid = Map(a.TaskUid);
			d.Assignments.Add(a);
		}
		project.Dirty();
		for (int i = 0; i < clip.Tasks.Count; i++) TaskNew(project, at + i + 1);
		window.SelectRows(at + 1, clip.Tasks.Count - 1, add: false);
	}

	/// <summary>Selects the row of task ID (Date scrolls the timescale, which the stand-in does not show).</summary>
	public void EditGoTo([Optional] object ID, [Optional] object Date)
	{
		var window = WindowOf(Active);
		if (Given(Date)) window.TimescaleDate = Convert.ToDateTime(Date);
		if (Given(ID)) window.SelectRows(Convert.ToInt32(ID), 0, add: false);
	}

	public void SelectRow([Optional] object Row, [Optional] object RowRelative, [Optional] object Height, [Optional] object Option4, [Optional] object Add)
	{
		var window = WindowOf(Active);
		int row = Given(Row) ? Convert.ToInt32(Row) : window.CursorRow;
		if (Given(RowRelative) && Convert.ToBoolean(RowRelative)) row += window.CursorRow;
		window.SelectRows(row, Given(Height) ? Convert.ToInt32(Height) : 0, Given(Add) && Convert.ToBoolean(Add));
	}

	/// <summary>Selects a column of the current table (by field name) over every row.</summary>
	public void SelectTaskColumn([Optional] object Column)
	{
		var window = WindowOf(Active);
		if (Given(Column)) window.SelectColumn(Convert.ToString(Column)!);
		window.SelectRows(1, Math.Max(0, Active.Data.Tasks.Count - 1), add: false);
	}

	public void SelectBeginning() => WindowOf(Active).MoveCursor(1, 0, absolute: true);

	public void SelectCellDown() => WindowOf(Active).MoveCursor(1, 0, absolute: false);

	public void SelectCellRight() => WindowOf(Active).MoveCursor(0, 1, absolute: false);

	/// <summary>Removes the selected column from the current table.</summary>
	public void ColumnDelete()
	{
		var window = WindowOf(Active);
		var table = Active.Data.Tables.FirstOrDefault(t => t.Name == Active.Data.CurrentTable) ?? throw new InvalidOperationException("no current table");
		if (window.CursorColumn >= table.Columns.Count) throw new InvalidOperationException("no column selected");
		table.Columns.RemoveAt(window.CursorColumn);
		Active.Dirty();
	}

	/// <summary>
	/// Sorts the rows by up to three task fields. Only a renumbering sort changes the rows' order (the stand-in shows
	/// the rows by ID, so a view-only sort changes nothing it shows); with Outline each task is sorted among its
	/// siblings and its subtasks move with it.
	/// </summary>
	public void Sort([Optional] object Key1, [Optional] object Ascending1, [Optional] object Key2, [Optional] object Ascending2, [Optional] object Key3, [Optional] object Ascending3, [Optional] object Renumber, [Optional] object Outline)
	{
		var keys = new List<(System.Reflection.PropertyInfo Property, bool Ascending)>();
		foreach (var (key, ascending) in new[] { (Key1, Ascending1), (Key2, Ascending2), (Key3, Ascending3) })
		{
			if (!Given(key)) continue;
			var name = Convert.ToString(key)!;
			int i = TaskFieldTable.IndexOf(name);
			var property = typeof(StandInTask).GetProperty(i >= 0 ? TaskFieldTable.Fields[i].Property : name.Replace(" ", ""))
				?? throw new ArgumentException($"no task field {name}");
			keys.Add((property, !Given(ascending) || Convert.ToBoolean(ascending)));
		}
		if (keys.Count == 0) throw new ArgumentException("Key1 is required");
		if (!Given(Renumber) || !Convert.ToBoolean(Renumber)) return;
		if (Given(Outline) && !Convert.ToBoolean(Outline)) throw Later("a renumbering sort without the outline");
		var project = Active;
		int Compare(TaskData a, TaskData b)
		{
			foreach (var (property, ascending) in keys)
			{
				object? x = property.GetValue(project.TaskOf(a)), y = property.GetValue(project.TaskOf(b));
				if (x is "NA") x = null;
				if (y is "NA") y = null;
				int c = x is null || y is null ? (x is null ? 1 : 0) - (y is null ? 1 : 0)
					: x.GetType() == y.GetType() && x is IComparable cx ? cx.CompareTo(y)
					: x is IConvertible && y is IConvertible && !(x is string || y is string) ? Convert.ToDouble(x).CompareTo(Convert.ToDouble(y))
					: string.Compare(Convert.ToString(x), Convert.ToString(y), StringComparison.CurrentCultureIgnoreCase);
				if (c != 0) return ascending || x is null || y is null ? c : -c;
			}
			return 0;
		}
		// Each sibling block (a row and its subtasks) is ordered by its first row; OrderBy keeps equal blocks in place.
		List<TaskData> SortBlocks(List<TaskData> rows)
		{
			var blocks = new List<List<TaskData>>();
			foreach (var row in rows)
				if (blocks.Count == 0 || row.OutlineLevel <= blocks[^1][0].OutlineLevel) blocks.Add(new() { row });
				else blocks[^1].Add(row);
			return blocks.OrderBy(b => b[0], Comparer<TaskData>.Create(Compare))
				.SelectMany(b => b.Take(1).Concat(SortBlocks(b.Skip(1).ToList()))).ToList();
		}
		var sorted = SortBlocks(project.Data.Tasks);
		if (sorted.SequenceEqual(project.Data.Tasks)) return;
		project.Data.Tasks = sorted;
		project.Dirty();
	}

	/// <summary>
	/// Moves the selected tasks (a summary: its subtasks) Days working or calendar days later (Forward) or earlier,
	/// through their Start: a manual task's start moves, an automatic one gets a start-no-earlier-than constraint.
	/// A task that has started stays where it is. False when no selected task could move.
	/// </summary>
	public object TaskMove(bool Forward, bool WorkingDays, double Days)
	{
		var project = Active;
		var cal = project.ProjectCalendar;
		var tasks = WindowOf(project).SelectedTasks()
			.SelectMany(t => t.Summary ? t.Subtree().Select(project.TaskOf).Where(s => !s.Summary) : new[] { t })
			.Distinct().Where(t => t.D.ActualStart is null && t.D.PercentComplete == 0).ToList();
		foreach (var task in tasks)
		{
			var start = task.StartDate;
			int sign = Forward ? 1 : -1;
			if (!WorkingDays) start = start.AddDays(sign * Days);
			else for (int left = (int)Math.Round(Days); left > 0;)
				{
					start = start.AddDays(sign);
					if (cal.ShiftsOn(start.Date).Any()) left--;
				}
			task.Start = start;
		}
		return tasks.Count > 0;
	}

	/// <summary>Moves the project start and every fixed date with it (deadlines only with MoveDeadlines).</summary>
	public object ProjectMove(DateTime StartDate, bool MoveDeadlines)
	{
		var data = Active.Data;
		var shift = StartDate - data.ProjectStart;
		data.ProjectStart = StartDate;
		foreach (var t in data.Tasks)
		{
			if (t.ConstraintDate is { } c) t.ConstraintDate = c + shift;
			if (t.Start is { } s) t.Start = s + shift;
			if (MoveDeadlines && t.Deadline is { } d) t.Deadline = d + shift;
		}
		Active.Dirty();
		return true;
	}

	public void TaskOnTimeline(int TaskUniqueID, bool Remove)
	{
		var list = Active.Data.TimelineTasks;
		if (Active.Data.Tasks.All(t => t.Uid != TaskUniqueID)) throw new ArgumentException($"no task with unique id {TaskUniqueID}");
		list.Remove(TaskUniqueID);
		if (!Remove) list.Add(TaskUniqueID);
		Active.Dirty();
	}

	/// <summary>
	/// Update Project as of UpdateDate, for every task (All) or the selected ones; summaries roll up. Action 0 sets
	/// the % complete of each task that starts before the date to the share of its duration scheduled by then;
	/// Action 1 moves the uncompleted work of each task not yet started to start on the date (a start-no-earlier-than
	/// constraint; the stand-in does not split a started task).
	/// </summary>
	public void UpdateProject([Optional] object All, [Optional] object UpdateDate, [Optional] object Action)
	{
		bool all = !Given(All) || Convert.ToBoolean(All);
		var date = Given(UpdateDate) ? Convert.ToDateTime(UpdateDate) : Active.Data.StatusDate ?? DateTime.Now;
		bool reschedule = Given(Action) && Convert.ToInt32(Action) == 1;
		foreach (var task in TasksFor(all).Where(t => !t.Summary).ToList())
		{
			DateTime start = task.StartDate, finish = task.FinishDate;
			if (start >= date && !(start == date && finish == date)) continue;
			if (reschedule)
			{
				if (task.D.PercentComplete == 0) task.Start = date;
				continue;
			}
			double share = finish <= date ? 100 : WorkTime.Minutes(Active.ProjectCalendar, start, date) / task.DurationMinutes * 100;
			task.PercentComplete = Math.Round(share);
		}
		Active.Dirty();
	}

	// ---- Outline: which summary tasks are collapsed.

	public void OutlineHideSubTasks()
	{
		foreach (var task in WindowOf(Active).SelectedTasks()) task.D.Collapsed = true;
	}

	public void OutlineShowAllTasks()
	{
		foreach (var task in Active.Data.Tasks) task.Collapsed = false;
	}

	public void OutlineShowSubTasks()
	{
		foreach (var task in WindowOf(Active).SelectedTasks()) task.D.Collapsed = false;
	}

	/// <summary>Shows the outline down to OutlineNumber (1-8, 9 = all levels).</summary>
	public void OutlineShowTasks([Optional] object OutlineNumber)
	{
		int level = Given(OutlineNumber) ? Convert.ToInt32(OutlineNumber) : 9;
		foreach (var task in Active.Data.Tasks) task.Collapsed = level < 9 && task.OutlineLevel >= level;
	}

	/// <summary>Sets the project's WBS code prefix and the mask of one outline level (Level, from 1; default 1).</summary>
	public void WBSCodeMaskEdit([Optional] object CodePrefix, [Optional] object Level, [Optional] object Sequence, [Optional] object Length, [Optional] object Separator)
	{
		var d = Active.Data;
		if (Given(CodePrefix)) d.WbsCodePrefix = Convert.ToString(CodePrefix) ?? "";
		int level = Given(Level) ? Convert.ToInt32(Level) : 1;
		if (level < 1) throw new ArgumentOutOfRangeException(nameof(Level));
		while (d.WbsMask.Count < level) d.WbsMask.Add(new WbsMaskLevel());
		var mask = d.WbsMask[level - 1];
		if (Given(Sequence)) mask.Sequence = Convert.ToInt32(Sequence);
		if (Given(Length)) mask.Length = Convert.ToString(Length) ?? "Any";
		if (Given(Separator)) mask.Separator = Convert.ToString(Separator) ?? ".";
		Active.Dirty();
	}

	/// <summary>
	/// Gives the tasks (All, else the selected ones) WBS codes from their outline position and the code mask:
	/// the prefix, then each level's number (zero-padded to a numeric Length) followed by its separator.
	/// </summary>
	public object WBSCodeRenumber([Optional] object All)
	{
		var project = Active;
		var d = project.Data;
		var only = Given(All) && Convert.ToBoolean(All) ? null : WindowOf(project).SelectedTasks().Select(t => t.D).ToHashSet();
		var numbers = new List<int>();
		foreach (var task in d.Tasks)
		{
			while (numbers.Count > task.OutlineLevel) numbers.RemoveAt(numbers.Count - 1);
			while (numbers.Count < task.OutlineLevel) numbers.Add(0);
			numbers[^1]++;
			if (only is not null && !only.Contains(task)) continue;
			var code = new System.Text.StringBuilder(d.WbsCodePrefix);
			for (int i = 0; i < numbers.Count; i++)
			{
				var mask = i < d.WbsMask.Count ? d.WbsMask[i] : new WbsMaskLevel();
				if (i > 0) code.Append(i - 1 < d.WbsMask.Count ? d.WbsMask[i - 1].Separator : ".");
				code.Append(int.TryParse(mask.Length, out var width) ? numbers[i].ToString().PadLeft(width, '0') : numbers[i].ToString());
			}
			task.Wbs = code.ToString();
		}
		project.Dirty();
		return true;
	}

	/// <summary>Sets the summary information given by name (Project: a project's name, else the active one).</summary>
	public object ProjectSummaryInfo([Optional] object Project, [Optional] object Title, [Optional] object Subject, [Optional] object Author, [Optional] object Company, [Optional] object Manager, [Optional] object Keywords, [Optional] object Comments, [Optional] object Calendar)
	{
		var project = Given(Project) ? (StandInProject)Projects[Project] : Active;
		var d = project.Data;
		if (Given(Title)) d.Title = Convert.ToString(Title);
		if (Given(Subject)) d.Subject = Convert.ToString(Subject);
		if (Given(Author)) d.Author = Convert.ToString(Author);
		if (Given(Company)) d.Company = Convert.ToString(Company);
		if (Given(Manager)) d.Manager = Convert.ToString(Manager);
		if (Given(Keywords)) d.Keywords = Convert.ToString(Keywords);
		if (Given(Comments)) d.Comments = Convert.ToString(Comments);
		if (Given(Calendar))
		{
			var name = Convert.ToString(Calendar)!;
			d.CalendarName = (project.FindCalendar(name) ?? throw new ArgumentException($"no base calendar {name}")).Name;
		}
		project.Dirty();
		return true;
	}

	// ---- Files (the stand-in's own format: the project state as JSON).

	public void FileOpenEx(string Name, bool ReadOnly = false, M.PjPoolOpen PoolOpen = M.PjPoolOpen.pjPromptPool)
	{
		var full = Path.GetFullPath(Name);
		var project = OpenProjects.FirstOrDefault(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase));
		if (project is null) OpenProjects.Add(project = StandInProject.Open(this, full));
		ActivateProject(project);
	}

	public void FileSave()
	{
		var project = Active;
		if (project.Path is null) throw new InvalidOperationException($"\"{project.Name}\" has never been saved: use FileSaveAs");
		project.SaveTo(project.Path);
	}

	public void FileSaveAs(string Name, M.PjFileFormat Format, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object Option6, [Optional] object Option7, [Optional] object Option8, [Optional] object Option9, [Optional] object FormatID, [Optional] object Option11, [Optional] object Option12, [Optional] object Option13, [Optional] object Option14, [Optional] object Option15, [Optional] object Option16, [Optional] object Option17, [Optional] object Option18, [Optional] object Option19)
	{
		bool xml = Given(FormatID) && Convert.ToString(FormatID) == "MSProject.XML" || Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
		var full = Path.GetFullPath(Name);
		if (OpenProjects.Any(p => p != Active && p.Path == full)) throw new IOException($"{full} is open");
		Active.SaveTo(full, xml);
	}

	/// <summary>Closes the active project (saving it first unless Save is pjDoNotSave).</summary>
	public void FileCloseEx(M.PjSaveType Save)
	{
		var project = Active;
		if (Save != M.PjSaveType.pjDoNotSave && project.Path is not null) project.SaveTo(project.Path);
		OpenProjects.Remove(project);
		_windows.Remove(project);
		_undo.RemoveAll(e => e.Project == project);
		_active = null;
		if (OpenProjects.Count > 0) ActivateProject(OpenProjects[^1]);
	}

	// ---- Views, tables, filters, groups (applied in the active window's project).

	public bool ViewApply(string Name)
	{
		var view = Active.Data.Views.FirstOrDefault(v => string.Equals(v.Name, Name, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"no view {Name}");
		var d = Active.Data;
		d.CurrentView = view.Name;
		var shown = view.Combination ? d.Views.FirstOrDefault(v => v.Name == view.Top) ?? view : view;
		if (shown.Table is { Length: > 0 }) d.CurrentTable = shown.Table;
		if (shown.Filter is { Length: > 0 }) d.CurrentFilter = shown.Filter;
		if (shown.Group is { Length: > 0 }) d.CurrentGroup = shown.Group;
		return true;
	}

	public void ViewEditCombination(string Name, bool Create, [Optional] object NewName, string TopView, string BottomView, [Optional] object ShowInMenu)
	{
		var view = Views.Edit(Active, Name, Create, NewName, combination: true);
		view.Top = TopView;
		view.Bottom = BottomView;
		if (Given(ShowInMenu)) view.ShowInMenu = Convert.ToBoolean(ShowInMenu);
	}

	public void ViewEditSingle(string Name, bool Create, [Optional] object NewName, [Optional] object Screen, [Optional] object ShowInMenu, [Optional] object HighlightFilter, [Optional] object Table, [Optional] object Filter, [Optional] object Group)
	{
		var view = Views.Edit(Active, Name, Create, NewName, combination: false);
		if (Given(Screen)) view.Screen = Convert.ToInt32(Screen);
		if (Given(ShowInMenu)) view.ShowInMenu = Convert.ToBoolean(ShowInMenu);
		if (Given(HighlightFilter)) view.HighlightFilter = Convert.ToBoolean(HighlightFilter);
		if (Given(Table)) view.Table = Convert.ToString(Table);
		if (Given(Filter)) view.Filter = Convert.ToString(Filter);
		if (Given(Group)) view.Group = Convert.ToString(Group);
	}

	public bool TableApply(string Name)
	{
		Active.Data.CurrentTable = (Active.Data.Tables.FirstOrDefault(t => string.Equals(t.Name, Name, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"no table {Name}")).Name;
		return true;
	}

	public void TableEditEx(string Name, bool TaskTable, [Optional] object Create, [Optional] object OverwriteExisting, [Optional] object NewName, [Optional] object FieldName, [Optional] object NewFieldName, [Optional] object Title, [Optional] object Width, [Optional] object Align, [Optional] object ShowInMenu, [Optional] object LockFirstColumn, [Optional] object Option13, [Optional] object Option14, [Optional] object Option15, [Optional] object Option16, [Optional] object Option17, [Optional] object ColumnPosition, [Optional] object WrapText, [Optional] object Option20) =>
		Tables.Edit(Active, Name, TaskTable, Create, OverwriteExisting, NewName, FieldName, NewFieldName, Title, Width, Align, ShowInMenu, LockFirstColumn, ColumnPosition, WrapText);

	public bool FilterApply(string Name, [Optional] object Highlight)
	{
		var filter = Active.Data.Filters.FirstOrDefault(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"no filter {Name}");
		Active.Data.CurrentFilter = filter.Name;
		WindowOf(Active).FilterHighlight = Given(Highlight) && Convert.ToBoolean(Highlight);
		return true;
	}

	/// <summary>
	/// Creates (Create; replacing with OverwriteExisting), renames (NewName) and adds a criterion line
	/// (FieldName, Test, Value, Operation; NewFieldName replaces the line of FieldName, or with a blank FieldName adds one).
	/// </summary>
	public void FilterEdit(string Name, bool TaskFilter, [Optional] object Create, [Optional] object OverwriteExisting, [Optional] object Parenthesis, [Optional] object NewName, [Optional] object FieldName, [Optional] object NewFieldName, [Optional] object Test, [Optional] object Value, [Optional] object Operation, [Optional] object ShowInMenu, [Optional] object ShowSummaryTasks)
	{
		var filters = Active.Data.Filters;
		var filter = filters.FirstOrDefault(f => f.TaskFilter == TaskFilter && string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase));
		if (Given(Create) && Convert.ToBoolean(Create))
		{
			if (filter is not null && !(Given(OverwriteExisting) && Convert.ToBoolean(OverwriteExisting)))
				throw new InvalidOperationException($"filter {Name} exists");
			if (filter is not null) filters.Remove(filter);
			filters.Add(filter = new FilterData { Name = Name, TaskFilter = TaskFilter });
		}
		if (filter is null) throw new ArgumentException($"no filter {Name}");
		if (Given(NewName)) filter.Name = Convert.ToString(NewName)!;
		if (Given(ShowInMenu)) filter.ShowInMenu = Convert.ToBoolean(ShowInMenu);
		if (Given(ShowSummaryTasks)) filter.ShowSummaryTasks = Convert.ToBoolean(ShowSummaryTasks);
		var field = Given(FieldName) ? Convert.ToString(FieldName)! : "";
		if (field.Length > 0 || Given(NewFieldName))
		{
			var line = new FilterLine
			{
				Field = Given(NewFieldName) ? Convert.ToString(NewFieldName)! : field,
				Test = Given(Test) ? Convert.ToString(Test)! : "equals",
				Value = Given(Value) ? Convert.ToString(Value)! : "",
				Operation = Given(Operation) ? Convert.ToString(Operation) : null,
				Parenthesis = Given(Parenthesis) && Convert.ToBoolean(Parenthesis),
			};
			int at = Given(NewFieldName) && field.Length > 0 ? filter.Lines.FindIndex(l => l.Field == field) : -1;
			if (at >= 0) filter.Lines[at] = line;
			else filter.Lines.Add(line);
		}
		Active.Dirty();
	}

	public bool GroupApply(string Name)
	{
		Active.Data.CurrentGroup = Active.Data.TaskGroups.FirstOrDefault(g => string.Equals(g, Name, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"no group {Name}");
		return true;
	}

	public void OrganizerDeleteItem(M.PjOrganizer Type, object FileName, string Name, [Optional] object Option4)
	{
		var d = Active.Data;
		int removed = Type switch
		{
			M.PjOrganizer.pjViews => d.Views.RemoveAll(v => v.Name == Name),
			M.PjOrganizer.pjTables => d.Tables.RemoveAll(t => t.Name == Name),
			M.PjOrganizer.pjFilters => d.Filters.RemoveAll(f => f.Name == Name),
			_ => throw Later($"{nameof(OrganizerDeleteItem)} for {Type}"),
		};
		if (removed == 0) throw new ArgumentException($"no {Type} item {Name}");
		Active.Dirty();
	}

	public void OrganizerRenameItem(M.PjOrganizer Type, object FileName, string Name, string NewName, [Optional] object Option5)
	{
		var d = Active.Data;
		switch (Type)
		{
			case M.PjOrganizer.pjViews: (d.Views.FirstOrDefault(v => v.Name == Name) ?? throw new ArgumentException($"no view {Name}")).Name = NewName; break;
			case M.PjOrganizer.pjTables: (d.Tables.FirstOrDefault(t => t.Name == Name) ?? throw new ArgumentException($"no table {Name}")).Name = NewName; break;
			case M.PjOrganizer.pjFilters: (d.Filters.FirstOrDefault(f => f.Name == Name) ?? throw new ArgumentException($"no filter {Name}")).Name = NewName; break;
			default: throw Later($"{nameof(OrganizerRenameItem)} for {Type}");
		}
		Active.Dirty();
	}

	// ---- The timescale and text formatting of the active window.

	public bool ZoomIn() { WindowOf(Active).Zoom++; return true; }

	public bool ZoomOut() { WindowOf(Active).Zoom--; return true; }

	public bool ZoomTimescale([Optional] object Entire)
	{
		if (Given(Entire) && Convert.ToBoolean(Entire)) WindowOf(Active).Zoom = 0;
		return true;
	}

	public bool TimescaleEdit([Optional] object MajorUnits, [Optional] object MinorUnits, [Optional] object MajorCount, [Optional] object MinorCount, [Optional] object TierCount)
	{
		var window = WindowOf(Active);
		if (Given(MajorUnits)) window.MajorUnits = Convert.ToInt32(MajorUnits);
		if (Given(MinorUnits)) window.MinorUnits = Convert.ToInt32(MinorUnits);
		return true;
	}

	public void Font32Ex([Optional] object Name, [Optional] object Size, [Optional] object Bold, [Optional] object Italic, [Optional] object Underline, [Optional] object Color, [Optional] object Reset, [Optional] object BackColor, [Optional] object BackPattern) =>
		Bars.Font(Active, WindowOf(Active).SelectedTasks(), Name, Size, Bold, Italic, Underline, Color, Reset, BackColor, BackPattern);

	// ---- Gantt bar styles, the built-in bars and per-task bar formats of the active Gantt chart.

	public bool GanttBarStyleDelete(string Item) => Bars.DeleteStyle(Active, Item);

	public void GanttBarStyleEdit(object Item, bool Create, [Optional] object Name, [Optional] object StartShape, [Optional] object Option5, [Optional] object Option6, [Optional] object MiddleShape, [Optional] object MiddleColor, [Optional] object MiddlePattern, [Optional] object EndShape, [Optional] object Option11, [Optional] object Option12, [Optional] object ShowFor, [Optional] object Row, [Optional] object From, [Optional] object To, [Optional] object BottomText, [Optional] object TopText, [Optional] object LeftText, [Optional] object RightText, [Optional] object InsideText) =>
		Bars.EditStyle(Active, Item, Create, Name, StartShape, MiddleShape, MiddleColor, MiddlePattern, EndShape, ShowFor, Row, From, To, BottomText, TopText, LeftText, RightText, InsideText, rgb: false);

	public void GanttBarEditEx(object Item, bool Create, [Optional] object Name, [Optional] object StartShape, [Optional] object Option5, [Optional] object Option6, [Optional] object MiddleShape, [Optional] object MiddleColor, [Optional] object MiddlePattern, [Optional] object EndShape, [Optional] object Option11, [Optional] object Option12, [Optional] object ShowFor, [Optional] object Row, [Optional] object From, [Optional] object To, [Optional] object BottomText, [Optional] object TopText, [Optional] object LeftText, [Optional] object RightText, [Optional] object InsideText) =>
		Bars.EditStyle(Active, Item, Create, Name, StartShape, MiddleShape, MiddleColor, MiddlePattern, EndShape, ShowFor, Row, From, To, BottomText, TopText, LeftText, RightText, InsideText, rgb: true);

	public void GanttBarFormat(int TaskID, [Optional] object Option2, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object MiddleShape, [Optional] object MiddlePattern, [Optional] object MiddleColor, [Optional] object Option9, [Optional] object Option10, [Optional] object Option11, [Optional] object LeftText, [Optional] object RightText, [Optional] object TopText, [Optional] object BottomText, [Optional] object InsideText, [Optional] object Reset) =>
		Bars.FormatTask(Active, TaskID, MiddleShape, MiddlePattern, MiddleColor, LeftText, RightText, TopText, BottomText, InsideText, Reset, rgb: false);

	public void GanttBarFormatEx(int TaskID, [Optional] object Option2, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object MiddleShape, [Optional] object MiddlePattern, [Optional] object MiddleColor, [Optional] object Option9, [Optional] object Option10, [Optional] object Option11, [Optional] object LeftText, [Optional] object RightText, [Optional] object TopText, [Optional] object BottomText, [Optional] object InsideText, [Optional] object Reset) =>
		Bars.FormatTask(Active, TaskID, MiddleShape, MiddlePattern, MiddleColor, LeftText, RightText, TopText, BottomText, InsideText, Reset, rgb: true);

	public object GanttBarStyleBaseline(short Baseline, bool Show) => Bars.Toggle(Active, $"Baseline{Baseline}", Show);

	public object GanttBarStyleSlippage(short Baseline, bool Show) => Bars.Toggle(Active, $"Slippage{Baseline}", Show);

	public object GanttBarStyleSlack(bool Show) => Bars.Toggle(Active, "Slack", Show);

	public object GanttBarStyleCritical(bool Show) => Bars.Toggle(Active, "Critical", Show);

	public object GanttBarStyleLate(bool Show) => Bars.Toggle(Active, "Late", Show);
}
