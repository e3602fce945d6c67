// Stands in for Microsoft Project: calendars (Calendar, Calendars, WeekDays, WeekDay, Shift, Exceptions and
// their exception items) over the project's in-memory state, and the working-time arithmetic the task dates
// use. Week days are numbered 1 (Sunday) to 7 (Saturday); a new base calendar works Monday to Friday,
// 8:00-12:00 and 13:00-17:00. A recurring exception covers the days its rule falls on (the protocol's
// MspRecurrence / CalendarRecurrence read and walk the rule).
namespace Belnotro.Stubs.MsProject;

using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;
using M = Microsoft.Office.Interop.MSProject;

/// <summary>A working-time span in minutes from midnight.</summary>
public sealed class ShiftData
{
	public int Start, Finish;
}

public sealed class DayData
{
	public bool Working;
	public List<ShiftData> Shifts = new();
}

public sealed class ExceptionData
{
	public string Name = "";
	public int Type = 1;
	public DateTime Start, Finish;
	public int Occurrences = 1, Period = 1, DaysOfWeek, MonthPosition, MonthItem, Month, MonthDay;
	public List<ShiftData> Shifts = new();

	/// <summary>The repeat rule (null: every day from Start to Finish); byOccurrences counts Occurrences.</summary>
	internal RecurrenceDto? Rule(bool byOccurrences) =>
		MspRecurrence.Read(new MspRecurrence.Fields(Type, Period, DaysOfWeek, MonthItem, MonthPosition, Month, MonthDay, Occurrences, byOccurrences), false);

	/// <summary>The days the exception falls on from <paramref name="start"/> to <paramref name="finish"/>, in order.</summary>
	internal IEnumerable<DateTime> Days(RecurrenceDto? rule, DateTime finish) =>
		CalendarRecurrence.Days(new CalendarExceptionDto { Start = Start, Finish = finish, Recurrence = rule });

	internal bool Covers(DateTime day) =>
		day >= Start.Date && day <= Finish.Date && (Rule(false) is not { } rule || Days(rule, Finish).TakeWhile(d => d <= day).Contains(day));
}

/// <summary>A base calendar (BaseName null) or a resource's calendar (ResourceUid set, based on BaseName).</summary>
public sealed class CalendarData
{
	public string Name = "";
	public string? BaseName;
	public int? ResourceUid;
	/// <summary>Index 0 = Sunday … 6 = Saturday.</summary>
	public List<DayData> Days = new();
	public List<ExceptionData> Exceptions = new();

	public static CalendarData Standard(string name)
	{
		var cal = new CalendarData { Name = name };
		for (int d = 0; d < 7; d++)
		{
			var day = new DayData { Working = d is >= 1 and <= 5 };
			if (day.Working) day.Shifts.AddRange(new[] { new ShiftData { Start = 480, Finish = 720 }, new ShiftData { Start = 780, Finish = 1020 } });
			cal.Days.Add(day);
		}
		return cal;
	}

	public static CalendarData ForResource(string name, int uid, string baseName)
	{
		var cal = Standard(name);
		cal.ResourceUid = uid;
		cal.BaseName = baseName;
		return cal;
	}

	/// <summary>The working spans of one day, sorted.</summary>
	public IEnumerable<ShiftData> ShiftsOn(DateTime day)
	{
		var exception = Exceptions.LastOrDefault(e => e.Covers(day));
		if (exception is not null) return exception.Shifts.OrderBy(s => s.Start);
		var week = Days[(int)day.DayOfWeek];
		return week.Working ? week.Shifts.OrderBy(s => s.Start) : Enumerable.Empty<ShiftData>();
	}
}

/// <summary>Working-time arithmetic on a calendar.</summary>
internal static class WorkTime
{
	/// <summary>
	/// The moment <paramref name="minutes"/> working minutes after <paramref name="from"/>. A start (finish false)
	/// moves on to the next working moment; a finish stays at the end of the shift it uses up.
	/// </summary>
	public static DateTime Add(CalendarData cal, DateTime from, double minutes, bool finish = false)
	{
		if (minutes < 0) return from.AddMinutes(minutes);
		var t = from;
		double left = minutes;
		for (int guard = 0; guard < 20000; guard++)
		{
			var day = t.Date;
			foreach (var shift in cal.ShiftsOn(day))
			{
				var end = day.AddMinutes(shift.Finish);
				if (end <= t) continue;
				var begin = t > day.AddMinutes(shift.Start) ? t : day.AddMinutes(shift.Start);
				if (!finish && left == 0) return begin;
				double available = (end - begin).TotalMinutes;
				if (left < available || finish && left <= available) return begin.AddMinutes(left);
				left -= available;
				t = end;
			}
			t = day.AddDays(1);
		}
		return from.AddMinutes(minutes);
	}

	/// <summary>Working minutes between two moments (0 when <paramref name="b"/> is not after <paramref name="a"/>).</summary>
	public static double Minutes(CalendarData cal, DateTime a, DateTime b)
	{
		double total = 0;
		for (var day = a.Date; day <= b.Date && b > a; day = day.AddDays(1))
			foreach (var shift in cal.ShiftsOn(day))
			{
				var begin = day.AddMinutes(shift.Start);
				var end = day.AddMinutes(shift.Finish);
				if (begin < a) begin = a;
				if (end > b) end = b;
				if (end > begin) total += (end - begin).TotalMinutes;
			}
		return total;
	}
}

public sealed class StandInCalendar : M.Calendar
{
	internal readonly StandInProject Project;
	internal readonly CalendarData D;

	internal StandInCalendar(StandInProject project, CalendarData data)
	{
		Project = project;
		D = data;
	}

	public string Name => D.Name;

	public M.Calendar BaseCalendar => D.BaseName is null ? null! : Project.CalendarOf(Project.FindCalendar(D.BaseName) ?? Project.Data.Calendars[0]);

	public M.WeekDays WeekDays => new WeekDayList(this);

	public M.Exceptions Exceptions => new ExceptionList(this);
}

/// <summary>The project's base calendars.</summary>
public sealed class CalendarList : M.Calendars
{
	private readonly StandInProject _project;

	internal CalendarList(StandInProject project) => _project = project;

	/// <summary>A new base calendar, a copy of FromCalendar (a calendar or its name) or a standard one.</summary>
	public M.Calendar Add(string Name, [Optional] object FromCalendar)
	{
		if (_project.FindCalendar(Name) is not null) throw new ArgumentException($"a calendar named {Name} exists");
		var from = FromCalendar switch
		{
			StandInCalendar c => c.D,
			string s => _project.FindCalendar(s),
			_ => null,
		};
		var data = from is null ? CalendarData.Standard(Name) : ProjectData.FromJson(new ProjectData { Calendars = { from } }.ToJson()).Calendars.Last();
		data.Name = Name;
		_project.Data.Calendars.Add(data);
		_project.Dirty();
		return _project.CalendarOf(data);
	}

	public IEnumerator GetEnumerator() =>
		_project.Data.Calendars.Where(c => c.BaseName is null).Select(_project.CalendarOf).ToList().GetEnumerator();
}

/// <summary>Week days by number: 1 = Sunday … 7 = Saturday.</summary>
public sealed class WeekDayList : M.WeekDays
{
	private readonly StandInCalendar _calendar;

	internal WeekDayList(StandInCalendar calendar) => _calendar = calendar;

	public M.WeekDay this[object Index]
	{
		get
		{
			int n = Convert.ToInt32(Index);
			if (n < 1 || n > 7) throw new ArgumentOutOfRangeException(nameof(Index), n, "week days are 1 (Sunday) to 7");
			return new WeekDayItem(_calendar.Project, _calendar.D.Days[n - 1].Shifts, _calendar.D.Days[n - 1]);
		}
	}
}

public sealed class WeekDayItem : M.WeekDay
{
	private readonly StandInProject _project;
	private readonly List<ShiftData> _shifts;
	private readonly DayData _day;

	internal WeekDayItem(StandInProject project, List<ShiftData> shifts, DayData day)
	{
		_project = project;
		_shifts = shifts;
		_day = day;
	}

	public bool Working
	{
		get => _day.Working;
		set { _day.Working = value; _project.Dirty(); }
	}

	public M.Shift Shift1 => new ShiftItem(_project, _shifts, 0);
	public M.Shift Shift2 => new ShiftItem(_project, _shifts, 1);
	public M.Shift Shift3 => new ShiftItem(_project, _shifts, 2);
	public M.Shift Shift4 => new ShiftItem(_project, _shifts, 3);
	public M.Shift Shift5 => new ShiftItem(_project, _shifts, 4);
}

/// <summary>
/// The n-th working span of a day or exception. Start and Finish read as times of day (DateTime) or "" when the
/// span is unused, and are written as text such as "8:00" or "8:00 AM" or as a DateTime; setting both makes the span.
/// </summary>
public sealed class ShiftItem : M.Shift
{
	private readonly StandInProject _project;
	private readonly List<ShiftData> _shifts;
	private readonly int _index;

	internal ShiftItem(StandInProject project, List<ShiftData> shifts, int index)
	{
		_project = project;
		_shifts = shifts;
		_index = index;
	}

	private ShiftData? Span => _index < _shifts.Count ? _shifts[_index] : null;

	private ShiftData Make()
	{
		if (_index > _shifts.Count) throw new InvalidOperationException("set the earlier shifts first");
		if (_index == _shifts.Count) _shifts.Add(new ShiftData());
		return _shifts[_index];
	}

	private static object Time(int minutes) => DateTime.Today.AddMinutes(minutes);

	private static int Minutes(object value)
	{
		if (value is DateTime d) return (int)d.TimeOfDay.TotalMinutes;
		var text = Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim();
		// "8:00", "17:30" or MS Project's "8:00 AM" / "5:30 PM".
		return text == "24:00" ? 1440 : (int)DateTime.Parse(text, CultureInfo.InvariantCulture).TimeOfDay.TotalMinutes;
	}

	public object Start
	{
		get => Span is { } s ? Time(s.Start) : "";
		set { int minutes = Minutes(value); Make().Start = minutes; _project.Dirty(); }
	}

	/// <summary>A finish at midnight ("12:00 AM", "0:00") is the end of the day.</summary>
	public object Finish
	{
		get => Span is { } s ? (s.Finish == 1440 ? Time(0) : Time(s.Finish)) : "";
		set { int minutes = Minutes(value); Make().Finish = minutes == 0 ? 1440 : minutes; _project.Dirty(); }
	}

	public void Clear()
	{
		if (Span is not null) _shifts.RemoveAt(_index);
		_project.Dirty();
	}
}

/// <summary>A calendar's exceptions, indexed from 1.</summary>
public sealed class ExceptionList : M.Exceptions
{
	private readonly StandInCalendar _calendar;

	internal ExceptionList(StandInCalendar calendar) => _calendar = calendar;

	public int Count => _calendar.D.Exceptions.Count;

	public object Item(int Index) => new ExceptionItem(_calendar.Project, _calendar.D, _calendar.D.Exceptions[Index - 1]);

	public object Add(int Type, DateTime Start, [Optional] object Finish, [Optional] object Occurrences, [Optional] object Name, [Optional] object Period, [Optional] object DaysOfWeek, [Optional] object MonthPosition, [Optional] object MonthItem, [Optional] object Month, [Optional] object MonthDay)
	{
		static int Int(object v, int fallback) => v is null or System.Reflection.Missing ? fallback : Convert.ToInt32(v);
		var data = new ExceptionData
		{
			Type = Type,
			Start = Start,
			Name = Name is null or System.Reflection.Missing ? "" : Convert.ToString(Name) ?? "",
			Occurrences = Int(Occurrences, 1),
			Period = Int(Period, 1),
			DaysOfWeek = Int(DaysOfWeek, 0),
			MonthPosition = Int(MonthPosition, 0),
			MonthItem = Int(MonthItem, 0),
			Month = Int(Month, 0),
			MonthDay = Int(MonthDay, 0),
		};
		// Entered by occurrences: the exception ends with the last day its rule falls on.
		data.Finish = Finish is not (null or System.Reflection.Missing) ? Convert.ToDateTime(Finish)
			: data.Rule(true) is { } rule ? data.Days(rule, CalendarRecurrence.Horizon).DefaultIfEmpty(Start.Date).Last().AddDays(1).AddMinutes(-1)
			: Start.Date.AddDays(data.Occurrences).AddMinutes(-1);
		_calendar.D.Exceptions.Add(data);
		_calendar.Project.Dirty();
		return new ExceptionItem(_calendar.Project, _calendar.D, data);
	}
}

/// <summary>One calendar exception (used late-bound); no shifts means non-working.</summary>
public sealed class ExceptionItem
{
	private readonly StandInProject _project;
	private readonly CalendarData _calendar;
	private readonly ExceptionData _d;

	internal ExceptionItem(StandInProject project, CalendarData calendar, ExceptionData data)
	{
		_project = project;
		_calendar = calendar;
		_d = data;
	}

	public string Name { get => _d.Name; set { _d.Name = value; _project.Dirty(); } }
	public int Type => _d.Type;
	public DateTime Start => _d.Start;
	public DateTime Finish => _d.Finish;
	public int Occurrences => _d.Occurrences;
	public int Period => _d.Period;
	public int DaysOfWeek => _d.DaysOfWeek;
	public int MonthPosition => _d.MonthPosition;
	public int MonthItem => _d.MonthItem;
	public int Month => _d.Month;
	public int MonthDay => _d.MonthDay;
	public M.Shift Shift1 => new ShiftItem(_project, _d.Shifts, 0);
	public M.Shift Shift2 => new ShiftItem(_project, _d.Shifts, 1);
	public M.Shift Shift3 => new ShiftItem(_project, _d.Shifts, 2);
	public M.Shift Shift4 => new ShiftItem(_project, _d.Shifts, 3);
	public M.Shift Shift5 => new ShiftItem(_project, _d.Shifts, 4);

	public void Delete()
	{
		_calendar.Exceptions.Remove(_d);
		_project.Dirty();
	}
}
