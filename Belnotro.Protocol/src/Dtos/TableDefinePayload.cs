using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Payload for <see cref="ProtocolCommands.TableDefine"/> (M16). Mirrors
/// <c>TablePayload</c> in <c>Task/Send/UI.cs</c> with the MCP/HTTP wire
/// conventions: <see cref="bool"/>, validate-before-apply, machine-readable
/// result with <see cref="TableDefineResult"/>.
/// <para><b>Naming differences from the legacy envelope</b> (documented in
/// <c>MPUtilityPackage/.docs/Task_Send_Commands.md ### UI Commands</c>):</para>
/// <list type="bullet">
///   <item><description>Macro's <c>Rename=</c> command is <c>NewName</c> here—
///   <c>Rename</c> is reserved (in MPP) for the composite "get + rename" verb
///   in M10 (<c>SetRename</c>).</description></item>
///   <item><description><c>UndoLabel</c> replaces Macro's <c>Undo=</c> switch
///   (a rename / undo label, appended after <c>Undo:</c> in
///   <c>CreateUndo[XL]</c>).</description></item>
///   <item><description><c>Columns</c> is a structured list of
///   <see cref="TableColumnSpec"/> rather than Macro's flat
///   <c>Col0..COL199</c>-style keys.</description></item>
/// </list>
/// Bool defaults follow the MCP convention: <c>Delete = false</c>,
/// <c>Overwrite = false</c>, <c>ResourceTable = false</c>.
/// </summary>
public sealed record TableDefinePayload
{
    /// <summary>
    /// Undo grouping. Defaults to
    /// <see cref="ProtocolCommands.TableDefine"/> when null. The handler
    /// wraps the operation in <c>CreateUndo[XL](label)</c> /
    /// <c>FinishUndo[XL]</c> for symmetry with M10 SetRename.
    /// </summary>
    public string? UndoLabel { get; init; }

    /// <summary>Name of the existing table, or the new name when creating.</summary>
    public string Name { get; init; } = "";

    /// <summary>New name to apply to an existing table. Null = no rename.</summary>
    public string? NewName { get; init; }

    /// <summary>Delete the named table. Default <c>false</c>.</summary>
    public bool? Delete { get; init; }

    /// <summary>
    /// When creating, replace an existing same-named table (mirrors Macro's
    /// <c>Overwrite=</c> switch). When set, the existing table is removed
    /// and redefined. Default <c>false</c>.
    /// </summary>
    public bool? Overwrite { get; init; }

    /// <summary>
    /// Whether the table stores its own resource calculation. Macro flag
    /// <c>/R</c>. Default <c>false</c>.
    /// </summary>
    public bool? ResourceTable { get; init; }

    /// <summary>
    /// Columns to apply on a creation (non-null/non-empty). Each item is a
    /// structured <see cref="TableColumnSpec"/>; the handler validates
    /// formulas before any write.
    /// </summary>
    public IReadOnlyList<TableColumnSpec>? Columns { get; init; }

    /// <summary>
    /// Show in the gantt table menu. Macro switch
    /// <c>MENUS=1</c>/<c>MENUS=0</c>. Null = preserve current value.
    /// </summary>
    public bool? ShowInMenu { get; init; }

    /// <summary>
    /// Lock the first column. Macro flag <c>/L</c>. Null = default
    /// (<c>false</c>) on create; preserve existing value on edit.
    /// </summary>
    public bool? LockFirstColumn { get; init; }
}
