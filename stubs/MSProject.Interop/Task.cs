// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): Task, with only the members
// the connector calls. GUIDs are this stand-in's own; no COM layout is claimed.
namespace Microsoft.Office.Interop.MSProject;

using System.Runtime.InteropServices;

/// <summary>
/// One task. VARIANT-valued fields stay object: dates come as DateTime or a string ("NA" = unset), durations
/// and work as minutes. Fields the connector reads or writes only by name through reflection (Cost1-10,
/// Baseline1Start, PercentWorkComplete, …) are not declared here.
/// </summary>
[ComImport]
[Guid("1F406705-E7B4-49EE-A155-D082AD3533D2")]
public interface Task
{
	int ID { get; }

	int UniqueID { get; }

	string Name { get; set; }

	string WBS { get; }

	short OutlineLevel { get; set; }

	Task OutlineParent { get; }

	/// <summary>The task's project.</summary>
	object Parent { get; }

	bool Summary { get; }

	bool Milestone { get; set; }

	bool Manual { get; set; }

	bool Active { get; set; }

	bool Estimated { get; set; }

	bool Critical { get; }

	bool EffortDriven { get; set; }

	PjTaskFixedType Type { get; set; }

	int Priority { get; set; }

	/// <summary>Read as an int and cast to the protocol's constraint type.</summary>
	int ConstraintType { get; set; }

	object ConstraintDate { get; set; }

	object Deadline { get; set; }

	object Start { get; set; }

	object Finish { get; set; }

	object ActualStart { get; set; }

	object ActualFinish { get; set; }

	/// <summary>Minutes.</summary>
	object Duration { get; set; }

	string DurationText { get; set; }

	object Work { get; set; }

	object PercentComplete { get; set; }

	object TotalSlack { get; }

	object FreeSlack { get; }

	object BaselineStart { get; }

	object BaselineFinish { get; }

	object BaselineDuration { get; }

	object BaselineWork { get; }

	object BaselineCost { get; }

	string Calendar { get; set; }

	string Notes { get; set; }

	object HyperlinkAddress { get; }

	string ResourceNames { get; }

	string Predecessors { get; }

	string Successors { get; }

	Assignments Assignments { get; }

	TaskDependencies TaskDependencies { get; }

	SplitParts SplitParts { get; }

	string GetField(PjField FieldID);

	void Delete();

	void OutlineIndent();

	void OutlineOutdent();

	void OutlineShowSubTasks();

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

	bool Flag1 { get; set; }
	bool Flag2 { get; set; }
	bool Flag3 { get; set; }
	bool Flag4 { get; set; }
	bool Flag5 { get; set; }
	bool Flag6 { get; set; }
	bool Flag7 { get; set; }
	bool Flag8 { get; set; }
	bool Flag9 { get; set; }
	bool Flag10 { get; set; }
	bool Flag11 { get; set; }
	bool Flag12 { get; set; }
	bool Flag13 { get; set; }
	bool Flag14 { get; set; }
	bool Flag15 { get; set; }
	bool Flag16 { get; set; }
	bool Flag17 { get; set; }
	bool Flag18 { get; set; }
	bool Flag19 { get; set; }
	bool Flag20 { get; set; }

	double Number1 { get; set; }
	double Number2 { get; set; }
	double Number3 { get; set; }
	double Number4 { get; set; }
	double Number5 { get; set; }
	double Number6 { get; set; }
	double Number7 { get; set; }
	double Number8 { get; set; }
	double Number9 { get; set; }
	double Number10 { get; set; }
	double Number11 { get; set; }
	double Number12 { get; set; }
	double Number13 { get; set; }
	double Number14 { get; set; }
	double Number15 { get; set; }
	double Number16 { get; set; }
	double Number17 { get; set; }
	double Number18 { get; set; }
	double Number19 { get; set; }
	double Number20 { get; set; }

	/// <summary>Dates: read as DateTime or a string ("NA" = unset); written as DateTime.</summary>
	object Date1 { get; set; }
	object Date2 { get; set; }
	object Date3 { get; set; }
	object Date4 { get; set; }
	object Date5 { get; set; }
	object Date6 { get; set; }
	object Date7 { get; set; }
	object Date8 { get; set; }
	object Date9 { get; set; }
	object Date10 { get; set; }
}
