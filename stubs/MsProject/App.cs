// Stands in for Microsoft Project: the Application object (_MSProject and its events, _EProjectApp2_Event) over
// in-memory projects: the open projects and the active one, a window per project with its selection, options,
// undo transactions (each labelled transaction keeps a snapshot of the project from before it, so Undo really
// restores it), custom fields, baselines, files (the stand-in's own format: the project state as JSON), and the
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
	/// each work resource's units, with those of the tasks already placed beside it, fit its Max Units. Within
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
			while (Overload(project, task, placed) is { } until && WorkTime.Minutes(project.ProjectCalendar, task.StartDate, until) is var more && more > 0)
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

	public void EditCut() => throw Later(nameof(EditCut));

	public void EditPaste() => throw Later(nameof(EditPaste));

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

	public void Sort([Optional] object Key1, [Optional] object Ascending1, [Optional] object Key2, [Optional] object Ascending2, [Optional] object Key3, [Optional] object Ascending3, [Optional] object Renumber, [Optional] object Outline) =>
		throw Later(nameof(Sort));

	public object TaskMove(bool Forward, bool WorkingDays, double Days) => throw Later(nameof(TaskMove));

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

	public void UpdateProject([Optional] object All, [Optional] object UpdateDate, [Optional] object Action) => throw Later(nameof(UpdateProject));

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

	public void WBSCodeMaskEdit([Optional] object CodePrefix, [Optional] object Level, [Optional] object Sequence, [Optional] object Length, [Optional] object Separator) =>
		throw Later(nameof(WBSCodeMaskEdit));

	public object WBSCodeRenumber([Optional] object All) => throw Later(nameof(WBSCodeRenumber));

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
		if (Given(FormatID) && Convert.ToString(FormatID) == "MSProject.XML" || Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
			throw Later("FileSaveAs to MSPDI XML");
		var full = Path.GetFullPath(Name);
		if (OpenProjects.Any(p => p != Active && p.Path == full)) throw new IOException($"{full} is open");
		Active.SaveTo(full);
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
		throw Later(nameof(TableEditEx));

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
	/// (FieldName, Test, Value, Operation; NewFieldName replaces the line of FieldName).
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
		if (Given(FieldName) && Convert.ToString(FieldName) is { Length: > 0 } field)
		{
			var line = new FilterLine
			{
				Field = Given(NewFieldName) ? Convert.ToString(NewFieldName)! : field,
				Test = Given(Test) ? Convert.ToString(Test)! : "equals",
				Value = Given(Value) ? Convert.ToString(Value)! : "",
				Operation = Given(Operation) ? Convert.ToString(Operation) : null,
				Parenthesis = Given(Parenthesis) && Convert.ToBoolean(Parenthesis),
			};
			int at = Given(NewFieldName) ? filter.Lines.FindIndex(l => l.Field == field) : -1;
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
		throw Later(nameof(Font32Ex));

	// ---- Gantt bar styles and formats: their verb work comes later.

	public bool GanttBarStyleDelete(string Item) => throw Later(nameof(GanttBarStyleDelete));

	public void GanttBarStyleEdit(object Item, bool Create, [Optional] object Name, [Optional] object StartShape, [Optional] object Option5, [Optional] object Option6, [Optional] object MiddleShape, [Optional] object MiddleColor, [Optional] object MiddlePattern, [Optional] object EndShape, [Optional] object Option11, [Optional] object Option12, [Optional] object ShowFor, [Optional] object Row, [Optional] object From, [Optional] object To, [Optional] object BottomText, [Optional] object TopText, [Optional] object LeftText, [Optional] object RightText, [Optional] object InsideText) =>
		throw Later(nameof(GanttBarStyleEdit));

	public void GanttBarEditEx(object Item, bool Create, [Optional] object Name, [Optional] object StartShape, [Optional] object Option5, [Optional] object Option6, [Optional] object MiddleShape, [Optional] object MiddleColor, [Optional] object MiddlePattern, [Optional] object EndShape, [Optional] object Option11, [Optional] object Option12, [Optional] object ShowFor, [Optional] object Row, [Optional] object From, [Optional] object To, [Optional] object BottomText, [Optional] object TopText, [Optional] object LeftText, [Optional] object RightText, [Optional] object InsideText) =>
		throw Later(nameof(GanttBarEditEx));

	public void GanttBarFormat(int TaskID, [Optional] object Option2, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object MiddleShape, [Optional] object MiddlePattern, [Optional] object MiddleColor, [Optional] object Option9, [Optional] object Option10, [Optional] object Option11, [Optional] object LeftText, [Optional] object RightText, [Optional] object TopText, [Optional] object BottomText, [Optional] object InsideText, [Optional] object Reset) =>
		throw Later(nameof(GanttBarFormat));

	public void GanttBarFormatEx(int TaskID, [Optional] object Option2, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object MiddleShape, [Optional] object MiddlePattern, [Optional] object MiddleColor, [Optional] object Option9, [Optional] object Option10, [Optional] object Option11, [Optional] object LeftText, [Optional] object RightText, [Optional] object TopText, [Optional] object BottomText, [Optional] object InsideText, [Optional] object Reset) =>
		throw Later(nameof(GanttBarFormatEx));

	public object GanttBarStyleBaseline(short Baseline, bool Show) => throw Later(nameof(GanttBarStyleBaseline));

	public object GanttBarStyleSlippage(short Baseline, bool Show) => throw Later(nameof(GanttBarStyleSlippage));

	public object GanttBarStyleSlack(bool Show) => throw Later(nameof(GanttBarStyleSlack));

	public object GanttBarStyleCritical(bool Show) => throw Later(nameof(GanttBarStyleCritical));

	public object GanttBarStyleLate(bool Show) => throw Later(nameof(GanttBarStyleLate));
}
