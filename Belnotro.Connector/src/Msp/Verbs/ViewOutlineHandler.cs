/*
 * Changes outline expansion in the active MS Project view, using one of three modes chosen by
 * payload precedence. If All is true, every task is shown. Otherwise, if Level is set, the outline
 * is shown to that level. Otherwise, each listed summary uid is expanded or collapsed by selecting
 * its row and calling the subtask command. VerbExceptions raised inside, including bad-payload,
 * pass through unchanged, and server-gone COM errors are rethrown. Any other failure becomes a
 * connector-error that carries a task-view hint.
 */
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>view.outline</c> — expand or collapse the outline, or show it to a level. MS Project's
/// <c>Application.Outline*</c> methods work against whatever view is active, which is why a
/// task view has to be active here.
/// </summary>
internal sealed class ViewOutlineHandler
    : VerbHandler<ViewOutlinePayload, ViewOutlineResult>
{
    protected override ViewOutlineResult Run(MspSession session, ViewOutlinePayload payload)
    {
        dynamic app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project project = session.RequireProject();
        var warnings = new List<string>();
        string applied;

        try
        {
            // All wins over Level and Uids; All set to false or null falls through to the next
            // mode.
            if (payload.All == true)
            {
                app.OutlineShowAllTasks();
                applied = "expanded all";
            }
            else if (payload.Level is { } level)
            {
                if (level < 1) throw new VerbException("bad-payload", "level must be >= 1");
                // Levels 1 through 8 are cast directly to the enum, and anything 9 or above maps
                // to pjTaskOutlineShowLevelMax. For example, level 12 becomes the maximum.
                Microsoft.Office.Interop.MSProject.PJTaskOutlineShowLevel pj =
                    level >= 9 ? Microsoft.Office.Interop.MSProject.PJTaskOutlineShowLevel.pjTaskOutlineShowLevelMax
                              : (Microsoft.Office.Interop.MSProject.PJTaskOutlineShowLevel)level;
                app.OutlineShowTasks(OutlineNumber: pj);
                applied = $"showing outline level {level}";
            }
            else if (payload.Uids is { Count: > 0 } uids)
            {
                bool expand = payload.Expand ?? true;
                int done = 0;
                foreach (int uid in uids)
                {
                    Microsoft.Office.Interop.MSProject.Task? task = WriteSupport.TryTask(project, uid);
                    // Missing tasks and non-summary tasks become warnings instead of errors, and
                    // they are not counted in done.
                    if (task is null) { warnings.Add($"uid {uid}: not found — skipped"); continue; }
                    if (!ProjectDataReader.Safe(() => (bool)task.Summary, false))
                    { warnings.Add($"uid {uid}: not a summary — skipped"); continue; }

                    // Rows are selected by task.ID, not uid. With Add false the selection is
                    // replaced, so the following subtask command affects only this row.
                    app.SelectRow(Row: task.ID, RowRelative: false, Add: false);
                    if (expand) app.OutlineShowSubTasks();
                    else app.OutlineHideSubTasks();
                    done++;
                }
                // The count drives the plural, so done = 1 gives "expanded 1 summary" and done = 2
                // gives "expanded 2 summaries".
                applied = $"{(expand ? "expanded" : "collapsed")} {done} summar{(done == 1 ? "y" : "ies")}";
            }
            else
            {
                throw new VerbException("bad-payload", "give all, level, or uids (+ expand)");
            }
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch (VerbException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new VerbException("connector-error",
                "outline failed: " + ex.Message.Split('\n')[0] +
                " (needs a task view active)");
        }

        return new ViewOutlineResult
        {
            Applied = applied,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }
}
