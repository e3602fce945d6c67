/*
 * Runs a fixed series of read-only operations on the open project and prints the undo list's count
 * and top label before and after each one, so that the first change points to a read that records
 * undo history. Run fetches the application and project once, and the local helpers share them.
 * Top formats the undo state, and Arm writes one labelled change inside an undo transaction. Stage
 * arms first when the list is empty, then runs one action and logs the comparison. Stages run in
 * the order listed, from single property reads up to the full reader and the XML export.
 */
using Microsoft.Office.Interop.MSProject;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Connector.Msp;

/// <summary>
/// Diagnostic only. It finds WHICH read operation adds an entry to MSP's
/// native undo stack.
///
/// Method: open one labelled undo transaction ('belnotro bisect') that toggles a
/// task's Priority between 600 and 700, so the stack has a known anchor. Then
/// run each read-family operation staged, one at a time, and compare the
/// visible top-of-stack label before/after. The first step that changes it is
/// the leaker.
/// </summary>
internal static class UndoBisect
{
    public static int Run(MspSession session)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();

        string Top()
        {
            try
            {
                // Item 1 is read as the top entry; for example, a count of 3 prints as 3 followed
                // by that item's label.
                int n = app.GetUndoListCount();
                return n < 1 ? "empty" : $"{n} (top \"{app.GetUndoListItem(1)}\")";
            }
            catch (Exception ex) { return "unreadable: " + ex.Message; }
        }

        void Arm(string label)
        {
            app.OpenUndoTransaction(label, Type.Missing);
            // The finally block closes the transaction even if the write throws, so no undo
            // transaction is left open.
            try
            {
                var anchor = project.Tasks[5];
                // Toggling makes sure the value really changes: 700 becomes 600, and any other
                // value becomes 700.
                anchor.Priority = anchor.Priority == 700 ? 600 : 700;
            }
            finally { app.CloseUndoTransaction(); }
        }

        void Stage(string name, Action act)
        {
            int depth;
            // An unreadable count is treated as 0, so the stage still arms and has a label to
            // compare.
            try { depth = app.GetUndoListCount(); } catch { depth = 0; }
            if (depth < 1) Arm("belnotro bisect arm");

            string left = Top();
            // A throwing action is reported, and its before/after line is still printed.
            try { act(); }
            catch (Exception ex) { Console.WriteLine($"{name,-34} threw {ex.GetType().Name}: {ex.Message}"); }
            Console.WriteLine($"{name,-34} before {left,-40} after {Top()}");
        }

        // Walk every task and run one read.
        void EveryTask(Action<Task> read)
        {
            // Null entries in the task collection are skipped before the read runs.
            foreach (Task t in project.Tasks)
                if (t != null) read(t);
        }

        Console.WriteLine("start: " + Top());

        // This stage creates the labelled anchor itself, so its after column should show that
        // label on top.
        Stage("arm (labelled transaction)",
            () => Arm("belnotro bisect"));

        Stage("Tasks.Count",
            () => { _ = project.Tasks.Count; });

        Stage("foreach ID",
            () => EveryTask(t => { _ = t.ID; }));

        Stage("foreach UniqueID + Name",
            () => EveryTask(t => { _ = t.UniqueID; _ = t.Name; }));

        Stage("foreach WBS",
            () => EveryTask(t => { _ = t.WBS; }));

        Stage("foreach Summary + Milestone",
            () => EveryTask(t => { _ = t.Summary; _ = t.Milestone; }));

        Stage("foreach OutlineParent.UniqueID",
            () => EveryTask(t => { _ = t.OutlineParent?.UniqueID; }));

        Stage("foreach OutlineLevel",
            () => EveryTask(t => { _ = t.OutlineLevel; }));

        Stage("foreach Start + Finish + Duration",
            () => EveryTask(t => { _ = t.Start; _ = t.Finish; _ = t.Duration; }));

        Stage("foreach Notes",
            () => EveryTask(t => { _ = t.Notes; }));

        Stage("foreach Predecessors + Successors",
            () => EveryTask(t => { _ = t.Predecessors; _ = t.Successors; }));

        Stage("foreach ResourceNames",
            () => EveryTask(t => { _ = t.ResourceNames; }));

        Stage("foreach GetField(Text1)",
            () => EveryTask(t => { t.GetField(PjField.pjTaskText1); }));

        // This is the same read as the plain ID stage, but inside a retry scope, so any difference
        // comes from the scope.
        Stage("RetryScope + foreach ID",
            () => { using (ComMessageFilter.RetryScope(8000)) EveryTask(t => { _ = t.ID; }); });

        Stage("session.DataVersion",
            () => { _ = session.DataVersion; });

        Stage("ProjectDataReader.ReadTasks(All)",
            () => ProjectDataReader.ReadTasks(project, TaskReadSet.All()));

        Stage("MspdiExport.ReadTasks (FileSaveAs xml)",
            () => MspdiExport.ReadTasks(session, project, m => Console.WriteLine("    " + m)));

        Console.WriteLine("end: " + Top());
        return 0;
    }
}
