using System;
using System.Collections.Generic;
using System.Linq;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>table.define — create / replace / rename / delete a task or resource table, in the global file.
/// (Tables are always task-vs-resource tables in MS Project; the payload's optional `Resource` flag picks
/// the resource kind, `kind` is otherwise ignored.) COM write — serialised.</summary>
internal sealed class TableDefineHandler : VerbHandler<TableDefinePayload, TableDefineResult>
{
    /// <summary>
    /// One of three paths runs: delete, rebuild from columns, or rename/change properties. Each
    /// path checks existence before its first COM write.
    /// </summary>
    protected override TableDefineResult Run(MspSession session, TableDefinePayload p)
    {
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project project = session.RequireProject();
        if (string.IsNullOrWhiteSpace(p.Name)) throw new VerbException("bad-payload", "name is required");
        // Only an explicit true selects a resource table; null or false means a task table.
        bool taskTable = p.ResourceTable != true;
        List<string> catalogue = ViewDefinitions.Names(taskTable ? project.TaskTableList : project.ResourceTableList);
        List<string> inFile = catalogue.Where(n => ViewDefinitions.TableInFile(project, n, taskTable)).ToList();
        string own = ViewDefinitions.OwnName(inFile, p.Name);
        // Delete and the Organizer rename use own, while the TableEditEx calls pass p.Name as
        // sent.
        bool exists = inFile.Contains(own) || ViewDefinitions.TableInFile(project, own, taskTable);
        var warnings = new List<string>();
        // Counts columns already written, so a failure partway through can say how far the rebuild
        // got.
        int added = 0;
        string what;

        try
        {
            if (p.Delete == true)
            {
                // The catalogue and in-file lists go into the error.
                if (!exists) throw ViewDefinitions.NotInFile("table", p.Name, catalogue, inFile);
                // EditDelete's selection rule: the table CURRENTLY APPLIED to the active view cannot be
                // deleted, and saying so throws — re-apply another same-kind table first.
                if (string.Equals(ViewDefinitions.Str(project.CurrentTable), own, StringComparison.OrdinalIgnoreCase))
                {
                    app.TableApply("Entry");
                    warnings.Add($"\"{p.Name}\" was the table applied - Entry is applied now");
                }
                what = ViewDefinitions.OrganizerRenameOrDelete(app, project,
                    Microsoft.Office.Interop.MSProject.PjOrganizer.pjTables, own, newName: null, delete: true,
                    what: "table");
            }
            else if (p.Columns is { Count: > 0 } columns)
            {
                // Replacing needs Overwrite set to true; without it nothing is written.
                if (exists && p.Overwrite != true) throw ViewDefinitions.Exists("table", p.Name);
                // The table is (re)built one column at a time — the same calls that laid it out on screen.
                // The first call creates the table (overwriting an existing one), each next call adds a column.
                bool first = true;
                foreach (TableColumnSpec c in columns)
                {
                    // This is checked per column, so a blank field on a later column throws after
                    // the earlier columns were written. The VerbException passes through without
                    // the column count.
                    if (string.IsNullOrWhiteSpace(c.Field))
                        throw new VerbException("bad-payload", "every column needs a field");
                    // The new name, show-in-menu and first-column lock ride only the first,
                    // creating call; later calls leave them missing and address the table by its new name.
                    app.TableEditEx(
                        first ? p.Name : p.NewName ?? p.Name,
                        taskTable,
                        first,
                        first ? true : Type.Missing,
                        first && p.NewName != null ? p.NewName : Type.Missing,
                        Type.Missing,
                        c.Field,
                        c.Title ?? (object)Type.Missing,
                        c.Width ?? (object)Type.Missing,
                        c.Align != null ? ViewDefinitions.AlignOf(c.Align) : Type.Missing,
                        first ? (p.ShowInMenu ?? (object)Type.Missing) : Type.Missing,
                        first ? (p.LockFirstColumn ?? (object)Type.Missing) : Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        c.Wrap ?? (object)Type.Missing,
                        Type.Missing);
                    first = false;
                    added++;
                }
                // Example: columns Name (titled "Task") and Duration on a new task table give:
                // created table "X" with 2 column(s): Task, Duration.
                what = (exists ? "replaced" : "created")
                    + (taskTable ? "" : " resource") + " table \"" + (p.NewName ?? p.Name)
                    + "\" with " + added + " column(s): "
                    + string.Join(", ", columns.Select(c => c.Title ?? c.Field));
            }
            else
            {
                // A bare rename (no show-in-menu / first-column-lock keys) goes through the Organizer;
                // those table properties are set in place on an existing table.
                if (p.NewName != null && p.ShowInMenu == null && p.LockFirstColumn == null)
                {
                    if (!exists) throw ViewDefinitions.NotInFile("table", p.Name, catalogue, inFile);
                    what = ViewDefinitions.OrganizerRenameOrDelete(app, project,
                        Microsoft.Office.Interop.MSProject.PjOrganizer.pjTables, own, p.NewName, false, "table");
                }
                else
                {
                    // Without columns, a table that is not in the file cannot be made here.
                    if (!exists) throw new VerbException("bad-payload",
                        $"table \"{p.Name}\": give its columns to create it");
                    app.TableEditEx(p.Name,
                        taskTable,
                        Type.Missing,
                        Type.Missing,
                        p.NewName ?? Type.Missing,
                        Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        p.ShowInMenu ?? (object)Type.Missing,
                        p.LockFirstColumn ?? (object)Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    what = "changed table \"" + (p.NewName ?? p.Name) + "\"";
                }
            }
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        { throw; }
        catch (VerbException) { throw; }
        catch (Exception ex)
        {
            // Any other failure becomes "refused" with only the first line of the inner message. A
            // lost server and VerbExceptions pass through unchanged.
            var reason = "refused";
            throw new VerbException(reason,
                $"table \"{p.Name}\"{(added > 0 ? $" after {added} column(s)" : "")}: "
                + $"{(ex.InnerException ?? ex).Message.Split('\n')[0]}");
        }

        session.LogMessage("table: " + what);
        return new TableDefineResult { Applied = what, Columns = added, Warnings = WriteSupport.OrNull(warnings) };
    }
}
