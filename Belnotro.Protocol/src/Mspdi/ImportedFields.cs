using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.Mspdi;

/// <summary>MSPDI helpers that sit outside <see cref="MspdiReader"/>.</summary>
public static class ImportedFields
{
    /// <summary>
    /// Keeps only declared fields holding at least one imported value. A field carrying a
    /// formula stays too, even where this file has no values.
    /// </summary>
    public static MspdiDocument WithData(MspdiDocument doc)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);

        void Add(IReadOnlyList<FieldValue>? values)
        {
            // An entity with no Fields list marks nothing as used.
            if (values is null) return;
            foreach (var v in values)
                if (IsSet(v))
                    used.Add(v.Field);
        }

        Add(doc.Project.Fields);
        foreach (var t in doc.Tasks) Add(t.Fields);
        foreach (var r in doc.Resources) Add(r.Fields);
        foreach (var a in doc.Assignments) Add(a.Fields);

        var fields = doc.Fields.Where(f => used.Contains(f.Id) || !string.IsNullOrWhiteSpace(f.Formula)).ToList();
        // When no field is dropped, the same instance is returned instead of a copy.
        if (fields.Count == doc.Fields.Count) return doc;

        // Task fields are matched through their Task-entity id, so one survives only if that id is
        // kept.
        var kept = fields.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);

        return doc with
        {
            Fields = fields,
            TaskFields = doc.TaskFields.Where(f => kept.Contains(
                FieldDefs.MspId(FieldEntity.Task, f.Field))).ToList(),
        };
    }

    /// <summary>
    /// A flag counts only when true. False, null and whitespace-only text all read as unset.
    /// </summary>
    public static bool IsSet(FieldValue v) =>
        !string.IsNullOrWhiteSpace(v.Text) ||
        v.Number is not null ||
        v.Date is not null ||
        v.Minutes is not null ||
        v.Flag == true;
}
