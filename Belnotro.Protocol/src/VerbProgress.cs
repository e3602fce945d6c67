using System.Text.Json.Serialization;

namespace Belnotro.Protocol;

/// <summary>A progress update the connector sends back while a verb's work is carried out.</summary>
/// <remarks>
/// <see cref="Done"/> and <see cref="Total"/> are counted in the verb's own units.
/// </remarks>
public sealed record VerbProgress
{
    /// <summary>How much of the work is done, in this verb's own units.</summary>
    public int Done { get; init; }

    /// <summary><see cref="Done"/> out of this many, in the same units.</summary>
    public int Total { get; init; }

    /// <summary>What the user sees, e.g. "Placing resources on 12,400 of 40,000 assignments…".</summary>
    public string? Text { get; init; }
}
