using System;
using System.Collections.Generic;
using System.Linq;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

/// <summary>
/// An inbound transform for the round trip: an exporter wrote the original ID number into a custom
/// field called "belnotro ID" for tasks and for resources. This restores the file's uids from that
/// number and drops the field.
/// </summary>
public static class SourceIds
{
    /// <summary>The name of the custom field that carries the tie.</summary>
    public const string FieldName = "belnotro ID";

    /// <summary>
    /// Maps the uids a document was exported with onto the file's own, when a "belnotro ID" field is
    /// present and worth trusting. A document without one is returned untouched.
    /// </summary>
    public static MspdiDocument Restore(MspdiDocument doc)
    {
        FieldDef? taskDef = doc.Fields.FirstOrDefault(d => d.Entity == FieldEntity.Task && d.Name == FieldName);
        FieldDef? resourceDef = doc.Fields.FirstOrDefault(d => d.Entity == FieldEntity.Resource && d.Name == FieldName);
        // With neither field present, the same instance is returned and no warnings are added.
        if (taskDef == null && resourceDef == null)
        {
            return doc;
        }

        // The warnings are copied so that the incoming document's list is left unchanged.
        List<string> warnings = [.. doc.Warnings];

        // The map is applied to every uid reference (parents, links, assignments, notes), so
        // references follow a renamed task.
        Dictionary<int, int> tasks = Own(doc.Tasks.Select(t => (t.Uid, t.Fields)), taskDef, "task", warnings);
        // Resource uids are remapped in assignments and resource calendars as well.
        Dictionary<int, int> resources = Own(
            doc.Resources.Select(r => (r.Uid, r.Fields)), resourceDef, "resource", warnings);

        int? taskSlot = SlotIndex(taskDef);
        HashSet<string> gone = new[] { taskDef?.Id, resourceDef?.Id }.Where(id => id != null).ToHashSet()!;

        MspdiDocument remapped = doc with
        {
            Tasks = doc.Tasks.Select(t => t with
            {
                Uid = tasks.GetValueOrDefault(t.Uid, t.Uid),
                ParentUid = t.ParentUid is { } parent ? tasks.GetValueOrDefault(parent, parent) : null,

                // The stamp was never the task's text: keeping it in its text column would make a
                // round trip differ from what it started as.
                Fields = Without(t.Fields, taskDef),
                Text = taskSlot is { } slot && t.Text != null
                    ? NullIfEmpty(t.Text.Where(x => x.Index != slot).ToList())
                    : t.Text,
            }).ToList(),
            Links = doc.Links.Select(l => l with
            {
                PredUid = tasks.GetValueOrDefault(l.PredUid, l.PredUid),
                SuccUid = tasks.GetValueOrDefault(l.SuccUid, l.SuccUid),
            }).ToList(),
            Resources = doc.Resources.Select(r => r with
            {
                Uid = resources.GetValueOrDefault(r.Uid, r.Uid),
                Fields = Without(r.Fields, resourceDef),
            }).ToList(),
            Assignments = doc.Assignments.Select(a => a with
            {
                TaskUid = tasks.GetValueOrDefault(a.TaskUid, a.TaskUid),
                ResourceUid = resources.GetValueOrDefault(a.ResourceUid, a.ResourceUid),
            }).ToList(),
            Calendars = doc.Calendars.Select(c => c.ResourceUid is { } resource
                ? c with { ResourceUid = resources.GetValueOrDefault(resource, resource) }
                : c).ToList(),
            NotesByUid = doc.NotesByUid.ToDictionary(n => tasks.GetValueOrDefault(n.Key, n.Key), n => n.Value),
            Fields = doc.Fields.Where(d => !gone.Contains(d.Id)).ToList(),
            TaskFields = doc.TaskFields.Where(f => f.Title != FieldName).ToList(),
        };
        // Project is rebuilt from doc.Project, so the incoming project is not altered.
        remapped = remapped with { Project = doc.Project with
        {
            NamedCustomFields = doc.Project.NamedCustomFields?.Where(f => f.Title != FieldName).ToList() is { } named
                ? NullIfEmpty(named)
                : null,
        } };
        remapped = remapped with { Warnings = warnings };
        return remapped;
    }

    /// <summary>Each stamped uid's new one, for the uids that can be kept and that belong to one row.</summary>
    private static Dictionary<int, int> Own(
        IEnumerable<(int Uid, IReadOnlyList<FieldValue>? Fields)> rows, FieldDef? def, string what, List<string> warnings)
    {
        Dictionary<int, int> renamed = new();
        if (def == null)
        {
            return renamed;
        }

        // The rows are materialised once because they are read twice, for stamps and for kept.
        List<(int Uid, IReadOnlyList<FieldValue>? Fields)> all = rows.ToList();
        List<(int Uid, int? Mine)> stamped = all
            .Select(r =>
            {
                // Blank, non-numeric, zero or negative stamps are ignored, and so is a stamp equal
                // to the current uid. For example, text " 12 " on uid 5 reads as 12.
                string? text = r.Fields?.FirstOrDefault(v => v.Field == def.Id)?.Text?.Trim();
                return (r.Uid, Mine: int.TryParse(text, out int mine) && mine > 0 ? mine : (int?)null);
            })
            .Where(r => r.Mine.HasValue && r.Mine != r.Uid)
            .ToList();

        // A uid another row already goes by cannot be given: keeping the file's uids must never make
        // two of them one.
        List<(int Uid, int? Mine)> own = stamped
            .GroupBy(r => r.Mine!.Value)
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .ToList();
        // These are the uids of rows that are not being renamed; a stamp equal to one of them
        // would collide. If row 5 carries stamp 7 and row 7 carries none, row 5 stays 5.
        HashSet<int> kept = all.Select(r => r.Uid).Except(own.Select(r => r.Uid)).ToHashSet();
        // A row whose stamp is refused keeps its uid, so that uid is kept as well and may refuse others.
        List<(int Uid, int? Mine)> refused;
        while ((refused = own.Where(r => kept.Contains(r.Mine!.Value)).ToList()).Count > 0)
        {
            own.RemoveAll(refused.Contains);
            kept.UnionWith(refused.Select(r => r.Uid));
        }
        // Rows that trade uids (3 stamped 4, 4 stamped 3) are both in own and neither is in kept,
        // so the swap goes through.
        foreach ((int uid, int? mine) in own)
        {
            renamed[uid] = mine!.Value;
        }

        // This count covers both duplicated stamps and stamps refused because of kept.
        if (stamped.Count > renamed.Count)
        {
            warnings.Add(
                $"{stamped.Count - renamed.Count} {what}{(stamped.Count - renamed.Count == 1 ? "" : "s")} "
                + $"kept the file's unique ID: the number in \"{FieldName}\" is shared with another {what}.");
        }

        return renamed;
    }

    /// <summary>The row's values without the one on <paramref name="def"/>.</summary>
    private static IReadOnlyList<FieldValue>? Without(IReadOnlyList<FieldValue>? values, FieldDef? def) =>
        def == null || values == null ? values : NullIfEmpty(values.Where(v => v.Field != def.Id).ToList());

    /// <summary>The text column a custom field occupies in the file, when it can tell.</summary>
    private static int? SlotIndex(FieldDef? def)
    {
        // This takes the text after the last colon, or the whole id if there is none. For example,
        // "x:Text3" gives column "Text3" and slot 3.
        string? column = def?.Id[(def.Id.LastIndexOf(':') + 1)..];
        return column != null
            && column.StartsWith("Text", System.StringComparison.OrdinalIgnoreCase)
            && int.TryParse(column.AsSpan(4), out int index)
            ? index : null;
    }

    /// <summary>A row never has an empty list: an empty one is the same row as one without it.</summary>
    private static IReadOnlyList<T>? NullIfEmpty<T>(IReadOnlyList<T> list) => list.Count > 0 ? list : null;
}
