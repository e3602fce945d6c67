/*
 * Handles one filter.define request by first resolving the requested name against the filters
 * stored in the open project, then choosing one path: delete, build from criteria, rename through
 * the Organizer, or edit the filter's properties in place. The build path makes one FilterEdit
 * call per criterion. Any MS Project failure other than a vanished COM server is rethrown as
 * "refused", with the number of lines already written. The outcome text is logged and returned
 * with that line count and any warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>filter.define — create / replace / rename / delete a task or resource filter, in the global
/// file. MSP's FilterEdit takes one field + And/Or per call: the first criterion (re)creates the filter,
/// each next one is appended with its own operation (and by default). COM write — serialised.</summary>
internal sealed class FilterDefineHandler : VerbHandler<FilterDefinePayload, FilterDefineResult>
{
    protected override FilterDefineResult Run(MspSession session, FilterDefinePayload p)
    {
        Microsoft.Office.Interop.MSProject.Application app = session.TypedApp;
        Microsoft.Office.Interop.MSProject.Project project = session.RequireProject();
        if (string.IsNullOrWhiteSpace(p.Name)) throw new VerbException("bad-payload", "name is required");
        // Only an explicit true selects a resource filter; a null ResourceFilter means a task
        // filter.
        bool taskFilter = p.ResourceFilter != true;
        List<string> catalogue = ViewDefinitions.Names(taskFilter ? project.TaskFilterList : project.ResourceFilterList);
        // The full catalogue is kept apart from this in-file subset, so that not-found errors can
        // be given both lists.
        List<string> inFile = catalogue.Where(n => ViewDefinitions.FilterInFile(project, n, taskFilter)).ToList();
        // All later existence checks, deletes and in-place edits address the filter by this
        // resolved name, not by the raw payload name.
        string own = ViewDefinitions.OwnName(inFile, p.Name);
        // A filter counts as existing if its resolved name is in the in-file list or if
        // FilterInFile confirms that name directly.
        bool exists = inFile.Contains(own) || ViewDefinitions.FilterInFile(project, own, taskFilter);
        var warnings = new List<string>();
        // Counts criteria already sent to MS Project, so a failure on the third criterion is
        // reported as "after 2 line(s)".
        int added = 0;
        string what;

        try
        {
            if (p.Delete == true)
            {
                if (!exists) throw ViewDefinitions.NotInFile("filter", p.Name, catalogue, inFile);
                // EditDelete's selection rule: the filter CURRENTLY APPLIED cannot be deleted, and saying
                // so throws — re-apply All Tasks / All Resources first.
                if (string.Equals(ViewDefinitions.Str(project.CurrentFilter), own, StringComparison.OrdinalIgnoreCase))
                {
                    // Applying the catch-all filter first is what allows the delete to go through.
                    app.FilterApply(taskFilter ? "All Tasks" : "All Resources");
                    warnings.Add($"\"{p.Name}\" was the filter applied - {(taskFilter ? "All Tasks" : "All Resources")} is applied now");
                }
                what = ViewDefinitions.OrganizerRenameOrDelete(app, project,
                    Microsoft.Office.Interop.MSProject.PjOrganizer.pjFilters, own, newName: null, delete: true,
                    what: "filter");
            }
            else if (p.Criteria is { Count: > 0 } criteria)
            {
                // Without Overwrite, an existing filter is refused before any COM call is made.
                if (exists && p.Overwrite != true) throw ViewDefinitions.Exists("filter", p.Name);
                bool first = true;
                foreach (FilterCriterion c in criteria)
                {
                    if (string.IsNullOrWhiteSpace(c.Field))
                        throw new VerbException("bad-payload", "every criterion needs a field");
                    string test = ViewDefinitions.TestOf(c.Test);
                    // A null operation defaults to and, and the symbols & and | are accepted as
                    // aliases. The first criterion's operation is also validated here, even though
                    // its FilterEdit call does not pass it.
                    string how = (c.Operation ?? "and").Trim().ToLowerInvariant() switch
                    {
                        "and" or "&" => "And",
                        "or" or "|" => "Or",
                        var o => throw new VerbException("bad-payload", $"operation '{o}': and | or"),
                    };
                    // Only this call passes NewName, so every later call must address the filter
                    // by the new name.
                    if (first)
                    {
                        // Create/replace: the whole definition (name + flags) rides the first call.
                        app.FilterEdit(p.Name, taskFilter, true, true,
                            Type.Missing,
                            (p.NewName ?? Type.Missing), c.Field, Type.Missing, test, c.Value,
                            Type.Missing,
                            p.ShowInMenu ?? (object)Type.Missing, p.ShowSummaryTasks ?? (object)Type.Missing);
                    }
                    else
                    {
                        // Here the fifth-from-last argument carries the And/Or join for this
                        // appended line.
                        app.FilterEdit(p.NewName ?? p.Name, taskFilter, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, "", c.Field, test, c.Value, how, Type.Missing, Type.Missing);
                    }
                    first = false;
                    added++;
                }
                // Each line after the first is prefixed with its operation as the payload spelled
                // it, lowercased, so an alias such as & shows up as "&" in this text.
                what = (exists ? "replaced" : "created")
                    + (taskFilter ? "" : " resource") + " filter \"" + (p.NewName ?? p.Name)
                    + "\" with " + added + " line(s): "
                    + string.Join(" ", criteria.Select((c, i) =>
                        (i > 0 ? (c.Operation ?? "and").ToLowerInvariant() + " " : "")
                        + c.Field + " " + ViewDefinitions.TestOf(c.Test) + " " + c.Value));
            }
            else
            {
                // A bare rename (no show-in-menu / show-summary-tasks keys) goes through the Organizer;
                // those filter properties are set in place on an existing filter.
                if (p.NewName != null && p.ShowInMenu == null && p.ShowSummaryTasks == null)
                {
                    if (!exists) throw ViewDefinitions.NotInFile("filter", p.Name, catalogue, inFile);
                    // The rename goes through the Organizer using the resolved name, and the text
                    // it returns becomes the result.
                    what = ViewDefinitions.OrganizerRenameOrDelete(app, project,
                        Microsoft.Office.Interop.MSProject.PjOrganizer.pjFilters, own, p.NewName, false, "filter");
                }
                else
                {
                    if (!exists) throw new VerbException("bad-payload",
                        $"filter \"{p.Name}\": give its criteria to create it");
                    // Any key the payload leaves out is passed as Missing, so that property of the
                    // existing filter keeps its current value.
                    app.FilterEdit(own, taskFilter, Type.Missing, Type.Missing, Type.Missing,
                        p.NewName ?? Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        p.ShowInMenu ?? (object)Type.Missing, p.ShowSummaryTasks ?? (object)Type.Missing);
                    what = "changed filter \"" + (p.NewName ?? p.Name) + "\"";
                }
            }
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex))
        { throw; }
        catch (VerbException) { throw; }
        catch (Exception ex)
        {
            // Only the first line of the innermost exception's message is kept, which keeps the
            // refusal to a single line.
            throw new VerbException("refused",
                $"filter \"{p.Name}\"{(added > 0 ? $" after {added} line(s)" : "")}: "
                + $"{(ex.InnerException ?? ex).Message.Split('\n')[0]}");
        }

        session.LogMessage("filter: " + what);
        return new FilterDefineResult { Applied = what, Lines = added, Warnings = WriteSupport.OrNull(warnings) };
    }
}
