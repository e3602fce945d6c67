/*
 * Narrows the MS Project view to a requested set of tasks, and undoes that narrowing. The set
 * handler writes a yes/no flag field on every task, true for the requested unique IDs and false
 * for the rest, then applies the filter named belnotro. It saves the filter that was active
 * beforehand in BelnotroFilter.PreFilterName. The clear handler reapplies that saved filter,
 * resets it and clears the flags, so a clear is meant to follow a set. Both handlers pick the flag
 * field through BelnotroFilter.PickFlagField and write inside one WriteSupport scope labelled with
 * the payload's undo label.
 */
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Connector.Msp.Verbs;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

// Inside the namespace, so the alias is found before the namespace Belnotro.Connector.Msp.
using Msp = Microsoft.Office.Interop.MSProject;

internal sealed class FilterSetHandler : VerbHandler<FilterSetPayload, FilterSetResult>
{
    protected override FilterSetResult Run(MspSession session, FilterSetPayload payload)
    {
        Msp.Application app = session.TypedApp;
        Msp.Project proj = session.RequireProject();

        var warnings = new List<string>();
        var missedUids = new List<ItemError>();
        var found = new HashSet<int>();
        // IDs that don't resolve become per-item errors in Failed and don't stop the call; the
        // HashSet collapses duplicates, so uids {5, 5, 9} with task 9 missing give found = {5}.
        foreach (int uid in payload.Uids)
        {
            if (WriteSupport.TryTask(proj, uid) != null) found.Add(uid);
            else missedUids.Add(WriteSupport.NotFoundError(uid, "task"));
        }

        // Use Flag20 unless it carries a custom title.
        int flagField = BelnotroFilter.PickFlagField(app);
        if (flagField != 20)
            warnings.Add($"Flag20 carries a custom title - using Flag{flagField} for the belnotro filter.");

        // Pre-filter filter to restore on clear - unless it's already a belnotro one.
        try
        {
            string current = proj.CurrentFilter;
            // A current filter of belnotro isn't saved, so repeated set calls keep the filter from
            // before the first one; otherwise clear would reapply belnotro itself.
            if (!string.IsNullOrWhiteSpace(current)
                && !string.Equals(current, "belnotro", StringComparison.Ordinal))
                BelnotroFilter.PreFilterName = current;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { /* CurrentFilter unreadable - skip */ }

        int flagged = 0, writeFailures = 0;
        Exception? firstWriteError = null;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            // Every task is visited, not only the found ones, so flags left by an earlier set on
            // other rows are turned off. A write happens only when the value differs. A
            // server-gone COM error still propagates, while other failures are counted and the
            // first one is kept for the messages below.
            foreach (Msp.Task t in proj.Tasks)
            {
                if (t is null) continue;
                try
                {
                    bool want = found.Contains(t.UniqueID);
                    if (TaskFields.GetFlag(t, flagField) != want)
                        TaskFields.SetFlag(t, flagField, want);
                    if (want) flagged++;
                }
                catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
                catch (Exception ex)
                {
                    writeFailures++;
                    firstWriteError ??= ex;
                }
            }
        }

        // flagged counts wanted rows whose flag check passed, so zero here with matches means
        // every matching row threw; for example, 3 found and 3 failures are refused instead of
        // applying a filter that shows nothing.
        if (found.Count > 0 && flagged == 0)
        {
            string why = firstWriteError is COMException cex
                ? $"0x{cex.HResult:X8} {cex.Message}"
                : firstWriteError?.Message ?? "no write attempted";
            throw new VerbException("refused",
                $"writing Flag{flagField} failed on every matching row ({why}) - filter NOT applied.");
        }

        // With no matching uid the filter isn't applied, though the loop above has still cleared
        // stale flags.
        if (found.Count > 0)
        {
            BelnotroFilter.EnsureFilter(app, flagField);
            app.FilterApply("belnotro");
        }
        if (writeFailures > 0)
            warnings.Add($"{writeFailures} flag write(s) failed (first: {firstWriteError?.Message}).");

        session.LogMessage($"filter: filtered to {flagged} row(s) via Flag{flagField}.");
        return new FilterSetResult
        {
            Succeeded = flagged,
            Failed = WriteSupport.OrNull(missedUids),
            Warnings = WriteSupport.OrNull(warnings),
            Flagged = flagged
        };
    }
}

internal sealed class FilterClearHandler : VerbHandler<FilterClearPayload, FilterClearResult>
{
    protected override FilterClearResult Run(MspSession session, FilterClearPayload payload)
    {
        Msp.Application app = session.TypedApp;
        Msp.Project proj = session.RequireProject();

        string? current = null;
        try { current = proj.CurrentFilter; } catch { /* unreadable - do nothing */ }

        // The view is only restored when belnotro is the active filter: the saved pre-filter is
        // tried first, then All Tasks, stopping at the first one that applies.
        if (string.Equals(current, "belnotro", StringComparison.Ordinal))
        {
            bool restored = false;
            foreach (string candidate in new[] { BelnotroFilter.PreFilterName, "All Tasks" })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                try { app.FilterApply(candidate); restored = true; }
                catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
                catch (Exception ex) { session.LogMessage($"filter: restoring \"{candidate}\" failed ({ex.Message})."); continue; }
                break;
            }
            if (!restored)
                session.LogMessage("filter: couldn't restore the previous filter - pick one manually in MS Project (View > Filter).");
        }
        // Reset even when the belnotro filter wasn't active, so a later set saves a fresh previous
        // filter.
        BelnotroFilter.PreFilterName = null;

        int flagField;
        // If no flag field can be chosen, the call returns an empty result without touching any
        // flags.
        try { flagField = BelnotroFilter.PickFlagField(app); }
        catch (VerbException) { return new FilterClearResult(); }

        int cleared = 0;
        using (var scope = WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            foreach (Msp.Task t in proj.Tasks)
            {
                if (t is null) continue;
                try
                {
                    if (TaskFields.GetFlag(t, flagField) == true)
                    {
                        TaskFields.SetFlag(t, flagField, false);
                        cleared++;
                    }
                }
                catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
                catch { }
            }
        }
        session.LogMessage($"filter: cleared ({cleared} flag(s) reset).");
        return new FilterClearResult();
    }
}
