using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using ComMessageFilter = Belnotro.Connector.Msp.ComMessageFilter;
using Task = Microsoft.Office.Interop.MSProject.Task;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Reads assignment rows for tasks or resources. Task-side reads enumerate
/// <c>Task.Assignments</c>; resource-side reads enumerate
/// <c>Resource.Assignments</c>.
/// </summary>
internal sealed class AssignmentsQueryHandler : VerbHandler<AssignmentsQueryPayload, AssignmentsQueryResult>
{
    protected override AssignmentsQueryResult Run(MspSession session, AssignmentsQueryPayload payload)
    {
        bool byTask = payload.TaskUids is { Count: > 0 };
        bool byResource = payload.ResourceUids is { Count: > 0 };
        // Rejected when both are set or neither is (null and empty count as unset).
        if (byTask == byResource)
            throw new VerbException("bad-payload", "Provide exactly one of taskUids or resourceUids (non-empty).");

        var project = session.RequireProject();
        var list = new List<AssignmentDto>();
        if (byTask)
        {
            // Distinct keeps a repeated uid from reading the same rows twice.
            foreach (int uid in payload.TaskUids!.Distinct())
            {
                var task = TryByUid(() => project.Tasks[uid]);
                // A uid that cannot be looked up is logged and skipped instead of failing the
                // whole query.
                if (task == null)
                {
                    session.LogMessage($"assignments: task uid {uid} not found - skipped.");
                    continue;
                }
                Collect(ProjectDataReader.Safe(() => task.Assignments, null), list);
            }
        }
        else
        {
            foreach (int uid in payload.ResourceUids!.Distinct())
            {
                var resource = TryByUid(() => project.Resources[uid]);
                if (resource == null)
                {
                    session.LogMessage($"assignments: resource uid {uid} not found - skipped.");
                    continue;
                }
                Collect(ProjectDataReader.Safe(() => resource.Assignments, null), list);
            }
        }
        return new AssignmentsQueryResult { Assignments = list };
    }

    private static T? TryByUid<T>(Func<T> lookup) where T : class
    {
        // Any failure other than a dead server becomes null.
        try { return lookup(); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }   // MSP answers "not found" with a polite COM error
    }

    private static void Collect(Assignments? source, List<AssignmentDto> into)
    {
        if (source == null) return;
        foreach (Assignment? a in source)
        {
            if (a == null) continue;
            var dto = ReadAssignment(a);
            // Rows that ReadAssignment could not read are dropped, not added as placeholders.
            if (dto != null) into.Add(dto);
        }
    }

    /// <summary>
    /// Work periods of an assignment: the owning task's SplitParts intersected
    /// with the assignment's own Start→Finish window; the work is proportioned
    /// to each segment's working time and normalised. Null periods when there
    /// is no work or no window; otherwise the task's start and finish too.
    /// </summary>
    private static (IReadOnlyList<WorkPeriod>? Periods, DateTime? Min, DateTime? Max) PeriodsOf(
        Assignment assignment, int work)
    {
        if (work <= 0)
            return (null, null, null);   // no effort -> no placement to know

        Task task = assignment.Task;
        var taskMin = Convert.ToDateTime(task.Start);
        var taskMax = Convert.ToDateTime(task.Finish);
        var extLo = Convert.ToDateTime(assignment.Start);
        var extHi = Convert.ToDateTime(assignment.Finish);
        // An empty or inverted window yields no periods, but the task span is still returned.
        if (extHi <= extLo)
            return (null, taskMin, taskMax);

        var parts = new List<(DateTime Start, DateTime Finish)>();
        var sp = task.SplitParts;
        // Only more than one part counts as a split. Each part is clamped to the assignment
        // window, and parts that end up empty are dropped.
        if (sp != null && sp.Count > 1)
        {
            foreach (SplitPart p in sp)
            {
                var s = Convert.ToDateTime(p.Start);
                var f = Convert.ToDateTime(p.Finish);
                if (s < extLo) s = extLo;
                if (f > extHi) f = extHi;
                if (f > s) parts.Add((s, f));
            }
        }
        // If no part overlaps the window, the whole window is one period.
        if (parts.Count == 0)
            parts.Add((extLo, extHi));   // non-split task

        Application app = assignment.Application;
        // Working time per part comes from DateDifference; negative results are clamped to 0.
        var mins = parts
            .Select(p => Math.Max(0d, Convert.ToDouble(app.DateDifference(p.Start, p.Finish, Type.Missing))))
            .ToList();
        double total = mins.Sum();
        // Example: work 600 over parts of 240 and 480 gives 200 and 400. With zero total it is an
        // even integer split: 601 over 2 gives 300 each. Rounding can make the sum differ from
        // work.
        var raw = parts
            .Select((p, i) => new WorkPeriod(p.Start, p.Finish,
                total > 0 ? (int)Math.Round(work * mins[i] / total) : work / parts.Count))
            .ToList();
        var normalised = WorkPeriodRules.Normalise(raw, taskMin, taskMax);
        return (normalised, taskMin, taskMax);
    }

    /// <summary>
    /// Build one assignment DTO from a live MSP assignment; null when the
    /// per-item interop faults (one bad assignment must not void the array),
    /// but a dead server always propagates.
    /// </summary>
    internal static AssignmentDto? ReadAssignment(Assignment assignment)
    {
        try
        {
            // Unreadable work reads as 0, which gives no periods.
            var work = ProjectDataReader.Safe(() => (int)Math.Round(Convert.ToDouble(assignment.Work)), 0);
            // A failure while building periods falls back to all nulls and keeps the row.
            var (periods, periodsMin, periodsMax) = ProjectDataReader.Safe(
                () => PeriodsOf(assignment, work),
                ((IReadOnlyList<WorkPeriod>?)null, (DateTime?)null, (DateTime?)null));
            return new AssignmentDto
            {
                AssignmentUid = assignment.UniqueID,
                TaskUid = assignment.TaskUniqueID,
                TaskName = ProjectDataReader.SafeText(() => assignment.TaskName) ?? "",
                ResourceUid = assignment.ResourceUniqueID,
                ResourceName = ProjectDataReader.SafeText(() => assignment.ResourceName) ?? "",
                UnitsPercent = ProjectDataReader.Safe(() => UnitsScale.ToPercent(Convert.ToDouble(assignment.Units)), 0d),
                WorkMinutes = work,
                // Task span only when the periods were read.
                WorkPeriods = periods,
                PeriodsTaskStart = periods == null ? null : periodsMin,
                PeriodsTaskFinish = periods == null ? null : periodsMax,
            };
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }   // one unreadable assignment drops that row
    }
}
