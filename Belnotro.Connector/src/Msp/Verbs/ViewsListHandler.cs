/*
 * Lists the open project's views, task and resource tables, filters, task groups and the current
 * view, table, filter and group. Each name in the project's view list is looked up first as a
 * single view, then as a combination view. A name found in neither collection is reported as
 * Global with only its name. Any COM error meaning the server is gone is rethrown, and other
 * lookup failures are absorbed.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// The file's views (ViewsSingle / ViewsCombination, each with its screen, table, filter, group or
/// top/bottom view), its task and resource tables, task and resource filters, task groups, and the
/// current view / table / filter / group.
/// </summary>
internal sealed class ViewsListHandler : VerbHandler<ViewsListPayload, ViewsListResult>
{
    protected override ViewsListResult Run(MspSession session, ViewsListPayload payload)
    {
        var project = session.RequireProject();
        var warnings = new List<string>();

        // Names gives an empty list when the view list is missing, so the listing then has no
        // views rather than failing.
        var viewNames = ViewDefinitions.Names(project.ViewList);
        var views = new List<ViewInfo>();
        foreach (var name in viewNames)
        {
            try
            {
                // A name that is not a single view makes this lookup or cast throw, which sends it
                // to the combination attempt in the catch below.
                var view = (ViewSingle)project.ViewsSingle[name];
                views.Add(new ViewInfo
                {
                    Name = view.Name,
                    Combination = false,
                    Screen = ViewDefinitions.ScreenWord(view.Screen),
                    Table = ViewDefinitions.NameOf(view.Table),
                    Filter = ViewDefinitions.NameOf(view.Filter),
                    Group = ViewDefinitions.NameOf(view.Group),
                    HighlightFilter = view.HighlightFilter,
                    ShowInMenu = view.ShowInMenu,
                });
            }
            catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; }
            catch
            {
                try
                {
                    var combo = (ViewCombination)project.ViewsCombination[name];
                    views.Add(new ViewInfo
                    {
                        Name = combo.Name,
                        Combination = true,
                        TopView = ViewDefinitions.NameOf(combo.TopView),
                        BottomView = ViewDefinitions.NameOf(combo.BottomView),
                        ShowInMenu = combo.ShowInMenu,
                    });
                }
                catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; }
                catch { views.Add(new ViewInfo { Name = name, Global = true }); }
            }
        }

        // Reads a current-selection property through Str, which strips ampersands and maps empty
        // text to null. Any failure other than the server going away becomes null instead of
        // ending the listing.
        static string? OrNull(Func<object?> f)
        {
            try { return ViewDefinitions.Str(f()); } catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; } catch { return null; }
        }

        var result = new ViewsListResult
        {
            Views = views,
            TaskTables = ViewDefinitions.Names(project.TaskTableList),
            ResourceTables = ViewDefinitions.Names(project.ResourceTableList),
            TaskFilters = ViewDefinitions.Names(project.TaskFilterList),
            ResourceFilters = ViewDefinitions.Names(project.ResourceFilterList),
            TaskGroups = ViewDefinitions.Names(project.TaskGroupList),
            CurrentView = OrNull(() => project.CurrentView),
            CurrentTable = OrNull(() => project.CurrentTable),
            CurrentFilter = OrNull(() => project.CurrentFilter),
            CurrentGroup = OrNull(() => project.CurrentGroup),
            Warnings = WriteSupport.OrNull(warnings),
        };
        session.LogMessage($"views: {views.Count} view(s), {result.TaskTables.Count} task table(s), {result.TaskFilters.Count} task filter(s), {result.TaskGroups.Count} group(s)");
        return result;
    }
}
