using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// links.query — materialises the dependencies of the addressed tasks (or all tasks). For each
/// task its TaskDependencies collection holds its links; we report (PredUid, SuccUid, Type,
/// LagMinutes, LagElapsed, LagPercent). A percentage lag is reported in LagPercent with
/// LagMinutes 0; any other lag is rounded into LagMinutes. Elapsed lag formats set LagElapsed.
/// </summary>
internal sealed class LinksQueryHandler : VerbHandler<LinksQueryPayload, LinksQueryResult>
{
    protected override LinksQueryResult Run(MspSession session, LinksQueryPayload payload)
    {
        Project project = session.RequireProject();
        List<LinkDto> links = new();
        // One (pred, succ) key per link, so a link met again through another task in the loop is
        // reported only once.
        HashSet<(int Pred, int Succ)> seen = new();

        foreach (Task task in EnumerateTasks(session, project, payload.Uids))
        {
            try
            {
                foreach (TaskDependency dep in task.TaskDependencies)
                {
                    if (dep == null)
                    {
                        continue;
                    }
                    try
                    {
                        int pred = dep.From.UniqueID;
                        int succ = dep.To.UniqueID;
                        // Dedupe so each link appears once even when reported from both ends.
                        if (!seen.Add((pred, succ)))
                        {
                            continue;
                        }
                        int lagRaw = ProjectDataReader.Safe(() => (int)dep.LagType, 3);
                        // A percentage lag goes to LagPercent as the raw Lag value, with
                        // LagMinutes forced to 0. pjElapsedPercent is both percent and elapsed, so
                        // it also sets LagElapsed.
                        bool isPercent = lagRaw is (int)PjFormatUnit.pjPercent
                            or (int)PjFormatUnit.pjElapsedPercent;
                        bool isElapsed = lagRaw is (int)PjFormatUnit.pjElapsedMinute
                            or (int)PjFormatUnit.pjElapsedHour
                            or (int)PjFormatUnit.pjElapsedDay
                            or (int)PjFormatUnit.pjElapsedWeek
                            or (int)PjFormatUnit.pjElapsedMonthUnit
                            or (int)PjFormatUnit.pjElapsedPercent;
                        // An unreadable Lag counts as 0. Math.Round rounds halves to even, so a
                        // lag of 90.5 gives 90 and 91.5 gives 92.
                        dynamic lag = ProjectDataReader.Safe<object>(() => Convert.ToDouble(dep.Lag), 0d);
                        links.Add(new LinkDto
                        {
                            PredUid = pred,
                            SuccUid = succ,
                            Type = (LinkType)(int)dep.Type,
                            LagMinutes = isPercent ? 0 : (int)Math.Round(lag),
                            LagElapsed = isElapsed ? true : null,
                            LagPercent = isPercent ? lag : null,
                        });
                    }
                    catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
                    {
                        // A lost server is rethrown so the whole query fails instead of being
                        // swallowed like one bad link.
                        throw;
                    }
                    catch
                    {
                        // A single corrupt link must not lose the others.
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch
            {
                // One bad task skipped; link enumeration continues.
            }
        }

        return new LinksQueryResult { Links = links };
    }

    private static IEnumerable<Task> EnumerateTasks(MspSession session, Project project, IReadOnlyList<int> uids)
    {
        // A null or empty Uids list means every task in the project.
        if (uids != null && uids.Count > 0)
        {
            foreach (int uid in uids)
            {
                Task? task;
                // An unknown or unreadable uid is skipped, so the result has no entry for it and
                // no error.
                try { task = project.Tasks[uid]; } catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex)) { throw; } catch { continue; }
                if (task != null)
                {
                    yield return task;
                }
            }
            yield break;
        }
        // Blank rows can come back as null and are skipped.
        foreach (Task task in project.Tasks)
        {
            if (task != null)
            {
                yield return task;
            }
        }
    }
}
