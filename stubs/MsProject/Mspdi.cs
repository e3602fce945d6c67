// Stands in for Microsoft Project's XML file format (MSPDI, "MSProject.XML"), as FileSaveAs writes it: the project's
// summary fields, its calendars (week days and non-recurring exceptions), its tasks with their predecessor links, its
// resources and its assignments, in the http://schemas.microsoft.com/project namespace. Durations and work are ISO 8601
// (PT8H0M0S), link lags tenths of a minute, units fractions of 1.
namespace Belnotro.Stubs.MsProject;

using System.Globalization;
using System.Xml.Linq;

internal static class Mspdi
{
	private static readonly XNamespace Ns = "http://schemas.microsoft.com/project";

	/// <summary>Writes <paramref name="project"/> to <paramref name="path"/> as MSPDI.</summary>
	public static void Write(StandInProject project, string path)
	{
		var d = project.Data;
		var calendarUid = d.Calendars.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i + 1);
		int UidOf(string? name) => d.Calendars.FirstOrDefault(c => c.BaseName is null && c.Name == name) is { } c ? calendarUid[c] : -1;

		var root = new XElement(Ns + "Project",
			E("SaveVersion", 14),
			E("Name", System.IO.Path.GetFileName(path)),
			d.Title is { Length: > 0 } ? E("Title", d.Title) : null,
			E("ScheduleFromStart", d.ScheduleFromStart ? 1 : 0),
			E("StartDate", Date((DateTime)project.ProjectStart)),
			E("FinishDate", Date((DateTime)project.ProjectFinish)),
			E("CalendarUID", UidOf(d.CalendarName)),
			E("MinutesPerDay", (int)(d.HoursPerDay * 60)),
			E("MinutesPerWeek", (int)(d.HoursPerWeek * 60)),
			E("DaysPerMonth", d.DaysPerMonth),
			d.StatusDate is { } status ? E("StatusDate", Date(status)) : null,
			d.CurrentDate is { } current ? E("CurrentDate", Date(current)) : null,
			new XElement(Ns + "Calendars", d.Calendars.Select(c => new XElement(Ns + "Calendar",
				E("UID", calendarUid[c]),
				E("Name", c.Name),
				E("IsBaseCalendar", c.BaseName is null ? 1 : 0),
				E("BaseCalendarUID", c.BaseName is null ? -1 : UidOf(c.BaseName)),
				new XElement(Ns + "WeekDays", c.Days.Select((day, i) => new XElement(Ns + "WeekDay",
					E("DayType", i + 1), E("DayWorking", day.Working ? 1 : 0), Times(day.Shifts)))),
				new XElement(Ns + "Exceptions", c.Exceptions.Where(x => x.Type == 1).Select(x => new XElement(Ns + "Exception",
					new XElement(Ns + "TimePeriod", E("FromDate", Date(x.Start)), E("ToDate", Date(x.Finish))),
					E("Occurrences", x.Occurrences), E("Name", x.Name), E("Type", 1),
					E("DayWorking", x.Shifts.Count > 0 ? 1 : 0), Times(x.Shifts))))))),
			new XElement(Ns + "Tasks", d.Tasks.Select(project.TaskOf).Select(t => new XElement(Ns + "Task",
				E("UID", t.UniqueID),
				E("ID", t.ID),
				E("Name", t.Name),
				E("Type", (int)t.Type),
				E("IsNull", 0),
				E("WBS", t.WBS),
				E("OutlineNumber", t.OutlineNumber),
				E("OutlineLevel", t.OutlineLevel),
				E("Priority", t.Priority),
				E("Start", Date(t.StartDate)),
				E("Finish", Date(t.FinishDate)),
				E("Duration", Span(t.DurationMinutes)),
				E("DurationFormat", t.D.Elapsed ? 8 : 7),
				E("Work", Span(Convert.ToDouble(t.Work, CultureInfo.InvariantCulture))),
				E("Manual", t.Manual ? 1 : 0),
				E("Milestone", t.Milestone ? 1 : 0),
				E("Summary", t.Summary ? 1 : 0),
				E("Critical", t.Critical ? 1 : 0),
				E("Active", t.Active ? 1 : 0),
				E("Estimated", t.Estimated ? 1 : 0),
				E("EffortDriven", t.EffortDriven ? 1 : 0),
				E("PercentComplete", (int)t.D.PercentComplete),
				t.ActualStart is DateTime actualStart ? E("ActualStart", Date(actualStart)) : null,
				t.ActualFinish is DateTime actualFinish ? E("ActualFinish", Date(actualFinish)) : null,
				E("ConstraintType", t.ConstraintType),
				t.D.ConstraintDate is { } constraint ? E("ConstraintDate", Date(constraint)) : null,
				t.D.Deadline is { } deadline ? E("Deadline", Date(deadline)) : null,
				E("CalendarUID", UidOf(t.D.Calendar)),
				t.Notes.Length > 0 ? E("Notes", t.Notes) : null,
				d.Links.Where(l => l.SuccUid == t.UniqueID).Select(l => new XElement(Ns + "PredecessorLink",
					E("PredecessorUID", l.PredUid), E("Type", l.Type), E("LinkLag", (long)Math.Round(l.Lag * 10)), E("LagFormat", 7)))))),
			new XElement(Ns + "Resources", d.Resources.Select((r, i) => new XElement(Ns + "Resource",
				E("UID", r.Uid),
				E("ID", i + 1),
				E("Name", r.Name),
				E("Type", r.Type switch { 1 => 0, 2 => 2, _ => 1 }),
				E("IsCostResource", r.Type == 2 ? 1 : 0),
				r.Initials.Length > 0 ? E("Initials", r.Initials) : null,
				r.Group.Length > 0 ? E("Group", r.Group) : null,
				r.MaterialLabel.Length > 0 ? E("MaterialLabel", r.MaterialLabel) : null,
				E("MaxUnits", r.MaxUnits),
				Rate("StandardRate", r.StandardRate),
				Rate("OvertimeRate", r.OvertimeRate),
				E("CostPerUse", r.CostPerUse),
				E("AccrueAt", r.AccrueAt switch { 0 => 1, 2 => 2, _ => 3 }),
				E("CalendarUID", d.Calendars.FirstOrDefault(c => c.ResourceUid == r.Uid) is { } own ? calendarUid[own] : UidOf(r.BaseCalendar))))),
			new XElement(Ns + "Assignments", d.Assignments.Select(a => new XElement(Ns + "Assignment",
				E("UID", a.Uid), E("TaskUID", a.TaskUid), E("ResourceUID", a.ResourceUid), E("Units", a.Units),
				E("Work", Span(a.Work)), E("Cost", a.Cost), E("ActualCost", a.ActualCost)))));
		new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(path);
	}

	private static XElement E(string name, object value) =>
		new(Ns + name, value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value);

	private static string Date(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

	private static string Span(double minutes)
	{
		long whole = (long)Math.Round(minutes);
		return $"PT{whole / 60}H{whole % 60}M0S";
	}

	private static XElement Times(IEnumerable<ShiftData> shifts) => new(Ns + "WorkingTimes", shifts.Select(s => new XElement(Ns + "WorkingTime",
		E("FromTime", $"{s.Start / 60:00}:{s.Start % 60:00}:00"), E("ToTime", $"{s.Finish / 60 % 24:00}:{s.Finish % 60:00}:00"))));

	/// <summary>A rate kept as MS Project shows it ("50/h", "400/d") as MSPDI's magnitude and format.</summary>
	private static IEnumerable<XElement> Rate(string name, string text)
	{
		var parts = text.Split('/');
		if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)) yield break;
		yield return E(name, amount);
		yield return E(name + "Format", parts.Length < 2 ? 8 : parts[1].Trim() switch { "m" or "min" => 1, "d" => 3, "w" => 4, "mo" => 5, "y" => 7, _ => 2 });
	}
}
