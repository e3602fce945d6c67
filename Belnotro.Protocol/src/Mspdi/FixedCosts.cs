using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

/// <summary>
/// Folds each MS Project fixed cost into the plan as an internal cost resource with a
/// single cost-only assignment — its dollars ride along, its units stay zero. MSPDI keeps
/// fixed costs on the task, but in belnotro a task cannot carry dollars without a resource to
/// hold them: the task total comes from assignments, and the P6 writer — meant to round-trip
/// with this one — puts cost rows on resources alone. (Resources and assignments exist to
/// hold cost, not only labor.)
///
/// The task's own <c>FixedCost</c> is cleared on the result so the dollars are not counted
/// twice once the assignment exists.
///
/// XER has no slot for transient artifacts, so P6 import does not call this. <c>live</c>
/// marks the fixed-cost resources with the task they came from, so the writer can tell them
/// apart from ordinary cost resources.
/// </summary>
public static class FixedCosts
{
    /// <summary>Name clash is resolved by deduping; this just affixes the note that the line is synthetic.</summary>
    public const string Suffix = " — fixed cost";

    public static MspdiDocument Fold(MspdiDocument doc)
    {
        var folded = Fold(doc.Tasks, doc.Resources, doc.Assignments, live: false);
        // With nothing to fold, the same document comes back, so ResourceCount is recomputed only
        // when resources were added.
        if (folded is null) return doc;
        var (tasks, resources, assignments) = folded.Value;
        return doc with
        {
            Tasks = tasks,
            Resources = resources,
            Assignments = assignments,
            Project = doc.Project with { ResourceCount = resources.Count },
        };
    }

    /// <summary>Pure core, for the XER writer to reuse. Returns null when there is nothing to fold.</summary>
    public static (List<TaskDto> Tasks, List<ResourceDto> Resources, List<AssignmentDto> Assignments)?
        Fold(IReadOnlyList<TaskDto> tasks,
             IReadOnlyList<ResourceDto> resources,
             IReadOnlyList<AssignmentDto> assignments,
             bool live)
    {
        // Null and zero costs are both skipped, so a zero fixed cost gets no resource.
        var summaries = tasks.Where(t => t.FixedCost is not null and not 0).ToList();
        // A task with an accrual but no nonzero cost still gives a result, because its accrual has
        // to be cleared as well.
        if (summaries.Count == 0 && !tasks.Any(t => t.FixedCostAccrual is not null)) return null;

        var res = resources.ToList();
        var asg = assignments.ToList();
        var taken = res.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // New ids continue past the current maximum. For existing Uids 3 and 7 the first new one
        // is 8, and with no resources it is 1.
        var uid = res.Select(r => r.Uid).DefaultIfEmpty(0).Max() + 1;
        var id = res.Select(r => r.Id).DefaultIfEmpty(0).Max() + 1;
        var assignUid = asg.Select(a => a.AssignmentUid).DefaultIfEmpty(0).Max() + 1;

        foreach (var t in summaries)
        {
            // An unnamed task is named by its Uid, so task 12 gives "Task 12 — fixed cost".
            var name = string.IsNullOrEmpty(t.Name) ? "Task " + t.Uid : t.Name;
            string rname = name + Suffix;
            if (!taken.Add(rname)) // two fixed-cost tasks sharing a name
            {
                // On a clash the Uid is added, so a second "Pour" task with Uid 12 becomes "Pour
                // (#12) — fixed cost".
                rname = (string.IsNullOrEmpty(t.Name) ? "Task" : t.Name) + " (#" + t.Uid + ")" + Suffix;
                taken.Add(rname);
            }

            // MspFixedCostOf points back at the task on a live doc; on a file import it stays null.
            var r = new ResourceDto
            {
                Uid = uid++,
                Id = id++,
                Name = rname,
                Type = ResourceType.Cost,
                AccrueAt = t.FixedCostAccrual is "start" or "end" ? t.FixedCostAccrual : null,
                AssignmentCount = 1,
                MspFixedCostOf = live ? t.Uid : null,
            };
            res.Add(r);
            // The assignment points to the new resource by its Uid, so each fixed cost gets
            // exactly one resource and one assignment.
            asg.Add(new AssignmentDto
            {
                AssignmentUid = assignUid++,
                TaskUid = t.Uid,
                TaskName = t.Name,
                ResourceUid = r.Uid,
                ResourceName = rname,
                UnitsPercent = 0, // cost-only: dollars, no work
                WorkMinutes = 0,
                Cost = t.FixedCost,
            });
        }

        // Clear the original so the dollars are not counted twice.
        var bare = tasks.Select(t => t.FixedCost is not null || t.FixedCostAccrual is not null
                                     ? t with { FixedCost = null, FixedCostAccrual = null }
                                     : t)
                        .ToList();
        return (bare, res, asg);
    }
}
