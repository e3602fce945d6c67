// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): Projects and Project,
// with only the members the connector calls. GUIDs are this stand-in's own; no COM layout is claimed.
namespace Microsoft.Office.Interop.MSProject;

using System.Collections;
using System.Runtime.InteropServices;

/// <summary>The open projects, indexed from 1.</summary>
[ComImport]
[Guid("A7DC988E-D97E-4D37-8C7E-2BF1C6A09A65")]
public interface Projects : IEnumerable
{
	int Count { get; }

	Project this[object Index] { get; }

	Project Add();
}

/// <summary>
/// One open project. VARIANT-valued properties stay object (dates read as DateTime, or a string such as "NA").
/// </summary>
[ComImport]
[Guid("11EBB127-B27B-449F-9091-6DEE24F6BB92")]
public interface Project
{
	string Name { get; }

	string FullName { get; }

	/// <summary>Read late-bound as a bool; set to false after the connector's own writes.</summary>
	bool Saved { get; set; }

	object LastSaveDate { get; }

	void Activate();

	Tasks Tasks { get; }

	Resources Resources { get; }

	Subprojects Subprojects { get; }

	Calendar Calendar { get; set; }

	Calendars BaseCalendars { get; }

	/// <summary>Office DocumentProperties, used late-bound: Count, Item(i), Add(name, false, 4, value).</summary>
	dynamic CustomDocumentProperties { get; }

	// Summary information.
	object Title { get; }

	object Subject { get; }

	object Manager { get; }

	object Company { get; }

	object Comments { get; }

	object ProjectStart { get; set; }

	object ProjectFinish { get; set; }

	object StatusDate { get; set; }

	object CurrentDate { get; set; }

	bool ScheduleFromStart { get; set; }

	// Options.
	double HoursPerDay { get; }

	double HoursPerWeek { get; }

	int DaysPerMonth { get; }

	PjUnit DefaultDurationUnits { get; set; }

	PjUnit DefaultWorkUnits { get; set; }

	PjTaskFixedType DefaultTaskType { get; set; }

	bool DefaultEffortDriven { get; set; }

	bool NewTasksEstimated { get; set; }

	bool NewTasksCreatedAsManual { get; set; }

	/// <summary>Read as an int: 0 = percent display mode (see PjAssignmentUnits).</summary>
	PjAssignmentUnits ShowAssignmentUnitsAs { get; set; }

	// Leveling options.
	bool LevelEntireProject { get; set; }

	object LevelFromDate { get; set; }

	object LevelToDate { get; set; }

	// Views, tables, filters and groups: what is applied, and what the file holds.
	string CurrentView { get; }

	string CurrentTable { get; }

	string CurrentFilter { get; }

	string CurrentGroup { get; }

	List ViewList { get; }

	List TaskTableList { get; }

	List ResourceTableList { get; }

	List TaskFilterList { get; }

	List ResourceFilterList { get; }

	List TaskGroupList { get; }

	ViewsSingle ViewsSingle { get; }

	ViewsCombination ViewsCombination { get; }

	Tables TaskTables { get; }

	Tables ResourceTables { get; }

	Filters TaskFilters { get; }

	Filters ResourceFilters { get; }
}
