using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// The Timeline's content, in move order, with each element's task name. <see cref="TimelineWalk.Walk"/> moves the user's cursor through
/// every element; names resolve live by UID.
/// </summary>
internal sealed class TimelineGetHandler : VerbHandler<TimelineGetPayload, TimelineGetResult>
{
    protected override TimelineGetResult Run(MspSession session, TimelineGetPayload payload)
    {
        var project = session.RequireProject();
        var warnings = new List<string>();
        var uids = new List<int>();
        // Starts true so that, if the current setting cannot be read, the finally turns screen
        // updating back on.
        var frozen = true;
        try { frozen = session.TypedApp.ScreenUpdating; session.TypedApp.ScreenUpdating = false; } catch { } // no Gantt flicker behind the view switch
        (int Rows, int? BarCount) walk;
        try
        {
            walk = TimelineWalk.Walk(session, uid =>
            {
                uids.Add(uid);
                return true;
            }, warnings);
        }
        finally
        {
            // Runs even when the walk throws, so the caller's screen-updating state is always put
            // back.
            try { session.TypedApp.ScreenUpdating = frozen; } catch { }
        }
        // Names are looked up after the walk, one per UID in the same order. An unknown or failing
        // UID gives "" so both lists stay aligned.
        var names = uids.Select(u =>
        {
            try { return WriteSupport.TryTask(project, u)?.Name ?? ""; }
            catch { return ""; }
        }).ToList();
        // "?" stands for a bar count that could not be read.
        session.LogMessage($"timeline: {uids.Count} element(s) in {walk.Rows} row(s), {walk.BarCount?.ToString() ?? "?"} bar(s)");
        return new TimelineGetResult
        {
            Uids = uids,
            Names = names,
            Rows = walk.Rows,
            Bars = walk.BarCount,
            Warnings = WriteSupport.OrNull(warnings)
        };
    }
}
