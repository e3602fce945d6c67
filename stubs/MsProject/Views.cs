// Stands in for Microsoft Project: views (single and combination), tables and their columns, filters, groups and
// the name lists (List) of a project, and the window of a project with its top pane, its selection (Selection)
// and its cursor (on the Timeline view it walks the Timeline's elements). Every task row shows in the window: outline
// collapsing and filters do not hide rows here.
namespace Belnotro.Stubs.MsProject;

using System.Collections;
using System.Runtime.CompilerServices;
using M = Microsoft.Office.Interop.MSProject;

public sealed class ViewData
{
	public string Name = "";
	public bool Combination, ShowInMenu = true, HighlightFilter;
	public int Screen;
	public string? Table, Filter, Group, Top, Bottom;

	public static List<ViewData> Defaults() => new()
	{
		new() { Name = "Gantt Chart", Screen = (int)M.PjViewScreen.pjGantt, Table = "Entry", Filter = "All Tasks", Group = "No Group" },
		new() { Name = "Tracking Gantt", Screen = (int)M.PjViewScreen.pjGantt, Table = "Tracking", Filter = "All Tasks", Group = "No Group" },
		new() { Name = "Task Sheet", Screen = (int)M.PjViewScreen.pjTaskSheet, Table = "Entry", Filter = "All Tasks", Group = "No Group" },
		new() { Name = "Task Usage", Screen = (int)M.PjViewScreen.pjTaskUsage, Table = "Usage", Filter = "All Tasks", Group = "No Group" },
		new() { Name = "Network Diagram", Screen = (int)M.PjViewScreen.pjNetworkDiagram, Filter = "All Tasks" },
		new() { Name = "Calendar", Screen = (int)M.PjViewScreen.pjCalendar, Filter = "All Tasks" },
		new() { Name = "Timeline", Screen = (int)M.PjViewScreen.pjTimeline },
		new() { Name = "Task Form", Screen = (int)M.PjViewScreen.pjTaskForm, Filter = "All Tasks" },
		new() { Name = "Resource Sheet", Screen = (int)M.PjViewScreen.pjResourceSheet, Table = "Entry", Filter = "All Resources", Group = "No Group" },
		new() { Name = "Resource Usage", Screen = (int)M.PjViewScreen.pjResourceUsage, Table = "Usage", Filter = "All Resources", Group = "No Group" },
		new() { Name = "Task Entry", Combination = true, Top = "Gantt Chart", Bottom = "Task Form" },
	};
}

public sealed class ColumnData
{
	public string Field = "";
	public string? Title;
	public int Width = 10, Align;
}

public sealed class TableData
{
	public string Name = "";
	public bool TaskTable = true, ShowInMenu = true;
	public List<ColumnData> Columns = new();

	private static TableData Make(string name, bool task, params string[] fields) =>
		new() { Name = name, TaskTable = task, Columns = fields.Select(f => new ColumnData { Field = f }).ToList() };

	public static List<TableData> Defaults() => new()
	{
		Make("Entry", true, "ID", "Indicators", "Task Mode", "Name", "Duration", "Start", "Finish", "Predecessors", "Resource Names"),
		Make("Schedule", true, "ID", "Name", "Start", "Finish", "Total Slack", "Free Slack"),
		Make("Summary", true, "ID", "Name", "Duration", "Start", "Finish", "% Complete", "Cost", "Work"),
		Make("Tracking", true, "ID", "Name", "Actual Start", "Actual Finish", "% Complete", "Work"),
		Make("Cost", true, "ID", "Name", "Cost"),
		Make("Work", true, "ID", "Name", "Work"),
		Make("Usage", true, "ID", "Indicators", "Name", "Work", "Duration", "Start", "Finish"),
		Make("Entry", false, "ID", "Indicators", "Name", "Type", "Initials", "Group", "Max Units", "Std. Rate"),
		Make("Summary", false, "ID", "Name", "Group", "Max Units", "Peak", "Std. Rate", "Cost", "Work"),
		Make("Usage", false, "ID", "Indicators", "Name", "Work"),
	};
}

public sealed class FilterLine
{
	public string Field = "", Test = "equals", Value = "";
	public string? Operation;
	public bool Parenthesis;
}

public sealed class FilterData
{
	public string Name = "";
	public bool TaskFilter = true, ShowInMenu = true, ShowSummaryTasks = true;
	public List<FilterLine> Lines = new();

	public static List<FilterData> Defaults() => new()
	{
		new() { Name = "All Tasks" },
		new() { Name = "Critical", Lines = { new() { Field = "Critical", Value = "Yes" } } },
		new() { Name = "Milestones", Lines = { new() { Field = "Milestone", Value = "Yes" } } },
		new() { Name = "Summary Tasks", Lines = { new() { Field = "Summary", Value = "Yes" } } },
		new() { Name = "Incomplete Tasks", Lines = { new() { Field = "% Complete", Test = "is less than", Value = "100" } } },
		new() { Name = "All Resources", TaskFilter = false },
	};
}

/// <summary>Creating, renaming and finding view definitions for ViewEditSingle / ViewEditCombination.</summary>
internal static class Views
{
	public static ViewData Edit(StandInProject project, string name, bool create, object newName, bool combination)
	{
		var views = project.Data.Views;
		var view = views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
		if (create)
		{
			if (view is not null) throw new InvalidOperationException($"view {name} exists");
			views.Add(view = new ViewData { Name = name, Combination = combination });
		}
		if (view is null) throw new ArgumentException($"no view {name}");
		if (view.Combination != combination) throw new InvalidOperationException($"view {name} is a {(view.Combination ? "combination" : "single")} view");
		if (newName is string renamed && renamed.Length > 0)
		{
			if (project.Data.CurrentView == view.Name) project.Data.CurrentView = renamed;
			view.Name = renamed;
		}
		project.Dirty();
		return view;
	}
}

/// <summary>A list of names, indexed from 1.</summary>
public sealed class NameList : M.List
{
	private readonly List<string> _names;

	internal NameList(IEnumerable<string> names) => _names = names.ToList();

	public int Count => _names.Count;

	public object this[int Index] => _names[Index - 1];
}

/// <summary>The single (or combination) views of a project, by name or number from 1.</summary>
public class ViewCollection : M.ViewsSingle, M.ViewsCombination
{
	private readonly StandInProject _project;
	private readonly bool _combination;

	internal ViewCollection(StandInProject project, bool combination)
	{
		_project = project;
		_combination = combination;
	}

	public virtual void _VtblGap1_1() { }

	public M.View this[object Index]
	{
		get
		{
			var views = _project.Data.Views.Where(v => v.Combination == _combination).ToList();
			var view = Index is string name
				? views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"no view {name}")
				: views[Convert.ToInt32(Index) - 1];
			return ViewOf(_project, view);
		}
	}

	internal static M.View ViewOf(StandInProject project, ViewData view) =>
		view.Combination ? new CombinationView(project, view) : new SingleView(project, view);
}

public class SingleView : M.ViewSingle
{
	private readonly StandInProject _project;
	private readonly ViewData _d;

	internal SingleView(StandInProject project, ViewData data)
	{
		_project = project;
		_d = data;
	}

	public virtual void _VtblGap1_1() { }
	public virtual void _VtblGap2_4() { }
	public virtual void _VtblGap3_2() { }
	public virtual void _VtblGap4_1() { }
	public virtual void _VtblGap5_1() { }
	public virtual void _VtblGap6_1() { }

	public string Name { get => _d.Name; set { _d.Name = value; _project.Dirty(); } }

	public bool ShowInMenu { get => _d.ShowInMenu; set { _d.ShowInMenu = value; _project.Dirty(); } }

	public M.PjViewScreen Screen => (M.PjViewScreen)_d.Screen;

	private bool ResourceView => Screen is M.PjViewScreen.pjResourceSheet or M.PjViewScreen.pjResourceUsage or M.PjViewScreen.pjResourceForm
		or M.PjViewScreen.pjResourceGraph or M.PjViewScreen.pjResourceNameForm;

	public M.Table Table => _d.Table is null ? null!
		: new TableCollection(_project, taskTables: !ResourceView)[_d.Table];

	public M.Filter Filter => _d.Filter is null ? null! : new FilterItem(_d.Filter);

	public M.Group Group => _d.Group is null ? null! : new GroupItem(_d.Group);

	public bool HighlightFilter { get => _d.HighlightFilter; set { _d.HighlightFilter = value; _project.Dirty(); } }
}

public class CombinationView : M.ViewCombination
{
	private readonly StandInProject _project;
	private readonly ViewData _d;

	internal CombinationView(StandInProject project, ViewData data)
	{
		_project = project;
		_d = data;
	}

	public virtual void _VtblGap1_1() { }
	public virtual void _VtblGap2_4() { }
	public virtual void _VtblGap3_3() { }
	public virtual void _VtblGap4_1() { }

	public string Name { get => _d.Name; set { _d.Name = value; _project.Dirty(); } }

	public bool ShowInMenu { get => _d.ShowInMenu; set { _d.ShowInMenu = value; _project.Dirty(); } }

	private M.ViewSingle Part(string? name) =>
		(M.ViewSingle)new ViewCollection(_project, combination: false)[name ?? throw new InvalidOperationException("the combination has no such pane")];

	public M.ViewSingle TopView => Part(_d.Top);

	public M.ViewSingle BottomView => Part(_d.Bottom);
}

/// <summary>A project's task (or resource) tables, by name.</summary>
public sealed class TableCollection : M.Tables
{
	private readonly StandInProject _project;
	private readonly bool _taskTables;

	internal TableCollection(StandInProject project, bool taskTables)
	{
		_project = project;
		_taskTables = taskTables;
	}

	public M.Table this[object Index]
	{
		get
		{
			var tables = _project.Data.Tables.Where(t => t.TaskTable == _taskTables).ToList();
			var table = Index is string name
				? tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"no table {name}")
				: tables[Convert.ToInt32(Index) - 1];
			return new TableItem(_project, table);
		}
	}
}

public class TableItem : M.Table
{
	private readonly StandInProject _project;
	private readonly TableData _d;

	internal TableItem(StandInProject project, TableData data)
	{
		_project = project;
		_d = data;
	}

	public virtual void _VtblGap1_1() { }
	public virtual void _VtblGap2_15() { }

	public string Name { get => _d.Name; set { _d.Name = value; _project.Dirty(); } }

	public M.TableFields TableFields => new TableFieldList(_project, _d);
}

public sealed class TableFieldList : M.TableFields
{
	private readonly StandInProject _project;
	private readonly TableData _table;

	internal TableFieldList(StandInProject project, TableData table)
	{
		_project = project;
		_table = table;
	}

	public IEnumerator GetEnumerator() => _table.Columns.Select(c => new TableFieldItem(_project, c)).ToList().GetEnumerator();
}

/// <summary>One column; Field is the stand-in's field number (-1 for a field it does not number).</summary>
public class TableFieldItem : M.TableField
{
	private readonly StandInProject _project;
	private readonly ColumnData _d;

	internal TableFieldItem(StandInProject project, ColumnData data)
	{
		_project = project;
		_d = data;
	}

	public virtual void _VtblGap1_4() { }
	public virtual void _VtblGap2_4() { }

	public M.PjField Field
	{
		get => TaskFieldTable.Of(_d.Field);
		set { _d.Field = TaskFieldTable.Fields[(int)value].Display; _project.Dirty(); }
	}

	public string Title { get => _d.Title ?? ""; set { _d.Title = value; _project.Dirty(); } }
}

/// <summary>A project's task (or resource) filters, by name.</summary>
public sealed class FilterCollection : M.Filters
{
	private readonly StandInProject _project;
	private readonly bool _taskFilters;

	internal FilterCollection(StandInProject project, bool taskFilters)
	{
		_project = project;
		_taskFilters = taskFilters;
	}

	public M.Filter this[object Index]
	{
		get
		{
			var filters = _project.Data.Filters.Where(f => f.TaskFilter == _taskFilters).ToList();
			var filter = Index is string name
				? filters.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"no filter {name}")
				: filters[Convert.ToInt32(Index) - 1];
			return new FilterItem(filter.Name);
		}
	}
}

public sealed class FilterItem : M.Filter
{
	internal FilterItem(string name) => Name = name;

	public string Name { get; }
}

public sealed class GroupItem : M.Group
{
	internal GroupItem(string name) => Name = name;

	public string Name { get; }
}

/// <summary>A project's window: caption, top pane (the current view), the selected rows and the cursor cell.</summary>
public sealed class StandInWindow : M.Window
{
	private readonly StandInApp _app;
	internal readonly StandInProject Project;
	private readonly List<int> _selected = new();
	internal int CursorRow = 1, CursorColumn;
	internal int TimelineRow, TimelineColumn;
	internal int Zoom, MajorUnits = 3, MinorUnits = 4;
	internal DateTime? TimescaleDate;
	internal bool FilterHighlight;
	private string? _caption;

	internal StandInWindow(StandInApp app, StandInProject project)
	{
		_app = app;
		Project = project;
	}

	public string Caption { get => _caption ?? Project.Name; set => _caption = value; }

	public M.Pane TopPane => new PaneItem(Project);

	public M.Selection Selection => new SelectionItem(this);

	/// <summary>The selected tasks in row order (rows whose task is gone drop out).</summary>
	internal List<StandInTask> SelectedTasks() =>
		Project.Data.Tasks.Where(t => _selected.Contains(t.Uid)).Select(Project.TaskOf).ToList();

	/// <summary>Selects rows Row … Row + Height (IDs from 1), replacing the selection unless add.</summary>
	internal void SelectRows(int row, int height, bool add)
	{
		var rows = Project.Data.Tasks;
		if (row < 1 || row > rows.Count + 1) throw new ArgumentOutOfRangeException(nameof(row), row, "no such row");
		if (!add) _selected.Clear();
		for (int r = row; r <= Math.Min(rows.Count, row + height); r++)
			if (!_selected.Contains(rows[r - 1].Uid)) _selected.Add(rows[r - 1].Uid);
		CursorRow = row;
		_app.SelectionChanged(this);
	}

	internal void SelectColumn(string field)
	{
		var table = Project.Data.Tables.FirstOrDefault(t => t.TaskTable && t.Name == Project.Data.CurrentTable);
		int at = table?.Columns.FindIndex(c => string.Equals(c.Field, field, StringComparison.OrdinalIgnoreCase)
			|| TaskFieldTable.IndexOf(c.Field) >= 0 && TaskFieldTable.IndexOf(c.Field) == TaskFieldTable.IndexOf(field)) ?? -1;
		if (at < 0) throw new ArgumentException($"no column {field} in the current table");
		CursorColumn = at;
	}

	/// <summary>Moves the cursor cell (rows stop at the last task) and selects its row.</summary>
	internal void MoveCursor(int rows, int columns, bool absolute)
	{
		if (Project.Data.Views.FirstOrDefault(v => v.Name == Project.Data.CurrentView)?.Screen == (int)M.PjViewScreen.pjTimeline)
		{
			MoveTimelineCursor(rows, columns, absolute);
			return;
		}
		int count = Project.Data.Tasks.Count;
		CursorRow = absolute ? rows : Math.Min(Math.Max(1, count), CursorRow + rows);
		CursorColumn = absolute ? columns : CursorColumn + columns;
		_selected.Clear();
		if (CursorRow <= count) _selected.Add(Project.Data.Tasks[CursorRow - 1].Uid);
		_app.SelectionChanged(this);
	}

	/// <summary>
	/// On the Timeline the cursor walks its elements: the beginning is above the first row, down goes to the next
	/// row's first element (staying on the last row), right to the row's next element (past its end nothing is selected).
	/// </summary>
	private void MoveTimelineCursor(int rows, int columns, bool absolute)
	{
		var strip = Project.TimelineRows();
		if (absolute) TimelineRow = TimelineColumn = 0;
		else if (rows > 0) (TimelineRow, TimelineColumn) = (Math.Min(strip.Count, TimelineRow + rows), 0);
		else TimelineColumn += columns;
		_selected.Clear();
		if (TimelineRow >= 1 && TimelineColumn < strip[TimelineRow - 1].Count) _selected.Add(strip[TimelineRow - 1][TimelineColumn]);
		_app.SelectionChanged(this);
	}
}

public sealed class PaneItem : M.Pane
{
	private readonly StandInProject _project;

	internal PaneItem(StandInProject project) => _project = project;

	public M.View View
	{
		get
		{
			var view = _project.Data.Views.First(v => v.Name == _project.Data.CurrentView);
			return ViewCollection.ViewOf(_project, view.Combination ? _project.Data.Views.FirstOrDefault(v => v.Name == view.Top) ?? view : view);
		}
	}

	public string Caption => _project.Data.CurrentView;
}

/// <summary>The active window's selection: its tasks, in row order.</summary>
public class SelectionItem : M.Selection
{
	private readonly StandInWindow _window;

	internal SelectionItem(StandInWindow window) => _window = window;

	public virtual void _VtblGap1_2() { }

	public M.Tasks Tasks => new TaskList(_window.Project, _window.SelectedTasks, projectTasks: false);
}
