namespace Belnotro.Connector.Msp.Verbs;

internal sealed class TasksQueryHandler : Belnotro.Connector.Dispatch.VerbHandler<Belnotro.Protocol.Dtos.TasksQueryPayload, Belnotro.Protocol.Dtos.TasksQueryResult>
{
    /// <summary>
    /// Used when the caller gives no Limit.
    /// </summary>
    private const int DefaultLimit = 200;
    private const int MaxLimit = 500;
    /// <summary>
    /// Milliseconds that ComMessageFilter.RetryScope keeps retrying rejected COM calls during the
    /// export.
    /// </summary>
    internal const int ExportRetryWindowMs = 8000;

    // Filtering happens on the rows read once for the call, so each filter
    // value costs no further reads from Project.
    protected override Belnotro.Protocol.Dtos.TasksQueryResult Run(MspSession session, Belnotro.Protocol.Dtos.TasksQueryPayload payload)
    {
        // Two read sets are built on purpose: AddFilterNeeds widens only readSet, and requested
        // stays as the caller listed it, so filter-only fields are read but never copied into the
        // reply.
        var requested = BuildReadSet(payload.Fields);
        var readSet   = BuildReadSet(payload.Fields);
        AddFilterNeeds(readSet, payload.Filters);
        var nameRegex = CompileNameRegex(payload.Filters?.NameRegex);
        var rows = ReadRows(session, readSet);

        var scope = BuildScope(rows, payload.Filters, session);

        var matched = new List<TaskRow>(rows.Count);
        foreach (var row in rows)
        {
            // Scope is checked first, and a null scope means no scope filter. An empty scope
            // rejects every row.
            if (scope != null && !scope.Contains(row.Dto.Uid)) continue;
            if (!Matches(row, payload.Filters, nameRegex)) continue;
            matched.Add(row);
        }

        // A negative offset counts as 0. Limit is held to 1..500, so 0 gives 1 and 1000 gives 500.
        var offset = Math.Max(0, payload.Offset ?? 0);
        var limit  = Math.Clamp(payload.Limit ?? DefaultLimit, 1, MaxLimit);
        // Paging runs after all filtering, so TotalMatched counts every match. An offset past the
        // end returns an empty page with the full total.
        var page   = matched.Skip(offset).Take(limit).ToList();

        return new Belnotro.Protocol.Dtos.TasksQueryResult
        {
            TotalMatched = matched.Count,
            Returned = page.Count,
            Tasks = page.Select(r => Project(r.Dto, requested)).ToList(),
        };
    }

    // Short-lived cache of the task rows, keyed by project path, task count,
    // data version and read set, so a repeated query within 45 s does not
    // read the project again.
    private static readonly TimeSpan RowsTtl = TimeSpan.FromSeconds(45);
    /// <summary>
    /// One entry, shared by every call and session. A read for another path, count, version or read
    /// set replaces it, and a hit needs all four to match within the TTL.
    /// </summary>
    private static (string Path, int Count, long? Version, string Fields,
        DateTime At, List<TaskRow> Rows)? _rows;

    /// <summary>The next read then always reads the project again.</summary>
    public static void InvalidateCache() => _rows = null;

    /// <summary>
    /// The tasks, read for the given read set. Where the XML export serves the
    /// project, they come from that export; otherwise, or when the export
    /// fails, they are read task by task through COM.
    /// </summary>
    private static List<TaskRow> ReadRows(MspSession session, TaskReadSet read)
    {
        var project = session.RequireProject();
        var count = project.Tasks.Count;
        // Large uses the same 500 as the page cap, so a 501-task project already counts as large.
        var large = count > MaxLimit;
        var path = project.FullName;
        var version = session.DataVersion;
        var fields = read.Signature();
        if (_rows is { } c && c.Path == path && c.Count == count
                && c.Version == version && c.Fields == fields
                && DateTime.UtcNow - c.At < RowsTtl)
            return c.Rows;

        // Whether the export may be used at all is decided by MspdiExport; a
        // large read is announced unless a fresh exported copy is at hand.
        var export = MspdiExport.Serves(session, project);
        // The warning is shown only for projects over MaxLimit tasks, and then only when the
        // export is not used or has no fresh copy to read from.
        var reporting = large && (!export || !MspdiExport.HasFreshCache(session, project));
        if (reporting)
            session.Notify("reading", $"Reading {count:N0} tasks from Project. This can take a few minutes.");
        var started = DateTime.UtcNow;
        List<TaskRow>? rows = null;
        try
        {
            // A Project mid-edit rejects COM calls, so the export retries
            // during that window.
            using (ComMessageFilter.RetryScope(ExportRetryWindowMs))
                rows = export ? MspdiExport.ReadTasks(session, project, msg => session.LogMessage(msg)) : null;
        }
        // A gone server is not answered with another read attempt: the COM
        // fallback below would only fail the same way a moment later.
        catch (Exception ex) when (ex is not System.Runtime.InteropServices.COMException com || !ComErrors.IsServerGone(com))
        {
            session.LogMessage("tasks: XML export failed (" + ex.Message + "); falling back to COM reads.");
            if (large) session.Notify("busy", "Project is busy. Reading the slow way — finish editing or close any dialog.");
        }
        // The COM read runs when the export is not used, returns null, or threw anything other
        // than a gone COM server. A gone server propagates from the catch filter above.
        rows ??= ProjectDataReader.ReadTasks(project, read, msg => session.LogMessage(msg));

        // A row list is kept only when the session reports a data version; with no version nothing
        // is cached, and every call reads the project again.
        if (version is { } v) _rows = (path, count, v, fields, DateTime.UtcNow, rows);
        // The closing notice follows only a warned read that took more than 5 seconds; a quick
        // read gets no second message.
        if (reporting && DateTime.UtcNow - started > TimeSpan.FromSeconds(5))
            session.Notify("read-done", $"Finished reading {count:N0} tasks.");
        return rows;
    }

    // A caller-supplied regex can catastrophically backtrack on a crafted
    // pattern ("(a+)+$" against a long string), so matching runs in
    // NonBacktracking mode with a 1-second timeout. Every IsMatch call is
    // wrapped in SafeIsMatch: a timed-out attempt counts as no match
    // instead of failing the whole read.
    private static System.Text.RegularExpressions.Regex? CompileNameRegex(string? pattern)
    {
        // An empty pattern means no regex filter, not a pattern that matches everything.
        if (string.IsNullOrEmpty(pattern)) return null;
        try
        {
            return new System.Text.RegularExpressions.Regex(
                pattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.NonBacktracking,
                TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            // An unparsable pattern is reported as a bad payload instead of failing the read.
            throw new Belnotro.Connector.Dispatch.VerbException("bad-payload", $"nameRegex is not a valid regex: {ex.Message}");
        }
    }

    // Text filters compare case-insensitively. Fields a filter needs beyond
    // the requested ones were added to the read set by AddFilterNeeds.
    private static bool Matches(TaskRow row, Belnotro.Protocol.Dtos.TaskFilters? f, System.Text.RegularExpressions.Regex? regex)
    {
        // With no filters every row passes. The scope was already settled by BuildScope.
        if (f is null) return true;
        var d = row.Dto;

        if (f.NameContains is { } nc && !d.Name.Contains(nc, StringComparison.OrdinalIgnoreCase)) return false;
        if (regex is not null && !SafeIsMatch(regex, d.Name)) return false;
        // A task with no WBS never passes a WbsPrefix filter.
        if (f.WbsPrefix is { } wp && !(d.Wbs?.StartsWith(wp, StringComparison.OrdinalIgnoreCase) ?? false)) return false;
        // An empty Uids or Ids list applies no filter at all.
        if (f.Uids is { Count: > 0 } uids && !uids.Contains(d.Uid)) return false;
        if (f.Ids is { Count: > 0 } ids && !ids.Contains(d.Id)) return false;
        if (f.ResourceName is { } rn && !(row.AssignmentResourceNames?.Any(n => string.Equals(n, rn, StringComparison.OrdinalIgnoreCase)) ?? false)) return false;
        if (f.Summary is { } sm && d.Summary != sm) return false;
        if (f.Milestone is { } ms && d.Milestone != ms) return false;
        // A task with no Critical value counts as not critical, so Critical=false keeps it.
        if (f.Critical is { } cr && (d.Critical ?? false) != cr) return false;
        // A task with no Active value counts as active, so Active=true keeps it.
        if (f.Active is { } act && (d.Active ?? true) != act) return false;
        // A missing percent counts as 0. PercentCompleteMin=0 keeps such tasks, and any min above
        // 0 drops them.
        if (f.PercentCompleteMin is { } pMin && (d.PercentComplete ?? 0) < pMin) return false;
        if (f.PercentCompleteMax is { } pMax && (d.PercentComplete ?? 0) > pMax) return false;
        // Both date bounds are inclusive, and a task with no date fails the bound.
        if (f.StartAfter is { } sv && !(d.Start is { } dv && dv >= sv)) return false;
        if (f.FinishBefore is { } fv && !(d.Finish is { } dfv && dfv <= fv)) return false;
        // A missing outline level counts as int.MaxValue, so any OutlineLevelMax drops the task.
        if (f.OutlineLevelMax is { } olMax && (d.OutlineLevel ?? int.MaxValue) > olMax) return false;
        // Every query must be met by a value at that same index (AND across queries). A task with
        // no Text list fails.
        if (f.TextEquals is { Count: > 0 } te && !te.All(q => d.Text?.Any(v => v.Index == q.Index && string.Equals(v.Value, q.Value, StringComparison.OrdinalIgnoreCase)) == true)) return false;
        if (f.TextContains is { Count: > 0 } tc && !tc.All(q => d.Text?.Any(v => v.Index == q.Index && v.Value.Contains(q.Value, StringComparison.OrdinalIgnoreCase)) == true)) return false;
        // Every listed flag must be present and true.
        if (f.FlagSet is { Count: > 0 } fs && !fs.All(i => d.Flag?.Any(v => v.Index == i && v.Value) == true)) return false;
        if (f.Calendar is { } cal)
        {
            // None: no task-level calendar. The exact name is case-insensitive,
            // like the other text filters.
            if (cal.Equals("None", StringComparison.OrdinalIgnoreCase) ? d.CalendarName is not null
                    : !string.Equals(d.CalendarName, cal, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // A task with no constraint type fails any ConstraintTypes filter.
        if (f.ConstraintTypes is { Count: > 0 } cons &&
            !(d.ConstraintType is { } constraint && cons.Contains(constraint))) return false;
        if (f.HasDeadline is { } hasDeadline && (d.Deadline is not null) != hasDeadline) return false;
        // Slack bounds are inclusive, and a task with no total slack fails either bound.
        if (f.SlackMinutesMin is { } sMin && !(d.TotalSlackMinutes is { } s0 && s0 >= sMin)) return false;
        if (f.SlackMinutesMax is { } sMax && !(d.TotalSlackMinutes is { } s1 && s1 <= sMax)) return false;
        // A null or empty predecessor string both count as "no predecessors".
        if (f.NoPredecessors is { } noPred && string.IsNullOrEmpty(d.Predecessors) != noPred) return false;
        if (f.NoSuccessors is { } noSucc && string.IsNullOrEmpty(d.Successors) != noSucc) return false;
        if (f.Manual is { } man && (d.Manual ?? false) != man) return false;

        return true;
    }

    // The explicit task scope (selection / family), resolved against the
    // collection the verb already read. Null when the filters name no spatial
    // scope. A selection that no task falls inside yields an EMPTY set rather
    // than the whole project.
    private static HashSet<int>? BuildScope(List<TaskRow> rows, Belnotro.Protocol.Dtos.TaskFilters? f, MspSession session)
    {
        // Selected=false counts the same as no selection scope.
        if (f is null || (!(f.Selected ?? false) && f.UnderUid is null && f.BelowUid is null)) return null;

        HashSet<int>? scope = null;
        // The first scope seeds the set, and each later one narrows it. Selected, UnderUid and
        // BelowUid therefore combine as AND.
        void Intersect(IEnumerable<int> uids)
            => scope = scope is null ? new HashSet<int>(uids) : new HashSet<int>(scope.Intersect(uids));

        if (f.Selected == true)
        {
            // The selection is refreshed just before use so the scope follows what is selected in
            // Project now.
            session.RefreshSelectionNow();
            Intersect(session.Selection.Select(r => r.UniqueId));
        }

        // The family is a contiguous outline-level run in the collection: the
        // task, then every task after it down to the next task at its level or
        // above. One pass, with the level the read already holds.
        if (f.UnderUid is { } under)
        {
            var hit = rows.FindIndex(r => r.Dto.Uid == under);
            if (hit < 0) { Intersect([]); }
            else
            {
                // A missing outline level counts as 1, so the walk still ends at the next
                // top-level task.
                var level = rows[hit].Dto.OutlineLevel ?? 1;
                var family = new List<int> { under };
                // The walk stops at the first row whose level is at or above the start task's
                // level. With levels 1,2,3,2,1 and hit at index 0, the family is indices 0 to 3.
                for (var i = hit + 1; i < rows.Count && (rows[i].Dto.OutlineLevel ?? 1) > level; i++)
                    family.Add(rows[i].Dto.Uid);
                Intersect(family);
            }
        }

        // Below: every task that follows the given one in collection order.
        if (f.BelowUid is { } bl)
        {
            var hit = rows.FindIndex(r => r.Dto.Uid == bl);
            // Unlike UnderUid, the given task itself is excluded. An unknown uid gives an empty
            // set, not the whole project.
            Intersect(hit < 0 ? [] : rows.Skip(hit + 1).Select(r => r.Dto.Uid));
        }

        return scope ?? [];
    }

    // See CompileNameRegex: a match that exceeds the 1-second timeout is
    // reported as RegexMatchTimeoutException rather than returning.
    private static bool SafeIsMatch(System.Text.RegularExpressions.Regex regex, string input)
    {
        try { return regex.IsMatch(input); }
        // A pathological regex that overshoots its own timeout is not a
        // match; skip the row instead of failing the whole read.
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return false; }
    }

    // Copy only the fields the caller asked for. Fields read only because a
    // filter needs them are deliberately not surfaced in the payload, so a
    // caller filtering on them never sees them unless it also lists them in
    // `fields`.
    internal static Belnotro.Protocol.Dtos.TaskDto Project(Belnotro.Protocol.Dtos.TaskDto d, TaskReadSet req) => new()
    {
        Uid        = d.Uid,        // always
        Id         = d.Id,        // always
        Wbs        = d.Wbs,        // always
        Name       = d.Name,        // always
        Summary    = d.Summary,    // always
        Milestone  = d.Milestone,    // always
        OutlineLevel     = req.OutlineLevel     ? d.OutlineLevel     : null,
        ParentUid        = req.ParentUid        ? d.ParentUid        : null,
        DurationMinutes  = req.DurationMinutes  ? d.DurationMinutes  : null,
        DurationElapsed  = req.DurationMinutes  ? d.DurationElapsed  : null,
        WorkMinutes      = req.WorkMinutes      ? d.WorkMinutes      : null,
        Start            = req.Start            ? d.Start            : null,
        Finish           = req.Finish           ? d.Finish           : null,
        ActualStart      = req.ActualStart      ? d.ActualStart      : null,
        ActualFinish     = req.ActualFinish     ? d.ActualFinish     : null,
        PercentComplete  = req.PercentComplete  ? d.PercentComplete  : null,
        Deadline         = req.Deadline         ? d.Deadline         : null,
        ConstraintType   = req.ConstraintType   ? d.ConstraintType   : null,
        ConstraintDate   = req.ConstraintDate   ? d.ConstraintDate   : null,
        Critical         = req.Critical         ? d.Critical         : null,
        Active           = req.Active           ? d.Active           : null,
        Estimated        = req.Estimated        ? d.Estimated        : null,
        TaskType         = req.TaskType         ? d.TaskType         : null,
        EffortDriven     = req.EffortDriven     ? d.EffortDriven     : null,
        ResourceNames    = req.ResourceNames    ? d.ResourceNames    : null,
        Predecessors     = req.Predecessors     ? d.Predecessors     : null,
        Successors       = req.Successors       ? d.Successors       : null,
        NotesPreview     = req.Notes            ? d.NotesPreview     : null,
        HasNotes         = req.Notes            ? d.HasNotes         : null,
        TotalSlackMinutes = req.Slack           ? d.TotalSlackMinutes : null,
        FreeSlackMinutes  = req.Slack           ? d.FreeSlackMinutes  : null,
        CalendarName      = req.CalendarName      ? d.CalendarName      : null,
        Priority          = req.Priority          ? d.Priority          : null,
        Manual            = req.Manual            ? d.Manual            : null,
        Baselines         = req.Baselines         ? d.Baselines         : null,
        Text    = req.Text.Count > 0 ? d.Text?.Where(v => req.Text.Contains(v.Index)).ToList() : null,
        Flag    = req.Flag.Count > 0 ? d.Flag?.Where(v => req.Flag.Contains(v.Index)).ToList() : null,
        Number  = req.Number.Count > 0 ? d.Number?.Where(v => req.Number.Contains(v.Index)).ToList() : null,
        Date    = req.Date.Count > 0 ? d.Date?.Where(v => req.Date.Contains(v.Index)).ToList() : null,

        // Progress, cost, effort and display fields.
        PercentWorkComplete        = req.PercentWorkComplete        ? d.PercentWorkComplete        : null,
        PhysicalPercentComplete    = req.PhysicalPercentComplete    ? d.PhysicalPercentComplete    : null,
        RemainingDurationMinutes   = req.RemainingDuration         ? d.RemainingDurationMinutes   : null,
        ActualDurationMinutes      = req.ActualDuration              ? d.ActualDurationMinutes      : null,
        ActualWorkMinutes          = req.ActualWork                  ? d.ActualWorkMinutes          : null,
        RemainingWorkMinutes       = req.RemainingWork               ? d.RemainingWorkMinutes       : null,
        Cost                       = req.Cost                        ? d.Cost                       : null,
        FixedCost                  = req.FixedCost                   ? d.FixedCost                  : null,
        FixedCostAccrual           = req.FixedCost                   ? d.FixedCostAccrual           : null,
        ActualCost                 = req.Cost                        ? d.ActualCost                 : null,
        Hyperlink                  = req.Hyperlink                   ? d.Hyperlink                  : null,
        HyperlinkAddress           = req.Hyperlink                   ? d.HyperlinkAddress           : null,
        Contact                    = req.Contact                     ? d.Contact                    : null,
        Marked                     = req.Marked                      ? d.Marked                     : null,
        HideBar                    = req.HideBar                     ? d.HideBar                    : null,
        Rollup                     = req.Rollup                      ? d.Rollup                     : null,
        DisplayOnTimeline          = req.DisplayOnTimeline           ? d.DisplayOnTimeline          : null,
        IgnoreResourceCalendar     = req.IgnoreResourceCalendar      ? d.IgnoreResourceCalendar     : null,
        LevelingCanSplit           = req.Leveling                    ? d.LevelingCanSplit           : null,
        LevelAssignments           = req.Leveling                    ? d.LevelAssignments           : null,
        EarlyStart                 = req.EarlyLate                   ? d.EarlyStart                 : null,
        EarlyFinish                = req.EarlyLate                   ? d.EarlyFinish                : null,
        LateStart                  = req.EarlyLate                   ? d.LateStart                  : null,
        LateFinish                 = req.EarlyLate                   ? d.LateFinish                 : null,
        Created                    = req.Created                     ? d.Created                    : null,
        Guid                       = req.Guid                        ? d.Guid                       : null,
        OutlineNumber              = req.OutlineNumber               ? d.OutlineNumber              : null,
        Cost1To10          = req.CostN.Count > 0     ? d.Cost1To10?.Where(v => req.CostN.Contains(v.Index)).ToList() : null,
        Duration1To10      = req.DurationN.Count > 0 ? d.Duration1To10?.Where(v => req.DurationN.Contains(v.Index)).ToList() : null,
        Start1To10         = req.StartN.Count > 0    ? d.Start1To10?.Where(v => req.StartN.Contains(v.Index)).ToList() : null,
        Finish1To10        = req.FinishN.Count > 0   ? d.Finish1To10?.Where(v => req.FinishN.Contains(v.Index)).ToList() : null,
        OutlineCode1To10   = req.OutlineCodeN.Count > 0 ? d.OutlineCode1To10?.Where(v => req.OutlineCodeN.Contains(v.Index)).ToList() : null,
    };

    // One switch per wire name. Names are lower-cased first, so any casing
    // (camelCase included) is accepted.
    internal static TaskReadSet BuildReadSet(System.Collections.Generic.IReadOnlyList<string>? fields)
    {
        var set = new TaskReadSet();
        // With no field list, only the always-copied fields come back.
        if (fields is null) return set;

        // Unknown names are collected rather than thrown on the first one, so a single error lists
        // them all.
        var unknown = new List<string>();
        foreach (var f in fields)
            if (!TryAddField(set, f)) unknown.Add(f);

        if (unknown.Count > 0)
            throw new Belnotro.Connector.Dispatch.VerbException("bad-payload", $"Unknown task fields: {string.Join(", ", unknown)}. See the tasks_query tool description for the allowed names.");

        return set;
    }

    private static bool TryAddField(TaskReadSet set, string field)
    {
        // Lower-casing with the invariant culture keeps matching independent of the machine's
        // culture.
        switch (field.ToLowerInvariant())
        {
            case "outlinelevel": set.OutlineLevel = true; return true;
            case "parentuid": set.ParentUid = true; return true;
            case "durationminutes": set.DurationMinutes = true; return true;
            case "workminutes": set.WorkMinutes = true; return true;
            case "start": set.Start = true; return true;
            case "finish": set.Finish = true; return true;
            case "actualstart": set.ActualStart = true; return true;
            case "actualfinish": set.ActualFinish = true; return true;
            case "percentcomplete": set.PercentComplete = true; return true;
            case "deadline": set.Deadline = true; return true;
            case "constrainttype": set.ConstraintType = true; return true;
            case "constraintdate": set.ConstraintDate = true; return true;
            case "critical": set.Critical = true; return true;
            case "active": set.Active = true; return true;
            case "estimated": set.Estimated = true; return true;
            case "tasktype": set.TaskType = true; return true;
            case "effortdriven": set.EffortDriven = true; return true;
            case "resourcenames": set.ResourceNames = true; return true;
            case "predecessors": set.Predecessors = true; return true;
            case "successors": set.Successors = true; return true;
            // Aliases share one read flag, so asking for hasNotes also returns NotesPreview, as
            // Project copies both under req.Notes.
            case "notespreview": case "hasnotes": set.Notes = true; return true;
            case "slack": case "totalslackminutes": case "freeslackminutes": set.Slack = true; return true;
            case "calendarname": case "calendar": set.CalendarName = true; return true;
            case "priority": set.Priority = true; return true;
            case "manual": set.Manual = true; return true;
            case "baselines": set.Baselines = true; return true;
            case "percentworkcomplete": set.PercentWorkComplete = true; return true;
            case "physicalpercentcomplete": set.PhysicalPercentComplete = true; return true;
            case "remainingdurationminutes": set.RemainingDuration = true; return true;
            case "actualdurationminutes": set.ActualDuration = true; return true;
            case "actualworkminutes": set.ActualWork = true; return true;
            case "remainingworkminutes": set.RemainingWork = true; return true;
            // Plain "cost" is taken here before the indexed check, so only "cost1" to "cost10"
            // reach CostN.
            case "cost": case "actualcost": set.Cost = true; return true;
            case "fixedcost": case "fixedcostaccrual": set.FixedCost = true; return true;
            case "hyperlink": case "hyperlinkaddress": set.Hyperlink = true; return true;
            case "contact": set.Contact = true; return true;
            case "marked": set.Marked = true; return true;
            case "hidebar": set.HideBar = true; return true;
            case "rollup": set.Rollup = true; return true;
            case "displayontimeline": set.DisplayOnTimeline = true; return true;
            case "ignoreresourcecalendar": set.IgnoreResourceCalendar = true; return true;
            case "leveling": case "levelingcansplit": case "levelassignments": set.Leveling = true; return true;
            case "latestart": case "earlylate": case "earlyfinish": case "earlystart": case "latefinish":
                set.EarlyLate = true;
                return true;
            case "created": set.Created = true; return true;
            case "guid": set.Guid = true; return true;
            case "outlinenumber": set.OutlineNumber = true; return true;
        }
        // The indexed custom fields
        if (TryParseIndexed(field, "text", 30, out var ti)) { set.Text.Add(ti); return true; }
        if (TryParseIndexed(field, "flag", 20, out var fi)) { set.Flag.Add(fi); return true; }
        if (TryParseIndexed(field, "number", 20, out var ni)) { set.Number.Add(ni); return true; }
        if (TryParseIndexed(field, "date", 10, out var di)) { set.Date.Add(di); return true; }
        if (TryParseIndexed(field, "cost", 10, out var ci)) { set.CostN.Add(ci); return true; }
        if (TryParseIndexed(field, "duration", 10, out var dri)) { set.DurationN.Add(dri); return true; }
        if (TryParseIndexed(field, "outlinecode", 10, out var oi)) { set.OutlineCodeN.Add(oi); return true; }
        // Start and finish come last. The bare names are already taken by the switch, so only
        // "start1" to "start10" and "finish1" to "finish10" land here.
        if (TryParseIndexed(field, "start", 10, out var sti)) { set.StartN.Add(sti); return true; }
        if (TryParseIndexed(field, "finish", 10, out var fnI)) { set.FinishN.Add(fnI); return true; }
        return false;
    }

    private static bool TryParseIndexed(string field, string prefix, int max, out int index)
    {
        index = 0;
        if (!field.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // NumberStyles.None rejects signs and spaces but accepts leading zeros: "text01" is index
        // 1, while "text0", "text31" and a bare "text" are rejected.
        return int.TryParse(field.AsSpan(prefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out index)
            && index >= 1 && index <= max;
    }

    // Filters need fields the caller may not have asked for; those reads still
    // happen, but the filter-only fields are not surfaced in the payload.
    // Every filter has to be mirrored here: a filter whose field was not in
    // the read set would see a null value on every row.
    private static void AddFilterNeeds(TaskReadSet set, Belnotro.Protocol.Dtos.TaskFilters? f)
    {
        // Name, Wbs, Uid, Id, Summary and Milestone filters add nothing here; those are the fields
        // Project copies on every row.
        if (f is null) return;
        // AssignmentResourceNames is not among the fields Project copies, so it never reaches the
        // reply.
        if (f.ResourceName is not null) set.AssignmentResourceNames = true;
        if (f.Critical is not null) set.Critical = true;
        if (f.Active is not null) set.Active = true;
        if (f.PercentCompleteMin is not null || f.PercentCompleteMax is not null) set.PercentComplete = true;
        if (f.StartAfter is not null) set.Start = true;
        if (f.FinishBefore is not null) set.Finish = true;
        if (f.OutlineLevelMax is not null) set.OutlineLevel = true;
        // The UnderUid and BelowUid scopes read the outline level.
        if (f.UnderUid is not null || f.BelowUid is not null) set.OutlineLevel = true;
        if (f.TextEquals is not null) foreach (var q in f.TextEquals) set.Text.Add(q.Index);
        if (f.TextContains is not null) foreach (var q in f.TextContains) set.Text.Add(q.Index);
        if (f.FlagSet is not null) foreach (var i in f.FlagSet) set.Flag.Add(i);
        if (f.Calendar is not null) set.CalendarName = true;
        if (f.ConstraintTypes is not null) set.ConstraintType = true;
        if (f.HasDeadline is not null) set.Deadline = true;
        if (f.SlackMinutesMin is not null || f.SlackMinutesMax is not null) set.Slack = true;
        if (f.NoPredecessors is not null) set.Predecessors = true;
        if (f.NoSuccessors is not null) set.Successors = true;
        if (f.Manual is not null) set.Manual = true;
    }
}
