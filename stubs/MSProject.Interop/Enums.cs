// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): the Pj* enums, with the members
// the connector names. Values are given only where the connector states or relies on them; the rest are numbered
// plainly and are not MS Project's own.
namespace Microsoft.Office.Interop.MSProject;

/// <summary>Link types. The connector converts them to and from the protocol's LinkType by value (FF 0, FS 1, SF 2, SS 3).</summary>
public enum PjTaskLinkType
{
	pjFinishToFinish = 0,
	pjFinishToStart = 1,
	pjStartToFinish = 2,
	pjStartToStart = 3,
}

/// <summary>Task types. Task.Type is cast to the protocol's TaskType by value (FixedUnits 0, FixedDuration 1, FixedWork 2).</summary>
public enum PjTaskFixedType
{
	pjFixedUnits = 0,
	pjFixedDuration = 1,
	pjFixedWork = 2,
}

/// <summary>How assignment units show. ShowAssignmentUnitsAs is read as an int and 0 means percent (UnitsScale).</summary>
public enum PjAssignmentUnits
{
	pjPercentageAssignmentUnits = 0,
	pjDecimalAssignmentUnits = 1,
}

/// <summary>
/// Where a baseline is saved or cleared. Interim plan N (1-10) is passed as the value N and baseline N (1-10)
/// as 10 + N (BaselineSlots); only the main baseline has a name here.
/// </summary>
public enum PjSaveBaselineTo
{
	pjIntoBaseline = 0,
}

/// <summary>Outline levels to show: levels 1-8 are passed as their own number; 9 and deeper as pjTaskOutlineShowLevelMax.</summary>
public enum PJTaskOutlineShowLevel
{
	pjTaskOutlineShowLevelMax = 9,
}

/// <summary>
/// Lag units. The connector reads TaskDependency.LagType as an int and falls back to 3 when it cannot be read,
/// a plain (neither elapsed nor percent) unit, so 3 is left to that.
/// </summary>
public enum PjFormatUnit
{
	pjPercent = 0,
	pjElapsedMinute = 1,
	pjElapsedHour = 2,
	pjElapsedDay = 4,
	pjElapsedWeek = 5,
	pjElapsedMonthUnit = 6,
	pjElapsedPercent = 7,
}

/// <summary>Fields. (PjField)(-1) is what a spacer table column with no field reports.</summary>
public enum PjField
{
	pjTaskText1 = 0,
}

/// <summary>Assignment fields, as passed to the assignment-change event.</summary>
public enum PjAssignmentField
{
}

/// <summary>Baselines, as passed to the baseline events.</summary>
public enum PjBaselines
{
}

/// <summary>What a baseline is copied from, as passed to the baseline-save event.</summary>
public enum PjSaveBaselineFrom
{
}

/// <summary>Value-list order; the connector passes (PjListOrder)(-1).</summary>
public enum PjListOrder
{
}

/// <summary>Custom fields. The connector builds these names at run time ("pjCustom" + Task|Resource + Text5, Number3, …) and parses them with Enum.TryParse.</summary>
public enum PjCustomField
{
	pjCustomTaskText1 = 0,
	pjCustomTaskText2 = 1,
	pjCustomTaskText3 = 2,
	pjCustomTaskText4 = 3,
	pjCustomTaskText5 = 4,
	pjCustomTaskText6 = 5,
	pjCustomTaskText7 = 6,
	pjCustomTaskText8 = 7,
	pjCustomTaskText9 = 8,
	pjCustomTaskText10 = 9,
	pjCustomTaskText11 = 10,
	pjCustomTaskText12 = 11,
	pjCustomTaskText13 = 12,
	pjCustomTaskText14 = 13,
	pjCustomTaskText15 = 14,
	pjCustomTaskText16 = 15,
	pjCustomTaskText17 = 16,
	pjCustomTaskText18 = 17,
	pjCustomTaskText19 = 18,
	pjCustomTaskText20 = 19,
	pjCustomTaskText21 = 20,
	pjCustomTaskText22 = 21,
	pjCustomTaskText23 = 22,
	pjCustomTaskText24 = 23,
	pjCustomTaskText25 = 24,
	pjCustomTaskText26 = 25,
	pjCustomTaskText27 = 26,
	pjCustomTaskText28 = 27,
	pjCustomTaskText29 = 28,
	pjCustomTaskText30 = 29,
	pjCustomTaskFlag1 = 30,
	pjCustomTaskFlag2 = 31,
	pjCustomTaskFlag3 = 32,
	pjCustomTaskFlag4 = 33,
	pjCustomTaskFlag5 = 34,
	pjCustomTaskFlag6 = 35,
	pjCustomTaskFlag7 = 36,
	pjCustomTaskFlag8 = 37,
	pjCustomTaskFlag9 = 38,
	pjCustomTaskFlag10 = 39,
	pjCustomTaskFlag11 = 40,
	pjCustomTaskFlag12 = 41,
	pjCustomTaskFlag13 = 42,
	pjCustomTaskFlag14 = 43,
	pjCustomTaskFlag15 = 44,
	pjCustomTaskFlag16 = 45,
	pjCustomTaskFlag17 = 46,
	pjCustomTaskFlag18 = 47,
	pjCustomTaskFlag19 = 48,
	pjCustomTaskFlag20 = 49,
	pjCustomTaskNumber1 = 50,
	pjCustomTaskNumber2 = 51,
	pjCustomTaskNumber3 = 52,
	pjCustomTaskNumber4 = 53,
	pjCustomTaskNumber5 = 54,
	pjCustomTaskNumber6 = 55,
	pjCustomTaskNumber7 = 56,
	pjCustomTaskNumber8 = 57,
	pjCustomTaskNumber9 = 58,
	pjCustomTaskNumber10 = 59,
	pjCustomTaskNumber11 = 60,
	pjCustomTaskNumber12 = 61,
	pjCustomTaskNumber13 = 62,
	pjCustomTaskNumber14 = 63,
	pjCustomTaskNumber15 = 64,
	pjCustomTaskNumber16 = 65,
	pjCustomTaskNumber17 = 66,
	pjCustomTaskNumber18 = 67,
	pjCustomTaskNumber19 = 68,
	pjCustomTaskNumber20 = 69,
	pjCustomTaskDate1 = 70,
	pjCustomTaskDate2 = 71,
	pjCustomTaskDate3 = 72,
	pjCustomTaskDate4 = 73,
	pjCustomTaskDate5 = 74,
	pjCustomTaskDate6 = 75,
	pjCustomTaskDate7 = 76,
	pjCustomTaskDate8 = 77,
	pjCustomTaskDate9 = 78,
	pjCustomTaskDate10 = 79,
	pjCustomTaskCost1 = 80,
	pjCustomTaskCost2 = 81,
	pjCustomTaskCost3 = 82,
	pjCustomTaskCost4 = 83,
	pjCustomTaskCost5 = 84,
	pjCustomTaskCost6 = 85,
	pjCustomTaskCost7 = 86,
	pjCustomTaskCost8 = 87,
	pjCustomTaskCost9 = 88,
	pjCustomTaskCost10 = 89,
	pjCustomTaskDuration1 = 90,
	pjCustomTaskDuration2 = 91,
	pjCustomTaskDuration3 = 92,
	pjCustomTaskDuration4 = 93,
	pjCustomTaskDuration5 = 94,
	pjCustomTaskDuration6 = 95,
	pjCustomTaskDuration7 = 96,
	pjCustomTaskDuration8 = 97,
	pjCustomTaskDuration9 = 98,
	pjCustomTaskDuration10 = 99,
	pjCustomTaskOutlineCode1 = 100,
	pjCustomTaskOutlineCode2 = 101,
	pjCustomTaskOutlineCode3 = 102,
	pjCustomTaskOutlineCode4 = 103,
	pjCustomTaskOutlineCode5 = 104,
	pjCustomTaskOutlineCode6 = 105,
	pjCustomTaskOutlineCode7 = 106,
	pjCustomTaskOutlineCode8 = 107,
	pjCustomTaskOutlineCode9 = 108,
	pjCustomTaskOutlineCode10 = 109,
	pjCustomResourceText1 = 110,
	pjCustomResourceText2 = 111,
	pjCustomResourceText3 = 112,
	pjCustomResourceText4 = 113,
	pjCustomResourceText5 = 114,
	pjCustomResourceText6 = 115,
	pjCustomResourceText7 = 116,
	pjCustomResourceText8 = 117,
	pjCustomResourceText9 = 118,
	pjCustomResourceText10 = 119,
	pjCustomResourceText11 = 120,
	pjCustomResourceText12 = 121,
	pjCustomResourceText13 = 122,
	pjCustomResourceText14 = 123,
	pjCustomResourceText15 = 124,
	pjCustomResourceText16 = 125,
	pjCustomResourceText17 = 126,
	pjCustomResourceText18 = 127,
	pjCustomResourceText19 = 128,
	pjCustomResourceText20 = 129,
	pjCustomResourceText21 = 130,
	pjCustomResourceText22 = 131,
	pjCustomResourceText23 = 132,
	pjCustomResourceText24 = 133,
	pjCustomResourceText25 = 134,
	pjCustomResourceText26 = 135,
	pjCustomResourceText27 = 136,
	pjCustomResourceText28 = 137,
	pjCustomResourceText29 = 138,
	pjCustomResourceText30 = 139,
	pjCustomResourceFlag1 = 140,
	pjCustomResourceFlag2 = 141,
	pjCustomResourceFlag3 = 142,
	pjCustomResourceFlag4 = 143,
	pjCustomResourceFlag5 = 144,
	pjCustomResourceFlag6 = 145,
	pjCustomResourceFlag7 = 146,
	pjCustomResourceFlag8 = 147,
	pjCustomResourceFlag9 = 148,
	pjCustomResourceFlag10 = 149,
	pjCustomResourceFlag11 = 150,
	pjCustomResourceFlag12 = 151,
	pjCustomResourceFlag13 = 152,
	pjCustomResourceFlag14 = 153,
	pjCustomResourceFlag15 = 154,
	pjCustomResourceFlag16 = 155,
	pjCustomResourceFlag17 = 156,
	pjCustomResourceFlag18 = 157,
	pjCustomResourceFlag19 = 158,
	pjCustomResourceFlag20 = 159,
	pjCustomResourceNumber1 = 160,
	pjCustomResourceNumber2 = 161,
	pjCustomResourceNumber3 = 162,
	pjCustomResourceNumber4 = 163,
	pjCustomResourceNumber5 = 164,
	pjCustomResourceNumber6 = 165,
	pjCustomResourceNumber7 = 166,
	pjCustomResourceNumber8 = 167,
	pjCustomResourceNumber9 = 168,
	pjCustomResourceNumber10 = 169,
	pjCustomResourceNumber11 = 170,
	pjCustomResourceNumber12 = 171,
	pjCustomResourceNumber13 = 172,
	pjCustomResourceNumber14 = 173,
	pjCustomResourceNumber15 = 174,
	pjCustomResourceNumber16 = 175,
	pjCustomResourceNumber17 = 176,
	pjCustomResourceNumber18 = 177,
	pjCustomResourceNumber19 = 178,
	pjCustomResourceNumber20 = 179,
	pjCustomResourceDate1 = 180,
	pjCustomResourceDate2 = 181,
	pjCustomResourceDate3 = 182,
	pjCustomResourceDate4 = 183,
	pjCustomResourceDate5 = 184,
	pjCustomResourceDate6 = 185,
	pjCustomResourceDate7 = 186,
	pjCustomResourceDate8 = 187,
	pjCustomResourceDate9 = 188,
	pjCustomResourceDate10 = 189,
	pjCustomResourceCost1 = 190,
	pjCustomResourceCost2 = 191,
	pjCustomResourceCost3 = 192,
	pjCustomResourceCost4 = 193,
	pjCustomResourceCost5 = 194,
	pjCustomResourceCost6 = 195,
	pjCustomResourceCost7 = 196,
	pjCustomResourceCost8 = 197,
	pjCustomResourceCost9 = 198,
	pjCustomResourceCost10 = 199,
	pjCustomResourceDuration1 = 200,
	pjCustomResourceDuration2 = 201,
	pjCustomResourceDuration3 = 202,
	pjCustomResourceDuration4 = 203,
	pjCustomResourceDuration5 = 204,
	pjCustomResourceDuration6 = 205,
	pjCustomResourceDuration7 = 206,
	pjCustomResourceDuration8 = 207,
	pjCustomResourceDuration9 = 208,
	pjCustomResourceDuration10 = 209,
	pjCustomResourceOutlineCode1 = 210,
	pjCustomResourceOutlineCode2 = 211,
	pjCustomResourceOutlineCode3 = 212,
	pjCustomResourceOutlineCode4 = 213,
	pjCustomResourceOutlineCode5 = 214,
	pjCustomResourceOutlineCode6 = 215,
	pjCustomResourceOutlineCode7 = 216,
	pjCustomResourceOutlineCode8 = 217,
	pjCustomResourceOutlineCode9 = 218,
	pjCustomResourceOutlineCode10 = 219,
}

public enum PjCustomFieldAttribute
{
	pjFieldAttributeNone = 0,
	pjFieldAttributeValueList = 1,
	pjFieldAttributeFormula = 2,
}

public enum PjSummaryCalc
{
	pjCalcNone = 0,
	pjCalcRollupSum = 1,
	pjCalcRollupMax = 2,
	pjCalcRollupMin = 3,
	pjCalcRollupAverage = 4,
	pjCalcRollupCountAll = 5,
	pjCalcFormula = 6,
}

public enum PjAccrueAt
{
	pjStart = 0,
	pjProrated = 1,
	pjEnd = 2,
}

public enum PjAlignment
{
	pjLeft = 0,
	pjCenter = 1,
	pjRight = 2,
}

public enum PjBackgroundPattern
{
	pjBackgroundSolidFill = 0,
}

public enum PjBarShape
{
	pjNone = 0,
	pjRectangleBar = 1,
	pjRectangleTop = 2,
	pjRectangleMiddle = 3,
	pjRectangleBottom = 4,
	pjLineTop = 5,
	pjLineMiddle = 6,
	pjLineBottom = 7,
}

public enum PjBarType
{
	pjSolid = 0,
	pjFramed = 1,
	pjDashed = 2,
}

public enum PjFillPattern
{
	pjHollowPattern = 0,
	pjSolidFillPattern = 1,
}

public enum PjCalculation
{
	pjManual = 0,
	pjAutomatic = 1,
}

public enum PjColor
{
	pjColorAutomatic = 0,
	pjBlack = 1,
	pjRed = 2,
	pjYellow = 3,
	pjLime = 4,
	pjAqua = 5,
	pjBlue = 6,
	pjFuchsia = 7,
	pjWhite = 8,
	pjMaroon = 9,
	pjGreen = 10,
	pjOlive = 11,
	pjNavy = 12,
	pjPurple = 13,
	pjTeal = 14,
	pjGray = 15,
	pjSilver = 16,
}

public enum PjFileFormat
{
	pjMPP = 0,
}

public enum PjLevelOrder
{
	pjLevelID = 0,
	pjLevelStandard = 1,
	pjLevelPriority = 2,
}

public enum PjLevelPeriodBasis
{
	pjMinuteByMinute = 0,
	pjHourByHour = 1,
	pjDayByDay = 2,
	pjWeekByWeek = 3,
	pjMonthByMonth = 4,
}

public enum PjOrganizer
{
	pjViews = 0,
	pjTables = 1,
	pjFilters = 2,
}

public enum PjPoolOpen
{
	pjPromptPool = 0,
}

public enum PjSaveType
{
	pjDoNotSave = 0,
}

public enum PjTextItem
{
	pjAll = 0,
	pjNoncritical = 1,
	pjCritical = 2,
	pjMilestone = 3,
	pjSummary = 4,
	pjProjectSummary = 5,
	pjMarked = 6,
	pjTaskFilterHighlight = 7,
	pjTaskRowColumnTitles = 8,
	pjGanttMajorTimescale = 9,
}

/// <summary>Duration and work units; their names are also used as words (ToString).</summary>
public enum PjUnit
{
	pjMinute = 0,
	pjHour = 1,
	pjDay = 2,
	pjWeek = 3,
	pjMonthUnit = 4,
}

/// <summary>View screens; their names are also used as words (ToString).</summary>
public enum PjViewScreen
{
	pjGantt = 0,
	pjNetworkDiagram = 1,
	pjRelationshipDiagram = 2,
	pjTaskForm = 3,
	pjTaskSheet = 4,
	pjResourceForm = 5,
	pjResourceSheet = 6,
	pjResourceGraph = 7,
	pjTaskDetailsForm = 8,
	pjTaskNameForm = 9,
	pjResourceNameForm = 10,
	pjCalendar = 11,
	pjTaskUsage = 12,
	pjResourceUsage = 13,
	pjTimeline = 14,
	pjResourceScheduling = 15,
	pjResourcePlan = 16,
	pjTaskBoard = 17,
}

public enum PjWBSSequence
{
	pjWBSOrderedNumbers = 0,
}
