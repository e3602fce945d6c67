// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): Resource, Assignment and
// Assignments, with only the members the connector calls. GUIDs are this stand-in's own; no COM layout is claimed.
namespace Microsoft.Office.Interop.MSProject;

using System.Collections;
using System.Runtime.InteropServices;

/// <summary>
/// One resource. Fields read through reflection only (Text1-30 reads, Number1-20, …) are not declared.
/// </summary>
[ComImport]
[Guid("F80648C3-DF9D-4593-9C39-45C767621F62")]
public interface Resource
{
	int ID { get; }

	int UniqueID { get; }

	string Name { get; set; }

	string Initials { get; set; }

	string Group { get; set; }

	string MaterialLabel { get; set; }

	/// <summary>Compared with and set from the protocol's resource type (Work, Material, Cost), so it stays dynamic.</summary>
	dynamic Type { get; set; }

	/// <summary>Read with Convert.ToDouble; written as a double.</summary>
	object MaxUnits { get; set; }

	/// <summary>Read as text or number; written as text such as "50/h".</summary>
	object StandardRate { get; set; }

	object OvertimeRate { get; set; }

	object CostPerUse { get; }

	PjAccrueAt AccrueAt { get; set; }

	/// <summary>Written with the name of a base calendar.</summary>
	string BaseCalendar { get; set; }

	Calendar Calendar { get; }

	Assignments Assignments { get; }

	void Delete();

	string Text1 { get; set; }
	string Text2 { get; set; }
	string Text3 { get; set; }
	string Text4 { get; set; }
	string Text5 { get; set; }
	string Text6 { get; set; }
	string Text7 { get; set; }
	string Text8 { get; set; }
	string Text9 { get; set; }
	string Text10 { get; set; }
	string Text11 { get; set; }
	string Text12 { get; set; }
	string Text13 { get; set; }
	string Text14 { get; set; }
	string Text15 { get; set; }
	string Text16 { get; set; }
	string Text17 { get; set; }
	string Text18 { get; set; }
	string Text19 { get; set; }
	string Text20 { get; set; }
	string Text21 { get; set; }
	string Text22 { get; set; }
	string Text23 { get; set; }
	string Text24 { get; set; }
	string Text25 { get; set; }
	string Text26 { get; set; }
	string Text27 { get; set; }
	string Text28 { get; set; }
	string Text29 { get; set; }
	string Text30 { get; set; }
}

/// <summary>One resource assigned to one task.</summary>
[ComImport]
[Guid("97156C97-C5F6-49DA-99CD-ABC264D519D9")]
public interface Assignment
{
	int UniqueID { get; }

	int TaskUniqueID { get; }

	string TaskName { get; }

	Task Task { get; }

	int ResourceUniqueID { get; }

	string ResourceName { get; }

	/// <summary>Read with Convert.ToDouble; written as a double (a fraction, or a percent in percent display mode).</summary>
	object Units { get; set; }

	/// <summary>Minutes.</summary>
	object Work { get; set; }

	object Start { get; }

	object Finish { get; }

	double Cost { get; set; }

	double ActualCost { get; set; }

	Application Application { get; }

	void Delete();
}

/// <summary>A task's or a resource's assignments.</summary>
[ComImport]
[Guid("6333611F-D6D7-40FA-B40E-82CB5D985F02")]
public interface Assignments : IEnumerable
{
	int Count { get; }

	Assignment Add(int TaskID, int ResourceID, double Units);
}
