using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// `wbs.renumber` — redefine the WBS code mask for every outline level
/// (optionally with a code prefix on the top level), then renumber the
/// WBS codes of the selected task rows (named by UID) or the whole
/// project via the application's <c>WBSCodeRenumber</c>.
/// </summary>
internal sealed class WbsRenumberHandler : VerbHandler<WbsRenumberPayload, WbsRenumberResult>
{
    protected override WbsRenumberResult Run(MspSession session, WbsRenumberPayload payload)
    {
        dynamic app = session.TypedApp;
        Project project = session.RequireProject();

        bool wholeProject = payload.Uids == null || payload.Uids.Count == 0;

        var warnings = new List<string>();
        bool ok;
        using (MspWriteScope scope = WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            // Redefine the code mask for each existing outline level
            // first; only the top level carries the prefix.
            int deepest = 1;
            // Null entries in the task collection are skipped.
            foreach (Task? task in project.Tasks)
            {
                if (task != null)
                {
                    int level = ProjectDataReader.Safe(() => (int)task.OutlineLevel, 1);
                    if (level > deepest)
                    {
                        deepest = level;
                    }
                }
            }

            // Deepest starts at 1, so level 1 is always edited, even in a project with no tasks.
            for (int level = 1; level <= deepest; level++)
            {
                int lvl = level;
                try
                {
                    // `Sequence:` is the WBS Definition's sequence
                    // numbering type (ordered numbers).
                    if (payload.Prefix != null && lvl == 1)
                    {
                        // The prefix goes on the root level only.
                        app.WBSCodeMaskEdit(
                            CodePrefix: payload.Prefix,
                            Level: lvl,
                            Sequence: PjWBSSequence.pjWBSOrderedNumbers,
                            Length: "Any",
                            Separator: ".");
                    }
                    else
                    {
                        // CodePrefix is omitted here, so levels without a prefix get the method's
                        // own default.
                        app.WBSCodeMaskEdit(
                            Level: lvl,
                            Sequence: PjWBSSequence.pjWBSOrderedNumbers,
                            Length: "Any",
                            Separator: ".");
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed level only adds a warning; the loop carries on and the renumber
                    // still runs.
                    warnings.Add($"WBS mask level {lvl}: {ex.Message.Split('\n')[0]}");
                }
            }

            // Masks are redefined before selecting and renumbering, so renumbered codes follow the
            // new masks.
            if (!wholeProject)
            {
                RowSelect.Select(app, project, payload.Uids, warnings, "wbs renumber");
            }

            try
            {
                object result = app.WBSCodeRenumber(All: wholeProject);
                // Only an explicit false counts as failure; a non-bool result is taken as success.
                ok = result is not bool renumbered || renumbered;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new VerbException("connector-error", $"WBS renumber failed: {ex.Message.Split('\n')[0]}");
            }

            if (!ok)
            {
                // Throwing here still disposes the write scope on the way out.
                throw new VerbException("connector-error", "MS Project reported the WBS renumber did not complete.");
            }
        }

        session.LogMessage($"wbs renumber: {(wholeProject ? "whole project" : payload.Uids!.Count + " task(s)")}" +
            (payload.Prefix != null ? $", prefix \"{payload.Prefix}\"" : "") + ".");
        // Prefix is echoed as given, including null when none was sent.
        return new WbsRenumberResult
        {
            WholeProject = wholeProject,
            Prefix = payload.Prefix,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }
}
