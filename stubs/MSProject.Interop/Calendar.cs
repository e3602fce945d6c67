// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): Calendar, Calendars and the
// calendar parts the connector reaches late-bound (Exceptions, WeekDays, WeekDay, Shift), with only the members
// it calls. GUIDs are this stand-in's own; no COM layout is claimed.
namespace Microsoft.Office.Interop.MSProject;

using System;
using System.Collections;
using System.Runtime.InteropServices;

/// <summary>
/// A base or resource calendar. Its parts are used through dynamic, so a stand-in's classes must expose them
/// as public members of the class itself.
/// </summary>
[ComImport]
[Guid("F78274B6-3DFA-4CFB-A779-AA380BA56C64")]
public interface Calendar
{
	string Name { get; }

	Calendar BaseCalendar { get; }

	WeekDays WeekDays { get; }

	Exceptions Exceptions { get; }
}

/// <summary>The project's base calendars.</summary>
[ComImport]
[Guid("34600A4B-C3EE-45C1-A71F-150316DF8EDC")]
public interface Calendars : IEnumerable
{
	Calendar Add(string Name, [Optional] object FromCalendar);
}

/// <summary>Week days, indexed by day number.</summary>
[ComImport]
[Guid("CAA6C9A7-4BA3-439D-B522-867072C205EF")]
public interface WeekDays
{
	WeekDay this[object Index] { get; }
}

[ComImport]
[Guid("9A4E8791-75D0-465B-8CA7-17A47156091E")]
public interface WeekDay
{
	bool Working { get; set; }

	Shift Shift1 { get; }

	Shift Shift2 { get; }

	Shift Shift3 { get; }

	Shift Shift4 { get; }

	Shift Shift5 { get; }
}

/// <summary>A working-time span; Start and Finish are read as times and written as text such as "8:00".</summary>
[ComImport]
[Guid("8FCEC767-0032-4D5E-A686-4B5B22C9FCF2")]
public interface Shift
{
	object Start { get; set; }

	object Finish { get; set; }

	void Clear();
}

/// <summary>
/// A calendar's exceptions, indexed from 1. An exception item is used only through dynamic (Name, Type, Start,
/// Finish, Occurrences, Period, DaysOfWeek, MonthPosition, MonthItem, Month, MonthDay, Shift1-5, Delete());
/// it is not declared as a type, because its name would hide System.Exception in the callers' files.
/// </summary>
[ComImport]
[Guid("99199747-3DAD-438F-BA36-965733440B58")]
public interface Exceptions
{
	int Count { get; }

	object Item(int Index);

	/// <summary>Called with named arguments only. Type 1 is a non-recurring exception.</summary>
	object Add(int Type, DateTime Start, [Optional] object Finish, [Optional] object Occurrences, [Optional] object Name, [Optional] object Period, [Optional] object DaysOfWeek, [Optional] object MonthPosition, [Optional] object MonthItem, [Optional] object Month, [Optional] object MonthDay);
}
