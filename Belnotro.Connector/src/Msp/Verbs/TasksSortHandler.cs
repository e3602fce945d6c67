using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// `tasks.sort` — the MS Project `Sort` method: orders visible taskRows
/// by up to three fields (each ascending or descending). With
/// `renumber: true` the sort is permanent (task IDs are renumbered) and
/// runs inside an undoable write scope; without it the sort is
/// view-only.
/// </summary>
internal sealed class TasksSortHandler : VerbHandler<TasksSortPayload, TasksSortResult>
{
    protected override TasksSortResult Run(MspSession session, TasksSortPayload payload)
    {
        dynamic app = session.TypedApp;
        if (string.IsNullOrWhiteSpace(payload.Key1))
        {
            throw new VerbException("bad-payload", "key1 is required (a field name such as Start, Finish, Name, Priority)");
        }

        // Only an explicit true makes the sort permanent; null and false both give a view-only
        // sort.
        bool renumber = payload.Renumber == true;
        // Null means keep the outline.
        bool outline = payload.KeepOutline ?? true; // the Sort method's default

        void DoSort()
        {
            try
            {
                // Absent optional keys/orders are passed as Type.Missing
                // (the method's own default). Provided keys keep their
                // explicit true (ascending) / false (descending) order.
                app.Sort(
                    Key1: payload.Key1,
                    Ascending1: !(payload.Descending1 ?? false),
                    Key2: payload.Key2 ?? Type.Missing,
                    Ascending2: payload.Key2 != null ? !(payload.Descending2 ?? false) : Type.Missing,
                    Key3: payload.Key3 ?? Type.Missing,
                    Ascending3: payload.Key3 != null ? !(payload.Descending3 ?? false) : Type.Missing,
                    Renumber: renumber,
                    Outline: outline);
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
            {
                // Server-gone COM errors pass through unchanged, so the caller sees the lost
                // connection instead of a generic sort failure.
                throw;
            }
            catch (Exception ex)
            {
                // Only the first line of the COM message is kept.
                throw new VerbException(
                    "connector-error",
                    $"sort failed: {ex.Message.Split('\n')[0]} (check the field names; needs a task view active)");
            }
        }

        // Checked before any write scope opens or DoSort runs, so a refused request leaves the
        // schedule untouched.
        if (renumber && !outline)
        {
            throw new VerbException("refused", "a permanent (renumber) sort must keep the outline — set keepOutline true");
        }

        var warnings = new List<string>();
        // Only a permanent sort is wrapped in an undoable scope, which is disposed right after
        // DoSort.
        if (renumber)
        {
            using MspWriteScope scope = WriteSupport.OpenScope(session, payload.UndoLabel);
            DoSort();
        }
        else
        {
            DoSort();
        }

        // For example, Key1 "Start" with Descending1 true and Key2 "Name" give "sorted by Start
        // desc, Name within outline (view only)".
        var keys = new List<string> { payload.Key1 + (payload.Descending1 == true ? " desc" : "") };
        if (payload.Key2 != null)
        {
            keys.Add(payload.Key2 + (payload.Descending2 == true ? " desc" : ""));
        }

        if (payload.Key3 != null)
        {
            keys.Add(payload.Key3 + (payload.Descending3 == true ? " desc" : ""));
        }

        string applied = "sorted by " + string.Join(", ", keys)
            + (outline ? " within outline" : "")
            + (renumber ? ", renumbered" : " (view only)");
        session.LogMessage($"sort: {applied}");

        return new TasksSortResult
        {
            Applied = applied,
            Renumbered = renumber,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }
}
