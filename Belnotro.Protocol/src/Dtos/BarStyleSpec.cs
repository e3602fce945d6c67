using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// One conditional-formatting rule in a <c>setBarStyles</c> request. <c>From</c> and
/// <c>To</c> bound a task range (UID-order positions, 1-based, inclusive); <c>ShowFor</c>
/// names a task query (<c>Summary</c>/<c>NonSummary</c>/<c>Critical</c>/<c>Milestones</c>/
/// <c>driving</c>/<c>normal</c>) — a task must satisfy both the range and the query.
/// <para>
/// For Gantt Chart taskbars, only axis-bar geometry fields apply:
/// <c>Row</c>, <c>Color</c>, <c>Shape</c>, <c>Pattern</c>, <c>StartShape</c>, <c>EndShape</c>.
/// Text position fields are for Network Diagram text decorations only.
/// </para>
/// </summary>
public sealed record BarStyleSpec
{
    /// <summary>
    /// Non-nullable with an empty default, so a rule sent without a name deserializes as empty
    /// rather than null.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Positions travel as strings; From "2" and To "4" select tasks 2, 3 and 4, inclusive, before
    /// ShowFor narrows them further.
    /// </summary>
    public string? From { get; init; }
    public string? To { get; init; }
    public string? ShowFor { get; init; }
    /// <summary>
    /// Row through Pattern, plus StartShape and EndShape, are the only fields a Gantt taskbar rule
    /// applies.
    /// </summary>
    public int? Row { get; init; }
    public string? Color { get; init; }
    public string? Shape { get; init; }
    public string? Pattern { get; init; }

    /// <summary>Start cap shape. Valid for Gantt Chart taskbar rules.</summary>
    public string? StartShape { get; init; }

    /// <summary>End cap shape. Valid for Gantt Chart taskbar rules.</summary>
    public string? EndShape { get; init; }

    /// <summary>Left text position. Valid only for Network Diagram box-only text decorations.</summary>
    public string? LeftText { get; init; }

    /// <summary>Right text position. Valid only for Network Diagram box-only text decorations.</summary>
    public string? RightText { get; init; }

    /// <summary>Top text position. Valid only for Network Diagram box-only text decorations.</summary>
    public string? TopText { get; init; }

    /// <summary>Bottom text position. Valid only for Network Diagram box-only text decorations.</summary>
    public string? BottomText { get; init; }

    /// <summary>Inside text position. Valid only for Network Diagram box-only text decorations.</summary>
    public string? InsideText { get; init; }
}
