// Stands in for Microsoft Project: views (single and combination), tables and their columns, filters, groups and
// the name lists (List) of a project, the window of a project with its top pane, its selection (Selection) and its
// cursor (on the Timeline view it walks the Timeline's elements), and the Gantt chart's bar styles and the bar and
// text formats of tasks. Every task row shows in the window: outline collapsing and filters do not hide rows here.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Belnotro.Tests")]

namespace Belnotro.Stubs.MsProject;

using System.Collections;
using System.Runtime.InteropServices;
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
	public bool Wrap;
}

public sealed class TableData
{
	public string Name = "";
	public bool TaskTable = true, ShowInMenu = true, LockFirstColumn = true;
	public List<ColumnData> Columns = new();

	private static TableData Make(string name, bool task, params string[] fields) =>
		new() { Name = name, TaskTable = task, Columns = fields.Select(f => new ColumnData { Field = f }).ToList() };

	/// <summary>
	/// Only these task and resource tables are built in here. Microsoft Project also has others,
	/// such as Variance and Hyperlink, and a name lookup for one of those throws "no table" in this
	/// stub.
	/// </summary>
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

/// <summary>TableEditEx: creating (or replacing) a table, renaming it, and adding, replacing or editing its columns.</summary>
internal static class Tables
{
	private static bool Given(object? value) => value is not null and not System.Reflection.Missing;

	private static bool Same(string a, object b) => string.Equals(a, Convert.ToString(b), StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// NewFieldName replaces the column of FieldName, else goes in after column ColumnPosition (counted from 0), else
	/// at the end; FieldName alone edits that column's title, width, alignment and wrapping.
	/// </summary>
	public static void Edit(StandInProject project, string name, bool taskTable, object create, object overwrite, object newName,
		object fieldName, object newFieldName, object title, object width, object align, object showInMenu, object lockFirstColumn,
		object position, object wrap)
	{
		var tables = project.Data.Tables;
		int index = tables.FindIndex(t => t.TaskTable == taskTable && Same(t.Name, name));
		if (Given(create) && Convert.ToBoolean(create))
		{
			if (index >= 0 && !(Given(overwrite) && Convert.ToBoolean(overwrite))) throw new InvalidOperationException($"table {name} exists");
			var fresh = new TableData { Name = name, TaskTable = taskTable };
			if (index >= 0) tables[index] = fresh;
			else { tables.Add(fresh); index = tables.Count - 1; }
		}
		if (index < 0) throw new ArgumentException($"no table {name}");
		var table = tables[index];
		if (Given(newName))
		{
			if (project.Data.CurrentTable == table.Name) project.Data.CurrentTable = Convert.ToString(newName)!;
			table.Name = Convert.ToString(newName)!;
		}
		if (Given(showInMenu)) table.ShowInMenu = Convert.ToBoolean(showInMenu);
		if (Given(lockFirstColumn)) table.LockFirstColumn = Convert.ToBoolean(lockFirstColumn);
		int at = Given(fieldName) ? table.Columns.FindIndex(c => Same(c.Field, fieldName)) : -1;
		if (Given(fieldName) && at < 0) throw new ArgumentException($"no column {fieldName} in table {table.Name}");
		ColumnData? column = at >= 0 ? table.Columns[at] : null;
		if (Given(newFieldName))
		{
			var field = Convert.ToString(newFieldName)!;
			if (taskTable && TaskFieldTable.IndexOf(field) < 0) throw new ArgumentException($"no field {field}");
			column = new ColumnData { Field = TaskFieldTable.IndexOf(field) is >= 0 and var f ? TaskFieldTable.Fields[f].Display : field };
			int insert = Given(position) ? Convert.ToInt32(position) + 1 : table.Columns.Count;
			if (at >= 0) table.Columns[at] = column;
			else if (insert < 0 || insert > table.Columns.Count) throw new ArgumentOutOfRangeException(nameof(position), position, "no such column position");
			else table.Columns.Insert(insert, column);
		}
		if (column is not null)
		{
			if (Given(title)) column.Title = Convert.ToString(title);
			if (Given(width)) column.Width = Convert.ToInt32(width);
			if (Given(align)) column.Align = Convert.ToInt32(align);
			if (Given(wrap)) column.Wrap = Convert.ToBoolean(wrap);
		}
		project.Dirty();
	}
}

/// <summary>A named Gantt bar style, or the bar format of one task (GanttBarFormat): shapes, colour, pattern, texts.</summary>
public sealed class BarStyleData
{
	public string Name = "";
	public string? From, To, ShowFor, Color, LeftText, RightText, TopText, BottomText, InsideText;
	public int Row = 1;
	public int? StartShape, MiddleShape, MiddlePattern, EndShape;

	/// <summary>
	/// A Gantt chart in Microsoft Project starts with more bar styles than these six, for example
	/// Manual Task, Deadline and External Tasks, so looking one of those up by name throws "no bar
	/// style" here.
	/// </summary>
	public static List<BarStyleData> Defaults() => new()
	{
		new() { Name = "Task", From = "Task Start", To = "Task Finish", ShowFor = "Normal,Active,Not Manually Scheduled", Color = "pjBlue" },
		new() { Name = "Split", From = "Task Start", To = "Task Finish", ShowFor = "Normal,Split", Color = "pjBlue" },
		new() { Name = "Milestone", From = "Task Finish", To = "Task Finish", ShowFor = "Milestone", Color = "pjBlack" },
		new() { Name = "Summary", From = "Task Start", To = "Task Finish", ShowFor = "Summary", Color = "pjBlack" },
		new() { Name = "Project Summary", From = "Task Start", To = "Task Finish", ShowFor = "Project Summary", Color = "pjGray" },
		new() { Name = "Progress", From = "Actual Start", To = "Complete Through", ShowFor = "Normal", Color = "pjNavy" },
	};
}

/// <summary>Text formatting (Font32Ex) of one task's row or Timeline element.</summary>
public sealed class TextFormatData
{
	public string? Font;
	public int? Size, Color, BackColor, BackPattern;
	public bool? Bold, Italic, Underline;
}

/// <summary>Gantt bars and text formats: they need a Gantt chart (bars) in the active view, as Project's do.</summary>
internal static class Bars
{
	private static bool Given(object? value) => value is not null and not System.Reflection.Missing;

	/// <summary>The active view's screen (the top pane's for a combination view).</summary>
	internal static M.PjViewScreen Screen(StandInProject project)
	{
		var view = project.Data.Views.First(v => v.Name == project.Data.CurrentView);
		if (view.Combination) view = project.Data.Views.FirstOrDefault(v => v.Name == view.Top) ?? view;
		return (M.PjViewScreen)view.Screen;
	}

	internal static void NeedGantt(StandInProject project)
	{
		if (Screen(project) != M.PjViewScreen.pjGantt)
			throw new COMException($"the view \"{project.Data.CurrentView}\" has no Gantt chart", unchecked((int)0x800A03EC));
	}

	/// <summary>A colour as kept: a PjColor's name, or a BGR long (rgb) as #RRGGBB.</summary>
	private static string ColorOf(object color, bool rgb)
	{
		int c = Convert.ToInt32(color);
		return rgb ? $"#{c & 0xFF:X2}{(c >> 8) & 0xFF:X2}{(c >> 16) & 0xFF:X2}" : ((M.PjColor)c).ToString();
	}

	private static BarStyleData Find(StandInProject project, object item) => item is string name
		? project.Data.BarStyles.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"no bar style {name}")
		: project.Data.BarStyles.ElementAtOrDefault(Convert.ToInt32(item) - 1) ?? throw new ArgumentException($"no bar style {item}");

	/// <summary>Edits the style Item (renamed to Name when given), or with Create adds style Name as a copy of Item.</summary>
	public static void EditStyle(StandInProject project, object item, bool create, object name, object startShape, object middleShape,
		object middleColor, object middlePattern, object endShape, object showFor, object row, object from, object to,
		object bottom, object top, object left, object right, object inside, bool rgb)
	{
		NeedGantt(project);
		var style = Find(project, item);
		if (create)
		{
			var newName = Given(name) ? Convert.ToString(name)! : throw new ArgumentException("a new bar style needs a name");
			if (project.Data.BarStyles.Any(b => string.Equals(b.Name, newName, StringComparison.OrdinalIgnoreCase)))
				throw new InvalidOperationException($"bar style {newName} exists");
			style = ProjectData.FromJson(new ProjectData { BarStyles = { style } }.ToJson()).BarStyles.Last();
			style.Name = newName;
			project.Data.BarStyles.Add(style);
		}
		else if (Given(name)) style.Name = Convert.ToString(name)!;
		if (Given(startShape)) style.StartShape = Convert.ToInt32(startShape);
		if (Given(endShape)) style.EndShape = Convert.ToInt32(endShape);
		if (Given(showFor)) style.ShowFor = Convert.ToString(showFor);
		if (Given(row)) style.Row = Convert.ToInt32(row);
		if (Given(from)) style.From = Convert.ToString(from);
		if (Given(to)) style.To = Convert.ToString(to);
		Format(style, middleShape, middlePattern, middleColor, left, right, top, bottom, inside, rgb);
		project.Dirty();
	}

	private static void Format(BarStyleData bar, object shape, object pattern, object color, object left, object right, object top,
		object bottom, object inside, bool rgb)
	{
		if (Given(shape)) bar.MiddleShape = Convert.ToInt32(shape);
		if (Given(pattern)) bar.MiddlePattern = Convert.ToInt32(pattern);
		if (Given(color)) bar.Color = ColorOf(color, rgb);
		if (Given(left)) bar.LeftText = Convert.ToString(left);
		if (Given(right)) bar.RightText = Convert.ToString(right);
		if (Given(top)) bar.TopText = Convert.ToString(top);
		if (Given(bottom)) bar.BottomText = Convert.ToString(bottom);
		if (Given(inside)) bar.InsideText = Convert.ToString(inside);
	}

	public static bool DeleteStyle(StandInProject project, string item)
	{
		NeedGantt(project);
		project.Data.BarStyles.Remove(Find(project, item));
		project.Dirty();
		return true;
	}

	/// <summary>A built-in bar shown or hidden (Baseline0-10, Slippage0-10, Slack, Critical, Late).</summary>
	public static object Toggle(StandInProject project, string bar, bool show)
	{
		NeedGantt(project);
		project.Data.BarToggles[bar] = show;
		project.Dirty();
		return true;
	}

	/// <summary>The bar format of the task with ID taskId (Reset drops it).</summary>
	public static void FormatTask(StandInProject project, int taskId, object shape, object pattern, object color, object left,
		object right, object top, object bottom, object inside, object reset, bool rgb)
	{
		NeedGantt(project);
		if (taskId < 1 || taskId > project.Data.Tasks.Count) throw new ArgumentException($"no task with ID {taskId}");
		int uid = project.Data.Tasks[taskId - 1].Uid;
		if (Given(reset) && Convert.ToBoolean(reset)) project.Data.BarFormats.Remove(uid);
		else
		{
			if (!project.Data.BarFormats.TryGetValue(uid, out var bar)) project.Data.BarFormats[uid] = bar = new BarStyleData();
			Format(bar, shape, pattern, color, left, right, top, bottom, inside, rgb);
		}
		project.Dirty();
	}

	/// <summary>Formats the text of the selected rows (in the Timeline view: their Timeline elements); Reset drops it.</summary>
	public static void Font(StandInProject project, List<StandInTask> selected, object font, object size, object bold, object italic,
		object underline, object color, object reset, object backColor, object backPattern)
	{
		bool timeline = Screen(project) == M.PjViewScreen.pjTimeline;
		var uids = selected.Select(t => t.D.Uid).Where(u => !timeline || project.Data.TimelineTasks.Contains(u)).ToList();
		if (uids.Count == 0) throw new InvalidOperationException("nothing is selected");
		var formats = timeline ? project.Data.TimelineTextFormats : project.Data.TextFormats;
		foreach (var uid in uids)
		{
			if (Given(reset) && Convert.ToBoolean(reset)) { formats.Remove(uid); continue; }
			if (!formats.TryGetValue(uid, out var f)) formats[uid] = f = new TextFormatData();
			if (Given(font)) f.Font = Convert.ToString(font);
			if (Given(size)) f.Size = Convert.ToInt32(size);
			if (Given(bold)) f.Bold = Convert.ToBoolean(bold);
			if (Given(italic)) f.Italic = Convert.ToBoolean(italic);
			if (Given(underline)) f.Underline = Convert.ToBoolean(underline);
			if (Given(color)) f.Color = Convert.ToInt32(color);
			if (Given(backColor)) f.BackColor = Convert.ToInt32(backColor);
			if (Given(backPattern)) f.BackPattern = Convert.ToInt32(backPattern);
		}
		project.Dirty();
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
