namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Every filter is nullable, so a query can supply any subset of them.
/// </summary>
public sealed record ResourceFilters
{
    /// <summary>
    /// Case-insensitive substring match on Name OR Group.
    /// Ignored if NameRegex is set.
    /// </summary>
    public string? NameContains { get; init; }

    /// <summary>.NET regex. Case insensitive.</summary>
    public string? NameRegex { get; init; }

    /// <summary>Resources whose Group element matches this string exactly (ignore case).</summary>
    public string? Group { get; init; }

    public ResourceType? Type { get; init; }
}
