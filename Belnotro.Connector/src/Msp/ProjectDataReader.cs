using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Task = Microsoft.Office.Interop.MSProject.Task;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp;

/// <summary>
/// Reads an MS Project <see cref="Project"/> into the protocol's plain-data
/// task rows, each with the resource names of the task's assignments.
/// </summary>
internal static class ProjectDataReader
{
    /// <summary>
    /// Reads every task in task order, one row per task. Tasks that cannot be
    /// read are skipped.
    /// </summary>
    /// <param name="project">The active MS Project plan.</param>
    /// <param name="read">Which fields to read per task.</param>
    /// <param name="log">
    /// Diagnostics sink for a task that fails to read. Such a task is skipped
    /// with a warning.
    /// </param>
    public static List<TaskRow> ReadTasks(Project project, TaskReadSet read, Action<string>? log = null)
    {
        // The capacity is only a hint. Null entries and skipped tasks can leave the list shorter
        // than Count.
        var result = new List<TaskRow>(project.Tasks?.Count ?? 0);
        if (project.Tasks == null) return result;

        foreach (Task? task in project.Tasks)
        {
            // A null entry is passed over silently. It is not logged as an unreadable task.
            if (task == null) continue;
            TaskRow? row = ReadTask(task, read, log);
            if (row != null) result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Reads one task, or null if the task could not be read (warned about).
    /// </summary>
    public static TaskRow? ReadTask(Task task, TaskReadSet read, Action<string>? log = null)
    {
        int id, uid;
        // Identity is read on its own first, so the later skip warning can name the task by id and
        // uid. If the identity itself fails, the task is dropped with a shorter message.
        try
        {
            id = task.ID;
            uid = task.UniqueID;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception ex)
        {
            log?.Invoke("tasks: skipped a task with unreadable identity (" + ex.Message + ").");
            return null;
        }

        try
        {
            // Notes is read once; the flag and the preview both derive from it.
            string? notes = read.Notes ? SafeText(() => (string?)task.Notes) : null;

            // The enclosing parent = the outline parent. A 0 UniqueID or the
            // task's own UniqueID means no parent; normalize that to null.
            int? parentUid = null;
            if (read.ParentUid)
            {
                var up = Safe<int?>(() => task.OutlineParent?.UniqueID, null);
                // The pattern rules out null before up.Value is read. For task uid 42, a parent
                // uid of 17 is kept, while 0 or 42 becomes null.
                parentUid = up is not 0 and not null && up.Value != uid ? up : null;
            }

            // Minute values are rounded with Math.Round's default to-even rule, so 2.5 gives 2 and
            // 3.5 gives 4. A requested field that fails to read ends up null, just like one that
            // was never requested.
            var t = new TaskDto
            {
                Uid = uid,
                Id = id,
                Wbs = SafeText(() => (string?)task.WBS),
                // An unreadable name becomes an empty one.
                Name = Safe<string>(() => task.Name, "") ?? "",
                Summary = Safe<dynamic>(() => task.Summary, false),
                Milestone = Safe<dynamic>(() => task.Milestone, false),
                OutlineLevel = read.OutlineLevel ? SafeStruct<int>(() => task.OutlineLevel) : null,
                ParentUid = parentUid,

                DurationMinutes = read.DurationMinutes ? SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.Duration))) : null,
                WorkMinutes = read.WorkMinutes ? SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.Work))) : null,
                Start = read.Start ? SafeDate(() => task.Start) : null,
                Finish = read.Finish ? SafeDate(() => task.Finish) : null,
                ActualStart = read.ActualStart ? SafeDate(() => task.ActualStart) : null,
                ActualFinish = read.ActualFinish ? SafeDate(() => task.ActualFinish) : null,
                PercentComplete = read.PercentComplete ? SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.PercentComplete))) : null,
                Deadline = read.Deadline ? SafeDate(() => task.Deadline) : null,
                ConstraintType = read.ConstraintType ? SafeStruct<ConstraintType>(() => (ConstraintType)(int)task.ConstraintType) : null,
                ConstraintDate = read.ConstraintDate ? SafeDate(() => task.ConstraintDate) : null,
                Critical = read.Critical ? SafeStruct<bool>(() => (bool)task.Critical) : null,
                Active = read.Active ? SafeStruct<bool>(() => Convert.ToBoolean(task.Active)) : null,
                Estimated = read.Estimated ? SafeStruct<bool>(() => Convert.ToBoolean(task.Estimated)) : null,
                DurationElapsed = read.DurationMinutes && TaskFields.IsElapsed(SafeText(() => (string?)task.DurationText)) ? true : null,
                TaskType = read.TaskType ? SafeStruct<TaskType>(() => (TaskType)task.Type) : null,
                EffortDriven = read.EffortDriven ? SafeStruct<bool>(() => Convert.ToBoolean(task.EffortDriven)) : null,
                ResourceNames = read.ResourceNames ? SafeText(() => (string?)task.ResourceNames) : null,
                Predecessors = read.Predecessors ? SafeText(() => (string?)task.Predecessors) : null,
                Successors = read.Successors ? SafeText(() => (string?)task.Successors) : null,
                HasNotes = read.Notes ? notes != null : null,
                NotesPreview = read.Notes ? NotesPreview(notes) : null,

                // Every requested user-defined field, only the ones with a value.
                Text = ReadCustomText(task, read.Text),
                Flag = ReadCustomFlags(task, read.Flag),
                Number = ReadCustomNumbers(task, read.Number),
                Date = ReadCustomDates(task, read.Date),

                // Total and free slack share one switch.
                TotalSlackMinutes = read.Slack ? SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.TotalSlack))) : null,
                FreeSlackMinutes = read.Slack ? SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.FreeSlack))) : null,

                // Project's own name for "no calendar" is the literal "None".
                CalendarName = read.CalendarName ? NoneToNull(SafeText(() => (string?)task.Calendar)) : null,
                Priority = read.Priority ? SafeStruct<int>(() => (int)task.Priority) : null,
                Manual = read.Manual ? SafeStruct<bool>(() => Convert.ToBoolean(task.Manual)) : null,

                // Baselines: Baseline(0) is the main one, 1..10 the extras.
                Baselines = read.Baselines ? ReadBaselines(task) : null,
            };

            // The extra scalar fields, read in one batch when any is requested.
            if (read.AnyExtra) t = TaskFieldsExtra.ReadScalars(task, read, t);

            // A failure reading the assignment collection itself becomes a null list here. The
            // task row is still returned.
            IReadOnlyList<string>? assignments =
                read.AssignmentResourceNames ? Safe<IReadOnlyList<string>>(() => ReadAssignmentResourceNames(task), null) : null;

            return new TaskRow(t, assignments);
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception ex)
        {
            // Both id and uid are assigned here, because the identity block returns on every
            // failure path.
            log?.Invoke($"tasks: skipped task #{id} (uid {uid}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// MSP's own spelling for "no calendar": calendar reads go through as the
    /// literal text "None" rather than empty.
    /// </summary>
    private static string? NoneToNull(string? s) =>
        s == null || s.Equals("None", StringComparison.OrdinalIgnoreCase) ? null : s;

    /// <summary>
    /// One task's baselines: the main one (Task.BaselineStart/... with no
    /// number) and the extras 1-10 (Task.BaselineNStart/...). A baseline with
    /// neither start nor finish is dropped; null when none is set at all.
    /// </summary>
    private static IReadOnlyList<BaselineDto>? ReadBaselines(Task task)
    {
        var list = new List<BaselineDto>();

        var main = new BaselineDto
        {
            Number = 0,
            Start = SafeDate(() => task.BaselineStart),
            Finish = SafeDate(() => task.BaselineFinish),
            DurationMinutes = SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.BaselineDuration))),
            WorkMinutes = SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(task.BaselineWork))),
            Cost = SafeStruct<double>(() => Convert.ToDouble(task.BaselineCost)),
        };
        // The main baseline counts as set only by its start or finish. Duration, work or cost
        // alone never keep it.
        if (main.Start != null || main.Finish != null) list.Add(main);

        // The extras are looked up by built names, so n = 3 reads "Baseline3Start",
        // "Baseline3Finish" and so on.
        dynamic t = task; // late-bound: the numbered baseline properties are read by name
        for (int n = 1; n <= 10; n++)
        {
            int i = n; // capture for the lambdas
            DateTime? start = SafeDate(() => Late(t, $"Baseline{i}Start"));
            DateTime? finish = SafeDate(() => Late(t, $"Baseline{i}Finish"));
            if (start != null || finish != null)
                list.Add(new BaselineDto
                {
                    Number = n,
                    Start = start,
                    Finish = finish,
                    DurationMinutes = SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(Late(t, $"Baseline{i}Duration")))),
                    WorkMinutes = SafeStruct<int>(() => (int)Math.Round(Convert.ToDouble(Late(t, $"Baseline{i}Work")))),
                    Cost = SafeStruct<double>(() => (double)Convert.ToDouble(Late(t, $"Baseline{i}Cost"))),
                });
        }

        // When no baseline is set, the result is null, never an empty list.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Reads a parameterless property by name through reflection.
    /// </summary>
    private static object? Late(object target, string member) =>
        target.GetType().InvokeMember(member, System.Reflection.BindingFlags.GetProperty, null, target, null);

    /// <summary>
    /// Notes flattened to one line and cut to the first 120 characters.
    /// Null when there are no notes.
    /// </summary>
    public static string? NotesPreview(string? notes)
    {
        if (notes == null) return null;
        // Every line-ending form, not only "\n", is turned into a space. Trimming comes before the
        // length check, so edge spaces do not use up the 120 characters.
        string oneLine = notes.ReplaceLineEndings(" ").Trim();
        // A 300-character note keeps characters 0 to 119. A note of exactly 120 characters is
        // returned whole.
        return oneLine.Length <= 120 ? oneLine : oneLine[..120];
    }

    /// <summary>One task's non-empty TextN values for the requested indices, or null when none are requested.</summary>
    private static IReadOnlyList<TextFieldValue>? ReadCustomText(Task task, HashSet<int> indices)
    {
        // Null means no index was requested. An empty list means indices were requested but none
        // had a value.
        if (indices.Count == 0) return null;

        var list = new List<TextFieldValue>();
        // HashSet order is not defined, so indices are sorted to give a stable ascending order,
        // for example {7, 2} is read as 2 then 7.
        foreach (int idx in indices.Order())
        {
            string? v = TaskFields.GetText(task, idx);
            if (v != null) list.Add(new TextFieldValue { Index = idx, Value = v });
        }

        return list;
    }

    /// <summary>One task's set FlagN values for the requested indices, or null when none are requested.</summary>
    private static IReadOnlyList<FlagFieldValue>? ReadCustomFlags(Task task, HashSet<int> indices)
    {
        if (indices.Count == 0) return null;

        var list = new List<FlagFieldValue>();
        foreach (int idx in indices.Order())
        {
            if (TaskFields.GetFlag(task, idx) is { } v)
                list.Add(new FlagFieldValue { Index = idx, Value = v });
        }

        return list;
    }

    /// <summary>One task's non-empty NumberN values for the requested indices, or null when none are requested.</summary>
    private static IReadOnlyList<NumberFieldValue>? ReadCustomNumbers(Task task, HashSet<int> indices)
    {
        if (indices.Count == 0) return null;

        var list = new List<NumberFieldValue>();
        foreach (int idx in indices.Order())
        {
            if (TaskFields.GetNumber(task, idx) is { } v)
                list.Add(new NumberFieldValue { Index = idx, Value = v });
        }

        return list;
    }

    /// <summary>One task's non-empty DateN values for the requested indices, or null when none are requested.</summary>
    private static IReadOnlyList<DateFieldValue>? ReadCustomDates(Task task, HashSet<int> indices)
    {
        if (indices.Count == 0) return null;

        var list = new List<DateFieldValue>();
        foreach (int idx in indices.Order())
        {
            if (TaskFields.GetDate(task, idx) is { } v)
                list.Add(new DateFieldValue { Index = idx, Value = v });
        }

        return list;
    }


    /// <summary>
    /// The resource display names assigned to <paramref name="task"/>, read
    /// from each assignment's ResourceName. Best-effort per assignment (an
    /// unreadable assignment is skipped); a failure reading the assignment
    /// collection itself propagates to the caller.
    /// </summary>
    private static List<string> ReadAssignmentResourceNames(Task task)
    {
        var names = new List<string>();

        if (task.Assignments == null) return names;

        foreach (Assignment a in task.Assignments)
        {
            if (a == null) continue;
            try
            {
                string? name = a.ResourceName;
                // Names are trimmed and blanks dropped. Duplicates are kept in assignment order.
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch { /* unreadable assignment — skip, keep the task's other assignments */ }
        }

        return names;
    }

    // ---- safe property helpers -------------------------------------------
    // One bad field must never wipe a whole task's row, so every projection
    // goes through these: a failed read yields the fallback. Server-gone
    // still propagates — that's the connection dying, and callers must see it.

    /// <summary>
    /// Runs a read, returning <paramref name="fallback"/> on any failure
    /// instead of propagating. Server-gone COM errors still propagate.
    /// </summary>
    internal static T Safe<T>(Func<T> read, T fallback)
    {
        // Every exception except server-gone falls back. This includes non-COM errors such as an
        // invalid cast inside the lambda.
        try { return read(); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return fallback; }
    }

    /// <summary>
    /// Runs a value-type read, returning null on any failure. Server-gone COM
    /// errors still propagate.
    /// </summary>
    internal static T? SafeStruct<T>(Func<T> read) where T : struct
    {
        try { return read(); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// A date read as DateTime?: a value that is not a date, is
    /// DateTime.MinValue or lies before 1900 comes back as null.
    /// </summary>
    internal static DateTime? SafeDate(Func<object?> read)
    {
        try
        {
            var d = read();
            // A value whose runtime type is not DateTime returns null, even if it could be parsed
            // as a date. 1 January 1900 passes, while 31 December 1899 returns null.
            if (d is DateTime dt && dt != DateTime.MinValue && dt.Year >= 1900)
                return dt;
            return null;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// A read as trimmed text via the value's ToString: null when the value
    /// is missing, blank or fails to read.
    /// </summary>
    internal static string? SafeText(Func<object?> read)
    {
        try
        {
            // Any non-string value is turned into text through ToString, so a number read this way
            // comes back in its formatted form. A value made only of whitespace counts as missing.
            string? s = read()?.ToString();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }
    }

}
