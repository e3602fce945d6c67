/*
 * Creates resources in the active project in a batch. ResourcesCreateHandler first collects the
 * names already in the project and refuses blank or duplicate item names, all before any write. It
 * then opens one write scope and, for each accepted item, adds the resource and applies its
 * optional fields through the ResourceWrites helpers, which create and update share. A failure on
 * one item removes the half-written resource where it can, records the item and goes on to the
 * next. A lost COM server ends the whole batch.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using MSProject = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Shared writes for create + update of one resource: labels, max units, rates
/// (read back), accrual, text fields, base calendar.
/// </summary>
internal static class ResourceWrites
{
    /// <summary>
    /// Allowed rate periods. FormatRate lowercases before the lookup, so the case-insensitive
    /// comparer is never what decides a match.
    /// </summary>
    private static readonly HashSet<string> RatePeriods = new(
        new[] { "h", "d", "w", "mo", "y" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>Renders a rate spec to MSP text, normalising the period spelling.</summary>
    public static string FormatRate(RateSpec rate)
    {
        // A null period means hours, and surrounding spaces and case are dropped, so " MO "
        // becomes "mo".
        string per = (rate.Per ?? "h").Trim().ToLowerInvariant();
        if (!RatePeriods.Contains(per))
        {
            // When called from resources.create, this exception lands in the per-item catch, so
            // only that item fails.
            throw new VerbException("bad-payload",
                $"rate per must be h | d | w | mo | y (got '{rate.Per}').");
        }
        // Invariant formatting keeps a dot as the decimal separator whatever the machine locale
        // is: Amount 12.5 with period "w" gives "12.5/w".
        return FormattableString.Invariant($"{rate.Amount}/{per}");
    }

    /// <summary>
    /// Writes one rate (standard or overtime) and reads it back, warning if the
    /// read-back text contains neither the invariant nor the current-culture
    /// rendering of the requested amount.
    /// </summary>
    public static void WriteRate(MSProject.Resource resource, bool standard, RateSpec rate,
        int uid, List<string> warnings)
    {
        // Formatting happens before any property is set, so a bad period leaves the rate
        // untouched.
        string wrote = FormatRate(rate);
        if (standard)
        {
            resource.StandardRate = wrote;
        }
        else
        {
            resource.OvertimeRate = wrote;
        }
        string? echoed = ProjectDataReader.SafeText(
            () => standard ? resource.StandardRate : resource.OvertimeRate);
        // "0.##" rounds to two decimals and drops trailing zeros, so 12.50 gives "12.5" here and
        // "12,5" in a comma-decimal culture. Either text in the read-back counts as a match.
        string invariant = rate.Amount.ToString("0.##", CultureInfo.InvariantCulture);
        string current = rate.Amount.ToString("0.##", CultureInfo.CurrentCulture);
        // A null read-back also warns. The write itself is kept either way, and only a warning is
        // added.
        if (echoed is null
            || (!echoed.Contains(invariant) && !echoed.Contains(current)))
        {
            warnings.Add($"{(standard ? "standard" : "overtime")} rate write on resource uid {uid} " +
                         $"may not have round-tripped (wrote \"{wrote}\", " +
                         $"read back \"{echoed ?? "null"}\") - verify");
        }
    }

    /// <summary>Applies every optional field both create and update accept.</summary>
    public static void ApplyCommon(MSProject.Resource resource, int uid,
        string? initials, string? group, double? maxUnitsPercent,
        RateSpec? standardRate, RateSpec? overtimeRate, List<string> warnings)
    {
        // A null argument means the field is not written, so create and update both leave it
        // unchanged.
        if (initials is not null)
        {
            resource.Initials = initials;
        }
        if (group is not null)
        {
            resource.Group = group;
        }
        if (maxUnitsPercent is { } units)
        {
            // The percentage goes through UnitsScale.ToCom before it is stored, rather than being
            // written as given.
            resource.MaxUnits = UnitsScale.ToCom(units);
        }
        if (standardRate is not null)
        {
            // The standard rate is written before the overtime rate, and each rate checks its own
            // read-back and adds its own warning.
            WriteRate(resource, standard: true, standardRate, uid, warnings);
        }
        if (overtimeRate is not null)
        {
            WriteRate(resource, standard: false, overtimeRate, uid, warnings);
        }
    }

    /// <summary>Start/End map to PjAccrueAt; anything else is prorated.</summary>
    public static void SetAccrueAt(MSProject.Resource resource, string when)
    {
        // The match ignores case. Any other text, including an empty string, silently becomes
        // prorated rather than an error.
        resource.AccrueAt = when.ToLowerInvariant() switch
        {
            "start" => MSProject.PjAccrueAt.pjStart,
            "end" => MSProject.PjAccrueAt.pjEnd,
            _ => MSProject.PjAccrueAt.pjProrated,
        };
    }

    /// <summary>Text1…Text30 by 1-based index.</summary>
    public static void SetText(MSProject.Resource resource, int fieldNumber, string? value)
    {
        // An index outside 1 to 30 throws. In resources.create, that fails only the current item.
        switch (fieldNumber)
        {
            case 1: resource.Text1 = value; break;
            case 2: resource.Text2 = value; break;
            case 3: resource.Text3 = value; break;
            case 4: resource.Text4 = value; break;
            case 5: resource.Text5 = value; break;
            case 6: resource.Text6 = value; break;
            case 7: resource.Text7 = value; break;
            case 8: resource.Text8 = value; break;
            case 9: resource.Text9 = value; break;
            case 10: resource.Text10 = value; break;
            case 11: resource.Text11 = value; break;
            case 12: resource.Text12 = value; break;
            case 13: resource.Text13 = value; break;
            case 14: resource.Text14 = value; break;
            case 15: resource.Text15 = value; break;
            case 16: resource.Text16 = value; break;
            case 17: resource.Text17 = value; break;
            case 18: resource.Text18 = value; break;
            case 19: resource.Text19 = value; break;
            case 20: resource.Text20 = value; break;
            case 21: resource.Text21 = value; break;
            case 22: resource.Text22 = value; break;
            case 23: resource.Text23 = value; break;
            case 24: resource.Text24 = value; break;
            case 25: resource.Text25 = value; break;
            case 26: resource.Text26 = value; break;
            case 27: resource.Text27 = value; break;
            case 28: resource.Text28 = value; break;
            case 29: resource.Text29 = value; break;
            case 30: resource.Text30 = value; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldNumber),
                    fieldNumber, "Text fields are 1-30.");
        }
    }

    /// <summary>Assigns an existing project calendar as the resource's base calendar.</summary>
    public static void SetBaseCalendar(MSProject.Project project, MSProject.Resource resource, string baseCalendar)
    {
        // An empty name means the project's own calendar, or "Standard" when that name reads as
        // null. A non-empty name is assigned exactly as given.
        string name = baseCalendar.Length == 0
            ? ProjectDataReader.SafeText(() => project.Calendar?.Name) ?? "Standard"
            : baseCalendar;
        resource.BaseCalendar = name;
    }

    /// <summary>The resource's current assignment (task) count, guarded.</summary>
    public static int AssignmentCount(MSProject.Resource resource) =>
        ProjectDataReader.Safe(() => (int)(resource.Assignments?.Count ?? 0), 0);
}

/// <summary>
/// <c>resources.create</c> — one <c>Resources.Add(name)</c> per item then the optional
/// fields, all inside one write scope (one Ctrl+Z). Unique ids come from
/// <c>resource.UniqueID</c>, never positions. Duplicate names are refused unless the
/// item sets <c>allowDuplicate</c>.
/// </summary>
internal sealed class ResourcesCreateHandler : VerbHandler<ResourcesCreatePayload, ResourcesCreateResult>
{
    /// <summary>
    /// Validation runs first so that refused items never touch the project. Then each accepted item
    /// is written inside one undo scope, and the result lists the created resources, the per-item
    /// failures and the rate warnings.
    /// </summary>
    protected override ResourcesCreateResult Run(
        MspSession session, ResourcesCreatePayload payload)
    {
        dynamic project = session.RequireProject();
        List<ItemError> failed = new();
        List<string> warnings = new();
        List<CreatedResource> created = new();
        // A missing resource collection fails the whole request before any name check or write.
        dynamic resources = project.Resources
            ?? throw new VerbException("connector-error",
                   "the project has no resource collection.");

        // Seed with the resources already in the project so a duplicate is caught
        // before the COM call, then extend as this batch adds them.
        HashSet<string> names = new(StringComparer.Ordinal);
        // Null entries and entries whose name reads as null are skipped and cannot block a new
        // name.
        foreach (dynamic existing in resources)
        {
            if (existing is null)
            {
                continue;
            }
            string? existingName = ProjectDataReader.SafeText(() => existing.Name);
            if (existingName is not null)
            {
                names.Add(existingName);
            }
        }

        List<ResourceCreateItem> accepted = new();
        foreach (ResourceCreateItem item in payload.Items)
        {
            // Blank names are refused with uid 0, since no resource exists for them yet.
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                failed.Add(new ItemError { Uid = 0, Code = "refused", Message = "resource name is required" });
            }
            else if (item.AllowDuplicate != true && names.Contains(item.Name.Trim()))
            {
                failed.Add(new ItemError
                {
                    Uid = 0,
                    Code = "refused",
                    Message = $"a resource named \"{item.Name}\" already exists - " +
                              "set allowDuplicate to create anyway",
                });
            }
            else
            {
                // The check compares trimmed names ordinally, so "Alice " collides with "Alice"
                // but "alice" does not. Accepted names join the set even when duplicates are
                // allowed, so later items in the same batch are checked against them.
                names.Add(item.Name.Trim());
                accepted.Add(item);
            }
        }

        int count = 0;
        // The scope opens only after validation, so all accepted items share one undo step.
        using (MspWriteScope scope = WriteSupport.OpenScope(session, payload.UndoLabel))
        {
            foreach (ResourceCreateItem item in accepted)
            {
                dynamic? resource = null;
                int uid = 0;
                try
                {
                    // Add receives the name untrimmed, as the item gave it.
                    resource = resources.Add(item.Name, Type.Missing);
                    // The unique id is read right after Add, so the rate warnings and a failure
                    // record can name it even if a later field write fails.
                    uid = (int)resource.UniqueID;
                    if (item.Type is { } type)
                    {
                        resource.Type = type;
                    }
                    ResourceWrites.ApplyCommon(resource, uid, item.Initials, item.Group,
                        item.MaxUnitsPercent, item.StandardRate, item.OvertimeRate, warnings);
                    if (item.BaseCalendar is not null)
                    {
                        ResourceWrites.SetBaseCalendar(project, resource, item.BaseCalendar);
                    }
                    if (item.Unit is not null)
                    {
                        // The unit text is stored as the resource's material label.
                        resource.MaterialLabel = item.Unit;
                    }
                    if (item.AccrueAt is not null)
                    {
                        ResourceWrites.SetAccrueAt(resource, item.AccrueAt);
                    }
                    if (item.Text is not null)
                    {
                        foreach (TextFieldValue text in item.Text)
                        {
                            ResourceWrites.SetText(resource, text.Index, text.Value);
                        }
                    }
                    // The display ID is read after every field write, once the resource is
                    // complete.
                    created.Add(new CreatedResource
                    {
                        Name = item.Name,
                        Uid = uid,
                        Id = (int)resource.ID,
                    });
                    count++;
                }
                catch (COMException ex) when (ComErrors.IsServerGone(ex))
                {
                    // A lost server is rethrown, which stops the remaining items. The using block
                    // still disposes the scope.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, including an out-of-range text field index, is recorded,
                    // a half-written resource is removed where possible, and the loop moves on to
                    // the next item.
                    if (resource is not null)
                    {
                        // After a successful delete, resource becomes null, so the failure is
                        // reported with uid 0. If the delete throws a COM error while the server
                        // is still alive, that error is swallowed, resource stays set and its uid
                        // is reported.
                        try
                        {
                            resource.Delete();
                            resource = null;
                        }
                        catch (COMException dex) when (!ComErrors.IsServerGone(dex))
                        {
                        }
                    }
                    // If Add itself threw, resource was never set, and both uid and reported Uid
                    // are 0.
                    failed.Add(new ItemError
                    {
                        Uid = resource is null ? 0 : uid,
                        Code = "com-error",
                        Message = $"creating \"{item.Name}\": {ex.Message}",
                    });
                }
            }
        }

        // Succeeded counts only the items that finished every write. Created is always a list,
        // which may be empty, while failures and warnings go through OrNull.
        return new ResourcesCreateResult
        {
            Succeeded = count,
            Failed = WriteSupport.OrNull(failed),
            Warnings = WriteSupport.OrNull(warnings),
            Created = created,
        };
    }
}
