// -----------------------------------------------------------------------------
// <summary>
//  Wire shapes for the `baseline` and `edit_undo` tools. Internal changes here
//  show up to the model, so keep the names stable and the summaries informative.
// </summary>
// -----------------------------------------------------------------------------

namespace Belnotro.Protocol.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
///  Parameters for the `save_baseline` command.
/// </summary>
public sealed record BaselineSavePayload : IUndoLabeled
{
    /// <summary>
    ///  Label shown in the app's Undo stack for the `save_baseline` entry.
    /// </summary>
    public string UndoLabel { get; init; } = "";

    /// <summary>
    ///  Baseline to save into, or null for the next unused slot.
    /// </summary>
    public int? BaselineNumber { get; init; }

    /// <summary>
    ///  Rows to snapshot, or null/empty for the whole project.
    /// </summary>
    public IReadOnlyList<int>? Uids { get; init; }

    /// <summary>
    ///  When set, writes an interim slot instead of a numbered baseline.
    /// </summary>
    public int? Interim { get; init; }

    /// <summary>
    ///  Display name for the baseline.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    ///  Row fields to snapshot (e.g. `start`, `finish`, `work`), or null/empty for the
    ///  command's default set.
    /// </summary>
    public IReadOnlyList<string>? Fields { get; init; }

    /// <summary>
    ///  Free-text note.
    /// </summary>
    public string? Description { get; init; }
}

/// <summary>
///  Parameters for the `edit_baseline` command.
/// </summary>
public sealed record BaselineEditPayload : IUndoLabeled
{
    /// <summary>
    ///  Label shown in the app's Undo stack for the `edit_baseline` entry.
    /// </summary>
    public string UndoLabel { get; init; } = "";

    /// <summary>
    ///  Baseline or interim slot to edit.
    /// </summary>
    public int BaselineNumber { get; init; }

    /// <summary>
    ///  New display name, or null to leave the name unchanged.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    ///  New free-text note, or null to leave it unchanged.
    /// </summary>
    public string? Description { get; init; }
}

/// <summary>
///  Reply from `edit_baseline`.
/// </summary>
public sealed record BaselineEditResult
{
    /// <summary>
    ///  The baseline that was edited.
    /// </summary>
    public int BaselineNumber { get; init; }

    /// <summary>
    ///  `name` and/or `description`, reflecting what was supplied.
    /// </summary>
    public IReadOnlyList<string> Applied { get; init; } = System.Array.Empty<string>();
}

/// <summary>
///  Reply from `save_baseline`.
/// </summary>
public sealed record BaselineSaveResult
{
    /// <summary>
    ///  Baseline number written.
    /// </summary>
    public int BaselineNumber { get; init; }

    /// <summary>
    ///  The interim slot written, when an interim save was made instead of a
    ///  numbered baseline.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Interim { get; init; }

    /// <summary>
    ///  True when the baseline was saved with an all-null uid selection (whole
    ///  project); false when it drove a filtered captureInto. Lets the model tell a
    ///  scoped snapshot apart from a whole-project one without re-inspecting
    ///  per-slot rows.
    /// </summary>
    public bool WholeProject { get; init; }

    /// <summary>
    ///  True when the target slot already held populated baseline data, which the
    ///  new save destroyed. False when the slot was empty before the save. Lets the
    ///  model phrase its confirmation to match what actually happened, instead of
    ///  issuing a predictive overwrite warning before it knows whether there was
    ///  even anything there to overwrite.
    /// </summary>
    public bool Overwrote { get; init; }
}

/// <summary>
///  Parameters for the `undo_edit_plan` command. With no count it undoes every
///  document-change entry above the most recent new-document anchor (a fresh
///  open, or a bulk reroll), the same boundary the user's Edit > Undo Back uses.
/// </summary>
public sealed record EditUndoPayload
{
    /// <summary>
    ///  Entries to undo, or null to undo back to the most recent new-document anchor.
    /// </summary>
    public int? Count { get; init; }

    /// <summary>
    ///  The label the caller believes is at (or directly above, in a compound) the
    ///  target level. When set, the host verifies it before undoing and refuses on a
    ///  mismatch rather than silently undoing a count the user did not mean.
    /// </summary>
    public string? ExpectLabel { get; init; }
}

/// <summary>
///  Reply from the `undo_edit_plan` command.
/// </summary>
public sealed record EditUndoResult
{
    /// <summary>
    ///  Number of undo entries applied.
    /// </summary>
    public int Undone { get; init; }

    /// <summary>
    ///  The now-top (now-current) Undo label, or empty when the document-change
    ///  history above the anchor is fully consumed.
    /// </summary>
    public string TopLabel { get; init; }

    /// <summary>
    ///  Human-readable warnings, one per undone level, about side effects a plain
    ///  document rewind does not cover (e.g. a calendar change). Empty when there is
    ///  nothing to warn about.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; }
}

/// <summary>
///  Parameters for the `view_goto` command.
/// </summary>
public sealed record ViewGotoPayload
{
    /// <summary>
    ///  Go to this date; wins over `uid` when both are supplied.
    /// </summary>
    public System.DateTime? Date { get; init; }

    /// <summary>
    ///  Center the chart on this row's task uid.
    /// </summary>
    public int? Uid { get; init; }
}

/// <summary>
///  Reply from `view_goto`.
/// </summary>
public sealed record ViewGotoResult;
