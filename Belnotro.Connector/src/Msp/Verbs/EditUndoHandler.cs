using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>edit.undo</c> — reverts MS Project's own edit history one step at a time, stopping at the first step that Undo
/// returns false for. With an expected label, the top of the undo stack must match it, and only that one step is undone.
/// </summary>
internal sealed class EditUndoHandler : VerbHandler<EditUndoPayload, EditUndoResult>
{
    protected override EditUndoResult Run(MspSession session, EditUndoPayload payload)
    {
        var app = session.TypedApp;
        // Clamped to 1..20: a null or 0 count gives 1, a count of 50 gives 20.
        int count = Math.Clamp(payload.Count ?? 1, 1, 20);

        // Read before any undo, so TopLabel reports the entry on top when the verb started.
        var (top, topSource) = TopOfUndoStack(app);

        // With an expected label, refuse unless it is on top of the stack, and then undo just that one step.
        string? expect = payload.ExpectLabel;
        // An empty expected label is treated the same as none.
        if (expect is not null && expect.Length > 0)
        {
            // An unreadable top refuses rather than undoing blindly; the message adds the last
            // transaction-close error and whether a write scope is open.
            if (top is null)
                throw new VerbException("undo-mismatch",
                    $"could not read MS Project's undo list ({topSource}" +
                    $"{(MspWriteScope.LastCloseError is { } lastCloseError ? "; the last transaction close failed: " + lastCloseError : "")}" +
                    $"; write scope open: {MspWriteScope.IsOpen}), so the undo was not attempted.");
            if (!TransactionLabel.Matches(top, expect))
                throw new VerbException("undo-mismatch",
                    $"the top of MS Project's undo stack is \"{top}\", not \"{expect}\" — nothing was undone. " +
                    $"Stack (newest first): {UndoStackText(app, 5)}");
            // A matching label overrides the requested count.
            count = 1;
        }

        int undone = 0;
        for (int i = 0; i < count; i++)
        {
            try
            {
                // One step per call, so undone counts exactly the steps reverted; false stops the
                // loop.
                bool result = app.Undo(1);
                if (result == false) break;        // nothing left to undo — the natural "stop"
                undone++;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch { break; }                       // any other hiccup = stop, report what was reverted so far
        }
        session.LogMessage($"undo: reverted {undone}/{count} transaction(s).");

        // A warning appears whenever fewer than count steps were reverted, including when the list
        // simply ran out.
        return new EditUndoResult
        {
            Undone = undone,
            TopLabel = top,
            Warnings = undone < count
                ? new[] { $"MS Project refused the undo ({undone} of {count} reverted): nothing left to undo, or a dialog, the File menu or a cell being edited is open in MS Project — close it and try again" }
                : null
        };
    }

    /// <summary>
    /// The newest <c>max</c> entries of the undo list, quoted, plus the total count — for an <c>undo-mismatch</c> diagnostic.
    /// An unreadable list reports the error instead.
    /// </summary>
    internal static string UndoStackText(Microsoft.Office.Interop.MSProject.Application app, int max)
    {
        try
        {
            // Index 1 is the newest entry; with 8 entries and max 5, five are quoted, followed by
            // "… (8 in all)".
            int count = app.GetUndoListCount();
            var shown = new List<string>();
            for (int i = 1; i <= Math.Min(count, max); i++)
                shown.Add("\"" + app.GetUndoListItem(i) + "\"");
            return string.Join(", ", shown) + (count > max ? $" … ({count} in all)" : $" ({count} in all)");
        }
        catch (Exception ex)
        {
            // Never throws, so building a mismatch message can't itself fail.
            return "(unreadable: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// The newest undo-list entry's description, or null together with the reason it couldn't be read, so
    /// <c>undo-mismatch</c> can say why. An empty list is a real state too, and says so.
    /// </summary>
    internal static (string? Top, string Source) TopOfUndoStack(Microsoft.Office.Interop.MSProject.Application app)
    {
        int count;
        // Read failures return null with the reason instead of throwing.
        try { count = app.GetUndoListCount(); }
        catch (Exception ex) { return (null, "GetUndoListCount failed: " + ex.GetType().Name + " " + ex.Message); }
        // An empty list is reported as such, not as a read failure.
        if (count < 1) return (null, "the undo list is empty");
        // Item 1 is the newest undo entry.
        try { return (app.GetUndoListItem(1), $"{count} on the stack"); }
        catch (Exception ex) { return (null, $"GetUndoListItem(1) failed with {count} on the stack: " + ex.GetType().Name + " " + ex.Message); }
    }
}
