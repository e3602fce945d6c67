/*
 * Levels or clears resource leveling in a Microsoft Project document through COM, and reports
 * which task starts moved as a result. Run first snapshots the start of every non-summary task,
 * keyed by UniqueID. It then validates the payload, opens a write scope and, for a partial run,
 * selects the target rows. Next it either clears leveling, or reads the current options into
 * Settings, applies the payload's options, levels, and restores the options in a finally block.
 * Moved diffs the live starts against the snapshot. Set turns a failed option write into a
 * warning, while Com turns a failed leveling call into a VerbException; both let a server-gone
 * COMException through unchanged.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using Application = Microsoft.Office.Interop.MSProject.Application;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Levels resources in the open project, either the whole project or the
/// given tasks. The caller's leveling options are applied for the run and
/// the previous options are put back afterwards, whether or not leveling
/// succeeded. The result lists the tasks whose start moved. With
/// <c>Clear</c> set, existing leveling is cleared instead.
/// </summary>
internal sealed class ResourcesLevelHandler : VerbHandler<ResourcesLevelPayload, ResourcesLevelResult>
{
    protected override ResourcesLevelResult Run(MspSession session, ResourcesLevelPayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        var warnings = new List<string>();

        // Start dates before leveling, to report what moved. Tasks that
        // cannot be read are left out of the snapshot.
        var before = new Dictionary<int, DateTime?>();
        // The COM task collection can yield null entries for blank rows, so each element is typed
        // nullable and checked.
        foreach (Task? t in project.Tasks)
        {
            if (t is null) continue;
            try
            {
                if ((bool)t.Summary) continue;
                // A start read as null here is still stored. Moved later computes it as a zero
                // delay, so that task is never reported as moved.
                before[t.UniqueID] = ProjectDataReader.SafeDate(() => (object?)t.Start);
            }
            catch
            {
            }
        }

        // The snapshot is already taken, but no write scope is open yet, so a refusal here changes
        // nothing in the project.
        if (payload.Goal != null)
            throw new VerbException("refused",
                "only belnotro schedules take a levelling goal; MS Project levels each resource against its Max Units");

        // Null or empty Uids both mean the whole project; for example Uids = [] levels everything.
        bool whole = payload.Uids is not { Count: > 0 };

        // Disposed when Run exits, whether through the clear branch, the normal return or an
        // exception.
        using var scope = WriteSupport.OpenScope(session, payload.UndoLabel);

        // This can throw "refused" after the scope is open, when none of the uids resolve.
        if (!whole) SelectScope(app, project, payload.Uids!, warnings);

        if (payload.Clear == true)
        {
            // The clear branch never touches the leveling options, so there is nothing to restore.
            // Clearing can pull starts earlier, which shows up as negative delays.
            Com(() => app.LevelingClear(whole), "clear leveling");
            session.LogMessage($"leveling: cleared ({(whole ? "whole project" : $"{payload.Uids!.Count} task(s)")}).");
            return new ResourcesLevelResult
            {
                Cleared = true,
                WholeProject = whole,
                Moved = Moved(project, before),
                Warnings = warnings.Count > 0 ? warnings : null,
            };
        }

        // Read sits outside the try block: if it throws, no option has been changed yet and the
        // exception propagates.
        var saved = Settings.Read(app, project);
        try
        {
            // Option failures inside Apply only add warnings. A failure in LevelNow throws, but
            // the finally block still restores the options.
            Apply(app, project, payload, warnings);
            Com(() => app.LevelNow(whole), "level");
        }
        finally
        {
            // Restore always: the leveling options outlive this request.
            saved.Restore(app, project, warnings);
        }

        // Computed after the restore. The logged count is the capped list size, so at most 50.
        var moved = Moved(project, before);
        session.LogMessage(
            $"leveling: {(whole ? "whole project" : $"{payload.Uids!.Count} task(s)")}, {moved?.Count ?? 0} start(s) moved.");
        return new ResourcesLevelResult
        {
            Cleared = false,
            WholeProject = whole,
            Moved = moved,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }

    private static void Apply(Application app, Project project, ResourcesLevelPayload p, List<string> warnings)
    {
        // Each omitted option takes a fixed default rather than keeping the live value; for
        // example, an omitted WithinSlack sets it to true.
        Set(() => app.LevelWithinSlack = p.WithinSlack ?? true, "level within slack", warnings);

        // The match is exact and case-sensitive, so "Priority" or any unknown string falls back to
        // standard order.
        Set(() => app.LevelOrder = (p.Order ?? "standard") switch
        {
            "priority" => PjLevelOrder.pjLevelPriority,
            "id" => PjLevelOrder.pjLevelID,
            _ => PjLevelOrder.pjLevelStandard,
        }, "leveling order", warnings);

        Set(() => app.LevelPeriodBasis = (p.Basis ?? "day") switch
        {
            "minute" => PjLevelPeriodBasis.pjMinuteByMinute,
            "hour" => PjLevelPeriodBasis.pjHourByHour,
            "week" => PjLevelPeriodBasis.pjWeekByWeek,
            "month" => PjLevelPeriodBasis.pjMonthByMonth,
            _ => PjLevelPeriodBasis.pjDayByDay,
        }, "leveling basis", warnings);

        Set(() => app.LevelingCanSplit = p.CanSplit ?? false, "leveling can split", warnings);
        Set(() => app.AutoClearLeveling = p.ClearFirst ?? true, "clear leveling first", warnings);
        Set(() => app.LevelFreeformTasks = p.Manual ?? false, "level manually scheduled tasks", warnings);

        // Giving either bound switches to a date range, and the missing bound takes the project's
        // own limit. For example, From = 1 March with To omitted levels from 1 March to
        // ProjectFinish.
        bool ranged = p.From.HasValue || p.To.HasValue;
        Set(() => project.LevelEntireProject = !ranged, "leveling range", warnings);
        if (ranged)
        {
            Set(() => project.LevelFromDate = p.From is { } f ? (object)f : project.ProjectStart, "leveling from", warnings);
            Set(() => project.LevelToDate = p.To is { } t ? (object)t : project.ProjectFinish, "leveling to", warnings);
        }
    }

    private static void SelectScope(Application app, Project project, IReadOnlyList<int> uids, List<string> warnings)
    {
        var ids = new List<int>();
        foreach (var uid in uids)
        {
            // Unknown uids are skipped with a warning. Duplicate uids are not removed, so the same
            // row can be selected twice.
            var task = WriteSupport.TryTask(project, uid);
            if (task is null)
            {
                warnings.Add($"uid {uid}: not found — skipped");
                continue;
            }

            ids.Add(task.ID);
        }

        if (ids.Count == 0)
            throw new VerbException("refused", "none of the given uids exist");

        // Leveling runs over the selected rows when not leveling the whole
        // project. IDs, not the caller's uids: SelectRow takes the ID
        // column value.
        ids.Sort();

        // Add is false on the first call, so it replaces any existing selection; later calls
        // extend it.
        for (int i = 0; i < ids.Count; i++)
            app.SelectRow(ids[i], false, Type.Missing, Type.Missing, i > 0);
    }

    /// <summary>
    /// Per-option tolerance: an option that cannot be set becomes a
    /// warning. A COM failure meaning the server is gone still aborts the
    /// whole request.
    /// </summary>
    private static void Set(Action set, string what, List<string> warnings)
    {
        try
        {
            set();
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            // Rethrown as is, so a lost Project instance aborts the request instead of being
            // hidden as a warning.
            throw;
        }
        catch (Exception ex)
        {
            // Only the first line of the COM message is kept, which keeps each warning on one
            // line.
            warnings.Add($"leveling option {what}: {ex.Message.Split('\n')[0]}");
        }
    }

    private static void Com(Func<bool> call, string what)
    {
        try
        {
            // The bool result of the interop call is ignored; only an exception counts as failure.
            call();
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new VerbException("connector-error",
                $"{what} failed: {ex.Message} (leveling needs a task view active)");
        }
    }

    /// <summary>Tasks whose start moved, relative to the pre-level
    /// snapshot. Summary tasks are skipped — the leaves carry it.
    /// Signed minutes: positive is a later start. Bounded to 50 entries;
    /// null when nothing moved.</summary>
    private static List<LeveledTask>? Moved(Project project, Dictionary<int, DateTime?> before)
    {
        List<LeveledTask>? moved = null;
        foreach (Task? t in project.Tasks)
        {
            if (t is null) continue;
            bool summary;
            int uid;
            // A task whose Summary or UniqueID cannot be read is skipped, not reported.
            try { summary = (bool)t.Summary; uid = t.UniqueID; }
            catch { continue; }
            if (summary) continue;

            if (!before.TryGetValue(uid, out DateTime? was)) continue;
            DateTime? now = ProjectDataReader.SafeDate(() => (object?)t.Start);
            // A start that has become unreadable is not reported, even if the task previously had
            // one.
            if (was == now || now is null) continue;

            // For example, a start of 08:00 that becomes 10:30 gives 150. A shift of 20 seconds
            // rounds to 0 and is dropped on the next line.
            var delay = (int)Math.Round((now.Value - (was ?? now.Value)).TotalMinutes);
            if (delay == 0) continue;

            moved ??= [];
            moved.Add(new LeveledTask
            {
                Uid = uid,
                Name = ProjectDataReader.Safe(() => (string?)t.Name, "") ?? "",
                DelayMinutes = delay,
                Start = now,
            });
            // Stops the scan itself, not just the list, so tasks later in the collection are never
            // examined.
            if (moved.Count >= 50) break;
        }

        return moved?.Count > 0 ? moved : null;
    }

    /// <summary>
    /// The leveling options Apply changes, captured from the live values
    /// before leveling and put back afterwards.
    /// </summary>
    private sealed record Settings(
        bool WithinSlack,
        PjLevelOrder Order,
        PjLevelPeriodBasis Basis,
        bool CanSplit,
        bool AutoClear,
        bool Freeform,
        bool EntireProject,
        object? From,
        object? To)
    {
        /// <summary>
        /// The dates are kept as raw COM objects so they can be written back unchanged.
        /// </summary>
        public static Settings Read(Application app, Project project) => new(
            app.LevelWithinSlack,
            app.LevelOrder,
            app.LevelPeriodBasis,
            app.LevelingCanSplit,
            app.AutoClearLeveling,
            app.LevelFreeformTasks,
            project.LevelEntireProject,
            project.LevelFromDate,
            project.LevelToDate);

        public void Restore(Application app, Project project, List<string> warnings)
        {
            // Each write goes through Set, so one failure becomes a warning and the remaining
            // options are still restored.
            ResourcesLevelHandler.Set(() => app.LevelWithinSlack = WithinSlack, "level within slack", warnings);
            ResourcesLevelHandler.Set(() => app.LevelOrder = Order, "leveling order", warnings);
            ResourcesLevelHandler.Set(() => app.LevelPeriodBasis = Basis, "leveling basis", warnings);
            ResourcesLevelHandler.Set(() => app.LevelingCanSplit = CanSplit, "leveling can split", warnings);
            ResourcesLevelHandler.Set(() => app.AutoClearLeveling = AutoClear, "clear leveling first", warnings);
            ResourcesLevelHandler.Set(() => app.LevelFreeformTasks = Freeform, "level manually scheduled tasks", warnings);
            ResourcesLevelHandler.Set(() => project.LevelEntireProject = EntireProject, "leveling range", warnings);
            // If the saved range was the whole project, the from and to dates written by Apply are
            // left in place.
            if (!EntireProject)
            {
                ResourcesLevelHandler.Set(() => project.LevelFromDate = From, "leveling from", warnings);
                ResourcesLevelHandler.Set(() => project.LevelToDate = To, "leveling to", warnings);
            }
        }
    }
}
