using System.Runtime.InteropServices;
using System.Text.Json;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using MSProject = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp.Verbs
{
    /// <summary>
    /// Full single-task detail for tasks:get: the tasks:read core row plus the
    /// note, hyperlink, dependency links and assignments, read on demand rather
    /// than carried in every read.
    /// </summary>
    internal sealed class TaskGetHandler : VerbHandler<TaskGetPayload, TaskGetResult>
    {
        protected override TaskGetResult Run(MspSession session, TaskGetPayload payload)
        {
            var project = session.RequireProject();

            MSProject.Task? task;
            try
            {
                // Any failure here other than a lost Project is treated as a missing task.
                task = project.Tasks[payload.Uid];
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                // A lost Project must not be reported as "task not found", so it is rethrown.
                throw;
            }
            catch
            {
                task = null;
            }

            if (task is null)
                throw new VerbException("refused", $"task not found: uid {payload.Uid}");

            // No row filter.
            var row = ProjectDataReader.ReadTask(task, TaskReadSet.All(), session.LogMessage);
            // A task that exists but whose core row cannot be read is a connector-error, not a
            // refusal.
            if (row is null)
                throw new VerbException("connector-error", $"task uid {payload.Uid} has unreadable identity.");

            var (predecessors, successors) = ReadDependencies(task, payload.Uid);

            return new TaskGetResult
            {
                Task = row.Dto,
                Notes = ProjectDataReader.SafeText(() => task.Notes),
                HyperlinkAddress = ProjectDataReader.SafeText(() => task.HyperlinkAddress),
                Predecessors = predecessors,
                Successors = successors,
                Assignments = ReadAssignments(task),
            };
        }

        /// <summary>
        /// This task's own TaskDependencies, split by which end it is on.
        /// </summary>
        private static (List<LinkDto> Predecessors, List<LinkDto> Successors) ReadDependencies(
            MSProject.Task task, int uid)
        {
            var predecessors = new List<LinkDto>();
            var successors = new List<LinkDto>();
            try
            {
                foreach (MSProject.TaskDependency? dep in task.TaskDependencies)
                {
                    if (dep is null)
                        continue;
                    try
                    {
                        // An unreadable lag reads as 0. A readable one is converted to double
                        // first, then rounded to an int: 480.0 gives 480.
                        var link = new LinkDto
                        {
                            PredUid = dep.From.UniqueID,
                            SuccUid = dep.To.UniqueID,
                            Type = (LinkType)(int)dep.Type,
                            LagMinutes = ProjectDataReader.Safe(() => Convert.ToInt32(Convert.ToDouble(dep.Lag)), 0),
                        };
                        // Which end the scoped task is on: if it is the To
                        // end the From is the predecessor (and vice versa).
                        if (link.SuccUid == uid)
                            predecessors.Add(link);
                        // This is not else-if: a link with the task at both ends lands in both
                        // lists.
                        if (link.PredUid == uid)
                            successors.Add(link);
                    }
                    catch (COMException ex) when (ComErrors.IsServerGone(ex))
                    {
                        // Rethrown here so the catch-all below cannot turn a lost Project into a
                        // skipped link.
                        throw;
                    }
                    catch
                    {
                        // Unreadable junction; skip the link.
                    }
                }
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch
            {
                // Keep whatever was read.
            }

            return (predecessors, successors);
        }

        /// <summary>
        /// This task's assignment rows: the same fields as a project-wide
        /// assignments:query row, so the two verbs share one reader.
        /// </summary>
        private static List<AssignmentDto> ReadAssignments(MSProject.Task task)
        {
            var rows = new List<AssignmentDto>();
            try
            {
                // A task with no assignment collection yields an empty list, not an error.
                if (task.Assignments is null) return rows;
                foreach (MSProject.Assignment? assignment in task.Assignments)
                {
                    if (assignment is null) continue;
                    var row = AssignmentsQueryHandler.ReadAssignment(assignment);
                    // Rows the shared reader cannot produce are dropped, not reported.
                    if (row is not null) rows.Add(row);
                }
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch
            {
                // Keep whatever was read.
            }
            return rows;
        }
    }
}
