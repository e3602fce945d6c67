using Microsoft.Office.Interop.MSProject;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

internal sealed partial class TasksUpdateHandler
{
    /// <summary>
    /// Writes the fields named in <paramref name="set"/> to one task: the core fields through the
    /// task and <see cref="TaskFields"/>, then the wider surface through
    /// <see cref="TaskFieldsExtra.Write"/>. A core write MS Project refuses throws (the item fails);
    /// a wider field it lacks or refuses is a warning. The scheduling mode, type and effort-driven
    /// switches go before duration, work and dates, which they decide how MS Project recalculates.
    /// </summary>
    private static void ApplyFields(MspSession session, Task task, int uid, TaskSetFields set, List<string> warnings)
    {
        if (set.Name is { } name) task.Name = name;
        // Manual first, as tasks:create does, so the dates below are written under the task's
        // final scheduling mode (an automatic task takes a start as a constraint).
        if (set.Manual is { } manual) task.Manual = manual;
        if (set.CalendarName is { } calendar) task.Calendar = calendar;
        if (set.TaskType is { } type) task.Type = (PjTaskFixedType)(int)type;
        if (set.EffortDriven is { } effortDriven) task.EffortDriven = effortDriven;

        if (set.DurationMinutes is { } duration) TaskFields.SetDuration(task, duration, set.DurationElapsed ?? false);
        if (set.WorkMinutes is { } work) task.Work = work;
        if (set.Start is { } start) task.Start = start;
        if (set.Finish is { } finish) task.Finish = finish;
        // The type first: a date under "as soon as possible" is not kept.
        if (set.ConstraintType is { } constraint) task.ConstraintType = (int)constraint;
        if (set.ConstraintDate is { } constraintDate) task.ConstraintDate = constraintDate;
        if (set.Deadline is { } deadline) task.Deadline = deadline;
        if (set.Milestone is { } milestone) task.Milestone = milestone;
        if (set.Priority is { } priority) task.Priority = priority;
        if (set.Active is { } active) task.Active = active;
        if (set.Estimated is { } estimated) task.Estimated = estimated;

        if (set.Notes is { } notes) task.Notes = notes;
        if (set.AppendNotes is { } append)
        {
            var existing = ProjectDataReader.SafeText(() => (string?)task.Notes);
            task.Notes = string.IsNullOrEmpty(existing) ? append : existing + Environment.NewLine + append;
        }

        // Progress after the schedule fields it is measured against.
        if (set.PercentComplete is { } percent) task.PercentComplete = Math.Clamp(percent, 0, 100);
        if (set.ActualStart is { } actualStart) task.ActualStart = actualStart;
        if (set.ActualFinish is { } actualFinish) task.ActualFinish = actualFinish;

        if (set.Text is not null) foreach (var f in set.Text) TaskFields.SetText(task, f.Index, f.Value);
        if (set.Flag is not null) foreach (var f in set.Flag) TaskFields.SetFlag(task, f.Index, f.Value);
        if (set.Number is not null) foreach (var f in set.Number) TaskFields.SetNumber(task, f.Index, f.Value);
        if (set.Date is not null) foreach (var f in set.Date) TaskFields.SetDate(task, f.Index, f.Value);

        TaskFieldsExtra.Write(session, task, set, warnings, uid);

        // Asked for, but no write of this connector covers them: said, not dropped silently.
        foreach (var (asked, field) in new (bool, string)[]
                 {
                     (set.ClearPhysicalPercent is not null, "clearPhysicalPercent"),
                     (set.EarningMethod is not null, "earningMethod"),
                     (set.ForecastFinish is not null, "forecastFinish"),
                     (set.ProgressAsOf is not null, "progressAsOf"),
                     (set.ProgressDoneAt is not null, "progressDoneAt"),
                     (set.WorkedAdd is not null, "workedAdd"),
                     (set.WorkedOff is not null, "workedOff"),
                     (set.By is not null, "by"),
                     (set.LevelingDelayMinutes is not null, "levelingDelayMinutes"),
                     (set.ResumeDate is not null, "resumeDate"),
                     (set.Fields is not null, "fields"),
                     (set.Range is not null || set.ClearRange is not null, "range"),
                 })
        {
            if (asked) warnings.Add($"#{uid} {field}: not applied by tasks:update");
        }
    }
}
