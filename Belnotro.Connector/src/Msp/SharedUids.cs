using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp;

/// <summary>How many tasks and resources in a project carry a UID that another task or resource ALSO carries —
/// 0 on a clean project.</summary>
internal static class SharedUids
{
    /// <summary>How many tasks plus resources carry a UID another shares. A UID's duplicates are themselves counted:
    /// a four-way clash is four colliding rows.</summary>
    internal static int Count(IEnumerable<int> uids)
        => uids.GroupBy(u => u).Where(g => g.Count() > 1).Sum(g => g.Count());

    /// <summary>Names the warning the operator sees, or nothing when no UID is shared — worded for what's actually
    /// true (tasks, resources, or both).</summary>
    internal static string? Describe(int tasks, int resources)
    {
        var parts = new List<string>();
        if (tasks > 0)     parts.Add($"{tasks:N0} tasks");
        if (resources > 0) parts.Add($"{resources:N0} resources");
        // Null rather than an empty string when neither count is above zero. Example: (3, 2) gives
        // "3 tasks and 2 resources that share a unique ID".
        return parts.Count == 0 ? null : string.Join(" and ", parts) + " that share a unique ID";
    }

    /// <summary>Reads the project's whole task list and resource pool and names the collision. A row that won't read
    /// is skipped.</summary>
    internal static string? Of(Project project)
    {
        // Both collections are read from index 1 through Count inclusive. A null row reads as a
        // null UID and is left out of the count.
        var taskUids = new List<int>();
        var all = project.Tasks;
        if (all is not null)
            for (int i = 1; i <= all.Count; i++)
            {
                var uid = Uid(() => all[i]?.UniqueID);
                if (uid is not null) taskUids.Add(uid.Value);
            }
        var resourceUids = new List<int>();
        var people = project.Resources;
        if (people is not null)
            for (int i = 1; i <= people.Count; i++)
            {
                var uid = Uid(() => people[i]?.UniqueID);
                if (uid is not null) resourceUids.Add(uid.Value);
            }
        // Tasks and resources are counted apart, so a task and a resource with the same UID are
        // not a collision.
        return Describe(Count(taskUids), Count(resourceUids));
    }

    /// <summary>
    /// Any fault other than busy or gone reads as null, and that row is skipped.
    /// </summary>
    private static int? Uid(Func<int?> read)
    {
        try { return read(); }
        // A CONNECTION fault is not a row that won't read — it's MSP holding a modal dialog or having died, and every
        // caller's busy/server-gone recovery needs it to reach their handling.
        catch (System.Runtime.InteropServices.COMException fault) when (ComErrors.IsBusy(fault) || ComErrors.IsServerGone(fault)) { throw; }
        catch { return null; }
    }
}
