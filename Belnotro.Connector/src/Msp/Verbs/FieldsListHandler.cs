using System;
using System.Collections.Generic;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>fields.list</c> — the custom-field slots of an entity that have a title, or (when usage is asked for) a non-empty value on
/// a sample of rows, so the client can find an already renamed slot instead of overwriting it.
/// </summary>
internal sealed class FieldsListHandler : VerbHandler<FieldsListPayload, FieldsListResult>
{
    /// <summary>
    /// Scan cap for the <c>UsedBySampled</c> count below — never the whole project; a scan sized to the project could blow the
    /// per-verb timeout on a big file. Not a correctness bound.
    /// </summary>
    private const int SampleCap = 100;

    protected override FieldsListResult Run(MspSession session, FieldsListPayload payload)
    {
        // Same entity rule as fields.rename: any casing of "task" or "resource", nothing else.
        string entity = payload.Entity.ToLowerInvariant();
        bool resource = entity switch
        {
            "task" => false,
            "resource" => true,
            _ => throw new VerbException("bad-payload", "entity must be 'task' or 'resource'.")
        };

        var app = session.TypedApp;
        var project = session.RequireProject();

        // Fetch the sample ONCE (capped) rather than once per slot.
        IReadOnlyList<object>? sample = payload.IncludeUsage == true ? CollectSample(project, resource) : null;

        var fields = new List<CustomFieldInfo>();
        // Each range is a type prefix and its highest index; slots run from 1, e.g. Text1 up to
        // that index.
        foreach (var (typesPrefix, maxIndex) in CustomFields.Ranges)
        {
            for (int i = 1; i <= maxIndex; i++)
            {
                var title = CustomFields.GetTitle(app, resource, typesPrefix, i);
                // Stays null when usage isn't requested; a lifted null > 0 is false, so only
                // titled slots are then kept.
                int? usedBySampled = null;
                if (sample != null)
                {
                    // Counts only within the sample: 0 doesn't show the slot is unused further
                    // down the project.
                    int nonEmpty = 0;
                    foreach (var row in sample)
                        if (CustomFields.IsNonEmpty(typesPrefix, CustomFields.ReadRaw(row, typesPrefix + i))) nonEmpty++;
                    usedBySampled = nonEmpty;
                }

                // Keep only slots with something to say — a title, or (when asked) a sampled non-empty value.
                if (title != null || usedBySampled > 0)
                    fields.Add(new CustomFieldInfo { Field = $"{typesPrefix}{i}", Title = title, UsedBySampled = usedBySampled });
            }
        }
        return new FieldsListResult { Fields = fields };
    }

    /// <summary>
    /// Capped task or resource collection for the usage count — never the whole project (see <see cref="SampleCap"/>).
    /// </summary>
    private static List<object> CollectSample(Microsoft.Office.Interop.MSProject.Project project, bool resource)
    {
        // Capacity preset to the cap, which the list never exceeds.
        var sample = new List<object>(SampleCap);
        if (resource)
        {
            // No collection gives an empty sample, so every slot's count is 0.
            if (project.Resources == null) return sample;
            foreach (Microsoft.Office.Interop.MSProject.Resource r in project.Resources)
            {
                // Null entries are skipped and don't count toward the cap.
                if (r == null) continue;
                sample.Add(r);
                // Stops at exactly SampleCap rows.
                if (sample.Count >= SampleCap) break;
            }
        }
        else
        {
            if (project.Tasks == null) return sample;
            foreach (Microsoft.Office.Interop.MSProject.Task t in project.Tasks)
            {
                if (t == null) continue;
                sample.Add(t);
                if (sample.Count >= SampleCap) break;
            }
        }
        return sample;
    }
}
