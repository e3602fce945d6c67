using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

/// <summary>
/// What happens to a file the moment it is opened, before a single formula reads it.
/// A task reported complete but short of a hundred percent is <i>held</i> finished, a line kept on a
/// summary is handed down to a fresh task under it, and a line that <i>claims</i> spend on a
/// task not yet begun is taken at its word — the project's status date stamps the cost on.
///
/// The last two are skipped for a file remembered from a screen (<c>stored: true</c>).
/// </summary>
public static class Intake
{
    /// <summary>
    /// Gives what each task's lines come to, keyed by task Uid.
    /// </summary>
    public delegate IReadOnlyDictionary<int, Money> Pricer(MspdiDocument doc);

    /// <summary>The document as it is read, and what was changed on the way in.</summary>
    public sealed record Result(MspdiDocument Doc, IReadOnlyList<string> Notes);

    /// <summary>What a task's lines come to: spent so far, at completion, and the budget where there is one.</summary>
    public sealed record Money(double Actual, double AtCompletion, double? Budget);

    /// <summary>Added to a summary's name when its own lines move onto a new task under it.</summary>
    public const string OwnLinesSuffix = " — own costs";

    /// <summary>
    /// Every step a file goes through on the way in, in order, with a note for each change made.
    /// </summary>
    public static Result Apply(MspdiDocument doc, Pricer price, bool stored = false)
    {
        var notes = new List<string>();
        // Closed runs before lines leave summaries, so only tasks already in the file are held
        // finished. ClaimsStamped runs after, so it sees lines where they finally sit, including
        // the expenses made for new tasks.
        doc = FixedCosts.Fold(doc);
        doc = Closed(doc, notes);
        if (!stored)
        {
            doc = LinesOffSummaries(doc, notes, price);
            doc = ClaimsStamped(doc, notes);
        }
        if (!stored) Unreadable(doc, notes);
        return new Result(doc, notes);
    }

    /// <summary>
    /// Notes the figures of a file that are read as something other than what they say: a negative
    /// duration, an actual finish before the actual start, a negative remaining duration, and a
    /// file with no date at all.
    /// </summary>
    static void Unreadable(MspdiDocument doc, List<string> notes)
    {
        // Summaries roll up their children, so only leaf tasks are checked.
        var tasks = doc.Tasks.Where(t => !t.Summary).ToList();
        // Lists up to five Uids, with an ellipsis when there are more.
        static string Some(IEnumerable<TaskDto> ts) =>
            string.Join(", ", ts.Take(5).Select(t => $"#{t.Uid}")) + (ts.Count() > 5 ? ", …" : "");

        var negative = tasks.Where(t => t.DurationMinutes < 0).ToList();
        if (negative.Count > 0)
            notes.Add(
                $"{negative.Count} task(s) carry a negative duration, scheduled as none ({Some(negative)})");
        var orderedBackwards = tasks
            .Where(t => t.ActualStart is { } a && t.ActualFinish is { } f && f < a).ToList();
        if (orderedBackwards.Count > 0)
            notes.Add($"{orderedBackwards.Count} task(s) finish before they start " +
                      $"(an actual finish before the actual start), read as finishing at their start ({Some(orderedBackwards)})");
        // A finished task's remaining duration is not read, so only unfinished ones are reported.
        var negativeRemaining = tasks
            .Where(t => t.ActualFinish is null && t.RemainingDurationMinutes < 0).ToList();
        if (negativeRemaining.Count > 0)
            notes.Add($"{negativeRemaining.Count} task(s) carry a negative remaining duration, " +
                      $"read as none ({Some(negativeRemaining)})");

        // Any task date, summaries included, is enough to place the schedule.
        if (doc.Project.ProjectStart is null &&
            !doc.Tasks.Any(t => t.Start is not null))
            notes.Add("the file gives no project start and no task a date: the schedule starts today");
    }

    /// <summary>
    /// A status date on the file — "Status Date" where the exporter wrote one, else "Current Date" — is
    /// the file's statement about now. An expense or material line that claims actual spend on a task
    /// not begun, and planned no earlier than that date, is recorded as spent on that date.
    /// </summary>
    static MspdiDocument ClaimsStamped(MspdiDocument doc, List<string> notes)
    {
        // Status date first, then current date. A file with neither is left as it is.
        if ((doc.Project.StatusDate ?? doc.Project.CurrentDate) is not { } seen)
            return doc;
        // ToDictionary throws on a repeated Uid, so duplicate resource or task Uids fail the
        // import here.
        var kinds = doc.Resources.ToDictionary(r => r.Uid, r => (r.Type, r.AccrueAt));
        var tasks = doc.Tasks.ToDictionary(t => t.Uid);
        int stamped = 0;
        var assignments = doc.Assignments.Select(a =>
        {
            // A line that claims money and sits on a task not begun, planned to spend it only
            // after the status date the file itself declares: the money goes on that date.
            if (a.DoneParts is { Count: > 0 } || !kinds.TryGetValue(a.ResourceUid, out var kind)
                || kind.Type == ResourceType.Work || a.ActualCost is not > 0
                || !tasks.TryGetValue(a.TaskUid, out var t) || t.ActualStart is not null
                || t.PercentComplete is > 0
                || ((a.AccrueAt ?? kind.AccrueAt) == "end" ? t.Finish : t.Start) is { } when
                && when < seen)
                return a;
            // Reaching here means the line is undone and not an effort line. It claims cost above
            // zero on a known task with no actual start and no progress. Its accrual date, the
            // finish for "end" and the start otherwise, is missing or not before the status date.
            stamped++;
            // The whole actual cost goes into a single part that starts and finishes on the status
            // date.
            return a with
            {
                DoneParts = [new LinePartDto { Start = seen, Finish = seen, Cost = a.ActualCost, Source = "file" }],
            };
        }).ToList();
        if (stamped == 0)
            return doc;
        notes.Add($"{Count(stamped, "expense or material line")} carried spend on tasks not begun and planned after " +
                  $"the file's status date: recorded at {seen:yyyy-MM-dd}, where the file saw it.");
        return doc with { Assignments = assignments };
    }

    /// <summary>A task with an actual finish but under 100% complete is held as finished: its percentages
    /// go to a hundred, its remaining duration to nothing, and what was left on its lines, bar
    /// expense lines, counts as done.</summary>
    static MspdiDocument Closed(MspdiDocument doc, List<string> notes)
    {
        if (!doc.Tasks.Any(Held)) return doc;

        var held = doc.Tasks.Where(Held).ToList();
        var of = held.Select(t => t.Uid).ToHashSet();
        // Lines of cost resources keep their figures untouched.
        var expenses = doc.Resources.Where(r => r.Type == ResourceType.Cost).Select(r => r.Uid).ToHashSet();

        var assignments = doc.Assignments.Select(a =>
            // Never touch an expense's lines.
            of.Contains(a.TaskUid) && !expenses.Contains(a.ResourceUid) ? DoneShare(a) : a).ToList();
        // DoneShare returns the same instance when nothing is left, so a changed reference marks a
        // line that moved. Counting by index relies on Select keeping order and length.
        int moved = assignments.Where((a, i) => !ReferenceEquals(a, doc.Assignments[i])).Count();

        notes.Add(
            $"{Count(held.Count, "task")} with an actual finish {(held.Count == 1 ? "was" : "were")} " +
            $"under 100% complete and {(held.Count == 1 ? "is" : "are")} read as finished: {Names(held)}." +
            (moved == 0 ? "" : $" What was still to go on {Count(moved, "line")} of " +
                (held.Count == 1 ? "it" : "them") + " counts as done."));

        // Work percentage and remaining duration are set only where the file had them, so no value
        // is invented.
        return doc with
        {
            Tasks = doc.Tasks.Select(t => !Held(t) ? t : t with
            {
                PercentComplete = 100,
                PercentWorkComplete = t.PercentWorkComplete is not null ? 100 : null,
                RemainingDurationMinutes = t.RemainingDurationMinutes is not null ? 0 : null,
            }).ToList(),
            Assignments = moved == 0 ? doc.Assignments : assignments,
        };
    }

    /// <summary>A task, not a summary, with an actual finish and under 100% complete.</summary>
    internal static bool Held(TaskDto t) => !t.Summary && t.ActualFinish is not null && (t.PercentComplete ?? 0) < 100;

    /// <summary>Moves whatever is left on a line to what the file says it has <i>done</i>, so that once
    /// the task is held finished and carries no remaining duration of its own, the line carries no
    /// remaining work either. Nothing where there is nothing left to move: a line already at 100%, or
    /// one the file gave no actual for.</summary>
    internal static AssignmentDto DoneShare(AssignmentDto a)
    {
        // Remaining work wins where the file gives it. Otherwise planned less actual, never below
        // zero. With no actual at all nothing moves. Example: work 480 and actual 300 with no
        // remaining leaves 180, and actual becomes 480.
        var left = a.RemainingWorkMinutes ?? (a.ActualWorkMinutes is { } done ? Math.Max(0, a.WorkMinutes - done) : 0);
        if (left <= 0) return a;
        return a with
        {
            ActualWorkMinutes = (a.ActualWorkMinutes ?? 0) + left,
            RemainingWorkMinutes = 0,
        };
    }

    /// <summary>
    /// A summary under this tool's own rules carries no line of its own: a line kept on one — or on a
    /// task the outline puts others under — is moved onto a new task directly under it, of its own
    /// name with <see cref="OwnLinesSuffix"/>, over the summary's dates. A single expense line moves
    /// as it is; any other lines are priced into one expense on the new task.
    /// </summary>
    static MspdiDocument LinesOffSummaries(MspdiDocument doc, List<string> notes, Pricer price)
    {
        if (doc.Assignments.Count == 0) return doc;
        var lines = doc.Assignments.ToLookup(a => a.TaskUid);
        var ordered = doc.Tasks.OrderBy(t => t.Id).ToList();
        var moving = new HashSet<int>();
        for (int i = 0; i < ordered.Count; i++)
        {
            // A task counts as a parent if flagged summary or if the next task by Id sits deeper.
            // A missing outline level counts as 1.
            bool parent = ordered[i].Summary ||
                i + 1 < ordered.Count && (ordered[i + 1].OutlineLevel ?? 1) > (ordered[i].OutlineLevel ?? 1);
            if (parent && lines[ordered[i].Uid].Any())
                moving.Add(ordered[i].Uid);
        }
        if (moving.Count == 0) return doc;
        // Reached only when something moves, so Tasks is not empty and Max cannot throw.
        int numbered = doc.Tasks.Max(t => t.Uid) + 1;
        var made = new List<TaskDto>(doc.Tasks.Count + moving.Count);
        var movedTo = new Dictionary<int, TaskDto>();
        var expense = doc.Resources.Where(x => x.Type == ResourceType.Cost).Select(x => x.Uid).ToHashSet();
        var toPrice = new List<TaskDto>();
        for (int n = 0; n < ordered.Count; n++)
        {
            var p = ordered[n];
            // Each summary already passed pushes later Ids down by one. Example: summaries at Id 3
            // and 7 give the new tasks Ids 4 and 9, and the old 7 becomes 8.
            made.Add(p with { Id = p.Id + movedTo.Count });
            if (!moving.Contains(p.Uid)) continue;
            var owned = lines[p.Uid].ToList();
            // Only one expense line moves unchanged; any other set is priced into one expense.
            bool single = owned.Count == 1 && expense.Contains(owned[0].ResourceUid);
            int level = p.OutlineLevel ?? 1;
            // These are the direct children: the tasks that follow until the outline climbs back
            // to this level, keeping those exactly one level deeper.
            var under = ordered.Skip(n + 1).TakeWhile(x => (x.OutlineLevel ?? 1) > level)
                .Where(x => (x.OutlineLevel ?? 1) == level + 1).ToList();
            int percent = p.PercentComplete ?? 0;
            // The start-no-earlier-than constraint keeps the new task at the summary's start.
            // Progress stands in for missing actual dates: over 0% gives a start, 100% gives a
            // finish.
            var own = new TaskDto
            {
                Uid = numbered++, Id = p.Id + movedTo.Count + 1, Name = p.Name + OwnLinesSuffix,
                OutlineLevel = level + 1, ParentUid = p.Uid, Start = p.Start, Finish = p.Finish,
                DurationMinutes = p.DurationMinutes, Milestone = (p.DurationMinutes ?? 0) == 0,
                CalendarName = p.CalendarName,
                ConstraintType = p.Start is not null ? ConstraintType.StartNoEarlierThan : null, ConstraintDate = p.Start,
                PercentComplete = p.PercentComplete,
                ActualStart = p.ActualStart ?? (percent > 0 ? p.Start : null),
                ActualFinish = p.ActualFinish ?? (percent >= 100 ? p.Finish : null),
                Active = p.Active,
                Baselines = OwnBaselines(p, under, owned),
            };
            made.Add(own);
            movedTo[p.Uid] = own;
            if (!single)
                toPrice.Add(own);
            notes.Add($"\"{p.Name}\" is a summary and carried {Count(owned.Count, "line")} of its own (resources, materials or expenses): " +
                      (single
                          ? $"it is on a new task under it, \"{own.Name}\", over the summary's dates."
                          : $"what {(owned.Count == 1 ? "it comes" : "they come")} to is one expense on a new task under it, " +
                            $"\"{own.Name}\", over the summary's dates. {(owned.Count == 1 ? "Its" : "Their")} hours and quantities are not kept."));
        }

        var taken = doc with
        {
            Tasks = made,
            Assignments = doc.Assignments.Select(a => movedTo.TryGetValue(a.TaskUid, out var t) ? a with { TaskUid = t.Uid, TaskName = t.Name } : a).ToList(),
            Project = doc.Project with { TaskCount = made.Count },
        };
        // The pricer sees the lines already on the new tasks, so its keys are the new task Uids.
        return toPrice.Count != 0 ? OneExpenseEach(taken, toPrice, price) : taken;
    }

    /// <summary>
    /// Replaces the lines on each new task by one expense of what the pricer says they come to. An
    /// expense resource left on no other line goes with them.
    /// </summary>
    static MspdiDocument OneExpenseEach(MspdiDocument doc, IReadOnlyList<TaskDto> made, Pricer price)
    {
        var priced = price(doc);
        var of = made.Select(t => t.Uid).ToHashSet();
        var assignments = doc.Assignments.Where(a => !of.Contains(a.TaskUid)).ToList();
        var still = assignments.Select(a => a.ResourceUid).ToHashSet();
        // Only expense resources used on no remaining line are dropped. Work and material
        // resources stay even when left unused.
        var gone = doc.Assignments.Where(a => of.Contains(a.TaskUid) && !still.Contains(a.ResourceUid))
            .Select(a => a.ResourceUid).ToHashSet();
        var resources = doc.Resources.Where(r => r.Type != ResourceType.Cost || !gone.Contains(r.Uid)).ToList();
        var names = resources.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counted from all resources, removed ones included, so a new Uid never reuses a dropped
        // one.
        int resourceUid = doc.Resources.Select(r => r.Uid).DefaultIfEmpty(0).Max() + 1;
        int resourceId = doc.Resources.Select(r => r.Id).DefaultIfEmpty(0).Max() + 1;
        int assignmentUid = doc.Assignments.Select(a => a.AssignmentUid).DefaultIfEmpty(0).Max() + 1;
        foreach (var t in made)
        {
            // A task the pricer leaves out gets an expense of zero.
            var money = priced.GetValueOrDefault(t.Uid) ?? new Money(0, 0, null);
            var name = t.Name;
            // Names clash ignoring case; a clash gets the task Uid appended.
            if (!names.Add(name))
            {
                name = $"{t.Name} (#{t.Uid})";
                names.Add(name);
            }
            var res = new ResourceDto { Uid = resourceUid++, Id = resourceId++, Name = name, Type = ResourceType.Cost, AssignmentCount = 1 };
            resources.Add(res);
            // With no spend and no progress the actual cost stays empty rather than zero. Costs
            // are rounded to the cent, halves away from zero; the budget is not rounded.
            bool begun = money.Actual > 0 || (t.PercentComplete ?? 0) > 0;
            assignments.Add(new AssignmentDto
            {
                AssignmentUid = assignmentUid++, TaskUid = t.Uid, TaskName = t.Name,
                ResourceUid = res.Uid, ResourceName = name, UnitsPercent = 0, WorkMinutes = 0,
                Cost = Math.Round(money.AtCompletion, 2, MidpointRounding.AwayFromZero),
                ActualCost = begun ? Math.Round(money.Actual, 2, MidpointRounding.AwayFromZero) : null,
                ActualCostEntered = begun ? false : null,
                BudgetCost = money.Budget,
                BudgetEntered = money.Budget is not null ? true : null,
                Baselines = t.Baselines is { Count: > 0 } baselines
                    ? baselines.Select(b => new BaselineDto { Number = b.Number, Cost = b.Cost, Budget = b.Budget }).ToList()
                    : null,
            });
        }
        return doc with
        {
            Resources = resources,
            Assignments = assignments,
            Project = doc.Project with { ResourceCount = resources.Count },
        };
    }

    /// <summary>
    /// The new task's baselines: the summary's dates, and as cost and budget what the moved lines'
    /// own baselines say, or else what the summary's baseline holds beyond the tasks directly under it.
    /// </summary>
    static IReadOnlyList<BaselineDto>? OwnBaselines(TaskDto summary, IReadOnlyList<TaskDto> under, IReadOnlyList<AssignmentDto> own)
    {
        // A summary with no baselines gives the new task none.
        if (summary.Baselines is not { Count: > 0 } baselines) return null;
        return baselines.Select(b =>
        {
            // Baselines are matched by their number.
            BaselineDto? Same(IReadOnlyList<BaselineDto>? list) => list?.FirstOrDefault(x => x.Number == b.Number);
            var ofLines = own.Select(a => Same(a.Baselines)).OfType<BaselineDto>().ToList();
            var ofTasks = under.Select(t => Same(t.Baselines)).OfType<BaselineDto>().ToList();
            double? Part(Func<BaselineDto, double?> of)
            {
                // Without line baselines it takes the summary's figure less its direct children's,
                // floored at zero. Example: 1000 less 600 and 250 gives 150.
                if (ofLines.Count == 0)
                    return of(b) is { } whole
                        ? Math.Round(Math.Max(0d, whole - ofTasks.Sum(x => of(x) ?? 0)), 2, MidpointRounding.AwayFromZero)
                        : null;
                // Line baselines are summed; if none holds a value the part stays empty.
                return ofLines.Any(x => of(x).HasValue)
                    ? Math.Round(ofLines.Sum(x => of(x) ?? 0), 2, MidpointRounding.AwayFromZero)
                    : null;
            }
            return new BaselineDto
            {
                Number = b.Number, Start = b.Start, Finish = b.Finish, DurationMinutes = b.DurationMinutes,
                Cost = Part(x => x.Cost), Budget = Part(x => x.Budget),
            };
        }).ToList();
    }

    /// <summary>
    /// Plural by a plain "s": "1 line", "3 lines".
    /// </summary>
    static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";

    /// <summary>
    /// Up to five names; seven tasks read as five names "and 2 more".
    /// </summary>
    static string Names(IReadOnlyList<TaskDto> tasks) =>
        string.Join(", ", tasks.Take(5).Select(t => "\"" + t.Name + "\"")) +
        (tasks.Count > 5 ? $" and {tasks.Count - 5} more" : "");
}
