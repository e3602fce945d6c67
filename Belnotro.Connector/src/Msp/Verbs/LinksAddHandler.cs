using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>links.add</c> — create dependencies, one per spec, in one undo scope. Specs whose tasks do not
/// resolve, and self-links, go to <c>failed</c>; an Add that the server refuses is reported in both
/// <c>rejected</c> and <c>failed</c>.
/// </summary>
internal sealed class LinksAddHandler : VerbHandler<LinksAddPayload, LinksAddResult>
{
    protected override LinksAddResult Run(MspSession session, LinksAddPayload payload)
    {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var rejected = new List<string>();
        var links = new List<ResolvedLink>();
        foreach (var spec in payload.Links)
        {
            var pred = WriteSupport.TryTask(project, spec.PredUid);
            if (pred is null)
            {
                failed.Add(WriteSupport.NotFoundError(spec.PredUid, "predecessor task"));
                continue;
            }

            var succ = WriteSupport.TryTask(project, spec.SuccUid);
            if (succ is null)
            {
                failed.Add(WriteSupport.NotFoundError(spec.SuccUid, "successor task"));
                continue;
            }

            // Checked only after both uids resolve, so a self-link on a missing uid reports
            // not-found rather than refused.
            if (spec.PredUid == spec.SuccUid)
            {
                failed.Add(new ItemError { Uid = spec.SuccUid, Code = "refused", Message = "predecessor and successor are the same task" });
                continue;
            }

            // Defaults: finish-to-start, zero lag, lag in working time.
            links.Add(new ResolvedLink(
                spec.PredUid, spec.SuccUid, pred, succ,
                spec.Type ?? LinkType.FS, spec.LagMinutes ?? 0, spec.LagElapsed ?? false));
        }

        int succeeded;
        // Only the Adds run inside the undo scope; specs that failed resolution never touch the
        // plan.
        using (WriteSupport.OpenScope(session, payload.UndoLabel))
            succeeded = AddLinks(links, failed, rejected);

        return new LinksAddResult
        {
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            Rejected = WriteSupport.OrNull(rejected),
        };
    }

    /// <summary>
    /// Lag text for <c>TaskDependency.Add</c>. Calendar lags (<paramref name="elapsed"/> false) are
    /// rendered with the owning project's hours per day; fall back to <c>480</c> minutes per day when
    /// the day length cannot be read. Elapsed lags (24 h/day) map directly.
    /// </summary>
    internal static string LagText(int lagMinutes, Task task, bool elapsed = false)
    {
        if (elapsed)
        {
            // An elapsed day is 1440 minutes: 2880 gives "2ed", 120 gives "2eh", 90 gives "90em".
            return lagMinutes % 1440 == 0 ? FormattableString.Invariant($"{lagMinutes / 1440}ed")
                 : lagMinutes % 60 == 0 ? FormattableString.Invariant($"{lagMinutes / 60}eh")
                 : FormattableString.Invariant($"{lagMinutes}em");
        }

        var minutesPerDay = 480;
        try
        {
            // The floor of 60 keeps the divisor non-zero. With 7.5 hours per day the day is 450
            // minutes, so 900 gives "2d" and 480 gives "8h".
            minutesPerDay = Math.Max(60, (int)Math.Round(
                Convert.ToDouble(((Project)task.Parent).HoursPerDay) * 60));
        }
        catch
        {
            // No calendar context readable (or COM edge case): keep the connector default day.
        }

        // C# remainder keeps the dividend's sign, so negative lags also use the largest whole
        // unit, e.g. -480 gives "-1d" on an 8-hour day.
        return lagMinutes % minutesPerDay == 0 ? FormattableString.Invariant($"{lagMinutes / minutesPerDay}d")
             : lagMinutes % 60 == 0 ? FormattableString.Invariant($"{lagMinutes / 60}h")
             : FormattableString.Invariant($"{lagMinutes}m");
    }

    /// <summary>
    /// Shared `TaskDependency.Add` loop: lag text for non-zero lag, plain two-argument Add
    /// for zero. An Add that throws is recorded in <paramref name="rejected"/> and as
    /// <c>com-error</c> in <paramref name="failed"/>. Returns the number of links actually added.
    /// </summary>
    internal static int AddLinks(IEnumerable<ResolvedLink> links, List<ItemError> failed, List<string> rejected)
    {
        var addedCount = 0;
        foreach (var (predUid, succUid, pred, succ, type, lagMinutes, elapsed) in links)
        {
            try
            {
                if (lagMinutes != 0) succ.TaskDependencies.Add(pred, (PjTaskLinkType)(int)type, LagText(lagMinutes, succ, elapsed));
                else succ.TaskDependencies.Add(pred, (PjTaskLinkType)(int)type);
                addedCount++;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                // A lost server aborts the whole batch instead of being recorded against one link.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure costs only this link; the loop goes on with the rest.
                rejected.Add($"{predUid}->{succUid}: {ex.Message}");
                failed.Add(new ItemError { Uid = succUid, Code = "com-error", Message = $"link {predUid}->{succUid}: {ex.Message}" });
            }
        }

        return addedCount;
    }

    // --- Types ---

    /// <summary>A resolved link request — both tasks present.</summary>
    internal sealed record ResolvedLink(
        int PredUid,
        int SuccUid,
        Task Pred,
        Task Succ,
        LinkType Type,
        int LagMinutes,
        bool LagElapsed = false);
}
