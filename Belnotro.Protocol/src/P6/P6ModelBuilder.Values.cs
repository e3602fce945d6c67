using Belnotro.Protocol.Dtos;
using Belnotro.Formulas;

namespace Belnotro.Protocol.P6;

/// <summary>P6 columns → BELNOTRO model. Pure: rows in, report model out.</summary>
public static partial class P6ModelBuilder
{
    /// <summary>BELNOTRO id of an activity code column: the P6 activity code type id.</summary>
    public static string CodeFieldId(string actvCodeTypeId) => "p6-code:" + actvCodeTypeId;

    /// <summary>BELNOTRO id of a user-defined field: the P6 UDF type id (<c>UDF1:23</c>).</summary>
    public static string UdfFieldId(string udfTypeId) => "p6-udf:" + udfTypeId;

    /// <summary>BELNOTRO id of a resource code column: the P6 <c>rsrcCatgTypeId</c> (<c>CAT.N:CAT_CRW</c>).</summary>
    public static string ResourceCodeFieldId(string rsrcCatgTypeId) => "p6-rcat:" + rsrcCatgTypeId;

    /// <summary>BELNOTRO id of a project code column: the P6 <c>projCatgTypeId</c> (<c>Project.N:PRJ-006</c>).</summary>
    public static string ProjectCodeFieldId(string projCatgTypeId) => "p6-pcat:" + projCatgTypeId;

    /// <summary>BELNOTRO id of a columnar expense: a fixed expense column (accounttype, unitcost, ...) names the
    /// field.</summary>
    public static string ExpenseFieldId(string column) => "p6-expense:" + column;

    /// <summary>The BELNOTRO entity an <c>xxx_udf</c> table's values live on, or none for unknown tables.</summary>
    private static FieldEntity? UdfEntity(string table) => (table ?? "TASK").ToUpperInvariant() switch
    {
        "TASK" or "PROJWBS" => FieldEntity.Task,
        "RSRC" => FieldEntity.Resource,
        "TASKRSRC" or "PROJCOST" => FieldEntity.Assignment,
        "PROJECT" => FieldEntity.Project,
        _ => null,
    };

    /// <summary>UDF display type: the P6 logical types collapse onto the model's kinds.</summary>
    private static FieldType UdfType(string logical) => (logical ?? "FT_TEXT").ToUpperInvariant() switch
    {
        "FT_INT" or "FT_FLOAT" or "FT_FLOAT_2_DECIMALS" => FieldType.Number,
        "FT_MONEY" => FieldType.Cost,
        "FT_START_DATE" or "FT_END_DATE" => FieldType.Date,
        "FT_DURATION" => FieldType.Duration,
        _ => FieldType.Text,
    };

    /// <summary>The one stored value of a UDF row: the value column the type names. Empty text falls
    /// back to the code column.</summary>
    private static FieldValue? UdfValue(FieldDef def, Dictionary<string, string> uv)
    {
        switch (def.Type)
        {
            case FieldType.Number or FieldType.Cost:
                // Cost reads the same udf_number column as Number. A missing or unparseable number
                // gives no value, not zero.
                return Num(uv, "udf_number") is { } n ? new FieldValue { Field = def.Id, Number = n } : null;
            case FieldType.Date:
                return D(uv, "udf_date") is { } d ? new FieldValue { Field = def.Id, Date = d } : null;
            case FieldType.Duration:
                // Duration UDFs keep hours in udf_number; the model stores minutes, so 1.5 becomes
                // 90.
                return Minutes(Num(uv, "udf_number")) is { } m ? new FieldValue { Field = def.Id, Minutes = m } : null;
            default:
                string? text = S(uv, "udf_text");
                // When udf_text is empty the code id stands in; with both empty the row yields no
                // value.
                string? value = string.IsNullOrEmpty(text) ? S(uv, "udf_code_id") : text;
                return string.IsNullOrEmpty(value) ? null : new FieldValue { Field = def.Id, Text = value };
        }
    }

    /// <summary>A row is live data, not a delete_session_id marker.</summary>
    private static bool Live(Dictionary<string, string> r) => !(r.TryGetValue("delete_session_id", out string? d) && !string.IsNullOrEmpty(d));

    /// <summary>
    /// A column missing from the row reads as null, which every parser below treats as absent.
    /// </summary>
    private static string? S(Dictionary<string, string> r, string col) => r.GetValueOrDefault(col);

    /// <summary>The file's schedule knobs, normalized; absent or unknown values stay null and let the
    /// engine apply its defaults.</summary>
    private static ProjectOptions ScheduleOptions(P6Rows rows, Dictionary<string, string> proj, string pid)
    {
        // Only the first SCHEDOPTIONS row of this project counts. With none, opt is null and most
        // knobs stay null.
        var opt = rows.Table("SCHEDOPTIONS").FirstOrDefault(r => S(r, "proj_id") == pid);
        // Arm order decides overlapping words: a value holding both "pred" and "24" maps to
        // predecessor.
        string? relationship = opt == null ? null : Vocab(S(opt, "sched_calendar_on_relationship_lag")) switch
        {
            { } r when r.Contains("pred") => "predecessor",
            { } r when r.Contains("succ") => "successor",
            { } r when r.Contains("24") => "24h",
            { } r when r.Contains("proj") || r.Contains("default") => "project",
            _ => null,
        };
        // Only an exact "Y" or "N" counts; unlike the other knobs this one is not lowercased
        // first.
        var retained = opt == null ? null : S(opt, "sched_retained_logic") switch { "Y" => "retained", "N" => "override", _ => null };
        // The smallest test runs first, so a lowercased value with "min" never falls through to
        // finish or start.
        string? floatType = Vocab(opt == null ? null : S(opt, "sched_float_type")) switch
        {
            { } f when f.Contains("min") || f.Contains("small") => "smallest",
            { } f when f.EndsWith("ff") || f.Contains("finish") => "finish",
            { } f when f.EndsWith("sf") || f.Contains("start") => "start",
            _ => null,
        };
        // A driving or longest path takes precedence over any mention of float.
        string? path = Vocab(S(proj, "critical_path_type")) switch
        {
            { } p when p.Contains("driv") || p.Contains("long") => "longest",
            { } p when p.Contains("float") => "float",
            _ => null,
        };
        // Hours become minutes with the same rounding as Minutes: 8 becomes 480. An unparseable
        // value leaves the threshold null.
        int? critical = double.TryParse(S(proj, "critical_drtn_hr_cnt"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double h) ? (int)Math.Round(h * 60, MidpointRounding.AwayFromZero) : null;
        // With no options row at all this knob defaults to early, while an unknown flag on an
        // existing row stays null.
        string? start = opt == null ? "early" : S(opt, "sched_lag_early_start_flag") switch { "Y" => "early", "N" => "actual", _ => null };
        return new ProjectOptions { LagCalendar = relationship, ProgressLogic = retained, FloatType = floatType,
            CriticalPath = path, CriticalFloatMinutes = critical, StartLagFrom = start };
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1,5" fails and gives null while "1.5" and "1e3"
    /// parse.
    /// </summary>
    private static double? Num(Dictionary<string, string> r, string col) => double.TryParse(S(r, col),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Rounds half away from zero: 0.125 h is 7.5 minutes and becomes 8.
    /// </summary>
    private static int? Minutes(double? hours) => hours is { } h ? (int)Math.Round(h * 60, MidpointRounding.AwayFromZero) : null;

    /// <summary>Price per unit; a material (unit) price is already per unit, labor carries /h.</summary>
    private static RateDto Rate(double price, bool material) => new()
    {
        Amount = price,
        Per = material ? null : "h",
        Raw = material ? price.ToString(System.Globalization.CultureInfo.InvariantCulture) : price.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/h",
    };

    /// <summary>Estimate at completion: actual + remaining; without a remaining figure the target
    /// stands.</summary>
    private static double? AtCompletion(double? actual, double? remaining, double? target)
        => remaining is not { } rem ? target : actual.GetValueOrDefault() + rem;

    /// <summary>The charged part of an assignment: its actual window (act_start_date → act_end_date, else
    /// restart_date) with the hours and cost charged in it, sourced "file". None when nothing is charged, or when
    /// the window only repeats the activity's own actual dates.</summary>
    private static IReadOnlyList<LinePartDto>? AssignmentDone(Dictionary<string, string> a, (DateTime?, DateTime?) activity)
    {
        // Without an actual start nothing has been charged.
        if (D(a, "act_start_date") is not { } s) return null;
        // The finish falls back to restart_date, then to the start itself.
        var f = D(a, "act_end_date") ?? D(a, "restart_date") ?? s;
        // An inverted window collapses to a zero-length one at the start.
        if (f < s) f = s;
        // This compares the raw act_end_date, not the fallback finish. An open assignment matches
        // only an activity that has no actual finish either.
        if (s == activity.Item1 && D(a, "act_end_date") == activity.Item2)
            return null;
        // Regular plus overtime, or overtime alone when regular is absent: 6 + 2 h gives 480
        // minutes. Both absent gives null.
        int? w = Minutes(Num(a, "act_reg_qty") is { } rq ? rq + (Num(a, "act_ot_qty") ?? 0) : Num(a, "act_ot_qty"));
        double? c = Num(a, "act_reg_cost") is { } rc ? rc + (Num(a, "act_ot_cost") ?? 0) : Num(a, "act_ot_cost");
        // Null work and cost compare as not positive, so a part needs a positive figure in at
        // least one of them.
        if (!(w > 0 || c > 0)) return null;
        // A non-positive work or cost figure is left out of the part, not written as zero.
        return new[] { new LinePartDto { Start = s, Finish = f, WorkMinutes = w > 0 ? w : null, Cost = c > 0 ? c : null, Source = "file" } };
    }

    /// <summary>The work periods of an assignment for the load spread: the charged hours (act_reg +
    /// act_ot) over the actual window, the remaining hours over the remaining window (restart_date → reend_date,
    /// else the target dates).</summary>
    private static IEnumerable<WorkPeriod> AssignmentPeriods(Dictionary<string, string> a)
    {
        // Charged hours are summed like AssignmentDone's work; when none are filed, this is zero.
        int charged = Minutes(Num(a, "act_reg_qty") is { } rq ? rq + (Num(a, "act_ot_qty") ?? 0) : Num(a, "act_ot_qty")) ?? 0;
        // remain_qty wins when filed. Without it a started assignment is taken as having nothing
        // left, and an unstarted one falls back to target_qty.
        int remaining = Minutes(Num(a, "remain_qty")) ?? (D(a, "act_start_date") != null ? 0 : Minutes(Num(a, "target_qty")) ?? 0);
        // A charged period needs a finish strictly after its start. Unlike AssignmentDone, a
        // zero-length window yields no period here.
        if (charged > 0 && D(a, "act_start_date") is { } st && (D(a, "act_end_date") ?? D(a, "restart_date")) is { } end && end > st)
            yield return new WorkPeriod(st, end, charged);
        // Each end of the remaining window falls back to its target date on its own, so
        // restart_date can pair with target_end_date.
        if (remaining > 0 && (D(a, "restart_date") ?? D(a, "target_start_date")) is { } rstart
            && (D(a, "reend_date") ?? D(a, "target_end_date")) is { } rend && rend > rstart)
            yield return new WorkPeriod(rstart, rend, remaining);
    }

    /// <summary>
    /// Invariant culture, no style flags: an unparseable date is null, and a parsed one keeps the
    /// file's naive clock time.
    /// </summary>
    private static DateTime? D(Dictionary<string, string> r, string col) => DateTime.TryParse(S(r, col),
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? dt : null;

    /// <summary>Completion percent per X.3: status is authoritative at the ends, remaining/target midway.</summary>
    private static int? Percent(Dictionary<string, string> t, string status, double? target, double? remain) =>
        status == "TK_Complete" ? 100 : status == "TK_NotStart" ? 0 : Math.Min(Measured(t, target, remain), status == "TK_Active" ? 99 : 100);

    /// <summary>Percent from durations: 100*(target-remain)/target, clamped to 0..100; 0 without a positive
    /// target.</summary>
    private static int Measured(Dictionary<string, string> t, double? target, double? remain) =>
        target is > 0 && remain is { } rem ? Math.Clamp((int)Math.Round(100 * (target.Value - rem) / target.Value, MidpointRounding.AwayFromZero), 0, 100) : 0;

    /// <summary>The P6 vocabulary of a task's percent complete type; unknown types earn by
    /// duration percent.</summary>
    internal static EarningMethod PercentType(string? type) => type switch
    {
        "CP_Phys" => EarningMethod.Physical,
        "CP_Units" => EarningMethod.Work,
        _ => EarningMethod.Percent,
    };

    /// <summary>The file vocabulary of an earning method: the inverse of <see cref="PercentType"/>;
    /// other methods have no file form.</summary>
    internal static string? TypeOf(EarningMethod m) => m switch
    {
        EarningMethod.Physical => "CP_Phys",
        EarningMethod.Work => "CP_Units",
        EarningMethod.Percent => "CP_Drtn",
        _ => null,
    };

    /// <summary>Completion percent earned in units: actual over (actual + remaining) work.</summary>
    private static int? UnitsPercent(Dictionary<string, string> t)
    {
        // Missing quantities count as zero.
        double a = Num(t, "act_work_qty") ?? 0, rem = Num(t, "remain_work_qty") ?? 0;
        // 30 actual and 10 remaining give 75. With no work at all the percent is null, not zero.
        return a + rem > 0 ? (int)Math.Round(100 * a / (a + rem), MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>Constraints: every CS_ value P6 files; the mandatory pair maps to the must
    /// constraints. No constraint, or an unknown value, is none.</summary>
    private static ConstraintType? Constraint(string cs) => cs switch
    {
        "CS_MSO" => ConstraintType.MustStartOn,
        "CS_MEO" => ConstraintType.MustFinishOn,
        "CS_MSOA" => ConstraintType.StartNoEarlierThan,
        "CS_MSOB" => ConstraintType.StartNoLaterThan,
        "CS_MEOA" => ConstraintType.FinishNoEarlierThan,
        "CS_MEOB" => ConstraintType.FinishNoLaterThan,
        "CS_ALAP" => ConstraintType.AsLateAsPossible,
        "CS_MANDSTART" => ConstraintType.MustStartOn,
        "CS_MANDFIN" => ConstraintType.MustFinishOn,
        _ => null,
    };

    /// <summary>Assignment scope vocabulary: unknown scope values map to none.</summary>
    internal static string? Scope(string scope) => scope switch
    {
        "AS_Global" => "global",
        "AS_EPS" => "eps",
        "AS_Project" => "project",
        _ => null,
    };

    /// <summary>True when any row carries a non-empty value in the column.</summary>
    internal static bool AnyFiled(IEnumerable<Dictionary<string, string>> rs, string col) =>
        rs.Any(r => r.TryGetValue(col, out string? v) && !string.IsNullOrEmpty(v));

    /// <summary>The matching key of a WBS name: trimmed and lowercased.</summary>
    internal static string WbsKey(string? name) => (name ?? "").Trim().ToLowerInvariant();

    /// <summary>File vocabulary lowercased; absent or empty stays null (engine default).</summary>
    internal static string? Vocab(string? v) => string.IsNullOrEmpty(v) ? null : v.ToLowerInvariant();

    /// <summary>What PROJECT knows about one project: identity, data date, planned start, scheduled end and the
    /// number of tasks. Dates are the file's naive values.</summary>
    public sealed record P6ProjectInfo(string ProjIdKey, string ShortName, string Name, string Guid,
        DateTime? DataDate, DateTime? PlanStart, DateTime? ScheduledEnd, int TaskCount);
}
