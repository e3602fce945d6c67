/*
 * Defines the result records for selection and timeline queries, plus a helper that builds a
 * resource-names string from assignments. ResourceNamesText.Of adds up the units for each name,
 * ignoring case, and keeps names in first-seen order.
 */
namespace Belnotro.Protocol.Dtos;

/// <summary>Result of <c>selection.get</c>.</summary>
public sealed record SelectionGetResult
{
    public IReadOnlyList<int> Uids { get; init; } = [];
    public IReadOnlyList<string> Names { get; init; } = [];
    public int Count { get; init; }
    public bool Truncated { get; init; }
}

/// <summary>Optional parameters for <c>timeline.get</c>.</summary>
public sealed record TimelineGetPayload;

/// <summary>Result of <c>timeline.get</c>.</summary>
public sealed record TimelineGetResult
{
    public IReadOnlyList<int> Uids { get; init; } = [];
    public IReadOnlyList<string> Names { get; init; } = [];
    public int Rows { get; init; }
    public int? Bars { get; init; }
    /// <summary>
    /// When Warnings is null, the property is left out of the serialized JSON entirely.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>``Names`` column value for a new task: ``Name`` or ``Name[units]``, comma-separated,
/// preserving first-seen order and summing units for duplicates.</summary>
public static class ResourceNamesText
{
    /// <param name="assignments">(resource name, units percent); 100 = full assignment.</param>
    public static string? Of(IEnumerable<(string Name, double Percent)> assignments)
    {
        // Names are compared ignoring case, so "Ann" and "ann" merge and the first-seen spelling
        // is kept.
        var units = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var (name, percent) in assignments)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (!units.ContainsKey(name)) { order.Add(name); units[name] = 0; }
            // A percent of zero or less counts as one full unit. For example, ("Ann",50) then
            // ("ann",0) gives 0.5+1=1.5.
            units[name] += percent > 0 ? percent / 100.0 : 1;
        }
        // Returns null when every name was blank or the input was empty.
        if (order.Count == 0) return null;
        // A total within 1e-9 of 1 prints just the name. Other totals are rounded to two decimals
        // in invariant culture, so 1.5 gives "Ann[1.5]".
        return string.Join(",", order.Select(n =>
            Math.Abs(units[n] - 1.0) < 1e-9 ? n
            : n + "[" + Math.Round(units[n], 2, MidpointRounding.AwayFromZero)
                                .ToString(System.Globalization.CultureInfo.InvariantCulture) + "]"));
    }
}
