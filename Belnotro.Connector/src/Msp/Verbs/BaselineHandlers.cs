using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Shared baseline-set resolution for the baseline verbs: `interim`
/// (1-10 interim plan) takes precedence over `baselineNumber` (0-10;
/// 0 = the first/default baseline) in naming the set. MS Project's COM
/// takes that set as the `PjSaveBaselineTo` enum: interim N maps to N,
/// baseline N (1-10) to 10 + N, and baseline 0 to pjIntoBaseline.
/// </summary>
internal static class BaselineSlots
{
    public static PjSaveBaselineTo Slot(int? baselineNumber, int? interim)
    {
        // Interim is checked first, so when it is set, baselineNumber is ignored, even if it is
        // out of range.
        if (interim is { } i)
        {
            if (i < 1 || i > 10)
            {
                throw new VerbException("bad-payload", "interim must be 1-10.");
            }

            // Interim N maps directly to enum value N, so interim 3 becomes 3.
            return (PjSaveBaselineTo)i;
        }

        // A null baselineNumber means baseline 0.
        int n = baselineNumber ?? 0;
        if (n < 0 || n > 10)
        {
            throw new VerbException("bad-payload", "baselineNumber must be 0-10.");
        }

        // Baseline 4 maps to 14; baseline 0 maps to pjIntoBaseline instead.
        return n == 0 ? PjSaveBaselineTo.pjIntoBaseline : (PjSaveBaselineTo)(10 + n);
    }
}

/// <summary>
/// `baseline.clear` — the application's `BaselineClear` on the selected
/// task rows (named by UID) or the whole project, for the chosen
/// baseline set. Undoable (closed write scope).
/// </summary>
internal sealed class BaselineClearHandler : VerbHandler<BaselineClearPayload, BaselineClearResult>
{
    protected override BaselineClearResult Run(MspSession session, BaselineClearPayload payload)
    {
        dynamic app = session.TypedApp;
        Project project = session.RequireProject();
        PjSaveBaselineTo slot = BaselineSlots.Slot(payload.BaselineNumber, payload.Interim);
        // A null or empty UID list means the whole project.
        bool wholeProject = payload.Uids == null || payload.Uids.Count == 0;

        var warnings = new List<string>();
        bool ok;
        using (MspWriteScope scope = WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            if (!wholeProject)
            {
                // Rows are selected inside the scope before BaselineClear, because with All false
                // the clear acts on the current selection.
                RowSelect.Select(app, project, payload.Uids, warnings, "baseline clear");
            }

            try
            {
                object result = app.BaselineClear(All: wholeProject, From: slot);
                // Only an explicit false counts as failure; a non-bool result, such as null, is
                // taken as success.
                ok = result is not bool cleared || cleared;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new VerbException("connector-error", $"baseline clear failed: {ex.Message.Split('\n')[0]}");
            }

            if (!ok)
            {
                // Throwing here still disposes the write scope on the way out.
                throw new VerbException("connector-error", "MS Project reported the baseline clear did not complete.");
            }
        }

        session.LogMessage(
            $"baseline clear: {(payload.Interim is { } i ? $"interim {i}" : $"baseline {payload.BaselineNumber ?? 0}")} ({(wholeProject ? "whole project" : $"{payload.Uids!.Count} task(s)")}).");
        return new BaselineClearResult
        {
            BaselineNumber = payload.Interim == null ? payload.BaselineNumber ?? 0 : null,
            Interim = payload.Interim,
            WholeProject = wholeProject,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }
}
