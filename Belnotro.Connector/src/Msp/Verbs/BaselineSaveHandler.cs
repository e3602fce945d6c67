using System;
using System.Collections.Generic;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>baseline.save</c> — saves a baseline (or an interim set), for the whole project or for the tasks with the given Uids.
///
/// Fails loudly on anything that isn't a successful baseline write — a caller wrongly assuming a baseline exists is worse than
/// a failure. Reports whether baseline 0 already held data before the save.
/// </summary>
internal sealed class BaselineSaveHandler : VerbHandler<BaselineSavePayload, BaselineSaveResult>
{
    /// <summary>
    /// Scan cap for the existing-baseline probe below. A probe that can't find a populated task within the cap just leaves
    /// <see cref="BaselineSaveResult.Overwrote"/> false rather than guessing.
    /// </summary>
    private const int ProbeCap = 20;

    protected override BaselineSaveResult Run(MspSession session, BaselineSavePayload payload)
    {
        // A null BaselineNumber means baseline 0.
        int numeric = payload.BaselineNumber ?? 0;
        var slot = BaselineSlots.Slot(payload.BaselineNumber, payload.Interim);
        bool wholeProject = payload.Uids == null || payload.Uids.Count == 0;

        var errors = new List<string>();
        var app = session.TypedApp;
        var project = session.RequireProject();

        // Record whether baseline 0 looks already populated, read BEFORE the save that's about to (re)write it: the first tasks'
        // BaselineStart is probed, up to ProbeCap tasks, so the probe stays cheap on a big file.
        bool overwrote = false;
        // Only a plain baseline 0 is probed; an interim set or another number keeps Overwrote
        // false.
        if (numeric == 0 && payload.Interim == null)
        {
            int seen = 0;
            if (project.Tasks != null)
                foreach (Microsoft.Office.Interop.MSProject.Task task in project.Tasks)
                {
                    if (task == null) continue;
                    // Any probed task with a BaselineStart marks the baseline as populated.
                    if (ProjectDataReader.SafeDate(() => task.BaselineStart) != null) { overwrote = true; break; }
                    // Null tasks don't count toward the cap; with ProbeCap 20, a file whose first
                    // 20 tasks lack a baseline reports false even if later ones have one.
                    if (++seen >= ProbeCap) break;
                }
        }
        else
            session.LogMessage($"baseline: existing-data probe only implemented for baseline 0 - overwrote reported false for baseline {numeric}.");

        // Disposed at method exit, including when the failed-save exception below is thrown.
        using var scope = WriteSupport.OpenScope(session, payload.UndoLabel);

        // A non-whole-project BaselineSave acts on the selected tasks, so the Uids must be
        // selected first.
        if (!wholeProject)
        {
            RowSelect.Select(app, project, payload.Uids!, errors, "baseline save");
            if (errors.Count > 0)
                throw new VerbException("connector-error", "Baseline save could not select every requested task: " + string.Join("; ", errors));
        }

        bool ok = app.BaselineSave(
            wholeProject,                         // whole project, or only the selected tasks
            Type.Missing,
            slot,                                 // baseline or interim slot
            Type.Missing,
            Type.Missing, Type.Missing);

        // Anything but an explicit true from MS Project is a failure.
        if (ok != true)
            throw new VerbException("connector-error", "MS Project reported the baseline save did not complete.");

        return new BaselineSaveResult
        {
            BaselineNumber = payload.Interim == null ? numeric : 0,
            Interim = payload.Interim,
            WholeProject = wholeProject,
            Overwrote = overwrote
        };
    }
}
