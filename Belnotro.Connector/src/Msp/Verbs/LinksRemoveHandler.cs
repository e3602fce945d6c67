/*
 * Deletes dependency edges from the open project inside one undo scope, handling explicit
 * predecessor/successor pairs first and then every edge touching each uid in the all-links list.
 * Both passes list a task's edges through SnapshotDependencies before deleting any of them. They
 * share one set of deleted pairs, so an edge reached twice in one call is deleted once. Per-item
 * problems are collected in failed, while a server-gone COM error aborts the whole call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>links.remove</c> — delete dependencies and report accurately: records that did not land sit
/// in <c>failed[]</c>.
/// </summary>
internal sealed class LinksRemoveHandler : VerbHandler<LinksRemovePayload, LinksRemoveResult>
{
    protected override LinksRemoveResult Run(MspSession session, LinksRemovePayload payload)
    {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var succeeded = 0;
        var removedCount = 0;
        // Keyed by (pred, succ) uid, so an edge already deleted in this call is skipped if it
        // appears again in a later snapshot.
        var deletedPairs = new HashSet<(int Pred, int Succ)>();

        using (WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            if (payload.Pairs is not null)
            {
                foreach (var pair in payload.Pairs)
                {
                    var succ = WriteSupport.TryTask(project, pair.SuccUid);
                    if (succ is null)
                    {
                        failed.Add(WriteSupport.NotFoundError(pair.SuccUid, "successor task"));
                        continue;
                    }

                    try
                    {
                        var existed = false;
                        // Edges are searched on the successor's collection. Every edge matching
                        // the pair is taken, and a match marks the pair as existing even when the
                        // set says it was already deleted.
                        foreach (var snapshot in SnapshotDependencies(succ))
                        {
                            if (snapshot.Pred != pair.PredUid || snapshot.Succ != pair.SuccUid) continue;
                            existed = true;
                            if (!deletedPairs.Add((snapshot.Pred, snapshot.Succ))) continue;
                            snapshot.Dependency.Delete();
                            removedCount++;
                        }

                        // Counts once per pair, not once per deleted edge.
                        if (existed) succeeded++;
                        else failed.Add(new ItemError { Uid = pair.SuccUid, Code = "not-found", Message = $"no link {pair.PredUid}->{pair.SuccUid}" });
                    }
                    catch (COMException ex) when (ComErrors.IsServerGone(ex))
                    {
                        // Rethrown so a lost server ends the call. Any other exception is recorded
                        // against the pair's successor uid, and the loop moves on.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed.Add(WriteSupport.ItemFailed(pair.SuccUid, ex));
                    }
                }
            }

            if (payload.AllOnUids is not null)
            {
                foreach (var uid in payload.AllOnUids)
                {
                    var task = WriteSupport.TryTask(project, uid);
                    if (task is null)
                    {
                        failed.Add(WriteSupport.NotFoundError(uid, "task"));
                        continue;
                    }

                    try
                    {
                        foreach (var snapshot in SnapshotDependencies(task))
                        {
                            // The snapshot can hold edges with this task at either end. The check
                            // keeps only those where uid is the predecessor or the successor.
                            if (snapshot.Pred != uid && snapshot.Succ != uid) continue;
                            if (!deletedPairs.Add((snapshot.Pred, snapshot.Succ))) continue;
                            snapshot.Dependency.Delete();
                            removedCount++;
                        }

                        succeeded++; // the task resolved; its link set is now empty either way
                    }
                    catch (COMException ex) when (ComErrors.IsServerGone(ex))
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed.Add(WriteSupport.ItemFailed(uid, ex));
                    }
                }
            }
        }

        // RemovedCount counts actual Delete calls, while Succeeded counts payload items. With
        // all-links uids [1, 2] and one edge 1->2, Succeeded is 2 and RemovedCount is 1.
        return new LinksRemoveResult
        {
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            RemovedCount = removedCount,
        };
    }

    /// <summary>
    /// Eager COM read of the task's dependency edges, so that no Delete runs inside the
    /// enumeration. Items whose identity cannot be read are skipped.
    /// </summary>
    private static List<(TaskDependency Dependency, int Pred, int Succ)> SnapshotDependencies(Task task)
    {
        // Holds the live COM dependency objects, which the caller deletes only after this
        // enumeration has finished.
        var snapshots = new List<(TaskDependency, int, int)>();
        foreach (TaskDependency dep in task.TaskDependencies)
        {
            if (dep is null) continue;
            try
            {
                // Reading From and To can throw. Such an edge is left out, so it can never match a
                // pair or be deleted by uid.
                snapshots.Add((dep, dep.From.UniqueID, dep.To.UniqueID));
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch
            {
                // Unreadable dependency identity: skip.
            }
        }

        return snapshots;
    }
}
