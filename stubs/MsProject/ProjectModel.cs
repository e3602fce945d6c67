// Stands in for Microsoft Project: a project's state (the data behind Project, its tasks, links, resources,
// assignments, calendars, views, tables, filters and document properties), the open projects (Projects),
// Office's custom document properties, and the stand-in's own file format (the state as JSON).
namespace Belnotro.Stubs.MsProject;

using System.Collections;
using System.Text.Json;
using M = Microsoft.Office.Interop.MSProject;

/// <summary>One project's whole state: what is saved to a file and what an undo snapshot holds.</summary>
public sealed class ProjectData
{
	public string? Title, Subject, Author, Company, Manager, Keywords, Comments;
	public DateTime ProjectStart = DateTime.Today.AddHours(8);
	public DateTime? ProjectFinishSet, StatusDate, CurrentDate;
	public bool ScheduleFromStart = true;
	public double HoursPerDay = 8, HoursPerWeek = 40;
	public int DaysPerMonth = 20;
	public int DefaultDurationUnits = (int)M.PjUnit.pjDay, DefaultWorkUnits = (int)M.PjUnit.pjHour, DefaultTaskType;
	public bool DefaultEffortDriven, NewTasksEstimated = true, NewTasksCreatedAsManual;
	public int ShowAssignmentUnitsAs = (int)M.PjAssignmentUnits.pjPercentageAssignmentUnits;
	public bool LevelEntireProject = true;
	public DateTime? LevelFromDate, LevelToDate;
	public string CalendarName = "Standard";
	public int NextTaskUid = 1, NextResourceUid = 1, NextAssignmentUid = 1;
	public List<TaskData> Tasks = new();
	public List<LinkData> Links = new();
	public List<ResourceData> Resources = new();
	public List<AssignmentData> Assignments = new();
	public List<CalendarData> Calendars = new() { CalendarData.Standard("Standard") };
	public List<ViewData> Views = ViewData.Defaults();
	public List<TableData> Tables = TableData.Defaults();
	public List<FilterData> Filters = FilterData.Defaults();
	public List<string> TaskGroups = new() { "No Group", "Critical", "Milestones", "Resource" };
	public string CurrentView = "Gantt Chart", CurrentTable = "Entry", CurrentFilter = "All Tasks", CurrentGroup = "No Group";
	public List<BarStyleData> BarStyles = BarStyleData.Defaults();
	public Dictionary<string, bool> BarToggles = new();
	public Dictionary<int, BarStyleData> BarFormats = new();
	public Dictionary<int, TextFormatData> TextFormats = new(), TimelineTextFormats = new();
	public List<KeyValuePair<string, string>> DocumentProperties = new();
	public Dictionary<string, CustomFieldData> CustomFields = new();
	public List<int> TimelineTasks = new();
	public string WbsCodePrefix = "";
	public List<WbsMaskLevel> WbsMask = new();

	private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

	public string ToJson() => JsonSerializer.Serialize(this, Json);

	public static ProjectData FromJson(string json) => JsonSerializer.Deserialize<ProjectData>(json, Json)!;

	public ProjectData Copy() => FromJson(ToJson());
}

/// <summary>One outline level of the WBS code mask (Sequence 0: ordered numbers; Length "Any" or a digit count).</summary>
public sealed class WbsMaskLevel
{
	public int Sequence;
	public string Length = "Any", Separator = ".";
}

/// <summary>A custom field's definition: title, value list, formula.</summary>
public sealed class CustomFieldData
{
	public string? Title, Formula;
	public List<string> Values = new();
	public bool RestrictToList;
	public int Attribute, SummaryCalc;
}

/// <summary>
/// One open project. The state lives in <see cref="Data"/>; the wrappers (tasks, resources, …) are made on demand
/// and kept per data object, so the same task reads as the same object until an undo or a reopen replaces the data.
/// </summary>
public sealed class StandInProject : M.Project
{
	internal readonly StandInApp App;
	internal ProjectData Data;
	internal string? Path;
	private readonly string _untitledName;
	private bool _saved = true;
	private DateTime? _lastSaveDate;
	private readonly Dictionary<object, object> _wrappers = new();
	internal readonly StandInTask SummaryTask;

	internal StandInProject(StandInApp app, ProjectData data, string untitledName, string? path = null)
	{
		App = app;
		Data = data;
		_untitledName = untitledName;
		Path = path;
		SummaryTask = new StandInTask(this, new TaskData { Uid = 0, OutlineLevel = 0 }) { IsProjectSummary = true };
	}

	internal T Wrap<TData, T>(TData data, Func<TData, T> make) where TData : class where T : class
	{
		if (!_wrappers.TryGetValue(data, out var w)) _wrappers[data] = w = make(data);
		return (T)w;
	}

	internal StandInTask TaskOf(TaskData d) => Wrap(d, x => new StandInTask(this, x));
	internal StandInResource ResourceOf(ResourceData d) => Wrap(d, x => new StandInResource(this, x));
	internal StandInAssignment AssignmentOf(AssignmentData d) => Wrap(d, x => new StandInAssignment(this, x));
	internal StandInCalendar CalendarOf(CalendarData d) => Wrap(d, x => new StandInCalendar(this, x));

	/// <summary>
	/// Replaces the state with an earlier one (undo); wrappers handed out before now point at the old state. The
	/// document properties are not part of the undo history, so they stay as they are.
	/// </summary>
	internal void Restore(ProjectData data)
	{
		data.DocumentProperties = Data.DocumentProperties;
		Data = data;
		_wrappers.Clear();
		Dirty();
	}

	/// <summary>Marks the project changed.</summary>
	internal void Dirty() => _saved = false;

	public string Name => Path is null ? _untitledName : System.IO.Path.GetFileName(Path);

	public string FullName => Path ?? _untitledName;

	public bool Saved { get => _saved; set => _saved = value; }

	public object LastSaveDate => _lastSaveDate ?? (object)"NA";

	public void Activate() => App.ActivateProject(this);

	public M.Tasks Tasks => new TaskList(this, () => Data.Tasks.Select(TaskOf).ToList(), projectTasks: true);

	public M.Resources Resources => new ResourceList(this);

	public M.Subprojects Subprojects => new SubprojectList();

	public M.Calendar Calendar
	{
		get => CalendarOf(FindCalendar(Data.CalendarName) ?? Data.Calendars[0]);
		set { Data.CalendarName = value.Name; Dirty(); }
	}

	public M.Calendars BaseCalendars => new CalendarList(this);

	internal CalendarData? FindCalendar(string? name) =>
		Data.Calendars.FirstOrDefault(c => c.BaseName is null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

	internal CalendarData ProjectCalendar => FindCalendar(Data.CalendarName) ?? Data.Calendars[0];

	public dynamic CustomDocumentProperties => new DocumentProperties(this);

	public object Title => Data.Title ?? "";

	public object Subject => Data.Subject ?? "";

	public object Manager => Data.Manager ?? "";

	public object Company => Data.Company ?? "";

	public object Comments => Data.Comments ?? "";

	public object ProjectStart
	{
		get => Data.ScheduleFromStart || Data.Tasks.Count == 0 ? Data.ProjectStart : Data.Tasks.Select(t => TaskOf(t).StartDate).Min();
		set { Data.ProjectStart = Convert.ToDateTime(value); Dirty(); }
	}

	public object ProjectFinish
	{
		get => Data.Tasks.Count == 0 ? Data.ProjectFinishSet ?? Data.ProjectStart : Data.Tasks.Select(t => TaskOf(t).FinishDate).Max();
		set { Data.ProjectFinishSet = Convert.ToDateTime(value); Dirty(); }
	}

	public object StatusDate
	{
		get => Data.StatusDate ?? (object)"NA";
		set { Data.StatusDate = Dates.Parse(value); Dirty(); }
	}

	public object CurrentDate
	{
		get => Data.CurrentDate ?? DateTime.Now;
		set { Data.CurrentDate = Dates.Parse(value); Dirty(); }
	}

	public bool ScheduleFromStart { get => Data.ScheduleFromStart; set { Data.ScheduleFromStart = value; Dirty(); } }

	public double HoursPerDay => Data.HoursPerDay;

	public double HoursPerWeek => Data.HoursPerWeek;

	public int DaysPerMonth => Data.DaysPerMonth;

	public M.PjUnit DefaultDurationUnits { get => (M.PjUnit)Data.DefaultDurationUnits; set { Data.DefaultDurationUnits = (int)value; Dirty(); } }

	public M.PjUnit DefaultWorkUnits { get => (M.PjUnit)Data.DefaultWorkUnits; set { Data.DefaultWorkUnits = (int)value; Dirty(); } }

	public M.PjTaskFixedType DefaultTaskType { get => (M.PjTaskFixedType)Data.DefaultTaskType; set { Data.DefaultTaskType = (int)value; Dirty(); } }

	public bool DefaultEffortDriven { get => Data.DefaultEffortDriven; set { Data.DefaultEffortDriven = value; Dirty(); } }

	public bool NewTasksEstimated { get => Data.NewTasksEstimated; set { Data.NewTasksEstimated = value; Dirty(); } }

	public bool NewTasksCreatedAsManual { get => Data.NewTasksCreatedAsManual; set { Data.NewTasksCreatedAsManual = value; Dirty(); } }

	public M.PjAssignmentUnits ShowAssignmentUnitsAs { get => (M.PjAssignmentUnits)Data.ShowAssignmentUnitsAs; set { Data.ShowAssignmentUnitsAs = (int)value; Dirty(); } }

	public bool LevelEntireProject { get => Data.LevelEntireProject; set { Data.LevelEntireProject = value; Dirty(); } }

	public object LevelFromDate { get => Data.LevelFromDate ?? (object)"NA"; set { Data.LevelFromDate = Dates.Parse(value); Dirty(); } }

	public object LevelToDate { get => Data.LevelToDate ?? (object)"NA"; set { Data.LevelToDate = Dates.Parse(value); Dirty(); } }

	public string CurrentView => Data.CurrentView;

	public string CurrentTable => Data.CurrentTable;

	public string CurrentFilter => Data.CurrentFilter;

	public string CurrentGroup => Data.CurrentGroup;

	/// <summary>The Timeline (read late-bound): the stand-in's Timeline has one bar (strip).</summary>
	public TimelineItem Timeline => new();

	/// <summary>The Timeline's rows of task unique ids: by start, each task in the first row whose last element ends by its start.</summary>
	internal List<List<int>> TimelineRows()
	{
		var rows = new List<(DateTime End, List<int> Uids)>();
		var shown = Data.Tasks.Where(t => Data.TimelineTasks.Contains(t.Uid)).Select(TaskOf).OrderBy(t => t.StartDate);
		foreach (var task in shown)
		{
			int i = rows.FindIndex(r => r.End <= task.StartDate);
			if (i < 0) rows.Add((task.FinishDate, new List<int> { task.UniqueID }));
			else
			{
				rows[i].Uids.Add(task.UniqueID);
				rows[i] = (task.FinishDate, rows[i].Uids);
			}
		}
		return rows.Select(r => r.Uids).ToList();
	}

	public M.List ViewList => new NameList(Data.Views.Select(v => v.Name));

	public M.List TaskTableList => new NameList(Data.Tables.Where(t => t.TaskTable).Select(t => t.Name));

	public M.List ResourceTableList => new NameList(Data.Tables.Where(t => !t.TaskTable).Select(t => t.Name));

	public M.List TaskFilterList => new NameList(Data.Filters.Where(f => f.TaskFilter).Select(f => f.Name));

	public M.List ResourceFilterList => new NameList(Data.Filters.Where(f => !f.TaskFilter).Select(f => f.Name));

	public M.List TaskGroupList => new NameList(Data.TaskGroups);

	public M.ViewsSingle ViewsSingle => new ViewCollection(this, combination: false);

	public M.ViewsCombination ViewsCombination => new ViewCollection(this, combination: true);

	public M.Tables TaskTables => new TableCollection(this, taskTables: true);

	public M.Tables ResourceTables => new TableCollection(this, taskTables: false);

	public M.Filters TaskFilters => new FilterCollection(this, taskFilters: true);

	public M.Filters ResourceFilters => new FilterCollection(this, taskFilters: false);

	/// <summary>
	/// Writes the state to <paramref name="path"/> in the stand-in's own format, or as MSPDI (xml, or by default a
	/// path ending in .xml); the project is then that file's, as after MS Project's Save As.
	/// </summary>
	internal void SaveTo(string path, bool? xml = null)
	{
		if (xml ?? path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) Mspdi.Write(this, path);
		else File.WriteAllText(path, Data.ToJson());
		Path = System.IO.Path.GetFullPath(path);
		_saved = true;
		_lastSaveDate = DateTime.Now;
	}

	internal static StandInProject Open(StandInApp app, string path)
	{
		var full = System.IO.Path.GetFullPath(path);
		var text = File.ReadAllText(full);
		if (text.TrimStart().StartsWith("<")) throw new NotSupportedException("stand-in: opening an MSPDI XML file not implemented yet");
		return new StandInProject(app, ProjectData.FromJson(text), System.IO.Path.GetFileName(full), full)
		{
			_lastSaveDate = File.GetLastWriteTime(full),
		};
	}
}

/// <summary>The open projects, indexed from 1 (or by name).</summary>
public sealed class ProjectList : M.Projects
{
	private readonly StandInApp _app;

	internal ProjectList(StandInApp app) => _app = app;

	public int Count => _app.OpenProjects.Count;

	public M.Project this[object Index] => Index switch
	{
		string name => _app.OpenProjects.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(p.FullName, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no open project " + name),
		_ => _app.OpenProjects[Convert.ToInt32(Index) - 1],
	};

	public M.Project Add() => _app.NewProject();

	public IEnumerator GetEnumerator() => _app.OpenProjects.ToList().GetEnumerator();
}

/// <summary>Office's DocumentProperties on a project (custom properties), used late-bound: Count, Item(i), Add.</summary>
public sealed class DocumentProperties : IEnumerable
{
	private readonly StandInProject _project;

	internal DocumentProperties(StandInProject project) => _project = project;

	public int Count => _project.Data.DocumentProperties.Count;

	public DocumentProperty Item(object Index) => Index switch
	{
		string name => new DocumentProperty(_project, _project.Data.DocumentProperties.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))),
		_ => new DocumentProperty(_project, Convert.ToInt32(Index) - 1),
	};

	/// <summary>Type 4 is msoPropertyTypeString; the value is kept as text.</summary>
	public DocumentProperty Add(string Name, bool LinkToContent, object? Type = null, object? Value = null, object? LinkSource = null)
	{
		if (_project.Data.DocumentProperties.Any(p => string.Equals(p.Key, Name, StringComparison.OrdinalIgnoreCase)))
			throw new ArgumentException($"a property named {Name} exists");
		_project.Data.DocumentProperties.Add(new(Name, Convert.ToString(Value) ?? ""));
		_project.Dirty();
		return new DocumentProperty(_project, _project.Data.DocumentProperties.Count - 1);
	}

	public IEnumerator GetEnumerator() => Enumerable.Range(0, Count).Select(i => new DocumentProperty(_project, i)).GetEnumerator();
}

/// <summary>One custom document property: Name, Value (get/set), Delete.</summary>
public sealed class DocumentProperty
{
	private readonly StandInProject _project;
	private readonly int _index;

	internal DocumentProperty(StandInProject project, int index)
	{
		if (index < 0 || index >= project.Data.DocumentProperties.Count) throw new ArgumentOutOfRangeException(nameof(index));
		_project = project;
		_index = index;
	}

	public string Name => _project.Data.DocumentProperties[_index].Key;

	public object Value
	{
		get => _project.Data.DocumentProperties[_index].Value;
		set
		{
			_project.Data.DocumentProperties[_index] = new(Name, Convert.ToString(value) ?? "");
			_project.Dirty();
		}
	}

	public void Delete()
	{
		_project.Data.DocumentProperties.RemoveAt(_index);
		_project.Dirty();
	}
}

/// <summary>The Timeline object of a project: the number of its bars (strips).</summary>
public sealed class TimelineItem
{
	public int BarCount => 1;
}

/// <summary>Inserted subprojects: the stand-in inserts none.</summary>
public class SubprojectList : M.Subprojects
{
	public virtual void _VtblGap1_4() { }

	public int Count => 0;

	public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
}

/// <summary>Date values as MS Project passes them: a DateTime, a date string, or "NA" (unset).</summary>
internal static class Dates
{
	public static DateTime? Parse(object? value) => value switch
	{
		null => null,
		DateTime d => d,
		string s when s.Trim().Length == 0 || s.Trim().Equals("NA", StringComparison.OrdinalIgnoreCase) => null,
		_ => Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture),
	};

	public static object OrNA(DateTime? value) => value ?? (object)"NA";
}
