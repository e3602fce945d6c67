using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Views and their tables / filters / groups: the screen words, alignment and filter-test words, name
/// lists, whether a named definition lives in this file, the refusals, and Organizer rename / delete.
/// </summary>
internal static class ViewDefinitions
{
    /// <summary>The screen words and the screens they name.</summary>
    private static readonly (string Word, PjViewScreen Screen)[] Screens =
    {
        ("gantt", PjViewScreen.pjGantt),
        ("network", PjViewScreen.pjNetworkDiagram),
        ("relationship", PjViewScreen.pjRelationshipDiagram),
        ("task form", PjViewScreen.pjTaskForm),
        ("task sheet", PjViewScreen.pjTaskSheet),
        ("resource form", PjViewScreen.pjResourceForm),
        ("resource sheet", PjViewScreen.pjResourceSheet),
        ("resource graph", PjViewScreen.pjResourceGraph),
        ("task details form", PjViewScreen.pjTaskDetailsForm),
        ("task name form", PjViewScreen.pjTaskNameForm),
        ("resource name form", PjViewScreen.pjResourceNameForm),
        ("calendar", PjViewScreen.pjCalendar),
        ("task usage", PjViewScreen.pjTaskUsage),
        ("resource usage", PjViewScreen.pjResourceUsage),
        ("timeline", PjViewScreen.pjTimeline),
        ("team planner", PjViewScreen.pjResourceScheduling),
        ("resource plan", PjViewScreen.pjResourcePlan),
        ("task board", PjViewScreen.pjTaskBoard),
    };

    /// <summary>A screen word (hyphens accepted as spaces).</summary>
    public static PjViewScreen ScreenOf(string word)
    {
        // Case, outer spaces, hyphens and underscores are all folded, so "Task-Usage" and
        // "task_usage" both become "task usage".
        var t = word.Trim().ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
        // The second test ignores spaces entirely, so "tasksheet" matches "task sheet". The first
        // match in table order wins.
        foreach (var (name, screen) in Screens)
            if (name == t || name.Replace(" ", "") == t.Replace(" ", ""))
                return screen;
        // Short forms that are not in the table. They are checked only after every table word has
        // failed.
        if (t == "sheet" || t == "tasks") return PjViewScreen.pjTaskSheet;
        if (t == "resources") return PjViewScreen.pjResourceSheet;
        // The message lists the table words only, not the short forms.
        throw new VerbException("bad-payload", $"screen '{word}': " + string.Join(" | ", Screens.Select(s => s.Word)));
    }

    /// <summary>The word for a screen (for reporting it back).</summary>
    public static string ScreenWord(PjViewScreen screen) => Screens.FirstOrDefault(s => s.Screen == screen).Word ?? screen.ToString();

    /// <summary>A column alignment word: left / center / right.</summary>
    public static PjAlignment AlignOf(string word)
    {
        // A null or blank word is treated as left, the same as "left".
        var t = (word ?? "").Trim().ToLowerInvariant();
        return t switch
        {
            "left" or "" => PjAlignment.pjLeft,
            "center" or "centre" or "middle" => PjAlignment.pjCenter,
            "right" => PjAlignment.pjRight,
            _ => throw new VerbException("bad-payload", $"align '{t}': left | center | right"),
        };
    }

    /// <summary>A filter-test word in our canonical form: the symbols and Project's own words
    /// (equals, does not equal, is greater than, ...) both canonicalize.</summary>
    public static string TestOf(string test)
    {
        // Unlike ScreenOf, hyphens and underscores are not folded here, so only the exact
        // spellings below are accepted.
        var t = (test ?? "").Trim().ToLowerInvariant();
        // Every arm returns Project's own phrase. "after" and "before" map to greater and less
        // than, which reads naturally for dates.
        return t switch
        {
            "==" or "is" or "equals" or "=" or "" => "equals",
            "!=" or "<>" or "does not equal" or "not" => "does not equal",
            "is greater than" or "after" or ">" => "is greater than",
            ">=" or "is greater than or equal to" => "is greater than or equal to",
            "before" or "is less than" or "<" => "is less than",
            "<=" or "is less than or equal to" => "is less than or equal to",
            "within" or "is within" or "between" => "is within",
            "!within" or "is not within" or "not within" => "is not within",
            "contains" or "~" => "contains",
            "!~" or "!contains" or "does not contain" => "does not contain",
            "exactly" or "contains exactly" => "contains exactly",
            _ => throw new VerbException("bad-payload", $"test '{t}': equals | does not equal | is greater than | is greater than or equal to | is less than | is less than or equal to | is within | is not within | contains | does not contain | contains exactly"),
        };
    }

    /// <summary>A Names list as a list (tolerates a missing collection).</summary>
    public static List<string> Names(List list)
    {
        var names = new List<string>();
        if (list == null) return names;
        // A lost server still propagates. Any other failure keeps the names read so far rather
        // than failing the caller.
        try
        {
            var n = list.Count;
            // Project collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (var i = 1; i <= n; i++)
            {
                var name = Convert.ToString(list[i]);
                // Null or empty entries are dropped, so the result can be shorter than Count.
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
        }
        catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; }
        catch { }
        return names;
    }

    /// <summary>
    /// The match ignores case, so "gantt chart" matches "Gantt Chart".
    /// </summary>
    public static bool Has(List<string> names, string name) => names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a lookup finds the named definition (a failed lookup counts as not found).</summary>
    public static bool InFile(Func<object?> lookup)
    {
        // A lost server is rethrown so the caller sees the disconnect instead of "not found".
        try { return lookup() != null; } catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; } catch { return false; }
    }

    /// <summary>Whether a named view lives in this file (single or combination).</summary>
    public static bool ViewInFile(Project project, string name)
        => InFile(() => project.ViewsSingle[name]) || InFile(() => project.ViewsCombination[name]);

    /// <summary>Whether a named table lives in this file.</summary>
    public static bool TableInFile(Project project, string name, bool taskTable)
        => InFile(() => (taskTable ? project.TaskTables : project.ResourceTables)[name]);

    /// <summary>Whether a named filter lives in this file.</summary>
    public static bool FilterInFile(Project project, string name, bool taskFilter)
        => InFile(() => (taskFilter ? project.TaskFilters : project.ResourceFilters)[name]);

    /// <summary>The own name a requested name resolves to (case-insensitive), or the request itself when it names nothing own here.</summary>
    public static string OwnName(IEnumerable<string> own, string name)
        => own.FirstOrDefault(n => string.Equals(n.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>The refusal for a name that already belongs to this file - overwrite is the consent to replace it.</summary>
    public static VerbException Exists(string what, string name)
        => new("refused", $"{what} \"{name}\" is already in this file - say overwrite to replace it, or use another name");
    /// <summary>The refusal for a named definition that is not this file's own.</summary>
    public static VerbException NotInFile(string what, string name, IEnumerable<string> all, IEnumerable<string> own)
        => new("not-found",
            $"{what} \"{name}\" is not this file's own{(all.Contains(name, StringComparer.OrdinalIgnoreCase) ? " (it comes from Global.MPT, which belnotro leaves alone)" : "")} - the file's own {what}s: {(own.Any() ? string.Join(", ", own) : "none")}");

    /// <summary>An Organizer rename or delete, with DisplayAlerts off while it runs and restored afterwards.</summary>
    public static string OrganizerRenameOrDelete(Microsoft.Office.Interop.MSProject.Application app, Project project,
        PjOrganizer kind, string name, string? newName, bool delete, string what)
    {
        // Starts at true so that, if reading DisplayAlerts fails, the finally block still turns
        // alerts on.
        var wasAlerts = true;
        // Reading and clearing share one try. If the read fails, alerts are not cleared, and the
        // Organizer call still runs.
        try { wasAlerts = app.DisplayAlerts; app.DisplayAlerts = false; } catch { }
        try
        {
            if (delete)
            {
                // The open file is passed by its own name as the Organizer source.
                app.OrganizerDeleteItem(kind, project.Name, name, Type.Missing);
                return $"deleted {what} \"{name}\"";
            }
            // newName is only used on this path, so delete callers may pass null.
            app.OrganizerRenameItem(kind, project.Name, name, newName!, Type.Missing);
            return $"renamed {what} \"{name}\" to \"{newName}\"";
        }
        finally { try { app.DisplayAlerts = wasAlerts; } catch { } }
    }

    public static string? Str(object? v)
    {
        try
        {
            // Ampersands are stripped, so "&Gantt" reads "Gantt". An empty result, or a ToString
            // that throws, gives null.
            var s = v?.ToString()?.Replace("&", "");
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    /// <summary>The name a member returns (a Table / Filter / Group object, or a name string).</summary>
    public static string? NameOf(object? v)
    {
        try
        {
            // Typed interop cases are tried first. Any other object is asked for its Name property
            // by late binding, and a failure gives null unless the server is gone.
            return v switch
            {
                null => null,
                string s => string.IsNullOrEmpty(s) ? null : s,
                Table t => Str(t.Name),
                Filter f => Str(f.Name),
                Group g => Str(g.Name),
                View view => Str(view.Name),
                _ => Str(v.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, v, null)),
            };
        }
        catch (COMException c) when (ComErrors.IsServerGone(c)) { throw; }
        catch { return null; }
    }
}
