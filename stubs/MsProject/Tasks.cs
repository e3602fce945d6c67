// Stands in for Microsoft Project: tasks (Task, Tasks) and their links (TaskDependencies, TaskDependency),
// split parts (SplitParts) and the task fields, over the project's in-memory state. A task's ID is its row
// position; its UniqueID comes from the project's counter. Dates are worked out plainly: an automatic task
// starts at the project start, after its constraint and after its finish-to-start / start-to-start
// predecessors, and lasts its duration in the project calendar's working time; a summary spans its subtasks.
namespace Belnotro.Stubs.MsProject;

using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using M = Microsoft.Office.Interop.MSProject;

/// <summary>One task's stored state.</summary>
public sealed class TaskData
{
	public int Uid;
	public string Name = "";
	public int OutlineLevel = 1;
	public bool Manual, Active = true, Estimated, EffortDriven, Collapsed;
	public bool? Milestone;
	public int Type, Priority = 500, ConstraintType;
	public DateTime? ConstraintDate, Deadline, Start, ActualStart, ActualFinish;
	/// <summary>Minutes (working minutes, or calendar minutes when Elapsed).</summary>
	public double Duration = 480;
	/// <summary>Working minutes leveling put before the task's start.</summary>
	public double LevelingDelay;
	public bool Elapsed;
	public double PercentComplete;
	public double? Work;
	public string Calendar = "None";
	public string Notes = "";
	public string? Wbs;
	public DateTime Created = DateTime.Now;
	public string Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant();
	public Dictionary<string, string> Texts = new();
	public Dictionary<string, double> Numbers = new();
	public Dictionary<string, bool> Flags = new();
	public Dictionary<string, DateTime> Dates = new();
}

/// <summary>One link: the predecessor's and the successor's unique ids, the type and the lag in minutes.</summary>
public sealed class LinkData
{
	public int PredUid, SuccUid;
	public int Type = (int)M.PjTaskLinkType.pjFinishToStart;
	public double Lag;
	public int LagType = 3;
}

/// <summary>
/// The stand-in's field numbering (the PjField value is the index here; pjTaskText1 = 0): each field's display
/// name and the task property that holds it.
/// </summary>
internal static class TaskFieldTable
{
	public static readonly (string Display, string Property)[] Fields = Build();

	private static (string, string)[] Build()
	{
		var list = new List<(string, string)>
		{
			("Text1", "Text1"), ("Name", "Name"), ("ID", "ID"), ("Unique ID", "UniqueID"), ("Duration", "Duration"),
			("Start", "Start"), ("Finish", "Finish"), ("Predecessors", "Predecessors"), ("Successors", "Successors"),
			("Resource Names", "ResourceNames"), ("% Complete", "PercentComplete"), ("Work", "Work"), ("Cost", "Cost"),
			("Outline Level", "OutlineLevel"), ("WBS", "WBS"), ("Notes", "Notes"), ("Milestone", "Milestone"),
			("Summary", "Summary"), ("Critical", "Critical"), ("Total Slack", "TotalSlack"), ("Free Slack", "FreeSlack"),
			("Priority", "Priority"), ("Deadline", "Deadline"), ("Constraint Type", "ConstraintType"),
			("Constraint Date", "ConstraintDate"), ("Task Mode", "Manual"), ("Active", "Active"),
			("Baseline Start", "BaselineStart"), ("Baseline Finish", "BaselineFinish"), ("Actual Start", "ActualStart"),
			("Actual Finish", "ActualFinish"), ("Outline Number", "OutlineNumber"), ("Indicators", "Indicators"),
		};
		for (int i = 2; i <= 30; i++) list.Add(($"Text{i}", $"Text{i}"));
		for (int i = 1; i <= 20; i++) list.Add(($"Flag{i}", $"Flag{i}"));
		for (int i = 1; i <= 20; i++) list.Add(($"Number{i}", $"Number{i}"));
		for (int i = 1; i <= 10; i++) list.Add(($"Date{i}", $"Date{i}"));
		return list.ToArray();
	}

	/// <summary>The field number of a display or property name, or -1.</summary>
	public static int IndexOf(string name) =>
		Array.FindIndex(Fields, f => string.Equals(f.Display, name, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(f.Property, name, StringComparison.OrdinalIgnoreCase));

	public static M.PjField Of(string name) => (M.PjField)IndexOf(name);
}

/// <summary>One task of a project (or the project summary task, unique id 0).</summary>
public sealed class StandInTask : M.Task
{
	internal readonly StandInProject Project;
	internal readonly TaskData D;
	internal bool IsProjectSummary;

	internal StandInTask(StandInProject project, TaskData data)
	{
		Project = project;
		D = data;
	}

	private StandInApp App => Project.App;
	private List<TaskData> Rows => Project.Data.Tasks;
	private int Row => Rows.IndexOf(D);

	/// <summary>Asks the change event first (a handler may cancel), then applies the change and marks the project dirty.</summary>
	private void Change(string field, object? value, Action apply)
	{
		if (App.BeforeTaskChange(this, field, value)) return;
		apply();
		Project.Dirty();
	}

	public int ID => IsProjectSummary ? 0 : Row + 1;

	public int UniqueID => D.Uid;

	public string Name
	{
		get => IsProjectSummary ? System.IO.Path.GetFileNameWithoutExtension(Project.Name) : D.Name;
		set => Change(nameof(Name), value, () => D.Name = value);
	}

	public string WBS
	{
		get => D.Wbs ?? OutlineNumber;
		set => Change(nameof(WBS), value, () => D.Wbs = value);
	}

	public string OutlineNumber
	{
		get
		{
			if (IsProjectSummary) return "0";
			var numbers = new List<int>();
			for (int i = 0; i <= Row; i++)
			{
				int level = Rows[i].OutlineLevel;
				while (numbers.Count > level) numbers.RemoveAt(numbers.Count - 1);
				while (numbers.Count < level) numbers.Add(0);
				numbers[level - 1]++;
			}
			return string.Join(".", numbers);
		}
	}

	/// <summary>Levels run from 1 to one deeper than the row above.</summary>
	public short OutlineLevel
	{
		get => (short)D.OutlineLevel;
		set
		{
			int max = Row == 0 ? 1 : Rows[Row - 1].OutlineLevel + 1;
			int level = Math.Max(1, Math.Min(value, max));
			int delta = level - D.OutlineLevel;
			if (delta == 0) return;
			Change(nameof(OutlineLevel), value, () =>
			{
				// The subtree moves with its task.
				foreach (var row in Subtree()) row.OutlineLevel += delta;
				D.OutlineLevel = level;
			});
		}
	}

	/// <summary>The rows below this one with a deeper outline level.</summary>
	internal List<TaskData> Subtree()
	{
		if (IsProjectSummary) return Rows.ToList();
		var list = new List<TaskData>();
		for (int i = Row + 1; i < Rows.Count && Rows[i].OutlineLevel > D.OutlineLevel; i++) list.Add(Rows[i]);
		return list;
	}

	public M.Task OutlineParent
	{
		get
		{
			if (IsProjectSummary) return null!;
			for (int i = Row - 1; i >= 0; i--)
				if (Rows[i].OutlineLevel < D.OutlineLevel) return Project.TaskOf(Rows[i]);
			return Project.SummaryTask;
		}
	}

	public object Parent => Project;

	public bool Summary => IsProjectSummary || (Row + 1 < Rows.Count && Rows[Row + 1].OutlineLevel > D.OutlineLevel);

	public bool Milestone
	{
		get => D.Milestone ?? (!Summary && DurationMinutes == 0);
		set => Change(nameof(Milestone), value, () => D.Milestone = value);
	}

	/// <summary>A task switched to manual keeps the start it had.</summary>
	public bool Manual { get => D.Manual; set => Change(nameof(Manual), value, () => { if (value && !D.Manual) D.Start = StartDate; D.Manual = value; }); }

	public bool Active { get => D.Active; set => Change(nameof(Active), value, () => D.Active = value); }

	public bool Estimated { get => D.Estimated; set => Change(nameof(Estimated), value, () => D.Estimated = value); }

	/// <summary>No slack is worked out, so a task is critical when it ends the project.</summary>
	public bool Critical => !IsProjectSummary && FinishDate >= (DateTime)Project.ProjectFinish;

	public bool EffortDriven { get => D.EffortDriven; set => Change(nameof(EffortDriven), value, () => D.EffortDriven = value); }

	public M.PjTaskFixedType Type { get => (M.PjTaskFixedType)D.Type; set => Change(nameof(Type), value, () => D.Type = (int)value); }

	public int Priority { get => D.Priority; set => Change(nameof(Priority), value, () => D.Priority = value); }

	public int ConstraintType { get => D.ConstraintType; set => Change(nameof(ConstraintType), value, () => D.ConstraintType = value); }

	public object ConstraintDate
	{
		get => Dates.OrNA(D.ConstraintType is 0 or 1 ? null : D.ConstraintDate);
		set => Change(nameof(ConstraintDate), value, () => D.ConstraintDate = Dates.Parse(value));
	}

	public object Deadline { get => Dates.OrNA(D.Deadline); set => Change(nameof(Deadline), value, () => D.Deadline = Dates.Parse(value)); }

	public object Start
	{
		get => StartDate;
		set => Change(nameof(Start), value, () =>
		{
			var start = Dates.Parse(value) ?? Project.Data.ProjectStart;
			if (D.Manual) D.Start = start;
			else { D.ConstraintType = 4; D.ConstraintDate = start; }
		});
	}

	public object Finish
	{
		get => FinishDate;
		set => Change(nameof(Finish), value, () =>
		{
			var finish = Dates.Parse(value) ?? FinishDate;
			D.Duration = D.Elapsed ? Math.Max(0, (finish - StartDate).TotalMinutes) : WorkTime.Minutes(Project.ProjectCalendar, StartDate, finish);
		});
	}

	[ThreadStatic] private static HashSet<TaskData>? _visiting;

	internal DateTime StartDate
	{
		get
		{
			if (IsProjectSummary) return (DateTime)Project.ProjectStart;
			var sub = Subtree();
			if (sub.Count > 0) return sub.Select(t => Project.TaskOf(t).StartDate).Min();
			if (D.Manual) return D.Start ?? Project.Data.ProjectStart;
			var cal = Project.ProjectCalendar;
			var start = Project.Data.ProjectStart;
			if (D.ConstraintType is 2 or 4 && D.ConstraintDate is { } c && (D.ConstraintType == 2 || c > start)) start = c;
			_visiting ??= new();
			if (!_visiting.Add(D)) return start;
			try
			{
				foreach (var link in Project.Data.Links.Where(l => l.SuccUid == D.Uid))
				{
					var pred = Project.Data.Tasks.FirstOrDefault(t => t.Uid == link.PredUid);
					if (pred is null) continue;
					var p = Project.TaskOf(pred);
					DateTime? earliest = link.Type switch
					{
						(int)M.PjTaskLinkType.pjFinishToStart => Lagged(cal, p.FinishDate, link),
						(int)M.PjTaskLinkType.pjStartToStart => Lagged(cal, p.StartDate, link),
						_ => null, // finish-to-finish and start-to-finish are not scheduled by the stand-in
					};
					if (earliest > start) start = earliest.Value;
				}
			}
			finally { _visiting.Remove(D); }
			return WorkTime.Add(cal, start, D.LevelingDelay);
		}
	}

	/// <summary>A date moved by a link's lag: calendar minutes for an elapsed lag, else working minutes.</summary>
	private static DateTime Lagged(CalendarData cal, DateTime from, LinkData link) =>
		link.LagType == (int)M.PjFormatUnit.pjElapsedMinute ? from.AddMinutes(link.Lag) : WorkTime.Add(cal, from, link.Lag);

	internal DateTime FinishDate
	{
		get
		{
			if (IsProjectSummary) return (DateTime)Project.ProjectFinish;
			var sub = Subtree();
			if (sub.Count > 0) return sub.Select(t => Project.TaskOf(t).FinishDate).Max();
			var start = StartDate;
			if (D.Elapsed) return start.AddMinutes(D.Duration);
			return D.Duration == 0 ? start : WorkTime.Add(Project.ProjectCalendar, start, D.Duration, finish: true);
		}
	}

	internal double DurationMinutes => Summary && !IsProjectSummary || IsProjectSummary
		? WorkTime.Minutes(Project.ProjectCalendar, StartDate, FinishDate)
		: D.Duration;

	public object ActualStart
	{
		get => Dates.OrNA(D.ActualStart ?? (D.PercentComplete > 0 ? StartDate : null));
		set => Change(nameof(ActualStart), value, () => D.ActualStart = Dates.Parse(value));
	}

	public object ActualFinish
	{
		get => Dates.OrNA(D.ActualFinish ?? (D.PercentComplete >= 100 ? FinishDate : null));
		set => Change(nameof(ActualFinish), value, () =>
		{
			D.ActualFinish = Dates.Parse(value);
			if (D.ActualFinish is not null) D.PercentComplete = 100;
		});
	}

	public object Duration
	{
		get => DurationMinutes;
		set => Change(nameof(Duration), value, () => { D.Duration = Convert.ToDouble(value, CultureInfo.InvariantCulture); D.Elapsed = false; D.Estimated = false; });
	}

	/// <summary>Written and read as MS Project's duration text: "3 days", "10 hrs", "45 mins", "2 edays", "3 ehrs"…</summary>
	public string DurationText
	{
		get
		{
			double minutes = DurationMinutes;
			double perDay = D.Elapsed ? 1440 : Project.Data.HoursPerDay * 60;
			string e = D.Elapsed ? "e" : "";
			string text = minutes % perDay == 0 || minutes >= perDay && (minutes * 2) % perDay == 0
				? $"{(minutes / perDay).ToString("0.##", CultureInfo.InvariantCulture)} {e}day{(minutes == perDay ? "" : "s")}"
				: minutes % 60 == 0 ? $"{minutes / 60} {e}hr{(minutes == 60 ? "" : "s")}"
				: $"{minutes.ToString("0.##", CultureInfo.InvariantCulture)} {e}min{(minutes == 1 ? "" : "s")}";
			return D.Estimated ? text + "?" : text;
		}
		set => Change(nameof(Duration), value, () =>
		{
			var (minutes, elapsed) = ParseDuration(value, Project.Data);
			D.Duration = minutes;
			D.Elapsed = elapsed;
			D.Estimated = value.TrimEnd().EndsWith("?");
		});
	}

	/// <summary>"3 days", "1.5d", "10 hrs", "45 mins", "2w", "3 edays", "2 ehrs", "90 emins" → minutes and whether elapsed.</summary>
	internal static (double Minutes, bool Elapsed) ParseDuration(string text, ProjectData data)
	{
		var m = System.Text.RegularExpressions.Regex.Match(text.Replace(" ", "").TrimEnd('?'),
			@"^(\d+(?:\.\d+)?)(e?)([a-z]*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		if (!m.Success) throw new FormatException($"not a duration: \"{text}\"");
		double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
		bool elapsed = m.Groups[2].Value.Length > 0;
		string unit = m.Groups[3].Value.ToLowerInvariant();
		double day = elapsed ? 1440 : data.HoursPerDay * 60, week = elapsed ? 10080 : data.HoursPerWeek * 60;
		double per = unit switch
		{
			"m" or "min" or "mins" or "minute" or "minutes" => 1,
			"h" or "hr" or "hrs" or "hour" or "hours" => 60,
			"" or "d" or "day" or "days" => day,
			"w" or "wk" or "wks" or "week" or "weeks" => week,
			"mo" or "mon" or "mons" or "month" or "months" => elapsed ? 43200 : day * data.DaysPerMonth,
			_ => throw new FormatException($"not a duration unit: \"{unit}\""),
		};
		return (n * per, elapsed);
	}

	private IEnumerable<AssignmentData> AssignmentRows => Project.Data.Assignments.Where(a => a.TaskUid == D.Uid);

	public object Work
	{
		get => Summary ? Subtree().Sum(t => Convert.ToDouble(Project.TaskOf(t).Work)) : AssignmentRows.Any() ? AssignmentRows.Sum(a => a.Work) : D.Work ?? 0.0;
		set => Change(nameof(Work), value, () =>
		{
			double work = Convert.ToDouble(value, CultureInfo.InvariantCulture);
			var rows = AssignmentRows.ToList();
			if (rows.Count == 0) D.Work = work;
			else foreach (var a in rows) a.Work = work / rows.Count;
		});
	}

	public object PercentComplete
	{
		get => D.PercentComplete;
		set => Change(nameof(PercentComplete), value, () => D.PercentComplete = Math.Max(0, Math.Min(100, Convert.ToDouble(value, CultureInfo.InvariantCulture))));
	}

	/// <summary>
	/// Total slack here is simply the working minutes from this task's finish to the project
	/// finish, ignoring its successors and their dates; MS Project derives total slack from late
	/// dates worked out through the whole link network.
	/// </summary>
	public object TotalSlack => WorkTime.Minutes(Project.ProjectCalendar, FinishDate, (DateTime)Project.ProjectFinish);

	public object FreeSlack
	{
		get
		{
			var next = Project.Data.Links.Where(l => l.PredUid == D.Uid)
				.Select(l => Project.Data.Tasks.FirstOrDefault(t => t.Uid == l.SuccUid)).Where(t => t is not null)
				.Select(t => (DateTime?)Project.TaskOf(t!).StartDate).Min() ?? (DateTime)Project.ProjectFinish;
			return Math.Max(0, WorkTime.Minutes(Project.ProjectCalendar, FinishDate, next));
		}
	}

	/// <summary>
	/// These baseline fields, and the numbered baselines below, only read what the task's field
	/// dictionaries hold ("NA" for a start or finish, 0 for the rest) and have no setter, whereas
	/// in MS Project they can be written.
	/// </summary>
	public object BaselineStart => Field();
	public object BaselineFinish => Field();
	public object BaselineDuration => Field();
	public object BaselineWork => Field();
	public object BaselineCost => Field();

	public string Calendar { get => D.Calendar; set => Change(nameof(Calendar), value, () => D.Calendar = value); }

	public string Notes { get => D.Notes; set => Change(nameof(Notes), value, () => D.Notes = value ?? ""); }

	public object HyperlinkAddress { get => Field(); set => Field(value); }
	public object Hyperlink { get => Field(); set => Field(value); }
	public object Contact { get => Field(); set => Field(value); }

	public string ResourceNames => string.Join(",", AssignmentRows.Select(a =>
	{
		var r = Project.Data.Resources.FirstOrDefault(x => x.Uid == a.ResourceUid);
		return r is null ? "" : a.Units == 1 ? r.Name : $"{r.Name}[{(a.Units * 100).ToString("0.##", CultureInfo.InvariantCulture)}%]";
	}));

	public string Predecessors => LinkText(Project.Data.Links.Where(l => l.SuccUid == D.Uid), l => l.PredUid);

	public string Successors => LinkText(Project.Data.Links.Where(l => l.PredUid == D.Uid), l => l.SuccUid);

	private string LinkText(IEnumerable<LinkData> links, Func<LinkData, int> other) => string.Join(",", links.Select(l =>
	{
		int row = Rows.FindIndex(t => t.Uid == other(l)) + 1;
		string type = ((M.PjTaskLinkType)l.Type) switch
		{
			M.PjTaskLinkType.pjFinishToFinish => "FF",
			M.PjTaskLinkType.pjStartToFinish => "SF",
			M.PjTaskLinkType.pjStartToStart => "SS",
			_ => "FS",
		};
		string lag = l.Lag == 0 ? "" : (l.Lag > 0 ? "+" : "-") + (Math.Abs(l.Lag) % (Project.Data.HoursPerDay * 60) == 0
			? $"{Math.Abs(l.Lag) / (Project.Data.HoursPerDay * 60)} days" : $"{Math.Abs(l.Lag)} mins");
		return type == "FS" && lag == "" ? $"{row}" : $"{row}{type}{lag}";
	}));

	public M.Assignments Assignments => new AssignmentList(Project, () => AssignmentRows.ToList(), task: this);

	public M.TaskDependencies TaskDependencies => new Dependencies(this);

	public M.SplitParts SplitParts => new SplitPartList(this);

	public string GetField(M.PjField FieldID)
	{
		int i = (int)FieldID;
		if (i < 0 || i >= TaskFieldTable.Fields.Length) throw new ArgumentOutOfRangeException(nameof(FieldID));
		var property = TaskFieldTable.Fields[i].Property;
		// Indicators always comes back as empty text here, and dates further down use the
		// invariant "g" pattern rather than the project's date format, which MS Project uses for
		// GetField text.
		if (property == "Indicators") return "";
		var value = GetType().GetProperty(property)!.GetValue(this);
		return value switch
		{
			bool b => b ? "Yes" : "No",
			DateTime d => d.ToString("g", CultureInfo.InvariantCulture),
			double n when property is "Duration" => DurationText,
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => value?.ToString() ?? "",
		};
	}

	public void Delete()
	{
		if (IsProjectSummary) throw new InvalidOperationException("the project summary task cannot be deleted");
		if (App.BeforeTaskDelete(this)) return;
		// A summary goes with its subtasks.
		var gone = Subtree().Append(D).Select(t => t.Uid).ToHashSet();
		Rows.RemoveAll(t => gone.Contains(t.Uid));
		Project.Data.Links.RemoveAll(l => gone.Contains(l.PredUid) || gone.Contains(l.SuccUid));
		Project.Data.Assignments.RemoveAll(a => gone.Contains(a.TaskUid));
		Project.Data.TimelineTasks.RemoveAll(gone.Contains);
		Project.Dirty();
	}

	public void OutlineIndent() => OutlineLevel = (short)(D.OutlineLevel + 1);

	public void OutlineOutdent()
	{
		if (D.OutlineLevel > 1) OutlineLevel = (short)(D.OutlineLevel - 1);
	}

	public void OutlineShowSubTasks() => D.Collapsed = false;

	// Custom and late-bound fields, stored by name (Text1, Cost3, Baseline2Start, …).
	private object Field([CallerMemberName] string name = "") => Fields.Get(D, name);

	private void Field(object? value, [CallerMemberName] string name = "") =>
		Change(name, value, () => Fields.Set(D, name, value));

	// object, not string: T(value) in a setter then binds to the setter below, not to this getter.
	private string T([CallerMemberName] object? name = null) => (string)Fields.Get(D, (string)name!);
	private void T(string value, [CallerMemberName] string name = "") => Field(value, name);
	private bool F([CallerMemberName] string name = "") => (bool)Fields.Get(D, name);
	private void F(bool value, [CallerMemberName] string name = "") => Field(value, name);
	private double N([CallerMemberName] string name = "") => (double)Fields.Get(D, name);
	private void N(double value, [CallerMemberName] string name = "") => Field(value, name);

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

	public bool Flag1 { get => F(); set => F(value); }
	public bool Flag2 { get => F(); set => F(value); }
	public bool Flag3 { get => F(); set => F(value); }
	public bool Flag4 { get => F(); set => F(value); }
	public bool Flag5 { get => F(); set => F(value); }
	public bool Flag6 { get => F(); set => F(value); }
	public bool Flag7 { get => F(); set => F(value); }
	public bool Flag8 { get => F(); set => F(value); }
	public bool Flag9 { get => F(); set => F(value); }
	public bool Flag10 { get => F(); set => F(value); }
	public bool Flag11 { get => F(); set => F(value); }
	public bool Flag12 { get => F(); set => F(value); }
	public bool Flag13 { get => F(); set => F(value); }
	public bool Flag14 { get => F(); set => F(value); }
	public bool Flag15 { get => F(); set => F(value); }
	public bool Flag16 { get => F(); set => F(value); }
	public bool Flag17 { get => F(); set => F(value); }
	public bool Flag18 { get => F(); set => F(value); }
	public bool Flag19 { get => F(); set => F(value); }
	public bool Flag20 { get => F(); set => F(value); }

	public double Number1 { get => N(); set => N(value); }
	public double Number2 { get => N(); set => N(value); }
	public double Number3 { get => N(); set => N(value); }
	public double Number4 { get => N(); set => N(value); }
	public double Number5 { get => N(); set => N(value); }
	public double Number6 { get => N(); set => N(value); }
	public double Number7 { get => N(); set => N(value); }
	public double Number8 { get => N(); set => N(value); }
	public double Number9 { get => N(); set => N(value); }
	public double Number10 { get => N(); set => N(value); }
	public double Number11 { get => N(); set => N(value); }
	public double Number12 { get => N(); set => N(value); }
	public double Number13 { get => N(); set => N(value); }
	public double Number14 { get => N(); set => N(value); }
	public double Number15 { get => N(); set => N(value); }
	public double Number16 { get => N(); set => N(value); }
	public double Number17 { get => N(); set => N(value); }
	public double Number18 { get => N(); set => N(value); }
	public double Number19 { get => N(); set => N(value); }
	public double Number20 { get => N(); set => N(value); }

	public object Date1 { get => Field(); set => Field(value); }
	public object Date2 { get => Field(); set => Field(value); }
	public object Date3 { get => Field(); set => Field(value); }
	public object Date4 { get => Field(); set => Field(value); }
	public object Date5 { get => Field(); set => Field(value); }
	public object Date6 { get => Field(); set => Field(value); }
	public object Date7 { get => Field(); set => Field(value); }
	public object Date8 { get => Field(); set => Field(value); }
	public object Date9 { get => Field(); set => Field(value); }
	public object Date10 { get => Field(); set => Field(value); }

	public object Cost1 { get => Field(); set => Field(value); }
	public object Cost2 { get => Field(); set => Field(value); }
	public object Cost3 { get => Field(); set => Field(value); }
	public object Cost4 { get => Field(); set => Field(value); }
	public object Cost5 { get => Field(); set => Field(value); }
	public object Cost6 { get => Field(); set => Field(value); }
	public object Cost7 { get => Field(); set => Field(value); }
	public object Cost8 { get => Field(); set => Field(value); }
	public object Cost9 { get => Field(); set => Field(value); }
	public object Cost10 { get => Field(); set => Field(value); }

	public object Duration1 { get => Field(); set => Field(value); }
	public object Duration2 { get => Field(); set => Field(value); }
	public object Duration3 { get => Field(); set => Field(value); }
	public object Duration4 { get => Field(); set => Field(value); }
	public object Duration5 { get => Field(); set => Field(value); }
	public object Duration6 { get => Field(); set => Field(value); }
	public object Duration7 { get => Field(); set => Field(value); }
	public object Duration8 { get => Field(); set => Field(value); }
	public object Duration9 { get => Field(); set => Field(value); }
	public object Duration10 { get => Field(); set => Field(value); }

	public object Start1 { get => Field(); set => Field(value); }
	public object Start2 { get => Field(); set => Field(value); }
	public object Start3 { get => Field(); set => Field(value); }
	public object Start4 { get => Field(); set => Field(value); }
	public object Start5 { get => Field(); set => Field(value); }
	public object Start6 { get => Field(); set => Field(value); }
	public object Start7 { get => Field(); set => Field(value); }
	public object Start8 { get => Field(); set => Field(value); }
	public object Start9 { get => Field(); set => Field(value); }
	public object Start10 { get => Field(); set => Field(value); }

	public object Finish1 { get => Field(); set => Field(value); }
	public object Finish2 { get => Field(); set => Field(value); }
	public object Finish3 { get => Field(); set => Field(value); }
	public object Finish4 { get => Field(); set => Field(value); }
	public object Finish5 { get => Field(); set => Field(value); }
	public object Finish6 { get => Field(); set => Field(value); }
	public object Finish7 { get => Field(); set => Field(value); }
	public object Finish8 { get => Field(); set => Field(value); }
	public object Finish9 { get => Field(); set => Field(value); }
	public object Finish10 { get => Field(); set => Field(value); }

	public object OutlineCode1 { get => Field(); set => Field(value); }
	public object OutlineCode2 { get => Field(); set => Field(value); }
	public object OutlineCode3 { get => Field(); set => Field(value); }
	public object OutlineCode4 { get => Field(); set => Field(value); }
	public object OutlineCode5 { get => Field(); set => Field(value); }
	public object OutlineCode6 { get => Field(); set => Field(value); }
	public object OutlineCode7 { get => Field(); set => Field(value); }
	public object OutlineCode8 { get => Field(); set => Field(value); }
	public object OutlineCode9 { get => Field(); set => Field(value); }
	public object OutlineCode10 { get => Field(); set => Field(value); }

	public object Baseline1Start => Field(); public object Baseline1Finish => Field(); public object Baseline1Duration => Field(); public object Baseline1Work => Field(); public object Baseline1Cost => Field();
	public object Baseline2Start => Field(); public object Baseline2Finish => Field(); public object Baseline2Duration => Field(); public object Baseline2Work => Field(); public object Baseline2Cost => Field();
	public object Baseline3Start => Field(); public object Baseline3Finish => Field(); public object Baseline3Duration => Field(); public object Baseline3Work => Field(); public object Baseline3Cost => Field();
	public object Baseline4Start => Field(); public object Baseline4Finish => Field(); public object Baseline4Duration => Field(); public object Baseline4Work => Field(); public object Baseline4Cost => Field();
	public object Baseline5Start => Field(); public object Baseline5Finish => Field(); public object Baseline5Duration => Field(); public object Baseline5Work => Field(); public object Baseline5Cost => Field();
	public object Baseline6Start => Field(); public object Baseline6Finish => Field(); public object Baseline6Duration => Field(); public object Baseline6Work => Field(); public object Baseline6Cost => Field();
	public object Baseline7Start => Field(); public object Baseline7Finish => Field(); public object Baseline7Duration => Field(); public object Baseline7Work => Field(); public object Baseline7Cost => Field();
	public object Baseline8Start => Field(); public object Baseline8Finish => Field(); public object Baseline8Duration => Field(); public object Baseline8Work => Field(); public object Baseline8Cost => Field();
	public object Baseline9Start => Field(); public object Baseline9Finish => Field(); public object Baseline9Duration => Field(); public object Baseline9Work => Field(); public object Baseline9Cost => Field();
	public object Baseline10Start => Field(); public object Baseline10Finish => Field(); public object Baseline10Duration => Field(); public object Baseline10Work => Field(); public object Baseline10Cost => Field();

	public bool Marked { get => F(); set => F(value); }
	public bool HideBar { get => F(); set => F(value); }
	public bool Rollup { get => F(); set => F(value); }
	public bool IgnoreResourceCalendar { get => F(); set => F(value); }
	public bool LevelingCanSplit { get => F(); set => F(value); }
	public bool LevelAssignments { get => F(); set => F(value); }
	public double PhysicalPercentComplete { get => N(); set => N(value); }
	public double PercentWorkComplete { get => N(); set => N(value); }
	public double FixedCost { get => N(); set => N(value); }

	/// <summary>1 = start, 2 = prorated, 3 = end (the connector's reading).</summary>
	public int FixedCostAccrual => D.Numbers.TryGetValue(nameof(FixedCostAccrual), out var v) ? (int)v : 3;

	public object ActualDuration
	{
		get => DurationMinutes * D.PercentComplete / 100;
		set => PercentComplete = DurationMinutes == 0 ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture) / DurationMinutes * 100;
	}

	public object RemainingDuration
	{
		get => DurationMinutes - Convert.ToDouble(ActualDuration);
		set => Duration = Convert.ToDouble(ActualDuration) + Convert.ToDouble(value, CultureInfo.InvariantCulture);
	}

	public object ActualWork
	{
		get => Convert.ToDouble(Work) * D.PercentComplete / 100;
		// A value set here is stored but never read back: the getter always returns Work times
		// percent complete. In MS Project, setting actual work instead updates the task's
		// progress.
		set => Change(nameof(ActualWork), value, () => D.Numbers[nameof(ActualWork)] = Convert.ToDouble(value, CultureInfo.InvariantCulture));
	}

	public object RemainingWork
	{
		get => Convert.ToDouble(Work) - Convert.ToDouble(ActualWork);
		set => Work = Convert.ToDouble(ActualWork) + Convert.ToDouble(value, CultureInfo.InvariantCulture);
	}

	public object Cost => AssignmentRows.Sum(a => a.Cost) + FixedCost;

	public object ActualCost => AssignmentRows.Sum(a => a.ActualCost) + FixedCost * D.PercentComplete / 100;

	public object EarlyStart => StartDate;
	public object EarlyFinish => FinishDate;
	/// <summary>
	/// Late dates are this task's early dates pushed by the simplified total slack above, not the
	/// results of a backward pass as in MS Project.
	/// </summary>
	public object LateStart => WorkTime.Add(Project.ProjectCalendar, StartDate, Convert.ToDouble(TotalSlack));
	public object LateFinish => WorkTime.Add(Project.ProjectCalendar, FinishDate, Convert.ToDouble(TotalSlack));
	public object Created => D.Created;
	public string Guid => D.Guid;
}

/// <summary>Custom and late-bound task fields kept by name in TaskData's typed dictionaries.</summary>
internal static class Fields
{
	private enum Kind { Text, Flag, Number, Date }

	private static readonly HashSet<string> FlagNames = new(StringComparer.Ordinal)
		{ "Marked", "HideBar", "Rollup", "IgnoreResourceCalendar", "LevelingCanSplit", "LevelAssignments" };

	private static Kind KindOf(string name) =>
		name.StartsWith("Flag") || FlagNames.Contains(name) ? Kind.Flag
		: name.StartsWith("Date") || name.EndsWith("Start") || name.EndsWith("Finish") || System.Text.RegularExpressions.Regex.IsMatch(name, @"^(Start|Finish)\d+$") ? Kind.Date
		: name.StartsWith("Text") || name.StartsWith("OutlineCode") || name is "Hyperlink" or "HyperlinkAddress" or "Contact" ? Kind.Text
		: Kind.Number;

	public static object Get(TaskData d, string name) => KindOf(name) switch
	{
		Kind.Text => d.Texts.TryGetValue(name, out var s) ? s : "",
		Kind.Flag => d.Flags.TryGetValue(name, out var b) && b,
		Kind.Date => d.Dates.TryGetValue(name, out var t) ? t : "NA",
		_ => d.Numbers.TryGetValue(name, out var n) ? n : 0.0,
	};

	public static void Set(TaskData d, string name, object? value)
	{
		switch (KindOf(name))
		{
			case Kind.Text: d.Texts[name] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; break;
			case Kind.Flag: d.Flags[name] = Convert.ToBoolean(value, CultureInfo.InvariantCulture); break;
			case Kind.Date:
				if (Dates.Parse(value) is { } date) d.Dates[name] = date;
				else d.Dates.Remove(name);
				break;
			default: d.Numbers[name] = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
		}
	}
}

/// <summary>
/// A list of tasks: a project's tasks in row order, or the selected ones. The indexer finds a task by unique id;
/// get_Item(n) is the n-th row (from 1).
/// </summary>
public class TaskList : M.Tasks
{
	private readonly StandInProject _project;
	private readonly Func<List<StandInTask>> _rows;
	private readonly bool _projectTasks;

	internal TaskList(StandInProject project, Func<List<StandInTask>> rows, bool projectTasks)
	{
		_project = project;
		_rows = rows;
		_projectTasks = projectTasks;
	}

	public virtual void _VtblGap1_2() { }

	public int Count => _rows().Count;

	[System.Runtime.CompilerServices.IndexerName("UniqueID")]
	public M.Task this[int Index] =>
		Index == 0 && _projectTasks ? _project.SummaryTask
		: _rows().FirstOrDefault(t => t.UniqueID == Index) ?? throw new ArgumentException($"no task with unique id {Index}");

	/// <summary>A name, or a row number from 1.</summary>
	public M.Task get_Item(object Index)
	{
		var rows = _rows();
		if (Index is string name) return rows.FirstOrDefault(t => t.Name == name) ?? throw new ArgumentException($"no task named {name}");
		int n = Convert.ToInt32(Index);
		if (n < 1 || n > rows.Count) throw new ArgumentOutOfRangeException(nameof(Index), n, "no such row");
		return rows[n - 1];
	}

	/// <summary>A new task named Name, at row Before (from 1; it and the rows below move down) or at the end.</summary>
	public M.Task Add([Optional] object Name, [Optional] object Before)
	{
		if (!_projectTasks) throw new NotSupportedException("stand-in: adding to a selection's tasks is not supported");
		var data = _project.Data;
		var rows = data.Tasks;
		int at = Before is null or System.Reflection.Missing ? rows.Count : Math.Max(0, Math.Min(rows.Count, Convert.ToInt32(Before) - 1));
		var task = new TaskData
		{
			Uid = data.NextTaskUid++,
			Name = Name is null or System.Reflection.Missing ? "" : Convert.ToString(Name) ?? "",
			// A new row takes the level of the row above, as inserting a row does.
			OutlineLevel = at > 0 ? rows[at - 1].OutlineLevel : 1,
			Manual = data.NewTasksCreatedAsManual,
			Estimated = data.NewTasksEstimated,
			EffortDriven = data.DefaultEffortDriven,
			Type = data.DefaultTaskType,
		};
		// A row inserted at a deeper row takes that row's level (its siblings').
		if (at < rows.Count) task.OutlineLevel = rows[at].OutlineLevel;
		rows.Insert(at, task);
		_project.Dirty();
		_project.App.TaskNew(_project, at + 1);
		return _project.TaskOf(task);
	}

	public IEnumerator GetEnumerator() => _rows().GetEnumerator();
}

/// <summary>A task's links, as predecessor and as successor.</summary>
public class Dependencies : M.TaskDependencies
{
	private readonly StandInTask _task;

	internal Dependencies(StandInTask task) => _task = task;

	public IEnumerator GetEnumerator() =>
		_task.Project.Data.Links.Where(l => l.PredUid == _task.UniqueID || l.SuccUid == _task.UniqueID)
			.Select(l => new Dependency(_task.Project, l)).ToList().GetEnumerator();

	public virtual void _VtblGap1_2() { }

	public int Count => _task.Project.Data.Links.Count(l => l.PredUid == _task.UniqueID || l.SuccUid == _task.UniqueID);

	/// <summary>Links From (the predecessor) to this task. Lag: minutes, or a duration text.</summary>
	public M.TaskDependency Add(M.Task From, [Optional][DefaultParameterValue(M.PjTaskLinkType.pjFinishToStart)] M.PjTaskLinkType Type, [Optional] object Lag)
	{
		var project = _task.Project;
		if (From.UniqueID == _task.UniqueID) throw new ArgumentException("a task cannot be linked to itself");
		if (Following(project.Data, _task.UniqueID).Contains(From.UniqueID))
			throw new InvalidOperationException("this link would make a circular relationship");
		// A lag text may be negative (a lead): "-1d"; an elapsed one ("2ed") keeps an elapsed lag format.
		var (lag, elapsed) = Lag switch
		{
			null or System.Reflection.Missing => (0, false),
			string s when s.TrimStart().StartsWith("-") => StandInTask.ParseDuration(s.TrimStart().Substring(1), project.Data) is var (m, e) ? (-m, e) : default,
			string s => StandInTask.ParseDuration(s, project.Data),
			_ => (Convert.ToDouble(Lag, CultureInfo.InvariantCulture), false),
		};
		var link = project.Data.Links.FirstOrDefault(l => l.PredUid == From.UniqueID && l.SuccUid == _task.UniqueID);
		if (link is null) project.Data.Links.Add(link = new LinkData { PredUid = From.UniqueID, SuccUid = _task.UniqueID });
		link.Type = (int)Type;
		link.Lag = lag;
		link.LagType = elapsed ? (int)M.PjFormatUnit.pjElapsedMinute : 3;
		project.Dirty();
		// The change event is raised only after the link has been stored, and whatever the handler
		// returns is ignored. In MS Project, ProjectBeforeTaskChange fires before the change and
		// can cancel it.
		project.App.BeforeTaskChange(_task, "Predecessors", _task.Predecessors);
		return new Dependency(project, link);
	}

	/// <summary>The UniqueIDs of the tasks that follow <paramref name="uid"/> by links, directly or through others.</summary>
	internal static HashSet<int> Following(ProjectData data, int uid)
	{
		var seen = new HashSet<int>();
		var next = new Stack<int>();
		next.Push(uid);
		while (next.Count > 0)
		{
			var from = next.Pop();
			foreach (var link in data.Links.Where(l => l.PredUid == from))
				if (seen.Add(link.SuccUid)) next.Push(link.SuccUid);
		}
		return seen;
	}
}

/// <summary>One link.</summary>
public class Dependency : M.TaskDependency
{
	private readonly StandInProject _project;
	private readonly LinkData _link;

	internal Dependency(StandInProject project, LinkData link)
	{
		_project = project;
		_link = link;
	}

	private StandInTask TaskOfUid(int uid) => _project.TaskOf(_project.Data.Tasks.First(t => t.Uid == uid));

	public void Delete()
	{
		_project.Data.Links.Remove(_link);
		_project.Dirty();
		// As in Add, the change event fires after the link is already gone and cannot stop the
		// removal.
		_project.App.BeforeTaskChange(TaskOfUid(_link.SuccUid), "Predecessors", "");
	}

	public M.Task From => TaskOfUid(_link.PredUid);

	public M.Task To => TaskOfUid(_link.SuccUid);

	public M.PjTaskLinkType Type
	{
		get => (M.PjTaskLinkType)_link.Type;
		set { _link.Type = (int)value; _project.Dirty(); }
	}

	public object Lag
	{
		get => _link.Lag;
		set { _link.Lag = Convert.ToDouble(value, CultureInfo.InvariantCulture); _project.Dirty(); }
	}

	public virtual void _VtblGap1_5() { }

	public M.PjFormatUnit LagType => (M.PjFormatUnit)_link.LagType;
}

/// <summary>A task's parts: the stand-in does not split tasks, so there is one part, the whole task.</summary>
public class SplitPartList : M.SplitParts
{
	private readonly StandInTask _task;

	internal SplitPartList(StandInTask task) => _task = task;

	public int Count => 1;

	public virtual void _VtblGap1_1() { }

	public IEnumerator GetEnumerator() => new[] { new SplitPartItem(_task) }.GetEnumerator();
}

public sealed class SplitPartItem : M.SplitPart
{
	private readonly StandInTask _task;

	internal SplitPartItem(StandInTask task) => _task = task;

	public object Start { get => _task.Start; set => _task.Start = value; }

	public object Finish { get => _task.Finish; set => _task.Finish = value; }

	public int Index => 1;
}
