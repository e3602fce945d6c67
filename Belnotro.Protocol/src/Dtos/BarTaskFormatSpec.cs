using System.Collections.Generic;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Per-row overrides in a <c>setBarStyles</c> request (<c>barTaskFormats</c> / <c>asWhenTaskFormat</c>):
/// force the listed UIDs' bars to a cell after graphics rules/toggles are applied.
/// </summary>
public sealed record BarTaskFormatSpec
{
    /// <summary>
    /// Defaults to an empty collection, so an omitted property deserializes as empty, not null;
    /// these overrides apply after rules and toggles.
    /// </summary>
    public IReadOnlyList<int> Uids { get; init; } = [];
    public bool? Reset { get; init; }
    public string? Color { get; init; }
    public string? Shape { get; init; }
    public string? Pattern { get; init; }
    public string? LeftText { get; init; }
    public string? RightText { get; init; }
    public string? TopText { get; init; }
    public string? BottomText { get; init; }
    public string? InsideText { get; init; }
}
