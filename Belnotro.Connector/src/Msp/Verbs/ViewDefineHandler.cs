using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Views (single or combination): create / redefine via Application.ViewEditSingle (Name, Create, NewName, Screen,
/// ShowInMenu, HighlightFilter, Table, Filter, Group) or ViewEditCombination (Name, Create, NewName, TopView,
/// BottomView, ShowInMenu) for a combination, rename / delete via the Organizer. Delete-of-current first switches
/// to Gantt Chart.
/// </summary>
internal sealed class ViewDefineHandler : VerbHandler<ViewDefinePayload, ViewDefineResult>
{
    protected override ViewDefineResult Run(MspSession session, ViewDefinePayload p)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        if (string.IsNullOrWhiteSpace(p.Name))
            throw new VerbException("bad-payload", "name is required");
        var warnings = new List<string>();

        // The file's own view names are the only names belnotro changes: the view list also reports
        // views that do not live in this file.
        var viewNames = ViewDefinitions.Names(project.ViewList);
        // Each listed name costs up to two COM lookups, one for single views and one for
        // combinations.
        var own = viewNames.Where(n => ViewDefinitions.ViewInFile(project, n)).ToList();
        // The name a request came in resolves to the own view's name under any case.
        var name = ViewDefinitions.OwnName(own, p.Name);
        // The direct lookup also covers a name that exists in the file but was missing from the
        // list.
        var existsHere = own.Contains(name) || ViewDefinitions.ViewInFile(project, name);
        string applied;
        // Either combination field alone selects the combination path. A missing partner is
        // refused below, not ignored.
        var hasCombo = !string.IsNullOrWhiteSpace(p.TopView) || !string.IsNullOrWhiteSpace(p.BottomView);
        // True when no definition field is set. A NewName alone then means a plain Organizer
        // rename instead of a redefinition.
        var organizerOnly = !hasCombo && p.Screen == null && p.Table == null && p.Filter == null && p.Group == null
                            && p.HighlightFilter == null && p.ShowInMenu == null;

        try
        {
            if (p.Delete == true)
            {
                if (!existsHere) throw ViewDefinitions.NotInFile("view", p.Name, viewNames, own);
                // Switch away first when this is the view showing (Gantt Chart is the default).
                if (string.Equals(ViewDefinitions.Str(project.CurrentView), name, StringComparison.OrdinalIgnoreCase))
                {
                    ((_MSProject)app).ViewApply("Gantt Chart");
                    warnings.Add($"\"{p.Name}\" was the view showing - Gantt Chart is showing now");
                }
                // The Organizer gets the file's own spelling in name, while messages echo the
                // requested p.Name.
                applied = ViewDefinitions.OrganizerRenameOrDelete(app, project, PjOrganizer.pjViews, name, null, true, "view");
            }
            else if (organizerOnly && p.NewName != null)
            {
                if (!existsHere) throw ViewDefinitions.NotInFile("view", p.Name, viewNames, own);
                applied = ViewDefinitions.OrganizerRenameOrDelete(app, project, PjOrganizer.pjViews, name, p.NewName, false, "view");
            }
            else
            {
                // An existing view of the requested name is only replaced with overwrite.
                if (existsHere && p.Overwrite != true) throw ViewDefinitions.Exists("view", p.Name);
                if (hasCombo)
                {
                    if (string.IsNullOrWhiteSpace(p.TopView) || string.IsNullOrWhiteSpace(p.BottomView))
                        throw new VerbException("bad-payload", "a combination view needs both topView and bottomView");
                    // The Create flag is true only when no view of that name is in the file.
                    // Otherwise the existing view is redefined.
                    app.ViewEditCombination(name, !existsHere, p.NewName ?? Type.Missing,
                        p.TopView, p.BottomView, p.ShowInMenu ?? (object)Type.Missing);
                    applied = $"{(existsHere ? "changed" : "created")} combination view \"{p.NewName ?? p.Name}\": {p.TopView} over {p.BottomView}";
                }
                else
                {
                    // A new view with no screen gets Gantt. An existing view without one passes
                    // Type.Missing, so the screen argument is left out.
                    var screen = p.Screen == null ? (existsHere ? null : (PjViewScreen?)PjViewScreen.pjGantt) : ViewDefinitions.ScreenOf(p.Screen);
                    // Every field not given is passed as Type.Missing, so the call leaves that
                    // setting out.
                    app.ViewEditSingle(name, !existsHere, p.NewName ?? Type.Missing,
                        screen ?? (object)Type.Missing, p.ShowInMenu ?? (object)Type.Missing,
                        p.HighlightFilter ?? (object)Type.Missing,
                        p.Table ?? (object)Type.Missing, p.Filter ?? (object)Type.Missing,
                        p.Group ?? (object)Type.Missing);
                    // The report lists only what this request set, e.g. "created view \"X\":
                    // gantt, table \"Entry\"".
                    var parts = new List<string>();
                    if (screen != null) parts.Add(ViewDefinitions.ScreenWord(screen.Value));
                    if (p.Table != null) parts.Add($"table \"{p.Table}\"");
                    if (p.Filter != null) parts.Add($"filter \"{p.Filter}\"{(p.HighlightFilter == true ? " (highlight)" : "")}");
                    if (p.Group != null) parts.Add($"group \"{p.Group}\"");
                    applied = $"{(existsHere ? "changed" : "created")} view \"{p.NewName ?? p.Name}\"{(parts.Count > 0 ? ": " + string.Join(", ", parts) : "")}";
                }
            }
        }
        catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; }
        catch (VerbException) { throw; }
        catch (System.Exception e)
        {
            // Any other failure becomes a refusal. It carries the inner exception's message when
            // there is one, first line only.
            throw new VerbException("refused", $"view \"{p.Name}\": " + (e.InnerException ?? e).Message.Split('\n')[0]);
        }

        session.LogMessage($"view: {applied}");
        return new ViewDefineResult { Applied = applied, Warnings = WriteSupport.OrNull(warnings) };
    }
}
