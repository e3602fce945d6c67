namespace Belnotro.Protocol.Dtos;

/// <summary>
/// One resource's edit. `ExpectName` is the per-item optimistic guard (the bulk family's
/// stale-batch convention): when supplied, the item is REJECTED — with the resource's
/// current name as the reason — unless the resource at `Uid` still bears that name, so an
/// edit computed against yesterday's list cannot silently rewrite a different resource
/// that inherited the id. The guard matters more here than on the task-fields write: a
/// resource renamed and reused in one save batch can re-point a later Uid at a different
/// resource, and for a rate edit the rejection doubles as a confirmation nudge ("that used
/// to be 'Line Period \'26', are you sure?").
///
/// `ExpectName` is what lets the payload say "the resource at uid N is named X" — without
/// it a uid cannot be trusted to still mean the resource the caller reasoned about.
/// </summary>
public sealed record ResourceUpdateItem
{
    /// <summary>Permanent unique ID of the resource to update — never reused by the engine.</summary>
    public required int Uid { get; init; }

    /// <summary>The per-item optimistic guard — rejects the update when the resource at `Uid` no longer bears this name.</summary>
    public required string ExpectName { get; init; }

    /// <summary>The fields to set — only supplied fields change, on the one update transaction.</summary>
    public required ResourceSetFields Set { get; init; }
}

/// <summary>
/// Field-set payload for an update: supplied fields are assigned in ONE update
/// transaction, unsupplied fields are untouched — the partial-update semantics the
/// transaction layer demands. Nullable value types distinguish "unset" from "assign this
/// value" (an assigned null clears the field). The build is a pure merge-correct
/// assignment, so two proposals of this shape against the same resource produce the same
/// result regardless of evaluation order — the state-file-sync race the v0.1.9 agent work
/// exposed.
///
/// Omitting a field leaves it unchanged; assigning a value — including the empty string or
/// a null for a clearable field — sets it. There is no "clear" flag; null is the clear.
///
/// Rates: edit-in-place on the EXISTING table, always — a resource's effective-dated rate
/// history is preserved, and full rate-table management remains a future capability.
/// `Set.StandardRate` / `Set.OvertimeRate` retarget the resource's current table entry (the
/// first/Default rate, which is what previews show); `Set.PerDiem` (Per Diem) — DEFERRED,
/// not named here yet — mirrors the upstream COMEXRATES grid column (re-spec with the
/// per-diem work). A newly created resource's rates are not settable here: create with
/// defaults, then update — one undo step per call regardless.
/// </summary>
public sealed record ResourceSetFields
{
    /// <summary>Resource name — renaming onto an existing name is REJECTED, not merged (merging loses data).</summary>
    public string? Name { get; init; }

    /// <summary>Initials (upstream Initial).</summary>
    public string? Initials { get; init; }

    /// <summary>Group (upstream Group).</summary>
    public string? Group { get; init; }

    /// <summary>The Units field, spelled as MS Project shows it — "100%", not 1.0 (upstream ResourceUnit). Grammar: a lone unit (1 = "100%") or a comma list of total-percent breakpoints (1, 2, 4 = "100%, 200%, 400%").</summary>
    public string? Unit { get; init; }

    /// <summary>Max Units% (MaxUnits) in percent — upstream
    /// m_data->SetInteger(COMEXMAXUNITSPERCENT, …), 0-100. DEFERRED to its own test-first
    /// contribution: the value x_comex_setmaxunitspercent() stores (verified, v0.1.11)
    /// does not round-trip the engine's DB_DOUBLE getter — the fieldutil_getdouble path
    /// over it reads garbage (-1.0000000150474662e-36 for a 60), so verifying the write
    /// through this profile's read path fails. The setter must be reproduced
    /// bit-exact through a correct getter before this returns ([feature.availability-gating]'s
    /// symbol-absent posture, but test-data-driven).</summary>
    public double? MaxUnitsPercent { get; init; }

    /// <summary>Standard rate — the Default/first rate table's standard amount (what previews show), per hour. Not settable on a created resource — create with defaults, then update.</summary>
    public RateSpec? StandardRate { get; init; }

    /// <summary>Overtime rate — the Default/first rate table's overtime amount, per hour (upstream ResourceRateOverride; 0 = none). Not settable on a created resource — create with defaults, then update.</summary>
    public RateSpec? OvertimeRate { get; init; }

    /// <summary>Base calendar (upstream Calendar) — resolved by project calendar UID (stored as a UID in upstream AwCalendar.h:289, so it survives rename and reorder); the agent's picklists send names and Belnotro adapts. COMFIELD_CALENDARID / hard-rebinding verb, fed by the read surface's calendar UID enrichment.</summary>
    public string? BaseCalendar { get; init; }

    /// <summary>Cost accrual ("Accrue At").</summary>
    public string? AccrueAt { get; init; }

    /// <summary>Varies With Duration (AwResource varies_by_duration — the work-capacity consumption mode); derived availability's work output consumes this per the varied/fixed metric catalogs (docs/derived-values.md).</summary>
    public bool? VariesWithDuration { get; init; }

    /// <summary>Text-slot writes — the escape hatch for resource text custom fields (generic toolbar columns like Text1 render them; ProjectWide customizations keep their configured names). Orthogonal to local definitions: a slot whose upper bound sits beyond the project's Text Number range takes its indexed-reserved layout automatically (ultrareview pass 2, 2026-07-22).</summary>
    public IReadOnlyList<TextFieldValue>? Text { get; init; }

    /// <summary>Custom-field writes by upstream pseudo-field name (for example, key "TSV_4",
    /// value "delayed") — the resource counterpart of the task payload's Fields. Cost
    /// fields are refused by default, identically to the task path (opt in with
    /// allowCostFields); rate-table fields belong to the PerDiem deferral above.
    /// [doc:risks.custom-field-writes-datetime]</summary>
    public IReadOnlyList<FieldValue>? Fields { get; init; }
}
