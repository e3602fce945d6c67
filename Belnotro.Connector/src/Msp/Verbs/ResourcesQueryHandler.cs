using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>resources:query</c> — list resources with their raw Rates. Filters: name
/// (case-insensitive contains), type, group, nameRegex (bounded);
/// paginated (offset/limit, default 200 max 500).
/// </summary>
internal sealed class ResourcesQueryHandler : VerbHandler<ResourcesQueryPayload, ResourcesQueryResult>
{
    /// <summary>
    /// Limit rules: a missing limit gives 200, and any limit is clamped to 1–500, so 0 becomes 1
    /// and 1000 becomes 500.
    /// </summary>
    private const int DefaultLimit = 200;
    private const int MaxLimit = 500;

    protected override ResourcesQueryResult Run(MspSession session, ResourcesQueryPayload payload)
    {
        var project = session.RequireProject();
        // The pattern is compiled once, before any resource is read, so an invalid pattern fails
        // the whole request with bad-payload instead of failing per resource.
        var regex = CompileNameRegex(payload.Filters?.NameRegex);

        var matched = new List<ResourceDto>();
        if (project.Resources is not null)
        {
            foreach (Resource resource in project.Resources)
            {
                if (resource is null) continue;
                var dto = ReadResource(resource);
                // ReadResource returns null for slots whose UniqueID or ID cannot be read; these
                // are skipped and never counted in TotalMatched.
                if (dto is null) continue;                    // enterprise-resource holder placeholders
                if (!Matches(dto, payload.Filters, regex)) continue;
                matched.Add(dto);
            }
        }

        // A negative offset reads as 0. An offset past the end returns an empty page, but
        // TotalMatched still counts every match. For example, with 250 matches, offset 200 and
        // limit 200, the page holds 50.
        int offset = Math.Max(0, payload.Offset ?? 0);
        int limit = Math.Clamp(payload.Limit ?? DefaultLimit, 1, MaxLimit);
        var page = matched.Skip(offset).Take(limit).ToList();

        return new ResourcesQueryResult
        {
            TotalMatched = matched.Count,
            Returned = page.Count,
            Resources = page,
        };
    }

    private static Regex? CompileNameRegex(string? pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        try
        {
            // Bounded for safety (threat #4): non-backtracking, with a timeout.
            return new Regex(
                pattern,
                RegexOptions.IgnoreCase | RegexOptions.NonBacktracking,
                matchTimeout: TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            throw new VerbException("bad-payload", "nameRegex is not a valid regex: " + ex.Message);
        }
    }

    private static bool Matches(ResourceDto d, ResourceFilters? f, Regex? regex)
    {
        // With no filters object, every readable resource matches.
        if (f is null) return true;
        if (!string.IsNullOrEmpty(f.NameContains)
            && !d.Name.Contains(f.NameContains, StringComparison.OrdinalIgnoreCase)) return false;
        if (regex is not null)
        {
            try
            {
                if (!regex.IsMatch(d.Name)) return false;
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout affects only this resource's name, so one slow match never fails the
                // whole query.
                return false;   // pathological input → treat as non-match
            }
        }
        if (f.Group is not null
            && !string.Equals(d.Group, f.Group, StringComparison.OrdinalIgnoreCase)) return false;
        if (f.Type is { } type && d.Type != type) return false;
        return true;
    }

    private static ResourceDto? ReadResource(Resource resource)
    {
        int uid, id;
        try { uid = resource.UniqueID; id = resource.ID; }
        catch (System.Runtime.InteropServices.COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { return null; }   // empty enterprise-resource holder slot

        // If the type cannot be read it defaults to Work, which also leaves Unit null.
        ResourceType type = ProjectDataReader.Safe(() => (ResourceType)resource.Type, ResourceType.Work);
        return new ResourceDto
        {
            Uid = uid,
            Id = id,
            Name = ProjectDataReader.SafeText(() => resource.Name) ?? "",
            Initials = ProjectDataReader.SafeText(() => resource.Initials),
            // MSP's own model: the material label only exists for Material resources.
            Unit = type == ResourceType.Material ? ProjectDataReader.SafeText(() => resource.MaterialLabel) : null,
            Group = ProjectDataReader.SafeText(() => resource.Group),
            Type = type,
            MaxUnitsPercent = ProjectDataReader.SafeStruct(() => UnitsScale.ToPercent(Convert.ToDouble(resource.MaxUnits))),
            // Rates verbatim — never a bare number.
            StandardRate = ParseRate(ProjectDataReader.SafeText(() => resource.StandardRate)),
            OvertimeRate = ParseRate(ProjectDataReader.SafeText(() => resource.OvertimeRate)),
            CostPerUse = ProjectDataReader.SafeStruct(() => Convert.ToDouble(resource.CostPerUse)),
            // m4-test-deltas-1 #9: includes the assignments of task #0 (the task-
            // less assignments the schema had no way to express).
            AssignmentCount = ProjectDataReader.Safe(
                () => resource.Assignments is not null ? resource.Assignments.Count : 0, 0),
        };
    }

    /// <summary>
    /// Splits a raw rate cell (<c>"20.50 $/h"</c>, <c>"20.50 $/hr"</c>,
    /// <c>"$20.50/h"</c>, <c>"1500"</c>) into an amount + period unit. The raw
    /// string stays the contract; the split is best-effort (locale-dependent
    /// symbols would defeat it). <c>Period</c> is normalised to
    /// <c>h|d|w|mo|y</c>; an unrecognised unit system or a non-numeric amount
    /// (e.g. <c>"Free $/h"</c>) leaves the structure null — <c>raw</c> survives.
    /// </summary>
    internal static RateDto? ParseRate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();

        string amountPart = raw;
        string? period = null;
        // The last slash splits the amount from the period, and slash > 0 needs text before it.
        // For example, "20.50 $/hr" gives the suffix "hr" → "h" and the amount text "20.50 $". An
        // unknown suffix leaves the whole string as the amount text.
        int slash = raw.LastIndexOf('/');
        if (slash > 0 && RatePeriods.TryGetValue(raw[(slash + 1)..].Trim(), out string? p))
        {
            period = p;
            amountPart = raw[..slash].Trim();
        }

        // The amount parses with currency style in the current culture, so a symbol is accepted
        // only if it matches that culture's conventions. "1500" has no slash, so it gives amount
        // 1500 with no period.
        double? amount = double.TryParse(
            amountPart, NumberStyles.Currency, CultureInfo.CurrentCulture, out double a) ? a : null;
        // Per is reported only when an amount parsed. A recognised period on a non-numeric amount
        // is dropped.
        return new RateDto { Raw = raw, Amount = amount, Per = amount is not null ? period : null };
    }

    /// <summary>Rate period abbreviations → the normalised unit (common short
    /// English forms are recognised).</summary>
    private static readonly Dictionary<string, string> RatePeriods =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["h"] = "h", ["hr"] = "h",
            ["d"] = "d", ["day"] = "d",
            ["w"] = "w", ["wk"] = "w",
            ["mo"] = "mo", ["mon"] = "mo",
            ["y"] = "y", ["yr"] = "y",
        };
}
