using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Payload for <see cref="ProtocolCommands.FilterDefine"/> (M16). Mirrors
/// <c>FilterPayload</c> in <c>Task/Send/UI.cs</c> with the MCP/HTTP wire
/// conventions: <see cref="bool"/>, validate-before-apply, machine-readable
/// result with <see cref="FilterDefineResult"/>.
/// <para><b>Naming differences from the legacy envelope</b> (also in
/// <c>MPUtilityPackage/.docs/Task_Send_Commands.md ### UI Commands</c>):</para>
/// <list type="bullet">
///   <item><description>Macro's <c>Rename=</c> is <c>NewName</c> (<c>Rename</c>
///   is reserved on the Add-in side).</description></item>
///   <item><description><c>UndoLabel</c> replaces Macro's <c>Undo=</c>.</description></item>
///   <item><description><c>Criteria</c> is a structured list of
///   <see cref="FilterCriterion"/> rather than Macro's flat
///   <c>{Field}</c> / <c>{Field}Test</c> / <c>{Field}Value</c> /
///   <c>{Field}Op</c> sub-keys.</description></item>
/// </list>
/// Bool defaults: <c>Delete = false</c>, <c>Overwrite = false</c>,
/// <c>ResourceFilter = false</c>.
/// </summary>
public sealed record FilterDefinePayload
{
    /// <summary>
    /// Undo grouping. Defaults to
    /// <see cref="ProtocolCommands.FilterDefine"/> when null.
    /// </summary>
    public string? UndoLabel { get; init; }

    /// <summary>Name of the existing filter, or the new name when creating.</summary>
    public string Name { get; init; } = "";

    /// <summary>New name to apply to an existing filter. Null = no rename.</summary>
    public string? NewName { get; init; }

    /// <summary>Delete the named filter. Default <c>false</c>.</summary>
    public bool? Delete { get; init; }

    /// <summary>
    /// When creating, replace an existing same-named filter (mirrors Macro's
    /// <c>Overwrite=</c> switch). Default <c>false</c>.
    /// </summary>
    public bool? Overwrite { get; init; }

    /// <summary>
    /// Filter participates in resource calculations. Macro flag <c>/R</c>.
    /// Default <c>false</c>.
    /// </summary>
    public bool? ResourceFilter { get; init; }

    /// <summary>
    /// Criteria to apply on a creation (non-null/non-empty). Each item is a
    /// structured <see cref="FilterCriterion"/>; the handler emits
    /// <c>{Field}Op</c> before <c>{Field}</c> per Macro.
    /// </summary>
    public IReadOnlyList<FilterCriterion>? Criteria { get; init; }

    /// <summary>
    /// Show in the gantt filter menu. Macro switch <c>MENUS=1</c> /
    /// <c>MENUS=0</c>. Null = preserve current value.
    /// </summary>
    public bool? ShowInMenu { get; init; }

    /// <summary>
    /// Show hidden summary tasks while this filter is applied. Macro flag
    /// <c>ST=1</c> / <c>ST=0</c>. Null = preserve current value.
    /// </summary>
    public bool? ShowSummaryTasks { get; init; }
}

/// <summary>
/// One criterion line on a <see cref="FilterDefinePayload"/>. Clone of
/// <see cref="TableColumnSpec"/>: structured replacement for Macro's flat
/// <c>{Field}</c> / <c>{Field}Test</c> / <c>{Field}Value</c> /
/// <c>{Field}Op</c> keys (Macro <c>Filters[XL]()</c>). Tests use the
/// validator's vocabulary (<c>equals</c>/<c>=</c> or
/// <c>does not equal</c>/<c>!=</c>); null or empty Test defaults to
/// <c>Equals</c>. Null Operation defaults to <c>AND</c> (the enhanced filter
/// dialog's leading combine operator).
/// </summary>
public sealed record FilterCriterion
{
    /// <summary>Field name, e.g. <c>FIXEDCOST</c>.</summary>
    public string Field { get; init; } = "";

    /// <summary>Test keyword: <c>Equals</c>/<c>=</c> or <c>DoesNotEqual</c>/<c>!=</c>; null/empty = <c>Equals</c>.</summary>
    public string Test { get; init; } = "";

    /// <summary>Criterion value (number or string); validated against the type profile.</summary>
    public string Value { get; init; } = "";

    /// <summary>Combine operator: <c>AND</c>/<c>OR</c>; null/empty = <c>AND</c>.</summary>
    public string? Operation { get; init; }
}
