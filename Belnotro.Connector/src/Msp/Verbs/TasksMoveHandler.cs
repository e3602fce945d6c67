using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>tasks:move</c> — reorder / promote / demote / re-nest tasks as one batch
/// and one undo step. A move is exactly one of:
/// <c>afterUid</c> (same level as the target, right after it),
/// <c>childOfUid</c> (last child of that parent), <c>firstChildOfUid</c>
/// (first child of that parent), or <c>toEnd</c> (top level, at the end).
///
/// <para>A move that keeps both the parent and the outline level is a sibling
/// reorder done through a sort on a temporary key. Any other move cuts the
/// subtree, selects the destination row, pastes, and then indents/outdents
/// the pasted row (bounded, verified after each step) to the wanted level.
/// MS Project may re-create pasted rows under a new unique id; the result
/// reports the remap. Every move needs a task view (Gantt Chart etc.), and the
/// cut/paste path replaces the clipboard content.</para>
/// </summary>
internal sealed class TasksMoveHandler : VerbHandler<TasksMovePayload, TasksMoveResult>
{
    /// <summary>
    /// This custom task field is borrowed as a temporary sort key. ReorderAmongSiblings restores
    /// its values afterwards.
    /// </summary>
    private const string SortKeyField = "Number20";

    protected override TasksMoveResult Run(MspSession session, TasksMovePayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();

        var failed = new List<ItemError>();
        var warnings = new List<string>();
        var moved = new List<MovedTask>();
        int succeeded = 0;
        bool clipboardUsed = false;

        // Own undo scope per batch.
        using var scope = WriteSupport.OpenScope(session, payload.UndoLabel);

        // Items run in order. Each move sees the rows as the previous moves left them, so rows and
        // levels are re-read for every item.
        foreach (var item in payload.Items)
        {
            try
            {
                var task = WriteSupport.TryTask(project, item.Uid);
                if (task is null)
                {
                    failed.Add(WriteSupport.NotFoundError(item.Uid, "task"));
                    continue;
                }
                if (WriteSupport.CheckExpectName(item.Uid, item.ExpectName, () => task.Name)
                    is { } expectError)
                {
                    failed.Add(expectError);
                    continue;
                }

                // ToEnd counts only when true, so toEnd=false alongside one other target is
                // accepted.
                int targetCount = (item.AfterUid is not null ? 1 : 0)
                    + (item.ChildOfUid is not null ? 1 : 0)
                    + (item.FirstChildOfUid is not null ? 1 : 0)
                    + (item.ToEnd == true ? 1 : 0);
                if (targetCount != 1)
                {
                    failed.Add(new ItemError
                    {
                        Uid = item.Uid,
                        Code = "bad-payload",
                        Message = "exactly one of afterUid / childOfUid / firstChildOfUid / toEnd is required",
                    });
                    continue;
                }

                int srcRow = task.ID;
                int srcLevel = task.OutlineLevel;
                int srcLast = WriteSupport.LastSubtreeRow(project, srcRow, srcLevel);
                // A null parent uid means top level. The sibling-reorder test compares it with
                // destParentUid.
                int? srcParentUid = srcLevel > 1 ? task.OutlineParent.UniqueID : (int?)null;

                int destLevel;
                int? destParentUid;
                Task? target = null;
                if (item.ToEnd == true)
                {
                    destLevel = 1;            // top level, appended at the end
                    destParentUid = null;
                }
                else
                {
                    // The count check guarantees exactly one of these is set, so the chain just
                    // picks it.
                    int refUid = item.AfterUid ?? item.ChildOfUid ?? item.FirstChildOfUid!.Value;
                    target = WriteSupport.TryTask(project, refUid);
                    if (target is null)
                    {
                        failed.Add(WriteSupport.NotFoundError(refUid, "target task"));
                        continue;
                    }
                    int targetRow = target.ID;
                    // The range srcRow..srcLast includes the task itself. Cutting the subtree
                    // would remove such a target.
                    if (targetRow >= srcRow && targetRow <= srcLast)
                    {
                        failed.Add(new ItemError
                        {
                            Uid = item.Uid,
                            Code = "refused",
                            Message = $"target #{refUid} is inside the moved subtree",
                        });
                        continue;
                    }
                    int baseLevel = target.OutlineLevel;
                    if (item.AfterUid is not null)
                    {
                        destLevel = baseLevel;
                        destParentUid = baseLevel > 1 ? target.OutlineParent.UniqueID : (int?)null;
                    }
                    else
                    {
                        // childOfUid and firstChildOfUid both land one level below the target.
                        // Only the row chosen for the paste differs.
                        destLevel = baseLevel + 1;       // appended as the first/last child of the parent
                        destParentUid = target.UniqueID;
                    }
                }

                // Same destination parent + same level = a sibling reorder
                // (Sort cannot change a level), whatever flag combination
                // arrived.
                if (destParentUid == srcParentUid && destLevel == srcLevel)
                {
                    ReorderAmongSiblings(app, project, task, item, target, srcRow, srcLast, warnings);
                    // Sort renumbers rows, so the task is looked up again by uid to report its new
                    // ID.
                    var reordered = WriteSupport.TryTask(project, item.Uid)!;
                    moved.Add(new MovedTask { Uid = item.Uid, Id = reordered.ID, OutlineLevel = reordered.OutlineLevel });
                    succeeded++;
                }
                else
                {
                    int subtreeLen = srcLast - srcRow + 1;
                    int destRow;               // the post-cut row to select before pasting
                    // ToEnd targets the row just past the last task.
                    if (item.ToEnd == true) destRow = project.Tasks.Count + 1;
                    else if (item.FirstChildOfUid is not null) destRow = target!.ID + 1;   // as first child, right under the parent
                    else destRow = WriteSupport.LastSubtreeRow(project, target!.ID, target!.OutlineLevel) + 1;
                    // Example: a subtree at rows 3–5 (length 3) going to row 10 leaves that point
                    // at row 7 after the cut. A destination above the source needs no shift.
                    if (destRow > srcRow) destRow -= subtreeLen;   // the paste point stays put ⇒ subtract the cut rows

                    string capturedName = task.Name;
                    // Extending the selection by subtreeLen − 1 rows cuts the whole subtree with
                    // its children.
                    app.SelectRow(srcRow, false, subtreeLen - 1, System.Type.Missing, false);
                    app.EditCut();
                    clipboardUsed = true;
                    try
                    {
                        // The cut shrank the task count. Selecting the first blank row after the
                        // last task appends the rows there.
                        if (destRow > project.Tasks.Count)
                        {
                            // Target was the last task: paste below it.
                            app.SelectRow(project.Tasks.Count + 1, false, System.Type.Missing, System.Type.Missing, false);
                        }
                        else
                        {
                            app.SelectRow(destRow, false, System.Type.Missing, System.Type.Missing, false);
                        }
                        app.EditPaste();
                    }
                    catch (Exception pasteEx) when (pasteEx is not COMException c || !ComErrors.IsServerGone(c))
                    {
                        // Paste failed with rows on the clipboard: try to put
                        // them back at the original position before reporting.
                        try
                        {
                            app.SelectRow(srcRow, false, System.Type.Missing, System.Type.Missing, false);
                            app.EditPaste();
                            warnings.Add($"uid {item.Uid}: paste at row {destRow} failed ({pasteEx.Message}); rows pasted back at their original position");
                        }
                        catch (Exception backEx)
                        {
                            failed.Add(new ItemError
                            {
                                Uid = item.Uid,
                                Code = "connector-error",
                                Message = $"paste failed ({pasteEx.Message}) and paste-back failed ({backEx.Message}) — the rows are on the clipboard; press Ctrl+Z in MS Project to revert this gesture",
                            });
                        }
                        // After a successful paste-back the item counts neither as succeeded nor
                        // as failed; only the warning records it.
                        continue;
                    }

                    // The pasted row is normally at the planned row; otherwise
                    // look for it by name within one subtree length around it.
                    Task? landed = project.Tasks.get_Item(destRow);
                    // The name is captured before the cut because the pasted row may carry a new
                    // unique id.
                    if (landed is null || landed.Name != capturedName)
                    {
                        Task? resolved = null;
                        // The search window is destRow ± subtreeLen, clamped to the task rows. For
                        // example, destRow 7 with length 3 scans rows 4–10. The first name match
                        // wins, so a nearby duplicate name can be picked.
                        for (int row = Math.Max(1, destRow - subtreeLen);
                             row <= Math.Min(project.Tasks.Count, destRow + subtreeLen);
                             row++)
                        {
                            var candidate = project.Tasks.get_Item(row);
                            if (candidate is not null && candidate.Name == capturedName && candidate.UniqueID != item.Uid)
                            {
                                resolved = candidate;
                                break;
                            }
                        }
                        if (resolved is null)
                        {
                            failed.Add(new ItemError
                            {
                                Uid = item.Uid,
                                Code = "connector-error",
                                Message = "task not found after paste — Ctrl+Z to revert this gesture and report",
                            });
                            continue;
                        }
                        warnings.Add($"uid {item.Uid}: landed at row {resolved.ID}, not the planned row {destRow}");
                        landed = resolved;
                    }

                    // Fix the outline level; verify after each step, bounded.
                    int curLevel = landed.OutlineLevel;
                    // The guard is shared by both loops, allowing 25 steps in total. A refused
                    // step leaves the level unchanged, so the guard ends the loop, not the level.
                    int guard = 0;
                    while (curLevel < destLevel && guard++ < 25)
                    {
                        landed.OutlineIndent();
                        curLevel = landed.OutlineLevel;
                    }
                    while (curLevel > destLevel && guard++ < 25)
                    {
                        landed.OutlineOutdent();
                        curLevel = landed.OutlineLevel;
                    }
                    if (curLevel != destLevel)
                    {
                        warnings.Add($"uid {item.Uid}: outline level is {curLevel}, wanted {destLevel} (MSP refused further indent/outdent)");
                    }

                    // MSP's cut/paste may re-create the task under a NEW unique
                    // id — report the remap via the result.
                    int newUid = landed.UniqueID;
                    // NewUid stays null when the uid survived the paste, so callers only need to
                    // act on a non-null value.
                    moved.Add(new MovedTask
                    {
                        Uid = item.Uid,
                        Id = landed.ID,
                        OutlineLevel = curLevel,
                        NewUid = newUid != item.Uid ? newUid : null,
                    });
                    if (newUid != item.Uid)
                        warnings.Add($"uid {item.Uid} → {newUid}: MSP re-creates rows moved between summaries (cut/paste); links, assignments and fields are kept — use the new uid from now on");
                    succeeded++;
                }
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex)
            {
                // Any other failure is recorded against this item and the batch continues. Only
                // loss of the server ends the batch.
                failed.Add(new ItemError
                {
                    Uid = item.Uid,
                    Code = "connector-error",
                    Message = $"move failed: {ex.Message} (a task view such as Gantt Chart must be active)",
                });
            }
        }

        // Added once per batch whenever any cut happened, even if that item later failed.
        if (clipboardUsed)
        {
            warnings.Add("tasks:move between summaries uses the clipboard (cut/paste); the user's clipboard content was replaced");
        }

        return new TasksMoveResult
        {
            Succeeded = succeeded,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
            Moved = WriteSupport.OrNull(moved),
        };
    }

    /// <summary>
    /// Reorders a task among its siblings (same parent, same level — Sort
    /// cannot change a task's level). Strategy: stash every task's Number20,
    /// key every task by its row × 10, give the moved task a key between rows,
    /// then Sort by Number20 ascending, renumbered and keeping the outline.
    /// Nested subtrees follow their parent. The Number20 values are restored
    /// afterwards so a user field using the same custom field is not left
    /// permanently scrambled.
    /// </summary>
    private static void ReorderAmongSiblings(
        Microsoft.Office.Interop.MSProject.Application app,
        Project project,
        Task task,
        TaskMoveItem item,
        Task? target,
        int srcRow,
        int srcLast,
        List<string> warnings)
    {
        int total = project.Tasks.Count;
        // Original values are keyed by UniqueID because the sort renumbers IDs.
        var orig = new Dictionary<int, object>(total);
        var all = new List<Task>(total);
        for (int i = 1; i <= total; i++)
        {
            var t = project.Tasks.get_Item(i);
            // Blank rows have no task and are neither re-keyed nor restored.
            if (t is null) continue;
            all.Add(t);
            orig[t.UniqueID] = t.Number20;
        }

        try
        {
            // Keys of ID × 10 leave gaps for the moved task. Rows 1–4 get 10, 20, 30 and 40, and a
            // move after row 2 gets 25.
            foreach (var t in all) t.Number20 = t.ID * 10d;

            double key;
            if (item.FirstChildOfUid is not null) key = 5;                       // key 5 sorts above every other row (10, 20, …)
            else if (item.AfterUid is not null && target is not null) key = target.ID * 10d + 5;   // just after the target row
            else
            {
                // For top-level tasks there is no parent; siblings are the other level-1 tasks.
                int? parentUid = task.OutlineLevel > 1 ? task.OutlineParent.UniqueID : null;
                var lastSib = all.Where(t => t.UniqueID != task.UniqueID
                        && t.OutlineLevel == task.OutlineLevel
                        && (task.OutlineLevel == 1
                            ? parentUid is null
                            : t.OutlineParent.UniqueID == parentUid))
                    .Select(t => (int?)t.ID)
                    .LastOrDefault();
                // With no other sibling, the key is the task's own row + 5, so it keeps its place.
                // A last sibling at row 8 gives 85.
                key = (lastSib ?? task.ID) * 10 + 5;                              // just after the last sibling row
            }
            task.Number20 = key;

            // Ascending sort, renumbered, keeping the outline structure.
            app.Sort(SortKeyField, true, System.Type.Missing, System.Type.Missing,
                System.Type.Missing, System.Type.Missing, true, true);
        }
        finally
        {
            // Restore the original Number20 values (best effort).
            foreach (var t in all)
            {
                // Each restore is tried separately, so one failed write does not stop the others.
                // Running in finally restores the values even when Sort throws.
                try
                {
                    // A null original value is written back as 0.
                    if (orig.TryGetValue(t.UniqueID, out var v))
                        t.Number20 = Convert.ToDouble(v ?? 0d);
                }
                catch { }
            }
        }
    }
}
