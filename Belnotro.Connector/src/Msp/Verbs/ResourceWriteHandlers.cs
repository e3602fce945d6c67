/*
 * Applies batched edits to resources and assignments in the open MS Project plan. Each handler
 * first resolves every item against the project and sets aside missing or mismatched ones as
 * failures. It then makes the writes inside one scope opened with the payload's undo label,
 * counting successes and collecting per-item errors and warnings. A COM error that
 * ComErrors.IsServerGone recognises is rethrown and ends the whole batch; any other exception
 * becomes an ItemError and the loop moves on. AssignmentIndex lets the update and remove handlers
 * find assignments by unique id in a single walk over the tasks.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// One action, one undo step; per-item outcomes. Only the values the envelope sent.
/// </summary>
internal sealed class ResourcesUpdateHandler : VerbHandler<ResourcesUpdatePayload, ResourcesUpdateResult> {
    /// <summary>
    /// Validation runs in a first loop outside the undo scope, so only resources that exist and
    /// pass the name check reach the write phase. Lookup failures are listed in failed ahead of any
    /// write failures.
    /// </summary>
    protected override ResourcesUpdateResult Run(MspSession session, ResourcesUpdatePayload payload) {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var warnings = new List<string>();
        var candidates = new List<(ResourceUpdateItem Item, Resource Resource)>();
        foreach (var item in payload.Items) {
            var resource = WriteSupport.TryResource(project, item.Uid);
            if (resource is null) {
                failed.Add(WriteSupport.NotFoundError(item.Uid, "resource"));
                continue;
            }
            // The current name is passed as a delegate rather than a value, so reading the COM
            // property is left to CheckExpectName.
            var nameError = WriteSupport.CheckExpectName(item.Uid, item.ExpectName, () => resource.Name);
            if (nameError is not null) {
                failed.Add(nameError);
                continue;
            }
            candidates.Add((item, resource));
        }

        var updated = 0;
        var affected = 0;
        // The scope variable is never used by name; the using block keeps it open across every
        // write and disposes it when the loop ends, including when a server-gone exception
        // escapes.
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel)) {
            foreach (var (item, resource) in candidates) {
                try {
                    // Each field is written only when it is not null, so a null in Set leaves that
                    // property as it was.
                    if (item.Set.Name is not null) {
                        // The assignment count is read only for renamed resources and before the
                        // rename. For example, renaming two resources with 3 and 5 assignments
                        // reports AssignmentsAffected = 8, while edits that leave Name null add
                        // nothing.
                        affected += ResourceWrites.AssignmentCount(resource);
                        resource.Name = item.Set.Name;
                    }
                    // The shared warnings list is passed in, so ApplyCommon can add to the same
                    // Warnings the result returns.
                    ResourceWrites.ApplyCommon(resource, item.Uid, item.Set.Initials, item.Set.Group,
                        item.Set.MaxUnitsPercent, item.Set.StandardRate, item.Set.OvertimeRate, warnings);
                    if (item.Set.BaseCalendar is not null) {
                        ResourceWrites.SetBaseCalendar(project, resource, item.Set.BaseCalendar);
                    }
                    if (item.Set.Unit is not null) {
                        resource.MaterialLabel = item.Set.Unit;
                    }
                    if (item.Set.AccrueAt is not null) {
                        ResourceWrites.SetAccrueAt(resource, item.Set.AccrueAt);
                    }
                    if (item.Set.Text is not null) {
                        // Text cells are written in the order sent.
                        foreach (var cell in item.Set.Text) {
                            ResourceWrites.SetText(resource, cell.Index, cell.Value);
                        }
                    }
                    // An item counts only after all its fields are written. A failure partway
                    // leaves the earlier fields of that item written while the item is reported as
                    // failed.
                    updated++;
                } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                    throw;
                } catch (Exception ex) {
                    failed.Add(WriteSupport.ItemFailed(item.Uid, ex));
                }
            }
        }

        return new ResourcesUpdateResult {
            Succeeded = updated,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
            AssignmentsAffected = affected,
        };
    }
}

/// <summary>
/// Remove resources with their assignments. Per-item COM failure collected. Old name per row — a rename between read and delete refuses.
/// </summary>
internal sealed class ResourcesDeleteHandler : VerbHandler<ResourcesDeletePayload, ResourcesDeleteResult> {
    /// <summary>
    /// Uses the same two-pass shape as the update handler: resolve and name-check every uid first,
    /// then delete inside one undo scope.
    /// </summary>
    protected override ResourcesDeleteResult Run(MspSession session, ResourcesDeletePayload payload) {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var candidates = new List<(int Uid, Resource Resource, int Assignments)>();
        for (var i = 0; i < payload.Uids.Count; i++) {
            var uid = payload.Uids[i];
            var resource = WriteSupport.TryResource(project, uid);
            if (resource is null) {
                failed.Add(WriteSupport.NotFoundError(uid, "resource"));
                continue;
            }
            // ExpectNames is matched to Uids by position. For Uids [4, 9, 12] with ExpectNames
            // ["A"], uid 4 is checked against "A" and null is passed for 9 and 12.
            var expected = payload.ExpectNames is not null && i < payload.ExpectNames.Count ? payload.ExpectNames[i] : null;
            var nameError = WriteSupport.CheckExpectName(uid, expected, () => resource.Name);
            if (nameError is not null) {
                failed.Add(nameError);
                continue;
            }
            // The assignment count is captured before the write phase, while the resource still
            // exists to be queried.
            candidates.Add((uid, resource, ResourceWrites.AssignmentCount(resource)));
        }

        var deleted = 0;
        var assignmentsRemoved = 0;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel)) {
            foreach (var (uid, resource, assignments) in candidates) {
                try {
                    resource.Delete();
                    deleted++;
                    // Only the counts of resources whose Delete returned are added, so a failed
                    // delete contributes nothing to AssignmentsRemoved.
                    assignmentsRemoved += assignments;
                } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                    throw;
                } catch (Exception ex) {
                    failed.Add(WriteSupport.ItemFailed(uid, ex));
                }
            }
        }

        return new ResourcesDeleteResult {
            Succeeded = deleted,
            Failed = WriteSupport.OrNull(failed),
            AssignmentsRemoved = assignmentsRemoved,
        };
    }
}

/// <summary>
/// Assign resources to tasks. Unknown task or resource uid fails per item; units percent to MS Project's scale at this one boundary.
/// </summary>
internal sealed class AssignmentsAddHandler : VerbHandler<AssignmentsAddPayload, AssignmentsAddResult> {
    protected override AssignmentsAddResult Run(MspSession session, AssignmentsAddPayload payload) {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var warnings = new List<string>();
        // When the payload leaves PreserveDuration unset, it is treated as true.
        var preserveDuration = payload.PreserveDuration ?? true;
        var candidates = new List<(AssignmentAddItem Item, Microsoft.Office.Interop.MSProject.Task Task, Resource Resource)>();
        foreach (var item in payload.Items) {
            var task = WriteSupport.TryTask(project, item.TaskUid);
            if (task is null) {
                failed.Add(WriteSupport.NotFoundError(item.TaskUid, "task"));
                continue;
            }
            var resource = WriteSupport.TryResource(project, item.ResourceUid);
            if (resource is null) {
                failed.Add(WriteSupport.NotFoundError(item.ResourceUid, "resource"));
                continue;
            }
            candidates.Add((item, task, resource));
        }

        var assigned = 0;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel)) {
            foreach (var (item, task, resource) in candidates) {
                try {
                    // An EffortDriven value that cannot be read falls back to false, so the task
                    // is then left as it is. Only a task that was effort-driven is switched off
                    // and later restored.
                    var suspended = preserveDuration
                        && ProjectDataReader.Safe(() => Convert.ToBoolean(task.EffortDriven), false);
                    if (suspended) {
                        task.EffortDriven = false;
                    }
                    try {
                        // Add takes the task and resource ID rather than their unique ids. Units
                        // default to 100 percent and are converted by UnitsScale.ToCom.
                        var assignment = task.Assignments.Add(task.ID, resource.ID, UnitsScale.ToCom(item.UnitsPercent ?? 100d));
                        if (item.Cost.HasValue) {
                            assignment.Cost = item.Cost.Value;
                        }
                        // A negative actual cost is skipped without any warning or error.
                        if (item.ActualCost is { } actual && actual >= 0) {
                            try {
                                assignment.ActualCost = actual;
                            } catch (COMException ex) when (!ComErrors.IsServerGone(ex)) {
                                warnings.Add($"task uid {item.TaskUid}, \"{resource.Name}\": its actual cost is MS Project's to work out (Options › Schedule › actual costs are calculated by Project) — the assignment was made with its amount, the actual left");
                            }
                        }
                        assigned++;
                    } finally {
                        if (suspended) {
                            try { task.EffortDriven = true; } catch { /* keep the real outcome */ }
                        }
                    }
                } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                    throw;
                } catch (Exception ex) {
                    // The failure is keyed by task uid and coded com-error for any exception, not
                    // only COM ones.
                    failed.Add(new ItemError {
                        Uid = item.TaskUid,
                        Code = "com-error",
                        Message = $"assigning resource uid {item.ResourceUid} to task uid {item.TaskUid}: {ex.Message}",
                    });
                }
            }
        }

        return new AssignmentsAddResult {
            Succeeded = assigned,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
        };
    }
}

/// <summary>One pass over the tasks collects the targeted uids; a full scan per uid does not survive plan size.</summary>
internal static class AssignmentIndex {
    /// <summary>
    /// Returns a map from unique id to assignment; ids that are not found are simply absent, and
    /// callers turn that into not-found errors.
    /// </summary>
    public static Dictionary<int, Assignment> Build(Project project, HashSet<int> uids) {
        var found = new Dictionary<int, Assignment>();
        // An empty uid set returns at once, without walking any tasks.
        if (uids.Count == 0 || project.Tasks is null) {
            return found;
        }
        foreach (Microsoft.Office.Interop.MSProject.Task task in project.Tasks) {
            if (task is null) {
                continue;
            }
            try {
                if (task.Assignments is null) {
                    continue;
                }
                foreach (Assignment assignment in task.Assignments) {
                    if (assignment is null) {
                        continue;
                    }
                    var uid = assignment.UniqueID;
                    if (uids.Contains(uid)) {
                        // If an id is met twice, the later assignment replaces the earlier one.
                        found[uid] = assignment;
                    }
                }
            } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                throw;
            } catch {
                // a task that cannot be walked holds nothing to index
            }
            // The check runs after each task. Once every requested id is found, for example 3 ids
            // all found in the first tasks, the remaining tasks are never walked.
            if (found.Count == uids.Count) {
                break;
            }
        }
        return found;
    }
}

/// <summary>Amount edits on existing assignments, one undo step. Units percent to MS Project's scale at this boundary.</summary>
internal sealed class AssignmentsUpdateHandler : VerbHandler<AssignmentsUpdatePayload, AssignmentsUpdateResult> {
    protected override AssignmentsUpdateResult Run(MspSession session, AssignmentsUpdatePayload payload) {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        var warnings = new List<string>();
        // Duplicate uids collapse into one set entry for the index, but each item is still applied
        // in turn, so two items with the same uid both write to the same assignment.
        var uids = payload.Items.Select(i => i.AssignmentUid).ToHashSet();
        // All assignments are looked up in one pass before the undo scope opens.
        var found = AssignmentIndex.Build(project, uids);
        var candidates = new List<(AssignmentUpdateItem Item, Assignment Assignment)>();
        foreach (var item in payload.Items) {
            if (!found.TryGetValue(item.AssignmentUid, out var assignment)) {
                failed.Add(WriteSupport.NotFoundError(item.AssignmentUid, "assignment"));
                continue;
            }
            candidates.Add((item, assignment));
        }

        var updated = 0;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel)) {
            foreach (var (item, assignment) in candidates) {
                try {
                    if (item.UnitsPercent is { } units) {
                        // The fixed-work check only adds a warning; the units are written whatever
                        // the task type.
                        var task = WriteSupport.TryTask(project, ProjectDataReader.Safe(() => assignment.TaskUniqueID, 0));
                        if (task is not null && ProjectDataReader.SafeStruct(() => (TaskType)task.Type) == TaskType.FixedWork) {
                            warnings.Add($"units change on assignment uid {item.AssignmentUid}: its task is fixed-work, so duration recalculates");
                        }
                        assignment.Units = UnitsScale.ToCom(units);
                    }
                    if (item.WorkMinutes is { } work) {
                        // WorkMinutes is written to Work as given, with no conversion.
                        assignment.Work = work;
                    }
                    if (item.Cost is { } cost) {
                        assignment.Cost = cost;
                    }
                    // Actual cost follows the same rule as in AssignmentsAddHandler: negatives are
                    // skipped, and a COM refusal becomes a warning while the item still counts as
                    // updated.
                    if (item.ActualCost is { } actual && actual >= 0) {
                        try {
                            assignment.ActualCost = actual;
                        } catch (COMException ex) when (!ComErrors.IsServerGone(ex)) {
                            warnings.Add($"assignment uid {item.AssignmentUid}: its actual cost is MS Project's to work out (Options › Schedule › actual costs are calculated by Project) — the amount was set, the actual left");
                        }
                    }
                    updated++;
                } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                    throw;
                } catch (Exception ex) {
                    failed.Add(WriteSupport.ItemFailed(item.AssignmentUid, ex));
                }
            }
        }

        return new AssignmentsUpdateResult {
            Succeeded = updated,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
        };
    }
}

/// <summary>Remove assignments by uid and by task + resource pair; both halves together is the caller's to avoid.</summary>
internal sealed class AssignmentsRemoveHandler : VerbHandler<AssignmentsRemovePayload, AssignmentsRemoveResult> {
    protected override AssignmentsRemoveResult Run(MspSession session, AssignmentsRemovePayload payload) {
        var project = session.RequireProject();
        var failed = new List<ItemError>();
        // A null AssignmentUids gives an empty set, so Build returns an empty map without walking
        // the plan.
        var uids = payload.AssignmentUids?.ToHashSet() ?? [];
        var found = AssignmentIndex.Build(project, uids);

        var removed = 0;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel)) {
            // Removals by uid run first and pair removals second, both inside the same undo scope.
            if (payload.AssignmentUids is not null) {
                foreach (var uid in payload.AssignmentUids) {
                    if (!found.TryGetValue(uid, out var assignment)) {
                        failed.Add(WriteSupport.NotFoundError(uid, "assignment"));
                        continue;
                    }
                    try {
                        assignment.Delete();
                        removed++;
                    } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                        throw;
                    } catch (Exception ex) {
                        failed.Add(WriteSupport.ItemFailed(uid, ex));
                    }
                }
            }
            if (payload.Pairs is not null) {
                foreach (var pair in payload.Pairs) {
                    // Unlike the uid path, pairs are resolved inside the scope, one task at a
                    // time.
                    var task = WriteSupport.TryTask(project, pair.TaskUid);
                    if (task is null) {
                        failed.Add(WriteSupport.NotFoundError(pair.TaskUid, "task"));
                        continue;
                    }
                    try {
                        var matching = new List<Assignment>();
                        if (task.Assignments is not null) {
                            foreach (Assignment assignment in task.Assignments) {
                                if (assignment is not null
                                    && ProjectDataReader.Safe(() => assignment.ResourceUniqueID, -1) == pair.ResourceUid) {
                                    matching.Add(assignment);
                                }
                            }
                        }
                        // A task with no matching assignment is reported as not-found under the
                        // task uid.
                        if (matching.Count == 0) {
                            failed.Add(new ItemError {
                                Uid = pair.TaskUid,
                                Code = "not-found",
                                Message = $"no assignment of resource uid {pair.ResourceUid} on task uid {pair.TaskUid}",
                            });
                            continue;
                        }
                        // Every matching assignment is deleted, but removed grows by one per pair.
                        // A pair that matched two assignments adds 1, and if the second Delete
                        // throws, the first stays deleted while the pair is reported as failed.
                        foreach (var assignment in matching) {
                            assignment.Delete();
                        }
                        removed++;
                    } catch (COMException ex) when (ComErrors.IsServerGone(ex)) {
                        throw;
                    } catch (Exception ex) {
                        failed.Add(WriteSupport.ItemFailed(pair.TaskUid, ex));
                    }
                }
            }
        }

        return new AssignmentsRemoveResult {
            Succeeded = removed,
            Failed = WriteSupport.OrNull(failed),
        };
    }
}
