// Stands in for Microsoft Project: resources (Resource, Resources) and assignments (Assignment, Assignments)
// over the project's in-memory state. Resource.Type is 0 work, 1 material, 2 cost (the connector's reading).
namespace Belnotro.Stubs.MsProject;

using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using M = Microsoft.Office.Interop.MSProject;

/// <summary>One resource's stored state. Rates are kept as MS Project shows them ("50/h") or as numbers.</summary>
public sealed class ResourceData
{
	public int Uid;
	public string Name = "", Initials = "", Group = "", MaterialLabel = "";
	public int Type;
	public double MaxUnits = 1;
	public string StandardRate = "0/h", OvertimeRate = "0/h";
	public double CostPerUse;
	public int AccrueAt = (int)M.PjAccrueAt.pjProrated;
	public string BaseCalendar = "Standard";
	public Dictionary<string, string> Texts = new();
}

/// <summary>One assignment: a resource on a task, with units (1 = 100%), work in minutes and costs.</summary>
public sealed class AssignmentData
{
	public int Uid, TaskUid, ResourceUid;
	public double Units = 1, Work, Cost, ActualCost;
}

public sealed class StandInResource : M.Resource
{
	internal readonly StandInProject Project;
	internal readonly ResourceData D;

	internal StandInResource(StandInProject project, ResourceData data)
	{
		Project = project;
		D = data;
	}

	private void Change(string field, object? value, Action apply)
	{
		if (Project.App.BeforeResourceChange(this, field, value)) return;
		apply();
		Project.Dirty();
	}

	public int ID => Project.Data.Resources.IndexOf(D) + 1;

	public int UniqueID => D.Uid;

	public string Name { get => D.Name; set => Change(nameof(Name), value, () => D.Name = value); }

	public string Initials { get => D.Initials; set => Change(nameof(Initials), value, () => D.Initials = value); }

	public string Group { get => D.Group; set => Change(nameof(Group), value, () => D.Group = value); }

	public string MaterialLabel { get => D.MaterialLabel; set => Change(nameof(MaterialLabel), value, () => D.MaterialLabel = value); }

	public dynamic Type { get => D.Type; set => Change(nameof(Type), (object)value, () => D.Type = Convert.ToInt32((object)value)); }

	public object MaxUnits
	{
		get => D.MaxUnits;
		set => Change(nameof(MaxUnits), value, () => D.MaxUnits = Convert.ToDouble(value, CultureInfo.InvariantCulture));
	}

	public object StandardRate { get => D.StandardRate; set => Change(nameof(StandardRate), value, () => D.StandardRate = Rate(value)); }

	public object OvertimeRate { get => D.OvertimeRate; set => Change(nameof(OvertimeRate), value, () => D.OvertimeRate = Rate(value)); }

	/// <summary>A number is a rate per hour.</summary>
	private static string Rate(object value) => value is string s ? s : Convert.ToString(value, CultureInfo.InvariantCulture) + "/h";

	/// <summary>
	/// Read-only in this stub, while MS Project's Resource.CostPerUse can also be set; a cost per
	/// use here stays 0 unless ResourceData is filled directly.
	/// </summary>
	public object CostPerUse => D.CostPerUse;

	public M.PjAccrueAt AccrueAt { get => (M.PjAccrueAt)D.AccrueAt; set => Change(nameof(AccrueAt), value, () => D.AccrueAt = (int)value); }

	public string BaseCalendar
	{
		get => D.BaseCalendar;
		set
		{
			if (Project.FindCalendar(value) is null) throw new ArgumentException($"no base calendar {value}");
			Change(nameof(BaseCalendar), value, () => D.BaseCalendar = value);
		}
	}

	/// <summary>The resource's own calendar, based on its base calendar; made on first use.</summary>
	public M.Calendar Calendar
	{
		get
		{
			var cal = Project.Data.Calendars.FirstOrDefault(c => c.ResourceUid == D.Uid);
			if (cal is null)
			{
				Project.Data.Calendars.Add(cal = CalendarData.ForResource(D.Name, D.Uid, D.BaseCalendar));
			}
			return Project.CalendarOf(cal);
		}
	}

	public M.Assignments Assignments => new AssignmentList(Project, () => Project.Data.Assignments.Where(a => a.ResourceUid == D.Uid).ToList(), task: null);

	public void Delete()
	{
		if (Project.App.BeforeResourceDelete(this)) return;
		Project.Data.Resources.Remove(D);
		Project.Data.Assignments.RemoveAll(a => a.ResourceUid == D.Uid);
		Project.Data.Calendars.RemoveAll(c => c.ResourceUid == D.Uid);
		Project.Dirty();
	}

	// The getter's first parameter is no string, so a setter's T(value) binds to the setter below, not to this.
	private string T(int _ = 0, [CallerMemberName] string name = "") => D.Texts.TryGetValue(name, out var s) ? s : "";
	private void T(string value, [CallerMemberName] string name = "") => Change(name, value, () => D.Texts[name] = value ?? "");

	public string Text1 { get => T(); set => T(value); }
	public string Text2 { get => T(); set => T(value); }
	public string Text3 { get => T(); set => T(value); }
	public string Text4 { get => T(); set => T(value); }
	public string Text5 { get => T(); set => T(value); }
	public string Text6 { get => T(); set => T(value); }
	public string Text7 { get => T(); set => T(value); }
	public string Text8 { get => T(); set => T(value); }
	public string Text9 { get => T(); set => T(value); }
	public string Text10 { get => T(); set => T(value); }
	public string Text11 { get => T(); set => T(value); }
	public string Text12 { get => T(); set => T(value); }
	public string Text13 { get => T(); set => T(value); }
	public string Text14 { get => T(); set => T(value); }
	public string Text15 { get => T(); set => T(value); }
	public string Text16 { get => T(); set => T(value); }
	public string Text17 { get => T(); set => T(value); }
	public string Text18 { get => T(); set => T(value); }
	public string Text19 { get => T(); set => T(value); }
	public string Text20 { get => T(); set => T(value); }
	public string Text21 { get => T(); set => T(value); }
	public string Text22 { get => T(); set => T(value); }
	public string Text23 { get => T(); set => T(value); }
	public string Text24 { get => T(); set => T(value); }
	public string Text25 { get => T(); set => T(value); }
	public string Text26 { get => T(); set => T(value); }
	public string Text27 { get => T(); set => T(value); }
	public string Text28 { get => T(); set => T(value); }
	public string Text29 { get => T(); set => T(value); }
	public string Text30 { get => T(); set => T(value); }
}

/// <summary>A project's resources in row order. The indexer finds one by unique id; get_Item(n) is the n-th row.</summary>
public class ResourceList : M.Resources
{
	private readonly StandInProject _project;

	internal ResourceList(StandInProject project) => _project = project;

	private List<ResourceData> Rows => _project.Data.Resources;

	public virtual void _VtblGap1_2() { }

	public int Count => Rows.Count;

	[IndexerName("UniqueID")]
	public M.Resource this[int Index] =>
		_project.ResourceOf(Rows.FirstOrDefault(r => r.Uid == Index) ?? throw new ArgumentException($"no resource with unique id {Index}"));

	public M.Resource Add([Optional] object Name, [Optional] object Before)
	{
		int at = Before is null or System.Reflection.Missing ? Rows.Count : Math.Max(0, Math.Min(Rows.Count, Convert.ToInt32(Before) - 1));
		var data = new ResourceData
		{
			Uid = _project.Data.NextResourceUid++,
			Name = Name is null or System.Reflection.Missing ? "" : Convert.ToString(Name) ?? "",
		};
		data.Initials = data.Name.Length > 0 ? data.Name.Substring(0, 1) : "";
		Rows.Insert(at, data);
		_project.Dirty();
		_project.App.ResourceNew(_project, at + 1);
		return _project.ResourceOf(data);
	}

	public M.Resource get_Item(object Index)
	{
		if (Index is string name)
			return _project.ResourceOf(Rows.FirstOrDefault(r => r.Name == name) ?? throw new ArgumentException($"no resource named {name}"));
		int n = Convert.ToInt32(Index);
		if (n < 1 || n > Rows.Count) throw new ArgumentOutOfRangeException(nameof(Index), n, "no such row");
		return _project.ResourceOf(Rows[n - 1]);
	}

	public IEnumerator GetEnumerator() => Rows.Select(_project.ResourceOf).ToList().GetEnumerator();
}

public sealed class StandInAssignment : M.Assignment
{
	internal readonly StandInProject Project;
	internal readonly AssignmentData D;

	internal StandInAssignment(StandInProject project, AssignmentData data)
	{
		Project = project;
		D = data;
	}

	private void Change(string field, object? value, Action apply)
	{
		if (Project.App.BeforeAssignmentChange(this, value)) return;
		apply();
		Project.Dirty();
	}

	private StandInTask TaskItem => Project.TaskOf(Project.Data.Tasks.First(t => t.Uid == D.TaskUid));

	private ResourceData Res => Project.Data.Resources.First(r => r.Uid == D.ResourceUid);

	public int UniqueID => D.Uid;

	public int TaskUniqueID => D.TaskUid;

	public string TaskName => TaskItem.Name;

	public M.Task Task => TaskItem;

	public int ResourceUniqueID => D.ResourceUid;

	public string ResourceName => Res.Name;

	/// <summary>A fraction (1 = 100%) in either display mode, as COM gives it.</summary>
	public object Units
	{
		get => D.Units;
		set => Change(nameof(Units), value, () => D.Units = Convert.ToDouble(value, CultureInfo.InvariantCulture));
	}

	public object Work { get => D.Work; set => Change(nameof(Work), value, () => D.Work = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }

	/// <summary>
	/// Start and Finish are always the task's in this stub, whereas in MS Project an assignment's
	/// start and finish can differ from its task's, for example with an assignment delay.
	/// </summary>
	public object Start => TaskItem.Start;

	public object Finish => TaskItem.Finish;

	public double Cost { get => D.Cost; set => Change(nameof(Cost), value, () => D.Cost = value); }

	public double ActualCost { get => D.ActualCost; set => Change(nameof(ActualCost), value, () => D.ActualCost = value); }

	public M.Application Application => Project.App;

	public void Delete()
	{
		if (Project.App.BeforeAssignmentDelete(this)) return;
		Project.Data.Assignments.Remove(D);
		Project.Dirty();
	}
}

/// <summary>A task's or a resource's assignments.</summary>
public sealed class AssignmentList : M.Assignments
{
	private readonly StandInProject _project;
	private readonly Func<List<AssignmentData>> _rows;
	private readonly StandInTask? _task;

	internal AssignmentList(StandInProject project, Func<List<AssignmentData>> rows, StandInTask? task)
	{
		_project = project;
		_rows = rows;
		_task = task;
	}

	public int Count => _rows().Count;

	/// <summary>Assigns resource ResourceID (its row ID) to task TaskID (its row ID) at Units (1 = 100%).</summary>
	public M.Assignment Add(int TaskID, int ResourceID, double Units)
	{
		var data = _project.Data;
		if (TaskID < 1 || TaskID > data.Tasks.Count) throw new ArgumentException($"no task with ID {TaskID}");
		if (ResourceID < 1 || ResourceID > data.Resources.Count) throw new ArgumentException($"no resource with ID {ResourceID}");
		var task = _project.TaskOf(data.Tasks[TaskID - 1]);
		int resourceUid = data.Resources[ResourceID - 1].Uid;
		if (data.Assignments.Any(a => a.TaskUid == task.UniqueID && a.ResourceUid == resourceUid))
			throw new InvalidOperationException("the resource is already assigned to the task");
		var assignment = new AssignmentData
		{
			Uid = data.NextAssignmentUid++,
			TaskUid = task.UniqueID,
			ResourceUid = resourceUid,
			Units = Units,
			Work = task.DurationMinutes * Units,
		};
		data.Assignments.Add(assignment);
		_project.Dirty();
		_project.App.AssignmentNew(_project, assignment.Uid);
		return _project.AssignmentOf(assignment);
	}

	public IEnumerator GetEnumerator() => _rows().Select(_project.AssignmentOf).ToList().GetEnumerator();
}
