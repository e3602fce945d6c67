using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>links.chain</c> — server-side mass linking: chain consecutive uids in payload order.
/// Reuses the links.add add-with-lag path (the same <c>TaskDependency.Add</c> and the same
/// failure reporting → <c>rejected</c>).
/// </summary>
internal sealed class LinksChainHandler : VerbHandler<LinksChainPayload, LinksChainResult>
{
    protected override LinksChainResult Run(MspSession session, LinksChainPayload payload)
    {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var rejected = new List<string>();
        var skippedSummaries = new List<int>();
        var lagMinutes = payload.LagMinutes ?? 0;
        var type = payload.Type ?? LinkType.FS;
        var skipSummaries = payload.SkipSummaries ?? false;

        // Resolve the ordered chain: records that do not resolve drop out (not-found), the rest
        // keep payload order. Summaries optionally drop out too.
        var resolved = new List<(int Uid, Task Task)>();
        foreach (var uid in payload.OrderedUids)
        {
            var task = WriteSupport.TryTask(project, uid);
            if (task is null)
            {
                failed.Add(WriteSupport.NotFoundError(uid, "task"));
                continue;
            }

            // An unreadable Summary flag counts as false, so that task stays in the chain.
            if (skipSummaries && ProjectDataReader.Safe(() => Convert.ToBoolean(task.Summary), false))
            {
                skippedSummaries.Add(uid);
                continue;
            }

            resolved.Add((uid, task));
        }

        // Consecutive pairs in payload order, so a COM error on one edge names that edge.
        var links = new List<LinksAddHandler.ResolvedLink>();
        // Links join neighbours in resolved order, so dropped uids are bridged: with 1, 2, 3 and 2
        // missing, the only link is 1->3. Fewer than two resolved tasks give no links and no
        // error.
        for (var i = 0; i + 1 < resolved.Count; i++)
        {
            links.Add(new LinksAddHandler.ResolvedLink(
                resolved[i].Uid, resolved[i + 1].Uid, resolved[i].Task, resolved[i + 1].Task,
                type, lagMinutes, payload.LagElapsed ?? false));
        }

        int created;
        // The undo scope opens only after resolution, so not-found and skipped uids never touch
        // the plan.
        using (WriteSupport.OpenScope(session, payload.UndoLabel))
            created = LinksAddHandler.AddLinks(links, failed, rejected);

        // Succeeded and LinksCreated always carry the same count.
        return new LinksChainResult
        {
            Succeeded = created,
            Failed = WriteSupport.OrNull(failed),
            LinksCreated = created,
            Rejected = WriteSupport.OrNull(rejected),
            SkippedSummaries = WriteSupport.OrNull(skippedSummaries),
        };
    }
}
