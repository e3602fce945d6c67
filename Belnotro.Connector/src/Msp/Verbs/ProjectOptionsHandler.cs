/*
 * Reads the scheduling options of a Microsoft Project file and, when the payload carries a Set
 * block, writes each requested option and reads everything back. Run takes a snapshot with Read
 * before any write. Each write goes through Apply, which records the option name in changed or a
 * message in warnings. The result is built from a second Read. The changed list decides which
 * prior values appear in Before, so only options that were actually written report what they were.
 * ParseUnit and ParseAssignmentUnits throw VerbException on unknown text, and Apply turns that
 * into a warning.
 */
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using MSP = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>get_project_options</c> / <c>set_project_options</c>: read the project's scheduling
/// options and, with a payload, apply them and read them back.
/// </summary>
internal sealed class ProjectOptionsHandler : VerbHandler<ProjectOptionsPayload, ProjectOptionsResult>
{
	protected override ProjectOptionsResult Run(MspSession session, ProjectOptionsPayload payload)
	{
		var project = session.RequireProject();
		var set = payload.Set;
		var changed = new List<string>();
		var warnings = new List<string>();

		// The snapshot must be taken before any write, because the Before block is copied from it;
		// moving this below the set block would report post-change values.
		var before = Read(project, session.TypedApp);

		if (set is not null)
		{
			// The undo label is only logged here and only when a Set block exists; it does not
			// affect which options are written.
			if (!string.IsNullOrWhiteSpace(payload.UndoLabel))
				session.LogMessage($"options: {payload.UndoLabel}");

			if (set.DurationUnits is not null)
				Apply("durationUnits", () => project.DefaultDurationUnits = ParseUnit(set.DurationUnits, "durationUnits"), changed, warnings);
			if (set.WorkUnits is not null)
				Apply("workUnits", () => project.DefaultWorkUnits = ParseUnit(set.WorkUnits, "workUnits"), changed, warnings);
			if (set.AssignmentUnits is not null)
				Apply("assignmentUnits", () => SetAssignmentUnits(session, project, ParseAssignmentUnits(set.AssignmentUnits)), changed, warnings);
			// Any task type other than FixedDuration or FixedWork is written as fixed units.
			if (set.DefaultTaskType is not null)
				Apply("defaultTaskType", () => project.DefaultTaskType = set.DefaultTaskType.Value switch
				{
					TaskType.FixedDuration => MSP.PjTaskFixedType.pjFixedDuration,
					TaskType.FixedWork => MSP.PjTaskFixedType.pjFixedWork,
					_ => MSP.PjTaskFixedType.pjFixedUnits,
				}, changed, warnings);
			if (set.DefaultEffortDriven is { } effort)
				Apply("defaultEffortDriven", () => project.DefaultEffortDriven = effort, changed, warnings);
			if (set.NewTasksEstimated is { } estimated)
				Apply("newTasksEstimated", () => project.NewTasksEstimated = estimated, changed, warnings);
			if (set.NewTasksManual is { } manual)
				Apply("newTasksManual", () =>
				{
					((dynamic)project).NewTasksCreatedAsManual = manual;
				}, changed, warnings);
			if (set.AutoCalculate is { } calculate)
				Apply("autoCalculate", () => session.TypedApp.Calculation = calculate
					? MSP.PjCalculation.pjAutomatic : MSP.PjCalculation.pjManual, changed, warnings);

			// hoursPerDay / hoursPerWeek / daysPerMonth are CALENDAR options, not application settings: changing
			// one rescales every duration in the file.
			if (set.HoursPerDay is not null || set.HoursPerWeek is not null || set.DaysPerMonth is not null)
				warnings.Add("hoursPerDay / hoursPerWeek / daysPerMonth are read-only here (calendar options rescale every duration in the file — change them in MSP deliberately)");
		}

		// Read-back is the truth: `options` reports the effective state after the writes.
		var options = set is null ? before : Read(project, session.TypedApp);
		// Before is null when there was no Set block or nothing succeeded. Otherwise it holds only
		// the fields that changed. For example, if durationUnits goes from "h" to "d" and
		// workUnits fails, Before.DurationUnits is "h" and Before.WorkUnits is null.
		var reverted = set is null || changed.Count == 0 ? null : new ProjectOptions
		{
			DurationUnits = changed.Contains("durationUnits") ? before.DurationUnits : null,
			WorkUnits = changed.Contains("workUnits") ? before.WorkUnits : null,
			AssignmentUnits = changed.Contains("assignmentUnits") ? before.AssignmentUnits : null,
			DefaultTaskType = changed.Contains("defaultTaskType") ? before.DefaultTaskType : null,
			DefaultEffortDriven = changed.Contains("defaultEffortDriven") ? before.DefaultEffortDriven : null,
			NewTasksEstimated = changed.Contains("newTasksEstimated") ? before.NewTasksEstimated : null,
			NewTasksManual = changed.Contains("newTasksManual") ? before.NewTasksManual : null,
			AutoCalculate = changed.Contains("autoCalculate") ? before.AutoCalculate : null,
		};

		// Changed is always a list, possibly empty, while Warnings is null rather than empty when
		// nothing went wrong.
		return new ProjectOptionsResult
		{
			Options = options,
			Before = reverted,
			Changed = changed,
			Warnings = warnings.Count > 0 ? warnings : null,
		};
	}

	/// <summary>
	/// One option set: a disconnect is terminal, other COM/"not settable here" failures
	/// become warnings — the verb reports what it could change, not a wholesale failure.
	/// </summary>
	private static void Apply(string name, Action action, List<string> changed, List<string> warnings)
	{
		try
		{
			// The name is added to changed only after the action returns, so a setter that throws
			// never appears in changed or in Before.
			action();
			changed.Add(name);
		}
		catch (COMException comEx) when (ComErrors.IsServerGone(comEx))
		{
			// A server-gone COM error is rethrown because later options could not be applied
			// either.
			throw;
		}
		catch (VerbException verbEx)
		{
			warnings.Add($"{name}: {verbEx.Message}");
		}
		catch (Exception ex)
		{
			// This catch also takes RuntimeBinderException from the dynamic setters and any other
			// failure, keeping the verb partial rather than aborting.
			warnings.Add($"{name}: {ex.Message}");
		}
	}

	/// <summary>Read the current option values; a reading that fails is null. AutoCalculate is null when there is no
	/// Application.</summary>
	public static ProjectOptions Read(MSP.Project project, MSP.Application? app) => new()
	{
		DurationUnits = ProjectDataReader.Safe<string>(() => UnitText(project.DefaultDurationUnits), null),
		WorkUnits = ProjectDataReader.Safe<string>(() => UnitText(project.DefaultWorkUnits), null),
		// An unread switch is ABSENT, not a guess of "percent".
		AssignmentUnits = UnitsScale.DisplayMode(project, app) is { } percent ? (percent ? "percent" : "decimal") : null,
		DefaultTaskType = ProjectDataReader.Safe<TaskType?>(() => project.DefaultTaskType switch
		{
			MSP.PjTaskFixedType.pjFixedDuration => TaskType.FixedDuration,
			MSP.PjTaskFixedType.pjFixedWork => TaskType.FixedWork,
			_ => TaskType.FixedUnits,
		}, null),
		DefaultEffortDriven = ProjectDataReader.Safe<bool?>(() => project.DefaultEffortDriven, null),
		NewTasksEstimated = ProjectDataReader.Safe<bool?>(() => project.NewTasksEstimated, null),
		NewTasksManual = ProjectDataReader.Safe<bool?>(() => (bool?)((dynamic)project).NewTasksCreatedAsManual, null),
		AutoCalculate = app is null ? null : ProjectDataReader.Safe<bool?>(() => app.Calculation == MSP.PjCalculation.pjAutomatic, null),
		HoursPerDay = ProjectDataReader.Safe<double?>(() => project.HoursPerDay, null),
		HoursPerWeek = ProjectDataReader.Safe<double?>(() => project.HoursPerWeek, null),
		DaysPerMonth = ProjectDataReader.Safe<int?>(() => (int)project.DaysPerMonth, null),
	};

	/// <summary>
	/// The "Show assignment units as" switch: set by name on the project, falling back to the application
	/// when the project does not take it.
	/// </summary>
	private static void SetAssignmentUnits(MspSession session, MSP.Project project, MSP.PjAssignmentUnits value)
	{
		// The project is tried first. A binder or COM error, other than server-gone, falls back to
		// setting the same property on the application.
		try
		{
			((dynamic)project).ShowAssignmentUnitsAs = value;
		}
		catch (COMException comEx) when (ComErrors.IsServerGone(comEx))
		{
			throw;
		}
		catch (Exception ex) when (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or COMException)
		{
			((dynamic)session.TypedApp).ShowAssignmentUnitsAs = value;
		}
	}

	/// <summary>
	/// Only these five units get short text; any other unit comes out as its enum name, which
	/// ParseUnit does not accept.
	/// </summary>
	private static string UnitText(MSP.PjUnit unit) => unit switch
	{
		MSP.PjUnit.pjMinute => "min",
		MSP.PjUnit.pjHour => "h",
		MSP.PjUnit.pjDay => "d",
		MSP.PjUnit.pjWeek => "w",
		MSP.PjUnit.pjMonthUnit => "mo",
		_ => unit.ToString(),
	};

	/// <summary>
	/// Input is trimmed and lower-cased, so " Hours " maps to pjHour; note that "m" means minute,
	/// while month needs "mo", "mon", "month" or "months".
	/// </summary>
	private static MSP.PjUnit ParseUnit(string text, string field) => text.Trim().ToLowerInvariant() switch
	{
		"min" or "minute" or "minutes" or "m" => MSP.PjUnit.pjMinute,
		"hr" or "hour" or "hours" or "h" => MSP.PjUnit.pjHour,
		"day" or "days" or "d" => MSP.PjUnit.pjDay,
		"wk" or "week" or "weeks" or "w" => MSP.PjUnit.pjWeek,
		"mon" or "months" or "mo" or "month" => MSP.PjUnit.pjMonthUnit,
		_ => throw new VerbException("bad-payload", $"{field} '{text}': use min | h | d | w | mo"),
	};

	/// <summary>
	/// Input is trimmed and lower-cased like ParseUnit; anything other than the listed spellings
	/// throws bad-payload.
	/// </summary>
	private static MSP.PjAssignmentUnits ParseAssignmentUnits(string text) => text.Trim().ToLowerInvariant() switch
	{
		"percent" or "percentage" or "%" => MSP.PjAssignmentUnits.pjPercentageAssignmentUnits,
		"decimal" or "dec" => MSP.PjAssignmentUnits.pjDecimalAssignmentUnits,
		_ => throw new VerbException("bad-payload", $"assignmentUnits '{text}': use percent | decimal"),
	};
}
