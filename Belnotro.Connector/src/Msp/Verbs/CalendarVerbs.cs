/*
 * Drives two whole-project operations in MS Project through COM. One recalculates the active
 * project and reports whether calculation mode is automatic. The other moves the project start to
 * a requested date inside an undo scope, optionally moving deadlines as well. Both rethrow
 * unchanged any COMException that ComErrors.IsServerGone matches. Every other failure is rewrapped
 * as a connector-error VerbException that keeps only the first line of the original message.
 */
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>project.calculate</c> — recalculate the active project and report the calculation mode.
/// </summary>
internal sealed class ProjectCalculateHandler
    : VerbHandler<ProjectCalculatePayload, ProjectCalculateResult>
{
    protected override ProjectCalculateResult Run(MspSession session, ProjectCalculatePayload payload)
    {
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;

        try
        {
            app.CalculateProject();
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new VerbException("connector-error",
                "calculate failed: " + ex.Message.Split('\n')[0]);
        }

        // The mode is read after recalculating, with null passed as the fallback value; the log
        // line below prints null as "?" and the result carries it as is.
        bool? autoCalculate = ProjectDataReader.Safe<bool?>(
            () => app.Calculation == Microsoft.Office.Interop.MSProject.PjCalculation.pjAutomatic, null);

        session.LogMessage("calculate project (calculation mode " +
            (autoCalculate == true ? "automatic" : autoCalculate == false ? "manual" : "?") + ").");

        return new ProjectCalculateResult
        {
            Calculated = true,
            AutoCalculate = autoCalculate,
        };
    }
}

/// <summary>
/// <c>project.move</c> — shift the whole project with MS Project's own <c>ProjectMove</c>
/// engine and keep what MS Project keeps of it.
/// </summary>
internal sealed class ProjectMoveHandler
    : VerbHandler<ProjectMovePayload, ProjectMoveResult>
{
    protected override ProjectMoveResult Run(MspSession session, ProjectMovePayload payload)
    {
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project project = session.RequireProject();

        // An unset date arrives as default(DateTime) and is rejected here, before any write scope
        // is opened.
        if (payload.Date == default)
            throw new VerbException("bad-payload", "date is required");

        // The old start is captured before the move so the log and the result can report From; it
        // may be null.
        DateTime? from = ProjectDataReader.SafeDate(() => project.ProjectStart);
        // Deadlines move with the project unless the payload explicitly sends false.
        bool moveDeadlines = payload.MoveDeadlines ?? true;

        // ProjectMove returns false when it does not move anything. Report that as a failure.
        using (WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            bool moved;
            try
            {
                object result = app.ProjectMove(payload.Date, moveDeadlines);
                // Only an explicit false counts as not moved; a null or non-bool result is treated
                // as success. For example, a result of false makes moved false, and the check
                // below then throws.
                moved = result is not bool b || b;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new VerbException("connector-error",
                    "move project failed: " + ex.Message.Split('\n')[0]);
            }

            // This throw is inside the using block, so the write scope is still disposed.
            if (!moved)
                throw new VerbException("connector-error",
                    "MS Project reported the move did not complete.");
        }

        session.LogMessage(
            $"move project: {from:yyyy-MM-dd} → {payload.Date:yyyy-MM-dd} (deadlines {(moveDeadlines ? "moved" : "kept")}).");

        return new ProjectMoveResult
        {
            From = from,
            To = payload.Date,
            MoveDeadlines = moveDeadlines,
        };
    }
}
