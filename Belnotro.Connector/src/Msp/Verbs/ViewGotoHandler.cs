using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// view.goto — move the *active* view to a date or a task so the user sees where a program is pointing.
/// By date → the timescale scrolls so that instant is in view (Application.EditGoTo with a date). By
/// uid → the task's row is brought into view via the project outline: every collapsed ancestor is
/// expanded first (so the row actually exists on screen), then the EditGoTo-by-ID / SelectRow fallback in
/// ViewNav does the scrolling. Degrades gracefully on a non-Gantt view (EditGoTo raises) — refused with an
/// explanation, never a crash.
internal sealed class ViewGotoHandler : VerbHandler<ViewGotoPayload, ViewGotoResult>
{
    /// <summary>
    /// Date and uid may both be given. The timescale scroll runs first, and its failure refuses
    /// before any task lookup.
    /// </summary>
    protected override ViewGotoResult Run(MspSession session, ViewGotoPayload payload)
    {
        if (payload.Date is null && payload.Uid is null)
            throw new VerbException("bad-payload", "provide date and/or uid.");
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project proj = session.RequireProject();

        if (payload.Date is { } date)
        {
            try
            {
                ((Microsoft.Office.Interop.MSProject._MSProject)app).EditGoTo(System.Type.Missing, date);
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            { throw; }
            catch (System.Exception ex)
            {
                // The whole COM message goes into the refusal.
                throw new VerbException(
                    "refused",
                    "the active view rejected timescale navigation (" + ex.Message + ") - switch MS Project to a Gantt view.");
            }
        }

        if (payload.Uid is { } uid)
        {
            // Null when the uid matches no task.
            Microsoft.Office.Interop.MSProject.Task? task = WriteSupport.TryTask(proj, uid);
            if (task is null)
                throw new VerbException("refused", $"task not found: uid {uid}");

            // Matched via pj.Task.UniqueID, selected via the global ID — so make sure the row exists on
            // screen first by expanding anything collapsed between it and the project root.
            ViewNav.ExpandAncestors(session, new[] { task });

            // The row is reached by ID, the task's current position, while the payload names the
            // UniqueID.
            if (!ViewNav.GotoTaskRow(session, app, task.ID))
                throw new VerbException("refused",
                    $"could not navigate to the row of task uid {uid} in the active view.");
        }

        return new ViewGotoResult();
    }
}
