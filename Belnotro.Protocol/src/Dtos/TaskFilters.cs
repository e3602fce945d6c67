namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Bounded filter application applied by the MCP server-side before
/// wire serialization. Every field is <c>AND</c>-combined; null/empty
/// fields are no-ops (the clause string itself decides its absence).
///
/// Rationale: the tool exists to keep token budget bounded. Any filter
/// that could push the response over budget is pushed to MPXJ rather
/// than executed C#-side.
/// </summary>
public sealed record TaskFilters
{
    /// <summary>Case-insensitive substring match on Name.</summary>
    public string? NameContains       { get; init; }

    /// <summary>.NET regex match on Name. Mutually exclusive with NameContains in practice; both allowed but redundant if identical.</summary>
    public string? NameRegex          { get; init; }

    /// <summary>Match by WBS prefix, e.g. "1." matches 1.1, 1.1.1, 1.2.</summary>
    public string? WbsPrefix          { get; init; }

    /// <summary>Exact set of Ids.</summary>
    public IReadOnlyList<int>? Uids   { get; init; }
    /// <summary>
    /// Like every field here, Ids is AND-combined with Uids, so a task passes only when it appears
    /// in both lists.
    /// </summary>
    public IReadOnlyList<int>? Ids    { get; init; }

    /// <summary>Resource name contains (any assigned resource).</summary>
    public string? ResourceName       { get; init; }

    /// <summary>
    /// Each flag is tri-state: null leaves it unconstrained, true keeps only matching tasks, and
    /// false keeps only non-matching ones.
    /// </summary>
    public bool? Summary              { get; init; }
    /// <summary>
    /// Same tri-state rule as Summary.
    /// </summary>
    public bool? Milestone            { get; init; }
    /// <summary>
    /// Same tri-state rule as Summary: false keeps only non-critical tasks.
    /// </summary>
    public bool? Critical             { get; init; }
    /// <summary>Default baseline filter — exclude inactive tasks. Null means <i>no constraint</i>; pass <c>true</c> explicitly to keep that default.</summary>
    public bool? Active               { get; init; }

    /// <summary>Inclusive lower bound on percent complete (0-100).</summary>
    public int? PercentCompleteMin    { get; init; }
    /// <summary>
    /// Upper bound paired with PercentCompleteMin on the same 0-100 scale. Either side may stay
    /// null to leave that end of the range open.
    /// </summary>
    public int? PercentCompleteMax    { get; init; }

    /// <summary>Match tasks that start on or after this date. Local TZ semantics matching MPXJ output.</summary>
    public DateTime? StartAfter       { get; init; }
    /// <summary>Match tasks that finish on or before this date.</summary>
    public DateTime? FinishBefore     { get; init; }

    /// <summary>Match tasks at this outline depth or shallower. 1 = top-level only.</summary>
    public int? OutlineLevelMax       { get; init; }

    /// <summary>Select-only filter: tasks the user has flagged as significant / highlighted.</summary>
    public bool? Selected             { get; init; }

    /// <summary>Task is a descendant of the task with this UID (via <c>Task.IsChildOf</c>). Mutually overlapping with WbsPrefix when the UID is a summary.</summary>
    public int? UnderUid              { get; init; }

    /// <summary>Task is an ancestor of the task with this UID.</summary>
    public int? BelowUid              { get; init; }

    /// <summary>Exact match on a Text1..Text30 column. Case-sensitive. One entry per distinct field.</summary>
    public IReadOnlyList<TextFieldValue>? TextEquals { get; init; }

    /// <summary>Case-insensitive substring match on a Text1..Text30 column.</summary>
    public IReadOnlyList<TextFieldValue>? TextContains { get; init; }

    /// <summary>Task has Flag1..Flag20 set to true. AND-combined across indices.</summary>
    public IReadOnlyList<int>? FlagSet { get; init; }

    /// <summary>Case-insensitive substring match on the assigned calendar's <c>Name</c>.</summary>
    public string? Calendar { get; init; }

    /// <summary>Match tasks whose <c>ConstraintType</c> is any of the provided values.</summary>
    public IReadOnlyList<ConstraintType>? ConstraintTypes { get; init; }

    /// <summary>When true, only tasks with a non-null <c>Deadline</c>; when false, only tasks without one.</summary>
    public bool? HasDeadline { get; init; }

    /// <summary>Inclusive lower bound on <c>TotalSlackMinutes</c>. Useful for "which tasks actually move?" queries — pair with <c>SortBy=TotalSlackAsc</c> to get the most-constrained end-to-end.</summary>
    public int? SlackMinutesMin { get; init; }
    /// <summary>
    /// Upper bound paired with SlackMinutesMin. With int minutes, a bound of 480 is one 8-hour day,
    /// and negative bounds can select tasks behind schedule.
    /// </summary>
    public int? SlackMinutesMax { get; init; }

    /// <summary>True = no predecessor links (project entry points); false = at least one.</summary>
    public bool? NoPredecessors { get; init; }

    /// <summary>True = no successor links (project terminal points); false = at least one.</summary>
    public bool? NoSuccessors { get; init; }

    /// <summary>True = manually scheduled, false = auto-scheduled.</summary>
    public bool? Manual { get; init; }
}
