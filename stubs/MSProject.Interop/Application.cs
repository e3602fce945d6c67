// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): Application and _MSProject,
// with only the members the connector and the add-in call. GUIDs are this stand-in's own; no COM layout is claimed.
namespace Microsoft.Office.Interop.MSProject;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The application object as callers hold it: its methods and properties come from _MSProject and its
/// events from _EProjectApp2_Event, so code can cast it to either.
/// </summary>
[ComImport]
[Guid("495D65E0-51FA-4701-984D-EDB97A562226")]
public interface Application : _MSProject, _EProjectApp2_Event
{
}

/// <summary>
/// Methods and properties of the application. Parameters the callers leave out or pass as Type.Missing are
/// optional objects (omitted ones arrive as System.Reflection.Missing.Value); parameter names are the ones
/// callers name. Members reached only late-bound (through dynamic) are declared too, with the names used there.
/// </summary>
[ComImport]
[Guid("B8E7267D-2F5E-45FE-933E-7FCA2442EC87")]
public interface _MSProject
{
	Project ActiveProject { get; }

	Selection ActiveSelection { get; }

	Window ActiveWindow { get; }

	Projects Projects { get; }

	bool DisplayAlerts { get; set; }

	bool ScreenUpdating { get; set; }

	string StatusBar { get; set; }

	PjCalculation Calculation { get; set; }

	/// <summary>Read as an int: 0 = percent display mode (see PjAssignmentUnits).</summary>
	PjAssignmentUnits ShowAssignmentUnitsAs { get; set; }

	// Leveling options.
	bool AutoClearLeveling { get; set; }

	bool LevelFreeformTasks { get; set; }

	PjLevelOrder LevelOrder { get; set; }

	PjLevelPeriodBasis LevelPeriodBasis { get; set; }

	bool LevelWithinSlack { get; set; }

	bool LevelingCanSplit { get; set; }

	bool LevelNow(bool All);

	bool LevelingClear(bool All);

	// Calendars (called late-bound).
	void BaseCalendarCreate(string Name, [Optional] object FromName);

	void BaseCalendarDelete(string Name);

	void BaseCalendarReset(string Name);

	void ResourceCalendarReset(string Name);

	void CalculateProject();

	// Baselines.
	bool BaselineSave(bool All, [Optional] object Copy, [Optional] object Into, [Optional] object RollupToSummaryTasks, [Optional] object RollupFromSubtasks, [Optional] object SetInterim);

	/// <summary>Called late-bound with the named arguments All and From.</summary>
	object BaselineClear([Optional] object All, [Optional] object From);

	// Undo.
	void OpenUndoTransaction(string Label, [Optional] object Guid);

	void CloseUndoTransaction();

	int GetUndoListCount();

	string GetUndoListItem(int Index);

	bool Undo(int Times);

	// Custom fields.
	string CustomFieldGetName(PjCustomField FieldID);

	bool CustomFieldProperties(PjCustomField FieldID, PjCustomFieldAttribute Attribute, PjSummaryCalc SummaryCalc, bool Option4, bool Option5);

	void CustomFieldRename(PjCustomField FieldID, string NewName, [Optional] object Description);

	void CustomFieldSetFormula(PjCustomField FieldID, string Formula);

	bool CustomFieldValueList(PjCustomField FieldID, [Optional] object Option2, [Optional] object Option3, bool RestrictToList, bool AllowOtherValues, bool Option6, PjListOrder ListOrder);

	void CustomFieldValueListAdd(PjCustomField FieldID, string Value, [Optional] object Description);

	void CustomFieldValueListDelete(PjCustomField FieldID, int Index);

	string FieldConstantToFieldName(PjField Field);

	/// <summary>Working minutes between two dates (VARIANT result, read with Convert.ToDouble).</summary>
	object DateDifference(object StartDate, object FinishDate, [Optional] object Calendar);

	// Editing and selection.
	void EditCut();

	void EditPaste();

	void EditGoTo([Optional] object ID, [Optional] object Date);

	/// <summary>Height: how many more rows to take in below Row. Add: add to the current selection.</summary>
	void SelectRow([Optional] object Row, [Optional] object RowRelative, [Optional] object Height, [Optional] object Option4, [Optional] object Add);

	void SelectTaskColumn([Optional] object Column);

	void SelectBeginning();

	void SelectCellDown();

	void SelectCellRight();

	void ColumnDelete();

	void Sort([Optional] object Key1, [Optional] object Ascending1, [Optional] object Key2, [Optional] object Ascending2, [Optional] object Key3, [Optional] object Ascending3, [Optional] object Renumber, [Optional] object Outline);

	object TaskMove(bool Forward, bool WorkingDays, double Days);

	object ProjectMove(DateTime StartDate, bool MoveDeadlines);

	void TaskOnTimeline(int TaskUniqueID, bool Remove);

	/// <summary>Called late-bound: Action 1 = reschedule remaining work, 0 = not.</summary>
	void UpdateProject([Optional] object All, [Optional] object UpdateDate, [Optional] object Action);

	// Outline (called late-bound).
	void OutlineHideSubTasks();

	void OutlineShowAllTasks();

	void OutlineShowSubTasks();

	void OutlineShowTasks([Optional] object OutlineNumber);

	// WBS (called late-bound).
	void WBSCodeMaskEdit([Optional] object CodePrefix, [Optional] object Level, [Optional] object Sequence, [Optional] object Length, [Optional] object Separator);

	object WBSCodeRenumber([Optional] object All);

	/// <summary>Called late-bound with named arguments only.</summary>
	object ProjectSummaryInfo([Optional] object Project, [Optional] object Title, [Optional] object Subject, [Optional] object Author, [Optional] object Company, [Optional] object Manager, [Optional] object Keywords, [Optional] object Comments, [Optional] object Calendar);

	// Files.
	void FileOpenEx(string Name, bool ReadOnly = false, PjPoolOpen PoolOpen = PjPoolOpen.pjPromptPool);

	void FileSave();

	/// <summary>FormatID is the tenth argument; the connector leaves the other optional ones missing.</summary>
	void FileSaveAs(string Name, PjFileFormat Format, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object Option6, [Optional] object Option7, [Optional] object Option8, [Optional] object Option9, [Optional] object FormatID, [Optional] object Option11, [Optional] object Option12, [Optional] object Option13, [Optional] object Option14, [Optional] object Option15, [Optional] object Option16, [Optional] object Option17, [Optional] object Option18, [Optional] object Option19);

	void FileCloseEx(PjSaveType Save);

	// Views, tables, filters, groups.
	bool ViewApply(string Name);

	void ViewEditCombination(string Name, bool Create, [Optional] object NewName, string TopView, string BottomView, [Optional] object ShowInMenu);

	void ViewEditSingle(string Name, bool Create, [Optional] object NewName, [Optional] object Screen, [Optional] object ShowInMenu, [Optional] object HighlightFilter, [Optional] object Table, [Optional] object Filter, [Optional] object Group);

	bool TableApply(string Name);

	/// <summary>One call edits one column line of table Name (TaskTable: a task table, else a resource table).</summary>
	void TableEditEx(string Name, bool TaskTable, [Optional] object Create, [Optional] object OverwriteExisting, [Optional] object NewName, [Optional] object FieldName, [Optional] object NewFieldName, [Optional] object Title, [Optional] object Width, [Optional] object Align, [Optional] object ShowInMenu, [Optional] object LockFirstColumn, [Optional] object Option13, [Optional] object Option14, [Optional] object Option15, [Optional] object Option16, [Optional] object Option17, [Optional] object ColumnPosition, [Optional] object WrapText, [Optional] object Option20);

	bool FilterApply(string Name, [Optional] object Highlight);

	/// <summary>One call writes one criterion line of filter Name (TaskFilter: a task filter, else a resource filter).</summary>
	void FilterEdit(string Name, bool TaskFilter, [Optional] object Create, [Optional] object OverwriteExisting, [Optional] object Parenthesis, [Optional] object NewName, [Optional] object FieldName, [Optional] object NewFieldName, [Optional] object Test, [Optional] object Value, [Optional] object Operation, [Optional] object ShowInMenu, [Optional] object ShowSummaryTasks);

	bool GroupApply(string Name);

	void OrganizerDeleteItem(PjOrganizer Type, object FileName, string Name, [Optional] object Option4);

	void OrganizerRenameItem(PjOrganizer Type, object FileName, string Name, string NewName, [Optional] object Option5);

	bool ZoomIn();

	bool ZoomOut();

	bool ZoomTimescale([Optional] object Entire);

	/// <summary>Units are raw ints: years 0, quarters 1, months 2, weeks 3, days 4, hours 5.</summary>
	bool TimescaleEdit([Optional] object MajorUnits, [Optional] object MinorUnits, [Optional] object MajorCount, [Optional] object MinorCount, [Optional] object TierCount);

	/// <summary>Called with named arguments only; Reset alone puts the text back to its defaults.</summary>
	void Font32Ex([Optional] object Name, [Optional] object Size, [Optional] object Bold, [Optional] object Italic, [Optional] object Underline, [Optional] object Color, [Optional] object Reset, [Optional] object BackColor, [Optional] object BackPattern);

	// Gantt bar styles and formats (called late-bound).
	bool GanttBarStyleDelete(string Item);

	void GanttBarStyleEdit(object Item, bool Create, [Optional] object Name, [Optional] object StartShape, [Optional] object Option5, [Optional] object Option6, [Optional] object MiddleShape, [Optional] object MiddleColor, [Optional] object MiddlePattern, [Optional] object EndShape, [Optional] object Option11, [Optional] object Option12, [Optional] object ShowFor, [Optional] object Row, [Optional] object From, [Optional] object To, [Optional] object BottomText, [Optional] object TopText, [Optional] object LeftText, [Optional] object RightText, [Optional] object InsideText);

	/// <summary>As GanttBarStyleEdit, with MiddleColor an RGB number.</summary>
	void GanttBarEditEx(object Item, bool Create, [Optional] object Name, [Optional] object StartShape, [Optional] object Option5, [Optional] object Option6, [Optional] object MiddleShape, [Optional] object MiddleColor, [Optional] object MiddlePattern, [Optional] object EndShape, [Optional] object Option11, [Optional] object Option12, [Optional] object ShowFor, [Optional] object Row, [Optional] object From, [Optional] object To, [Optional] object BottomText, [Optional] object TopText, [Optional] object LeftText, [Optional] object RightText, [Optional] object InsideText);

	void GanttBarFormat(int TaskID, [Optional] object Option2, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object MiddleShape, [Optional] object MiddlePattern, [Optional] object MiddleColor, [Optional] object Option9, [Optional] object Option10, [Optional] object Option11, [Optional] object LeftText, [Optional] object RightText, [Optional] object TopText, [Optional] object BottomText, [Optional] object InsideText, [Optional] object Reset);

	/// <summary>As GanttBarFormat, with MiddleColor an RGB number.</summary>
	void GanttBarFormatEx(int TaskID, [Optional] object Option2, [Optional] object Option3, [Optional] object Option4, [Optional] object Option5, [Optional] object MiddleShape, [Optional] object MiddlePattern, [Optional] object MiddleColor, [Optional] object Option9, [Optional] object Option10, [Optional] object Option11, [Optional] object LeftText, [Optional] object RightText, [Optional] object TopText, [Optional] object BottomText, [Optional] object InsideText, [Optional] object Reset);

	object GanttBarStyleBaseline(short Baseline, bool Show);

	object GanttBarStyleSlippage(short Baseline, bool Show);

	object GanttBarStyleSlack(bool Show);

	object GanttBarStyleCritical(bool Show);

	object GanttBarStyleLate(bool Show);
}
