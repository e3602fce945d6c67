using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Result envelope for the <see cref="Tools.ViewsList"/> tool.</summary>
public sealed record ViewsListResult
{
    /// <summary>
    /// These lists default to empty arrays and have no ignore condition, so their keys are always
    /// written, as [] when there is nothing to list. This differs from the nullable Current* and
    /// Warnings members, which disappear when null. A caller that sets a list to null explicitly
    /// will get a JSON null instead.
    /// </summary>
    public IReadOnlyList<ViewInfo> Views { get; init; } = Array.Empty<ViewInfo>();
    /// <summary>
    /// Task and resource tables are kept in separate lists because a Table Sheet's Name or Table
    /// refers to one or the other. A name may appear in both lists.
    /// </summary>
    public IReadOnlyList<string> TaskTables { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ResourceTables { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TaskFilters { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ResourceFilters { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only task groups are listed; there is no resource counterpart. This matches
    /// ViewDefinePayload.Group, which applies to a Task Sheet and is ignored by a Resource Sheet.
    /// </summary>
    public IReadOnlyList<string> TaskGroups { get; init; } = Array.Empty<string>();

    /// <summary>Set only when the active main window is a Timeline — names the view currently driving it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CurrentView { get; init; }

    /// <summary>Resource/Task Sheet's currently-displayed table. Null on a Timeline.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CurrentTable { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so a missing key means no filter was reported. An empty
    /// string is still written, so readers should treat a missing key and "" as different cases.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CurrentFilter { get; init; }

    /// <summary>
    /// Omitted when null, in the same way as CurrentFilter. An empty string still appears in the
    /// output, so a reader cannot tell "no group" from "not reported" by the value alone.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CurrentGroup { get; init; }

    /// <summary>Lookup bundle failures (see <see cref="ProjectStateResult.Warnings"/>).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>Input for <see cref="Tools.ViewDefine"/> — one verb per call.</summary>
public sealed record ViewDefinePayload
{
    /// <summary>MSP text the in-process apply wraps in its own <c>$begin/$rollback/$commit TRANSACTION</c>, surfaced in the app&apos;s Edit menu (default <c>&quot;MCP: View define&quot;</c>).</summary>
    public string? UndoLabel { get; init; }

    /// <summary>View name to act on. For <c>Screen=&quot;Table Sheet&quot;</c>, the Resource or Task Table name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Rename target — when set, this call is a rename, not a define-over.</summary>
    public string? NewName { get; init; }

    /// <summary>Delete the named view; no other definition fields apply.</summary>
    public bool? Delete { get; init; }

    /// <summary>Replace an existing view instead of throwing — equivalent to MSP <c>YES</c> on an already-existing name.</summary>
    public bool? Overwrite { get; init; }

    /// <summary><c>&quot;Timeline&quot;</c>, <c>&quot;Gantt Chart&quot;</c>, or <c>&quot;Table Sheet&quot;</c>. Required unless <see cref="Delete"/> or a pure <see cref="NewName"/> rename.</summary>
    public string? Screen { get; init; }

    /// <summary>Table Sheet only — which Table the sheet displays.</summary>
    public string? Table { get; init; }

    /// <summary>Filter by name, or empty to clear (MSP <c>NULL</c> sentinel also accepted). MSP <c>Filter</c>.</summary>
    public string? Filter { get; init; }

    /// <summary>Timeline only — highlight instead of hiding rows that don&apos;t match <see cref="Filter"/> (MSP <c>HighlightFilter</c>). Needs a non-empty <see cref="Filter"/>.</summary>
    public bool? HighlightFilter { get; init; }

    /// <summary>Task Sheet only — group rows by a Group By name, or empty to clear. Ignored by a Resource Sheet, matching MSP.</summary>
    public string? Group { get; init; }

    /// <summary>Timeline only — split-screen top-half screen name, or empty to clear (MSP <c>Screen.TopView</c>).</summary>
    public string? TopView { get; init; }

    /// <summary>Timeline only — split-screen bottom-half screen name, or empty to clear (MSP <c>Screen.BottomView</c>).</summary>
    public string? BottomView { get; init; }

    /// <summary>Timeline only — True adds this view to the app&apos;s View main-menu list (MSP <c>Screen.ShowInMenu</c>).</summary>
    public bool? ShowInMenu { get; init; }
}

/// <summary>Result envelope for <see cref="Tools.ViewDefine"/> — a succeeded reply, so a <see cref="Exceptions.McpToolException"/> never reaches here.</summary>
public sealed record ViewDefineResult
{
    /// <summary>What was applied — <c>&quot;define:&quot; + name</c>, <c>&quot;delete:&quot; + name</c>, or <c>&quot;rename:&quot; + name</c>. Not a trustworthy before/after for undo: re-read <see cref="Tools.ViewsList"/> rather than computing the inverse.</summary>
    public string Applied { get; init; } = "";

    /// <summary>Side warnings (e.g. <see cref="Tools.ViewsList"/> lookup bundle failures, or a Group By name that resolved to nothing) — <see langword="null"/> when empty.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>
/// One column inside a <see cref="Tools.ViewDefine"/> columns spec. Omit any
/// property to leave that column/attribute unchanged — MSP&apos;s <c>IF Width &gt; 0</c> / <c>IF LEN(Align)</c> /
/// <c>IF LeftMargin &gt; 0</c> gates preserve it, and the bridge skips writing unset fields.
/// </summary>
public sealed record TableColumnSpec
{
    /// <summary>Required — the <see cref="Tools.AttributesList"/> name to place in this column.</summary>
    public string Field { get; init; } = "";

    /// <summary>Replace the attribute&apos;s TitleText for this column only; skip to leave the attribute&apos;s header text untouched.</summary>
    public string? Title { get; init; }

    /// <summary>Column width in mils; <c>0</c> auto-fits to the attribute&apos;s own width too. Skip to leave the column&apos;s current width alone.</summary>
    public int? Width { get; init; }

    /// <summary>Title and data alignment inside the column: <c>&quot;Left&quot;</c>, <c>&quot;Center&quot;</c>, or <c>&quot;Right&quot;</c>. Skip to leave it alone.</summary>
    public string? Align { get; init; }

    /// <summary>Replace the attribute&apos;s WordWrap — also sets the column&apos;s minimum width to 0 when true, matching MSP&apos;s VW_SHEET_COL_WRAP. Skip to leave the attribute alone.</summary>
    public bool? Wrap { get; init; }
}
